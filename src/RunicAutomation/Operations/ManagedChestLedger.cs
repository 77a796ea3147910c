/*
 * Keeps a server-side ledger image for each managed chest in SharedOperationHost under the
 * endpoint "chest:" plus its token, and mirrors that image onto the chest's ZDO. Image is the
 * versioned ZPackage record holding a chest's identity, rules and item bytes. One Ledger instance
 * is built lazily through SharedState and reached by named routes: tick registers handlers,
 * recovers salvage and finishes captures, and read enrolls or loads a chest. Enrollment of an
 * unmanaged chest asks the owning peer for a fresh snapshot over a routed RPC for a short window,
 * then falls back to the replicated ZDO data. Publish copies image fields back onto the ZDO and
 * force-sends it only when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RunicAutomation.Operations;

internal static class ManagedChestLedger
{
    /// <summary>
    /// Marker stores the chest's ledger token on the ZDO, and a non-empty value is what Managed
    /// tests for; RulesKey and SalvageKey are ZDO keys that Publish keeps equal to the image.
    /// </summary>
    internal const string Marker = "runic.inventory.authority.v2", RulesKey = "RunicStorage.ChestRules.v1", SalvageKey = "runic.inventory.salvage.v2";
    const string CaptureRpc = "RunicOperations_CaptureChest_v2", CapturedRpc = "RunicOperations_CapturedChest_v2";
    const float CaptureWindow = .25f;
    /// <summary>
    /// MaximumSnapshot is 1 &lt;&lt; 20 = 1,048,576 raw item bytes; a capture reply may be 16,384
    /// bytes larger to leave room for its header fields around the compressed payload.
    /// </summary>
    const int MaximumSnapshot = 1 << 20, MaximumCapturePacket = MaximumSnapshot + 16384;
    /// <summary>
    /// SharedState builds the routes once under this key, so every caller shares one Ledger and its
    /// caches; the wrappers below fetch delegates by name and cast them to their fixed signatures.
    /// </summary>
    internal static Dictionary<string, Delegate> Routes => SharedState.Get("operations.chests.v2", () => new Ledger().Routes());
    internal static void Tick() => LiveChestWorld.Tick();
    internal static void Clear() { LiveChestWorld.Clear(); ((Action)Routes["clear"])(); }
    internal static void Project(ZDO zdo) => ((Action<ZDO>)Routes["project"])(zdo);
    internal static byte[] Read(ZDO zdo) => LiveChestWorld.Read(zdo);
    internal static string Endpoint(ZDOID id) => LiveChestWorld.Endpoint(id);
    internal static bool Managed(ZDO zdo) => zdo != null && zdo.GetString(Marker, "").Length != 0;
    /// <summary>
    /// Returns null when the ledger already has an entry for the chest's token. If the ZDO shows a
    /// published revision (0 or more) but no ledger entry, it rejects rather than rebuild from
    /// native data. Otherwise it encodes a fresh image from the native snapshot, without the
    /// endpoint revision envelope.
    /// </summary>
    internal static byte[] CaptureRemoval(ZDO zdo)
    {
        string token = zdo.GetString(Marker, "");
        if (SharedOperationHost.Read("chest:" + token) != null) return null;
        if (zdo.GetLong(NativeChestInterop.RevisionKey, -1) >= 0)
            throw new OperationRejectedException("chest-ledger-missing");
        Container descriptor = NetworkInventoryAccess.Descriptor(zdo);
        if (descriptor == null || !Ledger.NativeSnapshot(zdo, descriptor, out int w, out int h, out byte[] items))
            throw new OperationRejectedException("container-native-snapshot-unavailable");
        // LoadFlexible can give dimensions other than the descriptor's, so the image takes width
        // and height from the loaded inventory.
        Inventory live = NativeChestInterop.LoadFlexible(items, w, h);
        return new Image { Prefab = zdo.GetPrefab(), Position = zdo.GetPosition(), Width = live.GetWidth(), Height = live.GetHeight(), Token = token,
            SourceOrigin = WorldInventoryOrigin.Ensure(zdo), Rules = zdo.GetString(RulesKey, ""), AutoRules = zdo.GetString("SmartSort.AutoRules.v1", ""),
            Items = NativeInventoryCodec.Save(live), ProductionToken = zdo.GetString("runic.transactions.world-object.token", ""),
            Creator = zdo.GetLong(ZDOVars.s_creator, 0), Salvage = zdo.GetBool(SalvageKey, false) }.Encode();
    }
    internal static Inventory Inventory(byte[] image)
    {
        // Ledger bytes are wrapped by FileOperationEndpoints, so the image is unwrapped with
        // Inventory before decoding.
        var chest = Image.Decode(FileOperationEndpoints.Inventory(image));
        return NativeInventoryCodec.Load(chest.Items, chest.Width, chest.Height, "Runic operation");
    }
    /// <summary>
    /// Keeps every identity field of the previous image and replaces only items and dimensions. A
    /// null rules argument keeps the old rules, while an empty string clears them. The new image is
    /// wrapped with FileOperationEndpoints.Next so that it follows the previous revision.
    /// </summary>
    internal static byte[] Next(byte[] previous, Inventory inventory, string rules = null, string autoRules = null)
    {
        var image = Image.Decode(FileOperationEndpoints.Inventory(previous));
        image.Items = NativeInventoryCodec.Save(inventory); image.Width = inventory.GetWidth(); image.Height = inventory.GetHeight();
        if (rules != null) image.Rules = rules;
        if (autoRules != null) image.AutoRules = autoRules;
        return FileOperationEndpoints.Next(previous, image.Encode());
    }
    internal sealed class Image
    {
        /// <summary>
        /// Optional strings default to empty, so images decoded from older versions hold "" for
        /// fields those versions lack.
        /// </summary>
        internal int Prefab, Width, Height; internal Vector3 Position; internal string Token, Rules = "", AutoRules = "", ProductionToken = "", SourceOrigin = "", NativeReceipts = ""; internal bool Retired, Salvage; internal long Creator; internal byte[] Items;
        internal byte[] Encode()
        {
            var output = new ZPackage();
            // Always writes version 7 first, and the field order here must match the reads in
            // Decode exactly.
            output.Write(7); output.Write(Prefab); output.Write(Position); output.Write(Width); output.Write(Height); output.Write(Token);
            output.Write(Rules); output.Write(AutoRules); output.Write(Items); output.Write(Retired); output.Write(Salvage); output.Write(Creator);
            output.Write(ProductionToken); output.Write(SourceOrigin); output.Write(NativeReceipts); return output.GetArray();
        }
        internal static Image Decode(byte[] bytes)
        {
            // Versions 2 to 7 are accepted, and each later version appends fields. A version 3
            // image, for example, reads AutoRules but leaves Retired and Salvage false, Creator 0,
            // and the production token, origin and receipts empty.
            var package = new ZPackage(bytes); int version = package.ReadInt(); if (version is < 2 or > 7) throw new InvalidDataException("Unsupported chest ledger image");
            var image = new Image { Prefab = package.ReadInt(), Position = package.ReadVector3(), Width = package.ReadInt(),
                Height = package.ReadInt(), Token = package.ReadString(), Rules = package.ReadString(), AutoRules = version >= 3 ? package.ReadString() : "",
                Items = OperationPacket.Bytes(package, MaximumSnapshot) };
            if (version >= 4) { image.Retired = package.ReadBool(); image.Salvage = package.ReadBool(); image.Creator = package.ReadLong(); }
            if (version >= 5) image.ProductionToken = package.ReadString();
            if (version >= 6) image.SourceOrigin = package.ReadString();
            if (version >= 7) image.NativeReceipts = package.ReadString();
            OperationPacket.End(package);
            // Receipts are a comma list of at most 2112 characters. Empty entries pass, so an
            // empty list is valid, and every other entry must be a 32-digit "N" format GUID.
            if (image.NativeReceipts.Length > 2112 || image.NativeReceipts.Split(',').Any(x => x.Length != 0 && !Guid.TryParseExact(x, "N", out _))) throw new InvalidDataException("Invalid native chest receipt identities");
            if (image.ProductionToken.Length != 0 && !Guid.TryParseExact(image.ProductionToken, "N", out _)) throw new InvalidDataException("Invalid production token");
            // The token must itself be an "N" format GUID, the position must be finite and the
            // dimensions valid, or the whole image is refused.
            if (!Guid.TryParseExact(image.Token, "N", out _) || !NetworkInventoryAccess.Finite(image.Position) || !NativeInventoryCodec.ValidDimensions(image.Width, image.Height)) throw new InvalidDataException("Invalid chest ledger image");
            return image;
        }
    }
    /// <summary>
    /// One pending enrollment per chest ZDO. Nonce becomes the ledger token, Owner is the peer
    /// being asked, Retry is the earliest time for the next request, Started opens the capture
    /// window, and Failure is set once a fallback import failed.
    /// </summary>
    sealed class Capture { internal string Nonce; internal long Owner; internal float Retry, Started; internal string Failure; }
    internal sealed class Ledger
    {
        /// <summary>
        /// Pending enrollments keyed by chest ZDO; Read caps their number at 256.
        /// </summary>
        readonly Dictionary<ZDOID, Capture> captures = new();
        /// <summary>
        /// Last ledger bytes, still in their endpoint envelope, seen for each chest ZDO; Project
        /// uses this to find a chest's endpoint from its token.
        /// </summary>
        readonly Dictionary<ZDOID, byte[]> known = new();
        /// <summary>
        /// Endpoint to ZDO binding, so the projection callback finds its chest without searching
        /// the area.
        /// </summary>
        readonly Dictionary<string, ZDOID> byEndpoint = new();
        /// <summary>
        /// Decoded images from the host, used by Read to spot a chest at a known prefab and
        /// position that has lost its token.
        /// </summary>
        readonly List<Image> identities = new();
        /// <summary>
        /// registered is compared by reference, so a new ZRoutedRpc instance triggers a fresh
        /// registration. projecting guards Publish and Project against reentry.
        /// </summary>
        bool indexed; ZRoutedRpc registered; bool projecting;
        internal Dictionary<string, Delegate> Routes() => new()
        {
            ["tick"] = new Action(() => { Register(); RecoverSalvage(); FinishCaptures(); }),
            ["clear"] = new Action(() => { captures.Clear(); known.Clear(); byEndpoint.Clear(); identities.Clear(); indexed = false; projecting = false; }),
            ["project"] = new Action<ZDO>(Project),
            ["read"] = new Func<ZDO, byte[]>(Read)
        };
        void Register()
        {
            // Needs the network ready and a live ZRoutedRpc, and does nothing when it is already
            // registered on this instance.
            if (!InventoryOperationNetwork.Ready || ZRoutedRpc.instance == null || ReferenceEquals(registered, ZRoutedRpc.instance)) return;
            registered = ZRoutedRpc.instance; registered.Register(CaptureRpc, new Action<long, ZPackage>(CaptureRequest));
            registered.Register(CapturedRpc, new Action<long, ZPackage>(CaptureReply));
            // The first callback extracts an image's origin, prefab and position. The second binds
            // an existing ZDO to the image's token, refusing a ZDO that carries another token, and
            // publishes unless the image is retired. The third recreates a ZDO only for an image
            // that is not retired, not salvage and not pending removal, and hands it to
            // RetireMissingChest.
            WorldInventoryOrigin.Register("chest:", bytes => { var image = Image.Decode(bytes); return Tuple.Create(image.SourceOrigin, image.Prefab, image.Position); },
                (zdo, endpoint, image) => {
                    Image materialized = Image.Decode(FileOperationEndpoints.Inventory(image));
                    string bound = zdo.GetString(Marker, "");
                    if (bound.Length != 0 && bound != materialized.Token) throw new InvalidOperationException("Chest origin points to another ledger");
                    zdo.Set(Marker, materialized.Token); byEndpoint[endpoint] = zdo.m_uid; known[zdo.m_uid] = image;
                    if (!materialized.Retired) Publish(zdo, materialized, FileOperationEndpoints.Revision(image));
                }, (endpoint, image) =>
                {
                    var chest = Image.Decode(FileOperationEndpoints.Inventory(image));
                    if (chest.Retired || chest.Salvage || InventoryWorldLifecycle.ChestRemovalPending(chest.Token)) return;
                    ZDO restored = ZDOMan.instance.CreateNewZDO(chest.Position, chest.Prefab);
                    restored.SetPrefab(chest.Prefab); restored.Set(Marker, chest.Token); restored.Set(WorldInventoryOrigin.Key, chest.SourceOrigin);
                    restored.SetOwner(ZDOMan.GetSessionID()); byEndpoint[endpoint] = restored.m_uid; InventoryWorldLifecycle.RetireMissingChest(restored.m_uid, chest.Token);
                });
            SharedOperationHost.RegisterProjection("chest:", (endpoint, image) =>
            {
                var body = Image.Decode(FileOperationEndpoints.Inventory(image));
                // Removes the identity entry with the same token before adding the new one, so
                // each token keeps a single entry here.
                identities.RemoveAll(x => x.Token == body.Token); identities.Add(body);
                // Retired images leave the world untouched and go to RetiredChestContents instead.
                if (body.Retired) { RetiredChestContents.Enqueue(body); return; }
                ZDOID target;
                if (!byEndpoint.TryGetValue(endpoint, out target) || ZDOMan.instance.GetZDO(target) == null)
                {
                    // Searches within 1 unit of the recorded position for ZDOs carrying the token.
                    // Take(2) is enough to tell a unique match from a duplicate.
                    var matches = NetworkInventoryAccess.Nearby(body.Position, 1f).Where(z => z.GetString(Marker, "") == body.Token).Take(2).ToArray();
                    // A salvage image with a revision above 0 and no match is rebuilt as a
                    // persistent ZDO with its creator and salvage flag, so projection can continue
                    // on it.
                    if (matches.Length == 0 && body.Salvage && FileOperationEndpoints.Revision(image) > 0)
                    {
                        ZDO restored = ZDOMan.instance.CreateNewZDO(body.Position, body.Prefab);
                        restored.SetPrefab(body.Prefab); restored.Persistent = true; restored.Type = ZDO.ObjectType.Default; restored.SetOwner(ZDOMan.GetSessionID());
                        restored.Set(Marker, body.Token); restored.Set(ZDOVars.s_creator, body.Creator); restored.Set(SalvageKey, true); matches = new[] { restored };
                    }
                    // Fails when nothing matches. Two matches fail too unless the image is
                    // salvage, in which case the first match is used.
                    if (matches.Length == 0 || (matches.Length != 1 && !body.Salvage)) throw new InvalidOperationException("Chest projection identity could not be resolved uniquely");
                    byEndpoint[endpoint] = target = matches[0].m_uid;
                }
                ZDO zdo = ZDOMan.instance?.GetZDO(target); if (zdo == null) throw new InvalidOperationException("Chest was removed before projection completed");
                // Identity is checked before the bytes are cached and published, so a mismatched
                // ZDO is never overwritten.
                ValidateIdentity(zdo, body); known[target] = image; Publish(zdo, body, FileOperationEndpoints.Revision(image));
            });
        }
        void RecoverSalvage()
        {
            // Runs only on an active server. Once indexed is set, by this method or by Read, the
            // scan is not repeated.
            if (indexed || ZNet.instance == null || !ZNet.instance.IsServer() || !SharedOperationHost.Active) return;
            foreach (var item in SharedOperationHost.Enumerate("chest:"))
            {
                Image chest = Image.Decode(FileOperationEndpoints.Inventory(item.Item2));
                identities.Add(chest);
                // Only salvage images that are not retired and have a revision above 0 get a
                // projection refresh.
                if (chest.Salvage && !chest.Retired && FileOperationEndpoints.Revision(item.Item2) > 0) SharedOperationHost.RefreshProjection(item.Item1);
            }
            indexed = true;
        }
        byte[] Read(ZDO zdo)
        {
            // Deferred rather than rejected, so the caller can retry once the server and host are
            // up.
            if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer() || !SharedOperationHost.Active)
                throw new OperationDeferredException("inventory-authority-starting");
            Register();
            if (NetworkInventoryAccess.Descriptor(zdo) == null) throw new OperationRejectedException("unsupported-container");
            // Fills identities from the host on first use, so the rollback check below sees every
            // stored chest.
            if (!indexed) { foreach (var item in SharedOperationHost.Enumerate("chest:")) identities.Add(Image.Decode(FileOperationEndpoints.Inventory(item.Item2))); indexed = true; }
            string token = zdo.GetString(Marker, "");
            // A chest with no token but the prefab and position of a live ledger identity is
            // refused rather than enrolled under a second ledger. Unity's Vector3 equality
            // tolerates tiny differences.
            if (token.Length == 0 && identities.Any(x => !x.Retired && x.Prefab == zdo.GetPrefab() && x.Position == zdo.GetPosition()))
                throw new OperationRejectedException("chest-identity-missing-after-world-rollback");
            byte[] authoritative = token.Length == 0 ? null : SharedOperationHost.Read(Endpoint(zdo.m_uid));
            if (authoritative != null)
            {
                // An existing ledger is authoritative. It rebinds the endpoint, rejects destroyed
                // chests, checks identity, then pushes the image to native interop and the ZDO.
                byEndpoint[Endpoint(zdo.m_uid)] = zdo.m_uid; var image = Image.Decode(FileOperationEndpoints.Inventory(authoritative));
                if (image.Retired) throw new OperationRejectedException("chest-was-destroyed"); ValidateIdentity(zdo, image);
                known[zdo.m_uid] = authoritative; NativeChestInterop.Published(zdo, image.Items, image.Width, image.Height, FileOperationEndpoints.Revision(authoritative), image.NativeReceipts);
                NativeChestInterop.ObserveReplica(zdo);
                Publish(zdo, image, FileOperationEndpoints.Revision(authoritative)); return authoritative;
            }
            // A token plus a published native revision means the ledger should exist, so its
            // absence is rejected instead of re-imported from native data.
            if (token.Length != 0 && zdo.GetLong(NativeChestInterop.RevisionKey, -1) >= 0)
                throw new OperationRejectedException("chest-ledger-missing");
            // Reuses the ZDO's token or a pending capture's nonce. With neither, Import creates a
            // new GUID.
            string nonce = token.Length != 0 ? token : captures.TryGetValue(zdo.m_uid, out var current) ? current.Nonce : null;
            long owner = zdo.GetOwner();
            // With no owner, a server-owned chest or an owner that is not connected, there is no
            // peer to ask, so the replicated snapshot is imported at once.
            if (owner == 0 || owner == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(owner) == null) return ImportNative(zdo, nonce);
            if (!captures.TryGetValue(zdo.m_uid, out var capture))
            {
                // Past 256 pending captures, or when the owner cannot answer the capture RPC, the
                // chest is imported directly instead.
                if (captures.Count >= 256 || !InventoryOperationNetwork.Compatible(owner)) return ImportNative(zdo, nonce);
                capture = new Capture { Owner = owner, Nonce = token.Length == 0 ? Guid.NewGuid().ToString("N") : token, Started = Time.realtimeSinceStartup };
                captures[zdo.m_uid] = capture;
            }
            if (token.Length != 0 && capture.Nonce != token) capture.Nonce = token;
            // A change of owner clears Retry, so the new owner is asked on this call.
            if (capture.Owner != owner) { capture.Owner = owner; capture.Retry = 0; }
            // After a failure, or once CaptureWindow (0.25 s) has passed since Started, the
            // replicated snapshot is imported under the capture's nonce.
            if (capture.Failure != null || Time.realtimeSinceStartup - capture.Started >= CaptureWindow) return ImportNative(zdo, capture.Nonce);
            RequestCapture(zdo, capture);
            // A reply may already have imported the ledger under this nonce; otherwise the caller
            // is told to retry.
            byte[] created = SharedOperationHost.Read("chest:" + capture.Nonce);
            if (created != null) return created;
            throw new OperationDeferredException("container-enrollment-pending");
        }
        void RequestCapture(ZDO zdo, Capture capture)
        {
            // Throttled to one request per 0.1 s. A capture started at t = 0 and read repeatedly
            // sends at about 0, 0.1 and 0.2 before the window closes.
            if (registered == null || Time.realtimeSinceStartup < capture.Retry || !InventoryOperationNetwork.Compatible(capture.Owner)) return;
            capture.Retry = Time.realtimeSinceStartup + .1f;
            var packet = new ZPackage(); packet.Write(zdo.m_uid); packet.Write(capture.Nonce);
            registered.InvokeRoutedRPC(capture.Owner, CaptureRpc, packet);
        }
        void FinishCaptures()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !SharedOperationHost.Active) return;
            // Failed captures are dropped 60 s after they started. Until then, Read sends those
            // chests straight to a native import.
            foreach (var id in captures.Where(x => x.Value.Failure != null && Time.realtimeSinceStartup - x.Value.Started > 60).Select(x => x.Key).ToArray()) captures.Remove(id);
            // The set is copied before Take(32), so entries can be removed inside the loop, and at
            // most 32 captures are handled per tick.
            foreach (var entry in captures.Where(x => x.Value.Failure == null).ToArray().Take(32))
            {
                var zdo = ZDOMan.instance.GetZDO(entry.Key); var capture = entry.Value;
                if (zdo == null) { captures.Remove(entry.Key); continue; }
                // Captures still inside their window are left for a reply from the owner.
                if (Time.realtimeSinceStartup - capture.Started < CaptureWindow) continue;
                // If the chest gained a token meanwhile, an existing ledger ends the capture. A
                // published revision without a ledger marks failure, and otherwise the token
                // becomes the nonce so Import's identity check passes.
                string token = zdo.GetString(Marker, ""); if (token.Length != 0)
                {
                    if (SharedOperationHost.Read("chest:" + token) != null) { captures.Remove(entry.Key); continue; }
                    if (zdo.GetLong(NativeChestInterop.RevisionKey, -1) >= 0)
                    {
                        capture.Failure = "chest-ledger-missing";
                        continue;
                    }
                    capture.Nonce = token;
                }
                // A failed import is recorded on the capture rather than thrown, so the tick keeps
                // processing other chests.
                try { ImportNative(zdo, capture.Nonce); } catch (Exception exception) { capture.Failure = exception.Message; }
            }
        }
        byte[] ImportNative(ZDO zdo, string token)
        {
            // Every exception other than a rejection is turned into
            // container-native-inventory-invalid, so callers see only rejection codes from here.
            Container descriptor = NetworkInventoryAccess.Descriptor(zdo); if (descriptor == null) throw new OperationRejectedException("unsupported-container");
            try
            {
                if (!NativeSnapshot(zdo, descriptor, out int width, out int height, out byte[] items)) throw new OperationRejectedException("container-native-snapshot-unavailable");
                return Import(zdo, width, height, items, token);
            }
            catch (OperationRejectedException) { throw; }
            catch (Exception) { throw new OperationRejectedException("container-native-inventory-invalid"); }
        }
        internal static bool NativeSnapshot(ZDO zdo, Container descriptor, out int width, out int height, out byte[] items)
        {
            bool drawer = ManagedDrawerInventory.IsDrawer(descriptor);
            // Drawers are always treated as 1 by 1 and read through ManagedDrawerInventory. Other
            // chests start from the descriptor's size and the ZDO's stored item bytes.
            width = drawer ? 1 : descriptor.m_width; height = drawer ? 1 : descriptor.m_height;
            if (drawer) { items = ManagedDrawerInventory.ReadNative(zdo); return true; }
            items = zdo.GetByteArray(ZDOVars.s_items, null);
            GameObject instance = ZNetScene.instance?.FindInstance(zdo.m_uid);
            var live = instance == null ? null : instance.GetComponent<Container>();
            ZNetView view = live == null ? null : ContainerAuthority.View(live);
            // When this peer owns a loaded instance, its live inventory replaces the stored bytes.
            // The only exception is a container whose private m_lastRevision is still
            // uint.MaxValue, that holds no items and whose ZDO already has bytes; then the stored
            // bytes are kept.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                Inventory liveInventory = live.GetInventory();
                if (liveInventory != null && ((uint)AccessTools.Field(typeof(Container), "m_lastRevision").GetValue(live) != uint.MaxValue || liveInventory.NrOfItems() != 0 || items == null))
                {
                    width = liveInventory.GetWidth(); height = liveInventory.GetHeight();
                    items = NativeInventoryCodec.Save(liveInventory);
                }
            }
            // A chest with no stored bytes and no default drops becomes an empty inventory of its
            // size. One with default drops and no bytes reports no snapshot.
            if (items == null && (descriptor.m_defaultItems == null || descriptor.m_defaultItems.m_drops.Count == 0)) items = NativeInventoryCodec.Save(new Inventory("Native empty chest", null, width, height));
            return items != null;
        }
        byte[] Import(ZDO zdo, int width, int height, byte[] items, string token = null)
        {
            string bound = zdo.GetString(Marker, "");
            // With a null token, any existing marker counts as a conflict, because the marker must
            // equal the token given.
            if (bound.Length != 0 && bound != token) throw new OperationRejectedException("container-ledger-identity-conflict");
            try
            {
                // Loads the bytes once as a probe. Bad data is rejected, and the image records the
                // loaded inventory's real size.
                Inventory probe = NativeChestInterop.LoadFlexible(items, width, height); width = probe.GetWidth();
                height = probe.GetHeight();
            }
            catch (InvalidDataException) { throw new OperationRejectedException("container-native-inventory-invalid"); }
            var image = new Image { Prefab = zdo.GetPrefab(), Position = zdo.GetPosition(), Width = width, Height = height,
                Token = token ?? Guid.NewGuid().ToString("N"), SourceOrigin = WorldInventoryOrigin.Ensure(zdo), Rules = zdo.GetString(RulesKey, ""),
                AutoRules = zdo.GetString("SmartSort.AutoRules.v1", ""), Items = items, ProductionToken = zdo.GetString("runic.transactions.world-object.token", ""),
                Creator = zdo.GetLong(ZDOVars.s_creator, 0) };
            // The host returns the stored authority bytes, and the cache and ZDO are built from
            // those rather than from the local image.
            string endpoint = "chest:" + image.Token; byte[] authority = SharedOperationHost.Import(endpoint, image.Encode());
            image = Image.Decode(FileOperationEndpoints.Inventory(authority)); ValidateIdentity(zdo, image); known[zdo.m_uid] = authority; captures.Remove(zdo.m_uid); identities.Add(image);
            byEndpoint[endpoint] = zdo.m_uid; Publish(zdo, image, FileOperationEndpoints.Revision(authority));
            return authority;
        }
        static void ValidateIdentity(ZDO zdo, Image image)
        {
            string owner = zdo.GetString(Marker, "");
            // && binds tighter than ||, so a prefab mismatch alone fails, and a present marker
            // must equal the image token.
            if (image.Prefab != zdo.GetPrefab() || owner.Length != 0 && owner != image.Token) throw new OperationRejectedException("container-ledger-identity-conflict");
        }
        void Project(ZDO zdo)
        {
            // Skipped while Publish is running and on anything that is not an active server.
            if (projecting || zdo == null || ZNet.instance == null || !ZNet.instance.IsServer() || !SharedOperationHost.Active) return;
            // Only chests this ledger has already seen or that carry a ledger token are
            // projected.
            if (!known.ContainsKey(zdo.m_uid) && !ManagedChestLedger.Managed(zdo)) return;
            // A cached chest is looked up by the token inside its cached image, and any other
            // chest by its ZDO id.
            string previous = known.TryGetValue(zdo.m_uid, out var previousImage) ? "chest:" + Image.Decode(FileOperationEndpoints.Inventory(previousImage)).Token : Endpoint(zdo.m_uid);
            byte[] bytes = SharedOperationHost.Read(previous);
            // A chest marked as managed with no ledger entry is treated as corrupt data, not as a
            // chest to enroll.
            if (bytes == null) throw new InvalidDataException("Managed chest is missing its authoritative inventory ledger");
            var image = Image.Decode(FileOperationEndpoints.Inventory(bytes)); ValidateIdentity(zdo, image); known[zdo.m_uid] = bytes; byEndpoint[previous] = zdo.m_uid;
            NativeChestInterop.Published(zdo, image.Items, image.Width, image.Height, FileOperationEndpoints.Revision(bytes), image.NativeReceipts);
            NativeChestInterop.ObserveReplica(zdo); Publish(zdo, image, FileOperationEndpoints.Revision(bytes));
        }
        void Publish(ZDO zdo, Image image, long revision)
        {
            // Reentry during a publish returns at once, and the finally block always clears the
            // flag.
            if (projecting) return; projecting = true;
            try
            {
                bool changed = false; NativeChestInterop.Published(zdo, image.Items, image.Width, image.Height, revision, image.NativeReceipts);
                if (zdo.GetLong(NativeChestInterop.RevisionKey, -1) != revision) { zdo.Set(NativeChestInterop.RevisionKey, revision); changed = true; }
                if (zdo.GetString(NativeChestInterop.ReceiptsKey, "") != image.NativeReceipts) { zdo.Set(NativeChestInterop.ReceiptsKey, image.NativeReceipts); changed = true; }
                if (zdo.GetBool(SalvageKey, false) != image.Salvage) { zdo.Set(SalvageKey, image.Salvage); changed = true; }
                if (zdo.GetString(Marker, "") != image.Token) { zdo.Set(Marker, image.Token); changed = true; }
                if (image.SourceOrigin.Length != 0 && zdo.GetString(WorldInventoryOrigin.Key, "") != image.SourceOrigin) { zdo.Set(WorldInventoryOrigin.Key, image.SourceOrigin); changed = true; }
                // Without a production token, the chest's own ledger token serves as its
                // transaction token, and the present flag is set whenever that token is written.
                string token = image.ProductionToken.Length == 0 ? image.Token : image.ProductionToken;
                if (zdo.GetString("runic.transactions.world-object.token", "") != token) { zdo.Set("runic.transactions.world-object.token", token); zdo.Set("runic.transactions.world-object.token-present", true); changed = true; }
                if (zdo.GetString(RulesKey, "") != image.Rules) { zdo.Set(RulesKey, image.Rules); changed = true; }
                if (zdo.GetString("SmartSort.AutoRules.v1", "") != image.AutoRules) { zdo.Set("SmartSort.AutoRules.v1", image.AutoRules); changed = true; }
                // Item bytes are compared with OwnerOperationQueue.Same, so an equal payload does
                // not count as a change.
                if (!OwnerOperationQueue.Same(zdo.GetByteArray(ZDOVars.s_items, null), image.Items)) { zdo.Set(ZDOVars.s_items, image.Items); changed = true; }
                Container descriptor = NetworkInventoryAccess.Descriptor(zdo);
                // Drawers also mirror a string payload under "items", built by loading the image's
                // items as a 1 by 1 inventory.
                if (ManagedDrawerInventory.IsDrawer(descriptor)) { string payload = ManagedDrawerInventory.NativePayload(NativeInventoryCodec.Load(image.Items, 1, 1, "Runic operation")); if (zdo.GetString("items", "") != payload) { zdo.Set("items", payload); changed = true; } }
                // The ZDO is force-sent only when at least one field changed.
                if (changed) ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
            finally { projecting = false; }
        }
        void CaptureRequest(long sender, ZPackage packet)
        {
            ZDOID id = ZDOID.None; string nonce = null;
            try
            {
                // Runs on the owning client and accepts only packets of at most 128 bytes from the
                // server peer.
                if (!InventoryOperationNetwork.Ready || ZNet.instance?.GetServerPeer()?.m_uid != sender || packet == null || packet.Size() > 128) return;
                id = packet.ReadZDOID(); nonce = packet.ReadString(); OperationPacket.End(packet);
                if (!Guid.TryParseExact(nonce, "N", out _)) return;
                ZDO zdo = ZDOMan.instance?.GetZDO(id); Container descriptor = NetworkInventoryAccess.Descriptor(zdo);
                // Any mismatch sends status 1: a missing ZDO, a chest not owned here, an
                // unsupported container, a different token or no snapshot. The server then falls
                // back to replicated data.
                if (zdo == null || zdo.GetOwner() != ZDOMan.GetSessionID() || descriptor == null) { SendCaptureReply(sender, id, nonce, 1, 0u, 0, 0, null); return; }
                string token = zdo.GetString(Marker, ""); if (token.Length != 0 && token != nonce) { SendCaptureReply(sender, id, nonce, 1, 0u, 0, 0, null); return; }
                if (!NativeSnapshot(zdo, descriptor, out int width, out int height, out byte[] items)) { SendCaptureReply(sender, id, nonce, 1, 0u, 0, 0, null); return; }
                // The owner revision travels with the snapshot so the server can tell whether the
                // ZDO changed after capture.
                SendCaptureReply(sender, id, nonce, 0, zdo.OwnerRevision, width, height, items);
            }
            catch (Exception exception)
            {
                // A failure reply is sent only when the id and nonce were parsed; the error is
                // then reported.
                if (!id.IsNone() && Guid.TryParseExact(nonce, "N", out _)) SendCaptureReply(sender, id, nonce, 1, 0u, 0, 0, null);
                MutationGate.Report("chest enrollment capture used replicated fallback: " + exception.Message);
            }
        }
        void SendCaptureReply(long receiver, ZDOID id, string nonce, int status, uint ownerRevision, int width, int height, byte[] items)
        {
            // The format version is 1, and CaptureReply drops any other value.
            var packet = new ZPackage(); packet.Write(1); packet.Write(id); packet.Write(nonce); packet.Write(status);
            if (status == 0)
            {
                // Oversized or missing items throw here. When called from CaptureRequest, its
                // catch then sends a status 1 reply.
                if (items == null || items.Length > MaximumSnapshot) throw new InvalidDataException("Chest snapshot exceeds supported capacity");
                // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed.
                // Disposing flushes the final block before ToArray.
                byte[] compressed; using (var destination = new MemoryStream()) { using (var compressor = new System.IO.Compression.DeflateStream(destination, System.IO.Compression.CompressionLevel.Fastest, true)) compressor.Write(items, 0, items.Length); compressed = destination.ToArray(); }
                packet.Write((int)ownerRevision); packet.Write(width); packet.Write(height); packet.Write(compressed);
            }
            if (packet.Size() > MaximumCapturePacket) throw new InvalidDataException("Compressed chest snapshot exceeds supported capacity");
            registered?.InvokeRoutedRPC(receiver, CapturedRpc, packet);
        }
        void CaptureReply(long sender, ZPackage packet)
        {
            try
            {
                // Accepted only on the server, from a compatible sender, with a packet no larger
                // than MaximumCapturePacket.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || !InventoryOperationNetwork.Compatible(sender) || packet == null || packet.Size() > MaximumCapturePacket) return;
                if (packet.ReadInt() != 1) return; ZDOID id = packet.ReadZDOID(); string nonce = packet.ReadString(); int status = packet.ReadInt();
                // The reply must match a pending capture by ZDO, nonce and owner; stale or foreign
                // replies are ignored.
                if (status is < 0 or > 1 || !captures.TryGetValue(id, out var capture) || capture.Nonce != nonce || capture.Owner != sender) return;
                ZDO zdo = ZDOMan.instance.GetZDO(id); if (zdo == null || NetworkInventoryAccess.Descriptor(zdo) == null) return;
                if (SharedOperationHost.Read("chest:" + nonce) != null) { captures.Remove(id); return; }
                // A status 1 reply makes the server import the replicated snapshot at once, and a
                // failure is stored on the capture.
                if (status != 0) { OperationPacket.End(packet); try { ImportNative(zdo, nonce); } catch (Exception exception) { capture.Failure = exception.Message; } return; }
                int revision = packet.ReadInt(), width = packet.ReadInt(), height = packet.ReadInt(); byte[] compressed = OperationPacket.Bytes(packet, MaximumCapturePacket); OperationPacket.End(packet);
                // If ownership or the owner revision changed since the snapshot was taken, the
                // snapshot may be stale, so replicated data is imported instead.
                if (zdo.GetOwner() != sender || zdo.OwnerRevision != revision) { try { ImportNative(zdo, nonce); } catch (Exception exception) { capture.Failure = exception.Message; } return; }
                byte[] items;
                using (var input = new MemoryStream(compressed, false)) using (var decompressor = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress)) using (var output = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    // Decompresses in 4096-byte chunks and throws as soon as the output would pass
                    // MaximumSnapshot.
                    for (int read; (read = decompressor.Read(buffer, 0, buffer.Length)) != 0;)
                        if (output.Length + read > MaximumSnapshot) throw new InvalidDataException("Captured chest snapshot exceeds supported capacity");
                        else output.Write(buffer, 0, read);
                    items = output.ToArray();
                }
                // Exceptions here are only reported and leave the capture pending, so
                // FinishCaptures imports the chest from replicated data later.
                Import(zdo, width, height, items, nonce);
            }
            catch (Exception exception) { MutationGate.Report("chest enrollment response used replicated fallback: " + exception.Message); }
        }
    }
}
