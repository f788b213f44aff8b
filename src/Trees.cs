/*
 * Harmony patches that record tree and log statistics for the local player. When the local player
 * hits a tree or log and StatsLogger.IsLocalOwner reports false for its network view, the Damage
 * patches queue a LocalHitCollector entry holding the hit, target, weapon, runtime type and ZDO
 * id. Separately, transpilers rewrite RPC_Damage on both types to call trigger methods at fixed
 * points: after the shake or hit effect to count an attack and its damage, and after log spawning
 * or destruction to count a kill. Every trigger updates StatsLogger.Stats only when the hit's
 * attacker passes StatsLogger.IsLocalPlayer.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class Trees
    {
        /// <summary>
        /// Postfix on TreeBase.Damage, so it runs after the original; the triple-underscore
        /// parameter is Harmony's injection of the private m_nview field. Only hits where the local
        /// client is not the owner are queued here.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TreeBase), "Damage")]
        private static void DamageTree(ref TreeBase __instance, ref HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                Character characterAttacker = hit.GetAttacker();
                if (StatsLogger.IsLocalPlayer(characterAttacker))
                {
                    if (!StatsLogger.IsLocalOwner(___m_nview))
                    {
                        LocalHitCollector.LocalHit newHit = new LocalHitCollector.LocalHit();
                        newHit.Hit = hit;
                        newHit.Target = __instance;
                        // The direct cast to Player throws if the attacker is not a Player, so it
                        // depends on IsLocalPlayer passing only for Player instances; the weapon
                        // stored is whatever is held at the moment of this call.
                        newHit.Weapon = ((Humanoid)((Player)characterAttacker)).GetCurrentWeapon();
                        // GetType gives the runtime type, which can be a subclass of TreeBase
                        // rather than TreeBase itself.
                        newHit.Type = __instance.GetType();
                        newHit.UID = ___m_nview.GetZDO().m_uid;
                        LocalHitCollector.Hits.Add(newHit);
                    }
                }
            }
        }

        /// <summary>
        /// Prefix on TreeLog.Damage, so it runs before the original; it returns void, so the
        /// original always runs afterwards.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static void DamageLog(ref TreeLog __instance, ref HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                Character characterAttacker = hit.GetAttacker();
                if (StatsLogger.IsLocalPlayer(characterAttacker))
                {
                    if (!StatsLogger.IsLocalOwner(___m_nview))
                    {
                        LocalHitCollector.LocalHit newHit = new LocalHitCollector.LocalHit();
                        newHit.Hit = hit;
                        newHit.Target = __instance;
                        newHit.Weapon = ((Humanoid)((Player)characterAttacker)).GetCurrentWeapon();
                        newHit.Type = __instance.GetType();
                        newHit.UID = ___m_nview.GetZDO().m_uid;
                        LocalHitCollector.Hits.Add(newHit);
                    }
                }
            }
        }

        /// <summary>
        /// Transpiler patch on TreeBase.RPC_Damage that splices calls to the two trigger methods
        /// below into the original IL.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        public static class TreeBase_RPC_Damage_DamageAndDeath
        {
            /// <summary>
            /// These handles are resolved once when the class is initialised and are compared by
            /// reference against instruction operands in Transpiler.
            /// </summary>
            static MethodInfo miShake = AccessTools.Method(typeof(TreeBase), "Shake");
            static MethodInfo miSpawnLog = AccessTools.Method(typeof(TreeBase), "SpawnLog");
            static MethodInfo miDamageTrigger = AccessTools.Method(typeof(TreeBase_RPC_Damage_DamageAndDeath), nameof(DamageTrigger));
            static MethodInfo miDeathTrigger = AccessTools.Method(typeof(TreeBase_RPC_Damage_DamageAndDeath), nameof(DeathTrigger));
            /// <summary>
            /// Expected number of injection points: one after Shake and one after SpawnLog.
            /// </summary>
            private static readonly int Inserts = 2;

            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int insertCount = 0;

                var codes = new List<CodeInstruction>(instructions);

                for (var i = 0; i < codes.Count; i++)
                {
                    // On a match at i, three instructions are inserted at i + 1 in reverse order,
                    // so they end up as ldarg.0, ldarg.2, call DamageTrigger. With Shake at index
                    // 10, indices 11 to 13 become the new code and the old index 11 moves to 14.
                    // The loop then steps onto the inserted ldarg.0, which matches neither check.
                    if (codes[i].opcode == OpCodes.Call && (MethodInfo)codes[i].operand == miShake)
                    {
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        // ldarg.0 loads the TreeBase instance and ldarg.2 the method's second
                        // declared parameter, which DamageTrigger takes as its HitData.
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage {miDamageTrigger.Name}] applied.");
                        insertCount++;
                    }
                    // This check reads the same codes[i] as the one above; inserts go after i, so
                    // the instruction at i is unchanged.
                    if (codes[i].opcode == OpCodes.Call && (MethodInfo)codes[i].operand == miSpawnLog)
                    {
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDeathTrigger));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage {miDeathTrigger.Name}] applied.");
                        insertCount++;
                    }
                }

                // Zero matches log an error and a partial count logs a warning, but the list is
                // returned in both cases, so the method still runs with whatever was inserted.
                if (insertCount == 0)
                {
                    DebugLogger.LogError($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage] failed.");
                }
                else if (insertCount != Inserts)
                {
                    DebugLogger.LogWarning($"{typeof(TreeBase_RPC_Damage_DamageAndDeath)} [TreeBase RPC_Damage] applied {insertCount}/{Inserts}.");
                }

                return codes.AsEnumerable();
            }
            /// <summary>
            /// Runs inside RPC_Damage right after Shake. A hit with a total damage of 35 adds 1 to
            /// TreeAttacks and 35 to TreeDamageDone, both per target and weapon and in the totals.
            /// </summary>
            public static void DamageTrigger(TreeBase target, HitData hit)
            {
                // The total is computed before the attacker check and goes unused when that check
                // fails.
                float damage = hit.GetTotalDamage();

                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    ItemDrop.ItemData weapon = ((Humanoid)((Player)hit.GetAttacker())).GetCurrentWeapon();
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreeAttacks, target, weapon, 1f);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreeAttacks, 1f);
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreeDamageDone, target, weapon, damage);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreeDamageDone, damage);
                }
            }
            /// <summary>
            /// Runs right after SpawnLog, adding one TreesCut per target and weapon and one to the
            /// total.
            /// </summary>
            public static void DeathTrigger(TreeBase target, HitData hit)
            {
                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    ItemDrop.ItemData weapon = ((Humanoid)((Player)hit.GetAttacker())).GetCurrentWeapon();
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreesCut, target, weapon, 1f);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreesCut, 1f);
                }
            }
        }

        /// <summary>
        /// Same splicing approach for TreeLog.RPC_Damage, with the hit effect and Destroy as
        /// anchors.
        /// </summary>
        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        public static class TreeLog_RPC_Damage_DamageAndDeath
        {
            /// <summary>
            /// EffectList.Create is matched on Callvirt, not Call. Every Create call in RPC_Damage
            /// gets a DamageTrigger, so extra calls push insertCount above Inserts and cause the
            /// warning.
            /// </summary>
            static MethodInfo miCreate = AccessTools.Method(typeof(EffectList), "Create");
            static MethodInfo miDestroy = AccessTools.Method(typeof(TreeLog), "Destroy");
            static MethodInfo miDamageTrigger = AccessTools.Method(typeof(TreeLog_RPC_Damage_DamageAndDeath), nameof(DamageTrigger));
            static MethodInfo miDeathTrigger = AccessTools.Method(typeof(TreeLog_RPC_Damage_DamageAndDeath), nameof(DeathTrigger));
            private static readonly int Inserts = 2;

            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int insertCount = 0;

                var codes = new List<CodeInstruction>(instructions);

                for (var i = 0; i < codes.Count; i++)
                {
                    // Inserted in reverse order as above, producing ldarg.0, ldarg.2, call
                    // DamageTrigger after the Create call.
                    if (codes[i].opcode == OpCodes.Callvirt && (MethodInfo)codes[i].operand == miCreate)
                    {
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDamageTrigger));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage {miDamageTrigger.Name}] applied.");
                        insertCount++;
                    }
                    if (codes[i].opcode == OpCodes.Call && (MethodInfo)codes[i].operand == miDestroy)
                    {
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, miDeathTrigger));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_2));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        DebugLogger.Log($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage {miDeathTrigger.Name}] applied.");
                        insertCount++;
                    }
                }

                // Same reporting as the TreeBase transpiler: an error for no match, a warning for
                // a count other than Inserts, and the list returned either way.
                if (insertCount == 0)
                {
                    DebugLogger.LogError($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage] failed.");
                }
                else if (insertCount != Inserts)
                {
                    DebugLogger.LogWarning($"{typeof(TreeLog_RPC_Damage_DamageAndDeath)} [TreeLog RPC_Damage] applied {insertCount}/{Inserts}.");
                }

                return codes.AsEnumerable();
            }
            /// <summary>
            /// Damage to logs is counted under the ObjectAttacks and ObjectDamageDone categories
            /// rather than the Tree ones.
            /// </summary>
            public static void DamageTrigger(TreeLog target, HitData hit)
            {
                float damage = hit.GetTotalDamage();

                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    ItemDrop.ItemData weapon = ((Humanoid)((Player)hit.GetAttacker())).GetCurrentWeapon();
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, target, weapon, 1f);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1f);
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, target, weapon, damage);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, damage);
                }
            }
            /// <summary>
            /// Runs right after Destroy, adding one ObjectsDestroyed per target and weapon and one
            /// to the total.
            /// </summary>
            public static void DeathTrigger(TreeLog target, HitData hit)
            {
                if (hit.HaveAttacker() && StatsLogger.IsLocalPlayer(hit.GetAttacker()))
                {
                    ItemDrop.ItemData weapon = ((Humanoid)((Player)hit.GetAttacker())).GetCurrentWeapon();
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, target, weapon, 1f);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1f);
                }
            }
        }
    }
}
