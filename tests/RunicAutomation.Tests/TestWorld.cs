using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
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

    public static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();

    /// <summary>A stack of a catalogued item, as the game makes one.</summary>
    public static ItemDrop.ItemData Stack(string prefab, int amount)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    /// <summary>A stack put straight into a slot of a bag.</summary>
    public static ItemDrop.ItemData Put(Inventory bag, string prefab, int amount, int x, int y)
    {
        ItemDrop.ItemData item = Stack(prefab, amount);
        item.m_gridPos = new Vector2i(x, y);
        bag.GetAllItems().Add(item);
        return item;
    }

    public static Container Chest(Vector3 at, string item, int amount, string prefab = "piece_chest_wood")
    {
        var chest = Spawn<Container>(prefab, at);
        chest.GetInventory().AddItem(Stack(item, amount));
        return chest;
    }

    /// <summary>A drawer beside the player, holding count of item as the ItemDrawers mod stores it.</summary>
    public static DrawerContainer Drawer(string item = "", int count = 0, float x = 2, float z = 0)
    {
        var drawer = Spawn<DrawerContainer>("piece_drawer", new Vector3(x, 0, z));
        var pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(item);
        if (item.Length > 0) pkg.Write(count);
        Zdo(drawer).Set("items", pkg.GetBase64());
        return drawer;
    }

    /// <summary>A setting changed until the result is disposed.</summary>
    public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        return new Restore(() => entry.Value = old);
    }

    private sealed class Restore : IDisposable
    {
        private readonly Action undo;
        public Restore(Action undo) => this.undo = undo;
        public void Dispose() => undo();
    }

    public void Dispose()
    {
        StandInGame.EndWorld();
        try { Directory.Delete(SavePath, true); } catch (IOException) { }
    }
}
