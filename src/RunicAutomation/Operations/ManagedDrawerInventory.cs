/*
 * Models an item drawer as a one-slot Inventory holding at most one stack of a single assigned
 * prefab. The assignment and capacity live beside the inventory in a weak table, not in its items.
 * Create builds these inventories and checks every quantity that enters. Save and Load convert
 * them to a schema-tagged envelope of assignment, capacity and count, while ReadNative and
 * NativePayload convert between that model and the plugin's base64 items string. CapacityFor, Add
 * and Validate admit only stacks identical to their prefab's defaults, because the stored form
 * keeps nothing but a prefab name and a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;


namespace RunicAutomation.Operations;

internal static class ManagedDrawerInventory
{
    /// <summary>
    /// Leading int of the Save envelope; Load refuses bytes that do not start with it.
    /// </summary>
    internal const int Schema = -184723901;

    /// <summary>
    /// Maps each inventory to its (assignment, capacity). The table is fetched from SharedState by
    /// key so every caller sees the same one, and its weak keys let entries go once an inventory is
    /// collected.
    /// </summary>
    private static ConditionalWeakTable<Inventory, Tuple<string, int>> Shapes =>
        SharedState.Get("operations.drawer-shapes.v1",
            () => new ConditionalWeakTable<Inventory, Tuple<string, int>>());

    /// <summary>
    /// Requires an exact match of type name and assembly name, so subclasses or same-named types
    /// elsewhere do not count as drawers.
    /// </summary>
    internal static bool IsDrawer(Container container) =>
        container != null && container.GetType().FullName == "DrawerContainer" &&
        container.GetType().Assembly.GetName().Name == "itemdrawers";

    /// <summary>
    /// True only for inventories made by Create or given a shape through CopyShape.
    /// </summary>
    internal static bool IsDrawer(Inventory inventory) =>
        inventory != null && Shapes.TryGetValue(inventory, out _);

    /// <summary>
    /// Splits the list on commas, semicolons and line breaks, ignores blanks and the * entry, and
    /// compares each id's stable hash with the ZDO's prefab. For example, "Wood; *" tests only the
    /// hash of Wood.
    /// </summary>
    internal static bool Listed(ZDO zdo, string ids) =>
        (ids ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(id => id.Trim().Length > 0 && id.Trim() != "*" &&
                       id.Trim().GetStableHashCode() == zdo.GetPrefab());

    /// <summary>
    /// Returns an empty string both for an unassigned drawer and for an inventory with no shape.
    /// </summary>
    internal static string Assignment(Inventory inventory) =>
        Shapes.TryGetValue(inventory, out var state) ? state.Item1 : "";

    /// <summary>
    /// Read from the plugin's static MaxItems on every access. It is 0 when the plugin or the
    /// property is missing, and Create rejects 0 as a capacity.
    /// </summary>
    internal static int Maximum => (int?)AccessTools.Property(
        Type.GetType("itemdrawers.ItemDrawerPlugin, itemdrawers", false), "MaxItems")
        ?.GetValue(null) ?? 0;

    /// <summary>
    /// A count of 0 with an assignment means an assigned but empty drawer, while an empty
    /// assignment requires a count of 0. The item is added straight to the list, bypassing
    /// Inventory's add rules, so the single slot can hold far more than a normal stack.
    /// </summary>
    internal static Inventory Create(string assignment, int count, int capacity)
    {
        if (capacity < 1 || count < 0 || count > capacity ||
            assignment.Length > 128 || (assignment.Length == 0 && count != 0))
            throw new System.IO.InvalidDataException("Invalid drawer quantity or capacity");

        var inventory = new Inventory("Runic drawer", null, 1, 1);
        Shapes.Add(inventory, Tuple.Create(assignment, capacity));
        if (count > 0)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(assignment);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) throw new System.IO.InvalidDataException("Drawer assignment is unavailable");
            // After cloning, the item gets its own SharedData copy. Setting m_maxStackSize to the
            // capacity (for example 500) then changes only this item, not the SharedData object
            // the clone came with.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = count;
            item.m_gridPos = Vector2i.zero;
            item.m_shared = (ItemDrop.ItemData.SharedData)
                AccessTools.Method(typeof(object), "MemberwiseClone")
                    .Invoke(item.m_shared, null);
            item.m_shared.m_maxStackSize = capacity;
            inventory.GetAllItems().Add(item);
        }
        return inventory;
    }

    // Native diagnostic/UI representation remains zstring + stack. Assignment
    // capacity is expressed by a filtered same-item stack of that capacity.
    internal static byte[] ReadNative(ZDO zdo)
    {
        // The native form is a base64 ZPackage: int 0, the assignment, and a count only when
        // assigned. An empty or missing string means an unassigned, empty drawer. Capacity is not
        // stored natively and comes from the current Maximum, and strings longer than 16384 are
        // refused before decoding.
        var encoded = zdo.GetString("items", "");
        var assignment = "";
        var count = 0;
        if (encoded.Length > 16384)
            throw new System.IO.InvalidDataException("Drawer snapshot too large");
        if (encoded.Length > 0)
        {
            var pkg = new ZPackage(encoded);
            if (pkg.ReadInt() != 0) throw new System.IO.InvalidDataException("Unknown drawer schema");
            assignment = pkg.ReadString();
            if (assignment.Length > 0) count = pkg.ReadInt();
            OperationPacket.End(pkg);
        }
        // Building the result through Create and Save means ZDO data passes the same limits as any
        // other drawer.
        return Save(Create(assignment, count, Maximum));
    }

    /// <summary>
    /// Reverses ReadNative's parsing. After Validate it writes 0, the assignment and, if assigned,
    /// the total count: Wood holding 120 gives 0, "Wood", 120. Capacity is dropped.
    /// </summary>
    internal static string NativePayload(Inventory inventory)
    {
        Validate(inventory);
        var pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(Assignment(inventory));
        if (Assignment(inventory).Length > 0)
            pkg.Write(inventory.GetAllItems().Sum(i => i.m_stack));
        return pkg.GetBase64();
    }

    /// <summary>
    /// The envelope layout is Schema, assignment, capacity, count, and Load reads it back in that
    /// order. An inventory without a shape throws.
    /// </summary>
    internal static byte[] Save(Inventory inventory)
    {
        Validate(inventory);
        var shape = Shapes.GetValue(inventory, _ => throw new InvalidOperationException());
        var pkg = new ZPackage();
        pkg.Write(Schema);
        pkg.Write(shape.Item1);
        pkg.Write(shape.Item2);
        pkg.Write(inventory.GetAllItems().Sum(i => i.m_stack));
        return pkg.GetArray();
    }

    /// <summary>
    /// Going through Create means a decoded envelope faces the same checks as a new drawer and gets
    /// a fresh shape entry.
    /// </summary>
    internal static Inventory Load(byte[] bytes)
    {
        var pkg = new ZPackage(bytes);
        if (pkg.ReadInt() != Schema) throw new System.IO.InvalidDataException("Unknown drawer envelope");
        var assignment = pkg.ReadString();
        var capacity = pkg.ReadInt();
        var count = pkg.ReadInt();
        OperationPacket.End(pkg);
        return Create(assignment, count, capacity);
    }

    /// <summary>
    /// The old entry is removed first because ConditionalWeakTable.Add throws on a key that already
    /// exists. A source with no shape leaves the target unchanged.
    /// </summary>
    internal static void CopyShape(Inventory source, Inventory target)
    {
        if (Shapes.TryGetValue(source, out var shape))
        {
            Shapes.Remove(target);
            Shapes.Add(target, shape);
        }
    }

    /// <summary>
    /// True only for stackable items that are neither cheated nor quest items and whose quality,
    /// variant, world level, crafter and custom data all equal the prefab's defaults. Anything else
    /// would be lost, since the drawer keeps only a name and a count. A null item, or one without a
    /// drop prefab, gives false.
    /// </summary>
    internal static bool Representable(ItemDrop.ItemData item)
    {
        var canonical = item?.m_dropPrefab?.GetComponent<ItemDrop>()?.m_itemData;
        return canonical != null && canonical.m_shared.m_maxStackSize > 1 &&
            !item.m_cheated && !item.m_shared.m_questItem &&
            item.m_quality == canonical.m_quality && item.m_variant == canonical.m_variant &&
            item.m_worldLevel == canonical.m_worldLevel &&
            item.m_crafterID == canonical.m_crafterID &&
            (item.m_crafterID == 0 || (item.m_crafterName ?? "") == (canonical.m_crafterName ?? "")) &&
            (item.m_customData?.Count ?? 0) == (canonical.m_customData?.Count ?? 0) &&
            (item.m_customData == null || item.m_customData.All(p =>
                canonical.m_customData != null && canonical.m_customData.TryGetValue(p.Key, out var v) && v == p.Value));
    }

    /// <summary>
    /// Returns the free room for the item. It is 0 for an unrepresentable item or a prefab other
    /// than the assignment; otherwise it is capacity minus the stored total, so capacity 500
    /// holding 420 gives 80. An unassigned drawer offers its full room to any representable item.
    /// </summary>
    internal static int CapacityFor(Inventory inventory, ItemDrop.ItemData item)
    {
        var shape = Shapes.GetValue(inventory, _ => throw new InvalidOperationException());
        if (!Representable(item) || (shape.Item1.Length > 0 && shape.Item1 != item.m_dropPrefab.name))
            return 0;
        return shape.Item2 - inventory.GetAllItems().Sum(i => i.m_stack);
    }

    /// <summary>
    /// Rebuilds the drawer as one fresh canonical stack of the new total instead of inserting the
    /// item. It then copies the replacement's shape so the assignment becomes the item's prefab: an
    /// unassigned drawer of 500 plus 30 Wood becomes (Wood, 500) with a single stack of 30.
    /// </summary>
    internal static bool Add(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack < 1 || CapacityFor(inventory, item) < item.m_stack) return false;
        var shape = Shapes.GetValue(inventory, _ => throw new InvalidOperationException());
        var count = inventory.GetAllItems().Sum(i => i.m_stack) + item.m_stack;
        var replacement = Create(item.m_dropPrefab.name, count, shape.Item2);
        inventory.GetAllItems().Clear();
        inventory.GetAllItems().AddRange(replacement.GetAllItems());
        CopyShape(replacement, inventory);
        return true;
    }

    /// <summary>
    /// An empty inventory always passes, even when assigned. Otherwise there must be exactly one
    /// representable stack, at slot 0,0, whose prefab is the assignment and whose size lies between
    /// 1 and the capacity.
    /// </summary>
    internal static void Validate(Inventory inventory)
    {
        var shape = Shapes.GetValue(inventory, _ => throw new InvalidOperationException());
        var items = inventory.GetAllItems();
        if (items.Count > 1 || (items.Count == 1 &&
            (items[0].m_stack < 1 || items[0].m_stack > shape.Item2 ||
             items[0].m_gridPos != Vector2i.zero || items[0].m_dropPrefab?.name != shape.Item1 ||
             !Representable(items[0]))))
            throw new System.IO.InvalidDataException("Drawer contents cannot be represented without loss");
    }
}
