/*
 * Tests the operation network's handshake and request handling on a hosted world using a fake
 * connected peer, 424242. Deliver feeds routed calls in as if that peer or another session had
 * sent them, and Sent reads what the server queued for a target from the outbox. The tests cover
 * Hello and Ready build matching on server and client, the per-sender request window, retry of
 * deferred requests, which sender may deliver a Result, and the checks and queue caps of Send.
 * Every message starts with protocol version 2 followed by the world UID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;

namespace RunicAutomation.Tests;

/// <summary>
/// The operation network on a hosted world, with a fake remote session whose routed calls are
/// delivered as if it had sent them; what the server sends it waits in the outbox.
/// </summary>
public sealed class NetworkTests : IDisposable
{
    /// <summary>
    /// The peer's session id, added to ZNet's peer list by the constructor.
    /// </summary>
    private const long Peer = 424242;
    private const string Hello = "RunicOperations_Hello_v2", Ready = "RunicOperations_Ready_v2",
        Request = "RunicOperations_Request_v2", Result = "RunicOperations_Result_v2";
    /// <summary>
    /// The field initializer runs before the constructor body, so ZNet.instance exists when the
    /// constructor adds the peer.
    /// </summary>
    private readonly TestWorld world = new();

    public NetworkTests() => ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = Peer });

    public void Dispose() => world.Dispose();

    private static string Uid => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the fields into one package in order by their runtime type: int, bool, string or byte
    /// array. Other types are not written.
    /// </summary>
    private static void Deliver(long sender, string method, params object[] fields)
    {
        var package = new ZPackage();
        foreach (object field in fields)
        {
            switch (field)
            {
                case int i: package.Write(i); break;
                case bool b: package.Write(b); break;
                case string s: package.Write(s); break;
                case byte[] bytes: package.Write(bytes); break;
            }
        }
        ZRoutedRpc.instance.Deliver(sender, method, package);
    }

    /// <summary>
    /// A request holds the version, the world, a fresh GUID id, the kind and an empty payload.
    /// </summary>
    private static void DeliverRequest(string kind = "h9.kind") =>
        Deliver(Peer, Request, 2, Uid, Guid.NewGuid().ToString("N"), kind, Array.Empty<byte>());

    /// <summary>
    /// Collects the package of each outbox message sent to one target with one method name.
    /// </summary>
    private static List<ZPackage> Sent(string method, long target = Peer) =>
        ZRoutedRpc.instance.Outbox.Where(m => m.Target == target && m.Method == method).Select(m => m.Package).ToList();

    /// <summary>
    /// Log lines written after a count taken earlier, so older output is ignored.
    /// </summary>
    private static List<string> LinesAfter(int count) => Debug.Lines.Skip(count).ToList();

    /// <summary>A Hello of another build; the server's Ready reply names its own build.</summary>
    private static string ServerBuild()
    {
        Deliver(Peer, Hello, 2, Uid, "another-build");
        ZPackage ready = Sent(Ready).Last();
        // Ready holds the version, the world, a bool for build match and the server's own build,
        // read in that order.
        Assert.Equal(2, ready.ReadInt());
        Assert.Equal(Uid, ready.ReadString());
        Assert.False(ready.ReadBool());
        return ready.ReadString();
    }

    [Fact]
    public void HelloWithTheSameBuildMakesAPeerCompatibleAndAnotherBuildStaysNative()
    {
        // The peer has not yet said Hello with a matching build, so its request gets no Result.
        DeliverRequest();
        Assert.Empty(Sent(Result));
        int lines = Debug.Lines.Count;
        string build = ServerBuild();
        Assert.Contains(LinesAfter(lines), l => l.Contains("Runic peer uses native inventory handling"));
        Assert.False(InventoryOperationNetwork.Compatible(Peer));
        DeliverRequest();
        Assert.Empty(Sent(Result));
        // Repeating the Hello with the server's own build makes the peer compatible.
        Deliver(Peer, Hello, 2, Uid, build);
        ZPackage ready = Sent(Ready).Last();
        Assert.Equal(2, ready.ReadInt());
        Assert.Equal(Uid, ready.ReadString());
        Assert.True(ready.ReadBool());
        Assert.True(InventoryOperationNetwork.Compatible(Peer));
        DeliverRequest();
        // After compatibility, one delivered request yields exactly one Result.
        Assert.Single(Sent(Result));
        // A session that is not connected gets no answer; a later mismatch withdraws compatibility.
        Deliver(777, Hello, 2, Uid, build);
        Assert.Empty(Sent(Ready, 777));
        // A Hello naming another world makes the peer incompatible again.
        Deliver(Peer, Hello, 2, "another-world", build);
        Assert.False(InventoryOperationNetwork.Compatible(Peer));
    }

    [Fact]
    public void ClientStaysNativeUntilTheServerConfirmsItsBuild()
    {
        string build = ServerBuild();
        // From here the world acts as a client, and the fake peer stands in for the server.
        ZNet.instance.m_isServer = false;
        ZNet.instance.GetPeers()[0].m_server = true;
        int lines = Debug.Lines.Count;
        // The same server build is told of once.
        Deliver(Peer, Ready, 2, Uid, false, "server-build");
        Deliver(Peer, Ready, 2, Uid, false, "server-build");
        Assert.False(InventoryOperationNetwork.Ready);
        Assert.Single(LinesAfter(lines), l => l.Contains("Runic uses native inventory handling for this server"));
        // Until confirmed, the client says Hello every two seconds; a reply from another session is not the server's.
        ZRoutedRpc.instance.Outbox.Clear();
        // Over 3 s the unconfirmed client sends two Hellos.
        TestWorld.Run(3f);
        Assert.Equal(2, Sent(Hello).Count);
        // Session 777 is not the server peer, so its confirming Ready is ignored.
        Deliver(777, Ready, 2, Uid, true, build);
        Assert.False(InventoryOperationNetwork.Ready);
        Deliver(Peer, Ready, 2, Uid, true, build);
        Assert.True(InventoryOperationNetwork.Ready);
        // Restores the server flag changed above.
        ZNet.instance.m_isServer = true;
    }

    [Fact]
    public void ThirtyThirdRequestWithinOneSecondFromASenderIsDropped()
    {
        // A Hello carrying the server's own build makes the peer compatible, so its requests are
        // answered.
        Deliver(Peer, Hello, 2, Uid, ServerBuild());
        for (int i = 0; i < 33; i++) DeliverRequest();
        // Of 33 requests delivered at once, 32 are answered.
        Assert.Equal(32, Sent(Result).Count);
        // Queries have their own window.
        DeliverRequest("storage.query.v2");
        Assert.Equal(33, Sent(Result).Count);
        TestWorld.Run(1.1f);
        DeliverRequest();
        // After 1.1 s the window has passed, and the next request is answered.
        Assert.Equal(34, Sent(Result).Count);
    }

    [Fact]
    public void BusyKeepsARequestPendingAndItIsSentAgainAfterItsRetryTime()
    {
        int attempts = 0;
        bool defer = true;
        // The authorizer throws OperationDeferredException while defer is set. The planner returns
        // no changes and response {7}.
        SharedOperationHost.Register("h9.deferred", (actor, payload) =>
            {
                attempts++;
                if (defer) throw new OperationDeferredException("not-yet");
                return null;
            },
            (actor, payload, read) => Tuple.Create(Array.Empty<Tuple<string, byte[], byte[]>>(), new byte[] { 7 }));
        var results = new List<int>();
        Assert.True(InventoryOperationNetwork.Send(Uid, Guid.NewGuid().ToString("N"), "h9.deferred", new byte[] { 1 }, (status, _, __) => results.Add(status)));
        TestWorld.Run(1f);
        Assert.Empty(results);
        // A busy foreground mutation is sent again after 0.25 s rather than its usual 2 s.
        Assert.InRange(attempts, 3, 5);
        defer = false;
        // Once authorization passes, the request commits and its callback runs once.
        TestWorld.Run(0.5f);
        Assert.Equal(new[] { (int)OperationStatus.Committed }, results);
    }

    [Fact]
    public void ResultIsTakenOnlyFromTheServerAndOnlyOnce()
    {
        string id = Guid.NewGuid().ToString("N");
        var results = new List<int>();
        Assert.True(InventoryOperationNetwork.Send(Uid, id, "h9.kind", new byte[] { 1 }, (status, _, __) => results.Add(status)));
        // This Result comes from the peer rather than the server session, so it is ignored.
        Deliver(Peer, Result, 2, Uid, id, (int)OperationStatus.Denied, "forged", Array.Empty<byte>());
        Assert.Empty(results);
        long server = ZDOMan.GetSessionID();
        Deliver(server, Result, 2, Uid, id, (int)OperationStatus.Committed, "", Array.Empty<byte>());
        // A second Result for an id that is already answered does not reach the callback.
        Deliver(server, Result, 2, Uid, id, (int)OperationStatus.Denied, "", Array.Empty<byte>());
        Assert.Equal(new[] { (int)OperationStatus.Committed }, results);
    }

    [Fact]
    public void SendRefusesBadRequestsAndKeepsItsQueueCaps()
    {
        // Wraps InventoryOperationNetwork.Send with a fresh GUID id and a one-byte payload by
        // default.
        bool Send(string kind, string id = null, byte[] payload = null, Action<int, string, byte[]> done = null) =>
            InventoryOperationNetwork.Send(Uid, id ?? Guid.NewGuid().ToString("N"), kind, payload ?? new byte[] { 1 }, done);
        Assert.False(Send("h9.kind", id: "not-a-guid"));
        Assert.False(Send(new string('k', 129)));
        // A 129-character kind and a 65537-byte payload are each refused, as is an id that is not
        // a GUID.
        Assert.False(Send("h9.kind", payload: new byte[65537]));
        // The same id with the same content takes the new callback; with other content it is refused.
        string id = Guid.NewGuid().ToString("N");
        var calls = new List<string>();
        Assert.True(Send("h9.kind", id, done: (_, __, ___) => calls.Add("first")));
        Assert.True(Send("h9.kind", id, done: (_, __, ___) => calls.Add("second")));
        Assert.False(Send("h9.kind", id, new byte[] { 2 }));
        Deliver(ZDOMan.GetSessionID(), Result, 2, Uid, id, (int)OperationStatus.Committed, "", Array.Empty<byte>());
        // The Result reaches only the callback given by the second, identical Send.
        Assert.Equal(new[] { "second" }, calls);
        // Four chest queries, two viewers; twelve mutations may be background, sixteen in all.
        string[] queries = Enumerable.Range(0, 4).Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        // The fifth concurrent query is refused, and cancelling one of the four frees a slot.
        Assert.All(queries, q => Assert.True(Send("storage.query.v2", q)));
        Assert.False(Send("storage.query.v2"));
        Assert.True(InventoryOperationNetwork.CancelQuery(queries[0]));
        Assert.True(Send("storage.query.v2"));
        Assert.True(Send("storage.viewer.v2") && Send("storage.viewer.v2"));
        Assert.False(Send("storage.viewer.v2"));
        string mutation = Guid.NewGuid().ToString("N");
        Assert.True(Send("h9.kind", mutation));
        // After one h9.kind send and eleven production.clock sends, another clock send is refused.
        // Four more h9.kind sends are then accepted and the next is refused.
        for (int i = 0; i < 11; i++) Assert.True(Send("production.clock.v2"));
        Assert.False(Send("production.clock.v2"));
        for (int i = 0; i < 4; i++) Assert.True(Send("h9.kind"));
        Assert.False(Send("h9.kind"));
        // CancelQuery returns false for the id of a mutation.
        Assert.False(InventoryOperationNetwork.CancelQuery(mutation));
    }
}
