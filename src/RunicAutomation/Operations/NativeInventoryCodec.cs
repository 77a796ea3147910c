/*
 * Serializes, checks and edits native chest inventories for queued operations, decides which
 * networked player may act on which chest, and defines the immutable request, plan and result
 * objects those operations carry. Save and Load send drawer inventories to ManagedDrawerInventory
 * and handle all others through ZPackage. Each in-memory edit (Transfer, MoveSlot, AddAll,
 * AddExact) checks slot identity and capacity before changing anything and ends with Validate.
 * NativeInventoryMemoryCheckpoint puts the same item objects back in place and confirms the result
 * through comparison bytes. NetworkInventoryAccess resolves one peer to a player ID and then
 * checks range, privacy and ward rules for a chest.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RunicAutomation.Operations;

/// Defines the canonical owner-side serializer for native chest inventories.
internal static class NativeInventoryCodec
{
    /// Native serializer cap.
    internal const int MaximumItems = 65535;

    /// Validates native serializer dimensions before publication.
    internal static bool ValidDimensions(int width, int height) => width > 0 && height > 0 && (long)width * height <= int.MaxValue;

    /// Serializes an inventory using the native item format.
    internal static byte[] Save(Inventory inventory)
    {
        // Drawer inventories are handed off before any other check, so the native item cap and
        // payload size limit below never apply to them.
        if (ManagedDrawerInventory.IsDrawer(inventory)) return ManagedDrawerInventory.Save(inventory);
        // The cap keeps the item count inside the unsigned 16-bit count that
        // VerifyExtendedStackCounts reads back with ReadUShort.
        if (inventory == null || inventory.GetAllItems().Count > MaximumItems) throw new System.IO.InvalidDataException("Unsupported inventory size");
        var packet = new ZPackage();
        inventory.Save(packet);
        var bytes = packet.GetArray();
        // This is the same 1 MiB limit that Load enforces, so any payload Save returns also passes
        // Load's size check.
        if (bytes.Length > 1024 * 1024) throw new System.IO.InvalidDataException("Inventory payload too large");
        // Large stacks require proof that the installed item serializer
        // round-trips every quantity before the payload is used.
        if (inventory.GetAllItems().Any(item => item.m_stack > MaximumItems)) VerifyExtendedStackCounts(inventory, bytes);
        return bytes;
    }

    /// <summary>
    /// Reads the bytes just produced in the order version, item count, then one record per item in
    /// GetAllItems order, and compares each decoded stack with its source. For example, a stack of
    /// 70000 must decode as 70000 or the save throws. Save therefore never returns a payload whose
    /// quantities change on reload.
    /// </summary>
    private static void VerifyExtendedStackCounts(Inventory inventory, byte[] bytes)
    {
        var verifier = new ZPackage(bytes);
        var version = verifier.ReadInt();
        // Only the kJotunnVersion item format is accepted once any stack exceeds the cap, and the
        // written count must equal the live item count.
        if (version != (int)Version.Item.kJotunnVersion || verifier.ReadUShort() != inventory.GetAllItems().Count)
            throw new System.IO.InvalidDataException("Extended stack serializer changed the inventory structure");
        foreach (var source in inventory.GetAllItems())
        {
            // Each Load call reads one item record and advances the reader, so records are matched
            // to source items by position.
            var(_, copy) = ItemDrop.ItemData.Load(verifier, (Version.Item)version);
            if (copy.m_stack != source.m_stack) throw new System.IO.InvalidDataException("Installed item serializer cannot preserve this stack quantity");
        }
        // Leftover bytes after the last item mean the payload has more than the listed items, so
        // this also throws.
        OperationPacket.End(verifier);
    }

    /// Loads native inventory bytes and verifies the declared dimensions.
    internal static Inventory Load(byte[] bytes, int width, int height, string name = "Runic operation")
    {
        // A payload whose first four bytes equal the drawer schema value is decoded as a drawer,
        // and width and height are ignored.
        if (bytes != null && bytes.Length >= 4 && BitConverter.ToInt32(bytes, 0) == ManagedDrawerInventory.Schema) return ManagedDrawerInventory.Load(bytes);
        // Dimensions and size are checked before an Inventory is built, so an invalid grid is
        // never constructed.
        if (!ValidDimensions(width, height) || bytes == null || bytes.Length > 1024 * 1024) throw new System.IO.InvalidDataException("Unsupported inventory dimensions or payload");
        var inventory = new Inventory(name, null, width, height);
        inventory.Load(new ZPackage(bytes));
        // Loaded items must pass the same slot, stack and prefab checks as published ones, so an
        // out-of-grid or duplicated cell rejects the whole payload.
        Validate(inventory);
        return inventory;
    }

    /// Deep-copies an inventory through its serialized form.
    internal static Inventory Clone(Inventory inventory)
    {
        // Builds the copy from per-item clones rather than a serialized round trip; both
        // inventories are then passed to ManagedDrawerInventory.CopyShape.
        var copy = new Inventory(inventory.GetName(), null, inventory.GetWidth(), inventory.GetHeight());
        foreach (var item in inventory.GetAllItems()) copy.GetAllItems().Add(item.Clone());
        ManagedDrawerInventory.CopyShape(inventory, copy);
        Validate(copy);
        return copy;
    }

    /// Validates item state before publication or native storage use.
    internal static void Validate(Inventory inventory)
    {
        if (ManagedDrawerInventory.IsDrawer(inventory))
        {
            ManagedDrawerInventory.Validate(inventory);
            return;
        }
        // Each grid position may be claimed once, so two items in one cell fail the Add below.
        var occupied = new HashSet<Vector2i>();
        // Rejects null items, a missing prefab or shared data, non-positive stacks, and cells
        // outside width by height. The message uses null-conditional access because the item
        // itself may be null.
        foreach (var item in inventory.GetAllItems()) if (item == null || item.m_dropPrefab == null || item.m_shared == null || item.m_stack <= 0 || item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= inventory.GetWidth() || item.m_gridPos.y >= inventory.GetHeight() || !occupied.Add(item.m_gridPos)) throw new System.IO.InvalidDataException($"Invalid native inventory item: shape={inventory.GetWidth()}x{inventory.GetHeight()}; slot={item?.m_gridPos}; stack={item?.m_stack}; prefab={item?.m_dropPrefab?.name}; quality={item?.m_quality}");
    }

    /// Matches items by complete structured metadata, not ambiguous joined text.
    internal static string ItemIdentity(ItemDrop.ItemData item) => OperationRequest.Hash(Convert.ToBase64String(InventoryMetadataComparison.ForItem(item)));
    internal static byte[] ComparisonBytes(Inventory inventory) => ComparisonBytes(Save(inventory));
    internal static byte[] ComparisonBytes(byte[] bytes) => InventoryMetadataComparison.ForPayload(bytes);

    /// <summary>
    /// Stack merging in CapacityFor and AddExact uses this, and it returns exactly ItemIdentity.
    /// </summary>
    internal static string StackIdentity(ItemDrop.ItemData item) => ItemIdentity(item);

    /// Transfers the currently displayed source item identity into a
    /// destination without changing the source membership model.
    internal static bool Transfer(Inventory source, Inventory destination, Vector2i slot, string identity, int amount)
    {
        var item = source.GetItemAt(slot.x, slot.y);
        // Any mismatch returns false before anything changes. The identity check rejects a slot
        // whose item differs from the one the caller expected.
        if (item == null || amount < 1 || item.m_stack < amount || ItemIdentity(item) != identity) return false;
        var moved = item.Clone();
        moved.m_stack = amount;
        // The destination is filled before the source is reduced.
        if (!AddExact(destination, moved)) return false;
        // Throws instead of returning false, because by this point the destination has already
        // been changed.
        if (!source.RemoveItem(item, amount)) throw new InvalidOperationException("Shadow transfer source changed");
        Validate(source);
        Validate(destination);
        return true;
    }

    /// Moves an exact source item to an empty or compatible target cell. An equal slot is a committed no-operation.
    internal static bool MoveSlot(Inventory inventory, Vector2i source, string identity, int amount, Vector2i target, string targetIdentity)
    {
        // Bounds apply only to the target; an out-of-grid source simply finds no item on the next
        // line.
        if (target.x < 0 || target.y < 0 || target.x >= inventory.GetWidth() || target.y >= inventory.GetHeight()) return false;
        var item = inventory.GetItemAt(source.x, source.y);
        var targetItem = inventory.GetItemAt(target.x, target.y);
        // An empty target cell must be described by the empty string, so a caller expecting an
        // empty cell passes "" as targetIdentity.
        if (item == null || amount < 1 || amount > item.m_stack || ItemIdentity(item) != identity || (targetItem == null ? "" : ItemIdentity(targetItem)) != targetIdentity) return false;
        // Reached only after every check has passed, so an unchanged slot still reports success
        // without editing.
        if (source == target) return true;
        if (targetItem == null)
        {
            // A whole stack is moved by changing its position, which keeps the same item object.
            if (amount == item.m_stack) item.m_gridPos = target;
            else
            {
                // A partial move splits the stack: a clone with the moved amount goes into the
                // target cell and the source keeps the rest.
                var moved = item.Clone();
                moved.m_stack = amount;
                moved.m_gridPos = target;
                inventory.GetAllItems().Add(moved);
                item.m_stack -= amount;
            }
        }
        else if (identity == targetIdentity)
        {
            // Merging is limited by room left in the target. Example: max 50, target holds 40,
            // amount 20 moves 10. A source of 30 then keeps 20, and the call still returns true.
            var space = targetItem.m_shared.m_maxStackSize - targetItem.m_stack;
            var moved = Math.Min(amount, space);
            if (moved < 1) return false;
            targetItem.m_stack += moved;
            // A source emptied by the merge is removed from the list instead of being left with a
            // zero stack.
            if (moved == item.m_stack) inventory.GetAllItems().Remove(item);
            else item.m_stack -= moved;
        }
        else
        {
            // Swapping two different items is allowed only for the whole source stack; the two
            // items exchange positions.
            if (amount != item.m_stack) return false;
            targetItem.m_gridPos = source;
            item.m_gridPos = target;
        }
        // Every successful branch other than the no-op ends here, so the resulting grid must pass
        // Validate.
        Validate(inventory);
        return true;
    }

    /// Adds every incoming item without vanilla swap or partial-success semantics.
    internal static bool AddAll(Inventory destination, Inventory incoming)
    {
        foreach (var source in incoming.GetAllItems())
        {
            var item = source.Clone();
            item.m_equipped = false;
            // Each incoming item is cloned and unequipped before placement, and the first item
            // that cannot be placed makes the whole call return false.
            if (!AddExact(destination, item)) return false;
        }
        Validate(destination);
        return true;
    }

    /// Computes exact all-or-nothing native capacity.
    internal static int CapacityFor(Inventory destination, ItemDrop.ItemData item)
    {
        // Drawers compute their own capacity.
        if (ManagedDrawerInventory.IsDrawer(destination)) return ManagedDrawerInventory.CapacityFor(destination, item);
        var stackSize = item.m_shared.m_maxStackSize;
        // A non-positive max stack size means nothing can be added.
        if (stackSize < 1) return 0;
        var identity = StackIdentity(item);
        // Upper bound: free cells times stack size, plus free room in stacks of the same identity.
        // Example: 8x4 grid with 30 items, stack size 50 and one matching stack at 20 gives
        // (32-30)*50 + 30 = 130.
        long capacity = (long)(destination.GetWidth() * destination.GetHeight() - destination.GetAllItems().Count) * stackSize;
        foreach (var slot in destination.GetAllItems()) if (StackIdentity(slot) == identity) capacity += Math.Max(0, stackSize - slot.m_stack);
        // Binary search for the largest count CanAddItem accepts, between 0 and the bound capped
        // at int.MaxValue.
        int accepted = 0, high = (int)Math.Min(int.MaxValue, capacity);
        while (accepted < high)
        {
            // Rounding the midpoint up lets the loop end. With high = accepted+1 it tests
            // accepted+1, and either branch closes the gap. Long arithmetic avoids overflow near
            // int.MaxValue.
            var test = accepted + (int)(((long)high - accepted + 1) / 2);
            if (destination.CanAddItem(item, test)) accepted = test; else high = test - 1;
        }
        return accepted;
    }

    /// Places complete input stacks without changing the remaining source membership.
    internal static bool AddExact(Inventory destination, ItemDrop.ItemData item)
    {
        if (ManagedDrawerInventory.IsDrawer(destination)) return ManagedDrawerInventory.Add(destination, item);
        // Requires capacity for the whole stack before any placement.
        if (item == null || item.m_stack < 1 || CapacityFor(destination, item) < item.m_stack) return false;
        var remaining = item.Clone();
        var identity = StackIdentity(item);
        // Reflection finds the five-argument AddItem overload taking item, amount, x, y and a
        // flag, and the calls below pass false for the flag.
        var add = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
        // ToArray takes a snapshot because AddItem changes the item list during the loop. Targets
        // must match both stack identity and IsSameType.
        foreach (var slot in destination.GetAllItems().Where(i => StackIdentity(i) == identity && i.IsSameType(item)).ToArray())
        {
            // Each existing stack gets at most its free room. The zero check that follows depends
            // on AddItem lowering remaining.m_stack by the amount placed.
            var space = Math.Min(remaining.m_stack, Math.Max(0, slot.m_shared.m_maxStackSize - slot.m_stack));
            if (space > 0 && !(bool)add.Invoke(destination, new object[] { remaining, space, slot.m_gridPos.x, slot.m_gridPos.y, false })) return false;
            if (remaining.m_stack == 0) return true;
        }
        // Leftovers go into empty cells chosen by TopFirst and FindEmptySlot, one stack of at most
        // max stack size (at least 1) at a time. A negative x means no empty cell is left.
        while (remaining.m_stack > 0)
        {
            var topFirst = (bool)AccessTools.Method(typeof(Inventory), "TopFirst").Invoke(destination, new object[] { remaining });
            var slot = (Vector2i)AccessTools.Method(typeof(Inventory), "FindEmptySlot").Invoke(destination, new object[] { topFirst });
            if (slot.x < 0 || !(bool)add.Invoke(destination, new object[] { remaining, Math.Min(remaining.m_stack, Math.Max(1, remaining.m_shared.m_maxStackSize)), slot.x, slot.y, false }))
                return false;
        }
        return true;
    }
}

/// Exact memory checkpoint for one native inventory.
internal sealed class NativeInventoryMemoryCheckpoint
{
    /// <summary>
    /// Every instance field of ItemData, public and private, so Restore can write back all item
    /// state.
    /// </summary>
    private static readonly FieldInfo[] Fields = typeof(ItemDrop.ItemData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private readonly Inventory inventory;
    private readonly ItemDrop.ItemData[] originals;
    private readonly ItemDrop.ItemData[] copies;
    private readonly byte[] bytes;
    /// <summary>
    /// Keeps the original item references, clones of them, and comparison bytes. ComparisonBytes
    /// goes through Save, so building a checkpoint throws for inventories Save rejects.
    /// </summary>
    internal NativeInventoryMemoryCheckpoint(Inventory inventory) { this.inventory = inventory; originals = inventory.GetAllItems().ToArray(); copies = originals.Select(x => x.Clone()).ToArray(); bytes = NativeInventoryCodec.ComparisonBytes(inventory); }
    internal void Restore()
    {
        // Writes each field onto the original object, so outside references to those items see the
        // restored state. Values come from a fresh clone of the stored copy, so the stored copies
        // are not handed to live items directly.
        for (var i = 0; i < originals.Length; i++) { var copy = copies[i].Clone(); foreach (var field in Fields) field.SetValue(originals[i], field.GetValue(copy)); }
        // The list is rebuilt with the original objects in their original order, which drops any
        // items added after the checkpoint.
        inventory.GetAllItems().Clear(); inventory.GetAllItems().AddRange(originals);
        // The restored inventory must serialize to the same comparison bytes as at capture.
        if (!OwnerOperationQueue.Same(bytes, NativeInventoryCodec.ComparisonBytes(inventory))) throw new InvalidOperationException("Inventory memory rollback mismatch");
    }
}

/// <summary>
/// Keeps the planner delegates in a dictionary obtained from SharedState under a fixed key, so a
/// provider registered in one place is seen by callers elsewhere.
/// </summary>
internal static class NearbyInteractionMaterials
{
    private static System.Collections.Generic.Dictionary<string, System.Delegate> Routes => SharedState.Get("operations.nearby-interaction.v2", () => new System.Collections.Generic.Dictionary<string, System.Delegate>());
    /// Registers the nearby-interaction planner.
    internal static void Register(System.Func<bool, bool> enabled, System.Func<string, ZDOID, bool, string[], System.Func<string, byte[]>, System.Tuple<System.Tuple<string, byte[], byte[]>[], byte[]>> plan)
    {
        // Registering again replaces both delegates.
        Routes["enabled"] = enabled;
        Routes["plan"] = plan;
    }
    /// Reports whether the registered provider is enabled.
    internal static bool Enabled(bool fuel) => Routes.TryGetValue("enabled", out var route) && ((System.Func<bool, bool>)route).Invoke(fuel);
    /// Requests an all-or-nothing plan from the registered provider.
    internal static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(string actor, ZDOID station, bool fuel, string[] items, Func<string, byte[]> read)
    { if (!Enabled(fuel) || !Routes.TryGetValue("plan", out var route)) throw new OperationRejectedException("nearby-interaction-disabled"); return ((System.Func<string, ZDOID, bool, string[], System.Func<string, byte[]>, System.Tuple<System.Tuple<string, byte[], byte[]>[], byte[]>>)route).Invoke(actor, station, fuel, items, read); }
}
/// Resolves the authenticated ZNet peer principal and validates a bounded container set.
internal static class NetworkInventoryAccess
{
    /// RPC transports without a player avatar accept only an exact,
    /// unambiguous direct peer principal. Ordinary player operations must
    /// already have the avatar principal.
    internal static bool TryActor(long sender, out string actor)
    {
        // Succeeds only on the server. The host's own session maps to the local player; any other
        // sender must resolve to a player ID held by exactly one ready peer.
        actor = null;
        var network = ZNet.instance;
        if (network == null || !network.IsServer()) return false;
        if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null) { actor = Player.m_localPlayer.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture); return true; }
        if (!TryPeerPrincipal(network.GetPeer(sender), out var principal, out _)) return false;
        // Two peers claiming the same player ID make the principal ambiguous, so both are refused.
        if (network.GetPeers().Count(x => TryPeerPrincipal(x, out var candidate, out _) && candidate == principal) != 1) return false;
        actor = principal.ToString(System.Globalization.CultureInfo.InvariantCulture); return true;
    }
    internal static bool TryPeerPrincipal(ZNetPeer peer, out long principal, out Vector3 position)
    {
        principal = 0; position = Vector3.zero;
        // A peer counts only if it is ready, has a character ZDO that it owns, a nonzero player ID
        // and a finite position.
        if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) return false;
        var character = ZDOMan.instance?.GetZDO(peer.m_characterID);
        if (character == null || character.GetOwner() != peer.m_uid) return false;
        var value = character.GetLong(ZDOVars.s_playerID, 0);
        var point = character.GetPosition();
        if (value == 0 || !Finite(point)) return false;
        principal = value; position = point; return true;
    }
    internal static bool TryPosition(string actor, out long principal, out Vector3 position)
    {
        position = Vector3.zero;
        // The actor must be an invariant-culture integer other than zero.
        if (!long.TryParse(actor, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out principal) || principal == 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return false;
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == principal) { position = Player.m_localPlayer.transform.position; return Finite(position); }
        var count = 0; var point = Vector3.zero;
        // Stops as soon as a second peer with the same principal appears.
        foreach (var peer in ZNet.instance.GetPeers()) if (TryPeerPrincipal(peer, out var candidate, out var candidatePosition) && candidate == principal) { if (++count > 1) return false; point = candidatePosition; }
        if (count != 1) return false; position = point; return true;
    }
    internal static Container Descriptor(ZDO chest)
    {
        var prefab = chest == null ? null : ZNetScene.instance?.GetPrefab(chest.GetPrefab());
        var descriptor = prefab == null ? null : prefab.GetComponent<Container>();
        // Rejects wagons, containers with a root override, auto-destroying containers, prefabs
        // without a Piece, and invalid dimensions.
        if (descriptor == null || descriptor.m_wagon != null || descriptor.m_rootObjectOverride != null || descriptor.m_autoDestroyEmpty || prefab.GetComponent<Piece>() == null || !NativeInventoryCodec.ValidDimensions(descriptor.m_width, descriptor.m_height)) return null;
        return descriptor;
    }
    internal static bool CanAccess(string actor, ZDO chest, float range, bool requireWard, bool excludePrivate, out string reason)
    {
        reason = "actor-unavailable";
        if (!TryPosition(actor, out var principal, out var position)) return false;
        return CanAccessPrincipal(principal, position, chest, range, requireWard, excludePrivate, out reason);
    }
    internal static bool CanAccessPrincipal(long principal, Vector3 position, ZDO chest, float range, bool requireWard, bool excludePrivate, out string reason)
    {
        // The reason is updated before each stage, so a false result names the first check that
        // failed.
        var descriptor = Descriptor(chest); reason = "unsupported-container";
        if (principal == 0 || !Finite(position) || descriptor == null || !Finite(chest.GetPosition())) return false;
        reason = "out-of-range";
        // Range must be between 0 and 100. Squared distances are compared; for example, range 5
        // allows a distance of 4 because 16 is at most 25.
        if (!Finite(range) || range < 0 || range > 100 || (chest.GetPosition() - position).sqrMagnitude > range * range) return false;
        reason = "access-denied";
        switch (descriptor.m_privacy)
        {
            // A private chest is open only to its creator, and to nobody when excludePrivate is
            // set.
            case Container.PrivacySetting.Private: if (excludePrivate || chest.GetLong(ZDOVars.s_creator, 0) != principal) return false; break;
            case Container.PrivacySetting.Public: break;
            // Any other privacy setting is denied.
            default: return false;
        }
        // A ward check runs when the caller requires it or the container itself checks guard
        // stones.
        if ((requireWard || descriptor.m_checkGuardStone) && !WardAllows(chest.GetPosition(), principal)) return false;
        reason = null; return true;
    }
    internal static IReadOnlyList<ZDO> Nearby(Vector3 point, float radius)
    {
        // Rejects a non-finite point or radius, a radius outside 0 to 2048, and missing world
        // managers.
        if (!Finite(point) || !Finite(radius) || radius < 0 || radius > 2048 || ZDOMan.instance == null || ZoneSystem.instance == null) throw new InvalidOperationException("World spatial index unavailable");
        var sectorObjects = new List<ZDO>();
        // The sector search radius is the search radius divided by 64, rounded up, plus one. A
        // radius of 100 gives ceil(1.5625)+1 = 3.
        var zoneRadius = Mathf.CeilToInt(radius / 64f) + 1;
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(zoneRadius, 0, true), sectorObjects, null);
        // The sector results are then filtered by exact 3D distance.
        return sectorObjects.Where(x => x != null && (x.GetPosition() - point).sqrMagnitude <= radius * radius).ToArray();
    }
    /// <summary>
    /// Maps each prefab with a PrivateArea by its stable name hash and searches sectors wide enough
    /// for the largest ward radius. An enabled ward covers the point when its horizontal distance
    /// is less than its radius. The result is true if any covering ward lists the principal as
    /// creator or permitted user, or if no ward covers the point.
    /// </summary>
    internal static bool WardAllows(Vector3 point, long principal)
    {
        if (ZNetScene.instance == null) return false;
        var areas = new System.Collections.Generic.Dictionary<int, PrivateArea>();
        var maximumRadius = 0f;
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var area = prefab == null ? null : prefab.GetComponent<PrivateArea>();
            if (area == null) continue;
            // One invalid ward radius anywhere in the prefab list denies every point.
            if (!Finite(area.m_radius) || area.m_radius < 0 || area.m_radius > 2048) return false;
            areas[prefab.name.GetStableHashCode()] = area;
            maximumRadius = Math.Max(maximumRadius, area.m_radius);
        }
        var conflict = false; var owner = false;
        var sectorObjects = new List<ZDO>();
        var zoneRadius = Mathf.CeilToInt(maximumRadius / 64f) + 1;
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(zoneRadius, 0, true), sectorObjects, null);
        foreach (var instance in sectorObjects)
        {
            if (!areas.TryGetValue(instance.GetPrefab(), out var prototype) || !instance.GetBool(ZDOVars.s_enabled, false)) continue;
            var offset = instance.GetPosition() - point;
            if (offset.x * offset.x + offset.z * offset.z >= prototype.m_radius * prototype.m_radius) continue;
            var allowed = instance.GetLong(ZDOVars.s_creator, 0L) == principal;
            var permitted = instance.GetInt(ZDOVars.s_permitted, 0);
            // A permitted-user count outside 0 to 1024 denies access rather than being clamped.
            if (permitted < 0 || permitted > 1024) return false;
            for (var i = 0; i < permitted && !allowed; i++) allowed = instance.GetLong("pu_id" + i.ToString(), 0L) == principal;
            owner |= allowed; conflict |= !allowed;
        }
        // Example: two overlapping wards where one permits the principal returns true; a single
        // covering ward that does not permit returns false.
        return owner ? true : !conflict;
    }
    internal static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
/// Shared length-prefixed packet contract.
internal static class OperationPacket
{
    /// <summary>
    /// Reads an int length prefix that must be non-negative, at most the maximum (64 KiB by
    /// default), and no longer than the bytes remaining.
    /// </summary>
    internal static byte[] Bytes(ZPackage packet, int maximum = 64 * 1024)
    {
        var count = packet.ReadInt();
        if (count < 0 || count > maximum || count > packet.Size() - packet.GetPos()) throw new System.IO.InvalidDataException("Invalid operation payload length");
        return packet.ReadByteArray(count);
    }
    internal static void End(ZPackage packet)
    {
        // The whole packet must be consumed.
        if (packet.GetPos() != packet.Size()) throw new System.IO.InvalidDataException("Trailing operation packet data");
    }
}
/// A deterministic validation failure.
internal sealed class OperationRejectedException : Exception { public OperationRejectedException(string reason) : base(reason) => Data["Runic.OperationDisposition"] = "rejected"; }
/// The server world has not reached the predecessor commit.
internal sealed class OperationDeferredException : Exception { public OperationDeferredException(string reason) : base(reason) => Data["Runic.OperationDisposition"] = "deferred"; }
/// Immutable dispatched operation request.
internal sealed class OperationRequest
{
    public readonly string World, Actor, Id, Kind;
    private readonly byte[] payload;
    public readonly string Fingerprint;
    public byte[] Payload => (byte[])payload.Clone();
    /// <summary>
    /// Valid forbids newlines, so joining with newline cannot make two different triples hash the
    /// same.
    /// </summary>
    public string Key => Hash(World + "\n" + Actor + "\n" + Id);
    public OperationRequest(string world, string actor, string id, string kind, byte[] payload)
    {
        World = Valid(world); Actor = Valid(actor); Id = Valid(id); Kind = Valid(kind);
        if (payload == null || payload.Length > 64 * 1024) throw new System.ArgumentException("Invalid payload");
        this.payload = (byte[])payload.Clone();
        // The fingerprint covers the kind and payload but not world, actor or id.
        Fingerprint = Hash(Kind + "\n" + Convert.ToBase64String(this.payload));
    }
    private static string Valid(string value)
    {
        // Identities must be non-blank, at most 256 characters, and free of CR and LF.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Contains("\n") || value.Contains("\r")) throw new System.ArgumentException("Invalid operation identity");
        return value;
    }
    internal static string Hash(string value)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Produces 64 uppercase hexadecimal characters with the dashes removed.
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-", "");
    }
}
/// <summary>
/// Holds one endpoint's serialized state before and after a change, each up to 4 MiB and exposed
/// only as fresh copies.
/// </summary>
internal sealed class EndpointChange
{
    public readonly string Endpoint;
    private readonly byte[] before, after;
    public byte[] Before => (byte[])before.Clone(); public byte[] After => (byte[])after.Clone();
    public EndpointChange(string endpoint, byte[] before, byte[] after)
    {
        if (string.IsNullOrWhiteSpace(endpoint) || endpoint.Length > 256 || before == null || after == null || before.Length > 4096 * 1024 || after.Length > 4096 * 1024) throw new System.ArgumentException("Invalid endpoint change");
        Endpoint = endpoint; this.before = (byte[])before.Clone(); this.after = (byte[])after.Clone();
    }
}
/// Immutable validated mutation plan.
internal sealed class OperationPlan
{
    public readonly System.Collections.Generic.IReadOnlyList<EndpointChange> Changes;
    public readonly bool Native;
    private readonly byte[] response;
    public byte[] Response => (byte[])response.Clone();
    public OperationPlan(System.Collections.Generic.IEnumerable<EndpointChange> changes, byte[] response, bool native = true)
    {
        var values = changes?.ToArray() ?? throw new System.ArgumentNullException(nameof(changes));
        // Up to 128 non-null changes, each endpoint used once under ordinal comparison, and a
        // non-null response of at most 64 KiB.
        if (values.Length > 128 || values.Any(x => x == null) || values.Select(x => x.Endpoint).Distinct(System.StringComparer.Ordinal).Count() != values.Length || response == null || response.Length > 64 * 1024) throw new System.ArgumentException("Invalid operation plan");
        Changes = System.Array.AsReadOnly(values); this.response = (byte[])response.Clone(); Native = native;
    }
}
internal sealed class OperationResult
{
    public readonly OperationStatus Status; public readonly string Reason; private readonly byte[] payload;
    public byte[] Payload => (byte[])payload.Clone();
    /// <summary>
    /// A null reason becomes an empty string and a null payload becomes an empty array, so readers
    /// never see null.
    /// </summary>
    public OperationResult(OperationStatus status, string reason = "", byte[] payload = null) { Status = status; Reason = reason ?? ""; this.payload = payload == null ? System.Array.Empty<byte>() : (byte[])payload.Clone(); }
}
/// <summary>
/// Bundles a request with its plan and result so the three can be kept together.
/// </summary>
internal sealed class OperationRecord
{
    public readonly OperationRequest Request; public readonly OperationPlan Plan; public readonly OperationResult Result;
    public OperationRecord(OperationRequest request, OperationPlan plan, OperationResult result) { Request = request; Plan = plan; Result = result; }
}
