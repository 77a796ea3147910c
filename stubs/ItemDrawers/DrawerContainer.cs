// Stand-in for the ItemDrawers mod's drawer: a container that holds one assigned kind of item by
// count, kept in its ZDO's "items" string (schema 0, the item's prefab name and, when assigned, the
// count). The player deposits, withdraws or clears it through RPCs to the drawer's owner, and the
// owner pulls nearby matching ground items into it.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using itemdrawers;
using UnityEngine;

public class DrawerContainer : Container
{
    private string _item = "";
    private int _quantity;
    // Frames the owner waits before it pulls the next ground item.
    private int _pickupDelay = 10;
    private static ZRoutedRpc s_registered;

    private ZNetView View => GetComponent<ZNetView>();

    private void Start() => Register();

    // Replaces Container's Update: a drawer keeps nothing in the chest's item bytes.
    private void Update()
    {
        if (View.IsOwner() && ItemDrawerPlugin.RetreiveEnabled) RetreiveItems();
    }

    /// <summary>Deposits every item of the kind the player uses on the drawer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Player player, ItemDrop.ItemData item) => Deposit(player, item?.m_dropPrefab?.name ?? "");

    /// <summary>
    /// Deposit puts in every item of the assigned kind; otherwise a plain use takes one stack and the
    /// alternate use takes one item, or clears the assignment of an empty drawer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ProcessInputInternal(Player player, bool deposit, bool alternate)
    {
        Read();
        if (deposit) return Deposit(player, _item);
        if (_quantity == 0)
        {
            if (alternate) Send("ItemDrawers_Clear", new ZPackage());
            return alternate;
        }
        var request = new ZPackage();
        request.Write(alternate ? 1 : Prefab(_item).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        Send("ItemDrawers_Drop", request);
        return true;
    }

    // The player's items leave the bag at once; the owner sends back what did not fit.
    private bool Deposit(Player player, string name)
    {
        Read();
        if (player == null || name.Length == 0 || (_item.Length > 0 && _item != name)) return false;
        int amount = Math.Min(ItemDrawerPlugin.MaxItems - _quantity, player.GetInventory().GetAllItems().Where(i => Is(i, name)).Sum(i => i.m_stack));
        if (amount <= 0) return false;
        int left = amount;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => Is(i, name)).ToArray())
        {
            int take = Math.Min(left, item.m_stack);
            player.GetInventory().RemoveItem(item, take);
            left -= take;
            if (left == 0) break;
        }
        var request = new ZPackage();
        request.Write(name);
        request.Write(amount);
        Send("ItemDrawers_AddItem", request);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddItem(long sender, ZPackage pkg)
    {
        Read();
        string name = pkg.ReadString();
        int amount = pkg.ReadInt();
        int accepted = _item.Length == 0 || _item == name ? Math.Min(amount, ItemDrawerPlugin.MaxItems - _quantity) : 0;
        if (accepted > 0)
        {
            _item = name;
            _quantity += accepted;
            Save();
        }
        var reply = new ZPackage();
        reply.Write(View.GetZDO().m_uid);
        reply.Write(name);
        reply.Write(amount - accepted);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ItemDrawers_AddItemResponse", reply);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddItemResponse(long sender, ZPackage pkg) => Give(pkg.ReadString(), pkg.ReadInt());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Drop(long sender, ZPackage pkg)
    {
        Read();
        int amount = Math.Min(pkg.ReadInt(), _quantity);
        if (amount <= 0) return;
        _quantity -= amount;
        Save();
        var reply = new ZPackage();
        reply.Write(View.GetZDO().m_uid);
        reply.Write(_item);
        reply.Write(amount);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ItemDrawers_DropResponse", reply);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DropResponse(long sender, ZPackage pkg) => Give(pkg.ReadString(), pkg.ReadInt());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Clear(long sender, ZPackage pkg)
    {
        Read();
        if (_quantity != 0) return;
        _item = "";
        Save();
    }

    /// <summary>Writes the drawer's item and count to its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(_item);
        if (_item.Length > 0) pkg.Write(_quantity);
        View.GetZDO().Set("items", pkg.GetBase64());
        ZDOMan.instance.ForceSendZDO(View.GetZDO().m_uid);
    }

    /// <summary>The drawer is being taken down: what it holds falls to the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed_Drawer()
    {
        Read();
        if (!View.IsOwner() || _quantity == 0) return;
        ItemDrop.ItemData item = Prefab(_item).GetComponent<ItemDrop>().m_itemData;
        for (int left = _quantity; left > 0; left -= item.m_shared.m_maxStackSize)
            ItemDrop.DropItem(item, Math.Min(left, item.m_shared.m_maxStackSize), transform.position + Vector3.up, Quaternion.identity);
        _quantity = 0;
        Save();
    }

    /// <summary>The owner takes one ground item of the assigned kind lying within the radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RetreiveItems()
    {
        if (_pickupDelay > 0) { _pickupDelay--; return; }
        Read();
        if (_item.Length == 0 || _quantity >= ItemDrawerPlugin.MaxItems) return;
        foreach (Collider collider in Physics.OverlapSphere(transform.position + Vector3.up, ItemDrawerPlugin.RetreiveRadius, LayerMask.GetMask("item")))
        {
            ItemDrop drop = collider.attachedRigidbody == null ? null : collider.attachedRigidbody.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData.m_dropPrefab?.name != _item || !drop.CanPickup(true)) continue;
            int moved = Math.Min(drop.m_itemData.m_stack, ItemDrawerPlugin.MaxItems - _quantity);
            _quantity += moved;
            Save();
            if (moved == drop.m_itemData.m_stack) ZNetScene.instance.Destroy(drop.gameObject);
            else
            {
                drop.m_itemData.m_stack -= moved;
                drop.Save();
            }
            _pickupDelay = 10;
            return;
        }
    }

    private void Read()
    {
        string encoded = View.GetZDO().GetString("items", "");
        _item = "";
        _quantity = 0;
        if (encoded.Length == 0) return;
        var pkg = new ZPackage(encoded);
        pkg.ReadInt();
        _item = pkg.ReadString();
        if (_item.Length > 0) _quantity = pkg.ReadInt();
    }

    private static bool Is(ItemDrop.ItemData item, string name) => !item.m_equipped && item.m_dropPrefab?.name == name;

    private static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

    // Items coming back to this session's player go to the bag, or to the ground beside the player.
    private static void Give(string name, int amount)
    {
        Player player = Player.m_localPlayer;
        if (player == null || amount <= 0) return;
        ItemDrop.ItemData item = Prefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        if (!player.GetInventory().AddItem(item)) ItemDrop.DropItem(item, amount, player.transform.position + Vector3.up, Quaternion.identity);
    }

    private void Send(string method, ZPackage payload)
    {
        Register();
        var pkg = new ZPackage();
        pkg.Write(View.GetZDO().m_uid);
        pkg.Write(payload);
        ZRoutedRpc.instance.InvokeRoutedRPC(View.GetZDO().GetOwner(), method, pkg);
    }

    // The drawer RPCs are routed calls that carry the drawer's id; each world registers them once.
    private static void Register()
    {
        if (s_registered == ZRoutedRpc.instance) return;
        s_registered = ZRoutedRpc.instance;
        s_registered.Register<ZPackage>("ItemDrawers_AddItem", (sender, pkg) => Find(pkg)?.RPC_AddItem(sender, pkg.ReadPackage()));
        s_registered.Register<ZPackage>("ItemDrawers_Drop", (sender, pkg) => Find(pkg)?.RPC_Drop(sender, pkg.ReadPackage()));
        s_registered.Register<ZPackage>("ItemDrawers_Clear", (sender, pkg) => Find(pkg)?.RPC_Clear(sender, pkg.ReadPackage()));
        s_registered.Register<ZPackage>("ItemDrawers_AddItemResponse", (sender, pkg) => Find(pkg)?.RPC_AddItemResponse(sender, pkg));
        s_registered.Register<ZPackage>("ItemDrawers_DropResponse", (sender, pkg) => Find(pkg)?.RPC_DropResponse(sender, pkg));
    }

    private static DrawerContainer Find(ZPackage pkg)
    {
        GameObject instance = ZNetScene.instance.FindInstance(pkg.ReadZDOID());
        return instance == null ? null : instance.GetComponent<DrawerContainer>();
    }
}
