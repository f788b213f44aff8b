/*
 * Keeps IsShipping in step with whether the local player is aboard a ship, recomputing it with
 * IsPlayerInBoat whenever any ship's trigger is entered or left. StatsLogger.Update reads the flag
 * each frame to add shipping time. With no local player the flag is set to false.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class ShipTriggers
    {
        public static bool IsShipping = false;

        [HarmonyPatch(typeof(Ship), nameof(Ship.OnTriggerEnter))]
        [HarmonyPostfix]
        static private void Enter(ref Ship __instance)
        {
            if (Player.m_localPlayer != null)
            {
                IsShipping = __instance.IsPlayerInBoat(Player.m_localPlayer);
                return;
            }
            IsShipping = false;
        }
        [HarmonyPatch(typeof(Ship), nameof(Ship.OnTriggerExit))]
        [HarmonyPostfix]
        static private void Exit(ref Ship __instance)
        {
            if (Player.m_localPlayer != null)
            {
                IsShipping = __instance.IsPlayerInBoat(Player.m_localPlayer);
                return;
            }
            IsShipping = false;
        }
    }
}
