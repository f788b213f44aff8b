// The start: does the part of the loader and the game, and no more. It loads the plug-in, makes the
// game's singletons and the local player NAME, and loads the player's profile. Then each line of
// standard input runs one frame of one second of game time and is typed into the chat (a line that
// begins with "/") or the console. At the end it picks "Character Stats" in the compendium, draws
// the window once, closes the inventory and saves the profile.
using UnityEngine;
using ValheimStatsLogger;

public static class Program
{
    public static void Main(string[] args)
    {
        Player player = Start(args.Length > 0 ? args[0] : "Player");

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            MonoBehaviour.RunFrame(1f);
            Type(line);
        }

        TextsDialog dialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
        dialog.AddActiveEffects(player);
        dialog.ShowText(dialog.m_texts.Find(text => text.m_topic.Contains("Character Stats")));
        MonoBehaviour.RunFrame(1f);
        new GameObject("InventoryGui").AddComponent<InventoryGui>().Hide();
        Game.instance.SavePlayerProfile(true);
    }

    public static Player Start(string name)
    {
        // As the loader does: the plug-in's Awake patches the game, loads the settings and sets up
        // the window.
        new GameObject("BepInEx_Manager").AddComponent<StatsLogger>();

        GameObject main = new GameObject("_GameMain");
        main.AddComponent<Game>();
        main.AddComponent<Chat>();
        main.AddComponent<Console>();
        main.AddComponent<MessageHud>();

        ZDOMan.s_sessionID = 1;
        Player player = new GameObject(name).AddComponent<Player>();
        player.m_nview = new ZNetView { m_zdo = new ZDO { m_uid = new ZDOID(ZDOMan.s_sessionID, 1), m_owner = ZDOMan.s_sessionID } };
        player.m_currentBiome = Heightmap.Biome.Meadows;
        Player.m_localPlayer = player;

        Game.instance.m_playerProfile = new PlayerProfile { m_playerName = name };
        Game.instance.GetPlayerProfile().LoadPlayerData(player);
        return player;
    }

    public static void Type(string line)
    {
        Terminal terminal = line.StartsWith("/") ? Chat.instance : Console.instance;
        terminal.m_input.text = line;
        terminal.InputText();
    }
}
