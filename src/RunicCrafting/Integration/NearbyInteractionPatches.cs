/*
 * Intercepts four station interactions (cooking, oven fuel, smelter fuel and fireplace use) with
 * prefixes that act only when the original method is still going to run. Each prefix passes the
 * station, the user and the call details to ManualInteractionRuntime inside Guard. None of them
 * returns a value, so none can skip the original call itself.
 */
using HarmonyLib;
using UnityEngine;

namespace RunicCrafting.Integration;

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract), new System.Type[] { typeof(Humanoid) })]
internal static class NearbyCookingInteractionPatch
{
    // Priority.Last makes this prefix run after other prefixes, so __runOriginal reflects whether
    // one of them already skipped the original; preparation happens only when the original will
    // still run.
    [HarmonyPriority(Priority.Last)]
    static void Prefix(CookingStation __instance, Humanoid user, bool __runOriginal, System.Reflection.MethodBase __originalMethod, object[] __args)
    {
        if (__runOriginal)
        {
            // Resume is evaluated before PrepareCooking and is given the original method and the
            // live argument array; the whole chain runs inside Guard.
            ManualInteractionRuntime.Guard(() => ManualInteractionRuntime.PrepareCooking(__instance, user, ManualInteractionRuntime.Resume(__instance, user, __originalMethod, __args)));
        }
    }
}

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch), new System.Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
internal static class NearbyOvenFuelPatch
{
    [HarmonyPriority(Priority.Last)]
    static void Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal, System.Reflection.MethodBase __originalMethod, object[] __args)
    {
        if (__runOriginal)
        {
            // Unlike the cooking patch, this one also forwards the fuel item that the switch
            // supplied.
            ManualInteractionRuntime.Guard(() => ManualInteractionRuntime.PrepareCookingFuel(__instance, user, item, ManualInteractionRuntime.Resume(__instance, user, __originalMethod, __args)));
        }
    }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel), new System.Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
internal static class NearbySmelterFuelPatch
{
    [HarmonyPriority(Priority.Last)]
    static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal, System.Reflection.MethodBase __originalMethod, object[] __args)
    {
        if (__runOriginal)
        {
            ManualInteractionRuntime.Guard(() => ManualInteractionRuntime.PrepareSmelterFuel(__instance, user, item, ManualInteractionRuntime.Resume(__instance, user, __originalMethod, __args)));
        }
    }
}

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact), new System.Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
internal static class NearbyFireFuelPatch
{
    // ___m_lastUseTime is Harmony's injected copy of the fireplace's private field, read as it
    // stands before the original Interact runs, and forwarded with hold and alt.
    [HarmonyPriority(Priority.Last)]
    static void Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, float ___m_lastUseTime, bool __runOriginal, System.Reflection.MethodBase __originalMethod, object[] __args)
    {
        if (__runOriginal)
        {
            ManualInteractionRuntime.Guard(() => ManualInteractionRuntime.PrepareFire(__instance, user, hold, alt, ___m_lastUseTime, ManualInteractionRuntime.Resume(__instance, user, __originalMethod, __args)));
        }
    }
}
