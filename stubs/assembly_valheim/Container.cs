// Stand-in for the game's building pieces: Container (a chest whose inventory is loaded from and
// saved to its ZDO, reloaded when the ZDO's data moves on), Piece with its building resources,
// WearNTear (removing a piece), the ward (PrivateArea), and the station types the plug-ins look
// for (their members come with RunicCrafting's stand-in files).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview.IsValid()) Load();
    }

    // A change another session (or an operation) made to the ZDO reaches the open inventory.
    private void Update()
    {
        if (m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Reads the inventory from the ZDO; false when there was nothing new to read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    // Only the owner writes the chest; a change made while loading is the load itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnContainerChanged()
    {
        if (m_loading || !m_nview.IsOwner()) return;
        Save();
    }

    /// <summary>The chest is being destroyed: its contents fall to the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (!m_nview.IsOwner()) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_dropPrefab != null) ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.GetAllItems().Clear();
        Save();
    }
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();

    /// <summary>The piece is being removed: its recoverable building resources fall to the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
            if (requirement.m_recover && requirement.m_resItem != null && requirement.m_amount > 0)
                ItemDrop.DropItem(requirement.m_resItem.m_itemData, requirement.m_amount, transform.position + Vector3.up, Quaternion.identity);
    }
}

public partial class WearNTear : MonoBehaviour
{
    /// <summary>A player takes the piece down: resources and contents drop, then it leaves the world.</summary>
    public void Remove()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        view.ClaimOwnership();
        GetComponent<Piece>()?.DropResources();
        GetComponent<Container>()?.OnDestroyed();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
}

public partial class Vagon : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class CookingStation : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class Fermenter : MonoBehaviour { }
public partial class Beehive : MonoBehaviour { }
