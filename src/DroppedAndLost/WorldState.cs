/*
 * Holds the plugin's data for the running world, in memory and on disk under BepInEx's config path
 * in DroppedAndLost/<world name>. That data is the portal ledger in portals.txt and one
 * spawn_<key>.txt per player. Ensure loads both when ZNet.World first appears or changes,
 * replacing what was held, and the other members rely on the _dir and Portals it sets. Nothing is
 * written until SavePortals or SaveRecord is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using DroppedAndLost.Core;

namespace DroppedAndLost
{
    // What the plugin keeps per world: the portal ledger and one spawn
    // record per player, in a folder named after the world.
    internal static class WorldState
    {
        /// <summary>
        /// Keyed by SpawnRecord.Key with the default, case-sensitive comparer. Records read from
        /// disk have their key passed through AccountId.Normalize first.
        /// </summary>
        private static readonly Dictionary<string, SpawnRecord> Spawns = new Dictionary<string, SpawnRecord>();

        private static World _world;
        private static string _dir;

        internal static PortalLedger Portals { get; private set; }

        internal static IEnumerable<SpawnRecord> Records { get { return Spawns.Values; } }

        // False until a world runs; loads the world's files when it first
        // sees it, and again after a restart or on another world.
        internal static bool Ensure()
        {
            World world = ZNet.World;
            if (world == null) return false;
            // This is a reference test: a restart that brings a new World object reloads the
            // files, even for the same name.
            if (world == _world) return true;
            _dir = Path.Combine(Paths.ConfigPath, "DroppedAndLost", world.m_name);
            Portals = LoadPortals(world.m_name);
            // LoadRecords clears Spawns first, so nothing from the previous world stays.
            LoadRecords(world.m_name);
            _world = world;
            Log.Info("World " + world.m_name + ": " + Portals.Count + " portal(s) and " +
                Spawns.Count + " spawn record(s) loaded.");
            return true;
        }

        private static PortalLedger LoadPortals(string worldName)
        {
            string path = Path.Combine(_dir, "portals.txt");
            // A missing file gives an empty ledger. A malformed one does too, after logging an
            // error, and the next SavePortals then writes over it.
            if (!File.Exists(path)) return new PortalLedger();
            string error;
            PortalLedger ledger = PortalLedger.Deserialize(File.ReadAllText(path), out error);
            if (ledger != null) return ledger;
            Log.Error("portals.txt of world " + worldName + " is malformed (" + error + "); starting with no portals.");
            return new PortalLedger();
        }

        private static void LoadRecords(string worldName)
        {
            Spawns.Clear();
            if (!Directory.Exists(_dir)) return;
            // The key comes from each file's Key line, not from the file's name. If two files give
            // the same key, the one read later replaces the other.
            foreach (string path in Directory.GetFiles(_dir, "spawn_*.txt"))
            {
                try
                {
                    SpawnRecord r = ReadRecord(path);
                    Spawns[r.Key] = r;
                }
                catch (Exception e)
                {
                    Log.Error("Could not read " + Path.GetFileName(path) + " of world " + worldName + " (" +
                        e.Message + "); that player starts with no spawn point.");
                }
            }
        }

        internal static void SavePortals()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "portals.txt"), Portals.Serialize());
        }

        // The player's record, a new one if they have none yet.
        internal static SpawnRecord Record(string key)
        {
            SpawnRecord r;
            // A new record lives only in memory until SaveRecord writes it.
            if (!Spawns.TryGetValue(key, out r)) Spawns[key] = r = new SpawnRecord { Key = key };
            return r;
        }

        // One "Name=value" line per field.
        internal static void SaveRecord(SpawnRecord r)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(_dir);
            // Keys that differ only in replaced characters share one file: a:b and a.b both give
            // spawn_a_b.txt.
            File.WriteAllText(Path.Combine(_dir, FileName(r.Key)),
                "Key=" + r.Key + "\n" +
                "X=" + r.X.ToString("R", inv) + "\n" +
                "Z=" + r.Z.ToString("R", inv) + "\n" +
                "HasPoint=" + r.HasPoint + "\n" +
                "Rolls=" + r.Rolls.ToString(inv) + "\n" +
                "DeathsNoBed=" + r.DeathsNoBed.ToString(inv) + "\n" +
                "VanillaFallback=" + r.VanillaFallback + "\n" +
                "Spawned=" + r.Spawned + "\n");
        }

        // Throws on a missing or malformed line.
        private static SpawnRecord ReadRecord(string path)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var v = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or starting with one are skipped. The split is at the first
                // '=', so a value may itself contain '=', and a repeated name keeps its last
                // value.
                if (eq > 0) v[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            // A missing name or an unparsable value throws here; LoadRecords logs it and skips the
            // file.
            return new SpawnRecord
            {
                Key = AccountId.Normalize(v["Key"]),
                X = float.Parse(v["X"], inv),
                Z = float.Parse(v["Z"], inv),
                HasPoint = bool.Parse(v["HasPoint"]),
                Rolls = int.Parse(v["Rolls"], inv),
                DeathsNoBed = int.Parse(v["DeathsNoBed"], inv),
                VanillaFallback = bool.Parse(v["VanillaFallback"]),
                Spawned = bool.Parse(v["Spawned"]),
            };
        }

        // "spawn_<key>.txt", with anything but letters, digits, '-' and '_'
        // turned into '_'.
        private static string FileName(string key)
        {
            var sb = new StringBuilder("spawn_");
            foreach (char c in key)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.Append(".txt").ToString();
        }
    }
}
