/*
 * The material model shared by the planners and the consumption hook. A requirement is a resource id
 * (an item prefab name) with a quantity; a source is one inventory that can be counted and drawn from
 * while it stays valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RunicCrafting.Domain;

internal readonly record struct MaterialRequirement(string ResourceId, int Quantity);

internal enum MaterialSourceKind { PlayerInventory, NearbyContainer }

internal enum WorkshopAction { StationUse, LocalMaterialUse }

internal interface IMutableMaterialSource
{
    string Id { get; }
    MaterialSourceKind Kind { get; }
    int Priority { get; }
    MaterialSnapshot Snapshot();
    /// <summary>
    /// Takes up to amount units of the resource and returns how many were taken.
    /// </summary>
    int Remove(string resourceId, int amount);
}

internal sealed class MaterialSnapshot
{
    readonly Dictionary<string, long> counts;
    internal MaterialSnapshot(Dictionary<string, long> counts) { this.counts = counts; }
    internal long Available(string resourceId) => counts.TryGetValue(resourceId, out long count) ? count : 0;
}

internal sealed class ValheimMaterialSource : IMutableMaterialSource
{
    readonly Inventory inventory;
    readonly string[] resourceIds;
    readonly Func<bool> valid;

    internal ValheimMaterialSource(string id, Inventory inventory, MaterialSourceKind kind, int priority, string[] resourceIds, Func<bool> valid)
    {
        Id = id; Kind = kind; Priority = priority;
        this.inventory = inventory; this.resourceIds = resourceIds; this.valid = valid;
    }

    public string Id { get; }
    public MaterialSourceKind Kind { get; }
    public int Priority { get; }

    // A source that is no longer valid counts and gives nothing, so a stale store is never drawn from.
    public MaterialSnapshot Snapshot()
    {
        bool usable = valid();
        return new MaterialSnapshot(resourceIds.Distinct(StringComparer.Ordinal).ToDictionary(id => id, id => usable ? (long)ValheimReflection.CountRequirementItems(inventory, id) : 0, StringComparer.Ordinal));
    }

    public int Remove(string resourceId, int amount)
    {
        if (!valid()) return 0;
        int removed = 0;
        // The matches are copied first because RemoveItem changes the list being read.
        foreach (var item in inventory.GetAllItems().Where(x => ValheimReflection.IsUsableRequirementItem(x, resourceId)).ToArray())
        {
            int take = Math.Min(amount - removed, item.m_stack);
            if (take <= 0) break;
            if (inventory.RemoveItem(item, take)) removed += take;
        }
        return removed;
    }
}
