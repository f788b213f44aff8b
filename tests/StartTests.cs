/*
 * Checks that starting the mod logs no errors or warnings, applies each patch and loads its
 * settings. Also checks that the compendium's Character Stats entry opens a stats window that
 * takes over the player's input until the inventory closes.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;

[Collection("Game")]
public class StartTests
{
    [Fact]
    public void StartAppliesEveryPatchAndLoadsTheSettings()
    {
        Assert.DoesNotContain("[Error]", World.StartLog);
        Assert.DoesNotContain("[Warning]", World.StartLog);
        // Two inserts each in BlockAttack, TreeBase, TreeLog, Destructible and MineRock5, one each
        // in WearNTear and Interact, and the guardian power's return fix.
        Assert.Equal(13, Regex.Matches(World.StartLog, @" applied\.").Count);
        // The log level comes from the settings loaded at start.
        Assert.Equal(DebugLogger.LogTypes.Error, DebugLogger.MinLogLevel);
        Assert.NotNull(UserInterface.StatsLoggerIcon);
    }

    [Fact]
    public void CompendiumEntryOpensTheStatsWindowUntilTheInventoryCloses()
    {
        Player player = World.LocalPlayer;
        player.OnJump();
        TextsDialog dialog = World.Spawn<TextsDialog>("TextsDialog");
        PlayerController controller = World.Spawn<PlayerController>("PlayerController");
        controller.m_character = player;
        // A held Use button shows whether the open window swallows input.
        ZInput.s_buttonsDown.Add("Use");

        // The stats entry is added at index 1 of the dialog's texts.
        dialog.AddActiveEffects(player);
        Assert.Equal("<color=orange>Character Stats</color>", dialog.m_texts[1].m_topic);
        dialog.ShowText(dialog.m_texts[1]);

        // Opening the entry hides the dialog, and the window draws on the next frame with every
        // entry's name and formatted amount.
        Assert.False(dialog.gameObject.activeSelf);
        string window = World.Output(() => MonoBehaviour.RunFrame(0f));
        Assert.StartsWith("== Character Stats ==", window);
        Assert.NotEmpty(StatsLogger.Stats.GetStatsList());
        foreach (Settings.StatsEntry entry in StatsLogger.Stats.GetStatsList())
        {
            Assert.Contains(entry.GetPrettyName() + ": " + entry.GetFormattedAmount(), window);
        }
        // While the window is open, the player and controller take no input and Use does not read
        // as pressed.
        Assert.False(player.TakeInput());
        Assert.False(controller.TakeInput());
        Assert.False(ZInput.GetButtonDown("Use"));

        // Hiding the inventory closes the window and gives input back.
        World.Spawn<InventoryGui>("InventoryGui").Hide();
        Assert.DoesNotContain("Character Stats", World.Output(() => MonoBehaviour.RunFrame(0f)));
        Assert.True(player.TakeInput());
        Assert.True(controller.TakeInput());
        Assert.True(ZInput.GetButtonDown("Use"));
        ZInput.s_buttonsDown.Clear();
    }
}
