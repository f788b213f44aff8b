/*
 * Harmony prefixes watch ranged attacks made by the local player. Before a projectile burst fires,
 * the weapon, the ammo and the projectile count are logged. One shot is then added to the combined
 * ammo/weapon entry and to the ProjectilesFired total, so a burst counts once however many
 * projectiles m_projectiles gives. The hit prefix writes only a debug line naming the spawn item
 * and the type of the hit object.
 */
using UnityEngine;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class Projectiles
    {
        public static Dictionary<int, Target> FiredProjectiles = new Dictionary<int, Target>();

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        [HarmonyPrefix]
        static private void AttackFireProjectileBurst(ref Attack __instance, ItemDrop.ItemData ___m_ammoItem, ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            if (!StatsLogger.IsLocalPlayer(___m_character)) return;
            DebugLogger.Log($"[DEBUG]: {___m_weapon.m_shared.m_name} using {___m_ammoItem?.m_shared?.m_name} x{__instance?.m_projectiles}");
            // The fixed 1f means a multi-projectile burst is counted as a single firing.
            StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ProjectilesFired, ___m_ammoItem, ___m_weapon, 1f);
            StatsLogger.Stats.UpdateTotal(Settings.LogActions.ProjectilesFired, 1f);
        }
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        [HarmonyPrefix]
        static private void ProjectileOnHit(ref Projectile __instance, Collider collider, Character ___m_owner, ItemDrop.ItemData ___m_spawnItem)
        {
            if (!StatsLogger.IsLocalPlayer(___m_owner)) return;
            // Only projectiles that spawn something on hit or carry a spawn item are inspected.
            // The collider is checked with Unity's bool conversion before FindHitObject, so a null
            // or destroyed collider gives no hit object.
            if (__instance.m_spawnOnHit != null || ___m_spawnItem != null)
            {
                GameObject hitObject = collider ? Projectile.FindHitObject(collider) : null;
                if (hitObject != null)
                {
                    DebugLogger.Log($"[DEBUG] {___m_spawnItem?.m_shared?.m_name} {hitObject.GetType()}");
                }
            }
        }

        /// <summary>
        /// Pairs a hit object, its collider and an item with the time the record was created.
        /// </summary>
        public class Target
        {
            public GameObject Object;
            public Collider Collider;
            public ItemDrop.ItemData Item;
            /// <summary>
            /// Set from the local clock when the Target is constructed.
            /// </summary>
            public DateTime Time = DateTime.Now;
        }
    }
}
