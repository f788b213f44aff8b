/*
 * Adds slash-style commands to the game's chat box and console for viewing and changing the stats
 * logger's settings. Harmony postfixes on each InputText method read the typed line, strip a
 * leading slash, and hand it to ParseMessage, which splits it on spaces and dispatches on the
 * first and second words. Replies go back through SendMessage, which picks the chat or the console
 * by the generic context type and calls the game's non-public print methods by reflection. Setting
 * changes are written to StatsLogger.Stats and persisted with SaveSettings. The reset subcommand
 * needs two calls in sequence because it keeps a confirmation flag there between them.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimStatsLogger
{
    /// <summary>
    /// Static helpers plus two nested Harmony patch classes that feed typed chat and console input
    /// into ParseMessage.
    /// </summary>
    internal class ConsoleAndChat
    {
        /// <summary>
        /// Includes non-public and static members so the reflection lookups below can reach the
        /// game's AddString, Print and m_chatBuffer.
        /// </summary>
        private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Wraps a flag in rich-text color tags, green ON or red OFF, for display in the chat or
        /// console.
        /// </summary>
        private static string OnOff(bool value)
        {
            return value ? "<color=green>ON</color>" : "<color=red>OFF</color>";
        }

        /// <summary>
        /// Chooses the output by the compile-time generic type, not the runtime object: OutputType
        /// Chat goes to Chat.instance via AddString, OutputType Terminal goes to Console.instance
        /// via Print, and any other type sends nothing. The context argument itself is never read,
        /// so a Terminal context always prints on the singleton console. The text passes through
        /// the game's localization before printing.
        /// </summary>
        private static void SendMessage<OutputType>(OutputType context, string str)
        {
            if (typeof(OutputType) == typeof(Chat))
            {
                // Looks up the single-string overload of AddString on every call and invokes it on
                // the global Chat.instance.
                typeof(Chat).GetMethod("AddString", Flags, null, new[] { typeof(string) }, null).Invoke(Chat.instance, new object[] { Localization.instance.Localize(str) });
            }
            else if (typeof(OutputType) == typeof(Terminal))
            {
                // The method is looked up on Console rather than Terminal, and the target is the
                // Console.instance singleton.
                typeof(Console).GetMethod("Print", Flags, null, new[] { typeof(string) }, null).Invoke(Console.instance, new object[] { Localization.instance.Localize(str) });
            }
        }

        /// <summary>
        /// Empties the non-public m_chatBuffer list of a Terminal context so the following output
        /// starts on a fresh screen; for a context that is not a Terminal it does nothing.
        /// </summary>
        private static void ClearConsole<OutputType>(OutputType context)
        {
            if (context is Terminal terminal)
            {
                ((List<string>)typeof(Terminal).GetField("m_chatBuffer", Flags).GetValue(terminal)).Clear();
            }
        }

        /// <summary>
        /// Returns false when a statslogger subcommand that ends in return was handled, and true
        /// for everything else: other commands, help, the debug toggle and unknown subcommands.
        /// Example: 'sl cooldown 5' splits into [sl, cooldown, 5], matches the alias, clears the
        /// console, then sets the cooldown to 5 and saves.
        /// </summary>
        private static bool ParseMessage<OutputType>(OutputType context, string str)
        {
            var args = str.Split(' ');
            if (args.Length >= 1)
            {
                // Lowercasing makes command words case-insensitive, so 'StatsLogger' and 'SL' also
                // match.
                var command = args[0].ToLower();
                if (command == "help")
                {
                    // Only adds one line describing this mod to whatever help prints; processing
                    // continues and the method falls through to return true.
                    SendMessage(context, "statslogger - <color=red>[MOD]</color> show settings for the statslogger mod");
                }
                else if (command == "statslogger" || command == "sl")
                {
                    // The console is cleared before every statslogger subcommand, including error
                    // replies and plain reads of a setting.
                    ClearConsole(context);
                    // A bare 'statslogger' or 'sl' prints the usage list followed by the current
                    // value of each setting.
                    if (args.Length == 1)
                    {
                        SendMessage(context, "<color=purple>Stats Logger (by modauthor)</color> [1.2.0]");
                        SendMessage(context, "/statslogger chat <color=#66ff66>[value:bool]</color> <color=#666666>(Announce Milestones in the Chatbox, this is LOCAL to the player only.)</color>");
                        SendMessage(context, "/statslogger console <color=#66ff66>[value:bool]</color> <color=#666666>(Announce Milestones in the Console.)</color>");
                        SendMessage(context, "/statslogger effect <color=#66ff66>[value:bool]</color> <color=#666666>(Announce Milestones with a level up effect.)</color>");
                        SendMessage(context, "/statslogger cooldown <color=#6666ff>[minutes:int]</color> <color=#666666>(Announce Milestones only every <n> minutes so you don't get spammed.)</color>");
                        SendMessage(context, "/statslogger inckills <color=#66ff66>[value:bool]</color> <color=#666666>(Valheim has a Kills stat built in that never gets increased, you can enable/disable the mod from increasing this value.)</color>");
                        SendMessage(context, "/statslogger retail <color=#666666>(Outputs the Stats tracked by Valheim: Kills, Deaths, Crafts, Builds)</color>");
                        SendMessage(context, "/statslogger reset <color=#666666>(Reset all stats on the current character.)</color>");
                        SendMessage(context, "/statslogger hidedeaths <color=#66ff66>[value:bool]</color> <color=#666666>(Hides any Player Death related stats.)</color>");
                        SendMessage(context, "");
                        SendMessage(context, "<color=orange>EXAMPLE:</color> /statslogger chat false");
                        SendMessage(context, "<color=orange>EXAMPLE:</color> /statslogger cooldown 5");
                        SendMessage(context, "<color=orange>EXAMPLE:</color> /statslogger inckills false");
                        SendMessage(context, "");
                        SendMessage(context, "Announce Stats Milestones in Chatbox (Local): " + OnOff(StatsLogger.Stats.AnnounceChat));
                        SendMessage(context, "Announce Stats Milestones in Console: " + OnOff(StatsLogger.Stats.AnnounceConsole));
                        SendMessage(context, "Announce Stats Milestones with Effect: " + OnOff(StatsLogger.Stats.AnnounceEffect));
                        SendMessage(context, string.Format("Announce Stats Milestones Cooldown: <color=green>{0}</color>", StatsLogger.Stats.AnnounceIntervalMinutes));
                        SendMessage(context, "Increase Retail Kills: " + OnOff(StatsLogger.Stats.RetailKillsIncrease));
                        SendMessage(context, "Hide Player Death Stats: " + OnOff(StatsLogger.Stats.HideDeathStats));
                        return false;
                    }

                    // Only the subcommand word is lowercased; args[2] keeps its case, which
                    // bool.TryParse accepts because it ignores case.
                    switch (args[1].ToLower())
                    {
                        case "debug":
                            {
                                // Flips the Unity-console debug flag with no reply and no
                                // SaveSettings call, then breaks out to return true.
                                StatsLogger.Stats.DebugMessagesInUnityConsole = !StatsLogger.Stats.DebugMessagesInUnityConsole;
                                break;
                            }
                        // Sets chat, console and effect announcements together from one boolean;
                        // it does not appear in the usage list. Without exactly one value it
                        // reports all three current settings.
                        case "announce":
                            {
                                // Exactly three tokens are required; a trailing or doubled space
                                // adds an empty token and changes the count, so the current values
                                // are reported instead of being changed.
                                if (args.Length == 3)
                                {
                                    if (bool.TryParse(args[2], out bool value))
                                    {
                                        StatsLogger.Stats.AnnounceChat = value;
                                        StatsLogger.Stats.AnnounceConsole = value;
                                        StatsLogger.Stats.AnnounceEffect = value;
                                        SendMessage(context, "Announce Stats Milestones: " + OnOff(value));
                                        StatsLogger.Stats.SaveSettings();
                                    }
                                    else
                                    {
                                        SendMessage(context, "<color=red>Error:</color> Invalid value '" + args[2] + "' for 'Announce Stats Milestones'");
                                    }
                                }
                                else
                                {
                                    SendMessage(context, "Announce Stats Milestones in Chatbox (Local): " + OnOff(StatsLogger.Stats.AnnounceChat));
                                    SendMessage(context, "Announce Stats Milestones in Console: " + OnOff(StatsLogger.Stats.AnnounceConsole));
                                    SendMessage(context, "Announce Stats Milestones with Effect: " + OnOff(StatsLogger.Stats.AnnounceEffect));
                                }
                                return false;
                            }
                        // Two-step reset kept in StatsLogger.Stats.ResetFlag: the first call only
                        // arms the flag and prints the prompt; the next reset call compares its
                        // text with the player's name and disarms the flag whether or not it
                        // matched, so a wrong name means starting over.
                        case "reset":
                            {
                                if (Player.m_localPlayer != null)
                                {
                                    if (StatsLogger.Stats.ResetFlag)
                                    {
                                        // Splitting into at most three pieces keeps a name with
                                        // spaces whole in confirm[2]; 'statslogger reset my
                                        // viking' yields [statslogger, reset, my viking]. The
                                        // comparison ignores case.
                                        var confirm = str.Split(new[] { ' ' }, 3);
                                        if (confirm.Count() == 3 && confirm[2].ToLower() == Player.m_localPlayer.GetPlayerName().ToLower())
                                        {
                                            // ResetData receives the player name, so only this
                                            // character's stats are cleared.
                                            StatsLogger.Stats.ResetData(Player.m_localPlayer.GetPlayerName());
                                            SendMessage(context, "All StatsLogger Stats have been reset for '" + Player.m_localPlayer.GetPlayerName() + "'.");
                                        }
                                        // Disarmed on every confirming call, matched or not.
                                        StatsLogger.Stats.ResetFlag = false;
                                    }
                                    else
                                    {
                                        StatsLogger.Stats.ResetFlag = true;
                                        SendMessage(context, "<color=red>WARNING!</color> Do you want to reset ALL stats logged by the StatsLogger Mod for this Character? Type '/statslogger reset " + Player.m_localPlayer.GetPlayerName() + "' to confirm.");
                                    }
                                }
                                else
                                {
                                    // Without a local player there is no name to confirm against,
                                    // so the flag is left as it was.
                                    SendMessage(context, "<color=red>Not logged in with any character.</color>");
                                }
                                return false;
                            }
                        // Prints the counters the game itself keeps in the player profile; when
                        // there is no game or no profile stats it prints nothing.
                        case "retail":
                            {
                                if (Game.instance != null)
                                {
                                    var profile = Game.instance.GetPlayerProfile();
                                    if (profile != null && profile.m_playerStats != null)
                                    {
                                        SendMessage(context, string.Format("Kills: {0}, Deaths: {1}, Crafts: {2}, Builds: {3}", profile.m_playerStats.m_kills, profile.m_playerStats.m_deaths, profile.m_playerStats.m_crafts, profile.m_playerStats.m_builds));
                                    }
                                }
                                return false;
                            }
                        // inckills, hidedeaths, chat, console and effect share one shape: with a
                        // parsable boolean they set the flag, echo it and save; with a bad value
                        // they print an error naming the setting; with any other token count they
                        // only show the current value.
                        case "inckills":
                            {
                                if (args.Length == 3)
                                {
                                    if (bool.TryParse(args[2], out bool value))
                                    {
                                        StatsLogger.Stats.RetailKillsIncrease = value;
                                        SendMessage(context, "Increase Retail Kills: " + OnOff(StatsLogger.Stats.RetailKillsIncrease));
                                        StatsLogger.Stats.SaveSettings();
                                    }
                                    else
                                    {
                                        SendMessage(context, "<color=red>Error:</color> Invalid value '" + args[2] + "' for 'Increase Retail Kills'");
                                    }
                                }
                                else
                                {
                                    SendMessage(context, "Increase Retail Kills: " + OnOff(StatsLogger.Stats.RetailKillsIncrease));
                                }
                                return false;
                            }
                        case "hidedeaths":
                            {
                                if (args.Length == 3)
                                {
                                    if (bool.TryParse(args[2], out bool value))
                                    {
                                        StatsLogger.Stats.HideDeathStats = value;
                                        SendMessage(context, "Hide Player Death Stats: " + OnOff(StatsLogger.Stats.HideDeathStats));
                                        StatsLogger.Stats.SaveSettings();
                                    }
                                    else
                                    {
                                        SendMessage(context, "<color=red>Error:</color> Invalid value '" + args[2] + "' for 'Hide Player Death Stats'");
                                    }
                                }
                                else
                                {
                                    SendMessage(context, "Hide Player Death Stats: " + OnOff(StatsLogger.Stats.HideDeathStats));
                                }
                                return false;
                            }
                        case "chat":
                            {
                                if (args.Length == 3)
                                {
                                    if (bool.TryParse(args[2], out bool value))
                                    {
                                        StatsLogger.Stats.AnnounceChat = value;
                                        SendMessage(context, "Announce Stats Milestones in Chatbox (Local): " + OnOff(StatsLogger.Stats.AnnounceChat));
                                        StatsLogger.Stats.SaveSettings();
                                    }
                                    else
                                    {
                                        SendMessage(context, "<color=red>Error:</color> Invalid value '" + args[2] + "' for 'Announce Stats Milestones in Chatbox (Local)'");
                                    }
                                }
                                else
                                {
                                    SendMessage(context, "Announce Stats Milestones in Chatbox (Local): " + OnOff(StatsLogger.Stats.AnnounceChat));
                                }
                                return false;
                            }
                        case "console":
                            {
                                if (args.Length == 3)
                                {
                                    if (bool.TryParse(args[2], out bool value))
                                    {
                                        StatsLogger.Stats.AnnounceConsole = value;
                                        SendMessage(context, "Announce Stats Milestones in Console: " + OnOff(StatsLogger.Stats.AnnounceConsole));
                                        StatsLogger.Stats.SaveSettings();
                                    }
                                    else
                                    {
                                        SendMessage(context, "<color=red>Error:</color> Invalid value '" + args[2] + "' for 'Announce Stats Milestones in Console'");
                                    }
                                }
                                else
                                {
                                    SendMessage(context, "Announce Stats Milestones in Console: " + OnOff(StatsLogger.Stats.AnnounceConsole));
                                }
                                return false;
                            }
                        case "effect":
                            {
                                if (args.Length == 3)
                                {
                                    if (bool.TryParse(args[2], out bool value))
                                    {
                                        StatsLogger.Stats.AnnounceEffect = value;
                                        SendMessage(context, "Announce Stats Milestones with Effect: " + OnOff(StatsLogger.Stats.AnnounceEffect));
                                        StatsLogger.Stats.SaveSettings();
                                    }
                                    else
                                    {
                                        SendMessage(context, "<color=red>Error:</color> Invalid value '" + args[2] + "' for 'Announce Stats Milestones with Effect'");
                                    }
                                }
                                else
                                {
                                    SendMessage(context, "Announce Stats Milestones with Effect: " + OnOff(StatsLogger.Stats.AnnounceEffect));
                                }
                                return false;
                            }
                        // Accepts any non-negative integer, including 0; negatives and non-numbers
                        // get the same invalid-value error.
                        case "cooldown":
                            {
                                if (args.Length == 3)
                                {
                                    if (int.TryParse(args[2], out int minutes) && minutes >= 0)
                                    {
                                        StatsLogger.Stats.AnnounceIntervalMinutes = minutes;
                                        SendMessage(context, string.Format("Announce Stats Milestones Cooldown: <color=green>{0}</color>", StatsLogger.Stats.AnnounceIntervalMinutes));
                                        StatsLogger.Stats.SaveSettings();
                                    }
                                    else
                                    {
                                        SendMessage(context, "<color=red>Error:</color> Invalid value '" + args[2] + "' for 'Announce Stats Milestones Cooldown'");
                                    }
                                }
                                else
                                {
                                    SendMessage(context, string.Format("Announce Stats Milestones Cooldown: <color=green>{0}</color>", StatsLogger.Stats.AnnounceIntervalMinutes));
                                }
                                return false;
                            }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Chat input is treated as a command only when it starts with a slash.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "InputText")]
        private class ReadChat
        {
            /// <summary>
            /// Runs after the game's own InputText and reads m_input.text as it stands at that
            /// point; the leading slash is removed so '/sl chat true' is parsed as 'sl chat true'.
            /// </summary>
            private static void Postfix(Chat __instance)
            {
                string text = __instance.m_input.text;
                if (text.StartsWith("/"))
                {
                    text = text.Substring(1);
                    ParseMessage(__instance, text);
                }
            }
        }

        /// <summary>
        /// Unlike the chat patch, console input is parsed whether or not it starts with a slash, so
        /// both 'sl' and '/sl' work there.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InputText")]
        private class ReadConsole
        {
            private static void Postfix(Terminal __instance)
            {
                string text = __instance.m_input.text;
                if (text.StartsWith("/"))
                {
                    text = text.Substring(1);
                }
                ParseMessage(__instance, text);
            }
        }
    }
}
