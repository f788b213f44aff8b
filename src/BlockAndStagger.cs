/*
 * Rewrites the IL of Humanoid.BlockAttack so that it calls BlockTrigger right after its
 * HitData.BlockDamage call and StaggerTrigger right after one chosen Stagger call, passing the
 * method's first three arguments. The triggers count blocks, blocked damage and staggers only when
 * the blocking humanoid is the local player. Each count is credited both to the attacker and its
 * weapon and to a running total.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class BlockAndStagger
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        public static class Humanoid_BlockAttack_BlockAndStagger
        {
            /// <summary>
            /// Expected number of patched call sites: one BlockDamage call and one Stagger call.
            /// </summary>
            private static readonly int Inserts = 2;

            private static MethodInfo miBlockDamage = AccessTools.Method(typeof(HitData), "BlockDamage");
            private static MethodInfo miStagger = AccessTools.Method(typeof(Character), nameof(Character.Stagger));
            private static MethodInfo miBlockTrigger = AccessTools.Method(typeof(Humanoid_BlockAttack_BlockAndStagger), "BlockTrigger");
            private static MethodInfo miStaggerTrigger = AccessTools.Method(typeof(Humanoid_BlockAttack_BlockAndStagger), "StaggerTrigger");

            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Track number of inserts
                int insertCount = 0;

                // new list to contruct with desired IL
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

                // iterate over codes and look for opcode matching desired function
                for (int i = 0; i < codes.Count; i++)
                {
                    // look for Humanoid.BlockAttack calling BlockDamage
                    if (codes[i].opcode == OpCodes.Callvirt && (MethodInfo)codes[i].operand == miBlockDamage)
                    {
                        // Each insert at i + 1 pushes the earlier ones down, so the final order is
                        // ldarg_0, ldarg_1, ldarg_2, the instruction just before the BlockDamage
                        // call, then the BlockTrigger call; replaying that instruction supplies
                        // the float dmg argument.
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, miBlockTrigger));
                        codes.Insert(i + 1, codes[i - 1]);
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_1));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(Humanoid_BlockAttack_BlockAndStagger)} [Humanoid BlockAttack {miBlockTrigger.Name}] applied.");
                        // The loop walks over the inserted instructions next; they use Call, not
                        // Callvirt, so neither check matches them.
                        insertCount++;
                    }
                    // look for Humanoid.BlockAttack calling Stagger
                    if (codes[i].opcode == OpCodes.Callvirt && (MethodInfo)codes[i].operand == miStagger && codes[i-4].opcode == OpCodes.Ldarg_2)
                    {
                        // The Ldarg_2 test four instructions back keeps only the Stagger call
                        // preceded that way, leaving any other Stagger call unpatched; the
                        // inserts, again in reverse, push target, hit and attacker.
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, miStaggerTrigger));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_1));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(Humanoid_BlockAttack_BlockAndStagger)} [Humanoid BlockAttack {miStaggerTrigger.Name}] applied.");
                        insertCount++;
                    }
                }

                // For example, one match logs a 1/2 warning, and two matches log nothing.
                if (insertCount == 0) { DebugLogger.LogError($"{typeof(Humanoid_BlockAttack_BlockAndStagger)} [Humanoid BlockAttack] failed."); }
                else if (insertCount != Inserts) { DebugLogger.LogWarning($"{typeof(Humanoid_BlockAttack_BlockAndStagger)} [Humanoid BlockAttack] applied {insertCount}/{Inserts}."); }

                // The list is returned even with missing inserts, so the game method still runs,
                // just without the missing trigger.
                return codes.AsEnumerable();
            }

            public static void BlockTrigger(Humanoid target, HitData hit, Character attacker, float dmg)
            {
                if (!StatsLogger.IsLocalPlayer(target))
                {
                    return;
                }

                ItemDrop.ItemData weapon = null;
                // Exact type comparison: subclasses of Humanoid, including players, and a hit with
                // no attacker give a null weapon here.
                if (attacker != null && attacker.GetType() == typeof(Humanoid))
                {
                    weapon = ((Humanoid)attacker).GetCurrentWeapon();
                }

                // A block adds 1 to Blocks and dmg to BlockedDamage, once in the
                // attacker-and-weapon breakdown and once in the totals; blocking 25 damage adds 1
                // and 25 to each.
                StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Blocks, attacker, weapon, 1f, false);
                StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.BlockedDamage, attacker, weapon, dmg, false);

                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Blocks, 1f, false);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.BlockedDamage, dmg, false);
            }

            public static void StaggerTrigger(Humanoid target, HitData hit, Character attacker)
            {
                if (!StatsLogger.IsLocalPlayer(target))
                {
                    return;
                }

                ItemDrop.ItemData weapon = null;
                // Same exact-type rule as BlockTrigger: only an attacker whose runtime type is
                // exactly Humanoid supplies a weapon.
                if (attacker.GetType() == typeof(Humanoid))
                {
                    weapon = ((Humanoid)attacker).GetCurrentWeapon();
                }

                StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Staggers, attacker, weapon, 1f, false);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Staggers, 1f, false);
            }
        }
    }
}
