// Stand-in host: the one entry tests and the example host use to run the stand-in game. It starts
// a hosted world (this session is its server, with the local player on it, the HUD and the crafting
// panel), runs frames, ends the world (ZNet.OnDestroy runs and the world is saved) and starts it
// again from its save, and spawns prefabs. Add the plug-ins (GameObject.AddComponent, as BepInEx
// does) before the first world.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static readonly List<GameObject> s_world = new List<GameObject>();
    private static Tuple<string, long, string> s_last;

    /// <summary>
    /// Starts (or loads, when its save exists) the world under the save folder (Utils.SaveDataPath
    /// when savePath is null), with the character named playerName as the local player.
    /// </summary>
    public static Player StartWorld(string worldName, long worldUid, string savePath = null, string playerName = "Player")
    {
        EndWorld();
        if (savePath != null) Utils.SaveDataPath = savePath;
        s_last = Tuple.Create(worldName, worldUid, playerName);
        if (ObjectDB.instance == null)
            new GameObject("ObjectDB").AddComponent<ObjectDB>().m_items = StandInPrefabs.All.FindAll(p => p.GetComponent<ItemDrop>() != null);
        Root("_NetScene").AddComponent<ZNetScene>().m_prefabs = StandInPrefabs.All;
        Root("_ZoneSystem").AddComponent<ZoneSystem>();
        Root("Hud").AddComponent<Hud>();
        Root("MessageHud").AddComponent<MessageHud>();
        Root("InventoryGui").AddComponent<InventoryGui>();
        Game game = Root("_Game").AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile(playerName, FileHelpers.FileSource.Local);
        if (!game.m_playerProfile.Load()) game.m_playerProfile.SetName(playerName);
        ZNet.s_startWorld = new World { m_name = worldName, m_uid = worldUid };
        ZNet.s_startSession = System.Random.Shared.NextInt64(1L, long.MaxValue);
        Root("_ZNet").AddComponent<ZNet>();
        return game.SpawnPlayer(Vector3.zero);
    }

    /// <summary>Runs frames of step seconds until the clock has moved on by seconds.</summary>
    public static void Run(float seconds, float step = 0.05f)
    {
        for (int frames = Math.Max(1, (int)Math.Round(seconds / step)); frames > 0; frames--) StandInEngine.Step(step);
    }

    /// <summary>Saves the character, ends the world (it is saved) and removes its objects.</summary>
    public static void EndWorld()
    {
        if (ZNet.instance == null) return;
        Game.instance.SavePlayerProfile(true, true);
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        foreach (GameObject root in s_world) UnityEngine.Object.Destroy(root);
        s_world.Clear();
    }

    /// <summary>Ends the world and starts it again from its save.</summary>
    public static Player ReloadWorld()
    {
        EndWorld();
        return StartWorld(s_last.Item1, s_last.Item2, null, s_last.Item3);
    }

    /// <summary>Places a prefab in the world; a piece counts as built by the local player.</summary>
    public static GameObject Spawn(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName) ?? throw new ArgumentException("Unknown prefab " + prefabName);
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        if (spawned.GetComponent<Piece>() != null && Player.m_localPlayer != null)
            spawned.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
        return spawned;
    }

    private static GameObject Root(string name)
    {
        var root = new GameObject(name);
        s_world.Add(root);
        return root;
    }
}
