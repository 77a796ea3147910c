/*
 * Carries inventory operation requests from clients to the server over the game's routed RPCs,
 * behind a handshake that decides whether they may be sent at all. The static members forward
 * every call through a delegate table that SharedState keeps under one key, so all callers reach
 * the same Network object. Tick runs each frame and does four things: it registers the four RPC
 * handlers when the RPC instance changes, runs SharedOperationHost on the server, and on a client
 * sends hellos until the server's ready reply matches. Once ready, it resends pending requests by
 * priority until a final result arrives. On the server, each request is rate-limited per sender,
 * tied to a character and handed to SharedOperationHost, whose answer returns through Reply and
 * Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RunicAutomation.Operations;

internal static class InventoryOperationNetwork
{
    /// <summary>
    /// Both sides must register these exact names; Tick registers all four together.
    /// </summary>
    private const string HelloRpc = "RunicOperations_Hello_v2";
    private const string ReadyRpc = "RunicOperations_Ready_v2";
    private const string RequestRpc = "RunicOperations_Request_v2";
    private const string ResultRpc = "RunicOperations_Result_v2";
    /// <summary>
    /// The two read-only kinds have their own caps in Send and their own rate window in Request.
    /// </summary>
    private const string QueryKind = "storage.query.v2";
    private const string ViewerKind = "storage.viewer.v2";
    /// <summary>
    /// Each entry is fetched by key and cast to its exact delegate type, so a key or signature that
    /// does not match throws at the call site.
    /// </summary>
    private static Dictionary<string, Delegate> Routes =>
        SharedState.Get("operations.network.v2", () => new Network().Routes());

    /// <summary>
    /// Stores the module under its name with this assembly's module version id as 32 hex digits;
    /// these pairs feed BuildStamp, so different builds fail the handshake.
    /// </summary>
    internal static void RegisterModule(string module)
    {
        ((Action<string, string>)Routes["module"])(module, Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("N"));
    }

    internal static void Tick()
    {
        ((Action)Routes["tick"])();
    }

    internal static void Clear()
    {
        ((Action)Routes["clear"])();
    }

    /// <summary>
    /// True only after the server role is active or a matching ready reply arrived, and at least
    /// one module is registered.
    /// </summary>
    internal static bool Ready => ((Func<bool>)Routes["ready"])();

    internal static bool Installed => ((Func<bool>)Routes["installed"])();

    /// <summary>
    /// A caller's own session id counts as compatible, so requests the server sends to itself pass.
    /// </summary>
    internal static bool Compatible(long peer)
    {
        return ((Func<long, bool>)Routes["compatible"])(peer);
    }

    /// <summary>
    /// Only queues the request; a later Tick sends it. False means it was rejected and nothing was
    /// queued.
    /// </summary>
    internal static bool Send(string world, string id, string kind, byte[] payload, Action<int, string, byte[]> completed)
    {
        return ((Func<string, string, string, byte[], Action<int, string, byte[]>, bool>)Routes["send"])(world, id, kind, payload, completed);
    }

    /// <summary>
    /// Only read-only kinds can be cancelled; mutation ids return false and stay pending.
    /// </summary>
    internal static bool CancelQuery(string id)
    {
        return ((Func<string, bool>)Routes["cancel-query"])(id);
    }

    private static bool ReadOnlyKind(string kind) => kind is QueryKind or ViewerKind;

    private static bool BackgroundKind(string kind) =>
        kind is "production.clock.v2" or "production.recipe.v2" or "drawer.retrieve.v1" or "inventory.animal-consume.v1";

    /// <summary>
    /// Lower values are sent first: queries 0, ordinary mutations 1, background kinds 2, viewers 3.
    /// A pending viewer and a recipe request go out as recipe, then viewer.
    /// </summary>
    private static int Priority(string kind) => kind switch {
        QueryKind => 0,
        ViewerKind => 3,
        _ => BackgroundKind(kind) ? 2 : 1
    };

    /// <summary>
    /// Retry starts at zero, so the first ready Tick sends it at once; Created is used to compute
    /// the age that WarnBusy reports.
    /// </summary>
    private sealed class Pending
    {
        internal string World;
        internal string Id;
        internal string Kind;
        internal byte[] Payload;
        internal float Retry;
        internal float Created;
        internal float NextBusyWarning;
        internal Action<int, string, byte[]> Completed;
    }

    private sealed class Network
    {
        /// <summary>
        /// Module name to build id; any entry makes the network Complete.
        /// </summary>
        private readonly Dictionary<string, string> modules = [];
        /// <summary>
        /// Peers whose hello matched; filled only on the server and pruned every 10 seconds.
        /// </summary>
        private readonly HashSet<long> compatible = [];
        private readonly Dictionary<string, Pending> pending = [];
        /// <summary>
        /// Per sender: start of the current one-second window and the number of requests in it.
        /// Read-only kinds are counted separately in queryRates.
        /// </summary>
        private readonly Dictionary<long, Tuple<float, int>> rates = [];
        private readonly Dictionary<long, Tuple<float, int>> queryRates = [];
        private readonly Dictionary<long, float> actorWarnings = [];
        /// <summary>
        /// Compared by reference so handlers are registered again when a new RPC instance appears.
        /// </summary>
        private ZRoutedRpc registered;
        /// <summary>
        /// Last frame Tick ran in; it keeps Tick to one run per frame.
        /// </summary>
        private int frame = -1;
        private bool ready;
        /// <summary>
        /// Last server build stamp that was logged, so each distinct mismatch is logged once.
        /// </summary>
        private string mismatch = "";
        private float nextHello;
        private float nextCleanup;

        private bool Complete => modules.Count > 0;

        /// <summary>
        /// Formatted with the invariant culture so both sides compare the same text.
        /// </summary>
        private string World => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

        internal Dictionary<string, Delegate> Routes()
        {
            return new Dictionary<string, Delegate> {
                ["module"] = (Action<string, string>)((module, build) => modules[module] = build),
                ["tick"] = (Action)Tick,
                ["clear"] = (Action)Clear,
                ["ready"] = (Func<bool>)(() => ready && Complete),
                ["installed"] = (Func<bool>)(() => modules.Count > 0),
                ["compatible"] = (Func<long, bool>)(peer => peer == ZDOMan.GetSessionID() || compatible.Contains(peer)),
                ["send"] = (Func<string, string, string, byte[], Action<int, string, byte[]>, bool>)Send,
                ["cancel-query"] = (Func<string, bool>)CancelQuery
            };
        }

        /// <summary>
        /// Leaves modules and the registered RPC instance alone. Pending callbacks are dropped
        /// without being invoked.
        /// </summary>
        private void Clear()
        {
            ready = false;
            frame = -1;
            nextHello = nextCleanup = 0f;
            mismatch = "";
            compatible.Clear();
            rates.Clear();
            queryRates.Clear();
            actorWarnings.Clear();
            pending.Clear();
            SharedOperationHost.Stop();
        }

        /// <summary>
        /// Sorted by ordinal key, so registration order does not matter: modules b=2 and a=1 always
        /// hash "a=1;b=2".
        /// </summary>
        private string BuildStamp => OperationRequest.Hash(
            string.Join(";", modules.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + x.Value)));

        private void Tick()
        {
            if (!Complete || ZNet.instance == null || ZRoutedRpc.instance == null) {
                ready = false;
                return;
            }
            World world = ZNet.instance.GetWorld();
            if (world == null || world.m_uid == 0L) {
                ready = false;
                return;
            }
            // Further calls in the same frame return here.
            if (Time.frameCount == frame) {
                return;
            }
            frame = Time.frameCount;
            // A new RPC instance means a new session, so ready is reset and the client handshakes
            // again.
            if (!ReferenceEquals(registered, ZRoutedRpc.instance)) {
                registered = ZRoutedRpc.instance;
                ready = false;
                registered.Register<ZPackage>(HelloRpc, Hello);
                registered.Register<ZPackage>(ReadyRpc, ReadyReply);
                registered.Register<ZPackage>(RequestRpc, Request);
                registered.Register<ZPackage>(ResultRpc, Result);
            }
            // The server needs no handshake; it is ready as soon as the host runs.
            if (ZNet.instance.IsServer()) {
                if (!SharedOperationHost.Active) {
                    SharedOperationHost.Start(World, Path.Combine(global::Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "RunicOperations", World));
                }
                ready = true;
                SharedOperationHost.Tick(Time.frameCount);
                // Every 10 seconds, per-peer state is dropped for peers that are no longer
                // connected.
                if (Time.realtimeSinceStartup > nextCleanup) {
                    nextCleanup = Time.realtimeSinceStartup + 10f;
                    HashSet<long> live = new(ZNet.instance.GetPeers().Select(x => x.m_uid));
                    compatible.RemoveWhere(x => !live.Contains(x));
                    foreach (long peer in rates.Keys.Where(x => !live.Contains(x)).ToArray())
                    {
                        rates.Remove(peer);
                    }
                    foreach (long peer in queryRates.Keys.Where(x => !live.Contains(x)).ToArray())
                    {
                        queryRates.Remove(peer);
                    }
                    foreach (long peer in actorWarnings.Keys.Where(x => !live.Contains(x)).ToArray())
                    {
                        actorWarnings.Remove(peer);
                    }
                }
            } else if (!ready && Time.realtimeSinceStartup >= nextHello && ZNet.instance.GetServerPeer() != null) {
                // While not ready, a hello goes out at most every two seconds.
                nextHello = Time.realtimeSinceStartup + 2f;
                ZPackage packet = new();
                packet.Write(SharedOperationHost.Protocol);
                packet.Write(World);
                packet.Write(BuildStamp);
                registered.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, HelloRpc, packet);
            }
            if (!ready) {
                return;
            }
            // Iterates a copy in priority order and skips entries that are no longer the same
            // object in pending, so removals or replacements during the loop are safe.
            foreach (Pending request in pending.Values.OrderBy(x => Priority(x.Kind)).ToArray()) {
                if (!pending.TryGetValue(request.Id, out Pending current) || !ReferenceEquals(current, request) ||
                    request.World != World || Time.realtimeSinceStartup < request.Retry) {
                    continue;
                }
                // Retry is set before sending, so queries are resent every 0.25 s and all other
                // kinds every 2 s until Result removes them.
                request.Retry = Time.realtimeSinceStartup + (request.Kind == QueryKind ? .25f : 2f);
                ZPackage packet = new();
                packet.Write(SharedOperationHost.Protocol);
                packet.Write(request.World);
                packet.Write(request.Id);
                packet.Write(request.Kind);
                packet.Write(request.Payload);
                // The server targets itself. A client with no server peer gets 0, skips the send
                // and tries again at the next Retry.
                long target = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
                if (target != 0L) {
                    registered.InvokeRoutedRPC(target, RequestRpc, packet);
                }
            }
        }

        private bool Send(string world, string id, string kind, byte[] payload, Action<int, string, byte[]> completed)
        {
            // The id must be a 32-digit hex Guid, the kind at most 128 characters and the payload
            // at most 65536 bytes; Request checks the same limits.
            if (!Guid.TryParseExact(id, "N", out _) || kind == null || kind.Length > 128 || payload == null || payload.Length > 65536) {
                return false;
            }
            // Resubmitting an id with the same world, kind and payload only replaces the callback;
            // any difference is refused.
            if (pending.TryGetValue(id, out Pending existing)) {
                if (existing.World != world || existing.Kind != kind || !OwnerOperationQueue.Same(existing.Payload, payload)) {
                    return false;
                }
                existing.Completed = completed;
                return true;
            }
            if (kind is QueryKind or ViewerKind) {
                // Allows at most 4 queries and 2 viewers pending.
                if (pending.Values.Count(x => x.Kind == kind) >= (kind == QueryKind ? 4 : 2)) {
                    return false;
                }
            } else {
                int mutations = pending.Values.Count(x => !ReadOnlyKind(x.Kind));
                // Background kinds are refused once 12 mutations are pending, which keeps 4 of the
                // 16 slots for ordinary mutations.
                if (mutations >= 16 || (BackgroundKind(kind) && mutations >= 12)) {
                    return false;
                }
            }
            pending.Add(id, new Pending {
                World = world,
                Id = id,
                Kind = kind,
                Payload = (byte[])payload.Clone(),
                Completed = completed,
                Created = Time.realtimeSinceStartup
            });
            return true;
        }

        /// <summary>
        /// Remove is reached only when the id exists and its kind is read-only.
        /// </summary>
        private bool CancelQuery(string id) =>
            id != null &&
            pending.TryGetValue(id, out Pending request) &&
            ReadOnlyKind(request.Kind) &&
            pending.Remove(id);

        /// <summary>
        /// Runs on the server. Packets over 256 bytes are ignored, as are senders that are not
        /// connected peers.
        /// </summary>
        private void Hello(long sender, ZPackage packet)
        {
            try {
                if (!Complete || ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) == null || packet.Size() > 256) {
                    return;
                }
                int version = packet.ReadInt();
                string world = packet.ReadString();
                string build = packet.ReadString();
                OperationPacket.End(packet);
                // A peer matches only if protocol, world and build stamp all agree. A reply is
                // sent either way so the client learns the outcome.
                bool match = version == SharedOperationHost.Protocol && world == World && build == BuildStamp;
                if (match) {
                    compatible.Add(sender);
                } else {
                    compatible.Remove(sender);
                }
                ZPackage reply = new();
                reply.Write(SharedOperationHost.Protocol);
                reply.Write(World);
                reply.Write(match);
                reply.Write(BuildStamp);
                registered.InvokeRoutedRPC(sender, ReadyRpc, reply);
                if (!match) {
                    Debug.Log("Runic peer uses native inventory handling; optional Runic server transactions were not negotiated.");
                }
            } catch (Exception ex) {
                MutationGate.Report("operation hello rejected: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Accepted only from the current server peer. Any read failure leaves the client not
        /// ready, so hellos continue.
        /// </summary>
        private void ReadyReply(long sender, ZPackage packet)
        {
            try {
                if (ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_uid != sender || packet.Size() > 256) {
                    return;
                }
                int version = packet.ReadInt();
                string world = packet.ReadString();
                bool match = packet.ReadBool();
                string build = packet.ReadString();
                OperationPacket.End(packet);
                // Ready needs both the server's match flag and this side's own comparison of the
                // server's values.
                ready = version == SharedOperationHost.Protocol && world == World && match && build == BuildStamp;
                // Logs once per distinct server stamp; Clear resets it.
                if (!ready && mismatch != build) {
                    mismatch = build;
                    Debug.Log("Runic uses native inventory handling for this server; optional Runic server transactions were not negotiated.");
                }
            } catch {
                ready = false;
            }
        }

        /// <summary>
        /// Runs on the server and accepts only its own requests or those from compatible peers. The
        /// 66048-byte cap leaves 512 bytes above the payload limit for the other fields.
        /// </summary>
        private void Request(long sender, ZPackage packet)
        {
            try {
                if (!ready || ZNet.instance == null || !ZNet.instance.IsServer() ||
                    (sender != ZDOMan.GetSessionID() && !compatible.Contains(sender)) || packet == null ||
                    packet.Size() > 66048 || packet.ReadInt() != SharedOperationHost.Protocol) {
                    return;
                }
                string world = packet.ReadString();
                string id = packet.ReadString();
                string kind = packet.ReadString();
                byte[] payload = OperationPacket.Bytes(packet, 65536);
                OperationPacket.End(packet);
                if (world != World || !Guid.TryParseExact(id, "N", out _) || kind.Length > 128 || payload.Length > 65536) {
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // Each sender may make 32 requests per one-second window in each class; a new
                // window starts with the first request after the old one ends. A 33rd query within
                // the window is dropped with no reply, and the client resends it later.
                Dictionary<long, Tuple<float, int>> window = ReadOnlyKind(kind) ? queryRates : rates;
                if (!window.TryGetValue(sender, out Tuple<float, int> current) || now - current.Item1 >= 1f) {
                    current = Tuple.Create(now, 0);
                }
                if (current.Item2 >= 32) {
                    return;
                }
                // Tuples are immutable, so the count is stored as a new tuple.
                window[sender] = Tuple.Create(current.Item1, current.Item2 + 1);
                if (!NetworkInventoryAccess.TryActor(sender, out string actor)) {
                    // Busy keeps the request pending on the client; the warning is logged at most
                    // every 30 s per peer.
                    Reply(sender, World, id, (int)OperationStatus.Busy, "actor-unavailable", []);
                    if (!actorWarnings.TryGetValue(sender, out float nextWarning) || now >= nextWarning) {
                        actorWarnings[sender] = now + 30f;
                        Debug.LogWarning($"Runic inventory request deferred: character identity unavailable for peer {sender}; request={id}. The request will retry.");
                    }
                    return;
                }
                // Accepted means the final status arrives later through this callback; any other
                // immediate status is sent back at once.
                Tuple<int, string, byte[]> immediate = SharedOperationHost.Submit(world, actor, id, kind, payload, (status, reason, response) =>
                    Reply(sender, world, id, status, reason, response));
                if (immediate.Item1 != (int)OperationStatus.Accepted) {
                    Reply(sender, world, id, immediate.Item1, immediate.Item2, immediate.Item3);
                }
            } catch (Exception ex) {
                MutationGate.Report("operation request rejected: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void Reply(long receiver, string world, string id, int status, string reason, byte[] payload)
        {
            // Only the server replies.
            if (registered == null || ZNet.instance == null || !ZNet.instance.IsServer()) {
                return;
            }
            ZPackage packet = new();
            packet.Write(SharedOperationHost.Protocol);
            packet.Write(world);
            packet.Write(id);
            packet.Write(status);
            packet.Write(reason);
            packet.Write(payload);
            registered.InvokeRoutedRPC(receiver, ResultRpc, packet);
        }

        /// <summary>
        /// Runs wherever requests were sent, including the server for its own requests, and accepts
        /// only packets from the server's session id.
        /// </summary>
        private void Result(long sender, ZPackage packet)
        {
            try {
                if (ZNet.instance == null || packet == null || packet.Size() > 70500) {
                    return;
                }
                long server = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
                if (server == 0L || sender != server || packet.ReadInt() != SharedOperationHost.Protocol) {
                    return;
                }
                string world = packet.ReadString();
                string id = packet.ReadString();
                int status = packet.ReadInt();
                string reason = packet.ReadString();
                byte[] payload = OperationPacket.Bytes(packet, 65536);
                OperationPacket.End(packet);
                // Results for unknown ids, such as cancelled queries, or for other worlds are
                // ignored.
                if (world != World || !pending.TryGetValue(id, out Pending request) || request.World != world ||
                    payload.Length > 65536 || reason.Length > 4096 || !Enum.IsDefined(typeof(OperationStatus), status)) {
                    return;
                }
                // Accepted does not finish the request; it stays pending and keeps resending at
                // its interval.
                if (status == (int)OperationStatus.Accepted) {
                    return;
                }
                // Busy and UnknownResult keep the request. Math.Min only moves Retry earlier: sent
                // at t=8 with Retry 10, an ordinary busy reply at t=9 gives 9.25.
                if (status is (int)OperationStatus.Busy or (int)OperationStatus.UnknownResult) {
                    if (status == (int)OperationStatus.Busy && reason == "container-live-state-requested") {
                        request.Retry = Math.Min(request.Retry, Time.realtimeSinceStartup + .05f);
                    } else if (status == (int)OperationStatus.Busy && !ReadOnlyKind(request.Kind) && !BackgroundKind(request.Kind)) {
                        request.Retry = Math.Min(request.Retry, Time.realtimeSinceStartup + .25f);
                    }
                    WarnBusy(request, reason);
                    return;
                }
                // Removed before the callback, so a callback that calls Send with the same id
                // queues a new request.
                pending.Remove(id);
                request.Completed?.Invoke(status, reason, payload);
            } catch (Exception ex) {
                MutationGate.Report("operation reply deferred: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Warns only for requests at least 3 s old, and at most every 30 s per request.
        /// </summary>
        private void WarnBusy(Pending request, string reason)
        {
            float now = Time.realtimeSinceStartup;
            float age = now - request.Created;
            if (age < 3f || now < request.NextBusyWarning) {
                return;
            }
            request.NextBusyWarning = now + 30f;
            int queries = pending.Values.Count(x => x.Kind == QueryKind);
            int viewers = pending.Values.Count(x => x.Kind == ViewerKind);
            // The mutation count is the total minus queries and viewers, matching the caps in
            // Send.
            Debug.LogWarning("Runic inventory request is still waiting: kind=" + request.Kind +
                "; request=" + request.Id + "; age=" + age.ToString("F1", CultureInfo.InvariantCulture) +
                "s; reason=" + reason + "; " +
                $"pending mutations={pending.Count - queries - viewers}/16, chest queries={queries}/4, viewers={viewers}/2. The same request will retry.");
        }
    }
}
