using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// Managed ground items (here the contents of a removed ledger chest): picked up only through server
/// operations that hand out each item once, and kept apart from native stacking.
/// </summary>
public class WorldDropTests
{
    private static string World => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

    private static IEnumerable<ItemDrop> OnGround(bool managed) =>
        ItemDrop.s_instances.Where(d => d != null && ManagedWorldDrops.Managed(Zdo(d)) == managed);

    private static int OnGround(bool managed, string name) =>
        OnGround(managed).Where(d => d.m_itemData.m_shared.m_name == name).Sum(d => d.m_itemData.m_stack);

    // A chest that another module enrolled under a ledger token is taken down by the player.
    private static void RemoveManagedChest(Vector3 at, params ItemDrop.ItemData[] contents)
    {
        var chest = TestWorld.Spawn<Container>("piece_chest_wood", at);
        foreach (var item in contents) chest.GetInventory().AddItem(item);
        Zdo(chest).Set(ManagedChestLedger.Marker, Guid.NewGuid().ToString("N"));
        chest.GetComponent<WearNTear>().Remove();
        TestWorld.Run(3f);
    }

    [Fact]
    public void AManagedDropPickedUpTwiceGivesItsItemOnce()
    {
        using var world = new TestWorld();
        RemoveManagedChest(new Vector3(2, 0, 0), Stack("Wood", 7));
        ItemDrop drop = OnGround(true).Single();
        var pkg = new ZPackage();
        pkg.Write(Zdo(drop).m_uid);
        pkg.Write(NativeInventoryCodec.Save(new Inventory("escrow", null, 32, 32)));
        Tuple<int, string> second = null;

        Assert.True(world.Player.Pickup(drop.gameObject));
        // The same pickup reaches the server a second time before the first has removed the drop.
        Assert.True(InventoryOperationNetwork.Send(World, Guid.NewGuid().ToString("N"), "inventory.pickup-drop.v1", pkg.GetArray(), (status, reason, _) => second = Tuple.Create(status, reason)));
        TestWorld.Run(2f);

        Assert.Equal(7, world.Player.GetInventory().CountItems("$item_wood"));
        Assert.Equal(Tuple.Create(3, "drop-already-collected"), second);
        Assert.True(drop == null);
    }

    [Fact]
    public void MarksThatNoProjectionTakesDoNotHoldBackTheDropsOfARemovedChest()
    {
        using var world = new TestWorld();
        for (int i = 0; i < 32; i++)
        {
            SharedOperationHost.Import("unserved:" + i, new byte[0]);
            SharedOperationHost.RefreshProjection("unserved:" + i);
        }
        RemoveManagedChest(new Vector3(2, 0, 0), Stack("Wood", 7));
        Assert.Equal(7, OnGround(true, "$item_wood"));
    }

    [Fact]
    public void AManagedDropIsAskedForOnlyWhenItFitsAndIsRefusedOutOfReach()
    {
        using var world = new TestWorld();
        RemoveManagedChest(new Vector3(8, 0, 0), Stack("Wood", 7));
        ItemDrop drop = OnGround(true).Single();
        // A full bag: the whole stack would not fit, so nothing is asked for.
        Inventory bag = world.Player.GetInventory();
        for (int slot = 0; slot < 32; slot++)
        {
            var stone = Stack("Stone", 50);
            stone.m_gridPos = new Vector2i(slot % 8, slot / 8);
            bag.GetAllItems().Add(stone);
        }

        Assert.False(world.Player.Pickup(drop.gameObject));
        Assert.False(CharacterOperationEscrow.Busy);
        bag.GetAllItems().Clear();
        // Eight metres away: the request goes out, and the server refuses it.
        Assert.True(world.Player.Pickup(drop.gameObject));
        TestWorld.Run(1f);

        Assert.Equal(0, bag.CountItems("$item_wood"));
        Assert.False(drop == null);
        Assert.False(CharacterOperationEscrow.Busy);
    }

    [Fact]
    public void ManagedDropsNeitherStackNorAreStackedInto()
    {
        using var world = new TestWorld();
        RemoveManagedChest(new Vector3(2, 0, 0), Stack("Wood", 7));
        ItemDrop managed = OnGround(true).Single();
        ItemDrop.DropItem(Stack("Wood", 3), 3, managed.transform.position + new Vector3(1, 0, 0), Quaternion.identity);
        TestWorld.Run(0.5f);
        managed.AutoStackItems();

        Assert.False(managed == null);
        Assert.Equal(7, Zdo(managed).GetInt(ZDOVars.s_stack));
        // The plain drop joined the chest's own building resources beside it.
        Assert.Equal(13, OnGround(false, "$item_wood"));
    }
}
