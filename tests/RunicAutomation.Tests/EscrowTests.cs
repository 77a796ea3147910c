using System;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// The character escrow as the drawer interaction drives it: the player's items leave the bag into
/// a receipt saved on the character, and the server's answer comes back into the bag.
/// </summary>
public class EscrowTests
{
    private const string ReceiptKey = "runic.operations.character.v2";

    private static int Stored(ZDO drawer)
    {
        var pkg = new ZPackage(drawer.GetString("items"));
        pkg.ReadInt();
        return pkg.ReadString().Length == 0 ? 0 : pkg.ReadInt();
    }

    private static int Wood(Player player) => player.GetInventory().CountItems("$item_wood");

    [Fact]
    public void ARejectedDepositReturnsEachStackToTheSlotItLeft()
    {
        using var world = new TestWorld();
        var drawer = Drawer();
        // Another player's ward covers the drawer, so the server refuses the deposit.
        ZDO ward = StandInGame.Spawn("guard_stone", new Vector3(2, 0, 0)).GetComponent<ZNetView>().GetZDO();
        ward.Set(ZDOVars.s_creator, 424242L);
        ward.Set(ZDOVars.s_enabled, true);
        Inventory bag = world.Player.GetInventory();
        Put(bag, "Stone", 3, 0, 0);
        var wood = Put(bag, "Wood", 7, 4, 1);
        Put(bag, "Wood", 5, 6, 3);

        Assert.True(drawer.UseItem(world.Player, wood));
        Assert.Equal(0, Wood(world.Player));
        Assert.True(world.Player.m_customData.ContainsKey(ReceiptKey));
        TestWorld.Run(2f);

        Assert.Equal(7, bag.GetItemAt(4, 1)?.m_stack);
        Assert.Equal(5, bag.GetItemAt(6, 3)?.m_stack);
        Assert.Equal(12, Wood(world.Player));
        Assert.Contains("Drawer: drawer access denied", MessageHud.instance.m_messages);
    }

    [Fact]
    public void OneUnfitEntryRefusesTheWholeCallBeforeAnythingMoves()
    {
        using var world = new TestWorld();
        var drawer = Drawer();
        Inventory bag = world.Player.GetInventory();
        var wood = Put(bag, "Wood", 10, 0, 0);
        Put(bag, "Wood", 5, 1, 0).m_equipped = true;

        Assert.False(drawer.UseItem(world.Player, wood));
        Assert.False(CharacterOperationEscrow.Busy);
        Assert.Equal(15, Wood(world.Player));
    }

    [Fact]
    public void AParkedResultDrainsAsFarAsRoomAllowsAndOutlivesAReload()
    {
        using var world = new TestWorld();
        var drawer = Drawer("Wood", 30);
        Inventory bag = world.Player.GetInventory();
        Assert.True(drawer.ProcessInputInternal(world.Player, false, false));
        // The bag fills up before the server's answer arrives.
        for (int slot = 0; slot < 32; slot++) Put(bag, "Stone", 50, slot % 8, slot / 8);
        TestWorld.Run(1f);
        Assert.Equal(0, Stored(drawer.GetComponent<ZNetView>().GetZDO()));
        Assert.Equal(0, Wood(world.Player));
        // A parked result leaves the escrow free for new operations.
        Assert.False(CharacterOperationEscrow.Busy);

        // Room for ten: a stack of 40 wood takes a stone stack's place.
        bag.RemoveItem(bag.GetItemAt(5, 2));
        Put(bag, "Wood", 40, 5, 2);
        TestWorld.Run(1f);
        Assert.Equal(50, Wood(world.Player));

        // The other twenty wait in the saved character.
        Player player = world.Restart();
        player.GetInventory().RemoveItem(player.GetInventory().GetItemAt(0, 0));
        TestWorld.Run(1f);
        Assert.Equal(70, Wood(player));
    }

    [Fact]
    public void AReceiptWaitsForTheWorldItWasMadeIn()
    {
        using var world = new TestWorld();
        long home = ZNet.instance.GetWorldUID();
        var drawer = Drawer();
        ZDOID id = drawer.GetComponent<ZNetView>().GetZDO().m_uid;
        Assert.True(drawer.UseItem(world.Player, Put(world.Player.GetInventory(), "Wood", 20, 3, 3)));

        // The character goes to another world before the request went out, then comes back.
        StandInGame.StartWorld("Elsewhere", home + 7);
        TestWorld.Run(3f);
        Assert.Equal("Return to the original world to reconcile the pending transfer", CharacterOperationEscrow.Status);
        Assert.Equal(0, Wood(Player.m_localPlayer));

        StandInGame.StartWorld("TestWorld", home);
        TestWorld.Run(2f);
        Assert.Equal(20, Stored(ZDOMan.instance.GetZDO(id)));
    }

    [Fact]
    public void ACorruptReceiptIsKeptAndRefusesNewOperations()
    {
        using var world = new TestWorld();
        var unknownWire = new ZPackage();
        unknownWire.Write(9);
        world.Player.m_customData[ReceiptKey] = unknownWire.GetBase64();
        Player player = world.Restart();
        Assert.True(CharacterOperationEscrow.Busy);
        Assert.Equal("Character operation receipt needs recovery", CharacterOperationEscrow.Status);
        var wood = Put(player.GetInventory(), "Wood", 10, 0, 0);
        Assert.False(Drawer().UseItem(player, wood));
        Assert.Equal(10, Wood(player));
        Assert.Equal(unknownWire.GetBase64(), player.m_customData[ReceiptKey]);
    }
}
