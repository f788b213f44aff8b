/*
 * Counts interactions made through Player.Interact, keyed by the hover name of the object
 * interacted with. A transpiler splices a call to InteractTrigger into Player.Interact, passing
 * the method's first parameter, ahead of its call to Interactable.Interact.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimStatsLogger {

/*********************
 ***  INTERACTIONS ***
 *********************/

	[HarmonyPatch]
	public static class Interactions {

		[HarmonyPatch(typeof(Player), "Interact")]
		public static class Player_Interact_GameObjects {

			private static MethodInfo miInteract = AccessTools.Method(typeof(Interactable), "Interact");
			private static MethodInfo miInteractTrigger = AccessTools.Method(typeof(Interactions), "InteractTrigger");

			private static readonly int Inserts = 1;

			[HarmonyTranspiler]
			public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
				int appliedPatches = 0;
				List<CodeInstruction> instructionList = new List<CodeInstruction>(instructions);
				for (int i = 0; i < instructionList.Count; i++) {
					if (instructionList[i].opcode == OpCodes.Callvirt && (MethodInfo)instructionList[i].operand == miInteract) {
						// Both inserts go at i - 3, three instructions before the call, so the
						// trigger runs before Interact does. Each insert shifts the call down one
						// slot, and i is bumped to follow it. For example, a call at 10 ends at
						// 12, with ldarg.1 at 7 and the trigger call at 8.
						instructionList.Insert(i - 3, new CodeInstruction(OpCodes.Ldarg_1));
						i++;
						instructionList.Insert(i - 3, new CodeInstruction(OpCodes.Call, miInteractTrigger));
						i++;
						DebugLogger.Log($"{typeof(Player_Interact_GameObjects)} [Player Interact {miInteractTrigger.Name}] applied.");
						appliedPatches++;
					}
				}
				if (appliedPatches == 0) {
					DebugLogger.LogError($"{typeof(Player_Interact_GameObjects)} [Player Interact] failed.");
				} else if (appliedPatches != Inserts) {
					DebugLogger.LogWarning($"{typeof(Player_Interact_GameObjects)} [Player Interact] applied {appliedPatches}/{Inserts}.");
				}
				return instructionList.AsEnumerable();
			}
		}

		/// <summary>
		/// Searches go and its parents for a Hoverable. If none is found nothing is counted;
		/// otherwise one is added under its hover name and to the total.
		/// </summary>
		public static void InteractTrigger(GameObject go) {
			Hoverable hoverable = go.GetComponentInParent<Hoverable>();
			if (hoverable != null) {
				StatsLogger.Stats.UpdateSingle(Settings.LogActions.Interacted, hoverable.GetHoverName(), 1);
				StatsLogger.Stats.UpdateTotal(Settings.LogActions.Interacted, 1);
			}
		}
	}
}
