// Stand-in for the Valharvest mod: its plug-in adds an empty bottle and a bottled item to the game
// and patches Player.ConsumeResources, so each bottled item ("Bottled..." prefab) a recipe or piece
// uses up gives the player an empty bottle back.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Valharvest
{
    [BepInPlugin("Valharvest", "Valharvest", "1.0.0")]
    public class ValharvestPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (string name in new[] { Scripts.ReturnEmptyBottle.EmptyBottle, "BottledWater" })
                if (!StandInPrefabs.All.Exists(p => p.name == name)) StandInPrefabs.All.Add(StandInPrefabs.Item(name, 20));
            new Harmony("Valharvest").PatchAll(typeof(ValharvestPlugin).Assembly);
        }
    }
}

namespace Valharvest.Scripts
{
    public static class ReturnEmptyBottle
    {
        public const string EmptyBottle = "EmptyBottle";

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        public static class ConsumeResourcesPatch
        {
            public static void Prefix(Player __instance, IEnumerable<Piece.Requirement> __0, int __1)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(EmptyBottle);
                foreach (Piece.Requirement requirement in __0)
                {
                    int amount = requirement.m_resItem == null || !requirement.m_resItem.name.StartsWith("Bottled") ? 0 : requirement.GetAmount(__1);
                    if (amount <= 0 || prefab == null) continue;
                    ItemDrop.ItemData bottle = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    bottle.m_stack = amount;
                    if (!__instance.GetInventory().AddItem(bottle)) ItemDrop.DropItem(bottle, amount, __instance.transform.position + Vector3.up, Quaternion.identity);
                }
            }
        }
    }
}
