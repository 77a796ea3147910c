/*
 * Pulls matching ground items into managed drawers instead of using the plugin's own retrieval. On
 * the drawer's owner, Tick scans for drops of the assigned prefab and claims a native drop by
 * writing a random token into its ZDO. It submits at most one request per call, either straight to
 * SharedOperationHost on a dedicated server or through InventoryOperationNetwork. Plan checks
 * ownership, range and the drop's state again, adopts a drop that is not yet managed into
 * ManagedWorldDrops, and returns two writes: one that consumes the accepted part of the drop and
 * one that updates the drawer ledger. Pending holds the drawers with a request in flight, so Tick
 * starts no second request for a drawer until the first one completes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;


namespace RunicAutomation.Operations;

internal static class ManagedDrawerRetrieval
{
    private const string Kind = "drawer.retrieve.v1";

    /// <summary>
    /// Holds drawer ZDOIDs with an outstanding request. An id is added before sending and removed
    /// by the completion callback or on immediate failure.
    /// </summary>
    private static HashSet<ZDOID> Pending =>
        SharedState.Get("operations.drawer-retrieval.pending.v1", () => new HashSet<ZDOID>());

    /// <summary>
    /// Forgets every in-flight request, so Tick may submit for any drawer again.
    /// </summary>
    internal static void Clear() => Pending.Clear();

    /// <summary>
    /// The authorizer always allows; all checks happen in Plan.
    /// </summary>
    internal static void Register() => SharedOperationHost.RegisterBackground(
        Kind, (_, _) => null, Plan, revisionGuarded: false);

    /// <summary>
    /// True when the actor stands for the drawer's current owner. That is either this session
    /// owning the drawer with the server-drawer actor Tick uses on a dedicated server, or the
    /// actor's principal being the local player on the owning session or a connected peer whose uid
    /// owns the drawer.
    /// </summary>
    private static bool Owner(string actor, ZDO drawer)
    {
        if (drawer.GetOwner() == ZDOMan.GetSessionID() &&
            actor == "server-drawer:" + drawer.m_uid) return true;
        if (!NetworkInventoryAccess.TryPosition(actor, out var principal, out _)) return false;
        return (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == principal &&
                drawer.GetOwner() == ZDOMan.GetSessionID()) ||
            ZNet.instance.GetPeers().Any(p =>
                NetworkInventoryAccess.TryPeerPrincipal(p, out var peerPrincipal, out _) &&
                peerPrincipal == principal && p.m_uid == drawer.GetOwner());
    }

    private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(
        string actor, byte[] bytes, Func<string, byte[]> read)
    {
        var pkg = new ZPackage(bytes);
        var drawer = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
        var ground = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
        var token = pkg.ReadString();
        // Before throwing, releases a claim that was never adopted. If the drop still carries this
        // token and has no managed record, the marker is cleared and sent, and the drop goes back
        // to native handling.
        void Reject(string reason)
        {
            // Do not delete a native item on requester-side rejection.
            if (ground != null && ground.GetString(ManagedWorldDrops.Marker, "") == token &&
                ManagedWorldDrops.Read(ground) == null)
            {
                ground.Set(ManagedWorldDrops.Marker, "");
                ZDOMan.instance.ForceSendZDO(ground.m_uid);
            }
            throw new OperationRejectedException(reason);
        }
        var ownerRevision = pkg.ReadInt();
        var native = OperationPacket.Bytes(pkg, 65536);
        OperationPacket.End(pkg);
        // The token must be a 32-digit hex GUID, the form Tick mints.
        if (drawer == null || ground == null || !Guid.TryParseExact(token, "N", out _) ||
            !ManagedDrawerInventory.IsDrawer(NetworkInventoryAccess.Descriptor(drawer)) ||
            !Owner(actor, drawer)) Reject("drawer-retrieval-owner-changed");
        var pluginType = Type.GetType("itemdrawers.ItemDrawerPlugin, itemdrawers", true);
        var enabled = (bool)AccessTools.Property(pluginType, "RetreiveEnabled").GetValue(null);
        var radius = (float)AccessTools.Property(pluginType, "RetreiveRadius").GetValue(null);
        // The range check mirrors Tick's scan sphere: its centre is one unit above the drawer, and
        // the radius comes from the plugin and must be finite, between 0 and 100. Squared lengths
        // avoid a square root, so with radius 5 a drop 4 units sideways at the centre's height
        // passes.
        if (!enabled || float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0 || radius > 100 ||
            (ground.GetPosition() - drawer.GetPosition() - Vector3.up).sqrMagnitude > radius * radius)
            Reject("drawer-retrieval-out-of-range");
        var existing = ManagedChestLedger.Read(drawer);
        var inventory = ManagedChestLedger.Inventory(existing);
        var groundBytes = ManagedWorldDrops.Read(ground);
        if (groundBytes == null)
        {
            // Only ground items emitted by this client's item-owner scan are
            // eligible for the first authoritative adoption.
            if (ground.GetOwner() != drawer.GetOwner() || ground.OwnerRevision != ownerRevision ||
                ground.GetString(ManagedWorldDrops.Marker, "") != token)
                Reject("ground-item-owner-changed");
            var prefab = ObjectDB.instance.GetItemPrefab(ground.GetPrefab());
            var source = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData.Clone();
            if (source == null) Reject("ground-item-prefab-unavailable");
            source.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(source, ground, -1);
            source.m_gridPos = Vector2i.zero;
            var snapshot = new Inventory("Ground item", null, 1, 1);
            snapshot.GetAllItems().Add(source);
            // The item is rebuilt from the prefab and the drop's ZDO and compared with the
            // requester's snapshot. A mismatch defers instead of calling Reject, so the token
            // claim stays in place.
            if (!OwnerOperationQueue.Same(NativeInventoryCodec.Save(snapshot), native))
                throw new OperationDeferredException("ground-item-snapshot-pending");
            // Adoption turns the native drop into a managed record under this token; a later
            // request finds groundBytes set and skips the checks above.
            groundBytes = ManagedWorldDrops.Adopt(ground, native, token);
        }
        // The managed drop must hold exactly one stack; Single throws otherwise.
        var incoming = ManagedWorldDrops.Inventory(groundBytes).GetAllItems().Single();
        // An unassigned drawer is refused here as well, since its empty assignment cannot match a
        // prefab name.
        if (ManagedDrawerInventory.Assignment(inventory) != incoming.m_dropPrefab.name)
            Reject("drawer-assignment-changed");
        // Takes as much as fits: a 50-stack with room for 20 adds 20, and Consume is given 20.
        var accepted = Math.Min(incoming.m_stack,
            NativeInventoryCodec.CapacityFor(inventory, incoming));
        if (accepted < 1) Reject("drawer-full-or-item-metadata-unsupported");
        var received = incoming.Clone();
        received.m_stack = accepted;
        if (!NativeInventoryCodec.AddExact(inventory, received))
            Reject("drawer-capacity-changed");
        return Tuple.Create(new[] {
            // Remove the pickup only after the exact prefix was durably added.
            ManagedWorldDrops.Consume(ground, groundBytes, accepted),
            Tuple.Create(ManagedChestLedger.Endpoint(drawer.m_uid), existing,
                ManagedChestLedger.Next(existing, inventory))
        }, Array.Empty<byte>());
    }

    /// <summary>
    /// Runs in place of the plugin's RetreiveItems. It does nothing unless this peer owns a valid
    /// drawer with no request pending and retrieval is enabled.
    /// </summary>
    internal static void Tick(Container drawer)
    {
        var drawerView = drawer.GetComponent<ZNetView>();
        if (!InventoryOperationNetwork.Ready || drawerView == null || !drawerView.IsValid() ||
            !drawerView.IsOwner() || Pending.Contains(drawerView.GetZDO().m_uid)) return;
        var pluginType = Type.GetType("itemdrawers.ItemDrawerPlugin, itemdrawers", true);
        if (!(bool)AccessTools.Property(pluginType, "RetreiveEnabled").GetValue(null)) return;
        var delayField = AccessTools.Field(drawer.GetType(), "_pickupDelay");
        var delay = (int)delayField.GetValue(drawer);
        // Uses the plugin's own _pickupDelay counter: while it is positive, each call only
        // decrements it.
        if (delay > 0) { delayField.SetValue(drawer, delay - 1); return; }
        // Reads the assignment from the ZDO snapshot; an unassigned drawer pulls nothing.
        var assignment = ManagedDrawerInventory.Assignment(
            NativeInventoryCodec.Load(ManagedDrawerInventory.ReadNative(drawerView.GetZDO()),
                1, 1, "Runic operation"));
        if (assignment.Length == 0) return;
        var radius = (float)AccessTools.Property(pluginType, "RetreiveRadius").GetValue(null);
        // Uses the same centre and radius as Plan's range check, limited to the item layer.
        foreach (var collider in Physics.OverlapSphere(drawer.transform.position + Vector3.up,
                     radius, LayerMask.GetMask("item")))
        {
            var body = collider.attachedRigidbody;
            var drop = body == null ? null : body.GetComponent<ItemDrop>();
            var itemView = drop == null ? null : drop.GetComponent<ZNetView>();
            if (itemView == null || !itemView.IsValid()) continue;
            var item = drop.m_itemData;
            if (item.m_dropPrefab?.name != assignment) continue;
            // A native drop must be owned here, because Plan compares the drop's owner with the
            // drawer's. Ownership is requested and the drop is retried on a later tick.
            if (!ManagedWorldDrops.Managed(itemView.GetZDO()) && !itemView.IsOwner())
            {
                drop.RequestOwn();
                continue;
            }
            if (!drop.CanPickup(true)) continue;
            // Load refreshes the item data from the drop's ZDO, so the snapshot matches what Plan
            // rebuilds from that same ZDO.
            drop.Load();
            var source = new Inventory("Ground item", null, 1, 1);
            var native = drop.m_itemData.Clone();
            native.m_gridPos = Vector2i.zero;
            source.GetAllItems().Add(native);
            var token = itemView.GetZDO().GetString(ManagedWorldDrops.Marker, "");
            // An existing marker is reused, so a drop that is already claimed or managed keeps the
            // token Plan expects.
            bool minted = token.Length == 0;
            if (minted)
            {
                token = Guid.NewGuid().ToString("N");
                // Claim the native path before any peer can turn the drop into
                // a managed item.
                itemView.GetZDO().Set(ManagedWorldDrops.Marker, token);
                ZDOMan.instance.ForceSendZDO(itemView.GetZDO().m_uid);
            }
            // Fields are written in Plan's read order: drawer id, drop id, token, owner revision,
            // snapshot.
            var pkg = new ZPackage();
            pkg.Write(drawerView.GetZDO().m_uid);
            pkg.Write(itemView.GetZDO().m_uid);
            pkg.Write(token);
            pkg.Write((int)itemView.GetZDO().OwnerRevision);
            pkg.Write(NativeInventoryCodec.Save(source));
            var drawerUid = drawerView.GetZDO().m_uid;
            // The drawer is marked pending before submitting, and the callback clears the mark
            // whatever the outcome.
            Pending.Add(drawerUid);
            Action<int, string, byte[]> done = (_, _, _) => Pending.Remove(drawerUid);
            var world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            var id = Guid.NewGuid().ToString("N");
            // A dedicated server with no player submits directly under the server-drawer actor
            // that Owner accepts. Any status other than Accepted is completed at once so Pending
            // is cleared, while an accepted submission stays pending for the callback handed to
            // Submit.
            if (ZNet.instance.IsServer() && Player.m_localPlayer == null)
            {
                var submitted = SharedOperationHost.Submit(world,
                    "server-drawer:" + drawerUid, id, Kind, pkg.GetArray(), done);
                if (submitted.Item1 != (int)OperationStatus.Accepted)
                    done(submitted.Item1, submitted.Item2, submitted.Item3);
                // At most one drop is submitted per call.
                break;
            }
            else if (InventoryOperationNetwork.Send(world, id, Kind, pkg.GetArray(), done)) break;
            // After a failed send the pending mark is dropped so a later tick can try again.
            Pending.Remove(drawerUid);
            // Revert only this minted claim after transport failure.
            // Never clear a token whose acknowledged receipt won.
            if (minted && itemView.IsValid() &&
                itemView.GetZDO().GetString(ManagedWorldDrops.Marker, "") == token)
            {
                itemView.GetZDO().Set(ManagedWorldDrops.Marker, "");
                ZDOMan.instance.ForceSendZDO(itemView.GetZDO().m_uid);
            }
            break;
        }
    }
}
