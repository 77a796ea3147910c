/*
 * Plans server-side withdrawals of crafting, building, cooking and refuelling materials from
 * nearby containers, and keeps clients in step with the server's search limits. A client-side
 * request is packed as an AuthorityMaterialRequest. The shared host receives Authorize and Plan
 * under Kind. Plan decodes the request, runs Scope for access and range, loads nearby container
 * images, moves items into an escrow inventory, and returns the changed container images with the
 * escrow bytes. AuthorityMaterialSettings is driven by ZNet Update and OnDestroy patches: it polls
 * the server for its limits and caches them per world and server peer. AuthorityStationRange
 * computes a crafting station's range from nearby extensions, using a prefab catalog it caches per
 * scene.
 */
using Runic.Compatibility;
using RunicAutomation.Operations;
using RunicCrafting.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RunicCrafting.Integration
{
    /// <summary>
    /// Wire form of one request: version 1, mode, station id, item count, item/quantity pairs
    /// sorted by name, then the escrow inventory bytes.
    /// </summary>
    internal sealed class AuthorityMaterialRequest
    {
        /// <summary>
        /// 0 is crafting, 1 is building and 2 is cooking or refuelling, as Scope's setting checks
        /// show; Decode rejects any other value.
        /// </summary>
        internal int Mode;
        internal ZDOID Station;
        internal readonly Dictionary<string, int> Needed = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Serialized inventory that receives the withdrawn items; Plan loads it as 32 by 32 and
        /// requires it to be empty.
        /// </summary>
        internal byte[] Escrow;

        internal byte[] Encode()
        {
            var packet = new ZPackage(); packet.Write(1); packet.Write(Mode); packet.Write(Station); packet.Write(Needed.Count);
            // Ordinal sorting makes two requests with the same contents encode to identical bytes,
            // whatever order the items were added in.
            foreach (var entry in Needed.OrderBy(x => x.Key, StringComparer.Ordinal)) { packet.Write(entry.Key); packet.Write(entry.Value); }
            packet.Write(Escrow); return packet.GetArray();
        }
        internal static AuthorityMaterialRequest Decode(byte[] bytes)
        {
            var packet = new ZPackage(bytes);
            if (packet.ReadInt() != 1) throw new System.IO.InvalidDataException("Unsupported material request");
            var request = new AuthorityMaterialRequest { Mode = packet.ReadInt(), Station = packet.ReadZDOID() };
            // An empty request is rejected, as is one with more than 128 items, before any item is
            // read.
            int count = packet.ReadInt(); if (request.Mode < 0 || request.Mode > 2 || count < 1 || count > 128) throw new System.IO.InvalidDataException("Invalid material request");
            for (int i = 0; i < count; i++)
            {
                string item = packet.ReadString(); int quantity = packet.ReadInt();
                // Names must be 1 to 128 characters and quantities 1 to 65535; for example, a
                // quantity of 70000 is rejected. Rejecting duplicates here keeps the Add below
                // from throwing.
                if (item.Length < 1 || item.Length > 128 || quantity < 1 || quantity > ushort.MaxValue || request.Needed.ContainsKey(item)) throw new System.IO.InvalidDataException("Invalid material quantity");
                request.Needed.Add(item, quantity);
            }
            // Escrow is read last, capped at 65536 bytes, which matches the cap Plan puts on the
            // carried output.
            request.Escrow = OperationPacket.Bytes(packet, 65536); OperationPacket.End(packet); return request;
        }
    }

    internal static class AuthorityMaterials
    {
        internal const string Kind = "crafting.materials.v2";
        internal static void Register()
        {
            // Interaction planning is offered only while the mod is enabled and the setting chosen
            // by the fuel flag (refuel or cook) is on.
            SharedOperationHost.Register(Kind, Authorize, Plan);
            NearbyInteractionMaterials.Register(fuel => Configuration.Enabled.Value && (fuel ? Configuration.RefuelFromContainers.Value : Configuration.CookFromContainers.Value), PlanInteraction);
        }

        /// <summary>
        /// Tries each distinct item in the order given, asking Plan for a single unit with a fresh
        /// empty escrow, and returns the first plan that succeeds. For items Wood, Wood, Resin:
        /// Wood is tried once, then Resin if no wood was found. Only insufficient-materials
        /// rejections move on; any other rejection or deferral escapes at once.
        /// </summary>
        private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> PlanInteraction(string actor, ZDOID station, bool fuel, string[] items, Func<string, byte[]> read)
        {
            // The same setting is checked again here, at planning time.
            if (!Configuration.Enabled.Value || !(fuel ? Configuration.RefuelFromContainers.Value : Configuration.CookFromContainers.Value)) throw new OperationRejectedException("nearby-interaction-disabled");
            foreach (var item in items.Distinct(StringComparer.Ordinal))
            {
                // An empty 32 by 32 escrow matches the size Plan loads and passes its empty check.
                var request = new AuthorityMaterialRequest { Mode = 2, Station = station, Escrow = NativeInventoryCodec.Save(new Inventory("Nearby input", null, 32, 32)) };
                request.Needed[item] = 1;
                try { return Plan(actor, request.Encode(), read); } catch (OperationRejectedException ex) when (ex.Message.StartsWith("insufficient-materials:", StringComparison.Ordinal)) { }
            }
            throw new OperationRejectedException("no-suitable-nearby-item");
        }

        /// <summary>
        /// Returns null when the request may proceed, otherwise a reason code. On success, origin
        /// and range describe the sphere to search for containers.
        /// </summary>
        private static string Scope(string actor, AuthorityMaterialRequest request, out Vector3 origin, out float range)
        {
            // Outputs are zeroed first, so every early return still leaves them defined.
            origin = Vector3.zero; range = 0;
            if (!Configuration.Enabled.Value || !NetworkInventoryAccess.TryPosition(actor, out var actorId, out var actorPosition)) return "actor-unavailable";
            // Mode 2 passes when either cooking or refuelling is enabled, because the request does
            // not say which one it is.
            if ((request.Mode == 0 && !Configuration.CraftFromContainers.Value) || (request.Mode == 1 && !Configuration.BuildFromContainers.Value) || (request.Mode == 2 && !Configuration.CookFromContainers.Value && !Configuration.RefuelFromContainers.Value)) return "nearby-materials-disabled";
            origin = actorPosition; range = Configuration.SafeRangeCap;
            var stationZdo = request.Station.IsNone() ? null : ZDOMan.instance.GetZDO(request.Station);
            if (request.Mode == 0 && stationZdo == null) return "crafting-station-unavailable";
            // Crafting always needs a station. Any other mode that names a station is refused when
            // that station cannot be found.
            if (!request.Station.IsNone() && stationZdo == null) return "station-unavailable";
            if (stationZdo != null)
            {
                var prefab = ZNetScene.instance.GetPrefab(stationZdo.GetPrefab()); var station = prefab == null ? null : prefab.GetComponent<CraftingStation>();
                // Except when building, the station must be within 10 m: the squared distance is
                // compared with 100. A station 12 m away gives 144 and is refused.
                if (request.Mode != 1 && (stationZdo.GetPosition() - actorPosition).sqrMagnitude > 100f) return "station-out-of-range";
                // Only mode 2 accepts a station prefab without a CraftingStation; such a station
                // is checked against wards below instead.
                if (request.Mode != 2 && station == null) return "invalid-crafting-station";
                if (station != null)
                {
                    // Both actions must be allowed, and the first denial's reason code is
                    // returned.
                    foreach (var action in new[] { WorkshopAction.StationUse, WorkshopAction.LocalMaterialUse })
                    {
                        var stationDecision = WorkshopAccessRuntime.EvaluateAuthority(stationZdo, actor, action);
                        if (!stationDecision.Allowed) return stationDecision.ReasonCode;
                    }
                }
                else if (!NetworkInventoryAccess.WardAllows(stationZdo.GetPosition(), actorId)) return "station-ward-denied";
                // Crafting and interaction search around the station; building keeps the actor's
                // position.
                if (request.Mode != 1) origin = stationZdo.GetPosition();
                // Crafting range is the station's resolved range, limited by the cap and never
                // below 1. With a cap of 20, a resolved 30 gives 20 and a resolved 0.5 gives 1.
                if (request.Mode == 0) range = Math.Max(1, Math.Min(range, AuthorityStationRange.Resolve(stationZdo, station)));
            }
            else if (request.Mode == 1) { if (!Configuration.StationlessBuildFromContainers.Value) return "stationless-building-disabled"; range = Configuration.SafeStationlessBuildRange; }
            // Mode 2 always ends with the interaction range, replacing any earlier value.
            if (request.Mode == 2) range = Configuration.SafeInteractionRange;
            return null;
        }

        /// <summary>
        /// Any decode or scope exception becomes "invalid-material-request", so the host only ever
        /// sees null or a reason code.
        /// </summary>
        private static string Authorize(string actor, byte[] payload) { try { return Scope(actor, AuthorityMaterialRequest.Decode(payload), out _, out _); } catch (Exception) { return "invalid-material-request"; } }

        /// <summary>
        /// Candidate order is nearest first, with ties broken by uid text and capped at the
        /// candidate limit, so the same world state always yields the same plan. Drawers take part
        /// only when their prefab is on the configured pull list. The client's nearby query
        /// (ContainerQueryRuntime) walks the same list.
        /// </summary>
        internal static IEnumerable<ZDO> Candidates(Vector3 origin, float range)
        {
            string pull = ModdedContainerCompatibility.PullIds(Configuration.PullPrefabIds.Value);
            return NetworkInventoryAccess.Nearby(origin, range).Where(z => NetworkInventoryAccess.Descriptor(z) != null).OrderBy(z => (z.GetPosition() - origin).sqrMagnitude).ThenBy(z => z.m_uid.ToString(), StringComparer.Ordinal).Take(Configuration.SafeMaximumCandidates)
                .Where(z => !ManagedDrawerInventory.IsDrawer(NetworkInventoryAccess.Descriptor(z)) || ManagedDrawerInventory.Listed(z, pull));
        }

        /// <summary>
        /// Returns one entry per changed container (endpoint, ledger id, next ledger image), plus
        /// the serialized escrow that now holds the withdrawn items. Nothing is written here; the
        /// caller receives the planned images.
        /// </summary>
        private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(string actor, byte[] payload, Func<string, byte[]> read)
        {
            // Scope runs again at planning time rather than relying on an earlier Authorize
            // result.
            var request = AuthorityMaterialRequest.Decode(payload); string decision = Scope(actor, request, out var origin, out float range);
            if (decision != null) throw new OperationRejectedException(decision);
            var escrow = NativeInventoryCodec.Load(request.Escrow, 32, 32, "Runic operation");
            // The escrow must start empty, so the carried bytes hold only what this plan withdrew.
            if (escrow.NrOfItems() != 0) throw new OperationRejectedException("unexpected-carried-items");
            NetworkInventoryAccess.TryPosition(actor, out _, out var actorPosition);
            var candidates = Candidates(origin, range).ToArray();
            var accessible = new List<Tuple<ZDO, byte[], Inventory>>(); bool deferred = false, liveDeferred = false;
            foreach (var zdo in candidates)
            {
                // The access distance is the search range plus the distance from the origin to the
                // actor, capped at 100. For example, range 20 with the station 6 m away allows 26.
                if (!NetworkInventoryAccess.CanAccess(actor, zdo, Math.Min(100f, range + Vector3.Distance(origin, actorPosition)), Configuration.RequireWardAccess.Value, Configuration.ExcludePersonalContainers.Value, out _)) continue;
                // Stops once the returned-container limit of readable sources is reached.
                // Exceptions not marked as deferred are not caught and abort the plan.
                try { byte[] id = ManagedChestLedger.Read(zdo); var image = ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(id)); accessible.Add(Tuple.Create(zdo, id, NativeInventoryCodec.Load(image.Items, image.Width, image.Height, "Runic operation"))); if (accessible.Count >= Configuration.SafeMaximumReturned) break; }
                catch (Exception error) when (error.Data["Runic.OperationDisposition"] as string == "deferred") { deferred = true; liveDeferred |= error.Message == "container-live-state-requested"; }
            }
            // Each need is filled greedily from sources in nearest-first order. For 10 Wood across
            // stacks of 6 and 8, it moves 6 and then 4, leaving 4 in the second stack.
            foreach (var need in request.Needed)
            {
                int remaining = need.Value;
                foreach (var source in accessible)
                {
                    // The matches are copied to an array first because Transfer changes the source
                    // inventory while the loop runs.
                    foreach (var item in source.Item3.GetAllItems().Where(x => ValheimReflection.IsUsableRequirementItem(x, need.Key)).ToArray())
                    {
                        // Zero means the need is already met. Later sources then also stop at
                        // their first item.
                        int moved = Math.Min(remaining, item.m_stack); if (moved == 0) break;
                        if (!NativeInventoryCodec.Transfer(source.Item3, escrow, item.m_gridPos, NativeInventoryCodec.ItemIdentity(item), moved)) throw new OperationRejectedException("material-delivery-too-large");
                        remaining -= moved;
                    }
                }
                // A shortfall is deferred rather than rejected when some container was deferred,
                // since its contents are not known yet; a live-state request takes precedence as
                // the reason.
                if (remaining > 0) { if (deferred) throw new OperationDeferredException(liveDeferred ? "container-live-state-requested" : "enrolling-nearby-inventory"); throw new OperationRejectedException("insufficient-materials:" + need.Key); }
            }
            var changes = new List<Tuple<string, byte[], byte[]>>();
            foreach (var source in accessible)
            {
                var image = ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(source.Item2));
                // Only containers whose saved image differs from the one read from the ledger are
                // returned, and each keeps its existing rules.
                if (!OwnerOperationQueue.Same(image.Items, NativeInventoryCodec.Save(source.Item3))) changes.Add(Tuple.Create(ManagedChestLedger.Endpoint(source.Item1.m_uid), source.Item2, ManagedChestLedger.Next(source.Item2, source.Item3, image.Rules, null)));
            }
            // This 65536-byte limit equals the escrow cap in Decode, so the carried inventory can
            // be sent back in a request.
            byte[] carried = NativeInventoryCodec.Save(escrow); if (carried.Length > 65536) throw new OperationRejectedException("material-delivery-too-large");
            return Tuple.Create(changes.ToArray(), carried);
        }
    }

    /// <summary>
    /// Clients fetch the server's material limits over routed RPC and expose them only while they
    /// still match the current world and server peer.
    /// </summary>
    internal static class AuthorityMaterialSettings
    {
        internal sealed class Limits { internal float Range, Interaction, Stationless; internal int Candidates, Returned; }
        private const string RequestRpc = "RunicCrafting_MaterialLimits_Request_v1"; private const string ReplyRpc = "RunicCrafting_MaterialLimits_Reply_v1";
        /// <summary>
        /// registered is the RPC instance that holds the handlers; remote is the cached reply;
        /// world and server bind that reply; nextRequest is a realtime timestamp for the next poll.
        /// </summary>
        private static ZRoutedRpc registered; private static Limits remote; private static string world; private static long server; private static float nextRequest;
        /// <summary>
        /// Null on the server, before the network is ready, or once the world or server peer
        /// differs from the one the reply came from.
        /// </summary>
        internal static Limits Current => remote != null && ZNet.instance != null && !ZNet.instance.IsServer() && InventoryOperationNetwork.Ready && TryWorld(out var value) && value == world && ZNet.instance.GetServerPeer()?.m_uid == server ? remote : null;
        /// <summary>
        /// A missing world, or one whose uid is 0, counts as no world. The uid is formatted with
        /// the invariant culture so both sides compare the same text.
        /// </summary>
        private static bool TryWorld(out string value) { value = null; if (ZNet.instance == null) return false; var active = ZNet.instance.GetWorld(); if (active == null || active.m_uid == 0) return false; value = active.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture); return true; }
        /// <summary>
        /// Listeners are notified only when cached limits were actually dropped.
        /// </summary>
        internal static void Clear() { bool changed = remote != null; remote = null; world = null; server = 0; nextRequest = 0; if (changed) CraftingRuntime.OnConfigurationChanged(); }

        internal static Limits Local()
        {
            // The range cap is kept within 1 to 50 m and candidates within 1 to 256. For example,
            // a 300 setting becomes 256.
            float cap = Mathf.Clamp(Configuration.RangeCapMeters.Value, 1, 50f); int candidates = Math.Max(1, Math.Min(256, Configuration.MaximumCandidateContainers.Value));
            // Interaction and stationless ranges stay between 1 and the cap, and returned
            // containers stay at or below both 128 and the candidate count. These are the same
            // bounds Decode enforces, so the server's own reply always validates.
            return new Limits { Range = cap, Interaction = Mathf.Clamp(Configuration.InteractionRangeMeters.Value, 1, cap), Stationless = Mathf.Clamp(Configuration.StationlessBuildRangeMeters.Value, 1, cap), Candidates = candidates, Returned = Math.Max(1, Math.Min(Math.Min(128, candidates), Configuration.MaximumReturnedContainers.Value)) };
        }

        internal static void Tick()
        {
            if (ZRoutedRpc.instance == null || !TryWorld(out var active)) { Clear(); return; }
            // A new RPC instance means a new session: handlers are registered on it and limits
            // from the old one are dropped.
            if (registered != ZRoutedRpc.instance)
            {
                registered = ZRoutedRpc.instance; Clear();
                registered.Register<ZPackage>(RequestRpc, Request);
                registered.Register<ZPackage>(ReplyRpc, Reply);
            }
            // The server only needs the Request handler, so it stops here after registration.
            if (ZNet.instance.IsServer()) return;
            if (!InventoryOperationNetwork.Ready) { Clear(); return; }
            long peer = ZNet.instance.GetServerPeer()?.m_uid ?? 0; if (peer == 0) { Clear(); return; }
            // A change of world or server peer drops limits received for the previous pair.
            if (world != active || server != peer) { Clear(); world = active; server = peer; }
            if (Time.realtimeSinceStartup < nextRequest) return;
            // Polls every second until a reply arrives, then refreshes every 30 seconds.
            nextRequest = Time.realtimeSinceStartup + (remote == null ? 1 : 30);
            var packet = new ZPackage(); packet.Write(active); registered.InvokeRoutedRPC(peer, RequestRpc, packet);
        }

        private static void Request(long sender, ZPackage packet)
        {
            try
            {
                // The request is ignored unless this is the server and the sender is compatible
                // and ready; packets over 64 bytes are also ignored.
                if (!TryWorld(out var active) || !ZNet.instance.IsServer() || !InventoryOperationNetwork.Compatible(sender) || ZNet.instance.GetPeer(sender)?.IsReady() != true || packet == null || packet.Size() > 64) return;
                string requested = packet.ReadString(); OperationPacket.End(packet); if (requested != active) return;
                // Field order (world, version 1, three ranges, two counts) must match the reads in
                // Decode.
                var reply = Local(); var response = new ZPackage(); response.Write(active); response.Write(1); response.Write(reply.Range); response.Write(reply.Interaction); response.Write(reply.Stationless); response.Write(reply.Candidates); response.Write(reply.Returned);
                registered.InvokeRoutedRPC(sender, ReplyRpc, response);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("Material-limit request rejected: " + ex.Message); }
        }

        internal static Limits Decode(ZPackage packet, string expectedWorld)
        {
            // A radius is valid only when it is finite and between 1 and the given cap.
            bool Radius(float value, float cap) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 1 && value <= cap;
            if (packet == null || packet.Size() > 128 || packet.ReadString() != expectedWorld || packet.ReadInt() != 1) throw new InvalidOperationException("Invalid material-limit envelope");
            var limits = new Limits { Range = packet.ReadSingle(), Interaction = packet.ReadSingle(), Stationless = packet.ReadSingle(), Candidates = packet.ReadInt(), Returned = packet.ReadInt() }; OperationPacket.End(packet);
            // Interaction and stationless ranges are checked against the received range cap, not
            // against 50 m.
            if (!Radius(limits.Range, 50f) || !Radius(limits.Interaction, limits.Range) || !Radius(limits.Stationless, limits.Range) || limits.Candidates < 1 || limits.Candidates > 256 || limits.Returned < 1 || limits.Returned > Math.Min(128, limits.Candidates)) throw new InvalidOperationException("Invalid material-limit values");
            return limits;
        }

        private static void Reply(long sender, ZPackage packet)
        {
            try
            {
                if (!TryWorld(out var active) || ZNet.instance.IsServer() || !InventoryOperationNetwork.Ready || ZNet.instance.GetServerPeer()?.m_uid != sender) return;
                // Exact field comparison means periodic refreshes with unchanged values neither
                // notify nor log.
                var incoming = Decode(packet, active); bool changed = remote == null || remote.Range != incoming.Range || remote.Interaction != incoming.Interaction || remote.Stationless != incoming.Stationless || remote.Candidates != incoming.Candidates || remote.Returned != incoming.Returned;
                remote = incoming; world = active; server = sender;
                if (changed) { CraftingRuntime.OnConfigurationChanged(); Plugin.Log?.LogInfo($"Server material limits received: range cap={incoming.Range}m; candidates={incoming.Candidates}; sources={incoming.Returned}; stationless={incoming.Stationless}m; interaction={incoming.Interaction}m."); }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("Material limits were not accepted: " + ex.Message); }
        }
    }

    /// <summary>
    /// Tick runs after every ZNet Update, and Clear runs after ZNet is destroyed.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Update")] internal static class AuthorityMaterialSettingsTick { private static void Postfix() => AuthorityMaterialSettings.Tick(); }
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "OnDestroy")] internal static class AuthorityMaterialSettingsClear { private static void Postfix() => AuthorityMaterialSettings.Clear(); }

    /// <summary>
    /// A station's range is its base build range plus one per-level bonus for each counted nearby
    /// extension.
    /// </summary>
    internal static class AuthorityStationRange
    {
        private static int catalogCount = -1; private static ZNetScene catalogScene;
        /// <summary>
        /// Keys are stable hashes of prefab names, the same values ZDO GetPrefab returns, so
        /// Resolve can match world objects to extensions.
        /// </summary>
        private static readonly Dictionary<int, StationExtension> extensions = new Dictionary<int, StationExtension>();

        internal static float Resolve(ZDO station, CraftingStation descriptor)
        {
            if (station == null || descriptor == null || ZNetScene.instance == null || !Finite(descriptor.m_rangeBuild) || !Finite(descriptor.m_extraRangePerLevel)) throw new OperationRejectedException("invalid-crafting-station-range");
            // With no per-level bonus, extensions cannot change the result, so the scan is
            // skipped.
            if (descriptor.m_extraRangePerLevel == 0) return descriptor.m_rangeBuild;
            RefreshCatalog();
            var levels = new Dictionary<int, StationExtension>();
            float maximum = 0;
            foreach (var item in extensions)
            {
                var extension = item.Value;
                // Extensions are matched to this station by its m_name.
                if (extension == null || extension.m_craftingStation == null || extension.m_craftingStation.m_name != descriptor.m_name) continue;
                float range = extension.m_maxStationDistance;
                // Extension distances above 2048 abort the resolution. Non-positive distances are
                // skipped, and the largest remaining distance becomes the search radius.
                if (!Finite(range) || range > 2048f) throw new OperationRejectedException("invalid-crafting-extension-range");
                if (range <= 0) continue;
                levels[item.Key] = extension;
                maximum = Math.Max(maximum, range);
            }
            if (levels.Count == 0) return descriptor.m_rangeBuild;

            int level = 0;
            var pieces = new HashSet<string>(StringComparer.Ordinal);
            // Scanning in uid order keeps the count deterministic. Each extension counts only
            // within its own maximum distance.
            foreach (var candidate in NetworkInventoryAccess.Nearby(station.GetPosition(), maximum).OrderBy(z => z.m_uid.ToString(), StringComparer.Ordinal))
            {
                if (!levels.TryGetValue(candidate.GetPrefab(), out var extension)) continue;
                if ((candidate.GetPosition() - station.GetPosition()).sqrMagnitude >= extension.m_maxStationDistance * extension.m_maxStationDistance) continue;
                var piece = extension.GetComponent<Piece>(); if (piece == null) continue;
                // A non-stacking extension counts once per piece name, however many copies are
                // nearby.
                if (!extension.m_stack && pieces.Contains(piece.m_name)) continue;
                level++; pieces.Add(piece.m_name);
            }
            // A base of 20 with 4 per level and 3 counted extensions resolves to 32.
            float resolved = descriptor.m_rangeBuild + level * descriptor.m_extraRangePerLevel;
            if (!Finite(resolved)) throw new OperationRejectedException("invalid-crafting-station-range");
            return resolved;
        }

        private static void RefreshCatalog()
        {
            var scene = ZNetScene.instance;
            // The catalog is rebuilt only when the scene instance or its prefab count changes.
            if (ReferenceEquals(catalogScene, scene) && catalogCount == scene.m_prefabs.Count) return;
            extensions.Clear(); catalogScene = scene; catalogCount = scene.m_prefabs.Count;
            foreach (var prefab in scene.m_prefabs)
            {
                var extension = prefab == null ? null : prefab.GetComponent<StationExtension>();
                // Only prefabs that have both a StationExtension and a Piece are kept, since
                // Resolve needs the Piece name.
                if (extension != null && prefab.GetComponent<Piece>() != null) extensions[prefab.name.GetStableHashCode()] = extension;
            }
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
