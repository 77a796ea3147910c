/*
 * Decides when a craft or a placement goes through the server's material reservation. The game's
 * recipe check passes a craft at a station when the player's inventory and the accessible
 * containers in the station's range cover it, counted as the previews count them. A press that
 * starts a craft the inventory cannot cover sends the request during the crafting animation, which
 * then owns the craft: it is made once the animation has ended and the materials have arrived. A
 * DoCrafting reached without such an intent is remembered and sent at the game's output-capacity
 * check, only when the output fits; the delivery later re-runs DoCrafting, and the reservation-aware
 * consumption then draws from the player's inventory and the delivered store. A placement check
 * that failed while the player lacked the selected piece's materials starts a building reservation
 * when UpdatePlacement ends; once the reserved store is exposed, the game's checks count it too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RunicAutomation.Operations;
using RunicCrafting.Domain;
using UnityEngine;

namespace RunicCrafting.Integration;

internal static class CraftingRuntime
{
    sealed class PendingCraft
    {
        internal InventoryGui Gui;
        internal Player Player;
        internal Recipe Recipe;
        internal ItemDrop.ItemData Upgrade;
        internal bool Multi;
        internal int Amount;
        internal CraftingStation Station;
        internal MaterialRequirement[] Requirements;
    }
    static PendingCraft pending;
    /// <summary>
    /// The panel of a craft that a delivery is running; it is refreshed once that craft finishes.
    /// </summary>
    static InventoryGui delivered;
    static Player placementFailed;
    static bool placing;

    internal static bool BeforeCraft(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData upgrade, bool multi, int amount)
    {
        pending = null;
        // A craft that a delivery runs crafts natively; BeforeVanillaConsume routes its consumption.
        if (AuthorityCraftExecution.Active) { delivered = gui; return true; }
        // A craft whose request runs during the animation is made by its intent, not now.
        if (AuthorityCraftExecution.ReachAnimationBoundary(gui, player)) return false;
        pending = Shortfall(gui, player, recipe, upgrade, multi, amount);
        return true;
    }

    /// <summary>
    /// OnCraftPressed's postfix: a press that started a craft the inventory cannot cover sends the
    /// request while the crafting animation runs.
    /// </summary>
    internal static void CraftStarted(InventoryGui gui, Recipe recipe, ItemDrop.ItemData upgrade, bool multi, int amount)
    {
        var craft = Shortfall(gui, Player.m_localPlayer, recipe, upgrade, multi, amount);
        if (craft != null) AuthorityCraftExecution.BeginDuringAnimation(gui, craft.Player, recipe, upgrade, multi, amount, craft.Station, craft.Requirements);
    }

    /// <summary>
    /// The craft when it goes through the server's reservation and the player's inventory does not
    /// cover it; null when the game crafts it alone.
    /// </summary>
    static PendingCraft Shortfall(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData upgrade, bool multi, int amount)
    {
        CraftingStation station = Routed(player, recipe);
        if (station == null) return null;
        // An upgrade needs the next quality level's amounts, and a multi-craft multiplies them.
        var requirements = Requirements(recipe.m_resources, upgrade == null ? 1 : upgrade.m_quality + 1, multi ? Math.Max(1, amount) : 1);
        if (requirements.All(r => ValheimReflection.CountRequirementItems(player.GetInventory(), r.ResourceId) >= r.Quantity)) return null;
        return new PendingCraft { Gui = gui, Player = player, Recipe = recipe, Upgrade = upgrade, Multi = multi, Amount = amount, Station = station, Requirements = requirements };
    }

    /// <summary>The station of a craft that may draw from nearby containers, or null.</summary>
    static CraftingStation Routed(Player player, Recipe recipe)
    {
        CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
        return recipe == null || station == null || player != Player.m_localPlayer || player.NoCostCheat() || !Configuration.Enabled.Value || !Configuration.CraftFromContainers.Value || !InventoryOperationNetwork.Ready ? null : station;
    }

    /// <summary>
    /// The game's recipe check counts only the bag. While reserved materials are active the reserved
    /// store counts too; otherwise a craft that may draw from nearby containers counts the accessible
    /// ones in the station's range, as the server plans them and the previews count them.
    /// </summary>
    internal static bool CoveredNearby(Player player, Recipe recipe, int qualityLevel, int amount)
    {
        var requirements = Requirements(recipe.m_resources, qualityLevel, amount);
        if (AuthorityCraftExecution.Active) return Covered(AuthorityCraftExecution.Sources(player, requirements), requirements);
        CraftingStation station = Routed(player, recipe);
        ZDO zdo = ValheimReflection.StationZdo(station);
        if (zdo == null) return false;
        float range = Math.Max(1, Math.Min(Configuration.SafeRangeCap, AuthorityStationRange.Resolve(zdo, station)));
        return Covered(new ContainerQueryRuntime(new WorkshopAccessRuntime()).ResolveSources(player, zdo, zdo.GetPosition(), range, requirements, "runic.crafting.craft-preview", true, out _, true, true), requirements);
    }

    static bool Covered(IEnumerable<IMutableMaterialSource> sources, MaterialRequirement[] requirements)
    {
        var snapshots = sources.Select(s => s.Snapshot()).ToArray();
        return requirements.All(r => snapshots.Sum(s => s.Available(r.ResourceId)) >= r.Quantity);
    }

    internal static bool AfterCraftCapacityCheck(Inventory inventory, GameObject prefab, bool fits)
    {
        var craft = pending;
        if (craft == null || inventory != craft.Player.GetInventory() || craft.Recipe.m_item == null || prefab != craft.Recipe.m_item.gameObject) return fits;
        pending = null;
        // Begin answers false once it has sent a request, so the game reports no room and crafts
        // nothing yet; true means nothing was missing after all.
        return fits && AuthorityCraftExecution.Begin(craft.Gui, craft.Player, craft.Recipe, craft.Upgrade, craft.Multi, craft.Amount, craft.Station, craft.Requirements);
    }

    internal static void CancelPendingCraft() => pending = null;

    internal static void FinishCraft(Exception error)
    {
        pending = null;
        var gui = delivered; delivered = null;
        if (gui != null && error == null) PostCraftRefreshRuntime.Refresh(gui);
    }

    /// <summary>
    /// Returns true to let the native consumption run. While reserved materials are active, it takes
    /// the requirement from the player's inventory first and then the reserved store, after checking
    /// that together they cover all of it.
    /// </summary>
    internal static bool BeforeVanillaConsume(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        if (!AuthorityCraftExecution.Active) return true;
        var needed = Requirements(requirements, qualityLevel, multiplier);
        var sources = AuthorityCraftExecution.Sources(player, needed).OrderBy(s => s.Kind).ThenBy(s => s.Priority).ToArray();
        var snapshots = sources.Select(s => s.Snapshot()).ToArray();
        foreach (var requirement in needed)
            if (snapshots.Sum(s => s.Available(requirement.ResourceId)) < requirement.Quantity) throw new InvalidOperationException("Reserved materials do not cover " + requirement.ResourceId);
        foreach (var requirement in needed)
        {
            int remaining = requirement.Quantity;
            foreach (var source in sources)
            {
                if (remaining == 0) break;
                int taken = source.Remove(requirement.ResourceId, remaining); remaining -= taken;
                if (taken > 0) CraftingDiagnostics.TraceAction("reserved-consumption", source.Id, requirement.ResourceId + " x" + taken);
            }
        }
        return false;
    }

    internal static void BeginPlacementScope() { placementFailed = null; placing = true; }

    internal static void FinishPlacementScope(Exception error)
    {
        Player player = placementFailed; placementFailed = null; placing = false;
        if (error != null || player == null || player != Player.m_localPlayer || player.NoCostCheat() || !Configuration.Enabled.Value || !Configuration.BuildFromContainers.Value || !InventoryOperationNetwork.Ready) return;
        Piece piece = player.GetSelectedPiece();
        if (piece == null) return;
        var requirements = Requirements(piece.m_resources, 0, 1);
        Inventory reserved = AuthorityBuildingExecution.Materials(player);
        if (requirements.All(r => ValheimReflection.CountRequirementItems(player.GetInventory(), r.ResourceId) + ValheimReflection.CountRequirementItems(reserved, r.ResourceId) >= r.Quantity)) return;
        ZDOID station = ZDOID.None;
        if (piece.m_craftingStation != null) { if (!BuildStation(player, piece.m_craftingStation, out station)) return; }
        else if (!Configuration.StationlessBuildFromContainers.Value) return;
        AuthorityBuildingExecution.Begin(player, piece, station, requirements);
    }

    /// <summary>
    /// True when the exposed reserved store and the bag together cover the piece and its station is
    /// in range, so the game's placement check lets a reserved placement through. A failed check of
    /// the selected piece during placement marks the shortfall for FinishPlacementScope.
    /// </summary>
    internal static bool CoveredByReserved(Player player, Piece piece)
    {
        if (piece == null) return false;
        var requirements = Requirements(piece.m_resources, 0, 1);
        if (AuthorityCraftExecution.Active && Covered(AuthorityCraftExecution.Sources(player, requirements), requirements) && (piece.m_craftingStation == null || BuildStation(player, piece.m_craftingStation, out _))) return true;
        if (placing && piece == player.GetSelectedPiece()) placementFailed = player;
        return false;
    }

    internal static void OnConfigurationChanged() => UiPreviewCache.Invalidate();

    /// <summary>
    /// The nearest station of the wanted kind whose resolved build range covers the player; without
    /// one the game refuses the piece anyway. The search stops at 100 m, the access ceiling.
    /// </summary>
    static bool BuildStation(Player player, CraftingStation wanted, out ZDOID station)
    {
        Vector3 at = player.transform.position; station = ZDOID.None;
        foreach (ZDO zdo in NetworkInventoryAccess.Nearby(at, 100f).OrderBy(z => (z.GetPosition() - at).sqrMagnitude))
        {
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab()); var descriptor = prefab == null ? null : prefab.GetComponent<CraftingStation>();
            if (descriptor == null || descriptor.m_name != wanted.m_name || Vector3.Distance(zdo.GetPosition(), at) > AuthorityStationRange.Resolve(zdo, descriptor)) continue;
            station = zdo.m_uid; return true;
        }
        return false;
    }

    /// <summary>
    /// Requirements with the same item are summed into one entry, and zero amounts are dropped.
    /// </summary>
    static MaterialRequirement[] Requirements(Piece.Requirement[] requirements, int qualityLevel, int multiplier) =>
        (requirements ?? Array.Empty<Piece.Requirement>()).Where(r => r != null && r.m_resItem != null)
            .GroupBy(r => ValheimReflection.ResourceId(r.m_resItem), StringComparer.Ordinal)
            .Select(g => new MaterialRequirement(g.Key, g.Sum(r => r.GetAmount(qualityLevel)) * multiplier)).Where(r => r.Quantity > 0).ToArray();
}

/// <summary>
/// The game's placement check counts only the bag; a failed check is passed when the reserved store
/// covers the rest.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class ReservedRequirementsPatch
{
    static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result) { if (!__result && mode == Player.RequirementMode.CanBuild) __result = CraftingRuntime.CoveredByReserved(__instance, piece); }
}

/// <summary>
/// The game's recipe check counts only the bag; a failed check is passed when nearby or reserved
/// materials cover the rest. A check with discover stays the game's.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
internal static class NearbyRecipeRequirementsPatch
{
    static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result) { if (!__result && !discover) __result = CraftingRuntime.CoveredNearby(__instance, recipe, qualityLevel, amount); }
}

/// <summary>
/// A press that starts a craft (its timer at zero) may send the request during the animation.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
internal static class CraftPressedPatch
{
    static void Postfix(InventoryGui __instance, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount, float ___m_craftTimer) { if (___m_craftTimer == 0f) CraftingRuntime.CraftStarted(__instance, ___m_craftRecipe, ___m_craftUpgradeItem, ___m_multiCrafting, ___m_multiCraftAmount); }
}

/// <summary>
/// The crafting animation: each frame a changed selection reaches the craft's intent, and the
/// animation's end calls DoCrafting through NativeAnimationCompleted, which marks the boundary.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
internal static class CraftAnimationPatch
{
    static readonly System.Reflection.MethodInfo DoCrafting = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting), new[] { typeof(Player) });
    static void Prefix(InventoryGui __instance) => AuthorityCraftExecution.SelectionChanged(__instance);
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> values = new(instructions);
        // The static replacement takes the panel as its first parameter, as ReservedConsumptionCallPatch's does.
        foreach (CodeInstruction instruction in values.Where(i => i.Calls(DoCrafting))) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = AccessTools.Method(typeof(AuthorityCraftExecution), nameof(AuthorityCraftExecution.NativeAnimationCompleted)); }
        return values;
    }
}

internal static class PostCraftRefreshRuntime
{
    static readonly System.Reflection.MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
    /// <summary>
    /// True only while the crafting panel is refreshed after a craft that a delivery completed.
    /// </summary>
    internal static bool Refreshing { get; private set; }

    internal static void Refresh(InventoryGui gui)
    {
        Refreshing = true;
        try { UpdateCraftingPanel.Invoke(gui, new object[] { false }); }
        finally { Refreshing = false; }
    }
}

internal static class CraftingDiagnostics
{
    internal static void TraceAction(string action, string stage, string detail) => Plugin.Log?.LogDebug($"{action}: {stage} ({detail})");
}
