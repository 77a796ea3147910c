using System.Linq;
using UnityEngine;
using Xunit;

namespace RunicAutomation.Tests;

public class CraftingJobTests
{
    static ItemDrop.ItemData Stack(string name, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount; item.m_dropPrefab = prefab;
        return item;
    }

    static Container Chest(Vector3 at, string item, int amount)
    {
        var chest = TestWorld.Spawn<Container>("piece_chest_wood", at);
        if (amount > 0) chest.GetInventory().AddItem(Stack(item, amount));
        return chest;
    }

    static int Count(Inventory inventory, string item) => inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

    static InventoryGui Craft(Player player, string recipe)
    {
        var gui = InventoryGui.instance;
        gui.SelectRecipe(StandInPrefabs.Recipes.First(r => r.name == recipe));
        gui.OnCraftPressed();
        TestWorld.Run(3f);
        return gui;
    }

    // Job 16 (the acceptance test).
    [Fact]
    public void CraftingAtAWorkbenchTakesTheMissingWoodFromAChestInRangeOnly()
    {
        using var world = new TestWorld();
        Player player = world.Player;
        player.SetCraftingStation(TestWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 2)));
        Container near = Chest(new Vector3(3, 0, 0), "Wood", 10);
        Craft(player, "Recipe_Club");
        Assert.Equal(4, Count(near.GetInventory(), "Wood"));
        Assert.Equal(1, Count(player.GetInventory(), "Club"));
        Assert.Equal(0, Count(player.GetInventory(), "Wood"));

        near.GetInventory().RemoveItem(near.GetInventory().GetAllItems()[0]);
        Container far = Chest(new Vector3(40, 0, 0), "Wood", 10);
        int messages = MessageHud.instance.m_messages.Count;
        Craft(player, "Recipe_Club");
        Assert.Equal(10, Count(far.GetInventory(), "Wood"));
        Assert.Equal(1, Count(player.GetInventory(), "Club"));
        Assert.Contains(MessageHud.instance.m_messages.Skip(messages), m => m.StartsWith("Nearby crafting"));
    }
}
