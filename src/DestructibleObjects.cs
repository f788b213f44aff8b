/*
 * Counts the local player's hits on Destructible objects, and their destruction, along two routes.
 * When the player strikes an object whose network view this client does not own, the Damage prefix
 * queues the hit in LocalHitCollector.Hits, where later damage-text and ZDO-destroyed events turn
 * it into stats. Where RPC_Damage runs on this client, a transpiler splices in calls so
 * DamageTrigger fires after the damage effects are created and DeathTrigger fires after Destroy is
 * called.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using static Destructible;

namespace ValheimStatsLogger {
	[HarmonyPatch]
	public static class DestructibleObjects {

/********************************
 ***       DESTRUCTIBLES      ***
 ********************************/

		[HarmonyPrefix, HarmonyPatch(typeof(Destructible), "Damage")]
		private static void Damage(ref Destructible __instance, HitData hit, ZNetView ___m_nview) {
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

		[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
		public static class Destructible_RPC_Damage_DamageAndDeath {

			private static MethodInfo miCreate = AccessTools.Method(typeof(EffectList), "Create");
			private static MethodInfo miDestroy = AccessTools.Method(typeof(Destructible), "Destroy");

			private static MethodInfo miDamageTrigger = AccessTools.Method(typeof(Destructible_RPC_Damage_DamageAndDeath), "DamageTrigger");
			private static MethodInfo miDeathTrigger = AccessTools.Method(typeof(Destructible_RPC_Damage_DamageAndDeath), "DeathTrigger");

			/// <summary>
			/// Expected number of splices, one per anchor call; it is used only to choose the log
			/// message.
			/// </summary>
			private static readonly int Inserts = 2;

			[HarmonyTranspiler]
			public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
				int appliedPatches = 0;
				List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);
				for (int i = 0; i < instructionList.Count; i++) {
					// The three inserts all go at index i + 1, made in reverse, so they end up as
					// ldarg.0, ldarg.2, call. This passes the instance and the HitData parameter
					// to the trigger. The loop then steps onto the inserted ldarg.0, which matches
					// neither test, so inserted code is never patched again.
					if (instructionList[i].opcode == OpCodes.Callvirt && (MethodInfo)instructionList[i].operand == miCreate) {
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
						DebugLogger.Log($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [Destructible RPC_Damage {miDamageTrigger.Name}] applied.");
						appliedPatches++;
					}
					if (instructionList[i].opcode == OpCodes.Call && (MethodInfo)instructionList[i].operand == miDestroy) {
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDeathTrigger));
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
						instructionList.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
						DebugLogger.Log($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [Destructible RPC_Damage {miDeathTrigger.Name}] applied.");
						appliedPatches++;
					}
				}
				// Zero splices logs an error and any count other than Inserts logs a warning; the
				// list is returned either way.
				if (appliedPatches == 0) {
					DebugLogger.LogError($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [Destructible RPC_Damage] failed.");
				}
				else if (appliedPatches != Inserts) {
					DebugLogger.LogWarning($"{typeof(Destructible_RPC_Damage_DamageAndDeath)} [Destructible RPC_Damage] applied {appliedPatches}/{Inserts}.");
				}
				return instructionList.AsEnumerable();
			}

			/// <summary>
			/// Counts only hits whose attacker is the local player. A hit of 12.5 adds 1 to
			/// ObjectAttacks and 12.5 to ObjectDamageDone, both per target and weapon and in the
			/// totals.
			/// </summary>
			public static void DamageTrigger(Destructible target, HitData hit) {
				float damage = hit.GetTotalDamage();
				if (hit.HaveAttacker()) {
					Character attacker = hit.GetAttacker();
					if (StatsLogger.IsLocalPlayer(attacker)) {
						ItemDrop.ItemData weapon = ((Player)attacker).GetCurrentWeapon();

						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, target, weapon, 1, false);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1, false);
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, target, weapon, damage, false);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, damage, false);
					}
				}
			}

			/// <summary>
			/// Adds one to ObjectsDestroyed per target and weapon and in the totals, only when the
			/// destroying hit came from the local player.
			/// </summary>
			public static void DeathTrigger(Destructible target, HitData hit) {
				if (hit.HaveAttacker()) {
					Character attacker = hit.GetAttacker();
					if (StatsLogger.IsLocalPlayer(attacker)) {
						ItemDrop.ItemData weapon = ((Player)attacker).GetCurrentWeapon();

						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, target, weapon, 1, false);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1, false);
					}
				}
			}
		}
	}
}
