using System;
using System.Security.Cryptography;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// The server side of the chest snapshot barrier on a hosted world: a fake remote session that
/// holds a chest asks the server to confirm its copy; the server's acknowledgement waits in the outbox.
/// </summary>
public sealed class SnapshotBarrierTests : IDisposable
{
    private const long Peer = 515151, Other = 616161;
    private const string Check = "RunicAutomation_SnapshotCheck_v2", Ack = "RunicAutomation_SnapshotAck_v2";
    private readonly TestWorld world = new();

    public SnapshotBarrierTests()
    {
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = Peer });
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = Other });
    }

    public void Dispose() => world.Dispose();

    /// <summary>A chest with some wood in it, held (owned) by the peer as a client holds the chest it uses.</summary>
    private static ZDO Chest(float x = 0f)
    {
        ZDO zdo = Zdo(TestWorld.Chest(new Vector3(x, 0f, 5f), "Wood", 5));
        zdo.SetOwner(Peer);
        return zdo;
    }

    private static string Digest(byte[] items) => Convert.ToBase64String(SHA256.HashData(items));

    /// <summary>
    /// Delivers a check of the chest as it stands (fields changed by tweak) from the sender; true
    /// when the server acknowledged it with the same fields.
    /// </summary>
    private static bool Answered(ZDO zdo, long sender = Peer, Func<ZPackage, ZPackage> tweak = null, int ownerShift = 0,
        uint dataShift = 0, string digest = null, string nonce = null)
    {
        ZRoutedRpc.instance.Outbox.Clear();
        var package = new ZPackage();
        package.Write(zdo.m_uid);
        package.Write(nonce ??= Guid.NewGuid().ToString("N"));
        package.Write(zdo.OwnerRevision + ownerShift);
        package.Write(zdo.DataRevision + dataShift);
        package.Write(digest ??= Digest(zdo.GetByteArray(ZDOVars.s_items)));
        ZRoutedRpc.instance.Deliver(sender, Check, tweak?.Invoke(package) ?? package);
        ZRoutedRpc.Message ack = ZRoutedRpc.instance.Outbox.Find(m => m.Method == Ack);
        if (ack == null) return false;
        Assert.Equal(sender, ack.Target);
        ZPackage reply = ack.Package;
        Assert.Equal(zdo.m_uid, reply.ReadZDOID());
        Assert.Equal(nonce, reply.ReadString());
        Assert.Equal(zdo.OwnerRevision + ownerShift, reply.ReadInt());
        Assert.Equal(zdo.DataRevision + dataShift, reply.ReadUInt());
        Assert.Equal(digest, reply.ReadString());
        return true;
    }

    /// <summary>Lets the two-second limit of each sender and object run out.</summary>
    private static void Wait() => TestWorld.Run(2.1f);

    [Fact]
    public void ServerAnswersOnlyWhenOwnerRevisionsAndDigestMatch()
    {
        ZDO zdo = Chest();
        Assert.True(Answered(zdo));
        Wait();
        Assert.False(Answered(zdo, ownerShift: 1));
        Wait();
        Assert.False(Answered(zdo, dataShift: 1));
        Wait();
        Assert.False(Answered(zdo, digest: Digest(new byte[] { 1 })));
        Assert.False(Answered(zdo, Other));
        Wait();
        zdo.Set(ZDOVars.s_inUse, 1);
        Assert.False(Answered(zdo));
        Wait();
        zdo.Set(ZDOVars.s_inUse, 0);
        Assert.True(Answered(zdo));
    }

    [Fact]
    public void ObjectHeldByAnUnfinishedOperationIsNotConfirmed()
    {
        ZDO zdo = Chest();
        MutationGate.Block("valheim.zdo:" + zdo.m_uid);
        Assert.False(Answered(zdo));
        Wait();
        MutationGate.Release("valheim.zdo:" + zdo.m_uid);
        Assert.True(Answered(zdo));
    }

    [Fact]
    public void MalformedOversizedOrUnexpectedChecksAreIgnoredWithoutUsingTheLimit()
    {
        ZDO zdo = Chest();
        zdo.SetOwner(777);
        Assert.False(Answered(zdo, 777));
        zdo.SetOwner(Peer);
        Assert.False(Answered(zdo, nonce: "not-a-guid-but-thirty-two-chars!"));
        Assert.False(Answered(zdo, nonce: Guid.Empty.ToString("N")));
        Assert.False(Answered(zdo, digest: "short"));
        Assert.False(Answered(zdo, tweak: p => { p.Write(new byte[300]); return p; }));
        MutationGate.Current = "planning";
        Assert.False(Answered(zdo));
        MutationGate.Current = null;
        Assert.True(Answered(zdo));
    }

    [Fact]
    public void EachSenderAndObjectIsAnsweredAtMostOnceInTwoSeconds()
    {
        ZDO first = Chest(), second = Chest(2f);
        Assert.True(Answered(first));
        Assert.False(Answered(first));
        Assert.True(Answered(second));
        TestWorld.Run(1.5f);
        Assert.False(Answered(first));
        TestWorld.Run(0.6f);
        Assert.True(Answered(first));
    }
}
