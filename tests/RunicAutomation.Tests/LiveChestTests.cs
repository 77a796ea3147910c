using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RunicAutomation.Operations;
using RunicCrafting.Domain;
using RunicCrafting.Integration;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// Chests changed in place by the operation queue (LiveChestWorld): the queue's snapshot check, a
/// record that cannot be applied yet keeping its chest blocked until recovery applies it once, a
/// chest another session holds open, and chests read through their ledger.
/// </summary>
public class LiveChestTests
{
    private static string World => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

    private static int Count(ZDO chest, string name) => NativeInventoryCodec.Load(chest.GetByteArray(ZDOVars.s_items), 5, 2).CountItems(name);
    private static string Live(ZDO chest) => "valheim.zdo:" + chest.m_uid;

    // Takes n wood from the chest's image as a planner does, with the world racing it in between.
    private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> TakeWood(ZDO chest, int n, Action between = null)
    {
        byte[] before = ManagedChestLedger.Read(chest);
        Inventory contents = ManagedChestLedger.Inventory(before);
        contents.RemoveItem(contents.GetAllItems().First(), n);
        between?.Invoke();
        return Tuple.Create(new[] { Tuple.Create(ManagedChestLedger.Endpoint(chest.m_uid), before, ManagedChestLedger.Next(before, contents)) }, Array.Empty<byte>());
    }

    // The answer, and whether the chest was blocked when it came.
    private static Tuple<int, string, bool> Submit(ZDO chest, string kind, Func<string, byte[], string> authorize, Func<Tuple<Tuple<string, byte[], byte[]>[], byte[]>> plan, string id = null)
    {
        SharedOperationHost.Register(kind, authorize, (_, _, _) => plan());
        Tuple<int, string, bool> result = null;
        SharedOperationHost.Submit(World, "test-actor", id ?? Guid.NewGuid().ToString("N"), kind, new byte[1],
            (status, reason, _) => result = Tuple.Create(status, reason, MutationGate.IsBlocked(Live(chest))));
        TestWorld.Run(0.5f);
        return result;
    }

    private static void AddStone(Container chest)
    {
        var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone();
        stone.m_stack = 3;
        chest.GetInventory().AddItem(stone);
    }

    [Fact]
    public void AChestChangedAfterPlanningAnswersBusyAndKeepsTheChange()
    {
        using var world = new TestWorld();
        var chest = Chest(new Vector3(3, 0, 0), "Wood", 10);

        var result = Submit(Zdo(chest), "test.live.replanned", (_, _) => null, () => TakeWood(Zdo(chest), 5, () => AddStone(chest)));

        Assert.Equal(Tuple.Create(1, "snapshot-changed", false), result);
        Assert.Equal(10, Count(Zdo(chest), "$item_wood"));
        Assert.Equal(3, Count(Zdo(chest), "$item_stone"));
    }

    [Fact]
    public void AChestThatCannotBeWrittenStaysBlockedUntilRecoveryAppliesTheRecord()
    {
        using var world = new TestWorld();
        var far = Chest(new Vector3(3, 0, 0), "Wood", 10);
        ZDO zdo = Zdo(far);
        // One world save holds only the first chest; the last one holds the new chest too.
        ZNet.instance.SaveWorld();
        string db = ZNet.instance.GetWorld().GetDBPath();
        byte[] before = File.ReadAllBytes(db);
        var near = Chest(new Vector3(2, 0, 0), "Wood", 4);
        ZDO added = Zdo(near);
        ZNet.instance.SaveWorld();
        byte[] saved = File.ReadAllBytes(db);
        int checks = 0;

        // The second authorization runs after the snapshot check; the new chest is gone right then.
        var result = Submit(zdo, "test.live.unloaded", (_, _) => { if (++checks == 2) ZNetScene.instance.Destroy(near.gameObject); return null; },
            () => Tuple.Create(new[] { TakeWood(added, 4).Item1[0], TakeWood(zdo, 5).Item1[0] }, Array.Empty<byte>()));
        Assert.Equal(Tuple.Create(5, "live-chest-not-loaded", true), result);
        Assert.True(MutationGate.IsBlocked(Live(added)));

        // The server stops before the world is saved again, then starts from the save that lacks
        // the new chest: the chest listed after the missing one stays blocked all the same.
        StandInGame.EndWorld();
        File.WriteAllBytes(db, before);
        world.Restart();
        TestWorld.Run(1f);
        Assert.Null(ZDOMan.instance.GetZDO(added.m_uid));
        Assert.True(MutationGate.IsBlocked(Live(zdo)));
        Assert.False(ContainerAuthority.Writable(ZNetScene.instance.FindInstance(zdo.m_uid).GetComponent<Container>(), false));

        // Started from the last save, recovery applies the record.
        StandInGame.EndWorld();
        File.WriteAllBytes(db, saved);
        world.Restart();
        TestWorld.Run(1f);

        ZDO back = ZDOMan.instance.GetZDO(zdo.m_uid);
        Assert.Equal(5, Count(back, "$item_wood"));
        Assert.Equal(0, Count(ZDOMan.instance.GetZDO(added.m_uid), "$item_wood"));
        Assert.False(MutationGate.IsBlocked(Live(back)));
        // The chest's image is transient: nothing is stored for it beside the world.
        Assert.Null(SharedOperationHost.ReadStored(Live(back)));
    }

    [Fact]
    public void ARecordRecoveredAfterItsChestWasWrittenIsNotAppliedAgain()
    {
        using var world = new TestWorld();
        var chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        ZDOID id = Zdo(chest).m_uid;
        string request = Guid.NewGuid().ToString("N"), uid = World, folder = Path.Combine(world.SavePath, "RunicOperations", uid, "journal");
        Assert.Equal(2, Submit(Zdo(chest), "test.live.replayed", (_, _) => null, () => TakeWood(Zdo(chest), 4), request).Item1);

        // The server stops with the chest written and saved, but its record still unfinished.
        StandInGame.EndWorld();
        string key = new OperationRequest(uid, "test-actor", request, "test.live.replayed", new byte[1]).Key;
        OperationRecord record;
        using (var journal = new FileOperationJournal(folder, uid)) record = journal.Find(key);
        File.Delete(Path.Combine(folder, key + ".operation"));
        using (var journal = new FileOperationJournal(folder, uid)) journal.Save(new OperationRecord(record.Request, record.Plan, new OperationResult(OperationStatus.RecoveryPending)));
        world.Restart();

        Assert.Equal(6, Count(ZDOMan.instance.GetZDO(id), "$item_wood"));
        Assert.Equal(2, SharedOperationHost.Submit(uid, "test-actor", request, "test.live.replayed", new byte[1], null).Item1);
    }

    [Fact]
    public void AChestAnotherSessionHoldsOpenIsWaitedForInsteadOfRead()
    {
        using var world = new TestWorld();
        var chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        // A connected session owns the chest and has it open: its bytes may be ahead of the world's.
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 99 });
        Zdo(chest).SetOwner(99);
        Zdo(chest).Set(ZDOVars.s_inUse, 1);

        Assert.True(AuthorityCraftExecution.Stage(world.Player, ZDOID.None, 1, new[] { new MaterialRequirement("Wood", 4) }));
        TestWorld.Run(1f);
        Assert.Equal(10, Count(Zdo(chest), "$item_wood"));
        Assert.Equal(0, world.Player.GetInventory().CountItems("$item_wood"));

        Zdo(chest).Set(ZDOVars.s_inUse, 0);
        TestWorld.Run(1f);
        Assert.Equal(6, Count(Zdo(chest), "$item_wood"));
        Assert.Equal(4, world.Player.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void AChestCarryingALedgerTokenIsReadAndChangedThroughItsLedger()
    {
        using var world = new TestWorld();
        var chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        string token = Guid.NewGuid().ToString("N");
        Zdo(chest).Set(ManagedChestLedger.Marker, token);

        Assert.True(AuthorityCraftExecution.Stage(world.Player, ZDOID.None, 1, new[] { new MaterialRequirement("Wood", 4) }));
        TestWorld.Run(2f);

        Assert.Equal(4, world.Player.GetInventory().CountItems("$item_wood"));
        byte[] ledger = SharedOperationHost.Read("chest:" + token);
        Assert.Equal(1L, FileOperationEndpoints.Revision(ledger));
        Assert.Equal(6, ManagedChestLedger.Inventory(ledger).CountItems("$item_wood"));
        Assert.Equal(6, Count(Zdo(chest), "$item_wood"));
    }
}
