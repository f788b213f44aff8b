/*
 * Tracks combat and death statistics for the local player through Harmony patches on the game's
 * damage and death methods. When the local player is hurt, SpawnOnDamaged records the attacker, or
 * a guessed environmental cause, in LastAttackedPlayer and adds to hit and damage counters; when
 * the local player hurts another character, that victim goes into RecentlyAttackedByPlayer. The
 * death patches read this shared state: a death found in the dictionary counts as a kill, and the
 * player's own death is attributed to LastAttackedPlayer, which is then cleared before the stats
 * file is saved. Hits on characters whose network object another peer owns are also queued in
 * LocalHitCollector.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class DamageAndHits
    {
        /// <summary>
        /// Cause guessed for damage that has no attacker, set only in the no-attacker branch of
        /// SpawnOnDamaged.
        /// </summary>
        public enum DeathTypes
        {
            Unknown = 0,
            FallDamage = 1,
            Drowning = 2,
            EdgeOfTheWorld = 3
        }

        public static DateTime LastCleanupAtkPlayer = DateTime.Now;
        public static readonly int IntervalSecondsAtkPlayer = 1 * 60;
        public static readonly int TTLSecondsAtkPlayer = 30;

        public static DateTime LastCleanupAtkByPlayer = DateTime.Now;
        public static readonly int IntervalSecondsAtkByPlayer = 1 * 60;
        /// <summary>
        /// Lifetime in seconds given to each LocalHit queued by the Damage prefix.
        /// </summary>
        public static readonly int TTLSecondsAtkByPlayer = 30;

        /// <summary>
        /// Characters the local player has damaged, keyed by Unity instance ID; one entry per
        /// character, refreshed on each new hit and removed by CharacterOnDeath when it credits the
        /// kill.
        /// </summary>
        public static Dictionary<int, Target> RecentlyAttackedByPlayer = new Dictionary<int, Target>();
        /// <summary>
        /// Most recent damage source for the local player, read by PlayerOnDeath to attribute a
        /// death and set back to null afterwards.
        /// </summary>
        public static Target LastAttackedPlayer = null;

        /// <summary>
        /// Snapshot of one hit: Character stays null for environmental damage, and Time starts at
        /// creation and is refreshed when the same victim is hit again.
        /// </summary>
        public class Target
        {
            public Character Character;
            public HitData Hit;
            public DateTime Time = DateTime.Now;
            public ItemDrop.ItemData Weapon;
            public DeathTypes DeathType;
        }

        /// <summary>
        /// Shared body of the two OnDamaged prefixes. The generic argument names the calling patch;
        /// only the Humanoid path asks the attacker for its current weapon, so the Character path
        /// records a null weapon. Both hit count and damage amount are added per
        /// attacker-and-weapon and to the overall totals.
        /// </summary>
        public static void SpawnOnDamaged<TypeOfObject>(Character __instance, HitData hit)
        {
            if (StatsLogger.IsLocalPlayer(__instance))
            {
                var target = hit.GetAttacker();
                if (target != null)
                {
                    ItemDrop.ItemData weapon = null;
                    if (typeof(TypeOfObject) == typeof(Humanoid))
                    {
                        weapon = (target as Humanoid)?.GetCurrentWeapon();
                    }
                    LastAttackedPlayer = new Target()
                    {
                        Character = target,
                        Hit = hit,
                        Weapon = weapon
                    };
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TakingHits, target, weapon, 1, false);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.TakingHits, 1, false);
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.DamageTaken, target, weapon, hit.GetTotalDamage(), false);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage(), false);
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDamageTaken.ToString(), 0, false, true);
                }
                else
                {
                    // Reads the character's non-public last ground point and normal by reflection
                    // so fall damage can be recognised from its hit data.
                    Vector3 m_lastGroundPoint = (Vector3)typeof(Character).GetField("m_lastGroundPoint", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(__instance);
                    Vector3 m_lastGroundNormal = (Vector3)typeof(Character).GetField("m_lastGroundNormal", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(__instance);
                    // The cause is guessed by matching the hit's point and direction: fall damage
                    // sits at the last ground point along its normal, drowning at the body centre
                    // pointing down, and leaving the world has both at zero. Unity's Vector3
                    // equality allows a tiny float tolerance.
                    if (hit.m_point == m_lastGroundPoint && hit.m_dir == m_lastGroundNormal)
                    {
                        // Falling
                        LastAttackedPlayer = new Target()
                        {
                            DeathType = DeathTypes.FallDamage,
                            Hit = hit
                        };
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.DamageTaken, Settings.StringDetailsMisc.Gravity.ToString(), hit.GetTotalDamage(), false, false);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage(), false);
                    }
                    else if (hit.m_point == __instance.GetCenterPoint() && hit.m_dir == Vector3.down)
                    {
                        // Drowning
                        LastAttackedPlayer = new Target()
                        {
                            DeathType = DeathTypes.Drowning,
                            Hit = hit
                        };
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.DamageTaken, Settings.StringDetailsMisc.Drowning.ToString(), hit.GetTotalDamage(), false, false);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage(), false);
                    }
                    else if (hit.m_point == Vector3.zero && hit.m_dir == Vector3.zero)
                    {
                        // Edge of world out of bounds
                        LastAttackedPlayer = new Target()
                        {
                            DeathType = DeathTypes.EdgeOfTheWorld,
                            Hit = hit
                        };
                    }
                    else
                    {
                        LastAttackedPlayer = new Target()
                        {
                            DeathType = DeathTypes.Unknown,
                            Hit = hit
                        };
                        StatsLogger.Stats.UpdateSingle(Settings.LogActions.DamageTaken, Settings.StringDetailsMisc.Unknown.ToString(), hit.GetTotalDamage(), false, false);
                        StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageTaken, hit.GetTotalDamage(), false);
                    }
                    // The edge-of-world case adds no damage amount, but every no-attacker case,
                    // that one included, stamps the last-damage time.
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDamageTaken.ToString(), 0, false, true);
                }
            }
            else if (hit.HaveAttacker())
            {
                var attacker = hit.GetAttacker();
                if (attacker != null && StatsLogger.IsLocalPlayer(attacker))
                {
                    // The weapon comes from the local player at hit time, not from the HitData.
                    var weapon = Player.m_localPlayer.GetCurrentWeapon();
                    // Keyed by instance ID so repeated hits on one victim update a single entry;
                    // the update path refreshes time, hit and weapon, so the kill is credited to
                    // the latest weapon used.
                    if (!RecentlyAttackedByPlayer.ContainsKey(__instance.GetInstanceID()))
                    {
                        RecentlyAttackedByPlayer.Add(__instance.GetInstanceID(), new Target()
                        {
                            Character = __instance,
                            Hit = hit,
                            Weapon = weapon
                        });
                    }
                    else
                    {
                        // Update
                        RecentlyAttackedByPlayer[__instance.GetInstanceID()].Time = DateTime.Now;
                        RecentlyAttackedByPlayer[__instance.GetInstanceID()].Hit = hit;
                        RecentlyAttackedByPlayer[__instance.GetInstanceID()].Weapon = weapon;
                    }
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Attacks, __instance, weapon, 1, false);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.Attacks, 1, false);
                    StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.DamageDone, __instance, weapon, hit.GetTotalDamage(), false);
                    StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageDone, hit.GetTotalDamage(), false);
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "OnDamaged")]
        private static void HumanoidOnDamaged(ref Humanoid __instance, HitData hit)
        {
            SpawnOnDamaged<Humanoid>(__instance, hit);
        }


        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDamaged")]
        private static void CharacterOnDamaged(ref Character __instance, HitData hit)
        {
            SpawnOnDamaged<Character>(__instance, hit);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void CharacterOnDeath(Character __instance)
        {
            // Only characters found in RecentlyAttackedByPlayer count as kills, credited to the
            // weapon of the last recorded hit; removing the entry prevents a second credit for the
            // same instance ID.
            if (RecentlyAttackedByPlayer.ContainsKey(__instance.GetInstanceID()))
            {
                var weapon = RecentlyAttackedByPlayer[__instance.GetInstanceID()].Weapon;
                StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Kills, __instance, weapon, 1, false);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Kills, 1, false);
                RecentlyAttackedByPlayer.Remove(__instance.GetInstanceID());
                if (StatsLogger.Stats.RetailKillsIncrease)
                {
                    // With RetailKillsIncrease on, also raises the game's own profile kill
                    // counter, the one the retail console command shows.
                    Game.instance.GetPlayerProfile().m_playerStats.m_kills++;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void PlayerOnDeath(Player __instance)
        {
            // Postfix, so this runs after the game's own death handling.
            if (StatsLogger.IsLocalPlayer(__instance))
            {
                if (LastAttackedPlayer != null)
                {
                    // A non-null Character means a creature dealt the last hit; otherwise the
                    // DeathType from the no-attacker branch names the cause, with Unknown for
                    // anything unmatched.
                    if (LastAttackedPlayer.Character != null)
                    {
                        var weapon = LastAttackedPlayer.Weapon;
                        StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Deaths, LastAttackedPlayer.Character, weapon, 1, false);
                    }
                    else
                    {
                        if (LastAttackedPlayer.DeathType == DeathTypes.FallDamage)
                        {
                            StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Gravity.ToString(), 1, false, false);
                        }
                        else if (LastAttackedPlayer.DeathType == DeathTypes.Drowning)
                        {
                            StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Drowning.ToString(), 1, false, false);
                        }
                        else if (LastAttackedPlayer.DeathType == DeathTypes.EdgeOfTheWorld)
                        {
                            StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.EdgeOfTheWorld.ToString(), 1, false, false);
                        }
                        else
                        {
                            StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Unknown.ToString(), 1, false, false);
                        }
                    }
                }
                else
                {
                    DebugLogger.LogWarning("No 'LastAttackedPlayer', this should not be possible.");
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Deaths, Settings.StringDetailsMisc.Unknown.ToString(), 1, false, false);
                }
                StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDeath.ToString(), 0, false, true);
                StatsLogger.Stats.UpdateTotal(Settings.LogActions.Deaths, 1, false);
                // Cleared so the next death is attributed only to damage taken after this one; the
                // save then writes this character's stats.
                LastAttackedPlayer = null;
                StatsLogger.Stats.SaveFile(Player.m_localPlayer.GetPlayerName());
            }
        }

        /// <summary>
        /// Hitting the raven as the local player counts under Dismissed, keyed by the raven's
        /// m_name.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Raven), "Damage")]
        private static void RavenDamage(ref Raven __instance, HitData hit)
        {
            if (hit.HaveAttacker())
            {
                var attacker = hit.GetAttacker();
                if (attacker != null && StatsLogger.IsLocalPlayer(attacker))
                {
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Dismissed, __instance.m_name, 1, false, false);
                }
            }
        }

        /// <summary>
        /// Harmony injects the non-public m_nview field. Only hits by the local player on a
        /// character whose network object is owned elsewhere are queued, with the ZDO id to
        /// identify the target and TTLSecondsAtkByPlayer as its lifetime.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Damage(ref Character __instance, HitData hit, ZNetView ___m_nview)
        {
            if (hit.HaveAttacker())
            {
                var attacker = hit.GetAttacker();

                if (StatsLogger.IsLocalPlayer(attacker) && !StatsLogger.IsLocalOwner(___m_nview))
                {
                    LocalHitCollector.Hits.Add(new LocalHitCollector.LocalHit
                    {
                        Hit = hit,
                        Target = __instance,
                        Weapon = (attacker as Player).GetCurrentWeapon(),
                        Type = __instance.GetType(),
                        UID = ___m_nview.GetZDO().m_uid,
                        TTL = TTLSecondsAtkByPlayer
                    });
                }
            }
        }
    }
}
