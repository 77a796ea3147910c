// Stand-in for the game's assets: a small catalog of prefabs (items, building pieces, the player
// and an animal), built once per process as inactive templates that Instantiate copies.
// RunicCrafting's stand-in adds its stations through RegisterCraftingPrefabs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInPrefabs
{
    private static List<GameObject> s_all;

    /// <summary>Every prefab of the stand-in game.</summary>
    public static List<GameObject> All => s_all ??= Build();

    private static List<GameObject> Build()
    {
        var prefabs = new List<GameObject>
        {
            Item("Wood", 50), Item("Stone", 50), Item("Resin", 50), Item("Coal", 50),
            Item("RawMeat", 50), Item("CookedMeat", 50), Item("Carrot", 50), Item("CarrotSeeds", 100)
        };
        prefabs.Add(Chest("piece_chest_wood", 5, 2, Container.PrivacySetting.Public, Find(prefabs, "Wood"), 10));
        prefabs.Add(Chest("piece_chest_private", 3, 2, Container.PrivacySetting.Private, Find(prefabs, "Wood"), 12));
        GameObject ward = Template("guard_stone");
        ward.AddComponent<Piece>().m_name = "$piece_guardstone";
        ward.AddComponent<PrivateArea>();
        ward.AddComponent<WearNTear>();
        prefabs.Add(ward);
        GameObject player = Template("Player", false);
        player.AddComponent<Player>();
        prefabs.Add(player);
        GameObject boar = Template("Boar");
        boar.AddComponent<Humanoid>();
        boar.AddComponent<ZSyncAnimation>();
        boar.AddComponent<MonsterAI>().m_consumeItems.Add(Find(prefabs, "Carrot").GetComponent<ItemDrop>());
        prefabs.Add(boar);
        RegisterCraftingPrefabs(prefabs);
        return prefabs;
    }

    static partial void RegisterCraftingPrefabs(List<GameObject> prefabs);

    /// <summary>An inactive template with its network view; its components wake only in copies.</summary>
    public static GameObject Template(string name, bool persistent = true)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>().m_persistent = persistent;
        return prefab;
    }

    public static GameObject Item(string name, int maxStack)
    {
        GameObject prefab = Template(name);
        prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<Collider>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        // Every name here is $item_ plus the lowercase prefab name, so RawMeat gets $item_rawmeat.
        // The game names that item $item_boar_meat.
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = maxStack };
        drop.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }

    public static GameObject Find(List<GameObject> prefabs, string name) => prefabs.First(p => p.name == name);

    private static GameObject Chest(string name, int width, int height, Container.PrivacySetting privacy, GameObject material, int amount)
    {
        GameObject prefab = Template(name);
        prefab.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = material.GetComponent<ItemDrop>(), m_amount = amount } };
        prefab.AddComponent<WearNTear>();
        Container container = prefab.AddComponent<Container>();
        container.m_width = width;
        container.m_height = height;
        container.m_privacy = privacy;
        return prefab;
    }
}
