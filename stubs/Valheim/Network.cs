// Stand-in for Valheim's networking and object database (ZPackage, ZDO, ZDOMan, ZNet,
// ZRpc, ZRoutedRpc): one server process, in memory. Clients are the Sim's Client objects,
// reached through their ISocket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same in every process (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        // FNV-1a here gives different numbers from the game's own GetStableHashCode, so hashes
        // made in this stub do not match hashes taken from the game.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) { return x == o.x && y == o.y; }
    public override bool Equals(object o) { return o is Vector2i v && Equals(v); }
    public override int GetHashCode() { return x * 7919 + y; }
}

public struct SimulationDistance
{
    public readonly int m_area;
    public readonly int m_distantArea;

    public SimulationDistance(int area, int distantArea, bool distant)
    {
        m_area = area;
        m_distantArea = distant ? distantArea : 0;
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int v) { _writer.Write(v); }
    public void Write(long v) { _writer.Write(v); }
    public void Write(float v) { _writer.Write(v); }
    public void Write(bool v) { _writer.Write(v); }
    public void Write(string v) { _writer.Write(v ?? ""); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(Quaternion v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); _writer.Write(v.w); }
    public void Write(ZDOID v) { _writer.Write(v.UserID); _writer.Write(v.ID); }
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(ZPackage v) { Write(v.GetArray()); }

    public int ReadInt() { return _reader.ReadInt32(); }
    public long ReadLong() { return _reader.ReadInt64(); }
    public float ReadSingle() { return _reader.ReadSingle(); }
    public bool ReadBool() { return _reader.ReadBoolean(); }
    public string ReadString() { return _reader.ReadString(); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(ReadLong(), _reader.ReadUInt32()); }

    public byte[] ReadByteArray()
    {
        int n = ReadInt();
        if (n < 0 || n > _stream.Length - _stream.Position) throw new EndOfStreamException();
        return _reader.ReadBytes(n);
    }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }

    public byte[] GetArray() { return _stream.ToArray(); }
    public void SetPos(int pos) { _stream.Position = pos; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0, 0);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() { return UserID == 0 && ID == 0; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
}

// A networked object: uid, prefab, position, owner and values by key.
public class ZDO
{
    public ZDOID m_uid;
    private int _prefab;
    private Vector3 _position;
    private long _owner;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        _prefab = prefab;
        _position = position;
        _owner = owner;
    }

    public int GetPrefab() { return _prefab; }
    public Vector3 GetPosition() { return _position; }
    public void SetPosition(Vector3 pos) { _position = pos; }
    public long GetOwner() { return _owner; }
    public void SetOwner(long uid) { _owner = uid; }

    public void Set(int key, int value) { _values[key] = value; }
    public void Set(int key, long value) { _values[key] = value; }
    public void Set(int key, float value) { _values[key] = value; }
    public void Set(int key, string value) { _values[key] = value; }
    public void Set(int key, bool value) { _values[key] = value ? 1 : 0; }

    public int GetInt(int key, int defaultValue = 0) { return Get(key, defaultValue); }
    public bool GetBool(int key, bool defaultValue = false) { return Get(key, defaultValue ? 1 : 0) != 0; }
    public long GetLong(int key, long defaultValue = 0) { return Get(key, defaultValue); }
    public float GetFloat(int key, float defaultValue = 0f) { return Get(key, defaultValue); }
    public string GetString(int key, string defaultValue = "") { return Get(key, defaultValue); }

    private T Get<T>(int key, T defaultValue)
    {
        return _values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
    }

    // Everything but the uid, which the object database hands out.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(_prefab);
        pkg.Write(_position);
        pkg.Write(_owner);
        pkg.Write(_values.Count);
        foreach (KeyValuePair<int, object> kv in _values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: pkg.Write(0); pkg.Write(i); break;
                case long l: pkg.Write(1); pkg.Write(l); break;
                case float f: pkg.Write(2); pkg.Write(f); break;
                default: pkg.Write(3); pkg.Write((string)kv.Value); break;
            }
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        _prefab = pkg.ReadInt();
        _position = pkg.ReadVector3();
        _owner = pkg.ReadLong();
        _values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadInt())
            {
                case 0: _values[key] = pkg.ReadInt(); break;
                case 1: _values[key] = pkg.ReadLong(); break;
                case 2: _values[key] = pkg.ReadSingle(); break;
                default: _values[key] = pkg.ReadString(); break;
            }
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private static uint s_nextID = 1;
    private static readonly int[] PortalPrefabs = { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();

    public ZDOMan(long sessionID, IEnumerable<ZDO> saved)
    {
        instance = this;
        s_sessionID = sessionID;
        foreach (ZDO z in saved) m_objectsByID[z.m_uid] = z;
    }

    public static long GetSessionID() { return s_sessionID; }

    public IEnumerable<ZDO> Objects { get { return m_objectsByID.Values; } }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) { return CreateNewZDO(s_sessionID, position, prefabHash); }

    // An object created by the peer `user`, who owns it.
    public ZDO CreateNewZDO(long user, Vector3 position, int prefabHash)
    {
        var z = new ZDO(new ZDOID(user, s_nextID++), prefabHash, position, user);
        m_objectsByID[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        // This stub removes any object at once, whoever owns it; the game's ZDOMan.DestroyZDO only
        // acts on objects this peer owns and queues the destroy to send to peers.
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        Console.WriteLine("destroyed: " + (prefab != null ? prefab.name : "object") + " " + zdo.m_uid);
    }

    public List<ZDO> GetPortalList()
    {
        var list = new List<ZDO>();
        foreach (ZDO z in m_objectsByID.Values)
            if (Array.IndexOf(PortalPrefabs, z.GetPrefab()) >= 0) list.Add(z);
        return list;
    }

    // Appends the objects in the zones within the area around `sector`, and those in the
    // ring out to the distant area to the second list.
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(z.GetPosition());
            int d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (d <= distance.m_area) sectorObjects.Add(z);
            else if (d <= distance.m_distantArea && distantSectorObjects != null) distantSectorObjects.Add(z);
        }
    }

    // Run for each peer every second: the unowned objects near it go to it.
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        // This stub only hands out objects that have no owner and never takes ownership away; the
        // game also passes objects on from owners that are out of range or gone.
        m_tempNearObjects.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPosition), new SimulationDistance(1, 0, false), m_tempNearObjects, null);
        foreach (ZDO z in m_tempNearObjects)
            if (z.GetOwner() == 0) z.SetOwner(uid);
    }

    // A client destroyed objects on its side: a count, then that many ids.
    public void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDO z = GetZDO(pkg.ReadZDOID());
            if (z != null) DestroyZDO(z);
        }
    }
}

public interface ISocket
{
    string GetHostName();
    void Send(ZPackage pkg);
}

public class World
{
    public string m_name;
    public long m_uid;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0; }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        // This stub casts the read package straight to T, so only ZPackage works and any other T
        // throws InvalidCastException; the game's ZRpc deserializes a parameter of the registered
        // type.
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)(object)pkg.ReadPackage());
    }

    // To the other end: the method's hash, then the parameters.
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        pkg.SetPos(0);
        m_socket.Send(pkg);
    }

    // From the other end.
    public void HandlePackage(ZPackage package)
    {
        if (m_functions.TryGetValue(package.ReadInt(), out Action<ZRpc, ZPackage> f)) f(this, package);
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case HitData v: v.Serialize(ref pkg); break;
                case List<string> v:
                    pkg.Write(v.Count);
                    foreach (string s in v) pkg.Write(s);
                    break;
                default: throw new ArgumentException("cannot send a " + p.GetType().Name);
            }
        }
    }
}

public class ZNet
{
    public static ZNet instance;
    private static World s_world;

    public static World World { get { return s_world; } }

    private readonly bool m_dedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private bool m_publicReferencePosition = true;
    private float m_releaseTimer;

    public ZNet(World world, bool dedicated)
    {
        instance = this;
        s_world = world;
        m_dedicated = dedicated;
    }

    /// <summary>
    /// Always true in this stub, which runs only as the server; the game's ZNet answers from
    /// whether this instance is the server.
    /// </summary>
    public bool IsServer() { return true; }
    public bool IsDedicated() { return m_dedicated; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers)
            if (p.m_uid == uid) return p;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("ServerSyncedPlayerData", RPC_ServerSyncedPlayerData);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
        Console.WriteLine(peer.m_playerName + " connected (peer " + peer.m_uid + ")");
    }

    // The client's reference position and whether it shows on the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data)
    {
        foreach (ZNetPeer p in m_peers)
        {
            if (p.m_rpc != rpc) continue;
            p.m_refPos = data.ReadVector3();
            p.m_publicRefPos = data.ReadBool();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsReferencePositionPublic() { return m_publicReferencePosition; }

    public void SetPublicReferencePosition(bool pub) { m_publicReferencePosition = pub; }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        Console.WriteLine(peer.m_playerName + " disconnected");
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (character != null) ZDOMan.instance.DestroyZDO(character);
    }

    // The server's frame: each second, ownership near each player is handed out.
    public void Update()
    {
        m_releaseTimer += Time.unscaledDeltaTime;
        if (m_releaseTimer < 1f) return;
        m_releaseTimer = 0f;
        foreach (ZNetPeer p in m_peers.ToArray())
            if (p.IsReady()) ZDOMan.instance.ReleaseNearbyZDOS(p.m_refPos, p.m_uid);
        if (Player.m_localPlayer != null)
            ZDOMan.instance.ReleaseNearbyZDOS(Player.m_localPlayer.transform.position, GetUID());
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    private readonly Action<RoutedRPCData> m_handleLocally;
    private long m_nextMsgID;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    // handleLocally carries out what reaches the server itself: calls on objects, which
    // act on the shared object database, and calls to the server or to everybody.
    public ZRoutedRpc(Action<RoutedRPCData> handleLocally)
    {
        instance = this;
        m_handleLocally = handleLocally;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = ++m_nextMsgID,
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        RouteRPC(data);
    }

    // A client's routed call arrives here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        RouteRPC(data);
    }

    private void RouteRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        // A call with a target object is always handled here and never forwarded to peers,
        // whatever its target peer. On a game server, a routed call with target Everybody is sent
        // on to every other peer even when it names an object.
        if (!data.m_targetZDO.IsNone() || data.m_targetPeerID == Everybody || data.m_targetPeerID == ZNet.GetUID())
            m_handleLocally(data);
        if (!data.m_targetZDO.IsNone()) return;
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer p in ZNet.instance.GetPeers().ToArray())
        {
            bool everybody = data.m_targetPeerID == Everybody && p.m_uid != data.m_senderPeerID;
            if (everybody || p.m_uid == data.m_targetPeerID) p.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }
}
