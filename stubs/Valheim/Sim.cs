// Stand-in for the Valheim server's world and for the game clients that join it: the
// small world that the example and the tests share, the server's frame, and each
// client's part (join, move, die, respawn, chat, portals, summons, its mod report),
// sent to the server the way the game sends it.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class Sim
{
    public const long ServerUid = 1;
    public const float InteractRange = 10f;
    private static long s_nextUid = 2;
    private static readonly Dictionary<string, List<ZDO>> SavedWorlds = new Dictionary<string, List<ZDO>>();
    private static readonly Dictionary<string, Client> Clients = new Dictionary<string, Client>(StringComparer.OrdinalIgnoreCase);
    private static List<GameObject> s_prefabs;
    private static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
    private static readonly Dictionary<string, Vector3> Placed = new Dictionary<string, Vector3>();
    private static string s_hostName;

    public sealed class Altar
    {
        public string Name;
        public Vector3 Position;
        public OfferingBowl Bowl;
        public bool InRoom;
    }

    public static readonly List<Altar> Altars = new List<Altar>();
    public static int MapWrites;
    public static Client Host { get; private set; }
    public static IEnumerable<Client> Players { get { return new List<Client>(Clients.Values).FindAll(c => Find(c.Name) != null); } }

    // Starts (or restarts) the server on a world; a world that ran before keeps its
    // objects. hostName null: a dedicated server; else a listen server whose host joins
    // as that name.
    public static void Start(string worldName, string hostName)
    {
        if (ZNet.World != null)
            SavedWorlds[ZNet.World.m_name] = ZDOMan.instance.Objects.Where(z => z.GetPrefab() != Hash("Player"));
        Clients.Clear();
        Host = null;
        Player.m_localPlayer = null;
        MessageHud.instance = null;
        Game.instance = null;
        Minimap.instance = null;
        s_hostName = hostName;
        MapWrites = 0;
        if (s_prefabs == null) BuildPrefabs();

        new ZNetScene(s_prefabs);
        var zs = new ZoneSystem(new[] { "enemydamage 100", "playerevents" });
        new WorldGenerator();
        foreach (ZoneSystem.ZoneLocation l in Locations)
        {
            Vector3 at = Ground(Placed[l.m_prefab.Name].x, Placed[l.m_prefab.Name].z);
            zs.m_locations.Add(l);
            zs.m_locationInstances[ZoneSystem.GetZone(at)] = new ZoneSystem.LocationInstance { m_location = l, m_position = at };
        }
        bool fresh = !SavedWorlds.TryGetValue(worldName, out List<ZDO> saved);
        new ZDOMan(ServerUid, fresh ? new List<ZDO>() : saved);
        Altars.Clear();
        foreach (ZoneSystem.LocationInstance inst in zs.m_locationInstances.Values)
        {
            GameObject prefab = Unpacked(inst.m_location.m_prefab);
            OfferingBowl bowl = prefab.GetComponentsInChildren<OfferingBowl>(true).FirstOrDefault();
            if (bowl != null)
            {
                Altars.Add(new Altar { Name = prefab.name, Position = inst.m_position, Bowl = bowl });
                if (fresh)
                {
                    ZDO proxy = ZDOMan.instance.CreateNewZDO(inst.m_position, Hash("LocationProxy"));
                    proxy.Set(ZDOVars.s_location, prefab.name.GetStableHashCode());
                    proxy.SetOwner(0);
                }
            }
            if (inst.m_location.m_interiorRadius > 0)
                foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
                {
                    GameObject r = Unpacked(room.m_prefab);
                    bowl = r.GetComponentsInChildren<OfferingBowl>(true).FirstOrDefault();
                    if (bowl != null) Altars.Add(new Altar { Name = r.name, Position = inst.m_position, Bowl = bowl, InRoom = true });
                }
        }
        new ZRoutedRpc(HandleLocally);
        new ZNet(new World { m_name = worldName, m_uid = 1000 + (uint)worldName.GetStableHashCode() }, hostName == null);
        Console.WriteLine("server started on world " + worldName + (hostName == null ? " (dedicated)" : " (listen, host " + hostName + ")"));
    }

    // One frame of 1/10 s: the server's own frame, then every behaviour's Update.
    public static void Frame()
    {
        // In Unity, Time follows the real frame time. Here each frame moves it by exactly 0.1 s,
        // so Wait(1.5f) runs 15 frames.
        Time.Advance(0.1f);
        ZNet.instance.Update();
        // Unity calls each behaviour's Update on its own every frame. Here nothing updates until
        // Frame calls UpdateAll, which always comes after the server's own Update.
        MonoBehaviour.UpdateAll();
    }

    public static void Wait(float seconds)
    {
        for (int i = (int)Math.Round(seconds * 10f); i > 0; i--) Frame();
    }

    public static Vector3 Stones
    {
        get
        {
            foreach (ZoneSystem.LocationInstance inst in ZoneSystem.instance.m_locationInstances.Values)
                if (inst.m_location.m_prefab.Name == "StartTemple") return inst.m_position;
            return new Vector3();
        }
    }

    public static Vector3 Ground(float x, float z) { return new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z); }

    public static Client Find(string name)
    {
        if (!Clients.TryGetValue(name, out Client c)) return null;
        if (c.Peer == null || ZNet.instance.GetPeers().Contains(c.Peer)) return c;
        Clients.Remove(name);  // kicked
        return null;
    }

    public static ZDO FindObject(string id)
    {
        string[] f = id.Split(':');
        if (f.Length != 2 || !long.TryParse(f[0], out long user) || !uint.TryParse(f[1], out uint n)) return null;
        return ZDOMan.instance.GetZDO(new ZDOID(user, n));
    }

    public static string NameOf(long uid)
    {
        foreach (Client c in Clients.Values)
            if (c.Uid == uid) return c.Name;
        return uid == ServerUid ? "the server" : "peer " + uid;
    }

    public static string NameOfPlayer(long playerId)
    {
        foreach (Client c in Clients.Values)
            if (c.PlayerId == playerId) return c.Name;
        return "player " + playerId;
    }

    // A client connects, says where it is, gets the keys and icons, and appears at the
    // stones. The host's name makes the host's own player on a listen server.
    public static Client Join(string name, string platformId)
    {
        bool host = s_hostName != null && string.Equals(name, s_hostName, StringComparison.OrdinalIgnoreCase);
        var c = new Client(name, host ? ServerUid : s_nextUid++,
            platformId ?? "Steam_" + (76561197960265728L + (uint)name.ToLowerInvariant().GetStableHashCode()));
        Clients[name] = c;
        if (host)
        {
            PrivilegeManager.s_networkUserId = c.PlatformId;
            Host = c;
            new MessageHud(name);
            new Game();
            new Minimap();
            c.Spawn(Ground(Stones.x, Stones.z + 4f));
            Game.UpdateNoMap();
            return c;
        }
        ZNet.instance.OnNewConnection(c.Peer);
        c.SetPublic(true);
        ZoneSystem.instance.SendGlobalKeys(c.Uid);
        ZoneSystem.instance.SendLocationIcons(c.Uid);
        c.Spawn(Ground(Stones.x, Stones.z + 4f));
        return c;
    }

    internal static void Leave(Client c)
    {
        Clients.Remove(c.Name);
        ZNet.instance.Disconnect(c.Peer);
    }

    private static void HandleLocally(ZRoutedRpc.RoutedRPCData d)
    {
        ZPackage p = d.m_parameters;
        if (!d.m_targetZDO.IsNone())
        {
            OnObject(d, ZDOMan.instance.GetZDO(d.m_targetZDO));
            return;
        }
        if (d.m_methodHash == Hash("MapData"))
        {
            MapWrites++;
            Console.WriteLine("the server keeps map data from " + NameOf(d.m_senderPeerID) + " (" + MapWrites + " write(s))");
        }
        else if (d.m_methodHash == Hash("DestroyZDO")) ZDOMan.instance.RPC_DestroyZDO(d.m_senderPeerID, p.ReadPackage());
        else if (Host != null) Host.Receive(d);
    }

    // A call on an object, carried out by its owner on the shared object.
    private static void OnObject(ZRoutedRpc.RoutedRPCData d, ZDO z)
    {
        if (z == null) return;
        ZPackage p = d.m_parameters;
        if (d.m_methodHash == Hash("RPC_TeleportTo"))
        {
            Vector3 to = p.ReadVector3();
            foreach (Client c in Clients.Values)
                if (c.CharacterId == z.m_uid) c.MoveTo(to);
            Console.WriteLine(NameOf(z.GetOwner()) + " is moved to " + to);
        }
        else if (d.m_methodHash == Hash("RPC_SetTag"))
        {
            z.Set(ZDOVars.s_tag, p.ReadString());
            Console.WriteLine("portal " + z.m_uid + " is named '" + z.GetString(ZDOVars.s_tag) + "'");
        }
        else if (d.m_methodHash == Hash("RPC_Remove")) ZDOMan.instance.DestroyZDO(z);
        else if (d.m_methodHash == Hash("RPC_Damage"))
        {
            var hit = new HitData();
            hit.Deserialize(ref p);
            float health = z.GetFloat(ZDOVars.s_health, 400f) - hit.m_damage;
            z.Set(ZDOVars.s_health, health);
            Console.WriteLine(z.m_uid + " takes " + hit.m_damage + " damage (" + Math.Max(0f, health) + " left)");
            if (health <= 0f) ZDOMan.instance.DestroyZDO(z);
        }
        else if (d.m_methodHash == Hash("RPC_SpawnBoss"))
        {
            Altar altar = Altars.Find(a => Hash(a.Name) == z.GetInt(ZDOVars.s_location));
            if (z.GetOwner() == 0 || altar == null) Console.WriteLine("nobody holds the altar; nothing happens");
            else SpawnBoss(altar, z.GetOwner());
        }
    }

    internal static void SpawnBoss(Altar a, long owner)
    {
        Vector3 at = Ground(a.Position.x + 5f, a.Position.z);
        ZDOMan.instance.CreateNewZDO(owner, at, Hash(a.Bowl.m_bossPrefab.name));
        Console.WriteLine(a.Bowl.m_bossPrefab.name + " appears at " + at);
    }

    private static int Hash(string name) { return name.GetStableHashCode(); }

    private static GameObject Unpacked(SoftReference<GameObject> r)
    {
        r.Load();
        GameObject g = r.Asset;
        r.Release();
        return g;
    }

    private static T FirstOrDefault<T>(this T[] items) where T : class { return items.Length > 0 ? items[0] : null; }

    private static List<ZDO> Where(this IEnumerable<ZDO> items, Predicate<ZDO> keep)
    {
        var list = new List<ZDO>();
        foreach (ZDO z in items)
            if (keep(z)) list.Add(z);
        return list;
    }

    // The prefabs, the locations and the dungeon room: the same in every world.
    private static void BuildPrefabs()
    {
        s_prefabs = new List<GameObject>();
        GameObject Prefab(string name, params Type[] components)
        {
            var g = new GameObject(name);
            g.AddComponent<ZNetView>();
            foreach (Type t in components) g.AddComponent(t);
            s_prefabs.Add(g);
            return g;
        }
        ItemDrop Item(string name)
        {
            ItemDrop item = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            item.m_itemData.m_dropPrefab = item.gameObject;
            return item;
        }
        Prefab("Player", typeof(Player));
        Prefab("Player_tombstone");
        Prefab("LocationProxy");
        Piece portal = Prefab("portal_wood", typeof(Piece)).GetComponent<Piece>();
        portal.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Item("FineWood"), m_amount = 20 },
            new Piece.Requirement { m_resItem = Item("GreydwarfEye"), m_amount = 10 },
            new Piece.Requirement { m_resItem = Item("SurtlingCore"), m_amount = 2 },
        };
        GameObject Altar(string name, string boss, ItemDrop item, int count)
        {
            var g = new GameObject(name);
            var bowl = new GameObject("offeraltar");
            bowl.transform.SetParent(g.transform);
            OfferingBowl ob = bowl.AddComponent<OfferingBowl>();
            ob.m_bossPrefab = Prefab(boss, typeof(Character));
            ob.m_bossItem = item;
            ob.m_bossItems = count;
            return g;
        }
        void Location(string name, float x, float z, float exterior, float interior, bool icon, GameObject prefab = null)
        {
            Locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefab = new SoftReference<GameObject>(name, prefab ?? new GameObject(name)),
                m_exteriorRadius = exterior,
                m_interiorRadius = interior,
                m_iconAlways = icon,
            });
            Placed[name] = new Vector3(x, 0f, z);
        }
        Location("StartTemple", 0f, 0f, 20f, 0f, true);
        Location("Eikthyrnir", 180f, -140f, 20f, 0f, false, Altar("Eikthyrnir", "Eikthyr", Item("TrophyDeer"), 2));
        Location("Crypt2", -260f, 220f, 12f, 30f, false);
        Location("Vendor_BlackForest", 900f, 700f, 15f, 0f, true);
        Location("Runestone_Meadows", 300f, 400f, 10f, 0f, false);
        Location("WoodHouse1", -500f, -600f, 12f, 0f, false);
        GameObject room = Altar("Crypt_BossRoom", "Bonemass", Item("WitheredBone"), 2);
        DungeonDB.GetRooms().Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(room.name, room) });
    }
}

// One player: a client at the other end of a peer, or the host's own player.
public sealed class Client : ISocket
{
    private static readonly string[] TalkerTypes = { "Whisper", "Normal", "Shout", "Ping" };
    // The game shows the death screen this long before it respawns a dead player.
    private const float RespawnDelay = 3f;
    private float _diedAt = float.MinValue;

    public readonly string Name;
    public readonly long Uid;
    public readonly long PlayerId;
    public readonly string PlatformId;
    public readonly ZNetPeer Peer;  // null for the host
    public List<string> Keys = new List<string>();
    public ZDOID CharacterId { get; private set; } = ZDOID.None;

    internal Client(string name, long uid, string platformId)
    {
        Name = name;
        Uid = uid;
        PlatformId = platformId;
        PlayerId = 1000000000L + (uint)(name.ToLowerInvariant() + "#player").GetStableHashCode();
        if (uid != Sim.ServerUid) Peer = new ZNetPeer(this, false) { m_uid = uid, m_playerName = name };
    }

    public bool IsHost { get { return Peer == null; } }
    public ZDO Character { get { return ZDOMan.instance.GetZDO(CharacterId); } }
    public Vector3 Position { get { return Character != null ? Character.GetPosition() : new Vector3(); } }
    public bool IsPublic { get { return IsHost ? ZNet.instance.IsReferencePositionPublic() : Peer.m_publicRefPos; } }

    public string GetHostName() { return PlatformId; }

    // What the server sends this client.
    public void Send(ZPackage pkg)
    {
        int method = pkg.ReadInt();
        if (method == "RoutedRPC".GetStableHashCode())
        {
            var d = new ZRoutedRpc.RoutedRPCData();
            d.Deserialize(pkg.ReadPackage());
            Receive(d);
        }
        else if (method == "DAL_ModVerdict".GetStableHashCode()) Console.WriteLine(Name + " gets DAL_ModVerdict: " + pkg.ReadString());
        else if (method == "Kicked".GetStableHashCode()) Console.WriteLine(Name + " is kicked");
    }

    internal void Receive(ZRoutedRpc.RoutedRPCData d)
    {
        ZPackage p = d.m_parameters;
        if (d.m_methodHash == "ShowMessage".GetStableHashCode())
        {
            p.ReadInt();
            Console.WriteLine(Name + " sees: " + p.ReadString().Replace('\n', ' '));
        }
        else if (d.m_methodHash == "GlobalKeys".GetStableHashCode())
        {
            Keys = new List<string>();
            for (int n = p.ReadInt(); n > 0; n--) Keys.Add(p.ReadString());
            Console.WriteLine(Name + " gets global keys: " + string.Join(", ", Keys));
        }
        else if (d.m_methodHash == "LocationIcons".GetStableHashCode())
        {
            ZPackage icons = p.ReadPackage();
            var names = new List<string>();
            for (int n = icons.ReadInt(); n > 0; n--)
            {
                icons.ReadVector3();
                names.Add(icons.ReadString());
            }
            Console.WriteLine(Name + " gets location icons: " + string.Join(", ", names));
        }
        else if (d.m_methodHash == "ChatMessage".GetStableHashCode())
        {
            p.ReadVector3();
            string type = TalkerTypes[p.ReadInt()];
            string who = p.ReadString();
            Console.WriteLine(Name + " sees: [" + type + "] " + who + ": " + p.ReadString());
        }
    }

    internal void Spawn(Vector3 at)
    {
        ZDO z = IsHost ? ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode())
            : ZDOMan.instance.CreateNewZDO(Uid, at, "Player".GetStableHashCode());
        z.Set(ZDOVars.s_playerID, PlayerId);
        CharacterId = z.m_uid;
        if (IsHost)
        {
            var go = new GameObject(Name);
            go.AddComponent<ZNetView>().m_zdo = z;
            Player p = go.AddComponent<Player>();
            p.SetPlayerID(PlayerId);
            Player.m_localPlayer = p;
        }
        else Peer.m_characterID = z.m_uid;
        MoveTo(at);
    }

    public void MoveTo(Vector3 at)
    {
        Character.SetPosition(at);
        if (IsHost) Player.m_localPlayer.transform.position = at;
        else Peer.m_refPos = at;
    }

    public void Die()
    {
        Character.Set(ZDOVars.s_dead, true);
        _diedAt = Time.unscaledTime;
        ZDOMan.instance.CreateNewZDO(IsHost ? Sim.ServerUid : Uid, Position, "Player_tombstone".GetStableHashCode());
        Console.WriteLine(Name + " dies at " + Position + "; a tombstone stands there");
    }

    // A new character: at the bed when there is one, else at the stones. Time passes first
    // until the game would respawn a player who died.
    public void Respawn(Vector3? bed)
    {
        float rest = _diedAt + RespawnDelay - Time.unscaledTime;
        if (rest > 0f) Sim.Wait(rest);
        Destroy(CharacterId);
        Spawn(bed ?? Sim.Ground(Sim.Stones.x, Sim.Stones.z + 4f));
        Console.WriteLine(Name + " respawns " + (bed.HasValue ? "at a bed " : "at the stones ") + Position);
    }

    public void Leave() { Sim.Leave(this); }

    // A routed call as this client sends it; `sender` is the id it claims.
    public void Routed(long target, ZDOID zdo, string method, long sender, params object[] args)
    {
        if (IsHost)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, zdo, method, args);
            return;
        }
        var d = new ZRoutedRpc.RoutedRPCData
        {
            m_senderPeerID = sender,
            m_targetPeerID = target,
            m_targetZDO = zdo,
            m_methodHash = method.GetStableHashCode()
        };
        ZRpc.Serialize(args, ref d.m_parameters);
        var pkg = new ZPackage();
        d.Serialize(pkg);
        Rpc("RoutedRPC", pkg);
    }

    private void Rpc(string method, ZPackage arg)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        pkg.Write(arg);
        pkg.SetPos(0);
        Peer.m_rpc.HandlePackage(pkg);
    }

    // type: 0 whisper, 1 normal, 2 shout, 3 ping. `claimed` forges another player's id.
    public void Chat(int type, string text, Client claimed = null)
    {
        Client who = claimed ?? this;
        Routed(ZRoutedRpc.Everybody, ZDOID.None, "ChatMessage", who.Uid, Position, type, who.Name, text);
    }

    // A cartography-table write: the explored map sent to the server.
    public void WriteMap()
    {
        var explored = new ZPackage();
        explored.Write(Position);
        Routed(Sim.ServerUid, ZDOID.None, "MapData", Uid, explored);
    }

    public void SetPublic(bool on)
    {
        if (IsHost)
        {
            ZNet.instance.SetPublicReferencePosition(on);
            return;
        }
        var data = new ZPackage();
        data.Write(Position);
        data.Write(on);
        Rpc("ServerSyncedPlayerData", data);
    }

    // The DAL Compass report: id, version, hash for each mod.
    public void ReportMods(List<string[]> mods)
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(mods.Count);
        foreach (string[] m in mods)
            for (int i = 0; i < 3; i++) pkg.Write(i < m.Length ? m[i] : "");
        if (IsHost) Console.WriteLine("the host sends no mod report");
        else Rpc("DAL_ModReport", pkg);
    }

    public ZDO PlacePortal()
    {
        ZDO z = ZDOMan.instance.CreateNewZDO(IsHost ? Sim.ServerUid : Uid, Position, "portal_wood".GetStableHashCode());
        z.Set(ZDOVars.s_creator, PlayerId);
        Console.WriteLine(Name + " places portal_wood " + z.m_uid + " at " + Position);
        return z;
    }

    public void Tag(ZDO z, string text) { Routed(z.GetOwner(), z.m_uid, "RPC_SetTag", Uid, text, Name); }
    public void Remove(ZDO z) { Routed(z.GetOwner(), z.m_uid, "RPC_Remove", Uid); }

    public void Damage(ZDO z)
    {
        Routed(z.GetOwner(), z.m_uid, "RPC_Damage", Uid, new HitData { m_damage = 100f, m_attacker = CharacterId });
    }

    // Deletes an object on this client's side and tells the server.
    public void Destroy(ZDOID id)
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(id);
        Routed(Sim.ServerUid, ZDOID.None, "DestroyZDO", Uid, pkg);
    }

    // The client that holds the altar summons on its own; otherwise it asks the holder.
    // A dungeon room's altar has no network object: every client summons on its own.
    public void Summon(Sim.Altar a)
    {
        if (Vector3.Distance(Position, a.Position) > Sim.InteractRange)
        {
            Console.WriteLine(Name + " is too far from " + a.Name);
            return;
        }
        Console.WriteLine(Name + " offers " + a.Bowl.m_bossItems + " x " + a.Bowl.m_bossItem.name + " at " + a.Name);
        ZDO proxy = null;
        foreach (ZDO z in ZDOMan.instance.Objects)
            if (!a.InRoom && z.GetInt(ZDOVars.s_location) == a.Name.GetStableHashCode()) proxy = z;
        if (proxy == null || proxy.GetOwner() == Uid) Sim.SpawnBoss(a, Uid);
        else Routed(proxy.GetOwner(), proxy.m_uid, "RPC_SpawnBoss", Uid, a.Position);
    }

    public string Describe()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0}{1} at {2}, {3}, position {4}", Name, IsHost ? " (host)" : "",
            Position, Character != null && Character.GetBool(ZDOVars.s_dead) ? "dead" : "alive", IsPublic ? "public" : "private");
    }
}
