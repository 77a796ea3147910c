// Stand-in for the game's world objects (ZDO: typed values by key with owner and revisions), the
// well-known value keys (ZDOVars), the object manager (ZDOMan: objects by id and by zone,
// creation, routed destruction, world save and load) and the zone grid (ZoneSystem).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    // Values are kept per type, so one key can hold an int and a string at once.
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    internal long m_owner;
    internal bool m_valid = true;
    public ZDOID m_uid;

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent { get; set; } = true;
    public ObjectType Type { get; set; }
    /// <summary>Counts owner changes.</summary>
    public ushort OwnerRevision { get; set; }
    /// <summary>Counts value writes: every Set moves it on.</summary>
    public uint DataRevision { get; set; }

    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    private void Put<T>(int hash, T value)
    {
        m_values[(typeof(T), hash)] = value;
        DataRevision++;
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out object value) ? (T)value : defaultValue;

    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, byte[] value) => Put(hash, (byte[])value.Clone());
    // A bool is kept as the int 1 or 0.
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => (byte[])Get(hash, defaultValue)?.Clone();
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    private static readonly Type[] ValueTypes = { typeof(float), typeof(int), typeof(long), typeof(string), typeof(byte[]) };

    /// <summary>
    /// The object's state as peers exchange it: shape, owner, revisions, then every value as
    /// (type code, key, value).
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write((int)Type);
        pkg.Write(m_owner);
        pkg.Write(OwnerRevision);
        pkg.Write(DataRevision);
        pkg.Write(m_values.Count);
        foreach (KeyValuePair<(Type, int), object> pair in m_values)
        {
            pkg.Write((byte)Array.IndexOf(ValueTypes, pair.Key.Item1));
            pkg.Write(pair.Key.Item2);
            switch (pair.Value)
            {
                case float f: pkg.Write(f); break;
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case string s: pkg.Write(s); break;
                case byte[] b: pkg.Write(b); break;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_owner = pkg.ReadLong();
        OwnerRevision = pkg.ReadUShort();
        DataRevision = pkg.ReadUInt();
        m_values.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            Type type = ValueTypes[pkg.ReadByte()];
            int key = pkg.ReadInt();
            m_values[(type, key)] = type == typeof(float) ? pkg.ReadSingle() : type == typeof(int) ? pkg.ReadInt() :
                type == typeof(long) ? pkg.ReadLong() : type == typeof(string) ? pkg.ReadString() : (object)pkg.ReadByteArray();
        }
    }

    /// <summary>A world save record: the id, then the serialized state.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        Serialize(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, int version)
    {
        m_uid = pkg.ReadZDOID();
        Deserialize(pkg);
    }
}

public static partial class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_pickedUp = "pickedUp".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
        ZRoutedRpc.instance.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public IEnumerable<ZDO> GetObjects() => m_objectsByID.Values;

    /// <summary>A new object belongs to this session.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++m_nextUid), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    // One process holds every session's view of an object, so there is nothing to push.
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }

    /// <summary>
    /// Objects in the square of zones around a zone; the stand-in has no distant ring, so the
    /// distant list stays as given.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // This scans every object and adds matches in dictionary order. The game starts with the
        // centre zone and then goes out ring by ring, so callers that rely on that order see a
        // different one here.
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = zdo.GetSector();
            if (Math.Abs(zone.x - sector.x) <= distance.m_area && Math.Abs(zone.y - sector.y) <= distance.m_area) sectorObjects.Add(zdo);
        }
    }

    /// <summary>The owner removes an object everywhere through the routed "DestroyZDO" call.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(zdo.m_uid);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        m_objectsByID.Remove(uid);
        zdo.m_valid = false;
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    public void Save(ZPackage pkg)
    {
        ZDO[] saved = m_objectsByID.Values.Where(z => z.Persistent).ToArray();
        pkg.Write(saved.Length);
        foreach (ZDO zdo in saved) zdo.Save(pkg);
    }

    /// <summary>Loaded objects have no owner until a session claims them.</summary>
    public void Load(ZPackage pkg, int version)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var zdo = new ZDO();
            zdo.Load(pkg, version);
            zdo.m_owner = 0L;
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

public partial struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    /// <summary>
    /// Zones here start at the origin: x = 40 gives floor(40 / 64) = 0, and x = -1 gives -1. The
    /// game's ZoneSystem adds half a zone first, so its zones are centred on multiples of 64 and x
    /// = 40 falls in zone 1.
    /// </summary>
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt(point.x / c_ZoneSize), Mathf.FloorToInt(point.z / c_ZoneSize));
}
