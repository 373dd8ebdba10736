// Stand-in for Valheim's game types that Dropped and Lost uses: zones and locations,
// dungeon rooms, prefabs and their components, the world generator, the player and
// the host's HUD and map. Plain and in memory; Sim builds the small world they hold.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    NoMap
}

public class SoftReference<T> where T : class
{
    private readonly T m_asset;
    private int m_loads;

    public SoftReference(string name, T asset)
    {
        Name = name;
        m_asset = asset;
    }

    public string Name { get; }
    public T Asset { get { return m_loads > 0 ? m_asset : null; } }
    public void Load() { m_loads++; }
    public void Release() { if (m_loads > 0) m_loads--; }
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    public class ZoneLocation
    {
        public bool m_enable = true;
        public int m_quantity = 1;
        public SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius;
        public float m_interiorRadius;
        public bool m_iconAlways;
        public bool m_iconPlaced;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys;

    public ZoneSystem(IEnumerable<string> globalKeys)
    {
        instance = this;
        m_globalKeys = new HashSet<string>(globalKeys);
    }

    // Zones are 64 m squares centred on multiples of 64.
    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    }

    public void SendGlobalKeys(long peer)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", new List<string>(m_globalKeys));
    }

    // The names and positions of the locations that always show on the map.
    public void SendLocationIcons(long peer)
    {
        var pkg = new ZPackage();
        var icons = new List<LocationInstance>();
        foreach (LocationInstance inst in m_locationInstances.Values)
            if (inst.m_location.m_iconAlways) icons.Add(inst);
        pkg.Write(icons.Count);
        foreach (LocationInstance inst in icons)
        {
            pkg.Write(inst.m_position);
            pkg.Write(inst.m_location.m_prefab.Name);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "LocationIcons", pkg);
    }
}

public static class DungeonDB
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
    }

    private static readonly List<RoomData> Rooms = new List<RoomData>();

    public static List<RoomData> GetRooms() { return Rooms; }
}

public class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public ZNetScene(IEnumerable<GameObject> prefabs)
    {
        instance = this;
        foreach (GameObject p in prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() { return m_zdo; }
}

public class Character : MonoBehaviour
{
    public ZDOID GetZDOID() { return GetComponent<ZNetView>().GetZDO().m_uid; }
}

public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public int m_bossItems;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    public ItemData m_itemData = new ItemData();

    // A stack of the item on the ground: a new object owned by the server.
    public static void DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // This stub only records a server-owned object with a stack count and returns nothing; the
        // game's DropItem spawns the item in the world and returns its ItemDrop.
        ZDO z = ZDOMan.instance.CreateNewZDO(position, item.m_dropPrefab.name.GetStableHashCode());
        z.Set(ZDOVars.s_stack, amount);
        Console.WriteLine("dropped: " + amount + " x " + item.m_dropPrefab.name + " at " + position);
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }

    public Requirement[] m_resources = new Requirement[0];
}

public class HitData
{
    public float m_damage;
    public ZDOID m_attacker = ZDOID.None;

    /// <summary>
    /// Only the damage and the attacker go into the package in this stub; the game's HitData writes
    /// many more fields, so packages from one cannot be read by the other.
    /// </summary>
    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage);
        pkg.Write(m_attacker);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = pkg.ReadSingle();
        m_attacker = pkg.ReadZDOID();
    }
}

public static class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16
    }
}

// A plain deterministic world: Meadows around the stones out to 1.5 km, then a grid of
// 400 m cells, each with a Meadows patch of 150-210 m radius near its middle and another
// biome around it; gentle hills 4 to 12 m above the water.
public class WorldGenerator
{
    public static WorldGenerator instance;
    private const float Cell = 400f;
    private static readonly Heightmap.Biome[] Others =
        { Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Plains, Heightmap.Biome.Mountain };

    public WorldGenerator() { instance = this; }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (wx * wx + wy * wy < 1500f * 1500f) return Heightmap.Biome.Meadows;
        int cx = (int)Math.Floor(wx / Cell), cy = (int)Math.Floor(wy / Cell);
        uint h = (uint)(cx * 73856093 ^ cy * 19349663) * 2654435761u;
        float mx = (cx + 0.5f) * Cell + (h % 121) - 60f;
        float my = (cy + 0.5f) * Cell + (h / 121 % 121) - 60f;
        float radius = 150f + h / 14641 % 61;
        float dx = wx - mx, dy = wy - my;
        return dx * dx + dy * dy < radius * radius ? Heightmap.Biome.Meadows : Others[h / 893101 % 4];
    }

    public float GetHeight(float wx, float wy)
    {
        return ZoneSystem.instance.m_waterLevel + 8f + 4f * (float)(Math.Sin(wx / 230f) * Math.Cos(wy / 170f));
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private long m_playerID;

    public void SetPlayerID(long playerID) { m_playerID = playerID; }
    public long GetPlayerID() { return m_playerID; }
    public bool IsDead() { return GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_dead); }

    /// <summary>
    /// This stub moves the player at once and always returns true; the game's Player.TeleportTo
    /// only starts a teleport, which moves the player after a loading delay, and returns false
    /// while one is already under way.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        GetComponent<ZNetView>().GetZDO().SetPosition(pos);
        Console.WriteLine(name + " is moved to " + pos);
        return true;
    }

    // The game re-reads its random events after the keys change; the stand-in has none.
    public void UpdateEvents()
    {
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    private readonly string m_playerName;

    public MessageHud(string playerName)
    {
        instance = this;
        m_playerName = playerName;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool force = true)
    {
        Console.WriteLine(m_playerName + " sees: " + text.Replace('\n', ' '));
    }
}

public class Minimap
{
    public enum MapMode
    {
        None,
        Small
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;

    public Minimap() { instance = this; }

    public void SetMapMode(MapMode mode)
    {
        if (mode != m_mode) Console.WriteLine("the host's map is " + (mode == MapMode.None ? "hidden" : "shown"));
        m_mode = mode;
    }
}

public class Game
{
    public static Game instance;

    public Game() { instance = this; }

    // The host's map shows unless the world has no map.
    public static void UpdateNoMap()
    {
        Minimap.instance.SetMapMode(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap) ? Minimap.MapMode.None : Minimap.MapMode.Small);
    }
}

public static class PrivilegeManager
{
    internal static string s_networkUserId = "";

    // The host's platform id.
    public static string GetNetworkUserId() { return s_networkUserId; }
}
