/*
 * Counts the local player's attacks, damage and destructions of building pieces through Harmony
 * patches on WearNTear. A transpiler inserts a call to DamageTrigger right after RPC_Damage
 * applies damage. DamageTrigger logs attack and damage counters and remembers, per piece instance
 * ID, the weapon of the local player's latest hit; a hit from another attacker forgets that piece.
 * The Destroy prefix credits a destruction only for pieces still in that map and then removes
 * them. A separate Damage prefix passes local-player hits on pieces this client does not own to
 * LocalHitCollector.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class Structures
    {
        /// <summary>
        /// Keyed by Unity instance ID, so a key matches only that object during this session;
        /// entries are removed on destroy or when another attacker hits the piece.
        /// </summary>
        public static Dictionary<int, Target> LastAttackedByPlayer = new Dictionary<int, Target>();
        public static DateTime LastCleanup = DateTime.Now;

        public readonly static int IntervalSeconds = 10;
        public readonly static int TTLSeconds = 5;

        // Detect structure destruction
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        [HarmonyPrefix]
        private static void DestroyPieces(ref WearNTear __instance, Piece ___m_piece)
        {
            // Credits the destruction to the weapon remembered from the last hit, not the weapon
            // held at the moment of destruction.
            if (LastAttackedByPlayer.ContainsKey(__instance.GetInstanceID()))
            {
                var weapon = LastAttackedByPlayer[__instance.GetInstanceID()].Weapon;

                StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructuresDestroyed, __instance, weapon, 1);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructuresDestroyed, 1);

                LastAttackedByPlayer.Remove(__instance.GetInstanceID());
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Damage")]
        [HarmonyPrefix]
        private static void Damage(ref WearNTear __instance, ref HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                Character player = hit.GetAttacker();
                if (StatsLogger.IsLocalPlayer(player) && !StatsLogger.IsLocalOwner(___m_nview))
                {
                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit()
                    {
                        Hit = hit,
                        Target = __instance,
                        Weapon = ((Player)player).GetCurrentWeapon(),
                        Type = __instance.GetType(),
                        UID = ___m_nview.GetZDO().m_uid
                    });
                }
            }
        }

        public class Target
        {
            public HitData Hit;
            public ItemDrop.ItemData Weapon;
            public DateTime Time = DateTime.Now;
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        public static class WearNTear_RPC_Damage_Damage
        {
            /// <summary>
            /// Expected number of ApplyDamage calls in RPC_Damage; the transpiler warns when it
            /// patches a different number.
            /// </summary>
            private readonly static int Inserts = 1;

            private static MethodInfo miApplyDamage = AccessTools.Method(typeof(WearNTear), "ApplyDamage");
            private static MethodInfo miDamageTrigger = AccessTools.Method(typeof(WearNTear_RPC_Damage_Damage), nameof(DamageTrigger));

            /// <summary>
            /// For each ApplyDamage call, inserts four instructions after the instruction that
            /// follows the call. They load this, load the hit argument, repeat the instruction
            /// right before the call as the dmg value, then call DamageTrigger. Inserting each one
            /// at i + 2 in reverse order gives that forward order.
            /// </summary>
            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                int found = 0;
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].opcode == OpCodes.Call
                        && (MethodInfo)codes[i].operand == miApplyDamage)
                    {
                        // After call
                        //   FUNC(target, hit, dmg)
                        codes.Insert(i + 2, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        codes.Insert(i + 2, codes[i - 1]);
                        codes.Insert(i + 2, new CodeInstruction(OpCodes.Ldarg_2)); // hit
                        codes.Insert(i + 2, new CodeInstruction(OpCodes.Ldarg_0)); // target

                        DebugLogger.Log($"{typeof(WearNTear_RPC_Damage_Damage)} [WearNTear RPC_Damage {miDamageTrigger.Name}] applied.");
                        found++;
                    }
                }

                // Zero matches means RPC_Damage no longer contains the expected call, so no
                // structure damage is logged.
                if (found == 0)
                {
                    DebugLogger.LogError($"{typeof(WearNTear_RPC_Damage_Damage)} [WearNTear RPC_Damage] failed.");
                }
                else if (found != Inserts)
                {
                    DebugLogger.LogWarning($"{typeof(WearNTear_RPC_Damage_Damage)} [WearNTear RPC_Damage] applied {found}/{Inserts}.");
                }

                return codes.AsEnumerable();
            }

            /// <summary>
            /// Runs inside RPC_Damage after damage is applied, with the applied damage as dmg. For
            /// the local player it logs one attack and the damage under the piece and weapon
            /// combinations and in the totals.
            /// </summary>
            public static void DamageTrigger(WearNTear target, HitData hit, float dmg)
            {
                if (hit.HaveAttacker())
                {
                    var player = hit.GetAttacker();
                    if (StatsLogger.IsLocalPlayer(player))
                    {
                        var piece = (Piece)typeof(WearNTear).GetField("m_piece", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
                        var weapon = ((Player)player).GetCurrentWeapon();

                        // Log last one to detect destruction of same piece
                        if (LastAttackedByPlayer.ContainsKey(target.GetInstanceID()))
                        {
                            // Removed before adding because Dictionary.Add throws on an existing
                            // key.
                            LastAttackedByPlayer.Remove(target.GetInstanceID());
                        }
                        LastAttackedByPlayer.Add(target.GetInstanceID(), new Target() { Hit = hit, Time = DateTime.Now, Weapon = weapon });

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructureAttacks, target, weapon, 1);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructureAttacks, 1);

                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructureDamageDone, target, weapon, dmg);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructureDamageDone, dmg);
                    }
                    else
                    {
                        // A hit by anyone else forgets the piece, so a destruction after it is not
                        // credited to the local player.
                        if (LastAttackedByPlayer.ContainsKey(target.GetInstanceID()))
                        {
                            LastAttackedByPlayer.Remove(target.GetInstanceID());
                        }
                    }
                }
            }
        }
    }
}
