/*
 * Covers the stats file, its backups and autosave, the settings file and the statslogger console
 * and chat commands, and the milestone announcements. Most tests change shared Settings values and
 * restore them at the end, or reload the Tester profile, so the tests that follow start from known
 * values. Files live under World.Folder, one .dat per character plus settings.cfg.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;
using static World;

[Collection("Game")]
public class FileAndCommandTests
{
    private static string DataFile(string character)
    {
        return Path.Combine(Folder, character + ".dat");
    }

    private static string[] Snapshot()
    {
        // One string per entry with name, amount and both log times, so two snapshots compare
        // whole entries.
        return StatsLogger.Stats.GetStatsList().Select(e => $"{e.Name}={e.Amount}@{e.FirstLogged}/{e.LastLogged}").ToArray();
    }

    [Fact]
    public void StatsAreSavedWithRotatingBackupsAndLoadedWithTheProfile()
    {
        string file = DataFile("Tester");
        string[] written = new string[4];
        // Each round saves twice and finds the single backup that matches the file as it stood
        // after the first save.
        for (int save = 0; save < 4; save++)
        {
            LocalPlayer.OnJump();
            Game.instance.SavePlayerProfile(false);
            byte[] previous = File.ReadAllBytes(file);
            LocalPlayer.OnJump();
            Game.instance.SavePlayerProfile(false);
            written[save] = Directory.GetFiles(Folder, "Tester.dat.bkp*").Single(backup => File.ReadAllBytes(backup).SequenceEqual(previous));
        }
        // The backups rotate over three names: the first three rounds use three different files,
        // and the fourth reuses the first.
        Assert.Equal(3, written.Take(3).Distinct().Count());
        Assert.Equal(written[0], written[3]);

        string[] saved = Snapshot();
        DateTime unchanged = File.GetLastWriteTimeUtc(file);
        Game.instance.SavePlayerProfile(false);
        // A save with nothing changed leaves the file's write time untouched.
        Assert.Equal(unchanged, File.GetLastWriteTimeUtc(file));
        StatsLogger.Stats.ResetData("Tester");
        Game.instance.GetPlayerProfile().LoadPlayerData(LocalPlayer);
        // Resetting and then loading the profile restores every entry exactly.
        Assert.Equal(saved, Snapshot());
    }

    [Fact]
    public void FilesOfAnotherVersionOrUnreadableAreMovedAsideAndAutosaveWaitsFifteenMinutes()
    {
        Game.instance.SavePlayerProfile(false);
        // A file that starts with 2 is from another version. A file that starts with 1 and holds
        // one more byte cannot be read.
        File.WriteAllBytes(DataFile("Oldtimer"), BitConverter.GetBytes(2));
        File.WriteAllBytes(DataFile("Broken"), BitConverter.GetBytes(1).Concat(new byte[] { 200 }).ToArray());
        foreach (string character in new[] { "Oldtimer", "Broken" })
        {
            new PlayerProfile { m_playerName = character }.LoadPlayerData(LocalPlayer);
            // Loading either file gives an empty stats list and moves the file aside under the
            // suffix asserted below.
            Assert.Empty(StatsLogger.Stats.GetStatsList());
            Assert.False(File.Exists(DataFile(character)));
        }
        Assert.True(File.Exists(DataFile("Oldtimer") + ".v2"));
        Assert.True(File.Exists(DataFile("Broken") + ".fkt"));
        // Reloads Tester so the later tests see its stats again.
        Game.instance.GetPlayerProfile().LoadPlayerData(LocalPlayer);

        // LastSave is private, so it is set through reflection to simulate elapsed time.
        FieldInfo lastSave = typeof(Settings).GetField("LastSave", BindingFlags.Instance | BindingFlags.NonPublic);
        File.Delete(DataFile("Tester"));
        LocalPlayer.OnJump();
        // A change alone does not save on the next frame.
        MonoBehaviour.RunFrame(0f);
        Assert.False(File.Exists(DataFile("Tester")));
        // Moving the last save 16 minutes back makes the next frame write the file.
        lastSave.SetValue(StatsLogger.Stats, DateTime.Now.AddMinutes(-16));
        MonoBehaviour.RunFrame(0f);
        Assert.True(File.Exists(DataFile("Tester")));
    }

    [Fact]
    public void SettingsAreReadWithTheirDefaultsAndWrittenOnEveryChange()
    {
        string settings = Path.Combine(Folder, "settings.cfg");
        Settings stats = StatsLogger.Stats;
        stats.AnnounceChat = true;
        stats.AnnounceEffect = false;
        // AnnounceChat was true and is missing from the file, and announceeffect cannot be parsed.
        // Both end at their defaults, false and true, not at their previous values.
        File.WriteAllLines(settings, new[] { "announceconsole=false", "announceinterval=9", "retailkills=false", "hidedeathstats=true", "loglevel=Error", "announceeffect=maybe" });

        stats.LoadSettings();
        Assert.Equal((false, false, true, 9, false, true), (stats.AnnounceChat, stats.AnnounceConsole, stats.AnnounceEffect, stats.AnnounceIntervalMinutes, stats.RetailKillsIncrease, stats.HideDeathStats));
        Assert.Equal(DebugLogger.LogTypes.Error, DebugLogger.MinLogLevel);

        Program.Type("statslogger inckills true");
        // A command rewrites all six settings in a fixed order, and loglevel is not written back.
        Assert.Equal(new[] { "announcechat=false", "announceconsole=false", "announceeffect=true", "announceinterval=9", "retailkills=true", "hidedeathstats=true" }, File.ReadAllLines(settings));
        // Restores the defaults changed above for later tests.
        Program.Type("statslogger hidedeaths false");
        Program.Type("statslogger console true");
    }

    /// <summary>
    /// Returns the whole chat buffer of the given terminal after the line is typed.
    /// </summary>
    private static string[] Replies(Terminal terminal, string line)
    {
        Program.Type(line);
        return terminal.m_chatBuffer.ToArray();
    }

    [Fact]
    public void CommandsAnswerInTheChatOrConsoleTheyWereTypedInto()
    {
        Settings stats = StatsLogger.Stats;
        Terminal chat = Chat.instance, console = global::Console.instance;
        Assert.Contains("Announce Stats Milestones Cooldown: <color=green>" + stats.AnnounceIntervalMinutes + "</color>", Replies(console, "statslogger"));
        // The slash forms list 20 lines, whether typed in chat or console.
        Assert.Equal(20, Replies(chat, "/sl").Length);
        Assert.Equal(20, Replies(console, "/statslogger").Length);
        Assert.Contains("statslogger - <color=red>[MOD]</color> show settings for the statslogger mod", Replies(console, "help"));
        // Text entered through the chat input is sent as a chat message under the player's name.
        chat.m_input.text = "statslogger";
        chat.InputText();
        Assert.Equal("Tester: statslogger", chat.m_chatBuffer.Last());

        Assert.Equal(new[] { "Announce Stats Milestones Cooldown: <color=green>3</color>" }, Replies(chat, "/statslogger cooldown 3"));
        Assert.Contains("announceinterval=3", File.ReadAllLines(Path.Combine(Folder, "settings.cfg")));
        // An invalid value is rejected, and the cooldown stays at 3.
        Assert.Equal(new[] { "<color=red>Error:</color> Invalid value '-1' for 'Announce Stats Milestones Cooldown'" }, Replies(console, "sl cooldown -1"));
        Assert.Equal(3, stats.AnnounceIntervalMinutes);
        Assert.Equal(new[] { "<color=red>Error:</color> Invalid value 'maybe' for 'Increase Retail Kills'" }, Replies(console, "sl inckills maybe"));

        foreach (string setting in new[] { "chat", "console", "effect", "inckills", "hidedeaths", "cooldown" })
        {
            // Naming a setting without a value answers with one line.
            Assert.Single(Replies(console, "sl " + setting));
        }
        Replies(console, "sl chat true");
        Replies(console, "sl console false");
        Replies(console, "sl effect false");
        Replies(console, "sl inckills false");
        Replies(console, "sl hidedeaths true");
        Assert.Equal((true, false, false, false, true), (stats.AnnounceChat, stats.AnnounceConsole, stats.AnnounceEffect, stats.RetailKillsIncrease, stats.HideDeathStats));
        // The announce form covers three settings at once, and setting it true turns on chat,
        // console and effect.
        Assert.Equal(3, Replies(console, "sl announce").Length);
        Replies(console, "sl announce true");
        Assert.Equal((true, true, true), (stats.AnnounceChat, stats.AnnounceConsole, stats.AnnounceEffect));
        // Puts back the values the following tests expect.
        Replies(console, "sl inckills true");
        Replies(console, "sl hidedeaths false");
        Replies(console, "sl cooldown 5");

        PlayerStats retail = Game.instance.GetPlayerProfile().m_playerStats;
        Assert.Equal(new[] { $"Kills: {retail.m_kills}, Deaths: {retail.m_deaths}, Crafts: {retail.m_crafts}, Builds: {retail.m_builds}" }, Replies(console, "sl retail"));

        bool debugging = stats.DebugMessagesInUnityConsole;
        Replies(console, "sl debug");
        Assert.NotEqual(debugging, stats.DebugMessagesInUnityConsole);
        Replies(console, "sl debug");

        Game.instance.SavePlayerProfile(false);
        LocalPlayer.OnJump();
        // A reset without a name only warns.
        Assert.StartsWith("<color=red>WARNING!</color>", Replies(console, "sl reset")[0]);
        // A reset naming another character leaves these stats in place.
        Replies(console, "sl reset Astrid");
        Assert.NotEmpty(stats.GetStatsList());
        Replies(console, "sl reset");
        // The character name matches regardless of case.
        Assert.Equal(new[] { "All StatsLogger Stats have been reset for 'Tester'." }, Replies(console, "sl reset tester"));
        Assert.Empty(stats.GetStatsList());
        Game.instance.GetPlayerProfile().LoadPlayerData(LocalPlayer);
    }

    [Fact]
    public void MilestonesAreAnnouncedOnEveryChannelOutsideTheCooldown()
    {
        Settings stats = StatsLogger.Stats;
        // Ten minutes back lies outside the five-minute cooldown.
        DateTime past = DateTime.Now.AddMinutes(-10);
        stats.AnnounceChat = stats.AnnounceConsole = stats.AnnounceEffect = true;
        stats.AnnounceIntervalMinutes = 5;
        stats.LastAnnounce = past;
        LocalPlayer.m_placeMode = true;
        Piece tent = Spawn<Piece>("piece_tent"), bed = Spawn<Piece>("piece_bed");
        tent.m_name = "$piece_tent";
        bed.m_name = "$piece_bed";

        // The first milestone shows an effect, a screen message, a chat line and a console line.
        string screen = Output(() => LocalPlayer.PlacePiece(tent));
        Assert.Contains("[effect] on Tester", screen);
        Assert.Contains("[Screen] (icon) Character Stats: $piece_tent Built: 1", screen);
        Assert.Contains("<color=purple>[STATS]</color> $piece_tent Built: 1", Chat.instance.m_chatBuffer.Last());
        Assert.Contains("<color=purple>[STATS]</color> $piece_tent Built: 1", global::Console.instance.m_chatBuffer.Last());
        // The next milestone falls inside the fresh cooldown, so nothing is shown.
        Assert.Equal("", Output(() => LocalPlayer.PlacePiece(bed)));
        LocalPlayer.m_placeMode = false;

        // Hidden death stats are not announced and start no cooldown.
        LocalPlayer.m_health = 10f;
        // The first one-damage hit is not a death, because health stays above zero.
        LocalPlayer.Damage(Hit(null, 1f, Vector3.zero, Vector3.zero));
        stats.HideDeathStats = true;
        stats.LastAnnounce = past;
        Assert.Equal("", Output(() => LocalPlayer.Damage(Hit(null, 50f, Vector3.zero, Vector3.zero))));
        Assert.Equal(past, stats.LastAnnounce);
        stats.HideDeathStats = false;
        LocalPlayer.m_health = 100f;

        // Up to 100 the fixed milestones; above, whole steps of the power of ten below the old amount.
        stats.AnnounceIntervalMinutes = 0;
        // 4500 to 4900 stays below 5000, a whole step of 1000, so nothing is announced, while 5100
        // passes it. 150 to 200 reaches a step of 100.
        foreach ((float from, float to, bool announced) in new[] { (0.5f, 4f, true), (4f, 4.5f, false), (4500f, 4900f, false), (4500f, 5100f, true), (150f, 200f, true) })
        {
            string name = "milestone " + from + " " + to;
            stats.UpdateSingle(Settings.LogActions.Built, name, from);
            stats.LastAnnounce = past;
            stats.UpdateSingle(Settings.LogActions.Built, name, to - from);
            Assert.Equal(announced, stats.LastAnnounce != past);
        }
        // Restores the cooldown used by the other tests.
        stats.AnnounceIntervalMinutes = 5;
    }
}
