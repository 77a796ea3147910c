/*
 * Routes crafting and build placement through CraftingRuntime. A prefix and finalizer bracket each
 * DoCrafting call, and a postfix overrides the capacity check. A transpiler swaps every resource
 * consumption call in crafting and placement for a reservation-aware one, and a scope wraps
 * UpdatePlacement. Failure paths log and fail closed by skipping, cancelling or reporting no room,
 * while finalizers pass exceptions through unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace RunicCrafting.Integration;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class InventoryGuiDoCraftingPatch
{
    [HarmonyPriority(Priority.Last), HarmonyAfter("lannenex.RunicInventory")]
    static bool Prefix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount, out bool __state)
    {
        // __state records whether this call starts a craft; during a post-craft refresh,
        // DoCrafting is skipped entirely and the finalizer leaves FinishCraft alone.
        __state = !PostCraftRefreshRuntime.Refreshing;
        if (!__state) return false;
        // If preparation throws, the craft is finished with that exception and vanilla DoCrafting
        // is skipped, so no output is created.
        try { return CraftingRuntime.BeforeCraft(__instance, player, ___m_craftRecipe, ___m_craftUpgradeItem, ___m_multiCrafting, ___m_multiCraftAmount); }
        catch (Exception exception) { Plugin.Log?.LogError("Craft preparation failed closed before output creation: " + exception); CraftingRuntime.FinishCraft(exception); return false; }
    }
    /// <summary>
    /// This runs after DoCrafting whether or not it threw; returning the exception unchanged lets
    /// it propagate.
    /// </summary>
    static Exception? Finalizer(Exception? __exception, bool __state) { if (__state) CraftingRuntime.FinishCraft(__exception); return __exception; }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[] { typeof(GameObject), typeof(int) })]
internal static class InventoryCanAddCraftOutputPatch
{
    static void Postfix(Inventory __instance, GameObject prefab, ref bool __result)
    {
        // On any exception the pending craft is cancelled and the inventory is reported full, so
        // crafting stops at this check.
        try { __result = CraftingRuntime.AfterCraftCapacityCheck(__instance, prefab, __result); }
        catch (Exception exception) { Plugin.Log?.LogError("Craft reservation failed closed at the vanilla capacity check: " + exception); CraftingRuntime.CancelPendingCraft(); __result = false; }
    }
}

[HarmonyPatch]
internal static class ReservedConsumptionCallPatch
{
    static readonly MethodInfo Consume = AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources), new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) });
    static readonly MethodInfo ConsumeOnce = AccessTools.Method(typeof(ReservedConsumptionCallPatch), nameof(ConsumeReservedOrNative));
    /// <summary>
    /// The lookup runs on first use and searches every loaded assembly for that nested type; it
    /// stays null when the type is absent, which skips the fallback below.
    /// </summary>
    static readonly System.Lazy<MethodInfo?> ReturnBottle = new(() => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Valharvest.Scripts.ReturnEmptyBottle+ConsumeResourcesPatch", false)).FirstOrDefault(t => t != null) is { } type ? AccessTools.Method(type, "Prefix", new Type[] { typeof(Player), typeof(IEnumerable<Piece.Requirement>), typeof(int) }) : null);
    static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement)); yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting), new Type[] { typeof(Player) }); }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> values = new(instructions); int replaced = 0;
        // The static replacement takes the player as its first parameter, so the stack layout of
        // the instance call still fits and only the opcode changes to a plain call.
        foreach (CodeInstruction instruction in values) if (instruction.Calls(Consume)) { instruction.opcode = OpCodes.Call; instruction.operand = ConsumeOnce; replaced++; }
        // Throwing here makes patching fail instead of leaving a consumption call unrouted.
        if (replaced == 0) throw new MissingMethodException(__originalMethod.DeclaringType.FullName + "." + __originalMethod.Name + " has no audited ConsumeResources call.");
        return values;
    }
    static void ConsumeReservedOrNative(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        // Vanilla consumption runs only when BeforeVanillaConsume allows it; otherwise the
        // external prefix, if one was found, is invoked with the requirement array as its
        // enumerable.
        if (CraftingRuntime.BeforeVanillaConsume(player, requirements, qualityLevel, itemQuality, multiplier)) player.ConsumeResources(requirements, qualityLevel, itemQuality, multiplier);
        else ReturnBottle.Value?.Invoke(null, new object?[] { player, requirements, qualityLevel });
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
internal static class PlayerUpdatePlacementPatch
{
    static void Prefix(Player __instance, bool takeInput)
    {
        AuthorityBuildingExecution.Enter(__instance, takeInput);
        CraftingRuntime.BeginPlacementScope();
    }
    static Exception? Finalizer(Player __instance, Exception? __exception)
    {
        // Exit sits in finally so it still runs when FinishPlacementScope throws, matching every
        // Enter from the prefix.
        try { CraftingRuntime.FinishPlacementScope(__exception); }
        finally { AuthorityBuildingExecution.Exit(__instance); }
        return __exception;
    }
}
