/*
 * How RunicCrafting names and counts the game's items. A resource id is an item's prefab name, so the
 * requirement's ItemDrop and an inventory item's drop prefab give the same id. The inventory's change
 * notification is private in the game and is reached by reflection.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunicCrafting.Domain;

internal static class ValheimReflection
{
    static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

    internal static string ResourceId(ItemDrop item) => item == null ? "" : item.gameObject.name;

    // Equipped items are never counted or taken as materials.
    internal static bool IsUsableRequirementItem(ItemDrop.ItemData item, string resourceId) =>
        item != null && !item.m_equipped && item.m_stack > 0 && item.m_dropPrefab != null && item.m_dropPrefab.name == resourceId;

    internal static int CountRequirementItems(Inventory inventory, string resourceId) =>
        inventory == null ? 0 : inventory.GetAllItems().Where(x => IsUsableRequirementItem(x, resourceId)).Sum(x => x.m_stack);

    internal static ZDO StationZdo(Component station) => station == null ? null : station.GetComponent<ZNetView>()?.GetZDO();

    internal static void NotifyInventoryChanged(Inventory inventory) => Changed.Invoke(inventory, new object[] { false, false });
}
