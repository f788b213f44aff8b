/*
 * A BepInEx plugin entry point that sets everything up and drives per-frame bookkeeping. Awake
 * applies the Harmony patches in the assembly, loads saved stats into the shared Stats object and
 * starts the UI. On each frame, Update expires stale entries from the damage, structure and hit
 * caches on their own timers. While a local player exists, it also autosaves and adds the frame's
 * duration to every time, biome and status-effect counter whose condition holds. The static
 * IsLocal helpers let the patch classes skip events that do not concern the local player.
 */
using BepInEx;
using HarmonyLib;
using System.Linq;
using System.Reflection;

namespace ValheimStatsLogger
{
    [BepInPlugin(GUID, DisplayName, Version)]
    public class StatsLogger : BaseUnityPlugin
    {
        public const string GUID = "de.selvevo.statslogger";
        public const string DisplayName = "Stats Logger (by selvevo)";
        public const string Version = "1.2.0";

        /// <summary>
        /// Covers private and public, instance and static members, and is used for the reflective
        /// read of Player.m_seman in Update.
        /// </summary>
        public const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// A single stats store that the patch classes update through StatsLogger.Stats.
        /// </summary>
        public static Settings Stats = new Settings();
        public static bool Debugging = false;

        private void Awake()
        {
            DebugLogger.Prefix = GUID;

            Harmony harmony = new Harmony(GUID);
            // PatchAll scans this assembly for [HarmonyPatch] classes, so Misc, Projectiles,
            // ShipTriggers and the other patch classes are hooked here.
            harmony.PatchAll();

            Stats.LoadSettings();

            UserInterface.Init();
        }

        private void Update()
        {
            // Each cache is swept at most once per interval: the check passes once the last sweep
            // is older than IntervalSeconds, and the timestamp is reset before the sweep. Entries
            // older than the TTL are then removed; with a 30-second TTL, an entry stamped 40
            // seconds ago is removed and one stamped 20 seconds ago stays.
            if (DamageAndHits.LastCleanupAtkByPlayer < System.DateTime.Now.AddSeconds(-DamageAndHits.IntervalSecondsAtkByPlayer))
            {
                DamageAndHits.LastCleanupAtkByPlayer = System.DateTime.Now;

                // The expired keys are copied with ToList before removal, because removing from a
                // Dictionary while enumerating its Keys throws InvalidOperationException.
                if (DamageAndHits.RecentlyAttackedByPlayer.Count > 0)
                    foreach (int remKey in DamageAndHits.RecentlyAttackedByPlayer.Keys.Where(key => DamageAndHits.RecentlyAttackedByPlayer[key].Time < System.DateTime.Now.AddSeconds(-DamageAndHits.TTLSecondsAtkByPlayer)).ToList())
                    {
                        DebugLogger.Log($"[DamageAndHits.RecentlyAttackedByPlayer] REM {remKey}");
                        DamageAndHits.RecentlyAttackedByPlayer.Remove(remKey);
                    }
            }

            if (DamageAndHits.LastCleanupAtkPlayer < System.DateTime.Now.AddSeconds(-DamageAndHits.IntervalSecondsAtkPlayer))
            {
                DamageAndHits.LastCleanupAtkPlayer = System.DateTime.Now;

                // LastAttackedPlayer holds a single record, so it is cleared outright once it is
                // older than its TTL.
                if (DamageAndHits.LastAttackedPlayer != null && DamageAndHits.LastAttackedPlayer.Time < System.DateTime.Now.AddSeconds(-DamageAndHits.TTLSecondsAtkPlayer))
                {
                    // Character is tested with Unity's bool conversion, so a destroyed object is
                    // logged as unknown instead of having m_name read.
                    DebugLogger.Log($"[DamageAndHits.LastAttackedPlayer] REM {(DamageAndHits.LastAttackedPlayer.Character ? DamageAndHits.LastAttackedPlayer.Character.m_name : "unknown")}");
                    DamageAndHits.LastAttackedPlayer = null;
                }
            }

            if (Structures.LastCleanup < System.DateTime.Now.AddSeconds(-Structures.IntervalSeconds))
            {
                Structures.LastCleanup = System.DateTime.Now;

                if (Structures.LastAttackedByPlayer.Count > 0)
                    foreach (int remKey in Structures.LastAttackedByPlayer.Keys.Where(key => Structures.LastAttackedByPlayer[key].Time < System.DateTime.Now.AddSeconds(-Structures.TTLSeconds)).ToList())
                    {
                        DebugLogger.Log($"[Structures.LastAttackedByPlayer] REM {remKey}");
                        Structures.LastAttackedByPlayer.Remove(remKey);
                    }
            }

            if (LocalHitCollector.LastCleanup < System.DateTime.Now.AddSeconds(-LocalHitCollector.IntervalSeconds))
            {
                LocalHitCollector.LastCleanup = System.DateTime.Now;

                // Unlike the other caches, each hit carries its own TTL, so hits removed in the
                // same sweep can differ in age.
                if (LocalHitCollector.Hits.Count > 0)
                    foreach (LocalHitCollector.LocalHit remHit in LocalHitCollector.Hits.Where(item => item.Time < System.DateTime.Now.AddSeconds(-item.TTL)).ToList())
                    {
                        DebugLogger.Log($"[LocalHitCollector.Hits] REM {remHit.UID.id}");
                        LocalHitCollector.Hits.Remove(remHit);
                    }
            }

            if (Player.m_localPlayer != null)
            {
                // Called on every frame while a local player exists, keyed by the player's name.
                Stats.AutoSave(Player.m_localPlayer.GetPlayerName());

                // deltaTime is the number of seconds since the last frame, and every timer below
                // adds it. At 60 fps, each active counter grows by about 0.0167 per frame.
                float frameTime = UnityEngine.Time.deltaTime;

                StatsLogger.Stats.BurstUpdate(frameTime);

                // The state checks are independent, so one frame can add to several entries, for
                // example sneaking and crouching together.
                if (ShipTriggers.IsShipping)
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Shipping.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsSwiming())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Swimming.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsSneaking())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Sneaking.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsCrouching())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Crouching.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsSitting())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Sitting.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsSafeInHome())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.SafeAtHome.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsPVPEnabled())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.PvPModeEnabled.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsRunning())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Running.ToString(), frameTime, true);
                if (Player.m_localPlayer.InBed())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Sleeping.ToString(), frameTime, true);
                if (VagonCheck.IsVagoning)
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Carting.ToString(), frameTime, true);
                if (Player.m_localPlayer.IsEncumbered())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Encumbered.ToString(), frameTime, true);
                if (Player.m_localPlayer.InShelter())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Sheltered.ToString(), frameTime, true);
                if (Player.m_localPlayer.InInterior())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Inside.ToString(), frameTime, true);
                if (Player.m_localPlayer.InPlaceMode())
                    StatsLogger.Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.Building.ToString(), frameTime, true);

                Stats.UpdateSingle(Settings.LogActions.Biome, Player.m_localPlayer.GetCurrentBiome().ToString(), frameTime, true);
                // LastDeath and LastDamageTaken advance on every frame whatever the player's
                // state.
                Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDeath.ToString(), frameTime, true);
                Stats.UpdateSingle(Settings.LogActions.Time, Settings.StringDetailsTime.LastDamageTaken.ToString(), frameTime, true);

                // m_seman is read by reflection with Flags, and then every active status effect
                // adds the frame time under its m_name.
                SEMan seman = (SEMan)typeof(Player).GetField("m_seman", Flags).GetValue(Player.m_localPlayer);
                foreach (StatusEffect se in seman.GetStatusEffects())
                {
                    Stats.UpdateSingle(Settings.LogActions.StatusEffect, se.m_name, frameTime, true);
                }

                // Total time advances once per frame, however many state entries were updated.
                Stats.UpdateTotal(Settings.LogActions.Time, frameTime, true);
            }
        }

        /// <summary>
        /// Returns true only when the object's ZDO owner equals the userID of the local player's
        /// ZDOID. A missing local player, view or ZDO gives false.
        /// </summary>
        public static bool IsLocalOwner(ZNetView nw)
        {
            if (Player.m_localPlayer == null)
                return false;

            ZDOID localPlayerZdoid = Player.m_localPlayer.GetZDOID();

            if (nw == null)
                return false;

            ZDO nwZdo = nw.GetZDO();

            if (nwZdo == null)
                return false;

            return localPlayerZdoid.userID == nwZdo.m_owner;
        }

        public static bool IsLocalPlayer(Character character)
        {
            if (Player.m_localPlayer == null)
                return false;

            if (character == null)
                return false;

            // Identity is decided by Unity instance ID, so only the local player's own object
            // matches.
            if (Player.m_localPlayer.GetInstanceID() != character.GetInstanceID())
                return false;

            return true;
        }
        public static bool IsLocalPlayerInventory(Inventory inventory)
        {
            if (Player.m_localPlayer == null)
                return false;

            if (inventory == null)
                return false;

            Inventory localPlayerInventory = Player.m_localPlayer.GetInventory();
            if (localPlayerInventory == null)
                return false;

            // The inventory is compared with Equals against the local player's own inventory. A
            // missing player, argument or player inventory gives false.
            if (!localPlayerInventory.Equals(inventory))
                return false;

            return true;
        }
    }
}
