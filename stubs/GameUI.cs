// Stand-in for the game's own classes (global namespace, as in the game), not the game itself: the
// game and the player's profile, the chat and the console, the screen messages, the compendium and
// the inventory window, with only the members that the mod, the example and the tests call. What
// the game shows on screen is written to standard output here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    // The profile is kept in memory here; there is no profile file to write.
    public void SavePlayerProfile(bool setLogoutPoint)
    {
    }
}

public class PlayerProfile
{
    public string m_playerName;
    public PlayerStats m_playerStats = new PlayerStats();

    public void LoadPlayerData(Player player)
    {
        player.m_playerName = m_playerName;
    }
}

public class PlayerStats
{
    public int m_kills;
    public int m_deaths;
    public int m_crafts;
    public int m_builds;
}

public class TextInput
{
    public string text = "";
}

public class Terminal : MonoBehaviour
{
    public TextInput m_input = new TextInput();
    public List<string> m_chatBuffer = new List<string>();

    // The console echoes what was typed into it.
    public virtual void InputText()
    {
        AddString("> " + m_input.text);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[" + GetType().Name + "] " + text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    // The chat shows what the local player said.
    public override void InputText()
    {
        AddString(Player.m_localPlayer.GetPlayerName() + ": " + m_input.text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    public void Print(string text)
    {
        AddString(text);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    // No translations are loaded here, so a text comes back as it is.
    public string Localize(string text)
    {
        return text;
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        System.Console.WriteLine("[Screen] " + (icon != null ? "(icon) " : "") + topic + ": " + description);
    }
}

// The compendium.
public class TextsDialog : MonoBehaviour
{
    public List<TextInfo> m_texts = new List<TextInfo>();

    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public void AddActiveEffects(Player player)
    {
        m_texts.Add(new TextInfo("Active effects", string.Join("\n", player.m_seman.GetStatusEffects().Select(se => se.m_name))));
    }

    // A hidden dialog shows nothing.
    public void ShowText(TextInfo text)
    {
        if (gameObject.activeSelf)
        {
            System.Console.WriteLine("[Compendium] " + text.m_topic + ": " + text.m_text);
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
