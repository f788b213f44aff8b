/*
 * Adds a Character Stats entry to the in-game texts dialog that opens the stats UserInterface.
 * While that interface is shown, it blocks player movement and button presses, and hiding the
 * inventory hides it too.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace ValheimStatsLogger
{
    [HarmonyPatch]
    public static class UserInterfacePatches
    {
        /// <summary>
        /// Marker stored in the added entry; ShowText compares against it to recognize that entry.
        /// </summary>
        public static readonly string EventHash = "7a07b193fec600d566e9ecffb8157b0f";

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.AddActiveEffects))]
        static void TextsDialogAddActiveEffects(ref TextsDialog __instance, ref List<TextsDialog.TextInfo> ___m_texts)
        {
            // Index 1 puts the entry second and needs the list to already hold at least one entry.
            ___m_texts.Insert(1, new TextsDialog.TextInfo("<color=orange>Character Stats</color>", EventHash));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.ShowText), new[]{typeof(TextsDialog.TextInfo)})]
        static void TextDialogShowText(ref TextsDialog __instance, TextsDialog.TextInfo text)
        {
            if (text.m_text == EventHash)
            {
                // This prefix returns nothing, so the original ShowText still runs afterwards.
                __instance.gameObject.SetActive(false); // close the picked up text
                UserInterface.Show();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        static void PlayerTakeInput(ref Player __instance, ref bool __result)
        {
            if (StatsLogger.IsLocalPlayer(__instance) && UserInterface.IsShowing())
            {
                __result = false; // prevent player movement if stats engaged
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        static void PlayerControllerTakeInput(ref PlayerController __instance, Player ___m_character, ref bool __result)
        {
            if (StatsLogger.IsLocalPlayer(___m_character) && UserInterface.IsShowing())
            {
                __result = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        static void ZInputGetButtonDown(string name, ref bool __result)
        {
            // Applies to every button name and any player, unlike the TakeInput patches, which
            // check the local player.
            if(UserInterface.IsShowing())
            {
                __result = false; // ignore button presses while stats are shown
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        static void InventoryGuiHide(ref InventoryGui __instance)
        {
            // As a prefix, it closes the stats view whenever the inventory hides, before the
            // original Hide runs.
            UserInterface.Hide();
        }
    }
}
