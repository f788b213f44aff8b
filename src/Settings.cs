/*
 * Keeps per-character statistics in memory, stores them in a versioned binary file with rotating
 * backups, and reads and writes a small key=value settings file. Game hooks call UpdateTotal,
 * UpdateCombinedSingle or UpdateSingle. These build a key of the form type|details|action and pass
 * it to InternalUpdate, which either adds the value to a time buffer or applies it at once through
 * Update. Update finds or creates the matching StatsEntry, marks the data as changed and asks
 * CheckAnnounce whether a milestone was crossed. LoadFile or ResetData must run first, because
 * Update ignores calls while no character is loaded. BurstUpdate, SaveFile and AutoSave flush the
 * buffer and write changes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimStatsLogger
{
    public class Settings
    {
        /// <summary>
        /// Lets the reflection lookups in CheckAnnounce reach private instance members of game
        /// classes, such as the player's head transform and the AddString methods.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Every stats, backup and settings file lives in this fixed folder under the user's
        /// application-data directory; the constructor creates it.
        /// </summary>
        private static readonly string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "selvevo", "ValheimStatsLogger");
        private static readonly string FilenameSettings = Path.Combine(AppDataPath, "settings.cfg");
        private static readonly string FileExt = "dat";

        /// <summary>
        /// Written as the first int of every stats file; LoadFile moves aside any file whose first
        /// int differs instead of parsing it.
        /// </summary>
        private const int CurrentDataVersion = 1;

        private CharacterStats StatsInformation;
        /// <summary>
        /// Set by every Update and cleared by SaveFile; SaveFile writes nothing and AutoSave does
        /// not trigger while it is false.
        /// </summary>
        private bool HasChanges = false;
        /// <summary>
        /// Seconds summed by BurstUpdate since the time buffer was last flushed; ApplyTimeBuffers
        /// resets it to zero.
        /// </summary>
        private float BurstBuffer = 0f;
        private int BackupsMax = 3;
        /// <summary>
        /// Cycles through 1..BackupsMax and names the next .bkpN copy SaveFile makes; every new
        /// instance starts again at 1.
        /// </summary>
        private int BackupsPointer = 1;
        private DateTime LastSave = DateTime.Now;
        private readonly int AutoSaveIntervalMinutes = 15;
        /// <summary>
        /// Pending amounts keyed by the same type|details|action string as the entries, held until
        /// ApplyTimeBuffers passes each one to Update.
        /// </summary>
        private Dictionary<string, float> TimeBuffer = new Dictionary<string, float>();
        private readonly float BurstLimitSeconds = 5f;

        // SETTINGS
        public bool AnnounceChat = false;
        /// <summary>
        /// Minimum minutes between two announcements. LastAnnounce starts at construction time, so
        /// the first announcement also waits one full interval.
        /// </summary>
        public int AnnounceIntervalMinutes = 5;
        public DateTime LastAnnounce = DateTime.Now;
        public bool AnnounceConsole = true;
        public bool AnnounceEffect = true;
        public bool RetailKillsIncrease = true;
        public bool HideDeathStats = false;
        public bool DebugMessagesInUnityConsole = false;

        public bool ResetFlag = false;

        /// <summary>
        /// Creating an existing directory does nothing, so constructing the class more than once is
        /// harmless.
        /// </summary>
        public Settings()
        {
            // Ensure Path
            Directory.CreateDirectory(AppDataPath);

            DebugLogger.Log("[STATS] Initialized.");
        }

        /// <summary>
        /// Replaces the loaded stats with an empty set for the character without touching the file;
        /// a later SaveFile with changes overwrites the file after backing it up.
        /// </summary>
        public void ResetData(string character)
        {
            StatsInformation = new CharacterStats(character);
        }

        /// <summary>
        /// Reads the character's .dat file into a new CharacterStats. The layout is an int version,
        /// the character name and an int entry count. Each entry then holds a name, two time
        /// strings and a float amount, all in the BinaryWriter encoding that SaveFile uses. A
        /// missing file leaves the empty stats in place.
        /// </summary>
        public void LoadFile(string character)
        {
            string name = Path.Combine(AppDataPath, character + "." + FileExt);
            string nameFkt = Path.Combine(AppDataPath, character + "." + FileExt + ".fkt");
            string nameV = Path.Combine(AppDataPath, character + "." + FileExt + ".v");

            // Created before any reading, so a missing, outdated or unreadable file still leaves
            // an empty, usable stats set.
            StatsInformation = new CharacterStats(character);
            if (File.Exists(name))
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(name, FileMode.Open);
                    BinaryReader br = new BinaryReader(fs);

                    // Check Version
                    int version = br.ReadInt32();
                    // A file with another data version is not parsed. It is renamed to .v plus its
                    // version number (for example name.dat.v2), and the stats stay empty.
                    if (version != CurrentDataVersion)
                    {
                        DebugLogger.LogError($"[STATS] Wrong version '{version}'");
                        fs.Close();
                        // A second file of the same version replaces the one moved aside before.
                        File.Move(name, nameV + version, true);
                        return;
                    }

                    StatsInformation.Version = version;
                    StatsInformation.CharacterName = br.ReadString();
                    int count = br.ReadInt32();

                    // Each name goes through the StatsEntry.Name setter, which parses it. A
                    // malformed name, an unknown enum value or an unparsable time throws here and
                    // ends in the catch below.
                    for (int i = 0; i < count; i++)
                    {
                        StatsInformation.Entries.Add(new StatsEntry() {
                            Name = br.ReadString(),
                            FirstLogged = DateTime.Parse(br.ReadString()),
                            LastLogged = DateTime.Parse(br.ReadString()),
                            Amount = br.ReadSingle()
                        });
                    }

                    fs.Close();
                }
                catch (Exception ex)
                {
                    // Any read or parse failure, including a truncated file, discards the entries
                    // read so far and starts with empty stats.
                    DebugLogger.LogError("[STATS] " + ex.Message);
                    StatsInformation = new CharacterStats(character);

                    // The file is renamed to .fkt only if it was actually opened; when opening
                    // itself failed, the file stays where it is.
                    if (File.Exists(name) && fs != null)
                    {
                        fs.Close();
                        File.Move(name, nameFkt, true);
                    }
                }
            }
        }

        /// <summary>
        /// Flushes the time buffer, then rewrites the character's .dat file with all entries if
        /// anything has changed. Before overwriting, the existing file is copied to a rotating
        /// backup: with BackupsMax 3, successive saves write .bkp1, .bkp2, .bkp3 and then .bkp1
        /// again.
        /// </summary>
        public void SaveFile(string character)
        {
            // Save 'LastSave' regardless 
            LastSave = DateTime.Now;

            // Must come before the HasChanges check, because flushing buffered time calls Update,
            // and Update sets HasChanges.
            ApplyTimeBuffers();

            // Write only if there were changes
            if (!HasChanges)
            {
                return;
            }
            HasChanges = false;

            string name = Path.Combine(AppDataPath, character + "." + FileExt);

            string backupPath = Path.Combine(AppDataPath, string.Format("{0}.{1}.bkp{2}", character, FileExt, BackupsPointer));

            if (File.Exists(name))
            {
                if (File.Exists(name))
                {
                    File.Copy(name, backupPath, true);
                }
                // The pointer advances only when a backup was made. The first save of a new
                // character makes no copy, and the next save still uses .bkp1.
                if (++BackupsPointer > BackupsMax)
                {
                    BackupsPointer = 1;
                }
            }

            FileStream fs = null;
            try
            {
                // FileMode.Create truncates an existing file, so the fields below must be written
                // in exactly the order LoadFile reads them.
                fs = new FileStream(name, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);

                // This is the version stored on the loaded stats, which is CurrentDataVersion for
                // new stats and for any file LoadFile accepted.
                bw.Write(StatsInformation.Version);
                bw.Write(StatsInformation.CharacterName);
                bw.Write(StatsInformation.Entries.Count);
                foreach (var entry in StatsInformation.Entries)
                {
                    bw.Write(entry.Name);
                    // Times are written in the round-trip format, which DateTime.Parse reads in
                    // any culture; files written before in the current culture still load.
                    bw.Write(entry.FirstLogged.ToString("o"));
                    bw.Write(entry.LastLogged.ToString("o"));
                    bw.Write(entry.Amount);
                }
                bw.Flush();
                bw.Close();

                fs.Close();
            }
            catch (Exception ex)
            {
                DebugLogger.LogError("[STATS] " + ex.Message);
                fs?.Close();
            }
        }

        /// <summary>
        /// Writes only when there are changes and the last save, with or without changes, is more
        /// than AutoSaveIntervalMinutes (15) old. For example, after a save at minute 0, changes
        /// made at minute 5 are written by the first call after minute 15.
        /// </summary>
        public void AutoSave(string character)
        {
            if (HasChanges && LastSave.CompareTo(DateTime.Now.AddMinutes(-AutoSaveIntervalMinutes)) < 0)
            {
                // Save file
                SaveFile(character);
            }
        }

        /// <summary>
        /// Version defaults to CurrentDataVersion, so newly created stats are saved with the
        /// current format number.
        /// </summary>
        public class CharacterStats
        {
            public string CharacterName;
            public int Version = CurrentDataVersion;
            public List<StatsEntry> Entries = new List<StatsEntry>();

            public CharacterStats(string character)
            {
                CharacterName = character;
            }
        }

        /// <summary>
        /// One counter. Its Name is the storage key; assigning Name also parses the type, the
        /// action and the detail pairs that the getters and GetPrettyName read. Name must therefore
        /// be set before any of them is used, as every creation in Update and LoadFile does.
        /// </summary>
        public class StatsEntry
        {
            private string _name;

            private LogActions _action;
            private LogTypes _type;
            private Dictionary<LogDetails, string> _details;

            public LogActions GetLogAction()
            {
                return this._action;
            }
            public LogTypes GetLogType()
            {
                return this._type;
            }
            public Dictionary<LogDetails, string> GetDetails()
            {
                return this._details;
            }
            /// <summary>
            /// True only when the detail exists and its value matches exactly, including case.
            /// </summary>
            public bool IsDetail(LogDetails detail, string value)
            {
                return this._details.ContainsKey(detail)
                    && this._details[detail] == value;
            }
            public string GetDetail(LogDetails detail)
            {
                if (this._details.ContainsKey(detail))
                {
                    return this._details[detail];
                }
                return null;
            }
            /// <summary>
            /// True for entries whose only detail is this one, such as those from UpdateSingle,
            /// which store just a target.
            /// </summary>
            public bool HasOnlyDetail(LogDetails detail)
            {
                if (this._details.Count == 1
                    && this._details.ContainsKey(detail))
                {
                    return true;
                }
                return false;
            }
            public bool HasDetail(LogDetails detail)
            {
                if (this._details.ContainsKey(detail))
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Builds a readable label. A Single entry with Target Boar, Level 2 and Weapon Axe and
            /// the action Kills gives "Boar (Level 2) with Axe Kills". A Total entry for Kills
            /// gives "Total Kills". The weapon goes before the action only when there is no target.
            /// </summary>
            public string GetPrettyName()
            {
                string name = "";

                if (this._type == LogTypes.Total)
                {
                    name += "Total ";
                }

                if (this._details.ContainsKey(LogDetails.Weapon)
                    && !this._details.ContainsKey(LogDetails.Target))
                {
                    name += this._details[LogDetails.Weapon] + " ";
                }

                if (this._details.ContainsKey(LogDetails.Target))
                {
                    name += this._details[LogDetails.Target] + " ";

                    if (this._details.ContainsKey(LogDetails.Level))
                    {
                        name += "(Level " + this._details[LogDetails.Level] + ") ";
                    }

                    if (this._details.ContainsKey(LogDetails.Weapon))
                    {
                        name += "with " + this._details[LogDetails.Weapon] + " ";
                    }
                }

                name += this._action;

                return name;
            }

            public string Name {
                get { return this._name; }
                set {
                    // Expects three '|' parts: type, comma-separated details and action, for
                    // example "single|target:Boar,level:2|kills". Both enums parse
                    // case-insensitively, matching the lowercase keys InternalUpdate builds. Fewer
                    // than three parts or an unknown name throws.
                    var type = value.Split('|');
                    this._type = (LogTypes) Enum.Parse(typeof(LogTypes), type[0], true);
                    this._action = (LogActions) Enum.Parse(typeof(LogActions), type[2], true);

                    this._details = new Dictionary<LogDetails, string>();
                    foreach (string detailString in type[1].Split(','))
                    {
                        string[] detail = detailString.Split(':');
                        // Pairs that do not split into exactly two parts, or whose key is not a
                        // LogDetails name, are dropped; a value that contains ':' is dropped too.
                        // A Total key's empty middle part gives one empty piece and so no details.
                        if (detail.Length == 2 && Enum.TryParse<LogDetails>(detail[0], true, out LogDetails detailKey))
                        {
                            this._details.Add(detailKey, detail[1]);
                        }
                    }

                    // Kept unchanged, because Update finds entries by comparing this exact string.
                    this._name = value;
                }
            }

            public DateTime FirstLogged { get; set; }
            public DateTime LastLogged { get; set; }
            public float Amount { get; set; }
            public string GetFormattedAmount()
            {
                string formattedAmount = "";
                // Time, Biome and StatusEffect counters hold seconds and are shown as hh:mm:ss.
                // The fraction is cut off, and hours are not wrapped at 24: 3725 gives 3725 % 60 =
                // 5, 3725 / 60 % 60 = 2, 3725 / 3600 = 1, so "01:02:05".
                if ((_action).HasFlag(LogActions.Time)
                    || (_action).HasFlag(LogActions.Biome)
                    || (_action).HasFlag(LogActions.StatusEffect))
                {
                    // Seconds to Time
                    int seconds = (int)Amount % 60;
                    int minutes = (int)Amount / 60 % 60;
                    int hours = (int)Amount / 3600;

                    formattedAmount = String.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
                }
                else
                {
                    // Other counters are rounded to one decimal and formatted in the current
                    // culture, so 12.345 becomes "12.3" or "12,3".
                    formattedAmount = Math.Round(Amount, 1).ToString();
                }

                return formattedAmount;
            }
        }

        /// <summary>
        /// Called with elapsed seconds. Once more than five seconds have built up, the buffered
        /// amounts are written into the entries. Update, its entry search and CheckAnnounce then
        /// run once per key per flush instead of on every call.
        /// </summary>
        public void BurstUpdate(float dt)
        {
            BurstBuffer += dt;

            if (BurstBuffer > BurstLimitSeconds)
            {
                ApplyTimeBuffers();
            }
        }

        private void ApplyTimeBuffers()
        {
            BurstBuffer = 0f;

            // Iterates a copy of the keys because the loop removes entries from the dictionary.
            foreach (string name in TimeBuffer.Keys.ToArray())
            {
                Update(name, TimeBuffer[name]);
                TimeBuffer.Remove(name);
            }
        }

        /// <summary>
        /// Total counters carry no details, so the key is, for example, "total||kills".
        /// </summary>
        public void UpdateTotal(LogActions action, float value = 1, bool useTimeBuffer = false)
        {
            InternalUpdate(LogTypes.Total, "", action, value, useTimeBuffer);
        }

        /// <summary>
        /// Records one event under five detail combinations. Killing a level-2 Boar with an Axe
        /// adds to "target:Boar,level:2,weapon:Axe", "target:Boar,level:2",
        /// "target:Boar,weapon:Axe", "target:Boar" and "weapon:Axe". Callers add the Total counter
        /// separately.
        /// </summary>
        public void UpdateCombinedSingle(LogActions action, Character target, ItemDrop.ItemData weapon, float value = 1, bool useTimeBuffer = false)
        {
            string name;
            string targetString = target != null ? target.m_name : StringDetailsMisc.Unknown.ToString();
            string weaponString = weapon != null ? weapon.m_shared.m_name : StringDetailsMisc.Unknown.ToString();
            // A null target, such as a blocked hit with no attacker, is counted at level 0.
            int level = target != null ? target.GetLevel() : 0;

            name = $"target:{targetString},level:{level},weapon:{weaponString}";
            InternalUpdateSingle(action, name, value, useTimeBuffer);

            name = $"target:{targetString},level:{level}";
            InternalUpdateSingle(action, name, value, useTimeBuffer);

            name = "target:" + targetString + ",weapon:" + weaponString;
            InternalUpdateSingle(action, name, value, useTimeBuffer);

            name = "target:" + targetString;
            InternalUpdateSingle(action, name, value, useTimeBuffer);

            name = "weapon:" + weaponString;
            InternalUpdateSingle(action, name, value, useTimeBuffer);
        }

        /// <summary>
        /// Variant for non-character targets. The target's runtime type selects how its name is
        /// read, and only the weapon combinations are recorded.
        /// </summary>
        public void UpdateCombinedSingle(LogActions action, object target, ItemDrop.ItemData weapon, float value = 1, bool useTimeBuffer = false)
        {
            string name;
            string targetString;
            if (target == null)
            {
                targetString = StringDetailsMisc.Unknown.ToString();
            }
            else if (target.GetType() == typeof(TreeBase))
            {
                // Unity appends "(Clone)" to the names of instantiated objects; removing it lets
                // every instance of a prefab share one counter.
                targetString = ((TreeBase)target).name.Replace("(Clone)", "").Trim();
            }
            else if (target.GetType() == typeof(TreeLog))
            {
                targetString = ((TreeLog)target).name.Replace("(Clone)", "").Trim();
            }
            else if (target.GetType() == typeof(WearNTear))
            {
                // The piece name comes from WearNTear's private m_piece field, read by reflection.
                targetString = ((Piece)typeof(WearNTear).GetField("m_piece", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target)).m_name;
            }
            else if (target.GetType() == typeof(Destructible))
            {
                targetString = ((Destructible)target).name.Replace("(Clone)", "").Trim();
            }
            else if (target.GetType() == typeof(MineRock5))
            {
                targetString = ((MineRock5)target).m_name;
            }
            else if (target != null && target.GetType() == typeof(ItemDrop.ItemData))
            {
                targetString = ((ItemDrop.ItemData)target).m_shared.m_name;
            }
            else
            {
                targetString = StringDetailsMisc.Unknown.ToString();
            }


            string weaponString = weapon != null ? weapon.m_shared.m_name : StringDetailsMisc.Unknown.ToString();

            // Without a target only the weapon counter is updated, so no "target:Unknown" entries
            // are created here.
            if (target != null)
            {
                name = "target:" + targetString + ",weapon:" + weaponString;
                InternalUpdateSingle(action, name, value, useTimeBuffer);

                name = "target:" + targetString;
                InternalUpdateSingle(action, name, value, useTimeBuffer);
            }

            name = "weapon:" + weaponString;
            InternalUpdateSingle(action, name, value, useTimeBuffer);
        }

        /// <summary>
        /// With set true the counter is replaced instead of increased, for values that are measured
        /// rather than summed.
        /// </summary>
        public void UpdateSingle(LogActions action, string target, float value, bool useTimeBuffer = false, bool set = false)
        {
            string name = "target:" + target;
            InternalUpdateSingle(action, name, value, useTimeBuffer, set);
        }

        private void InternalUpdateSingle(LogActions action, string target, float value, bool useTimeBuffer = false, bool set = false)
        {
            InternalUpdate(LogTypes.Single, target, action, value, useTimeBuffer, set);
        }

        private void InternalUpdate(LogTypes type, string target, LogActions action, float value, bool useTimeBuffer = false, bool set = false)
        {
            // Builds the entry key: a Single Kills update with target "target:Boar" becomes
            // "single|target:Boar|kills". Type and action are lowercased; the detail text keeps
            // its case.
            string name = type.ToString().ToLower() + "|" + target + "|" + action.ToString().ToLower();

            // Buffered amounts only reach the entry, and only count as changes, on the next
            // ApplyTimeBuffers.
            if (useTimeBuffer)
            {
                if (!TimeBuffer.ContainsKey(name))
                {
                    TimeBuffer.Add(name, 0f);
                }
                TimeBuffer[name] += value;
            }
            else
            {
                // A set replaces the value, so any pending buffered amount for the same key is
                // dropped; otherwise the next flush would add it on top of the new value.
                if (set && TimeBuffer.ContainsKey(name))
                {
                    TimeBuffer.Remove(name);
                }

                Update(name, value, set);
            }
        }

        /// <summary>
        /// Applies one amount to the loaded stats. A new key creates an entry with the value as its
        /// amount, whether or not set is true. An existing key is increased or replaced and its
        /// LastLogged time is updated. The entry search is a linear scan over all entries.
        /// </summary>
        private void Update(string name, float value, bool set = false)
        {
            if (StatsInformation == null)
            {
                DebugLogger.LogWarning("[STATS] NO CHARACTER LOADED");
                return;
            }

            HasChanges = true;

            float old = 0;
            var entry = StatsInformation.Entries.Find(x => x.Name == name);
            if (entry == null)
            {
                entry = new StatsEntry()
                {
                    Name = name,
                    Amount = value,
                    FirstLogged = DateTime.Now,
                    LastLogged = DateTime.Now
                };
                StatsInformation.Entries.Add(entry);
            }
            else
            {
                old = entry.Amount;
                if (set)
                {
                    entry.Amount = value;
                }
                else
                {
                    entry.Amount += value;
                }
                entry.LastLogged = DateTime.Now;
            }

            // For a new entry the old amount is 0, so its first value can already trigger an
            // announcement, for example reaching 1.
            CheckAnnounce(entry, old);

            if (DebugMessagesInUnityConsole)
            {
                DebugLogger.Log($@"[STATS] {entry.Name}: {entry.Amount}");
            }
        }

        /// <summary>
        /// Returns the stored list itself, so changes a caller makes to it change the saved stats.
        /// </summary>
        public List<StatsEntry> GetStatsList()
        {
            if (StatsInformation == null)
            {
                DebugLogger.LogWarning("[STATS] StatsInformation not loaded!");
                return new List<StatsEntry>() { };
            }

            return StatsInformation.Entries;
        }

        /// <summary>
        /// Decides whether the change from oldAmount to the entry's new amount crossed a milestone,
        /// and if so shows it. The cooldown is checked first, and the milestone check follows. Up
        /// to 100 the milestones are 1, 5, 10, 25, 50, 75 and 100; above 100 they are multiples of
        /// a power of ten, one step below the old amount's magnitude.
        /// </summary>
        private void CheckAnnounce(StatsEntry stat, float oldAmount)
        {
            // IS COOLDOWN
            if (LastAnnounce.CompareTo(DateTime.Now.AddMinutes(-AnnounceIntervalMinutes)) > 0)
            {
                return;
            }

            int[] N = new int[] { 1, 5, 10, 25, 50, 75, 100 };
            bool shouldAnnounce = false;
            int K = 100;

            // Example: old 350 raises K to 1000 and then divides it back to 100. A rise to 420 is
            // below 100, but 350 % 100 = 50 is greater than 420 % 100 = 20, so crossing 400
            // announces. Old 1500 uses K = 1000.
            if (oldAmount > K)
            {
                while (oldAmount > K)
                {
                    K *= 10;
                }
                K /= 10;

                // A jump of at least K always crosses a multiple, even when the remainders alone
                // would not show it.
                if (stat.Amount - oldAmount >= K)
                {
                    shouldAnnounce = true;
                }
                else
                {
                    if ((oldAmount % K) > (stat.Amount % K))
                    {
                        shouldAnnounce = true;
                    }
                }
            }
            else
            {
                // Example: old 9 and new 10 announces because 10 is passed; old 11 and new 20 does
                // not.
                foreach (int n in N)
                {
                    if (oldAmount < n && stat.Amount >= n)
                    {
                        shouldAnnounce = true;
                        break;
                    }
                }
            }

            // EFFECT & MESSAGE
            if (shouldAnnounce && Chat.instance != null)
            {
                // Filter unwanted ones
                if (HideDeathStats)
                {
                    // Deaths
                    if (stat.GetLogAction() == LogActions.Deaths)
                    {
                        return;
                    }
                    if (stat.GetDetail(LogDetails.Target) != null
                        && stat.GetDetail(LogDetails.Target).ToLower() == StringDetailsTime.LastDeath.ToString().ToLower())
                    {
                        return;
                    }
                }

                LastAnnounce = DateTime.Now;

                string message = $@"<color=purple>[STATS]</color> {stat.GetPrettyName()}: {stat.GetFormattedAmount()}";

                // Plays the skill-level-up effect at the head transform, which is read from a
                // private Player field by reflection, and queues an unlock message using the mod's
                // icon.
                if (AnnounceEffect && Player.m_localPlayer != null)
                {
                    Transform head = (Transform)typeof(Player).GetField("m_head", Flags).GetValue(Player.m_localPlayer);
                    Player.m_localPlayer.m_skillLevelupEffects.Create(head.position, head.rotation, head, 0.2f);

                    MessageHud.instance.QueueUnlockMsg(UserInterface.StatsLoggerIcon, $"Character Stats", stat.GetPrettyName() + ": " + stat.GetFormattedAmount());
                }
                if (AnnounceChat && Chat.instance != null)
                {
                    // AddString is looked up by reflection with Flags and a single string
                    // parameter, so the overload taking one string is called.
                    var miAddString = typeof(Chat).GetMethod("AddString", Flags, null, new System.Type[] { typeof(string) }, null);
                    miAddString.Invoke(Chat.instance, new[] { message });
                }
                if (AnnounceConsole && Console.instance != null)
                {
                    var miAddString = typeof(Console).GetMethod("AddString", Flags, null, new System.Type[] { typeof(string) }, null);
                    miAddString.Invoke(Console.instance, new[] { message });
                }
            }
        }

        // LOAD/ SAVE SETTINGS
        public void LoadSettings()
        {
            // The three announce flags are reset to their defaults before reading. The interval,
            // retailkills and hidedeathstats settings keep their current values when the file
            // lacks them.
            DebugLogger.Log("[STATS] Loading Settings...");

            this.AnnounceChat = false;
            this.AnnounceConsole = true;
            this.AnnounceEffect = true;

            if (File.Exists(FilenameSettings))
            {
                string[] lines = File.ReadAllLines(FilenameSettings);

                foreach (string line in lines)
                {
                    // Splits at the first '=' only, so a value may itself contain '='; lines
                    // without '=' are skipped.
                    string[] kv = line.Split(new char[] { '=' }, 2);

                    if (kv.Length != 2)
                    {
                        continue;
                    }

                    // Keys must match exactly in lowercase, and unknown keys are ignored.
                    // bool.TryParse accepts "true" or "false" in any case, and an unparsable value
                    // leaves the setting unchanged.
                    if (kv[0] == "announcechat")
                    {
                        if (bool.TryParse(kv[1], out bool value))
                        {
                            this.AnnounceChat = value;
                            DebugLogger.Log("[STATS] Setting: " + kv[0] + "=" + kv[1]);
                        }
                        continue;
                    }

                    if (kv[0] == "announceconsole")
                    {
                        if (bool.TryParse(kv[1], out bool value))
                        {
                            this.AnnounceConsole = value;
                            DebugLogger.Log("[STATS] Setting: " + kv[0] + "=" + kv[1]);
                        }
                        continue;
                    }

                    if (kv[0] == "announceeffect")
                    {
                        if (bool.TryParse(kv[1], out bool value))
                        {
                            this.AnnounceEffect = value;
                            DebugLogger.Log("[STATS] Setting: " + kv[0] + "=" + kv[1]);
                        }
                        continue;
                    }

                    if (kv[0] == "announceinterval")
                    {
                        if (int.TryParse(kv[1], out int value))
                        {
                            this.AnnounceIntervalMinutes = value;
                            DebugLogger.Log("[STATS] Setting: " + kv[0] + "=" + kv[1]);
                        }
                        continue;
                    }

                    if (kv[0] == "retailkills")
                    {
                        if (bool.TryParse(kv[1], out bool value))
                        {
                            this.RetailKillsIncrease = value;
                            DebugLogger.Log("[STATS] Setting: " + kv[0] + "=" + kv[1]);
                        }
                        continue;
                    }

                    if (kv[0] == "hidedeathstats")
                    {
                        if (bool.TryParse(kv[1], out bool value))
                        {
                            this.HideDeathStats = value;
                            DebugLogger.Log("[STATS] Setting: " + kv[0] + "=" + kv[1]);
                        }
                        continue;
                    }

                    // loglevel is matched case-sensitively against DebugLogger.LogTypes, and a
                    // number is also accepted. It is read here but is not among the keys
                    // SaveSettings writes.
                    if (kv[0] == "loglevel"
                        && Enum.TryParse<DebugLogger.LogTypes>(kv[1], out var value2))
                    {
                        DebugLogger.MinLogLevel = value2;
                        DebugLogger.Log("[STATS] Setting: " + kv[0] + "=" + kv[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes six key=value lines in the format LoadSettings reads, replacing the whole
        /// settings file.
        /// </summary>
        public void SaveSettings()
        {
            DebugLogger.Log("[STATS] Saving Settings...");

            string[] lines = new string[] {
                "announcechat=" + (this.AnnounceChat ? "true" : "false"),
                "announceconsole=" + (this.AnnounceConsole ? "true" : "false"),
                "announceeffect=" + (this.AnnounceEffect ? "true" : "false"),
                "announceinterval=" + this.AnnounceIntervalMinutes,
                "retailkills=" + (this.RetailKillsIncrease ? "true" : "false"),
                "hidedeathstats=" + (this.HideDeathStats ? "true" : "false"),
            };
            File.WriteAllLines(FilenameSettings, lines);
        }

        /// <summary>
        /// Member names are written as detail text through ToString, for example Unknown for a
        /// missing target or weapon.
        /// </summary>
        public enum StringDetailsMisc
        {
            Unknown,
            Tree,
            TreeLog,
            EdgeOfTheWorld,
            Drowning,
            Gravity,
        }

        /// <summary>
        /// Names used as target text for measured values; CheckAnnounce compares LastDeath in
        /// lowercase against an entry's target.
        /// </summary>
        public enum StringDetailsTime
        {
            Shipping,
            Swimming,
            Sneaking,
            Sitting,
            SafeAtHome,
            PvPModeEnabled,
            Running,
            Sleeping,
            Crouching,
            Carting,
            Encumbered,
            Sheltered,
            Inside,
            Building,
            LastDeath,
            LastDamageTaken,
        }

        /// <summary>
        /// Member names are the detail keys parsed case-insensitively from entry names; a key that
        /// is not listed here is dropped when the entry name is parsed.
        /// </summary>
        public enum LogDetails
        {
            Target,
            Level,
            Weapon,
            Player
        }

        /// <summary>
        /// Names are stored lowercase inside saved keys and parsed back by name. Renaming or
        /// removing a member makes existing files fail to load, and they are then moved to .fkt.
        /// Time, StatusEffect and Biome are shown as durations.
        /// </summary>
        public enum LogActions
        {
            Dismissed,
            Kills,
            UsedPower,
            Consumed,
            Deaths,
            Crafted,
            Built,
            Jumps,
            Sleeps,
            Attacks,
            TakingHits,
            PickedUp,
            Dropped,
            Teleported,
            DamageDone,
            DamageTaken,
            Destroyed,
            ObjectDamageDone,
            ObjectAttacks,
            ObjectsDestroyed,
            StructureDamageDone,
            StructureAttacks,
            StructuresDestroyed,
            TreeDamageDone,
            TreeAttacks,
            TreesCut,
            RockDamageDone,
            RockAttacks,
            RocksMined,
            Time,
            StatusEffect,
            Biome,
            Blocks,
            BlockedDamage,
            Staggers,
            Interacted,
            ProjectilesFired,
        }

        /// <summary>
        /// Stored lowercase as the first part of every key; Total entries carry no details.
        /// </summary>
        public enum LogTypes
        {
            Single,
            Total,
        }
    }
}
