using HarmonyLib;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class VagonCheck
    {
        /// <summary>
        /// Shared by every cart, so with several carts the value reflects whichever one ran
        /// FixedUpdate last in the frame.
        /// </summary>
        public static bool IsVagoning;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), nameof(Vagon.FixedUpdate))]
        static void Attach(ref Vagon __instance)
        {
            if (Player.m_localPlayer != null)
            {
                IsVagoning = __instance.IsAttached(Player.m_localPlayer);
            }
            else
            {
                IsVagoning = false;
            }
        }
    }
}
