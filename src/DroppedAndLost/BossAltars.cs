/*
 * Catalogs offering bowls whose boss prefab is a Character and ties altar ownership to the number
 * of players nearby. Step builds the catalog across calls: the first call queues the enabled
 * locations, each call inspects them within its millisecond budget, and the call that drains the
 * queue scans dungeon rooms and networked prefabs once. IsAltar reads that catalog. Enforce gets
 * lists of nearby ZDOs from BossAltars.Tick and from the ReleaseNearbyZDOS postfix, and grants or
 * withdraws ownership based on the count from BossGate.CountPresent. BossBackstop removes a
 * catalogued room boss that first appears with too few players and drops its offering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using DroppedAndLost.Core;
using HarmonyLib;
using UnityEngine;

namespace DroppedAndLost
{
    /// <summary>
    /// Boss altars: a catalog of every location, dungeon room and prefab that
    /// holds an offering bowl summoning a boss, and the rule that only enough
    /// players nearby may own (and so use) such an altar.
    /// </summary>
    internal static class BossAltars
    {
        /// <summary>
        /// One catalogued bowl: the location or room prefab name, the boss prefab name, and the
        /// offering item name, which is the literal "(item stands)" when the bowl has no item.
        /// </summary>
        internal sealed class Altar
        {
            public string Location;
            public string Boss;
            public string Item;
            // Offering count the altar demands.
            public int Count;
        }

        // Dungeon-room altars, keyed by the boss prefab's hash.
        private static readonly Dictionary<int, Altar> _roomBosses = new Dictionary<int, Altar>();

        /// <summary>
        /// Null until the first Step that finds a ZoneSystem, and IsAltar reports false while it is
        /// null.
        /// </summary>
        private static Dictionary<int, Altar> _byLocation;   // location name hash -> altar
        /// <summary>
        /// Its keys come from ZNetScene's named-prefab dictionary and are compared with
        /// ZDO.GetPrefab().
        /// </summary>
        private static HashSet<int> _altarPrefabs;           // altar prefab hashes
        /// <summary>
        /// ZDOs of this prefab stand for a whole location, so IsAltar checks their stored location
        /// hash instead of their own prefab.
        /// </summary>
        private static readonly int LocationProxyHash = "LocationProxy".GetStableHashCode();

        /// <summary>
        /// Keyed by boss prefab hash, so BossBackstop can look up a live boss ZDO by its prefab
        /// alone.
        /// </summary>
        internal static IReadOnlyDictionary<int, Altar> RoomBosses { get { return _roomBosses; } }

        // The catalog is built incrementally, a time budget per call.
        private static List<ZoneSystem.ZoneLocation> _queue;
        /// <summary>
        /// Index of the next queued location. Nothing here resets it or the queue, so the catalog
        /// is built once.
        /// </summary>
        private static int _next;
        internal static bool Ready { get { return _queue != null && _next >= _queue.Count; } }

        /// <summary>
        /// Step(int.MaxValue) drains the rest of the queue in one call. With no ZoneSystem yet, the
        /// result may be null.
        /// </summary>
        internal static IReadOnlyDictionary<int, Altar> Table { get { Step(int.MaxValue); return _byLocation; } }  // builds fully on access

        internal static string BuildSummary = "";

        internal static void Step(int budgetMs)
        {
            if (ZoneSystem.instance == null || Ready) return;
            if (_queue == null)
            {
                _byLocation = new Dictionary<int, Altar>();
                _altarPrefabs = new HashSet<int>();
                _queue = new List<ZoneSystem.ZoneLocation>();
                foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
                    if (loc.m_enable && loc.m_quantity > 0) _queue.Add(loc);
            }
            // The budget is checked only between locations, so a location that has started always
            // finishes. With 6 ms and 4 ms per location, two are inspected (at elapsed 0 and 4)
            // and the third waits.
            var sw = Stopwatch.StartNew();
            while (_next < _queue.Count && sw.ElapsedMilliseconds < budgetMs)
            {
                // _next advances before the inspection, so a location that throws is logged and
                // skipped, never retried.
                ZoneSystem.ZoneLocation loc = _queue[_next++];
                try
                {
                    loc.m_prefab.Load();
                    GameObject prefab = loc.m_prefab.Asset;
                    if (prefab != null)
                        foreach (OfferingBowl ob in prefab.GetComponentsInChildren<OfferingBowl>(true))
                        {
                            if (ob.m_bossPrefab == null || ob.m_bossPrefab.GetComponent<Character>() == null) continue;
                            // The break keeps only the first qualifying bowl of a location, and a
                            // later location with the same name overwrites the earlier entry.
                            _byLocation[loc.m_prefab.Name.GetStableHashCode()] = new Altar
                            {
                                Location = loc.m_prefab.Name,
                                Boss = ob.m_bossPrefab.name,
                                Item = ob.m_bossItem != null ? ob.m_bossItem.name : "(item stands)",
                                Count = ob.m_bossItems,
                            };
                            break;
                        }
                    loc.m_prefab.Release();
                }
                catch (Exception e) { Log.Warn("Could not inspect location " + loc.m_prefab.Name + ": " + e.Message); }
            }
            // The room and prefab scans run only in the call that empties the queue; every later
            // call returns at the top.
            if (!Ready) return;
            try
            {
                // One try covers all rooms, so an exception ends the room scan and keeps the rooms
                // recorded so far.
                foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
                {
                    room.m_prefab.Load();
                    GameObject prefab = room.m_prefab.Asset;
                    if (prefab != null)
                        foreach (OfferingBowl ob in prefab.GetComponentsInChildren<OfferingBowl>(true))
                        {
                            // Unlike locations, rooms record every qualifying bowl; if two rooms
                            // hold the same boss, the last one stays in the table.
                            if (ob.m_bossPrefab == null || ob.m_bossPrefab.GetComponent<Character>() == null) continue;
                            // Room altars key by the hash of the boss prefab;
                            // the location recorded is the room.
                            _roomBosses[ob.m_bossPrefab.name.GetStableHashCode()] = new Altar
                            {
                                Location = room.m_prefab.Name,
                                Boss = ob.m_bossPrefab.name,
                                Item = ob.m_bossItem != null ? ob.m_bossItem.name : "(item stands)",
                                Count = ob.m_bossItems,
                            };
                        }
                    room.m_prefab.Release();
                }
            }
            catch (Exception e) { Log.Warn("Could not inspect dungeon rooms: " + e.Message); }

            // Without a ZNetScene at this moment the prefab set stays empty, since this block does
            // not run again.
            if (ZNetScene.instance != null)
            {
                var prefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene),
                    "m_namedPrefabs").GetValue(ZNetScene.instance);
                foreach (KeyValuePair<int, GameObject> kv in prefabs)
                {
                    if (kv.Value == null || kv.Value.GetComponent<ZNetView>() == null) continue;
                    foreach (OfferingBowl ob in kv.Value.GetComponentsInChildren<OfferingBowl>(true))
                        if (ob.m_bossPrefab != null && ob.m_bossPrefab.GetComponent<Character>() != null)
                        { _altarPrefabs.Add(kv.Key); break; }
                }
            }
            BuildSummary = _byLocation.Count + " altar location(s) + " + _altarPrefabs.Count + " altar prefab(s) + " +
                _roomBosses.Count + " dungeon-room altar(s) from " + _queue.Count + " locations";
            Log.Info("Boss altars: " + BuildSummary);
            foreach (Altar a in _byLocation.Values)
                Log.Debug("  altar " + a.Location + " -> " + a.Boss + " for " + a.Count + " x " + a.Item);
        }

        // True for a location proxy of an altar location, or for a prefab
        // that holds an altar.
        internal static bool IsAltar(ZDO z)
        {
            if (_byLocation == null || _altarPrefabs == null) return false;
            int p = z.GetPrefab();
            // A proxy counts when its s_location int (0 if unset) is a catalogued location hash;
            // any other ZDO counts when its prefab hash is in the prefab set.
            return p == LocationProxyHash
                ? _byLocation.ContainsKey(z.GetInt(ZDOVars.s_location, 0))
                : _altarPrefabs.Contains(p);
        }

        // With enough players present an unowned altar goes to the first of
        // them; with too few, ownership is withdrawn.
        internal static void Enforce(List<ZDO> zdos)
        {
            DalSettings s = ServerConfig.Current;
            // A threshold of 1 or less turns the rule off and leaves ownership untouched; null or
            // empty lists are ignored.
            if (s.MinPlayersForBoss <= 1 || zdos == null || zdos.Count == 0) return;
            List<PlayerSample> players = null;
            var present = new List<long>();
            foreach (ZDO z in zdos)
            {
                if (!IsAltar(z)) continue;
                // Samples are taken only once an altar is found, and are shared by every altar in
                // this list.
                if (players == null) players = RpcGate.Samples();
                Vector3 p = z.GetPosition();
                // The list is reused per altar and cleared so that no player from the previous
                // altar remains.
                present.Clear();
                // With MinPlayersForBoss 3: n = 3 and no owner hands the altar to present[0]; n =
                // 2 with an owner clears it; n = 3 with an owner changes nothing.
                int n = BossGate.CountPresent(s, p.x, p.y, p.z, players, present);
                long owner = z.GetOwner();
                if (n >= s.MinPlayersForBoss)
                {
                    if (owner == 0 && present.Count > 0)
                    {
                        z.SetOwner(present[0]);
                        Log.Debug("altar " + z.m_uid + " owned by " + present[0] + " (" + n + " present)");
                    }
                }
                else if (owner != 0)
                {
                    z.SetOwner(0);
                    Log.Debug("altar " + z.m_uid + " ownership withdrawn (" + n + "/" + s.MinPlayersForBoss + " present)");
                }
            }
        }

        private static readonly List<ZDO> Near = new List<ZDO>();

        /// <summary>
        /// Enforces around every sampled player separately, so an altar near several players is
        /// handled once per player per tick.
        /// </summary>
        internal static void Tick()
        {
            if (ServerConfig.Current.MinPlayersForBoss <= 1 || ZDOMan.instance == null || ZNet.instance == null) return;
            foreach (PlayerSample p in RpcGate.Samples())
            {
                Near.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(p.X, p.Y, p.Z)),
                    new SimulationDistance(1, 0, false), Near, null);
                Enforce(Near);
            }
        }
    }

    /// <summary>
    /// Postfix that reapplies the altar rule to the objects left in ZDOMan's m_tempNearObjects list
    /// when ReleaseNearbyZDOS returns.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
    internal static class ReleaseNearbyPatch
    {
        private static readonly FieldInfo NearField = AccessTools.Field(typeof(ZDOMan), "m_tempNearObjects");

        private static void Postfix(ZDOMan __instance)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            BossAltars.Enforce((List<ZDO>)NearField.GetValue(__instance));
        }
    }

    /// <summary>
    /// Backstop for dungeon-room bosses: a room boss that newly appears with
    /// too few players nearby is removed and its offering returned.
    /// </summary>
    internal static class BossBackstop
    {
        /// <summary>
        /// Room-boss ZDOIDs already handled; a boss is judged only the first time it is seen.
        /// </summary>
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        private static readonly List<ZDO> Near = new List<ZDO>();
        /// <summary>
        /// Seen.Add runs before this flag is tested, so the first pass records every room boss in
        /// range without judging it.
        /// </summary>
        private static bool _baselined;
        // Extra radius around the boss when counting players present.
        private const float SpawnSlack = 45f;

        internal static void Tick()
        {
            DalSettings s = ServerConfig.Current;
            // Waits for the finished catalog and at least one room boss; a threshold of 1 or less
            // disables it.
            if (s.MinPlayersForBoss <= 1 || !BossAltars.Ready ||
                BossAltars.RoomBosses.Count == 0 || ZDOMan.instance == null)
                return;
            var players = RpcGate.Samples();
            var nowPresent = new HashSet<ZDOID>();
            foreach (PlayerSample p in players)
            {
                Near.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(new Vector3(p.X, p.Y, p.Z)),
                    new SimulationDistance(2, 0, false), Near, null);
                foreach (ZDO z in Near)
                {
                    // The match is on prefab alone, so any ZDO of a catalogued boss prefab counts,
                    // however it was spawned.
                    if (BossAltars.RoomBosses.TryGetValue(z.GetPrefab(), out BossAltars.Altar altar))
                    {
                        nowPresent.Add(z.m_uid);
                        // Newly seen after the first pass: check who is near.
                        if (Seen.Add(z.m_uid) && _baselined)
                        {
                            Vector3 at = z.GetPosition();
                            // A fresh settings object holding only the widened radius: with
                            // BossPresenceRadius 20, players within 65 m count.
                            var args = new DalSettings
                            {
                                BossPresenceRadius = s.BossPresenceRadius + SpawnSlack,
                            };
                            int n = BossGate.CountPresent(args, at.x, at.y, at.z, players, null);
                            if (n < s.MinPlayersForBoss)
                            {
                                Log.Info("Boss " + altar.Boss + " appeared with " + n + "/" + s.MinPlayersForBoss +
                                    " players near; removing it and returning " + altar.Count + " x " + altar.Item + ".");
                                // The offering is dropped at the boss position first, then the
                                // server claims the boss ZDO for its own session and destroys it.
                                ItemRefund.Drop(altar.Item, altar.Count, at);
                                z.SetOwner(ZDOMan.GetSessionID());
                                ZDOMan.instance.DestroyZDO(z);
                                // The notice goes to every sampled player, not only those near the
                                // boss.
                                foreach (PlayerSample p2 in players)
                                    RpcGate.Notify(p2.Id, "The altar stays silent. You need " +
                                        s.MinPlayersForBoss + " players nearby.", MessageHud.MessageType.Center);
                            }
                        }
                    }
                }
            }
            // An id stays while the boss was found this tick or still exists, so a live boss that
            // leaves range and returns is not judged again.
            Seen.RemoveWhere(id => !nowPresent.Contains(id) && ZDOMan.instance.GetZDO(id) == null);  // forget boss zdos that despawned/died
            _baselined = true;
        }
    }
}
