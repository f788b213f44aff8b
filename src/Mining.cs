/*
 * Counts the local player's mining of MineRock5 rocks along the same two routes as destructible
 * objects. Hits on rocks this client does not own are queued in LocalHitCollector.Hits by the
 * Damage prefix. Where DamageArea runs here, a transpiler splices DamageTrigger in after its
 * SaveHealth call and DestroyTrigger in before each return of true. A separate postfix writes
 * every MineRock hit to the debug log.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using static MineRock5;

namespace ValheimStatsLogger {

/*********************
 ***     MINING    ***
 *********************/

	[HarmonyPatch]
	public static class Mining {

		[HarmonyPostfix, HarmonyPatch(typeof(MineRock), "RPC_Hit")]
		private static void TestMine(ref MineRock __instance, HitData hit) {
			// Logs every MineRock hit; a hit without an attacker logs no attacker name.
			DebugLogger.Log($"MineRock {__instance.m_name} {hit.GetAttacker()?.m_name} {hit.GetTotalDamage()}");
		}

		[HarmonyPrefix, HarmonyPatch(typeof(MineRock5), "Damage")]
		private static void Damage(ref MineRock5 __instance, HitData hit, ZNetView ___m_nview) {
			if (hit.HaveAttacker()) {
				Character attacker = hit.GetAttacker();
				if (StatsLogger.IsLocalPlayer(attacker) && !StatsLogger.IsLocalOwner(___m_nview)) {

					LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit() {
						Hit = hit,
						Target = __instance,
						Weapon = ((Player)attacker).GetCurrentWeapon(),
						Type = __instance.GetType(),
						UID = ___m_nview.GetZDO().m_uid
					});

				}
			}
		}

		[HarmonyPatch(typeof(MineRock5), "DamageArea")]
		public static class MineRock5_DamageArea_DamageAndDestroy {

			private static MethodInfo miSaveHealth = AccessTools.Method(typeof(MineRock5), "SaveHealth");

			private static MethodInfo miDamageTrigger = AccessTools.Method(typeof(MineRock5_DamageArea_DamageAndDestroy), "DamageTrigger");
			private static MethodInfo miDestroyTrigger = AccessTools.Method(typeof(MineRock5_DamageArea_DamageAndDestroy), "DestroyTrigger");

			static int Inserts = 2;

			[HarmonyTranspiler]
			public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
				int appliedPatches = 0;
				List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);
				for (int i = 0; i < instructionList.Count; i++) {
					// After SaveHealth, the three inserts at the same index produce ldarg.0,
					// ldarg.2, call, passing the instance and the HitData parameter.
					if (instructionList[i].opcode == OpCodes.Call && (MethodInfo)instructionList[i].operand == miSaveHealth) {
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
						DebugLogger.Log($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea {miDamageTrigger.Name}] applied.");
						appliedPatches++;
					}
					// Matches each "ldc.i4.1; ret" pair. The trigger goes in at i - 2, ahead of
					// the instruction before the constant, and i += 3 keeps i on the ret. For
					// example, with ret at 50, the trigger fills 48 to 50, the old 48 moves to 51,
					// ldc.i4.1 to 52 and ret to 53.
					if (instructionList[i].opcode == OpCodes.Ret && instructionList[i - 1].opcode == OpCodes.Ldc_I4_1) {
						instructionList.Insert(i - 2, new CodeInstruction(OpCodes.Call, miDestroyTrigger));
						instructionList.Insert(i - 2, new CodeInstruction(OpCodes.Ldarg_2));
						instructionList.Insert(i - 2, new CodeInstruction(OpCodes.Ldarg_0));
						i += 3;
						DebugLogger.Log($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea {miDestroyTrigger.Name}] applied.");
						appliedPatches++;
					}
				}
				// Several true-returns or SaveHealth calls push the count above Inserts and give a
				// warning, not an error.
				if (appliedPatches == 0) {
					DebugLogger.LogError($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea] failed.");
				}
				else if (appliedPatches != Inserts) {
					DebugLogger.LogWarning($"{typeof(MineRock5_DamageArea_DamageAndDestroy)} [MineRock5 DamageArea] applied {appliedPatches}/{Inserts}.");
				}
				return instructionList.AsEnumerable();
			}

			/// <summary>
			/// For local-player hits only, adds to RockAttacks and adds the hit's total damage to
			/// RockDamageDone, both per target and weapon and in the totals.
			/// </summary>
			public static void DamageTrigger(MineRock5 target, HitData hit) {
				if (!hit.HaveAttacker()) return;
				Character attacker = hit.GetAttacker();
				if (!StatsLogger.IsLocalPlayer(attacker)) return;
				ItemDrop.ItemData weapon = ((Player)attacker).GetCurrentWeapon();
				float damage = hit.GetTotalDamage();

				StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.RockAttacks, target, weapon);
				StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.RockDamageDone, target, weapon, damage);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.RockAttacks, 1);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.RockDamageDone, damage);
			}

			/// <summary>
			/// Adds one to RocksMined per target and weapon and in the totals when a local-player
			/// hit reaches a true-return of DamageArea.
			/// </summary>
			public static void DestroyTrigger(MineRock5 target, HitData hit) {
				if (!hit.HaveAttacker()) return;
				Character attacker = hit.GetAttacker();
				if (!StatsLogger.IsLocalPlayer(attacker)) return;
				ItemDrop.ItemData weapon = ((Player)attacker).GetCurrentWeapon();

				StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.RocksMined, target, weapon);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.RocksMined, 1);
			}
		}
	}
}
