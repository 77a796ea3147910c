// Stand-in for the game's network layer in one process: ZNet (this session is the server of a
// hosted world, with fake remote peers a test may add), routed calls (ZRoutedRpc: own session and
// broadcast delivered at once, other sessions into an outbox a test reads), the object views
// (ZNetView) and scene (ZNetScene: prefabs by name and hash, an instance per object), and the
// save folder (Utils.GetSaveDataPath, FileHelpers, SaveSystem).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class World
{
    public string m_name = "";
    public long m_uid;

    public string GetDBPath() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local", m_name + ".db");
}

public partial class ZRpc { }

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    /// <summary>The peer is this session's server (only when this session is a client).</summary>
    public bool m_server;
    public bool IsReady() => m_uid != 0L;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The world and role the next ZNet starts with (set by StandInGame).</summary>
    internal static World s_startWorld;
    internal static long s_startSession;
    public bool m_isServer = true;
    private World m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // The world's objects are loaded from its save, if there is one, as the network comes up.
    private void Awake()
    {
        instance = this;
        m_world = s_startWorld;
        new ZRoutedRpc();
        new ZDOMan(s_startSession);
        string path = m_world.GetDBPath();
        if (!File.Exists(path)) return;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        int version = pkg.ReadInt();
        pkg.ReadLong();
        pkg.ReadString();
        ZDOMan.instance.Load(pkg, version);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Debug.Log("ZNet: world " + m_world.m_name + " started, session " + ZDOMan.GetSessionID());

    // There is no transport to pump in one process; the frame is where the plug-ins hook in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_isServer) SaveWorld();
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public void SaveWorld()
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_world.m_uid);
        pkg.Write(m_world.m_name);
        ZDOMan.instance.Save(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(m_world.GetDBPath()));
        File.WriteAllBytes(m_world.GetDBPath(), pkg.GetArray());
    }

    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world.m_uid;
    /// <summary>The connected peers; a test adds fake remote ones here.</summary>
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    /// <summary>One call that left this session.</summary>
    public sealed class Message
    {
        public long Sender, Target;
        public string Method;
        public object[] Args;
        public ZPackage Package => (Args.FirstOrDefault() as ZPackage)?.Copy();
    }

    /// <summary>Calls addressed to other sessions (and broadcasts), oldest first.</summary>
    public readonly List<Message> Outbox = new List<Message>();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    /// <summary>A call with no target goes to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self) Outbox.Add(new Message { Sender = self, Target = targetPeerID, Method = methodName, Args = Copy(parameters) });
        if (targetPeerID == self || targetPeerID == Everybody) Deliver(self, methodName, parameters);
    }

    /// <summary>Runs this session's handler as if the sender had sent the call.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> function)) function(sender, Copy(parameters));
    }

    // Packages travel as bytes: the receiver reads its own copy from the start.
    private static object[] Copy(object[] parameters) => parameters.Select(p => p is ZPackage pkg ? pkg.Copy() : p).ToArray();
}

public partial class ZPackage
{
    internal ZPackage Copy() => new ZPackage(GetArray());
}

public partial class ZNetView : MonoBehaviour
{
    /// <summary>The object ZNetScene is creating an instance for; null for a new object.</summary>
    internal static ZDO s_initZDO;
    public bool m_persistent = true;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    // Every object of the world has an instance; new ones (loaded or created) get theirs here.
    // An object without an owner is claimed by this session as it appears.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.GetObjects().Where(z => !m_instances.ContainsKey(z)).ToArray())
        {
            if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            CreateObject(zdo);
        }
    }

    // Leaving the world takes every instance with it.
    private void OnDestroy()
    {
        foreach (ZNetView view in m_instances.Values.ToArray()) UnityEngine.Object.Destroy(view.gameObject);
        instance = null;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
    }

    /// <summary>Removes an object from the world: its owner destroys it everywhere.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.ClaimOwnership();
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view) m_instances.Remove(zdo);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view)) UnityEngine.Object.Destroy(view.gameObject);
    }
}

public static partial class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public static partial class Utils
{
    /// <summary>The save folder when set; else RUNIC_SAVE_PATH; else a folder under the temp path.</summary>
    public static string SaveDataPath;

    // Every file source shares the one save folder.
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) =>
        SaveDataPath ?? Environment.GetEnvironmentVariable("RUNIC_SAVE_PATH") ?? Path.Combine(Path.GetTempPath(), "RunicStandIn", "save");

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) => name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
}

public enum SaveSystemSessionFlags { None = 0, DisableSaving = 1 }

public static partial class SaveSystem
{
    public static SaveSystemSessionFlags SessionFlags;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (SessionFlags & flag) != 0;
}
