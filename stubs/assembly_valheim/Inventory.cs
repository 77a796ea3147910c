// Stand-in for the game's inventories and items: Inventory (a grid of stacks that saves and loads
// item format 109), ItemDrop (an item lying in the world, its data kept on its ZDO) with ItemData
// and SharedData, the item database (ObjectDB) and drop tables.
//
// Item format 109: int 109, ushort count, then per item: int prefab hash (of the drop prefab's
// name, 0 for none), int stack, int x, int y, bool equipped, int quality,
// int variant, long crafter id, string crafter name, int custom data count and its (key, value)
// strings, int world level, bool picked up, bool cheated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    /// <summary>Whether stack units (the item's own stack when negative) fit, topping up like stacks first.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        long room = (long)(m_width * m_height - m_inventory.Count) * max + m_inventory.Where(i => i.IsSameType(item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
        return stack <= room;
    }

    /// <summary>Adds a copy of the item; the item passed in is left as it is.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var remaining = item.Clone();
        foreach (ItemDrop.ItemData slot in m_inventory.Where(i => i.IsSameType(remaining)).ToArray())
        {
            int amount = Math.Min(remaining.m_stack, slot.m_shared.m_maxStackSize - slot.m_stack);
            if (amount > 0) AddItem(remaining, amount, slot.m_gridPos.x, slot.m_gridPos.y, false);
        }
        while (remaining.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot(TopFirst(remaining));
            AddItem(remaining, Math.Min(remaining.m_stack, Math.Max(1, remaining.m_shared.m_maxStackSize)), slot.x, slot.y, false);
        }
        Changed(false, false);
        return true;
    }

    // Moves amount units of item into the cell (x, y): a copy into an empty cell, or onto a like
    // stack with room; the item passed in loses those units.
    private bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool changed)
    {
        if (amount < 1 || amount > item.m_stack || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData slot = GetItemAt(x, y);
        if (slot == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (slot.IsSameType(item) && slot.m_stack + amount <= slot.m_shared.m_maxStackSize) slot.m_stack += amount;
        else return false;
        item.m_stack -= amount;
        if (changed) Changed(false, false);
        return true;
    }

    // Every item searches from the top row down.
    private bool TopFirst(ItemDrop.ItemData item) => true;

    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
            for (int x = 0; x < m_width; x++)
            {
                int y = topFirst ? row : m_height - 1 - row;
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item) => RemoveItem(item, item.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount < 1 || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    // The game's two flags make no difference here: every change calls m_onChanged.
    private void Changed(bool weightChanged, bool slotsChanged) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.kJotunnVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != (int)Version.Item.kJotunnVersion) throw new InvalidDataException("Unknown inventory version " + version);
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++) m_inventory.Add(ItemDrop.ItemData.Load(pkg, (Version.Item)version).Item2);
        Changed(false, false);
    }
}

public partial class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;
    private float m_spawnTime;

    [Serializable]
    public partial class ItemData
    {
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_questItem;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Same kind of item, so the two may share a stack.</summary>
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name &&
            m_quality == other.m_quality && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab == null ? 0 : m_dropPrefab.name.GetStableHashCode());
            pkg.Write(m_stack);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName ?? "");
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
            pkg.Write(m_cheated);
        }

        /// <summary>
        /// Reads one item; its prefab and shared data come from ObjectDB (both stay null for a
        /// prefab ObjectDB does not know).
        /// </summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            int prefab = pkg.ReadInt();
            GameObject dropPrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            ItemData item = dropPrefab == null ? new ItemData { m_shared = null } : dropPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = dropPrefab;
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            for (int count = pkg.ReadInt(); count > 0; count--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            item.m_cheated = pkg.ReadBool();
            return (prefab, item);
        }
    }

    // Each instance owns its item data: a new object writes it to its ZDO, a loaded one reads it.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        m_spawnTime = Time.time;
        s_instances.Add(this);
        if (!m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0) > 0) Load();
        else Save();
    }

    // A dropped item stacks with like items lying next to it.
    private void Start() => AutoStackItems();

    private void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_stack, itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, itemData.m_crafterName ?? "");
        zdo.Set(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_pickedUp, itemData.m_pickedUp);
        zdo.Set(ZDOVars.s_dataCount, itemData.m_customData.Count);
        int index = 0;
        foreach (KeyValuePair<string, string> pair in itemData.m_customData)
        {
            zdo.Set("data_" + index, pair.Key);
            zdo.Set("data__" + index++, pair.Value);
        }
    }

    /// <summary>The stand-in keeps one item per object; the index is taken and not used.</summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool(ZDOVars.s_pickedUp, itemData.m_pickedUp);
        itemData.m_customData = new Dictionary<string, string>();
        for (int i = zdo.GetInt(ZDOVars.s_dataCount, 0) - 1; i >= 0; i--) itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    /// <summary>Puts amount units of the item on the ground as a new object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_gridPos = Vector2i.zero;
        drop.Save();
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) =>
        m_nview != null && m_nview.IsOwner() && (!autoPickupDelay || Time.time - m_spawnTime >= 0.5f);

    public void RequestOwn()
    {
        if (m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    /// <summary>The owner eats or takes one unit; the last one removes the object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOne()
    {
        if (m_nview == null || !m_nview.IsOwner()) return false;
        if (m_itemData.m_stack > 1)
        {
            m_itemData.m_stack--;
            Save();
        }
        else ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    /// <summary>Pulls like items within 4 m into this stack, when this session owns both.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (!m_nview.IsOwner() || m_itemData.m_shared.m_maxStackSize <= 1) return;
        foreach (ItemDrop other in s_instances.ToArray())
        {
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0) return;
            if (other == this || other == null || !other.m_nview.IsOwner() || !other.m_itemData.IsSameType(m_itemData) ||
                (other.transform.position - transform.position).sqrMagnitude > 16f) continue;
            int moved = Math.Min(room, other.m_itemData.m_stack);
            m_itemData.m_stack += moved;
            other.m_itemData.m_stack -= moved;
            if (other.m_itemData.m_stack == 0) ZNetScene.instance.Destroy(other.gameObject);
            else other.Save();
            Save();
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}

public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}
