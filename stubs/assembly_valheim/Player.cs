// Stand-in for the game's characters and session: Character/Humanoid/Player (the local player with
// an inventory and custom data), PlayerProfile (the character file under the save folder), Game
// (the running session), the HUD's save notice (Hud) and messages (MessageHud), and the creature
// AI that eats items (BaseAI/MonsterAI) with its effects and animation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public float m_health = 100f;
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsDead() => m_health <= 0f;

    /// <summary>Messages reach the screen only for the local player.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;
    public EffectList m_consumeItemEffects = new EffectList();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes a ground item into the inventory when all of it fits; the item leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!m_inventory.AddItem(item)) return false;
        (this as Player)?.ShowPickupMessage(item, item.m_stack);
        ZNetScene.instance.Destroy(go);
        return true;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "") : "";
    /// <summary>
    /// Always false in this stub; the game's Player reports whether a teleport is under way.
    /// </summary>
    public bool IsTeleporting() => false;

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, null);

    /// <summary>The character's data in its profile: inventory, then custom data.</summary>
    public void Save(ZPackage pkg)
    {
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}

public partial class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource;
    private readonly string m_filename;
    private long m_playerID = System.Random.Shared.NextInt64(1L, long.MaxValue);
    private string m_playerName = "";
    private byte[] m_playerData;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "characters_local", m_filename + ".fch");

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    /// <summary>Writes the character file (file version, id, name, player data); the HUD shows the save notice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        if (m_filename.Length == 0) return false;
        if (Hud.instance != null) Hud.instance.ProfileSaveStarted();
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_playerData ?? Array.Empty<byte>());
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), pkg.GetArray());
        return true;
    }

    public bool Load()
    {
        if (m_filename.Length == 0 || !File.Exists(GetPath())) return false;
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
            if (pkg.ReadInt() != 1) return false;
            m_playerID = pkg.ReadLong();
            m_playerName = pkg.ReadString();
            byte[] data = pkg.ReadByteArray();
            m_playerData = data.Length == 0 ? null : data;
            return true;
        }
        catch (Exception) { return false; }
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>
    /// Both arguments are ignored here. In the game, setLogoutPoint also records the player's
    /// position in the profile as the logout point.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool saveEvent)
    {
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableSaving)) return;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    /// <summary>Brings the profile's character into the world as the local player.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, m_playerProfile.GetPlayerID());
        zdo.Set(ZDOVars.s_playerName, m_playerProfile.GetName());
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        return player;
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    /// <summary>How many character-save notices the HUD has shown.</summary>
    public int m_saveNotices;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProfileSaveStarted()
    {
        m_saveNotices++;
        Debug.Log("Hud: saving character");
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    /// <summary>
    /// Only the text is kept and the icon is dropped; type and amount appear only in the log line.
    /// The game's HUD displays the message with its icon and amount.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(text);
        Debug.Log("MessageHud " + type + ": " + text + (amount > 0 ? " x" + amount : ""));
    }
}

public partial class EffectList
{
    // The stand-in has no visual effects to spawn.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => Array.Empty<GameObject>();
}

public partial class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger = "";

    /// <summary>
    /// This stub only remembers the last trigger name. The game's version sets the trigger on the
    /// animator and syncs it to other peers.
    /// </summary>
    public void SetTrigger(string name) => m_lastTrigger = name;
}

public partial class BaseAI : MonoBehaviour
{
    protected ZNetView m_nview;
    protected ZSyncAnimation m_animator;
    protected Character m_character;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponent<ZSyncAnimation>();
        m_character = GetComponent<Character>();
    }
}

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public Action<ItemDrop> m_onConsumedItem;
    private ItemDrop m_consumeTarget;

    private void Update()
    {
        if (m_nview.IsOwner() && m_character is Humanoid humanoid) UpdateConsumeItem(humanoid, Time.deltaTime);
    }

    /// <summary>Eats one unit of the nearest item it likes, once that item lies within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems.Count == 0) return false;
        if (m_consumeTarget == null)
            m_consumeTarget = ItemDrop.s_instances.Where(d => d != null && m_consumeItems.Any(c => c.m_itemData.m_shared.m_name == d.m_itemData.m_shared.m_name) &&
                (d.transform.position - transform.position).sqrMagnitude <= m_consumeSearchRange * m_consumeSearchRange)
                .OrderBy(d => (d.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        // The creature never walks toward its target here, unlike the game's MonsterAI, which
        // moves to the item. With ranges 2 and 5, an item 3 away is chosen, but it stays uneaten
        // while neither of them moves.
        if (m_consumeTarget == null || (m_consumeTarget.transform.position - transform.position).sqrMagnitude > m_consumeRange * m_consumeRange) return false;
        if (!m_consumeTarget.RemoveOne()) return false;
        m_onConsumedItem?.Invoke(m_consumeTarget);
        humanoid.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        m_animator.SetTrigger("consume");
        m_consumeTarget = null;
        return true;
    }
}
