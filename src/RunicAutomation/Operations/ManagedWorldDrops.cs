/*
 * Keeps one finite ground item in step with a shared operation ledger entry named by "world-drop:"
 * plus a GUID token. Adopt and Create seed that ledger, and Consume, the pickup handler and the
 * retire handler each return an (endpoint, before, after) transition for the host to commit. A
 * server-side Session records which ZDO carries each token, rebuilds those links after load, and
 * publishes every committed image back onto its ZDO. The static wrappers reach the Session through
 * a delegate table obtained from SharedState. The Harmony patches at the end turn off native
 * pickup, stacking and saving for marked drops, so that only the ledger changes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

using HarmonyLib;

using UnityEngine;

namespace RunicAutomation.Operations
{
    /// <summary>Shared committed plan/application for an exclusively reserved finite world item.</summary>
    internal static class ManagedWorldDrops
    {
        /// <summary>
        /// ZDO string key holding the token. Managed treats any non-empty value as managed, and
        /// setting it to "" hands the object back to native handling.
        /// </summary>
        internal const string Marker = "runic.inventory.world-drop.v1";
        /// <summary>
        /// Every ledger endpoint is this prefix plus a token. The projection registration and the
        /// recovery enumeration both match on it.
        /// </summary>
        private const string Prefix = "world-drop:";
        private const string PickupKind = "inventory.pickup-drop.v1";
        private const string RetireKind = "inventory.retire-drop.v1";

        /// <summary>
        /// Maps "tick", "clear" and "project" to Session delegates. The casts in the wrappers below
        /// must match the delegate types built in Session.Routes.
        /// </summary>
        private static Dictionary<string, Delegate> Routes
        {
            get
            {
                return SharedState.Get("operations.world-drops.v1", () => new Session().Routes());
            }
        }

        /// <summary>
        /// A null ZDO counts as unmanaged.
        /// </summary>
        internal static bool Managed(ZDO zdo)
        {
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(Marker));
        }

        internal static void Tick()
        {
            ((Action)Routes["tick"])();
        }

        internal static void Clear()
        {
            ((Action)Routes["clear"])();
        }

        internal static void Project(ZDO zdo)
        {
            ((Action<ZDO>)Routes["project"])(zdo);
        }

        /// <summary>
        /// Takes a serialized 1x1 snapshot of an existing ground item and binds it to a token. The
        /// snapshot must hold exactly one item whose drop-prefab hash equals the ZDO's prefab. If a
        /// ledger already exists for the token, it is kept and returned, and the new snapshot is
        /// ignored.
        /// </summary>
        internal static byte[] Adopt(
            ZDO zdo,
            byte[] items,
            string token)
        {
            var inventory = NativeInventoryCodec.Load(
                items,
                1,
                1,
                "Runic operation");
            if (inventory.NrOfItems() != 1
                || inventory.GetAllItems()[0].m_dropPrefab.name.GetStableHashCode()
                != zdo.GetPrefab())
            {
                throw new OperationRejectedException("ground-item-snapshot-invalid");
            }

            var image = new Image
            {
                Token = token,
                SourceOrigin = WorldInventoryOrigin.Ensure(zdo),
                Position = zdo.GetPosition(),
                Prefab = zdo.GetPrefab(),
                Items = items,
                Active = true
            };
            // The marker is set before Project runs, because Project returns early for any ZDO
            // that Managed rejects.
            zdo.Set(Marker, token);
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            var current = SharedOperationHost.Read(Prefix + token)
                ?? SharedOperationHost.Import(Prefix + token, image.Encode());
            Project(zdo);
            return current;
        }

        /// <summary>
        /// Plans the removal of amount units from the ledger copy of the item and writes nothing
        /// itself. Taking the whole stack only clears Active. Taking part of it re-saves the
        /// smaller stack, so stack 10 with amount 3 leaves 7 and stays active, while amount 10
        /// makes the image inactive.
        /// </summary>
        internal static Tuple<string, byte[], byte[]> Consume(
            ZDO zdo,
            byte[] before,
            int amount)
        {
            var image = Image.Decode(FileOperationEndpoints.Inventory(before));
            var inventory = NativeInventoryCodec.Load(
                image.Items,
                1,
                1,
                "Runic operation");
            var item = inventory.GetAllItems().Single();
            // Rejects an inactive image and any amount outside the range 1 to the current stack.
            if (!image.Active || amount < 1 || amount > item.m_stack)
                throw new OperationRejectedException("ground-item-changed");
            if (amount == item.m_stack) image.Active = false;
            else
            {
                item.m_stack -= amount;
                image.Items = NativeInventoryCodec.Save(inventory);
            }
            return Tuple.Create(
                Prefix + image.Token,
                before,
                FileOperationEndpoints.Next(before, image.Encode()));
        }

        internal static byte[] Read(ZDO zdo)
        {
            return SharedOperationHost.Read(Prefix + zdo.GetString(Marker));
        }

        /// <summary>
        /// Decodes a ledger image into its one-slot inventory without checking Active.
        /// </summary>
        internal static Inventory Inventory(byte[] image)
        {
            return NativeInventoryCodec.Load(
                Image.Decode(FileOperationEndpoints.Inventory(image)).Items,
                1,
                1,
                "Runic operation");
        }

        /// <summary>
        /// Plans a new production output. The ledger is first imported in an inactive state, and
        /// the returned transition then activates it. If the ledger's revision is already above
        /// zero, that output was committed earlier and the call is rejected.
        /// </summary>
        internal static Tuple<string, byte[], byte[]> Create(
            string token,
            Vector3 position,
            ItemDrop.ItemData item)
        {
            // Tokens must be 32 hex digits with no dashes, the same "N" GUID format that
            // Image.Decode requires.
            if (!Guid.TryParseExact(token, "N", out _))
                throw new InvalidOperationException("Invalid output identity");
            var inventory = new Inventory(
                "Production output",
                null,
                1,
                1);
            // Sets the grid position on the clone, leaving the caller's item untouched. Position
            // 0,0 is the only slot in the 1x1 inventory.
            var owned = item.Clone();
            owned.m_gridPos = Vector2i.zero;
            inventory.GetAllItems().Add(owned);
            var image = new Image
            {
                Token = token,
                Position = position,
                Prefab = item.m_dropPrefab.name.GetStableHashCode(),
                Items = NativeInventoryCodec.Save(inventory),
                Active = false
            };
            var endpoint = Prefix + token;
            var before = SharedOperationHost.Read(endpoint)
                ?? SharedOperationHost.Import(endpoint, image.Encode());
            if (FileOperationEndpoints.Revision(before) != 0L)
                throw new OperationRejectedException("production-output-already-created");
            // The baseline is imported with Active false, so only the committed transition makes
            // the drop exist.
            image.Active = true;
            return Tuple.Create(
                endpoint,
                before,
                FileOperationEndpoints.Next(before, image.Encode()));
        }

        /// <summary>
        /// Client-side request to pick up a managed drop. It requires the live, non-teleporting
        /// local player, an idle escrow and a ready network. It also requires room for the entire
        /// stack, so there are no partial pickups. It returns whatever
        /// CharacterOperationEscrow.Begin reports.
        /// </summary>
        internal static bool Pickup(Player player, ItemDrop drop)
        {
            if (
                player == null
                || player != Player.m_localPlayer
                || player.IsDead()
                || player.IsTeleporting()
                || CharacterOperationEscrow.Busy
                || !InventoryOperationNetwork.Ready)
                return false;
            // Loads the item data from the ZDO so that the capacity check uses the current stack.
            drop.Load();
            if (NativeInventoryCodec.CapacityFor(
                player.GetInventory(),
                drop.m_itemData) < drop.m_itemData.m_stack)
                return false;
            var target = drop.GetComponent<ZNetView>();
            // Captured at request time so that the completion message describes the stack that was
            // requested.
            var item = drop.m_itemData.Clone();
            return CharacterOperationEscrow.Begin(
                PickupKind,
                escrow =>
                {
                    // The server handler reads the ZDOID first and then a byte array holding an
                    // inventory. Since no items are escrowed, that inventory must decode as empty.
                    var package = new ZPackage();
                    package.Write(target.GetZDO().m_uid);
                    package.Write(escrow);
                    return package.GetArray();
                },
                Array.Empty<Tuple<ItemDrop.ItemData, int>>(),
                (accepted, reason) =>
                {
                    // The message appears only when the request was accepted and the same player
                    // is still the local one.
                    if (accepted && player == Player.m_localPlayer)
                        player.ShowPickupMessage(item, item.m_stack);
                });
        }

        /// <summary>
        /// The ledger payload. Encode always writes schema 2, and Decode also accepts schema 1,
        /// which ends before SourceOrigin. The field order in both methods must stay identical.
        /// </summary>
        private sealed class Image
        {
            internal string Token;
            internal Vector3 Position;
            internal int Prefab;
            internal byte[] Items;
            internal bool Active;

            /// <summary>
            /// Defaults to "" so that schema-1 images and created outputs carry no origin. Callers
            /// test its Length, so it must never be null.
            /// </summary>
            internal string SourceOrigin = "";

            internal byte[] Encode()
            {
                var package = new ZPackage();
                package.Write(2);
                package.Write(Token);
                package.Write(Position);
                package.Write(Prefab);
                package.Write(Active);
                package.Write(Items);
                package.Write(SourceOrigin);
                return package.GetArray();
            }

            internal static Image Decode(byte[] bytes)
            {
                var package = new ZPackage(bytes);
                var schema = package.ReadInt();
                if (schema != 1 && schema != 2)
                    throw new InvalidOperationException("Unknown world drop schema");
                var image = new Image
                {
                    Token = package.ReadString(),
                    Position = package.ReadVector3(),
                    Prefab = package.ReadInt(),
                    Active = package.ReadBool(),
                    Items = OperationPacket.Bytes(package, 64 * 1024)
                };
                if (schema >= 2) image.SourceOrigin = package.ReadString();
                OperationPacket.End(package);
                // A decoded image must have an "N"-format GUID token and a finite position, or
                // decoding throws.
                if (
                    !Guid.TryParseExact(image.Token, "N", out _)
                    || !NetworkInventoryAccess.Finite(image.Position))
                    throw new InvalidOperationException("Invalid world drop image");
                return image;
            }
        }

        /// <summary>
        /// Server-side state. `objects` maps token to ZDOID. `recovered` marks that the load-time
        /// scan is done. `registered` makes Register run only once. `projecting` blocks re-entry
        /// while Publish writes a ZDO.
        /// </summary>
        private sealed class Session
        {
            private readonly Dictionary<string, ZDOID> objects =
                new Dictionary<string, ZDOID>();
            private bool recovered, registered, projecting;
            private float nextOrphanCheck;

            internal Dictionary<string, Delegate> Routes()
            {
                return new Dictionary<string, Delegate>
                {
                    { "tick", (Action)Tick },
                    { "clear", (Action)(() =>
                    {
                        // `registered` is left set so the handlers are not registered twice, and
                        // resetting `recovered` makes the next Tick rescan the world.
                        objects.Clear();
                        recovered = false;
                        projecting = false;
                    }) },
                    { "project", (Action<ZDO>)Project }
                };
            }

            /// <summary>
            /// Registers the pickup and retire operations, the animal-consumption operations, the
            /// projection callback for the prefix, and a lifecycle adapter. The adapter maps a
            /// managed ZDO to a retire request for its token and returns null for unmanaged ZDOs.
            /// </summary>
            private void Register()
            {
                if (registered) return;
                SharedOperationHost.Register(
                    PickupKind,
                    AuthorizePickup,
                    Pickup);
                ManagedAnimalConsumption.Register();
                SharedOperationHost.Register(
                    RetireKind,
                    (actor, _) => actor == "world-destruction"
                        ? null
                        : "internal-world-operation-only",
                    Retire);
                SharedOperationHost.RegisterProjection(Prefix, Publish);
                InventoryWorldLifecycle.RegisterAdapter(
                    "world-drop",
                    zdo => Managed(zdo)
                        ? Tuple.Create(
                            RetireKind,
                            zdo.GetString(Marker))
                        : null,
                    () => {}
                );
                registered = true;
            }

            /// <summary>
            /// Registers on every peer, but does its remaining work only on the server with the
            /// network ready. The first such Tick performs recovery, and later Ticks run an orphan
            /// sweep every 5 seconds; a sweep at t=100 schedules the next one for t≥105.
            /// </summary>
            private void Tick()
            {
                Register();
                if (!InventoryOperationNetwork.Ready || ZNet.instance == null
                    || !ZNet.instance.IsServer()) return;
                if (recovered)
                {
                    if (Time.realtimeSinceStartup >= nextOrphanCheck)
                    {
                        nextOrphanCheck
                            = Time.realtimeSinceStartup + 5f;
                        // Iterates over a copy because entries are removed inside the loop.
                        foreach (var pair in objects.ToArray())
                        {
                            var zdo = ZDOMan.instance.GetZDO(pair.Value);
                            // A reserved item with no ledger, owned either by
                            // this host or by a disconnected peer, must not
                            // remain a permanent nonconsuming interaction.
                            if (zdo != null
                                && SharedOperationHost.Read(Prefix + pair.Key)
                                == null
                                && (zdo.GetOwner()
                                    == ZDOMan.GetSessionID()
                                    || ZNet.instance.GetPeer(zdo.GetOwner()) == null))
                            {
                                // Clearing the marker makes Managed false, so the object returns
                                // to native pickup and save, and it leaves the map.
                                zdo.Set(Marker, "");
                                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                                objects.Remove(pair.Key);
                            }
                        }
                    }
                    return;
                }
                // Reads ZDOMan's private ZDOID-to-ZDO table through reflection to reach every
                // loaded object.
                var objectsByID = (Dictionary<ZDOID, ZDO>)AccessTools.Field(
                    typeof(ZDOMan),
                    "m_objectsByID").GetValue(ZDOMan.instance);
                foreach (var zdo in objectsByID.Values.Where(Managed))
                {
                    var token = zdo.GetString(Marker);
                    // Two loaded objects with the same token abort the scan with an exception
                    // before `recovered` is set.
                    if (objects.ContainsKey(token))
                        throw new InvalidOperationException(
                            "Duplicate production drop identity");
                    objects[token] = zdo.m_uid;
                }
                // Keeps only origin values carried by exactly one loaded ZDO. Ambiguous origins
                // are dropped, so their ledgers are not adopted.
                var origins = objectsByID.Values
                    .Where(z => z.GetString(WorldInventoryOrigin.Key).Length > 0)
                    .GroupBy(z => z.GetString(WorldInventoryOrigin.Key))
                    .Where(g => g.Count() == 1)
                    .ToDictionary(g => g.Key, g => g.First());
                foreach (var pair
                    in SharedOperationHost.Enumerate(Prefix))
                {
                    var image = Image.Decode(
                        FileOperationEndpoints.Inventory(pair.Item2));
                    // Ledgers without a managed object adopt the unique
                    // world object carrying their source origin.
                    if (
                        !objects.ContainsKey(image.Token)
                        && image.SourceOrigin.Length > 0
                        && origins.TryGetValue(
                            image.SourceOrigin,
                            out var source)
                        && source.GetPrefab() == image.Prefab)
                    {
                        source.Set(Marker, image.Token);
                        objects[image.Token] = source.m_uid;
                    }
                    // An image at revision 0 with no origin is a Create baseline whose activation
                    // has not been committed, so it is not projected.
                    if (FileOperationEndpoints.Revision(pair.Item2) > 0
                        || image.SourceOrigin.Length > 0)
                    {
                        SharedOperationHost.RefreshProjection(pair.Item1);
                    }
                }
                recovered = true;
            }

            /// <summary>
            /// Records the token-to-ZDO link and publishes the current ledger image onto that
            /// object. It does nothing while a publish is already running.
            /// </summary>
            private void Project(ZDO zdo)
            {
                if (projecting || !Managed(zdo) || ZNet.instance == null
                    || !ZNet.instance.IsServer()) return;
                var token = zdo.GetString(Marker);
                objects[token] = zdo.m_uid;
                var bytes = SharedOperationHost.Read(Prefix + token);
                if (bytes != null) Publish(Prefix + token, bytes);
            }

            /// <summary>
            /// Projection callback for committed images. An inactive image with a known object is
            /// passed to the lifecycle for removal. An active image with no live object gets a new
            /// persistent, server-owned ZDO carrying the marker. The item is then written into the
            /// ZDO and force-sent.
            /// </summary>
            private void Publish(string endpoint, byte[] image)
            {
                if (projecting) return;
                var parsed = Image.Decode(
                    FileOperationEndpoints.Inventory(image));
                ZDO zdo = objects.TryGetValue(parsed.Token, out var id)
                    ? ZDOMan.instance.GetZDO(id)
                    : null;
                if (!parsed.Active)
                {
                    if (zdo != null)
                        InventoryWorldLifecycle.RecoverRemoved(
                            zdo.m_uid,
                            RetireKind,
                            parsed.Token);
                    return;
                }
                // Guards re-entry through Project while the ZDO is being written, and the finally
                // block clears the guard even when a check throws.
                projecting = true;
                try
                {
                    if (zdo == null)
                    {
                        zdo = ZDOMan.instance.CreateNewZDO(
                            parsed.Position,
                            parsed.Prefab);
                        zdo.SetPrefab(parsed.Prefab);
                        zdo.Persistent = true;
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        zdo.Set(Marker, parsed.Token);
                        objects[parsed.Token] = zdo.m_uid;
                    }
                    // A token must never move to a different prefab, so a mismatch aborts the
                    // projection.
                    if (zdo.GetPrefab() != parsed.Prefab)
                        throw new InvalidOperationException(
                            "World drop prefab identity changed");
                    var inventory = NativeInventoryCodec.Load(
                        parsed.Items,
                        1,
                        1,
                        "Runic operation");
                    var item = inventory.GetAllItems().Single();
                    if (parsed.SourceOrigin.Length > 0)
                        zdo.Set(WorldInventoryOrigin.Key, parsed.SourceOrigin);
                    ItemDrop.SaveToZDO(item, zdo);
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                }
                finally
                {
                    projecting = false;
                }
            }

            /// <summary>
            /// Reads only the ZDOID from the payload. The actor must be within 5 units of the drop:
            /// 25 is 5 squared, so an offset of 3,4,0 gives 9+16=25 and is allowed. Any exception
            /// becomes "invalid-pickup-request".
            /// </summary>
            private static string AuthorizePickup(string actor, byte[] bytes)
            {
                try
                {
                    var package = new ZPackage(bytes);
                    var zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
                    if (!Managed(zdo)
                        || !NetworkInventoryAccess.TryPosition(
                            actor,
                            out _,
                            out var position))
                        return "drop-unavailable";
                    return (position - zdo.GetPosition()).sqrMagnitude <= 25f
                        ? null
                        : "drop-out-of-range";
                }
                catch
                {
                    return "invalid-pickup-request";
                }
            }

            /// <summary>
            /// Server-side pickup. It re-authorizes the request, then requires the delivered
            /// inventory read from the payload to be empty. It moves the drop's one item into that
            /// inventory and returns the deactivating transition together with the filled delivery.
            /// </summary>
            private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Pickup(
                string actor,
                byte[] bytes,
                Func<string, byte[]> read)
            {
                var rejection = AuthorizePickup(actor, bytes);
                if (rejection != null)
                    throw new OperationRejectedException(rejection);
                var request = new ZPackage(bytes);
                var zdo = ZDOMan.instance.GetZDO(request.ReadZDOID());
                var delivered = NativeInventoryCodec.Load(
                    OperationPacket.Bytes(request, 64 * 1024),
                    32,
                    32,
                    "Runic operation");
                OperationPacket.End(request);
                if (delivered.NrOfItems() != 0)
                    throw new OperationRejectedException(
                        "unexpected-pickup-items");
                var endpoint = Prefix + zdo.GetString(Marker);
                // A missing ledger defers the operation instead of rejecting it, because
                // enrollment of the drop may still be pending.
                var before = read(endpoint)
                    ?? throw new OperationDeferredException(
                        "drop-enrollment-pending");
                var image = Image.Decode(
                    FileOperationEndpoints.Inventory(before));
                if (!image.Active)
                    throw new OperationRejectedException("drop-already-collected");
                var added = NativeInventoryCodec.AddAll(
                    delivered,
                    NativeInventoryCodec.Load(
                        image.Items,
                        1,
                        1,
                        "Runic operation"));
                if (!added)
                    throw new OperationRejectedException("drop-delivery-too-large");
                image.Active = false;
                return Tuple.Create(
                    new[]
                    {
                        Tuple.Create(
                            endpoint,
                            before,
                            FileOperationEndpoints.Next(before, image.Encode()))
                    },
                    NativeInventoryCodec.Save(delivered));
            }

            /// <summary>
            /// Payload is the token alone. A missing ledger defers the operation. An image that is
            /// already inactive yields no transitions, so repeated retires change nothing.
            /// Otherwise the image is marked inactive.
            /// </summary>
            private static Tuple<Tuple<string, byte[], byte[]>[], byte[]>
                Retire(string actor, byte[] bytes, Func<string, byte[]> read)
            {
                var package = new ZPackage(bytes);
                var token = package.ReadString();
                OperationPacket.End(package);
                var endpoint = Prefix + token;
                var before = read(endpoint)
                    ?? throw new OperationDeferredException("drop-ledger-missing");
                var image = Image.Decode(
                    FileOperationEndpoints.Inventory(before));
                if (!image.Active)
                    return Tuple.Create(
                        Array.Empty<Tuple<string, byte[], byte[]>>(),
                        Array.Empty<byte>());
                image.Active = false;
                return Tuple.Create(
                    new[]
                    {
                        Tuple.Create(
                            endpoint,
                            before,
                            FileOperationEndpoints.Next(before, image.Encode()))
                    },
                    Array.Empty<byte>());
            }
        }
    }

    /// <summary>Managed output pickup goes through the shared pickup operation.</summary>
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    internal static class ManagedOutputPickup
    {
        /// <summary>
        /// If an earlier prefix already skipped the original, this one also skips it and keeps
        /// __result. Unmanaged drops, or any drop while the network is not ready, use native
        /// pickup. Managed drops go through the shared operation, and a non-player Humanoid casts
        /// to null, which ManagedWorldDrops.Pickup treats as a refusal.
        /// </summary>
        private static bool Prefix(Humanoid __instance, GameObject go,
            bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return false;
            var drop = go == null ? null : go.GetComponent<ItemDrop>();
            if (
                !InventoryOperationNetwork.Ready
                || !ManagedWorldDrops.Managed(
                    drop?.GetComponent<ZNetView>()?.GetZDO())
            )
                return true;
            __result = ManagedWorldDrops.Pickup(
                __instance as Player,
                drop);
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
    internal static class ManagedOutputCanPickup
    {
        /// <summary>
        /// Replaces the native answer for managed drops only. They can be picked up once the
        /// network is ready and, when the auto-pickup delay applies, at least 0.5 seconds after
        /// spawn. A drop spawned 0.3 seconds ago therefore reports false for auto-pickup.
        /// </summary>
        private static void Postfix(
            ItemDrop __instance,
            bool autoPickupDelay,
            ref bool __result)
        {
            if (!InventoryOperationNetwork.Ready
                || !ManagedWorldDrops.Managed(
                    __instance.GetComponent<ZNetView>()?.GetZDO()))
                return;
            var spawn = (float)AccessTools.Field(
                typeof(ItemDrop),
                "m_spawnTime").GetValue(__instance);
            __result = InventoryOperationNetwork.Ready
                && (!autoPickupDelay || Time.time - spawn >= 0.5f);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems))]
    internal static class ManagedOutputStacking
    {
        /// <summary>
        /// Replaces IsOwner inside AutoStackItems. A neighbouring drop may be merged only if it is
        /// owned and is not managed while the network is ready, so a managed stack is never
        /// absorbed into another.
        /// </summary>
        private static bool MayMerge(ZNetView view)
        {
            return view.IsOwner()
                && (!InventoryOperationNetwork.Ready
                    || !ManagedWorldDrops.Managed(view.GetZDO()));
        }

        /// <summary>
        /// Skips auto-stacking entirely when the stacking drop is itself managed.
        /// </summary>
        private static bool Prefix(ItemDrop __instance)
        {
            return !InventoryOperationNetwork.Ready
                || !ManagedWorldDrops.Managed(
                    __instance.GetComponent<ZNetView>()?.GetZDO());
        }

        /// <summary>
        /// Rewrites each IsOwner call to the static MayMerge. The ZNetView already on the stack
        /// becomes its argument, and the opcode changes to Call because the target is static.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var owner = AccessTools.Method(
                typeof(ZNetView),
                nameof(ZNetView.IsOwner));
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(owner))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(ManagedOutputStacking),
                        nameof(MayMerge));
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Save))]
    internal static class ManagedOutputNativeSave
    {
        /// <summary>
        /// For managed drops, native Save is skipped so that only Publish writes the item data into
        /// the ZDO.
        /// </summary>
        private static bool Prefix(ItemDrop __instance)
        {
            return !InventoryOperationNetwork.Ready
                || !ManagedWorldDrops.Managed(
                    __instance.GetComponent<ZNetView>()?.GetZDO());
        }
    }
}
