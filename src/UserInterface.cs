using UnityEngine;

namespace ValheimStatsLogger
{
    /// <summary>
    /// The "Character Stats" window, drawn with IMGUI while shown. It is opened from the compendium
    /// entry and hidden when the inventory closes (UserInterfacePatches).
    /// </summary>
    public class UserInterface : MonoBehaviour
    {
        /// <summary>
        /// Shown with milestone messages; a blank placeholder until the mod ships its own art.
        /// </summary>
        public static Sprite StatsLoggerIcon;

        private static bool Showing = false;

        private Rect WindowRect = new Rect(100, 100, 500, 600);
        private Vector2 ScrollPosition;

        public static void Init()
        {
            GameObject gameObject = new GameObject("StatsLoggerUserInterface");
            Object.DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<UserInterface>();

            StatsLoggerIcon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        public static void Show()
        {
            Showing = true;
        }

        public static void Hide()
        {
            Showing = false;
        }

        public static bool IsShowing()
        {
            return Showing;
        }

        private void OnGUI()
        {
            if (Showing)
            {
                WindowRect = GUI.Window(StatsLogger.GUID.GetHashCode(), WindowRect, DrawWindow, "Character Stats");
            }
        }

        private void DrawWindow(int windowID)
        {
            ScrollPosition = GUILayout.BeginScrollView(ScrollPosition);
            foreach (Settings.StatsEntry entry in StatsLogger.Stats.GetStatsList())
            {
                GUILayout.Label(entry.GetPrettyName() + ": " + entry.GetFormattedAmount());
            }
            GUILayout.EndScrollView();
        }
    }
}
