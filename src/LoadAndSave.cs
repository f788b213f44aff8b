/*
 * Loads the local player's stats after the profile data is loaded and saves them before the game
 * saves the profile, using the player's name to choose the file. Both steps are skipped when there
 * is no local player.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimStatsLogger {

/*********************
 ***   LOAD & SAVE ***
 *********************/

	[HarmonyPatch]
	public static class LoadAndSave {

		[HarmonyPostfix, HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
		private static void PlayerLoaded(ref PlayerProfile __instance) {
			DebugLogger.Log("PlayerProfile: LoadPlayerData");
			if (Player.m_localPlayer != null) {
				StatsLogger.Stats.LoadFile(Player.m_localPlayer.GetPlayerName());
				DebugLogger.Log("PLAYERSTATS ARE LOADED");
			}
		}
		[HarmonyPrefix, HarmonyPatch(typeof(Game), "SavePlayerProfile")]
		private static void PlayerSaved(ref Game __instance) {
			DebugLogger.Log("Game: SavePlayerProfile");
			if (Player.m_localPlayer != null) {
				StatsLogger.Stats.SaveFile(Player.m_localPlayer.GetPlayerName());
				DebugLogger.Log("PLAYERSTATS ARE SAVED");
			}
		}
	}
}
