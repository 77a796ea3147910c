/*
 * Lets four station interactions fetch one missing item from nearby containers. A Prepare call acts
 * only for the local player, with the matching setting on and none of the needed items in the bag:
 * it picks the first needed item that an accessible container near the station holds, stages a
 * one-item server request for it, and re-invokes the original interaction once the item arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RunicCrafting.Domain;
using UnityEngine;

namespace RunicCrafting.Integration;

internal static class ManualInteractionRuntime
{
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception exception) { Plugin.Log?.LogError("Nearby interaction preparation failed: " + exception); }
    }

    /// <summary>
    /// The resumed call is skipped once the station is gone or the user is no longer the local
    /// player, and runs inside Guard like the preparation.
    /// </summary>
    internal static Action Resume(object instance, Humanoid user, MethodBase original, object[] args) => () =>
    {
        if (instance as UnityEngine.Object != null && user != null && user == Player.m_localPlayer) Guard(() => original.Invoke(instance, args));
    };

    internal static void PrepareCooking(CookingStation station, Humanoid user, Action resume)
    {
        if (Configuration.CookFromContainers.Value) Fetch(station, user, station.m_conversion.Where(c => c != null && c.m_from != null).Select(c => ValheimReflection.ResourceId(c.m_from)), resume);
    }

    // An item handed over by the switch means the player chose what to use, so nothing is fetched.
    internal static void PrepareCookingFuel(CookingStation station, Humanoid user, ItemDrop.ItemData item, Action resume)
    {
        if (item == null && Configuration.RefuelFromContainers.Value) Fetch(station, user, new[] { ValheimReflection.ResourceId(station.m_fuelItem) }, resume);
    }

    internal static void PrepareSmelterFuel(Smelter smelter, Humanoid user, ItemDrop.ItemData item, Action resume)
    {
        if (item == null && Configuration.RefuelFromContainers.Value) Fetch(smelter, user, new[] { ValheimReflection.ResourceId(smelter.m_fuelItem) }, resume);
    }

    // A held interaction repeats every frame; only a fresh press fetches.
    internal static void PrepareFire(Fireplace fireplace, Humanoid user, bool hold, bool alt, float lastUseTime, Action resume)
    {
        if (!hold && Configuration.RefuelFromContainers.Value) Fetch(fireplace, user, new[] { ValheimReflection.ResourceId(fireplace.m_fuelItem) }, resume);
    }

    static void Fetch(Component station, Humanoid user, IEnumerable<string> needed, Action resume)
    {
        Player player = user as Player;
        string[] ids = needed.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToArray();
        if (player == null || player != Player.m_localPlayer || !Configuration.Enabled.Value || ids.Length == 0 || ids.Any(id => ValheimReflection.CountRequirementItems(player.GetInventory(), id) > 0)) return;
        ZDO zdo = ValheimReflection.StationZdo(station);
        if (zdo == null) return;
        var nearby = new ContainerQueryRuntime(new WorkshopAccessRuntime()).ResolveSources(player, zdo, zdo.GetPosition(), Configuration.SafeInteractionRange, ids.Select(id => new MaterialRequirement(id, 1)).ToArray(), "runic.crafting.nearby-interaction", false, out _, true, false).Select(s => s.Snapshot()).ToArray();
        string item = ids.FirstOrDefault(id => nearby.Any(s => s.Available(id) > 0));
        if (item != null) AuthorityCraftExecution.Stage(player, zdo.m_uid, 2, new[] { new MaterialRequirement(item, 1) }, resume);
    }
}
