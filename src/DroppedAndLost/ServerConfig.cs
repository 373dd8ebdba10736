/*
 * Binds each DalSettings field to a BepInEx config entry and keeps Current, the validated
 * settings, in step with the file. Bind registers every entry together with a reader closure.
 * Apply then runs all readers into a new DalSettings, validates it, parses the forced world keys
 * and logs the warnings. PollReload checks the file's write time at most once a second; on a
 * change it reloads the entries, applies them again and raises a flag that TakeChanged hands out
 * once. Unbind stops the polling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using DroppedAndLost.Core;
using UnityEngine;

namespace DroppedAndLost
{
    // The settings file: one entry per DalSettings field, read again when
    // the file changes on disk.
    internal static class ServerConfig
    {
        /// <summary>
        /// Holds the defaults until Bind's first Apply. Each Apply then replaces it with the result
        /// of validating a freshly read DalSettings, rather than changing the old object's fields.
        /// </summary>
        internal static DalSettings Current { get; private set; } = new DalSettings();
        internal static IList<string> ParsedForcedKeys { get; private set; } = new List<string>();

        // Each one copies an entry's value into a DalSettings.
        private static readonly List<Action<DalSettings>> Readers = new List<Action<DalSettings>>();

        private static ConfigFile _file;
        /// <summary>
        /// Last write time seen, in UTC; PollReload compares the file's current time with it.
        /// </summary>
        private static DateTime _stamp;
        /// <summary>
        /// Unscaled time before which PollReload does nothing.
        /// </summary>
        private static float _nextPoll;
        /// <summary>
        /// Set by a reload and kept until TakeChanged reads it.
        /// </summary>
        private static bool _changed;

        /// <summary>
        /// Must run before PollReload. Each entry's default is the field's initial value in a fresh
        /// DalSettings, and each lambda names the field that the entry's value goes into.
        /// </summary>
        internal static void Bind(ConfigFile file)
        {
            _file = file;
            var d = new DalSettings();
            // T is inferred from the default value, so each entry holds the same type as its
            // field.
            Add("Spawn", "Enabled", d.SpawnEnabled, "Give every player their own spawn point away from the stones.", (s, v) => s.SpawnEnabled = v);
            Add("Spawn", "MinDistance", d.SpawnMinDistance, "Least distance (m) of a spawn point from the stones.", (s, v) => s.SpawnMinDistance = v);
            Add("Spawn", "MaxDistance", d.SpawnMaxDistance, "Greatest distance (m) of a spawn point from the stones.", (s, v) => s.SpawnMaxDistance = v);
            Add("Spawn", "NearbyBiomeRadius", d.NearbyBiomeRadius, "Radius (m) searched for other biomes around a spawn point.", (s, v) => s.NearbyBiomeRadius = v);
            Add("Spawn", "MinNearbyBiomes", d.MinNearbyBiomes, "Other biomes needed within NearbyBiomeRadius (0-8).", (s, v) => s.MinNearbyBiomes = v);
            Add("Spawn", "MaxSearchAttempts", d.MaxSearchAttempts, "Places tried before a player keeps the vanilla spawn.", (s, v) => s.MaxSearchAttempts = v);
            Add("Spawn", "MaxSlopeDegrees", d.MaxSlopeDegrees, "Steepest ground (degrees) allowed at a spawn point.", (s, v) => s.MaxSlopeDegrees = v);
            Add("Spawn", "MinHeightAboveWater", d.MinHeightAboveWater, "Least height (m) of a spawn point above the water.", (s, v) => s.MinHeightAboveWater = v);
            Add("Spawn", "MinDistanceFromLocations", d.MinDistanceFromLocations, "Least distance (m) from dungeons and other large or marked locations.", (s, v) => s.MinDistanceFromLocations = v);
            Add("Spawn", "MinDistanceFromOtherSpawns", d.MinDistanceFromOtherSpawns, "Least distance (m) from other players' spawn points.", (s, v) => s.MinDistanceFromOtherSpawns = v);
            Add("Spawn", "MinMeadowsRadius", d.MinMeadowsRadius, "Radius (m) around a spawn point checked for Meadows (0-1000).", (s, v) => s.MinMeadowsRadius = v);
            Add("Spawn", "MinMeadowsFraction", d.MinMeadowsFraction, "Part of that radius that must be Meadows (0-1).", (s, v) => s.MinMeadowsFraction = v);
            Add("Respawn", "Mode", d.RespawnMode, "Where a death with no bed respawns: SpawnPoint (the player's own point) or Vanilla (the stones).", (s, v) => s.RespawnMode = v);
            Add("Respawn", "RerollAfterDeaths", d.RespawnRerollAfterDeaths, "Bedless deaths in a row that give a player a new spawn point (0 = never).", (s, v) => s.RespawnRerollAfterDeaths = v);
            Add("World", "NoMap", d.NoMap, "Play without a map.", (s, v) => s.NoMap = v);
            Add("World", "DisableCartographyTable", d.DisableCartographyTable, "With NoMap, cartography tables take no map data.", (s, v) => s.DisableCartographyTable = v);
            Add("World", "DisableShout", d.DisableShout, "Drop shouts.", (s, v) => s.DisableShout = v);
            Add("World", "BlockPings", d.BlockPings, "Drop map pings.", (s, v) => s.BlockPings = v);
            Add("World", "ShowJoinMessage", d.ShowJoinMessage, "Show JoinMessage to each player who joins.", (s, v) => s.ShowJoinMessage = v);
            Add("World", "JoinMessage", d.JoinMessage, "Message shown to a player who joins.", (s, v) => s.JoinMessage = v);
            Add("World", "AnnouncePresence", d.AnnouncePresence, "Tell the others when a player arrives or leaves.", (s, v) => s.AnnouncePresence = v);
            Add("World", "ArrivedText", d.ArrivedText, "Arrival notice; {0} is the player's name (at most 120 characters).", (s, v) => s.ArrivedText = v);
            Add("World", "LeftText", d.LeftText, "Departure notice; {0} is the player's name (at most 120 characters).", (s, v) => s.LeftText = v);
            Add("World", "TombstoneHint", d.TombstoneHint, "After a death, tell the player where their tombstone lies.", (s, v) => s.TombstoneHint = v);
            Add("World", "ForcedKeys", d.ForcedKeys, "World keys forced on every client: key or key = value, separated by ; or ,", (s, v) => s.ForcedKeys = v);
            Add("Boss", "MinPlayersForBoss", d.MinPlayersForBoss, "Players needed near an altar to summon a boss (1 = vanilla).", (s, v) => s.MinPlayersForBoss = v);
            Add("Boss", "PresenceRadius", d.BossPresenceRadius, "Radius (m) around an altar in which players count.", (s, v) => s.BossPresenceRadius = v);
            Add("Portals", "Limit", d.LimitPortals, "Limit the portals of each player and name them in pairs.", (s, v) => s.LimitPortals = v);
            Add("Portals", "MaxPortalsPerPlayer", d.MaxPortalsPerPlayer, "Portals each player may have standing.", (s, v) => s.MaxPortalsPerPlayer = v);
            Add("Portals", "LockNames", d.LockPortalNames, "Portal names are given by the server and cannot be changed.", (s, v) => s.LockPortalNames = v);
            Add("Portals", "ProtectFromOthers", d.ProtectFromOthers, "Only the owner may remove or damage a portal.", (s, v) => s.ProtectFromOthers = v);
            Add("Mods", "EnforceModList", d.EnforceMods, "Kick players whose mods do not match ModAllowlist.txt.", (s, v) => s.EnforceMods = v);
            Add("Mods", "GraceSeconds", d.ModGraceSeconds, "Seconds a joining player has to report their mods (5-600).", (s, v) => s.ModGraceSeconds = v);
            Add("Debug", "Logging", d.DebugLogging, "Log every decision.", (s, v) => s.DebugLogging = v);
            // Binding may write the file; take its time after.
            _stamp = File.GetLastWriteTimeUtc(_file.ConfigFilePath);
            // The first Apply gives Current the file's values, or the defaults for any entries
            // just written.
            Apply();
        }

        private static void Add<T>(string section, string key, T defaultValue, string description, Action<DalSettings, T> set)
        {
            // BepInEx adds the entry to the file if it is missing, and a later Reload updates this
            // same entry object.
            ConfigEntry<T> entry = _file.Bind(section, key, defaultValue, description);
            // The closure reads entry.Value when it runs, not now, so after a Reload the readers
            // see the new values.
            Readers.Add(s => set(s, entry.Value));
        }

        // Reads the entries, validates them and logs what was reset.
        private static void Apply()
        {
            // A fresh object each time, so nothing read by an earlier Apply carries over.
            var read = new DalSettings();
            foreach (Action<DalSettings> r in Readers) r(read);
            var warnings = new List<string>();
            Current = read.Validated(warnings);
            // Forced keys are parsed from the validated string, and their warnings join the
            // validation warnings so all of them are logged together.
            ParsedForcedKeys = ForcedKeys.Parse(Current.ForcedKeys, warnings);
            foreach (string w in warnings) Log.Warn(w);
            // Debug logging follows the setting again after every reload.
            Log.DebugEnabled = Current.DebugLogging;
        }

        internal static void Unbind()
        {
            // Only stops the polling; Current, ParsedForcedKeys and Readers stay as they are.
            _file = null;
        }

        // Looks at the file about once a second and reloads it when it changed.
        internal static void PollReload()
        {
            // unscaledTime keeps running when the game's time scale is changed, so polling goes on
            // even when game time is slowed or stopped.
            if (_file == null || Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 1f;
            // Any difference from the stored time counts as a change, an older time as well as a
            // newer one.
            DateTime stamp = File.GetLastWriteTimeUtc(_file.ConfigFilePath);
            if (stamp == _stamp) return;
            _stamp = stamp;  // a file that fails to load is not retried every second
            // Reload reads the file again into every bound entry; Apply below then copies the
            // values out.
            _file.Reload();
            // Reload may save the file again; that is not a change.
            _stamp = File.GetLastWriteTimeUtc(_file.ConfigFilePath);
            Apply();
            Log.Info("Settings reloaded from " + Path.GetFileName(_file.ConfigFilePath) + ".");
            // Several reloads before TakeChanged is called still report as one change.
            _changed = true;
        }

        // True once per reload.
        internal static bool TakeChanged()
        {
            // Read and clear, so only the first caller after a reload gets true.
            bool changed = _changed;
            _changed = false;
            return changed;
        }
    }
}
