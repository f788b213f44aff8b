/*
 * Turns queued hits, which the local player landed on objects this client does not own, into stats
 * once the game confirms them. A damage-text prefix marks a queued hit as registered when text
 * appears at the hit's exact point, then counts the attack and its damage according to the
 * target's type. A prefix on ZDO destruction then counts a kill or destruction for a registered
 * hit with that ZDO's ID and removes it. A hit must therefore be registered by damage text before
 * its destruction can count.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using static DamageText;
using static MineRock5;
using static ValheimStatsLogger.LocalHitCollector;

namespace ValheimStatsLogger {

/*********************************
 ***   LOCAL HIT COLLECTOR   ***
 *********************************/

	[HarmonyPatch]
	public class LocalHitCollector {

		/// <summary>
		/// Shared queue that the Damage prefixes append to. Here entries are removed only on a
		/// zero-damage match or once their destruction is counted.
		/// </summary>
		public static List<LocalHit> Hits = new List<LocalHit>();
		public static DateTime LastCleanup = DateTime.Now;
		public static readonly int IntervalSeconds = 10;

		[HarmonyPrefix, HarmonyPatch(typeof(DamageText), "AddInworldText")]
		private static void Damaged(ref DamageText __instance, TextType type, Vector3 pos, float distance, float dmg, bool mySelf) {
			if (Hits.Count > 0) {
				LocalHit hit = null;
				foreach (LocalHit i in Hits) {
					Vector3 point = i.Hit.m_point;
					if (point.Equals(pos) && !i.HitRegistered) {
						hit = i;
						DebugLogger.Log($"[LocalHitCollector] HIT FOUND: {hit.Type}");
						break;
					}
				}
				if (hit != null) {
					// A match that reports zero or negative damage is discarded and nothing is
					// counted.
					if (dmg <= 0) {
						Hits.Remove(hit);
						return;
					}
					// Registered hits stay queued so the destruction handler can still find them,
					// and Time is reset to the moment the damage showed.
					int index = Hits.IndexOf(hit);
					Hits[index].HitRegistered = true;
					Hits[index].Time = DateTime.Now;
					Type type2 = hit.Type;
					DebugLogger.Log($"[LocalHitCollector] HIT REGISTERED: {type2} {dmg}");
					// Types are compared exactly, so only the listed classes count. TreeLog and
					// Destructible both feed the object counters, while Character, Humanoid and
					// Player feed the creature counters.
					if (type2 == typeof(Character) || type2 == typeof(Humanoid) || type2 == typeof(Player)) {
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Attacks, (Character)hit.Target, hit.Weapon);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.Attacks);
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.DamageDone, (Character)hit.Target, hit.Weapon, dmg);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.DamageDone, dmg);
					}
					else if (type2 == typeof(TreeBase)) {
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreeAttacks, hit.Target, hit.Weapon);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreeAttacks, 1);
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreeDamageDone, hit.Target, hit.Weapon, dmg);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreeDamageDone, dmg);
					}
					else if (type2 == typeof(TreeLog)) {
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, hit.Target, hit.Weapon);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1);
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, hit.Target, hit.Weapon, dmg);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, dmg);
					}
					else if (type2 == typeof(WearNTear)) {
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructureAttacks, hit.Target, hit.Weapon);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructureAttacks, 1);
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructureDamageDone, hit.Target, hit.Weapon, dmg);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructureDamageDone, dmg);
					}
					else if (type2 == typeof(Destructible)) {
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectAttacks, hit.Target, hit.Weapon);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectAttacks, 1);
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectDamageDone, hit.Target, hit.Weapon, dmg);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectDamageDone, dmg);
					}
					else if (type2 == typeof(MineRock5)) {
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.RockAttacks, hit.Target, hit.Weapon);
						StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.RockDamageDone, hit.Target, hit.Weapon, dmg);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.RockAttacks, 1);
						StatsLogger.Stats.UpdateTotal(Settings.LogActions.RockDamageDone, dmg);
					}
				}
			}
		}

		[HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
		private static void Destroyed(ZDOID uid) {
			if (Hits.Count > 0) {
				// Matches the whole ZDOID: the id counter alone repeats across peers.
				LocalHit hit = Hits.Find(item => item.UID.Equals(uid));
				if (hit != null) {
					if (hit.HitRegistered) {
						DebugLogger.Log($"[LocalHitCollector] ZDO DESTROYED: {hit.Type}");
						Hits.Remove(hit);
						Type type = hit.Type;
						if (type == typeof(Character) || type == typeof(Humanoid) || type == typeof(Player)) {
							StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.Kills, (Character)hit.Target, hit.Weapon);
							StatsLogger.Stats.UpdateTotal(Settings.LogActions.Kills, 1);
							// When RetailKillsIncrease is set, the kill count in the game profile
							// also goes up by one.
							if (StatsLogger.Stats.RetailKillsIncrease) {
								Game.instance.GetPlayerProfile().m_playerStats.m_kills++;
							}
						}
						else if (type == typeof(TreeBase)) {
							StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.TreesCut, hit.Target, hit.Weapon);
							StatsLogger.Stats.UpdateTotal(Settings.LogActions.TreesCut, 1);
						}
						else if (type == typeof(TreeLog)) {
							StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, hit.Target, hit.Weapon);
							StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1);
						}
						else if (type == typeof(WearNTear)) {
							StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.StructuresDestroyed, hit.Target, hit.Weapon);
							StatsLogger.Stats.UpdateTotal(Settings.LogActions.StructuresDestroyed, 1);
						}
						else if (type == typeof(Destructible)) {
							StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.ObjectsDestroyed, hit.Target, hit.Weapon);
							StatsLogger.Stats.UpdateTotal(Settings.LogActions.ObjectsDestroyed, 1);
						}
						else if (type == typeof(MineRock5)) {
							StatsLogger.Stats.UpdateCombinedSingle(Settings.LogActions.RocksMined, hit.Target, hit.Weapon);
							StatsLogger.Stats.UpdateTotal(Settings.LogActions.RocksMined, 1);
						}
					}
				}
			}
		}

		/// <summary>
		/// A queued hit holds the ZDO ID matched on destruction, the target and weapon taken at hit
		/// time, the HitData whose point is matched against damage text, and the target's runtime
		/// type, which picks the counters. HitRegistered becomes true once damage text confirms the
		/// hit.
		/// </summary>
		public class LocalHit {
			public ZDOID UID;
			public object Target;
			public ItemDrop.ItemData Weapon;
			public HitData Hit;
			public Type Type;
			public bool HitRegistered = false;
			public float TTL = 5;
			public DateTime Time = DateTime.Now;
		}
	}
}
