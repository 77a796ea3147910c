/*
 * The RunicCrafting plug-in. Awake binds the settings, registers this module with the shared
 * operation network, registers the server's material planner and the character delivery processor,
 * then applies this assembly's Harmony patches. Update ticks the building reservations every frame.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using RunicAutomation.Operations;
using RunicCrafting.Integration;

namespace RunicCrafting;

// RunicAutomation's plug-in ticks the operation network that every request here goes through.
[BepInPlugin(Guid, "RunicCrafting", "1.0.0"), BepInDependency("lannenex.RunicInventory")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "lannenex.RunicCrafting";
    internal static ManualLogSource Log;

    void Awake()
    {
        Log = Logger;
        Configuration.Bind(Config);
        // The module must be registered before the network negotiates, since the build stamp that
        // peers compare is made from the registered modules.
        InventoryOperationNetwork.RegisterModule("RunicCrafting");
        AuthorityMaterials.Register();
        AuthorityCraftExecution.Register();
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }

    void Update() => AuthorityBuildingExecution.Tick();
}
