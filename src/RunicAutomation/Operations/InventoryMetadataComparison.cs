/*
 * Builds canonical ZPackage byte encodings of items and inventories so they can be compared byte
 * for byte. Items are sorted by grid row and then column, and custom data is sorted by ordinal
 * key, so the order of the lists and dictionaries does not matter. A crafter name is written only
 * when a crafter ID is set. ForItem leaves out grid position and stack. ForInventory and
 * ForPayload include them, and ForPayload also keeps any bytes that follow the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RunicAutomation.Operations;

internal static class InventoryMetadataComparison {
  /// <summary>
  /// Returns false if either item is null, even when both are.
  /// </summary>
  internal static bool SameItem(ItemDrop.ItemData left, ItemDrop.ItemData right)
    => left != null && right != null &&
      ForItem(left).AsSpan().SequenceEqual(ForItem(right));

  internal static byte[] ForItem(ItemDrop.ItemData item) {
    var package = new ZPackage();
    // An item without a drop prefab is encoded with prefab hash 0.
    WriteItem(package, item.m_dropPrefab?.name.GetStableHashCode() ?? 0, item, false);
    return package.GetArray();
  }

  internal static byte[] ForInventory(Inventory inventory) {
    var package = new ZPackage();
    package.Write((int)Version.Item.kJotunnVersion); package.Write(inventory.GetAllItems().Count);
    foreach (var item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y)
      .ThenBy(i => i.m_gridPos.x))
      WriteItem(package, item.m_dropPrefab?.name.GetStableHashCode() ?? 0, item, true);
    package.Write(0); return package.GetArray();
  }

  internal static byte[] ForPayload(byte[] bytes) {
    var source = new ZPackage(bytes);
    int version = source.ReadInt();
    // Payloads written under any other version are returned as an unchanged copy.
    if (version != (int)Version.Item.kJotunnVersion) return (byte[])bytes.Clone();
    int count = source.ReadUShort();
    var items = new List<(int prefab, ItemDrop.ItemData item)>();
    for (int i = 0; i < count; i++) items.Add(ItemDrop.ItemData.Load(source, (Version.Item)version));
    var package = new ZPackage();
    package.Write(version); package.Write(count);
    foreach (var entry in items.OrderBy(i => i.item.m_gridPos.y)
      .ThenBy(i => i.item.m_gridPos.x)) WriteItem(package, entry.prefab, entry.item, true);
    package.Write(bytes.Length - source.GetPos());
    for (int i = source.GetPos(); i < bytes.Length; i++) package.Write(bytes[i]);
    return package.GetArray();
  }

  private static void WriteItem(ZPackage package, int prefab, ItemDrop.ItemData item,
    bool includeSlot) {
    package.Write(prefab);
    if (includeSlot) { package.Write(item.m_gridPos.x); package.Write(item.m_gridPos.y); package.Write(item.m_stack); }
    package.Write(item.m_quality); package.Write(item.m_variant); package.Write(item.m_worldLevel);
    package.Write(item.m_crafterID); package.Write(item.m_crafterID != 0L ?
      item.m_crafterName ?? "" : "");
    package.Write(item.m_cheated);
    package.Write(item.m_customData?.Count ?? 0);
    if (item.m_customData != null) foreach (var pair in item.m_customData
      .OrderBy(p => p.Key, StringComparer.Ordinal)) { package.Write(pair.Key); package.Write(pair.Value); }
  }
}
