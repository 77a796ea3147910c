// Stand-in for the game's crafting assets: stations (a workbench and its extension, a cooking
// station, an oven, a smelter, a fire pit), a wall built at the workbench, the crafted items and
// their recipes. Added to StandInPrefabs' catalog through its RegisterCraftingPrefabs hook.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInPrefabs
{
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    /// <summary>Every recipe of the stand-in game.</summary>
    public static List<Recipe> Recipes
    {
        get
        {
            _ = All;
            return s_recipes;
        }
    }

    static partial void RegisterCraftingPrefabs(List<GameObject> prefabs)
    {
        prefabs.Add(Item("Club", 1));
        prefabs.Add(Item("Torch", 20));
        ItemDrop Of(string name) => Find(prefabs, name).GetComponent<ItemDrop>();
        Piece.Requirement[] Needs(params (string item, int amount)[] needs) =>
            needs.Select(n => new Piece.Requirement { m_resItem = Of(n.item), m_amount = n.amount }).ToArray();

        CraftingStation workbench = BuildingPiece(prefabs, "piece_workbench", "$piece_workbench").AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        workbench.m_rangeBuild = 20f;
        workbench.m_extraRangePerLevel = 4f;
        StationExtension extension = BuildingPiece(prefabs, "piece_workbench_ext1", "$piece_workbench_ext1").AddComponent<StationExtension>();
        extension.m_craftingStation = workbench;
        extension.GetComponent<Piece>().m_craftingStation = workbench;
        GameObject wall = BuildingPiece(prefabs, "wood_wall", "$piece_woodwall");
        wall.GetComponent<Piece>().m_resources = Needs(("Wood", 2));
        wall.GetComponent<Piece>().m_craftingStation = workbench;

        CookingStation cooking = BuildingPiece(prefabs, "piece_cookingstation", "$piece_cookingstation").AddComponent<CookingStation>();
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Of("RawMeat") });
        CookingStation oven = BuildingPiece(prefabs, "piece_oven", "$piece_oven").AddComponent<CookingStation>();
        // This stub's oven takes raw meat, unlike the game's stone oven, which bakes doughs and
        // uncooked dishes and does not take raw meat.
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = Of("RawMeat") });
        oven.m_fuelItem = Of("Wood");
        BuildingPiece(prefabs, "smelter", "$piece_smelter").AddComponent<Smelter>().m_fuelItem = Of("Coal");
        BuildingPiece(prefabs, "fire_pit", "$piece_firepit").AddComponent<Fireplace>().m_fuelItem = Of("Wood");

        s_recipes.Add(new Recipe { name = "Recipe_Club", m_item = Of("Club"), m_craftingStation = workbench, m_resources = Needs(("Wood", 6)) });
        s_recipes.Add(new Recipe { name = "Recipe_Torch", m_item = Of("Torch"), m_craftingStation = workbench, m_resources = Needs(("Wood", 1), ("Resin", 1)) });
    }

    // A building piece: its Piece and WearNTear, in the catalog.
    private static GameObject BuildingPiece(List<GameObject> prefabs, string name, string pieceName)
    {
        GameObject prefab = Template(name);
        prefab.AddComponent<Piece>().m_name = pieceName;
        prefab.AddComponent<WearNTear>();
        prefabs.Add(prefab);
        return prefab;
    }
}
