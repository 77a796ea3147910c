using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace RunicAutomation.Tests;

/// <summary>
/// A hosted world of the stand-in game for one test. The plug-ins (both Runic ones and the stand-ins
/// of the other mods) are loaded once per process, as BepInEx loads them once per game start: each
/// is added to a GameObject, which runs its own Awake and so applies its own Harmony patches.
/// </summary>
public sealed class TestWorld : IDisposable
{
    private static readonly Type[] Plugins =
    {
        typeof(global::RunicAutomation.Plugin), typeof(global::RunicCrafting.Plugin), typeof(itemdrawers.ItemDrawerPlugin),
        typeof(RunicAgriculture.Integration.AgriculturePlugin), typeof(RunicCharacterVault.VaultPlugin), typeof(Valharvest.ValharvestPlugin)
    };
    private static GameObject loaded;
    private static int worlds;

    public readonly string SavePath = Path.Combine(Path.GetTempPath(), "runic-tests", Guid.NewGuid().ToString("N"));
    public Player Player { get; private set; }

    public TestWorld()
    {
        Directory.CreateDirectory(SavePath);
        if (loaded == null)
        {
            loaded = new GameObject("BepInEx_Manager");
            foreach (Type plugin in Plugins) loaded.AddComponent(plugin);
        }
        Player = StandInGame.StartWorld("TestWorld", 1000 + ++worlds, SavePath);
        Run(0.5f);
    }

    public static void Run(float seconds) => StandInGame.Run(seconds);

    /// <summary>Ends the world (it is saved) and starts it again from its save.</summary>
    public Player Restart() { Player = StandInGame.ReloadWorld(); Run(0.5f); return Player; }

    public static T Spawn<T>(string prefab, Vector3 position) where T : Component => StandInGame.Spawn(prefab, position).GetComponent<T>();

    public void Dispose()
    {
        StandInGame.EndWorld();
        try { Directory.Delete(SavePath, true); } catch (IOException) { }
    }
}
