/*
 * Assigns each player a personal spawn point, moves new characters to it, and sends two kinds of
 * server notices. GameTerrain answers CandidateSelector's terrain queries from the world generator
 * and caches the significant location positions per world. SpawnService.Tick lists players through
 * All and tracks each one's character ZDOID. When a new character appears at the stones or after a
 * death, OnNewCharacter loads the account's SpawnRecord from WorldState, rolls or rerolls a point,
 * teleports the player and saves the record. GraveHints uses the same per-player tracking to send
 * a delayed tombstone direction after a death, and JoinMessage greets each peer once per
 * connection.
 */
using System.Collections.Generic;
using System.Linq;
using DroppedAndLost.Core;
using UnityEngine;

namespace DroppedAndLost
{
    // Terrain queries for CandidateSelector (vanilla world generator only).
    internal sealed class GameTerrain : ITerrain
    {
        /// <summary>
        /// Both values are read at construction, so a GameTerrain needs the world generator and
        /// zone system to exist; OnNewCharacter creates one only after the stones were found.
        /// </summary>
        private readonly WorldGenerator _wg = WorldGenerator.instance;
        private readonly float _water = ZoneSystem.instance.m_waterLevel;

        // The locations that should hold spawn points apart: those with an
        // interior, a map icon, or an exterior radius of at least 25 m.
        public static bool IsSignificant(ZoneSystem.LocationInstance inst)
        {
            // For example, an open location with exterior radius 24.9 and no icon is skipped,
            // while one with radius 25 counts.
            ZoneSystem.ZoneLocation l = inst.m_location;
            return l.m_interiorRadius > 0 || l.m_iconAlways || l.m_iconPlaced
                || l.m_exteriorRadius >= 25;
        }

        // Cached per world (World.m_uid changes on a new world).
        private static long _cacheUid;
        private static Vector2[] _significant;

        private static Vector2[] Significant()
        {
            long uid = ZNet.World != null ? ZNet.World.m_uid : 0;
            // The list is built once per world uid; a missing world counts as uid 0.
            if (_significant != null && _cacheUid == uid) return _significant;
            var tmp = new List<Vector2>();
            foreach (ZoneSystem.LocationInstance inst in ZoneSystem.instance.m_locationInstances.Values)
                if (IsSignificant(inst))
                    tmp.Add(new Vector2(inst.m_position.x, inst.m_position.z));
            _significant = tmp.ToArray();
            _cacheUid = uid;
            Log.Info("Spawn avoids " + _significant.Length + " significant locations (of " +
                ZoneSystem.instance.m_locationInstances.Count + " generated).");
            return _significant;
        }

        public bool IsMeadows(float x, float z)
        {
            return _wg.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Meadows;
        }

        public float HeightAboveWater(float x, float z)
        {
            return _wg.GetHeight(x, z) - _water;
        }

        public float GroundHeight(float x, float z)
        {
            return _wg.GetHeight(x, z);
        }

        /// <summary>
        /// Unit vectors at 45° steps, starting along +x and turning toward +z; shared by the ring
        /// sampling below.
        /// </summary>
        private static readonly float[] Cos = { 1f, 0.7071f, 0f, -0.7071f, -1f, -0.7071f, 0f, 0.7071f };
        private static readonly float[] Sin = { 0f, 0.7071f, 1f, 0.7071f, 0f, -0.7071f, -1f, -0.7071f };

        /// <summary>
        /// Central differences 3 m either side give the rise over a 6 m run: dx = 6 and dz = 0
        /// means gradient 1, or 45°.
        /// </summary>
        public float SlopeDegrees(float x, float z)
        {
            float dx = _wg.GetHeight(x + 3f, z) - _wg.GetHeight(x - 3f, z);
            float dz = _wg.GetHeight(x, z + 3f) - _wg.GetHeight(x, z - 3f);
            return Mathf.Atan(Mathf.Sqrt(dx * dx + dz * dz) / 6f) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Samples the 8 directions at the full and half radius (16 points), ORs the biome values
        /// that are neither Meadows nor None, and counts the set bits. A biome met at several
        /// points counts once: swamp at two points and forest at one gives 2.
        /// </summary>
        public int OtherBiomesWithin(float x, float z, float radius)
        {
            int seen = 0;
            foreach (float rr in new[] { radius, radius * 0.5f })
                for (int a = 0; a < 8; a++)
                {
                    Heightmap.Biome b = _wg.GetBiome(x + Cos[a] * rr, z + Sin[a] * rr,
                        0.02f, false);
                    if (b != Heightmap.Biome.Meadows && b != Heightmap.Biome.None)
                        seen |= (int)b;
                }
            int cnt = 0;
            for (; seen != 0; seen >>= 1) cnt += seen & 1;
            return cnt;
        }

        /// <summary>
        /// The centre plus rings at one third, two thirds and the full radius, 8 points each, make
        /// 25 samples; 20 meadow hits give 0.8.
        /// </summary>
        public float MeadowsFractionWithin(float x, float z, float radius)
        {
            int meadows = IsMeadows(x, z) ? 1 : 0;
            int total = 1;
            for (int ring = 1; ring <= 3; ring++)
                for (int a = 0; a < 8; a++)
                {
                    float rr = radius * ring / 3f;
                    total++;
                    if (IsMeadows(x + Cos[a] * rr, z + Sin[a] * rr)) meadows++;
                }
            return (float)meadows / total;
        }

        /// <summary>
        /// Squared distances are compared and one square root is taken at the end; with no
        /// significant locations the result is 1e9.
        /// </summary>
        public float DistanceToNearestLocation(float x, float z)
        {
            Vector2[] locs = Significant();
            float best = float.MaxValue;
            foreach (Vector2 l in locs)
            {
                float dx = l.x - x, dz = l.y - z;
                float d = dx * dx + dz * dz;
                if (d < best) best = d;
            }
            return best == float.MaxValue ? 1e9f : Mathf.Sqrt(best);
        }

        // The starting stone circle's position once generated; null until
        // it exists.
        public static Vector3? StonesPosition()
        {
            // The first location instance named StartTemple wins; before generation there is none,
            // so null is returned.
            foreach (ZoneSystem.LocationInstance inst in ZoneSystem.instance.m_locationInstances.Values)
                if (inst.m_location.m_prefab.Name == "StartTemple")
                    return inst.m_position;
            return null;
        }

    }

    // A player in the world: a peer, or the host's own player on a listen
    // server.
    internal sealed class Participant
    {
        /// <summary>
        /// Set for the host's own player, whose Uid comes from ZNet.GetUID.
        /// </summary>
        public bool IsLocal;
        public long Uid;
        public ZDOID Character;
    }

    // Gives each player their own spawn point and sends a new character
    // there when the game put it at the stones (no bed).
    internal static class SpawnService
    {
        // A character this near the stones was placed there by the game.
        private const float StonesRadius = 50f;

        private sealed class State
        {
            public ZDOID Char = ZDOID.None;
            public bool WasDead;
        }
        private static readonly Dictionary<long, State> States = new Dictionary<long, State>();

        /// <summary>
        /// Ready peers other than the server, plus the host's player on a non-dedicated server once
        /// it exists.
        /// </summary>
        internal static List<Participant> All()
        {
            var all = new List<Participant>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_server || !p.IsReady()) continue;
                all.Add(new Participant { Uid = p.m_uid, Character = p.m_characterID });
            }
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                all.Add(new Participant
                {
                    IsLocal = true,
                    Uid = ZNet.GetUID(),
                    Character = Player.m_localPlayer.GetZDOID()
                });
            return all;
        }

        internal static void Tick()
        {
            if (!ServerConfig.Current.SpawnEnabled) return;
            Vector3? stones = GameTerrain.StonesPosition();
            // Nothing happens until the stones are generated and WorldState.Ensure succeeds.
            if (stones == null || !WorldState.Ensure()) return;
            var live = new HashSet<long>();
            foreach (Participant p in All())
            {
                live.Add(p.Uid);
                if (!States.TryGetValue(p.Uid, out State st))
                    States[p.Uid] = st = new State();
                if (p.Character.IsNone()) continue;
                ZDO ch = ZDOMan.instance.GetZDO(p.Character);
                if (ch == null) continue;
                // Char starts as None, so the first sighting after a join also counts as a new
                // character; a rejoining player away from the stones then returns early in
                // OnNewCharacter.
                if (st.Char != p.Character)
                {
                    // WasDead is read before it is reset, so a death on the old character is
                    // carried to the new one.
                    bool afterDeath = st.WasDead;
                    st.Char = p.Character;
                    st.WasDead = false;
                    OnNewCharacter(p, ch, stones.Value, afterDeath);
                }
                // Checked after the change test, so a death seen now affects only the next
                // character.
                if (ch.GetBool(ZDOVars.s_dead, false)) st.WasDead = true;
            }
            // Players no longer listed are forgotten, and if they return their tracking starts
            // from scratch.
            var gone = new List<long>();
            foreach (long uid in States.Keys)
                if (!live.Contains(uid)) gone.Add(uid);
            foreach (long uid in gone) States.Remove(uid);
        }

        private static void OnNewCharacter(Participant p, ZDO ch, Vector3 stones, bool afterDeath)
        {
            Vector3 at = ch.GetPosition();
            float dx = at.x - stones.x, dz = at.z - stones.z;
            // Squared horizontal distance is compared with 50 m squared (2500); height is ignored.
            bool atStones = dx * dx + dz * dz <= StonesRadius * StonesRadius;
            // A returning player, already out in the world.
            if (!atStones && !afterDeath) return;

            string key, name;
            // The account key is the platform user id for the host and the socket host name for
            // peers, normalized before use.
            if (p.IsLocal)
            {
                key = PrivilegeManager.GetNetworkUserId();
                name = "the host";
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(p.Uid);
                key = peer.m_socket.GetHostName();
                name = peer.m_playerName;
            }
            key = AccountId.Normalize(key);
            name += " (" + key + ")";
            DalSettings s = ServerConfig.Current;
            SpawnRecord rec = WorldState.Record(key);

            if (afterDeath)
            {
                if (!atStones)
                {
                    // Respawned at a bed: the bedless deaths start over.
                    rec.DeathsNoBed = 0;
                    WorldState.SaveRecord(rec);
                    return;
                }
                // With RespawnRerollAfterDeaths 3, the third bedless death in a row clears the
                // point so that a new one is rolled below; 0 never rerolls.
                rec.DeathsNoBed++;
                if (s.RespawnRerollAfterDeaths > 0 && rec.DeathsNoBed >= s.RespawnRerollAfterDeaths)
                {
                    rec.DeathsNoBed = 0;
                    rec.Spawned = false;
                    rec.HasPoint = false;
                    Log.Info("Rolling a new spawn point for " + name + " after " + s.RespawnRerollAfterDeaths + " bedless death(s).");
                }
            }

            var terrain = new GameTerrain();
            // Once VanillaFallback is set, no further attempts are made for this account, and no
            // code here clears it.
            if (!rec.HasPoint && !rec.VanillaFallback)
            {
                // The seed mixes the world uid, the key hash and the roll counter, and Rolls grows
                // whether or not a point is found.
                var rng = new DalRandom(DalRandom.Seed((ulong)ZNet.World.m_uid, DalRandom.HashString(key), (ulong)rec.Rolls));
                rec.Rolls++;
                if (CandidateSelector.TryPick(s, terrain, stones.x, stones.z,
                    WorldState.Records.Where(o => o != rec), rng, out float x, out float z))
                {
                    rec.X = x;
                    rec.Z = z;
                    rec.HasPoint = true;
                    Log.Info("Spawn point for " + name + " at (" + (int)x + ", " + (int)z + ").");
                }
                else
                {
                    rec.VanillaFallback = true;
                    Log.Warn("No spawn point found for " + name + "; they keep the vanilla spawn.");
                }
            }

            // In SpawnPoint mode every qualifying new character is sent to the point; in other
            // modes only the first one is, until a reroll clears Spawned.
            if (rec.HasPoint && (s.RespawnMode == RespawnMode.SpawnPoint || !rec.Spawned))
            {
                var to = new Vector3(rec.X, terrain.GroundHeight(rec.X, rec.Z), rec.Z);
                // The host's own player is moved directly; a peer's character is moved through a
                // routed RPC to the character's owner.
                if (p.IsLocal)
                    Player.m_localPlayer.TeleportTo(to, Quaternion.identity, true);
                else
                    ZRoutedRpc.instance.InvokeRoutedRPC(ch.GetOwner(), p.Character, "RPC_TeleportTo",
                        to, Quaternion.identity, true);
                rec.Spawned = true;
                Log.Info("Sent " + name + " to their spawn point at (" + (int)rec.X + ", " + (int)rec.Z + ").");
            }
            // Saved on every path that reaches here, including the fallback case.
            WorldState.SaveRecord(rec);
        }
    }

    // After a player died and a new character appeared, tells them (after a
    // short delay) where their tombstone lies relative to where they are.
    internal static class GraveHints
    {
        private static readonly int TombstoneHash = "Player_tombstone".GetStableHashCode();
        private const float SendDelaySeconds = 3f;
        private const float FindRadius = 12f;

        private sealed class State
        {
            public ZDOID Char = ZDOID.None;
            public bool WasDead;
            public Vector3 DeathPos;
            public bool Pending;
            public float DueAt;
        }
        private static readonly Dictionary<long, State> States = new Dictionary<long, State>();
        private static readonly List<ZDO> Near = new List<ZDO>();

        internal static void Tick()
        {
            if (!ServerConfig.Current.TombstoneHint || ZDOMan.instance == null) return;
            var live = new HashSet<long>();
            foreach (Participant p in SpawnService.All())
            {
                long uid = p.IsLocal ? ZNet.GetUID() : p.Uid;
                live.Add(uid);
                if (!States.TryGetValue(uid, out State st))
                    States[uid] = st = new State();
                if (p.Character.IsNone()) continue;
                ZDO ch = ZDOMan.instance.GetZDO(p.Character);
                if (ch == null) continue;
                // A change of character after a death queues the hint for 3 s later.
                if (st.Char != p.Character)
                {
                    // A new character after a death: queue the hint.
                    if (st.WasDead)
                    {
                        st.Pending = true;
                        st.DueAt = Time.unscaledTime + SendDelaySeconds;
                    }
                    st.Char = p.Character;
                    st.WasDead = false;
                }
                // Only the first tick that sees the death stores its position.
                if (ch.GetBool(ZDOVars.s_dead, false) && !st.WasDead)
                {
                    st.WasDead = true;
                    st.DeathPos = ch.GetPosition();
                }
                // Polled on the 0.5 s tick, so a hint arrives 3 to 3.5 s after the new character
                // is seen, with the direction measured from that new character.
                if (st.Pending && Time.unscaledTime >= st.DueAt)
                {
                    st.Pending = false;
                    Send(uid, st, ch.GetPosition());
                }
            }
            var gone = new List<long>();
            foreach (long uid in States.Keys)
                if (!live.Contains(uid)) gone.Add(uid);
            foreach (long uid in gone) States.Remove(uid);
        }

        private static void Send(long uid, State st, Vector3 from)
        {
            // FindSectorObjects appends to the caller's list; clear it first.
            Near.Clear();
            // The search is around the zone of the death, not the player's current zone.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(st.DeathPos),
                new SimulationDistance(1, 0, false), Near, null);
            ZDO closest = null;
            // Starting best at FindRadius keeps only tombstones within 12 m of the death, and the
            // nearest one wins; with none, no hint is sent.
            float best = FindRadius;
            foreach (ZDO z in Near)
            {
                if (z.GetPrefab() != TombstoneHash) continue;
                float d = Vector3.Distance(z.GetPosition(), st.DeathPos);
                if (d > best) continue;
                best = d;
                closest = z;
            }
            if (closest == null)
            {
                Log.Debug("no tombstone near the death of peer " + uid + "; no hint");
                return;
            }
            Vector3 t = closest.GetPosition();
            string msg = GraveHint.Describe(from.x, from.z, t.x, t.z);
            Log.Debug("grave hint to peer " + uid + ": " + msg);
            RpcGate.Notify(uid, msg, MessageHud.MessageType.Center);
        }
    }

    // Shows the join message once per peer per connection; greeted peers are
    // forgotten when they leave.
    internal static class JoinMessage
    {
        private static readonly HashSet<long> Greeted = new HashSet<long>();

        internal static void Tick()
        {
            DalSettings s = ServerConfig.Current;
            var present = new HashSet<long>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_server || !p.IsReady()) continue;
                present.Add(p.m_uid);
                // Nothing is sent when the switch is off or the message is empty, and the greeting
                // waits until the peer's character ZDO exists.
                if (s.ShowJoinMessage && !string.IsNullOrEmpty(s.JoinMessage)
                    && !p.m_characterID.IsNone() && !Greeted.Contains(p.m_uid)
                    && ZDOMan.instance.GetZDO(p.m_characterID) != null)
                {
                    Greeted.Add(p.m_uid);
                    RpcGate.Notify(p.m_uid, s.JoinMessage, MessageHud.MessageType.Center);
                    Log.Debug("Join message sent to peer " + p.m_uid + " (" + p.m_playerName + ")");
                }
            }
            // A peer who left is dropped from the set, so a reconnect is greeted again.
            Greeted.RemoveWhere(id => !present.Contains(id));
        }
    }
}
