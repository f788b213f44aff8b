using System;
using System.IO;
using UnityEngine;
using ValheimStatsLogger;
using Xunit;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<World>
{
}

/// <summary>
/// The one start that all tests share, as the loader does it (the example's own start): the
/// plug-in's Awake patches the stand-in game once per process. The mod's state is static, so the
/// tests run in one collection and compare amounts before and after what they do.
/// </summary>
public class World
{
    public static string Folder;
    public static string StartLog;
    public static Player LocalPlayer;
    private static uint s_nextZdo = 100;

    public World()
    {
        string config = Path.Combine(Path.GetTempPath(), "statslogger-tests-" + Guid.NewGuid().ToString("N"));
        Folder = Path.Combine(config, "selvevo", "ValheimStatsLogger");
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        File.WriteAllText(Path.Combine(Folder, "settings.cfg"), "loglevel=Error\n");

        // The patches log at the lowest level, before the settings set it.
        DebugLogger.MinLogLevel = DebugLogger.LogTypes.Default;
        TextWriter log = new StringWriter(), stderr = System.Console.Error;
        System.Console.SetError(log);
        LocalPlayer = Program.Start("Tester");
        System.Console.SetError(stderr);
        StartLog = log.ToString();
        LocalPlayer.m_lastGroundPoint = new Vector3(1f, 2f, 3f);
        LocalPlayer.m_lastGroundNormal = new Vector3(0f, 1f, 0f);
    }

    public static float Stat(string prettyName)
    {
        Settings.StatsEntry entry = StatsLogger.Stats.GetStatsList().Find(e => e.GetPrettyName() == prettyName);
        return entry == null ? 0f : entry.Amount;
    }

    public static string Output(Action action)
    {
        TextWriter output = new StringWriter(), stdout = System.Console.Out;
        System.Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            System.Console.SetOut(stdout);
        }
        return output.ToString();
    }

    public static ZNetView View(bool owned)
    {
        long owner = owned ? ZDOMan.s_sessionID : ZDOMan.s_sessionID + 1;
        return new ZNetView { m_zdo = new ZDO { m_uid = new ZDOID(owner, s_nextZdo++), m_owner = owner } };
    }

    public static T Spawn<T>(string name) where T : Component, new()
    {
        return new GameObject(name).AddComponent<T>();
    }

    public static Humanoid Monster(string name, string weapon)
    {
        Humanoid monster = Spawn<Humanoid>(name);
        monster.m_name = name;
        monster.m_nview = View(true);
        monster.m_rightItem = Item(weapon);
        return monster;
    }

    public static ItemDrop.ItemData Item(string name, int stack = 1)
    {
        return new ItemDrop.ItemData { m_shared = { m_name = name }, m_stack = stack };
    }

    public static HitData Hit(Character attacker, float damage, Vector3 point = default, Vector3 dir = default)
    {
        return new HitData { m_attacker = attacker, m_damage = damage, m_point = point, m_dir = dir };
    }
}
