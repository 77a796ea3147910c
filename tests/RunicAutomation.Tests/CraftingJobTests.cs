/*
 * Tests that play crafting, building, station fuelling, batch planting and the client's
 * material-limits handshake through the test world, then check item counts in chests and the bag
 * and the number of placed objects. Each test opens its own TestWorld in a using block, spawns
 * stations and chests, triggers the action the way the game would (selecting a recipe and pressing
 * craft, pressing Attack in build mode, interacting with a station) and advances simulated time
 * with TestWorld.Run before asserting. Count and Placed turn the world's state into plain numbers,
 * so most assertions compare small arrays of counts.
 */
using System;
using System.Linq;
using RunicAgriculture.Integration;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// RunicCrafting's jobs, each played through the stand-in game the way a player
/// or the game triggers it, with both plug-ins started by their own Awake (TestWorld).
/// </summary>
public class CraftingJobTests
{
    /// <summary>
    /// Built on first use and shared by every test that reads Crop.Value: a carrot sapling piece
    /// whose single requirement is one CarrotSeeds, so each planting needs exactly one seed.
    /// </summary>
    static readonly Lazy<Piece> Crop = new(() =>
    {
        GameObject crop = StandInPrefabs.Template("sapling_carrot");
        crop.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = Drop("CarrotSeeds"), m_amount = 1 } };
        return crop.GetComponent<Piece>();
    });

    static ItemDrop Drop(string name) => StandInPrefabs.Find(StandInPrefabs.All, name).GetComponent<ItemDrop>();

    /// <summary>
    /// Sums stack sizes of items whose drop prefab has the given name; items without a drop prefab
    /// are skipped, and no match gives 0.
    /// </summary>
    static int Count(Inventory inventory, string item) => inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

    /// <summary>
    /// Counts every object the ZDO manager holds whose prefab hash equals the stable hash of the
    /// name, wherever it is in the world.
    /// </summary>
    static int Placed(string prefab) => ZDOMan.instance.GetObjects().Count(z => z.GetPrefab() == prefab.GetStableHashCode());

    static Recipe Club => StandInPrefabs.Recipes.First(r => r.name == "Recipe_Club");

    /// <summary>The player works at the station, selects the recipe, presses craft and waits.</summary>
    static void Craft(Player player, CraftingStation station, Recipe recipe, float wait = 2f)
    {
        // The station is set before the recipe is selected and craft is pressed; the wait then
        // lets the crafting animation and any material fetch finish, and a shorter wait stops
        // partway through.
        player.SetCraftingStation(station);
        InventoryGui.instance.SelectRecipe(recipe);
        InventoryGui.instance.OnCraftPressed();
        TestWorld.Run(wait);
    }

    static void PlaceWall(Player player)
    {
        // Only 0.05 s passes after the press, so the wall's material reservation is still pending
        // when this returns; callers run longer to let it finish or cancel it first.
        player.SetSelectedPiece(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>());
        ZInput.Press("Attack");
        TestWorld.Run(0.05f);
    }

    // The module is part of the build peers compare, and the plug-in's frame tick hands
    // reserved building materials back once build mode is left.
    [Fact]
    public void StartedPluginNamesItsModuleAndTicksReservedMaterialsBackOutsideBuildMode()
    {
        using var world = new TestWorld();
        long peer = 31337;
        // Peer 31337 is the sender of the Hello delivered below.
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = peer });
        var hello = new ZPackage();
        // A client that runs RunicAutomation alone says Hello with that build and stays native.
        string automationOnly = "RunicAutomation=" + typeof(InventoryOperationNetwork).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        // The Hello carries 2, the world UID as a string and the hash of a build string naming
        // RunicAutomation alone; the local session also runs RunicCrafting, so the hashes differ.
        hello.Write(2); hello.Write(ZNet.instance.GetWorldUID().ToString()); hello.Write(OperationRequest.Hash(automationOnly));
        ZRoutedRpc.instance.Deliver(peer, "RunicOperations_Hello_v2", hello);
        // The peer still gets a Ready reply, yet is not counted as compatible.
        Assert.Contains(ZRoutedRpc.instance.Outbox, m => m.Target == peer && m.Method == "RunicOperations_Ready_v2");
        Assert.False(InventoryOperationNetwork.Compatible(peer));

        TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2));
        Container chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        PlaceWall(world.Player);
        // Cancelling while the reservation is on its way leaves the reserved wood unplaced.
        ZInput.Press("Escape");
        TestWorld.Run(0.5f);
        // The wall costs 2 wood: the chest drops from 10 to 8, while the bag holds none and no
        // wall is placed.
        Assert.Equal(new[] { 8, 0, 0 }, new[] { Count(chest.GetInventory(), "Wood"), Count(world.Player.GetInventory(), "Wood"), Placed("wood_wall") });
        world.Player.SetSelectedPiece(null);
        TestWorld.Run(0.1f);
        // Leaving build mode lets the frame tick hand the 2 reserved wood to the bag.
        Assert.Equal(2, Count(world.Player.GetInventory(), "Wood"));
    }

    [Fact]
    public void CraftingAtAWorkbenchTakesTheMissingWoodFromAChestInRangeOnly()
    {
        using var world = new TestWorld();
        Player player = world.Player;
        var workbench = TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2));
        Container near = Chest(new Vector3(3, 0, 0), "Wood", 10);
        Craft(player, workbench, Club);
        // The club takes 6 wood here: the chest goes from 10 to 4 and the bag keeps none.
        Assert.Equal(4, Count(near.GetInventory(), "Wood"));
        Assert.Equal(1, Count(player.GetInventory(), "Club"));
        Assert.Equal(0, Count(player.GetInventory(), "Wood"));
        // The crafting animation owns the craft, so the game never stops it at its capacity check.
        Assert.DoesNotContain("$inventory_full", MessageHud.instance.m_messages);

        // Out of range (the workbench reaches 20 m): the press is refused and nothing moves.
        near.GetInventory().RemoveItem(near.GetInventory().GetAllItems()[0]);
        // The new chest is 40 m away, past the workbench's 20 m reach, and the near chest has just
        // been emptied.
        Container far = Chest(new Vector3(40, 0, 0), "Wood", 10);
        Craft(player, workbench, Club);
        // The far chest keeps all 10, and the bag still holds only the club from the first craft.
        Assert.Equal(new[] { 10, 0, 1 }, new[] { Count(far.GetInventory(), "Wood"), Count(player.GetInventory(), "Wood"), Count(player.GetInventory(), "Club") });
    }

    [Fact]
    public void WithCraftFromContainersOffACraftTheBagCannotCoverCraftsNothingAndTakesNothing()
    {
        using var world = new TestWorld();
        var workbench = TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2));
        Container chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        world.Player.GetInventory().AddItem(Stack("Wood", 3));
        // Set switches the option off only for this craft; the 3 wood in the bag fall short of the
        // club's 6, so neither the chest nor the bag changes.
        using (Set(RunicCrafting.Configuration.CraftFromContainers, false)) Craft(world.Player, workbench, Club);
        Assert.Equal(new[] { 10, 3, 0 }, new[] { Count(chest.GetInventory(), "Wood"), Count(world.Player.GetInventory(), "Wood"), Count(world.Player.GetInventory(), "Club") });
    }

    [Fact]
    public void ASelectionChangedDuringTheCraftingAnimationCraftsNothing()
    {
        using var world = new TestWorld();
        var workbench = TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2));
        Container chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        // Waiting 0.5 s stops inside the crafting animation, after the wood has been drawn.
        Craft(world.Player, workbench, Club, 0.5f);
        InventoryGui.instance.SelectRecipe(StandInPrefabs.Recipes.First(r => r.name == "Recipe_Torch"));
        TestWorld.Run(2f);
        // The wood drawn for the club is not lost: it comes to the bag.
        Assert.Equal(new[] { 4, 6, 0 }, new[] { Count(chest.GetInventory(), "Wood"), Count(world.Player.GetInventory(), "Wood"), Count(world.Player.GetInventory(), "Club") });
    }

    [Fact]
    public void PlacingAWallWithoutWoodReservesItFromAChestThenPlacesIt()
    {
        using var world = new TestWorld();
        TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2));
        Container chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        PlaceWall(world.Player);
        TestWorld.Run(0.5f);
        Assert.Equal(1, Placed("wood_wall"));
        // As in the first test, the wall takes 2 of the chest's 10 wood.
        Assert.Equal(8, Count(chest.GetInventory(), "Wood"));
        // The reserved wood was used up: leaving build mode hands nothing back.
        world.Player.SetSelectedPiece(null);
        TestWorld.Run(0.1f);
        Assert.Equal(0, Count(world.Player.GetInventory(), "Wood"));
    }

    [Fact]
    public void CookingOvenSmelterAndFireEachFetchOneItemFromAChestThenResume()
    {
        using var world = new TestWorld();
        Player player = world.Player;
        Container chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        chest.GetInventory().AddItem(Stack("RawMeat", 5));
        chest.GetInventory().AddItem(Stack("Coal", 5));
        var cooking = TestWorld.Spawn<CookingStation>("piece_cookingstation", new Vector3(0, 0, 2));
        var oven = TestWorld.Spawn<CookingStation>("piece_oven", new Vector3(2, 0, 2));
        var smelter = TestWorld.Spawn<Smelter>("smelter", new Vector3(-2, 0, 2));
        var fire = TestWorld.Spawn<Fireplace>("fire_pit", new Vector3(0, 0, -2));
        TestWorld.Run(0.1f);
        // Each station is used with an empty bag and given 0.5 s so its one-item fetch from the
        // chest can finish.
        cooking.OnInteract(player); TestWorld.Run(0.5f);
        oven.OnAddFuelSwitch(null, player, null); TestWorld.Run(0.5f);
        smelter.OnAddFuel(null, player, null); TestWorld.Run(0.5f);
        fire.Interact(player, false, false); TestWorld.Run(0.5f);
        Assert.Equal("RawMeat", cooking.GetComponent<ZNetView>().GetZDO().GetString("slot0"));
        Assert.All(new Component[] { oven, smelter, fire }, s => Assert.Equal(1f, s.GetComponent<ZNetView>().GetZDO().GetFloat("fuel")));
        // Meat 5 to 4 for the cooking station; among oven, smelter and fire, two take wood (10 to
        // 8) and one takes coal (5 to 4).
        Assert.Equal(new[] { 8, 4, 4 }, new[] { "Wood", "RawMeat", "Coal" }.Select(i => Count(chest.GetInventory(), i)));
        Assert.Empty(player.GetInventory().GetAllItems());
    }

    // This session plays a client of a remote server.
    [Fact]
    public void AClientAsksTheServerForItsLimitsAndSearchesWithinThem()
    {
        using var world = new TestWorld();
        Chest(new Vector3(5, 0, 0), "CarrotSeeds", 5);
        long server = 4711;
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = server, m_server = true });
        // Clearing m_isServer makes this session a client, so it sends its limits request to peer
        // 4711.
        ZNet.instance.m_isServer = false;
        TestWorld.Run(0.2f);
        string uid = ZNet.instance.GetWorldUID().ToString();
        // The request carries the world UID, which each reply echoes as its first field.
        Assert.Equal(uid, ZRoutedRpc.instance.Outbox.Last(m => m.Target == server && m.Method == "RunicCrafting_MaterialLimits_Request_v1").Package.ReadString());
        void Reply(float range, float stationless)
        {
            var limits = new ZPackage();
            limits.Write(uid); limits.Write(1); limits.Write(range); limits.Write(1f); limits.Write(stationless); limits.Write(64); limits.Write(32);
            ZRoutedRpc.instance.Deliver(server, "RunicCrafting_MaterialLimits_Reply_v1", limits);
        }
        // A stationless range beyond the server's own cap is refused; a valid 2 m one is used.
        Reply(1f, 1.5f);
        Assert.Equal(5, NearbySeedResourceService.AvailablePlantings(world.Player, Crop.Value, 10f));
        // Range 20 with stationless range 2 is taken; the chest at 5 m is now out of reach and no
        // planting is available.
        Reply(20f, 2f);
        Assert.Equal(0, NearbySeedResourceService.AvailablePlantings(world.Player, Crop.Value, 10f));
    }

    // A workbench reaches 20 m, 24 m with one extension.
    [Fact]
    public void AnExtensionLetsAWallBePlaced22MetresFromTheWorkbench()
    {
        using var world = new TestWorld();
        // The player stands near the origin, so the wall goes about 22 m from the workbench at z
        // 22, past 20 m but inside 24 m with the extension at z 25.
        TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 22));
        TestWorld.Spawn<StationExtension>("piece_workbench_ext1", new Vector3(0, 0, 25));
        Container chest = Chest(new Vector3(3, 0, 0), "Wood", 10);
        PlaceWall(world.Player);
        TestWorld.Run(0.5f);
        Assert.Equal(1, Placed("wood_wall"));
        Assert.Equal(8, Count(chest.GetInventory(), "Wood"));
    }

    [Fact]
    public void BatchPlantingTakesTheMissingSeedsFromAChest()
    {
        using var world = new TestWorld();
        Container chest = Chest(new Vector3(3, 0, 0), "CarrotSeeds", 5);
        TestWorld.Run(0.1f);
        var rows = new[] { new Vector3(0, 0, 4), new Vector3(1, 0, 4), new Vector3(2, 0, 4) };
        // Three positions at one seed each: the chest goes from 5 to 2 and the bag keeps none.
        AgriculturePlugin.Runtime.ExecuteBatch(world.Player, Crop.Value, "sapling_carrot", rows, Quaternion.identity);
        TestWorld.Run(0.5f);
        Assert.Equal(3, Placed("sapling_carrot"));
        Assert.Equal(2, Count(chest.GetInventory(), "CarrotSeeds"));
        Assert.Equal(0, Count(world.Player.GetInventory(), "CarrotSeeds"));
    }

    // The bottled water comes from the chest, so the reserved consumption replaces the native one.
    [Fact]
    public void CraftingWithBottledWaterFromAChestStillReturnsTheEmptyBottle()
    {
        using var world = new TestWorld();
        var workbench = TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2));
        Container chest = Chest(new Vector3(3, 0, 0), "BottledWater", 2);
        // A recipe made up for this test, needing one BottledWater, with the workbench as its
        // station.
        var meal = new Recipe { name = "Recipe_CookedMeat", m_item = Drop("CookedMeat"), m_craftingStation = workbench,
            m_resources = new[] { new Piece.Requirement { m_resItem = Drop("BottledWater"), m_amount = 1 } } };
        Craft(world.Player, workbench, meal);
        Assert.Equal(1, Count(chest.GetInventory(), "BottledWater"));
        Assert.Equal(1, Count(world.Player.GetInventory(), "CookedMeat"));
        // One of the chest's two bottles is used, and the bag gets the meal and the empty bottle.
        Assert.Equal(1, Count(world.Player.GetInventory(), "EmptyBottle"));
    }
}
