using HarmonyLib;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class VagonCheck
    {
        /// <summary>
        /// Shared by every cart; only the cart the local player is or was attached to sets it, so
        /// other carts' FixedUpdate leaves it alone.
        /// </summary>
        public static bool IsVagoning;
        private static Vagon AttachedVagon;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vagon), nameof(Vagon.FixedUpdate))]
        static void Attach(ref Vagon __instance)
        {
            if (Player.m_localPlayer != null)
            {
                bool attached = __instance.IsAttached(Player.m_localPlayer);
                if (attached || AttachedVagon == __instance)
                {
                    AttachedVagon = __instance;
                    IsVagoning = attached;
                }
            }
            else
            {
                IsVagoning = false;
            }
        }
    }
}
