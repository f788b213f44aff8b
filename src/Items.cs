/*
 * Counts item events for the local player through postfixes, each keyed by the item's shared name
 * and added to the totals. Consumed items add one, crafted items add the stack passed to AddItem,
 * picked-up items add their stack, and dropped items add the amount dropped. Each postfix counts
 * only when the patched method reports success.
 */
using System;
using System.Reflection.Emit;

namespace ValheimStatsLogger {
/*****************
 ***   ITEMS   ***
 *****************/

	[HarmonyLib.HarmonyPatch]
	public static class Items {

		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Player), "ConsumeItem")]
		private static void PlayerConsume(ref Player __instance, Inventory inventory, ItemDrop.ItemData item, bool __result) {
			if (!StatsLogger.IsLocalPlayer(__instance))
				return;
			if (__result) {
				StatsLogger.Stats.UpdateSingle(Settings.LogActions.Consumed, item.m_shared.m_name, 1);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.Consumed, 1);
			}
		}

		/// <summary>
		/// Hooks the AddItem overload that takes a name and crafter details. It counts only items
		/// placed in the local player's inventory whose crafter name is non-empty and equals the
		/// local player's name; a stack of 20 adds 20.
		/// </summary>
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string) })]
		private static void PlayerCraft(ref Inventory __instance, string name, int stack, int quality, int variant, long crafterID, string crafterName, ItemDrop.ItemData __result) {
			if (!StatsLogger.IsLocalPlayerInventory(__instance))
				return;
			if (__result != null && crafterName != null && crafterName.Length > 0 && crafterName == Player.m_localPlayer.GetPlayerName()) {
				StatsLogger.Stats.UpdateSingle(Settings.LogActions.Crafted, __result.m_shared.m_name, stack);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.Crafted, stack);
			}
		}

		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
		private static void PlayerPickup(ref Inventory __instance, ItemDrop.ItemData item, ref bool __result) {
			if (!StatsLogger.IsLocalPlayerInventory(__instance))
				return;
			if (__result && item != null) {
				StatsLogger.Stats.UpdateSingle(Settings.LogActions.PickedUp, item.m_shared.m_name, item.m_stack);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.PickedUp, item.m_stack);
			}
		}

		/// <summary>
		/// Uses amount rather than the item's stack, so dropping 5 from a stack of 20 adds 5.
		/// </summary>
		[HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Humanoid), "DropItem")]
		private static void PlayerDropItem(ref Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount, ref bool __result) {
			if (!StatsLogger.IsLocalPlayer(__instance))
				return;
			if (__result && item != null) {
				StatsLogger.Stats.UpdateSingle(Settings.LogActions.Dropped, item.m_shared.m_name, amount);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.Dropped, amount);
			}
		}
	}
}
