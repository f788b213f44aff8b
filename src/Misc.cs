/*
 * Harmony postfixes count actions of the local player into the shared stats: piece placements that
 * succeed (per piece name and in total), jumps, teleports that succeed, and entries into sleep.
 * Each patch first ignores calls for any character other than the local player. It then adds 1 to
 * the matching counter after the game method has run.
 */
using HarmonyLib;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class Misc
    {
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyPostfix]
        static private void PlayerPlacePiece(ref Player __instance, Piece piece, bool __result)
        {
            if (!StatsLogger.IsLocalPlayer(__instance)) return;
            // __result is PlacePiece's return value, so a failed placement adds nothing. A success
            // updates both the per-name entry under piece.m_name and the Built total.
            if (__result)
            {
                StatsLogger.Stats.UpdateSingle(Settings.LogActions.Built, piece.m_name, 1f);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Built, 1f);
                return;
            }
        }

        [HarmonyPatch(typeof(Player), "OnJump")]
        [HarmonyPostfix]
        static private void PlayerJump(ref Player __instance)
        {
            if (!StatsLogger.IsLocalPlayer(__instance)) return;
            StatsLogger.Stats.UpdateTotal(Settings.LogActions.Jumps, 1f);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        [HarmonyPostfix]
        static private void PlayerTeleport(ref Player __instance, bool __result)
        {
            if (!StatsLogger.IsLocalPlayer(__instance)) return;
            // Only teleports for which TeleportTo returns true are counted.
            if (__result)
            {
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Teleported, 1f);
                return;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        [HarmonyPostfix]
        static private void PlayerSleep(ref Player __instance, bool sleep)
        {
            if (!StatsLogger.IsLocalPlayer(__instance)) return;
            // Only calls with sleep set to true count, so each counted call is an entry into sleep
            // and calls that clear the flag add nothing.
            if (sleep)
            {
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Sleeps, 1f);
                return;
            }
        }
    }
}
