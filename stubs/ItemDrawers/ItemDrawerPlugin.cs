// Stand-in for the ItemDrawers mod's plug-in: its settings (capacity, pulling of nearby ground
// items and their radius), the drawer piece it adds to the game, and its one patch, which lets a
// drawer being taken down drop what it holds.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace itemdrawers
{
    [BepInPlugin("itemdrawers", "ItemDrawers", "1.0.0")]
    public class ItemDrawerPlugin : BaseUnityPlugin
    {
        public const string DrawerPrefab = "piece_drawer";

        public static int MaxItems { get; set; } = 999;
        public static bool RetreiveEnabled { get; set; } = true;
        public static float RetreiveRadius { get; set; } = 5f;

        private void Awake()
        {
            if (!StandInPrefabs.All.Exists(p => p.name == DrawerPrefab))
            {
                GameObject prefab = StandInPrefabs.Template(DrawerPrefab);
                prefab.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = StandInPrefabs.Find(StandInPrefabs.All, "Wood").GetComponent<ItemDrop>(), m_amount = 4 } };
                prefab.AddComponent<WearNTear>();
                DrawerContainer drawer = prefab.AddComponent<DrawerContainer>();
                drawer.m_name = "Drawer";
                drawer.m_width = drawer.m_height = 1;
                StandInPrefabs.All.Add(prefab);
            }
            new Harmony("itemdrawers").PatchAll(typeof(ItemDrawerPlugin).Assembly);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
    internal static class DrawerDestroyedPatch
    {
        private static void Postfix(Container __instance) => (__instance as DrawerContainer)?.OnDestroyed_Drawer();
    }
}
