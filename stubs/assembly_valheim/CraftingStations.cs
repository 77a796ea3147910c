// Stand-in for the game's crafting and fire stations: a crafting station whose build range grows
// with the extensions counted near it (StationExtension), the cooking station and oven
// (CookingStation: a raw item onto a free slot, fuel into the oven), the smelter's fuel, the
// fireplace's fuel, and the switch that forwards a fuel interaction. Each takes the item it needs
// from the user's inventory; nothing cooks, smelts or burns down.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;

    private void Awake() => s_allStations.Add(this);

    private void OnDestroy() => s_allStations.Remove(this);

    /// <summary>1 plus one per extension of this station in its reach; a non-stacking kind counts once.</summary>
    public int GetLevel()
    {
        var kinds = new HashSet<string>();
        return 1 + StationExtension.s_allExtensions.Count(e => e.m_craftingStation != null && e.m_craftingStation.m_name == m_name &&
            Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance &&
            (kinds.Add(e.GetComponent<Piece>().m_name) || e.m_stack));
    }

    public float GetStationBuildRange() => m_rangeBuild + (GetLevel() - 1) * m_extraRangePerLevel;

    /// <summary>A live station of that name whose build range reaches the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange());
}

public partial class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_allExtensions = new List<StationExtension>();
    /// <summary>The station prefab this extends, matched by its m_name.</summary>
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    private void Awake() => s_allExtensions.Add(this);

    private void OnDestroy() => s_allExtensions.Remove(this);
}

// The game's switches call back into their station; the stand-in's are only passed along.
public partial class Switch : MonoBehaviour { }

public partial class CookingStation : MonoBehaviour
{
    public partial class ItemConversion
    {
        public ItemDrop m_from;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    /// <summary>The oven's fuel; null for a station over an open fire.</summary>
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public int m_slots = 2;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Puts one raw item from the user's inventory on a free slot (its name in "slot&lt;i&gt;").</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        ZDO zdo = m_nview.GetZDO();
        int slot = Enumerable.Range(0, m_slots).FirstOrDefault(i => zdo.GetString("slot" + i) == "", -1);
        if (slot < 0) { user.Message(MessageHud.MessageType.Center, "$msg_cookingstation_full"); return false; }
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().FirstOrDefault(i => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == i.m_shared.m_name));
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_nocookitems"); return false; }
        user.GetInventory().RemoveItem(item, 1);
        zdo.Set("slot" + slot, item.m_dropPrefab.name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) => CraftingFuel.Add(m_nview, m_fuelItem, m_maxFuel, user, item);
}

public partial class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 20f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) => CraftingFuel.Add(m_nview, m_fuelItem, m_maxFuel, user, item);
}

public partial class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    private ZNetView m_nview;
    private float m_lastUseTime;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Adds one fuel; a held key repeats at most every 0.2 s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && Time.time - m_lastUseTime < 0.2f) return false;
        m_lastUseTime = Time.time;
        return CraftingFuel.Add(m_nview, m_fuelItem, m_maxFuel, user, null);
    }
}

// What the oven, smelter and fireplace share: one unit of their fuel item leaves the user's
// inventory and raises the "fuel" value on the station's ZDO.
internal static class CraftingFuel
{
    internal static bool Add(ZNetView nview, ItemDrop fuelItem, float maxFuel, Humanoid user, ItemDrop.ItemData item)
    {
        if (fuelItem == null) return false;
        string fuel = fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        float level = nview.GetZDO().GetFloat("fuel");
        if (level > maxFuel - 1f) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        item = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == fuel);
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel); return false; }
        user.GetInventory().RemoveItem(item, 1);
        nview.GetZDO().Set("fuel", level + 1f);
        return true;
    }
}
