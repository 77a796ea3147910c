using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;

namespace RunicAutomation.Tests;

/// <summary>
/// Ground items and pieces in the world's lifecycle: managed drops picked up through operations,
/// stray drop markers, managed chests destroyed and their contents, salvaged pieces.
/// </summary>
public class WorldDropTests
{
    private static string World => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
    private static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();

    private static ItemDrop.ItemData Item(string prefab, int stack)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    private static IEnumerable<ItemDrop> OnGround(bool managed) =>
        ItemDrop.s_instances.Where(d => d != null && ManagedWorldDrops.Managed(Zdo(d)) == managed);

    private static int OnGround(bool managed, string name) =>
        OnGround(managed).Where(d => d.m_itemData.m_shared.m_name == name).Sum(d => d.m_itemData.m_stack);

    // A chest that another module enrolled under a ledger token is taken down by the player.
    private static string RemoveManagedChest(Vector3 at, params ItemDrop.ItemData[] contents)
    {
        var chest = TestWorld.Spawn<Container>("piece_chest_wood", at);
        foreach (var item in contents) chest.GetInventory().AddItem(item);
        string token = Guid.NewGuid().ToString("N");
        Zdo(chest).Set(ManagedChestLedger.Marker, token);
        chest.GetComponent<WearNTear>().Remove();
        TestWorld.Run(3f);
        return token;
    }

    [Fact]
    public void ADestroyedManagedChestIsRetiredAndItsContentsComeBackOnce()
    {
        using var world = new TestWorld();
        string token = RemoveManagedChest(new Vector3(2, 0, 0), Item("Wood", 10), Item("Stone", 5));

        var ledger = ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(SharedOperationHost.Read("chest:" + token)));
        Assert.True(ledger.Retired);
        Assert.Equal(0, ManagedChestLedger.Inventory(SharedOperationHost.Read("chest:" + token)).NrOfItems());
        Assert.Equal(10, OnGround(true, "$item_wood"));
        Assert.Equal(5, OnGround(true, "$item_stone"));
        // The piece's own building resources fall once, as plain items.
        Assert.Equal(10, OnGround(false, "$item_wood"));

        world.Restart();
        TestWorld.Run(3f);
        Assert.Equal(10, OnGround(true, "$item_wood"));
        Assert.Equal(5, OnGround(true, "$item_stone"));
    }

    [Fact]
    public void AManagedDropPickedUpTwiceGivesItsItemOnce()
    {
        using var world = new TestWorld();
        RemoveManagedChest(new Vector3(2, 0, 0), Item("Wood", 7));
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
    public void AStrayDropMarkerIsClearedAndTheItemBehavesNativelyAgain()
    {
        using var world = new TestWorld();
        var drop = TestWorld.Spawn<ItemDrop>("Wood", new Vector3(1, 0, 1));
        ZDOID id = Zdo(drop).m_uid;
        // A claim whose ledger never got written, found when the world loads.
        Zdo(drop).Set(ManagedWorldDrops.Marker, Guid.NewGuid().ToString("N"));
        Player player = world.Restart();
        TestWorld.Run(6f);

        Assert.False(ManagedWorldDrops.Managed(ZDOMan.instance.GetZDO(id)));
        Assert.True(player.Pickup(ZNetScene.instance.FindInstance(id)));
        Assert.Equal(1, player.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void ASalvagedPieceDropsNoBuildingResources()
    {
        using var world = new TestWorld();
        var chest = TestWorld.Spawn<Container>("piece_chest_wood", new Vector3(2, 0, 0));
        Zdo(chest).Set(ManagedChestLedger.SalvageKey, true);

        chest.GetComponent<WearNTear>().Remove();
        TestWorld.Run(0.5f);

        Assert.Empty(OnGround(false));
    }
}
