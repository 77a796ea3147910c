/*
 * Turns player input on item drawers into escrowed operations that change a ledger inventory
 * instead of the drawer's own state. Harmony prefixes on the drawer plugin's input methods call
 * Begin on the client, which reads the drawer snapshot from its ZDO, chooses a deposit, withdrawal
 * or clear action, and hands CharacterOperationEscrow the player items plus a packed request. On
 * the host, Authorize and then Plan reload the ledger inventory and move items between it and the
 * escrow. Plan returns the ledger write together with the escrow that is left. A second patch set
 * blocks the plugin's own saves, RPCs and retrieval loop while the operation network is ready, and
 * routes retrieval to ManagedDrawerRetrieval.Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;


namespace RunicAutomation.Operations;

internal static class ManagedDrawerInteraction
{
    /// <summary>
    /// Operation kind under which Authorize and Plan are registered and Begin submits, so both
    /// sides must use the same string.
    /// </summary>
    private const string Kind = "drawer.interact.v1";

    /// <summary>
    /// Registers the interaction handlers and, in the same call, the retrieval operation, so one
    /// setup call enables both drawer kinds.
    /// </summary>
    internal static void Register()
    {
        SharedOperationHost.Register(Kind, Authorize, Plan);
        ManagedDrawerRetrieval.Register();
    }

    /// <summary>
    /// Returns null to allow the request or a hyphenated reason code to deny it. It reads only the
    /// leading ZDOID. The ZDO must describe a drawer, and the actor must pass
    /// NetworkInventoryAccess within 5 units with a ward check. Any exception while parsing or
    /// looking up, such as a truncated packet, becomes invalid-drawer-request instead of
    /// propagating.
    /// </summary>
    private static string Authorize(string actor, byte[] bytes)
    {
        try
        {
            var pkg = new ZPackage(bytes);
            var drawer = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            return ManagedDrawerInventory.IsDrawer(NetworkInventoryAccess.Descriptor(drawer)) &&
                NetworkInventoryAccess.CanAccess(actor, drawer, 5f, requireWard: true, excludePrivate: false, out _)
                    ? null : "drawer-access-denied";
        }
        catch { return "invalid-drawer-request"; }
    }

    /// <summary>
    /// Plan runs Authorize again itself, so no plan is built for a denied actor. It parses the
    /// request in the order Begin writes it: drawer id, action, amount, then escrow bytes of up to
    /// 65536. It returns one ledger write (endpoint, previous bytes, next bytes) and the saved
    /// escrow, which holds whatever the player gets back.
    /// </summary>
    private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(
        string actor, byte[] bytes, Func<string, byte[]> read)
    {
        var denial = Authorize(actor, bytes);
        if (denial != null) throw new OperationRejectedException(denial);
        var pkg = new ZPackage(bytes);
        var zdo = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
        var action = pkg.ReadInt();
        var amount = pkg.ReadInt();
        // For deposits the escrow holds the player's offered stacks; withdraw and clear require it
        // to arrive empty.
        var escrow = NativeInventoryCodec.Load(OperationPacket.Bytes(pkg, 65536), 32, 32, "Runic operation");
        OperationPacket.End(pkg);
        // existing is kept unchanged as the previous value in the returned write, while current is
        // the copy that gets modified.
        var existing = ManagedChestLedger.Read(zdo);
        var current = ManagedChestLedger.Inventory(existing);
        if (action == 0)
        {
            // Partial dynamic deposit into remaining native unit capacity.
            foreach (var item in escrow.GetAllItems().ToArray())
            {
                // Each stack moves only as far as the reported capacity allows: with room for 20
                // and a 50-stack in escrow, 20 move and 30 stay in escrow to be returned. The loop
                // runs over a copy, so Transfer can change escrow's list safely. A failed Transfer
                // of a positive amount rejects the whole plan.
                var moved = Math.Min(item.m_stack, NativeInventoryCodec.CapacityFor(current, item));
                if (moved > 0 && !NativeInventoryCodec.Transfer(escrow, current,
                        item.m_gridPos, NativeInventoryCodec.ItemIdentity(item), moved))
                    throw new OperationRejectedException("drawer-deposit-changed");
            }
        }
        else if (action == 1)
        {
            // Withdrawals start from an empty escrow with an amount of 1 to 65535; Begin sends
            // either 1 or at most one full stack.
            if (escrow.NrOfItems() != 0 || amount < 1 || amount > 65535)
                throw new OperationRejectedException("invalid-drawer-withdrawal");
            // A drawer holds at most one stack, so the first item is its whole content. Asking for
            // 20 from a 5-stack moves 5.
            var item = current.GetAllItems().FirstOrDefault();
            if (item == null || !NativeInventoryCodec.Transfer(current, escrow,
                    item.m_gridPos, NativeInventoryCodec.ItemIdentity(item),
                    Math.Min(amount, item.m_stack)))
                throw new OperationRejectedException("drawer-is-empty");
        }
        else if (action == 2)
        {
            // Clearing is allowed only for an empty drawer. It resets the assignment by building a
            // fresh, unassigned inventory at the plugin's current Maximum; Create throws if that
            // is below 1.
            if (escrow.NrOfItems() != 0 || current.NrOfItems() != 0)
                throw new OperationRejectedException("only-empty-drawers-can-be-cleared");
            current = ManagedDrawerInventory.Create("", 0, ManagedDrawerInventory.Maximum);
        }
        else throw new OperationRejectedException("invalid-drawer-action");
        return Tuple.Create(new[] {
            Tuple.Create(ManagedChestLedger.Endpoint(zdo.m_uid), existing,
                ManagedChestLedger.Next(existing, current)) },
            NativeInventoryCodec.Save(escrow));
    }

    /// <summary>
    /// Client entry point. It returns true only when an escrow operation was started, and the
    /// patches report that as the input method's result. The host repeats the checks in Plan.
    /// </summary>
    internal static bool Begin(Container drawer, Player player, bool deposit, bool alternate,
        ItemDrop.ItemData explicitItem = null)
    {
        // Only the living local player may act, and only when no other escrow operation is running
        // and the network is ready.
        if (player != Player.m_localPlayer || player == null || player.IsDead() ||
            CharacterOperationEscrow.Busy || !InventoryOperationNetwork.Ready) return false;
        var view = drawer.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        // ReadNative turns the ZDO's native string into the envelope form; it is decoded here as a
        // one-slot inventory to learn the assignment and the contents.
        var inventory = NativeInventoryCodec.Load(
            ManagedDrawerInventory.ReadNative(view.GetZDO()), 1, 1, "Runic operation");
        var assignment = ManagedDrawerInventory.Assignment(inventory);
        var items = new List<Tuple<ItemDrop.ItemData, int>>();
        int action, amount = 0;
        if (deposit)
        {
            // A deposit uses the held item's prefab if one is given, otherwise the assignment. An
            // unassigned drawer with no explicit item has nothing to deposit, and an item that
            // does not match the assignment is refused.
            var name = explicitItem?.m_dropPrefab?.name ?? assignment;
            if (name.Length == 0 || (assignment.Length > 0 && assignment != name)) return false;
            // Every matching, representable stack in the player inventory is offered whole; Plan
            // returns the part that does not fit.
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_dropPrefab?.name == name &&
                    ManagedDrawerInventory.Representable(item))
                    items.Add(Tuple.Create(item, item.m_stack));
            if (items.Count == 0) return false;
            action = 0;
        }
        else if (inventory.NrOfItems() == 0)
        {
            // An empty drawer can only be cleared, and only through the alternate input.
            if (!alternate) return false;
            action = 2;
        }
        else
        {
            action = 1;
            // The amount is 1 with alternate, otherwise one full stack by the prefab's max stack
            // size, then capped by what the player's inventory can take. With a max of 50 and room
            // for 30 the amount is 30; with no room the call aborts.
            amount = alternate ? 1 :
                inventory.GetAllItems()[0].m_dropPrefab
                    .GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            amount = Math.Min(amount, NativeInventoryCodec.CapacityFor(
                player.GetInventory(), inventory.GetAllItems()[0]));
            if (amount < 1) return false;
        }
        // The payload builder writes its fields in exactly the order Plan reads them.
        return CharacterOperationEscrow.Begin(Kind, escrow =>
        {
            var pkg = new ZPackage();
            pkg.Write(view.GetZDO().m_uid);
            pkg.Write(action);
            pkg.Write(amount);
            pkg.Write(escrow);
            return pkg.GetArray();
        }, items.ToArray(), (accepted, reason) =>
        {
            // A rejection shows its reason code with hyphens turned into spaces, so
            // drawer-is-empty appears as "Drawer: drawer is empty".
            if (!accepted && player == Player.m_localPlayer)
                player.Message(MessageHud.MessageType.Center, "Drawer: " + reason.Replace('-', ' '));
        });
    }
}

/// <summary>
/// Sends the drawer plugin's input handlers to ManagedDrawerInteraction.Begin while the operation
/// network is ready.
/// </summary>
[HarmonyPatch]
internal static class DrawerAuthorityActions
{
    /// <summary>
    /// The type is resolved by name, so Prepare skips the patch when the itemdrawers assembly is
    /// not loaded.
    /// </summary>
    private static Type Drawer => Type.GetType("DrawerContainer, itemdrawers", false);

    private static bool Prepare() => Drawer != null;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(Drawer, "ProcessInputInternal");
        yield return AccessTools.Method(Drawer, "UseItem");
    }

    private static bool Prefix(Container __instance, System.Reflection.MethodBase __originalMethod,
        object[] __args, bool __runOriginal, ref bool __result)
    {
        // If an earlier prefix already cancelled the original, this prefix does nothing and keeps
        // it cancelled.
        if (!__runOriginal) return false;
        // Until the network is ready, the plugin's own handler runs unchanged.
        if (!InventoryOperationNetwork.Ready) return true;
        // UseItem counts as a deposit of its item argument; ProcessInputInternal passes its two
        // bool arguments as deposit and alternate. Returning false skips the original, so only the
        // escrowed operation acts.
        __result = __originalMethod.Name == "UseItem"
            ? ManagedDrawerInteraction.Begin(__instance, __args[0] as Player, true, false,
                __args[1] as ItemDrop.ItemData)
            : ManagedDrawerInteraction.Begin(__instance, __args[0] as Player,
                (bool)__args[1], (bool)__args[2]);
        return false;
    }
}

/// <summary>
/// While the network is ready, stops the plugin's own persistence, RPC and retrieval paths from
/// acting on drawers.
/// </summary>
[HarmonyPatch]
internal static class DrawerAuthorityNativeWrites
{
    private static Type Drawer => Type.GetType("DrawerContainer, itemdrawers", false);

    private static bool Prepare() => Drawer != null;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "Save", "RPC_AddItem", "RPC_AddItemResponse", "RPC_Drop",
            "RPC_DropResponse", "RPC_Clear", "OnDestroyed_Drawer", "RetreiveItems" })
            yield return AccessTools.Method(Drawer, name);
    }

    private static bool Prefix(Container __instance, System.Reflection.MethodBase __originalMethod,
        bool __runOriginal)
    {
        if (!__runOriginal) return false;
        if (!InventoryOperationNetwork.Ready) return true;
        // Every drawer RPC is dropped, whether or not the drawer is managed.
        if (__originalMethod.Name.StartsWith("RPC_", StringComparison.Ordinal)) return false;
        // The plugin's retrieval step is replaced by the operation-based Tick.
        if (__originalMethod.Name == "RetreiveItems")
        {
            ManagedDrawerRetrieval.Tick(__instance);
            return false;
        }
        // Save and OnDestroyed_Drawer still run for drawers the ledger does not manage.
        return !ManagedChestLedger.Managed(__instance.GetComponent<ZNetView>()?.GetZDO());
    }
}
