using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunicAutomation.Operations;

/// <summary>
/// Chests without a ledger token are changed in place in the world. Their endpoint images are
/// transient: built from the chest's native contents at its data revision under an endpoint that
/// carries the chest's id, and a journaled record writes its After contents straight into the
/// chest. Chests read for a request are held for it; a record left pending keeps its chests
/// blocked in MutationGate until it completes.
/// </summary>
internal static class LiveChestWorld
{
    private const string Prefix = "valheim.zdo:";
    private static readonly MethodInfo Reload = AccessTools.Method(typeof(Container), "Load");
    /// <summary>Live endpoints held per request key.</summary>
    private static Dictionary<string, HashSet<string>> Held => SharedState.Get("operations.live-chests.held.v1", () => new Dictionary<string, HashSet<string>>());
    /// <summary>Keys whose record reached Apply, so they keep their chests until Complete.</summary>
    private static HashSet<string> Journaled => SharedState.Get("operations.live-chests.journaled.v1", () => new HashSet<string>());

    /// <summary>
    /// A chest carrying a ledger token lives at its ledger; any other is named by its id, so Apply
    /// finds it again after a restart.
    /// </summary>
    internal static string Endpoint(ZDOID id)
    {
        string token = ZDOMan.instance?.GetZDO(id)?.GetString(ManagedChestLedger.Marker, "") ?? "";
        return token.Length != 0 ? "chest:" + token : Prefix + id;
    }

    internal static bool IsLive(string endpoint) => endpoint.StartsWith(Prefix, StringComparison.Ordinal);

    internal static byte[] Read(ZDO zdo)
    {
        if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer() || !SharedOperationHost.Active)
            throw new OperationDeferredException("inventory-authority-starting");
        if (NetworkInventoryAccess.Descriptor(zdo) == null) throw new OperationRejectedException("unsupported-container");
        if (ManagedChestLedger.Managed(zdo)) return ((Func<ZDO, byte[]>)ManagedChestLedger.Routes["read"])(zdo);
        // The session holding the chest open may be ahead of the replicated bytes; the network
        // retries this reason fast.
        long owner = zdo.GetOwner();
        if (zdo.GetInt(ZDOVars.s_inUse, 0) != 0 && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null)
            throw new OperationDeferredException("container-live-state-requested");
        string endpoint = Prefix + zdo.m_uid;
        byte[] image;
        try { image = Image(zdo, endpoint); }
        catch (Exception) { throw new OperationRejectedException("container-native-inventory-invalid"); }
        if (image == null) throw new OperationRejectedException("container-native-snapshot-unavailable");
        if (MutationGate.Current != null) Hold(MutationGate.Current, endpoint);
        return image;
    }

    /// <summary>
    /// The chest's image as it stands now, or null when it is gone, so the queue's snapshot check
    /// compares against the live chest.
    /// </summary>
    internal static byte[] Cached(string endpoint)
    {
        ZDO zdo = Find(endpoint);
        return NetworkInventoryAccess.Descriptor(zdo) == null ? null : Image(zdo, endpoint);
    }

    /// <summary>
    /// All or nothing over the record's live chests: 0 when each holds its After contents or now
    /// does, 1 while a chest cannot be written (not loaded), 3 when a chest holds neither its
    /// Before nor its After contents.
    /// </summary>
    internal static int Apply(OperationRecord record, out string reason)
    {
        reason = "";
        string key = record.Request.Key;
        Journaled.Add(key);
        var live = record.Plan.Changes.Where(x => IsLive(x.Endpoint)).ToList();
        foreach (EndpointChange change in live) Hold(key, change.Endpoint);
        var writes = new List<Tuple<ZDO, byte[]>>();
        foreach (EndpointChange change in live)
        {
            ZDO zdo = Find(change.Endpoint);
            Container descriptor = NetworkInventoryAccess.Descriptor(zdo);
            if (descriptor == null || !ManagedChestLedger.Ledger.NativeSnapshot(zdo, descriptor, out _, out _, out byte[] current))
            {
                reason = "live-chest-not-loaded";
                return 1;
            }
            byte[] after = Items(change.After);
            if (OwnerOperationQueue.Same(current, after)) continue;
            if (!OwnerOperationQueue.Same(current, Items(change.Before)))
            {
                reason = "live-chest-changed";
                return 3;
            }
            writes.Add(Tuple.Create(zdo, after));
        }
        foreach (var write in writes) Write(write.Item1, write.Item2);
        return 0;
    }

    /// <summary>
    /// Null ends the current request and forgets its chests unless its record was journaled.
    /// </summary>
    internal static void RequestContext(string key)
    {
        string previous = MutationGate.Current;
        if (key == null && previous != null && !Journaled.Contains(previous)) Complete(previous);
        MutationGate.Current = key;
    }

    /// <summary>
    /// Releases the chests the request held; a chest another request still holds stays blocked.
    /// </summary>
    internal static void Complete(string key)
    {
        Journaled.Remove(key);
        if (!Held.TryGetValue(key, out var endpoints)) return;
        Held.Remove(key);
        foreach (string endpoint in endpoints)
            if (!Held.Values.Any(x => x.Contains(endpoint))) MutationGate.Release(endpoint);
    }

    internal static void Tick() => ((Action)ManagedChestLedger.Routes["tick"])();

    internal static void Clear() { Held.Clear(); Journaled.Clear(); }

    private static void Hold(string key, string endpoint)
    {
        if (!Held.TryGetValue(key, out var endpoints)) Held[key] = endpoints = new HashSet<string>();
        endpoints.Add(endpoint);
        MutationGate.Block(endpoint);
    }

    private static ZDO Find(string endpoint)
    {
        string[] id = endpoint.Substring(Prefix.Length).Split(':');
        return ZDOMan.instance?.GetZDO(new ZDOID(long.Parse(id[0], CultureInfo.InvariantCulture), uint.Parse(id[1], CultureInfo.InvariantCulture)));
    }

    private static byte[] Image(ZDO zdo, string endpoint)
    {
        if (!ManagedChestLedger.Ledger.NativeSnapshot(zdo, NetworkInventoryAccess.Descriptor(zdo), out int width, out int height, out byte[] items)) return null;
        // The shape comes from the decoded inventory, as the ledger's import takes it, and the
        // token is derived from the endpoint so the same chest always gives the same image.
        Inventory shape = NativeChestInterop.LoadFlexible(items, width, height);
        var image = new ManagedChestLedger.Image { Prefab = zdo.GetPrefab(), Position = zdo.GetPosition(), Width = shape.GetWidth(), Height = shape.GetHeight(),
            Token = OperationRequest.Hash(endpoint).Substring(0, 32).ToLowerInvariant(), Creator = zdo.GetLong(ZDOVars.s_creator, 0), Items = items };
        return FileOperationEndpoints.Transient(ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture), endpoint, zdo.DataRevision, image.Encode());
    }

    private static byte[] Items(byte[] image) => ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(image)).Items;

    /// <summary>
    /// Chest bytes go to the items field, a drawer's to its "items" payload as the ledger
    /// publishes it; a loaded chest then reloads them.
    /// </summary>
    private static void Write(ZDO zdo, byte[] items)
    {
        bool drawer = ManagedDrawerInventory.IsDrawer(NetworkInventoryAccess.Descriptor(zdo));
        if (drawer) zdo.Set("items", ManagedDrawerInventory.NativePayload(NativeInventoryCodec.Load(items, 1, 1, "Runic operation")));
        else zdo.Set(ZDOVars.s_items, items);
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        GameObject instance = ZNetScene.instance?.FindInstance(zdo.m_uid);
        Container chest = drawer || instance == null ? null : instance.GetComponent<Container>();
        if (chest != null) Reload.Invoke(chest, null);
    }
}
