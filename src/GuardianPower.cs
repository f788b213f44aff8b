/*
 * Counts each successful guardian power use by the local player, keyed by the status effect's
 * name. A transpiler rewrites ActivateGuardianPower so its final return yields true, and the
 * postfix counts only when the method's result is true.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace ValheimStatsLogger {
/**********************
 ***   GUARDIAN POWER   ***
 **********************/

	[HarmonyLib.HarmonyPatch]
	public static class GuardianPower {

		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
		private static void PlayerUsePower(ref Player __instance, StatusEffect ___m_guardianSE, bool __result) {
			if (!StatsLogger.IsLocalPlayer(__instance))
				return;
			if (__result) {
				StatsLogger.Stats.UpdateSingle(Settings.LogActions.UsedPower, ___m_guardianSE.m_name, 1);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.UsedPower, 1);
			}
		}
		
		[HarmonyLib.HarmonyPatch(typeof(Player))]
		[HarmonyLib.HarmonyPatch("ActivateGuardianPower")]
		public static class Player_ActivateGuardianPower_ReturnFix {
			/// <summary>
			/// Only the last instruction pair is examined: a closing "ldc.i4.0; ret" becomes
			/// "ldc.i4.1; ret", so that return path reports success and earlier returns stay as
			/// they are. With fewer than three instructions, a last instruction other than ret, or
			/// a different constant before it, the case is logged and the list is returned
			/// unchanged.
			/// </summary>
			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
				var codes = new List<CodeInstruction>(instructions);
				if (codes.Count > 2) {
					if (codes[codes.Count - 1].opcode == OpCodes.Ret) {
						if (codes[codes.Count - 2].opcode == OpCodes.Ldc_I4_0) {
							codes[codes.Count - 2].opcode = OpCodes.Ldc_I4_1;
							DebugLogger.Log($"{typeof(Player_ActivateGuardianPower_ReturnFix)} applied.");
						}
						else {
							DebugLogger.LogWarning($"{typeof(Player_ActivateGuardianPower_ReturnFix)} failed: Return value is not as expected. ({codes[codes.Count - 2].opcode})");
						}
					}
					else {
						DebugLogger.LogError($"{typeof(Player_ActivateGuardianPower_ReturnFix)} failed: No last return found. ({codes[codes.Count - 1].opcode})");
					}
				}
				else {
					DebugLogger.LogError($"{typeof(Player_ActivateGuardianPower_ReturnFix)} failed: Not enough Code Instructions. ({codes.Count})");
				}
				return codes.AsEnumerable();
			}
		}
	}
}
