using HarmonyLib;
using UnityEngine;

namespace RunicAutomation.Operations;

/// Captures native chest contents before native save and load under the same fence.
[HarmonyPatch(typeof(Container), "Awake")]
internal static class NativeChestInteropAwake
{
	/// Applies these interop patches only while this component owns them.
	private static bool Prepare() => NativeChestInterop.OwnsPatches;

	/// Seeds registered native chests after vanilla container initialization.
	private static void Postfix(Container __instance) => NativeChestInterop.Seed(__instance);
}

/// <summary>
/// Lets the mod replace the native change save while a chest is fenced. When CaptureSave handles
/// it, the vanilla handler is skipped.
/// </summary>
[HarmonyPatch(typeof(Container), "OnContainerChanged")]
internal static class NativeChestInteropChanged
{
	private static bool Prepare() => NativeChestInterop.OwnsPatches;
	/// <summary>
	/// Returns false, skipping the original, only when another prefix has not already cancelled it
	/// and CaptureSave handled the save.
	/// </summary>
	private static bool Prefix(Container __instance, bool __runOriginal) => !__runOriginal || !NativeChestInterop.CaptureSave(__instance);
}

[HarmonyPatch(typeof(Container), "Save")]
internal static class NativeChestInteropSave
{
	private static bool Prepare() => NativeChestInterop.OwnsPatches;
	/// <summary>
	/// Uses the same gate as the change handler, so an explicit save cannot bypass the capture.
	/// </summary>
	private static bool Prefix(Container __instance, bool __runOriginal) => !__runOriginal || !NativeChestInterop.CaptureSave(__instance);
}

[HarmonyPatch(typeof(Container), "Load")]
internal static class NativeChestInteropLoad
{
	private static bool Prepare() => NativeChestInterop.OwnsPatches;

	/// Fences current native chest contents before vanilla replaces authority.
	private static void Prefix(Container __instance, bool __runOriginal)
	{
		// Only managed chests are fenced. A null view yields a null ZDO, which the ledger check
		// receives as given.
		if (__runOriginal && ManagedChestLedger.Managed(ContainerAuthority.View(__instance)?.GetZDO()))
			NativeChestInterop.CaptureSave(__instance);
	}

	/// Participates only after original native storage succeeds.
	private static void Postfix(Container __instance, bool __result)
	{
		// Loaded runs only when vanilla load returned true, so a failed load never republishes
		// contents.
		if (__result)
			NativeChestInterop.Loaded(__instance);
	}
}
