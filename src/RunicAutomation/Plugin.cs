/*
 * The plug-in's start: registers this module with the operation network, so peers with the same
 * build negotiate server operations, and applies every Harmony patch in this assembly.
 */
using BepInEx;
using HarmonyLib;
using RunicAutomation.Operations;

namespace RunicAutomation
{
    [BepInPlugin(Id, "RunicAutomation", "2.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// RunicCrafting orders its crafting patches after this Harmony id.
        /// </summary>
        internal const string Id = "lannenex.RunicInventory";

        private void Awake()
        {
            InventoryOperationNetwork.RegisterModule("RunicAutomation");
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
        }
    }
}
