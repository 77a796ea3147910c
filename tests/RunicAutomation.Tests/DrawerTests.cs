/*
 * Tests drawers whose deposits, withdrawals, clears and ground pickups run as server operations,
 * checked through the drawer's saved state. Stored reads the drawer ZDO's "items" package: it
 * skips a leading int, reads the item name and reads an amount only when that name is not empty,
 * so an empty drawer gives ("", 0). Request writes a drawer.interact.v1 payload (drawer ZDO id,
 * action, amount, carried items encoded as an inventory), sends it under a fresh GUID, runs one
 * simulated second and returns status, reason and any returned items. Tests that change the static
 * ItemDrawerPlugin.MaxItems put it back in finally.
 */
using System;
using System.Globalization;
using itemdrawers;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// ItemDrawers drawers under the operation network: deposits, withdrawals and pulling nearby ground
/// items all go through server operations, which keep the drawer's one kind and its capacity.
/// </summary>
public class DrawerTests
{
    /// <summary>
    /// The world UID as an invariant-culture string, the world that Request's operations are sent
    /// for.
    /// </summary>
    private static string World => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);


    private static Tuple<string, int> Stored(DrawerContainer drawer)
    {
        var pkg = new ZPackage(Zdo(drawer).GetString("items"));
        pkg.ReadInt();
        string item = pkg.ReadString();
        return Tuple.Create(item, item.Length == 0 ? 0 : pkg.ReadInt());
    }

    // A drawer request as a client sends it; its view of the drawer may be stale.
    private static Tuple<int, string, Inventory> Request(DrawerContainer drawer, int action, int amount, params ItemDrop.ItemData[] carried)
    {
        // The carried items go into a 32 by 32 inventory so NativeInventoryCodec can encode them;
        // replies are decoded with the same size.
        var escrow = new Inventory("escrow", null, 32, 32);
        escrow.GetAllItems().AddRange(carried);
        var pkg = new ZPackage();
        pkg.Write(Zdo(drawer).m_uid);
        pkg.Write(action);
        pkg.Write(amount);
        pkg.Write(NativeInventoryCodec.Save(escrow));
        Tuple<int, string, Inventory> result = null;
        // The callback records the reply; an empty payload becomes null rather than an empty
        // inventory.
        Assert.True(InventoryOperationNetwork.Send(World, Guid.NewGuid().ToString("N"), "drawer.interact.v1", pkg.GetArray(),
            (status, reason, payload) => result = Tuple.Create(status, reason, payload.Length == 0 ? null : NativeInventoryCodec.Load(payload, 32, 32))));
        // Result stays null if no reply comes within this second.
        TestWorld.Run(1f);
        return result;
    }

    private static ItemDrop Ground(string prefab, int stack, Vector3 at)
    {
        var drop = TestWorld.Spawn<ItemDrop>(prefab, at);
        drop.m_itemData.m_stack = stack;
        // Saving writes the new stack into the drop's ZDO, which later tests read through
        // ZDOVars.s_stack.
        drop.Save();
        return drop;
    }

    [Fact]
    public void ADepositBeyondCapacityFillsTheDrawerAndReturnsTheRest()
    {
        using var world = new TestWorld();
        int capacity = ItemDrawerPlugin.MaxItems;
        ItemDrawerPlugin.MaxItems = 60;
        try
        {
            var drawer = Drawer();
            Inventory bag = world.Player.GetInventory();
            var first = Put(bag, "Wood", 50, 0, 0);
            // 50 plus 30 makes 80 wood against a capacity of 60, so 60 go in and 20 return to the
            // bag.
            Put(bag, "Wood", 30, 2, 1);

            Assert.True(drawer.UseItem(world.Player, first));
            TestWorld.Run(2f);

            Assert.Equal(Tuple.Create("Wood", 60), Stored(drawer));
            Assert.Equal(20, bag.CountItems("$item_wood"));
        }
        finally { ItemDrawerPlugin.MaxItems = capacity; }
    }

    [Fact]
    public void AnEmptyDrawerGivesNothingAndOnlyAnEmptyOneIsCleared()
    {
        using var world = new TestWorld();
        var drawer = Drawer();
        var stocked = Drawer("Wood", 10, z: 2);

        // Pulling from an empty drawer is refused at once and leaves the escrow free.
        Assert.False(drawer.ProcessInputInternal(world.Player, false, false));
        Assert.False(CharacterOperationEscrow.Busy);
        // Action 1 asks for 5 from the empty drawer; action 2 asks to clear the stocked one.
        var withdrawn = Request(drawer, 1, 5);
        var cleared = Request(stocked, 2, 0);

        Assert.Equal((3, "drawer-is-empty"), (withdrawn.Item1, withdrawn.Item2));
        Assert.Equal(0, world.Player.GetInventory().NrOfItems());
        Assert.Equal((3, "only-empty-drawers-can-be-cleared"), (cleared.Item1, cleared.Item2));
        Assert.Equal(Tuple.Create("Wood", 10), Stored(stocked));
    }

    [Fact]
    public void ADrawerRefusesAnotherKindOfItem()
    {
        using var world = new TestWorld();
        var drawer = Drawer("Wood", 10);
        var stone = Put(world.Player.GetInventory(), "Stone", 5, 0, 0);

        Assert.False(drawer.UseItem(world.Player, stone));
        Assert.Equal(5, stone.m_stack);
        // Action 0 deposits 5 stone into a wood drawer; status 2 comes back with the stone in the
        // returned items.
        var result = Request(drawer, 0, 0, Stack("Stone", 5));

        Assert.Equal(2, result.Item1);
        Assert.Equal(5, result.Item3.CountItems("$item_stone"));
        Assert.Equal(Tuple.Create("Wood", 10), Stored(drawer));
    }

    [Fact]
    public void ADrawerPullsWhatFitsFromNearbyGroundItemsOfItsKind()
    {
        using var world = new TestWorld();
        int capacity = ItemDrawerPlugin.MaxItems;
        ItemDrawerPlugin.MaxItems = 9;
        try
        {
            var drawer = Drawer("Wood", 5);
            var near = Ground("Wood", 7, new Vector3(2, 1, 2));
            var far = Ground("Wood", 6, new Vector3(2, 1, 12));
            // The drawer holds 5 of 9, so 4 of the near stack's 7 fit and 3 remain; the stack
            // about 12 m away keeps all 6.
            TestWorld.Run(4f);

            Assert.Equal(Tuple.Create("Wood", 9), Stored(drawer));
            // What did not fit stays on the ground, now held by its ledger.
            Assert.Equal(3, Zdo(near).GetInt(ZDOVars.s_stack));
            Assert.True(ManagedWorldDrops.Managed(Zdo(near)));
            Assert.Equal(6, Zdo(far).GetInt(ZDOVars.s_stack));
            Assert.False(ManagedWorldDrops.Managed(Zdo(far)));
        }
        finally { ItemDrawerPlugin.MaxItems = capacity; }
    }
}
