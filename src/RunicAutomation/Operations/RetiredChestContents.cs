/*
 * Moves the items left in retired chest ledgers into world drops through shared operations. A
 * Recovery object, reached through named delegates in SharedState, collects the tokens of retired
 * chests that still hold items. While this peer is an active server, its Tick submits one
 * operation per chest. The planner turns items into stack-limited drops and writes the reduced
 * inventory back to the ledger, and each commit re-enqueues the chest so further batches follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RunicAutomation.Operations
{
    /// <summary>
    /// Recovers items left inside a retired chest by placing them in the world as drops.
    /// </summary>
    internal static class RetiredChestContents
    {
        private const string Kind = "inventory.recover-retired-contents.v1";

        /// <summary>
        /// The static methods reach the Recovery only through these untyped delegates, so the route
        /// names and casts must match the dictionary that Routes() builds.
        /// </summary>
        private static Dictionary<string, Delegate> Routes {
            get {
                return SharedState.Get("operations.retired-contents.v1",
                    () => new Recovery().Routes());
            }
        }

        internal static void Tick() {
            ((Action)Routes["tick"])();
        }

        internal static void Clear() {
            ((Action)Routes["clear"])();
        }

        /// <summary>
        /// Queues a chest only if it is retired, its item bytes are longer than six, and the
        /// decoded inventory holds at least one item.
        /// </summary>
        internal static void Enqueue(ManagedChestLedger.Image body) {
            if (body.Retired && body.Items.Length > 6) {
                Inventory contents = NativeInventoryCodec.Load(
                    body.Items, body.Width, body.Height, "Runic operation");
                if (contents.NrOfItems() > 0) {
                    ((Action<string>)Routes["enqueue"])(body.Token);
                }
            }
        }

        private sealed class Recovery
        {
            /// <summary>
            /// Tokens of chests with items to recover, and the subset that already has a submitted
            /// operation. Tick skips any token that is in both.
            /// </summary>
            private readonly HashSet<string> pending = new HashSet<string>();
            private readonly HashSet<string> inFlight = new HashSet<string>();
            /// <summary>
            /// Clear resets only indexed. The next Tick therefore rescans the ledgers without
            /// registering the handler again.
            /// </summary>
            private bool registered, indexed;

            internal Dictionary<string, Delegate> Routes() {
                return new Dictionary<string, Delegate> {
                    ["tick"] = (Action)Tick,
                    ["clear"] = (Action)(() => {
                        pending.Clear(); inFlight.Clear(); indexed = false;
                    }),
                    ["enqueue"] = (Action<string>)(token => pending.Add(token)),
                };
            }

            /// <summary>
            /// Does nothing unless the network is ready, this peer is the server and the shared
            /// host is active. Otherwise it registers the kind once, scans every chest ledger once,
            /// and then submits up to 8 pending tokens that are not in flight.
            /// </summary>
            private void Tick() {
                if (!InventoryOperationNetwork.Ready ||
                    ZNet.instance == null || !ZNet.instance.IsServer() ||
                    !SharedOperationHost.Active) {
                    return;
                }
                if (!registered) {
                    SharedOperationHost.Register(Kind,
                        (actor, _) => actor == "world-destruction" ? null :
                            "internal-world-operation-only", Plan);
                    registered = true;
                }
                if (!indexed) {
                    foreach (Tuple<string, byte[]> entry in
                        SharedOperationHost.Enumerate("chest:")) {
                        RetiredChestContents.Enqueue(ManagedChestLedger.Image.Decode(
                            FileOperationEndpoints.Inventory(entry.Item2)));
                    }
                    indexed = true;
                }
                foreach (string token in pending
                    .Where(t => !inFlight.Contains(t)).Take(8).ToArray()) {
                    byte[] expected = SharedOperationHost.Read("chest:" + token);
                    if (expected == null) {
                        pending.Remove(token);
                        continue;
                    }
                    // The ledger revision is part of the request key, so each revision of a chest
                    // gets its own key and a resubmission for the same revision reuses that key.
                    long revision = FileOperationEndpoints.Revision(expected);
                    ZPackage arguments = new ZPackage();
                    arguments.Write(token);
                    inFlight.Add(token);
                    Action<int, string, byte[]> completed = (status, reason, _) => {
                        // On commit, the chest is read again and re-enqueued, so items beyond one
                        // plan's batch are recovered on a later tick.
                        if (status == (int)OperationStatus.Committed) {
                            inFlight.Remove(token); pending.Remove(token);
                            RetiredChestContents.Enqueue(ManagedChestLedger.Image.Decode(
                                FileOperationEndpoints.Inventory(
                                    SharedOperationHost.Read("chest:" + token))));
                        }
                        else if (status == (int)OperationStatus.Denied || status == (int)OperationStatus.RecoveryPending) {
                            MutationGate.Report(
                                "Retired chest contents retained for recovery: " +
                                reason);
                        }
                        else {
                            inFlight.Remove(token);
                        }
                    };
                    Tuple<int, string, byte[]> started =
                        SharedOperationHost.Submit(
                            ZNet.instance.GetWorldUID()
                                .ToString(System.Globalization.CultureInfo.InvariantCulture),
                            "world-destruction",
                            "recover-contents:" + token + ":" + revision.ToString(
                                System.Globalization.CultureInfo.InvariantCulture),
                            Kind, arguments.GetArray(), completed);
                    if (started.Item1 != (int)OperationStatus.Accepted) {
                        completed(started.Item1, started.Item2, started.Item3);
                    }
                }
            }

            /// <summary>
            /// The payload carries only the token, which must be a 32-digit GUID in N format. The
            /// ledger must exist and be retired. Each drop holds min(stack, maximum stack size,
            /// 65535) items, so a stack of 250 with a maximum of 100 gives drops of 100, 100 and
            /// 50. At most 127 drops are planned, and the last change rewrites the ledger with the
            /// items that remain.
            /// </summary>
            private static Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(
                string actor, byte[] payload,
                Func<string, byte[]> read) {
                ZPackage reader = new ZPackage(payload);
                string token = reader.ReadString();
                OperationPacket.End(reader);
                if (!Guid.TryParseExact(token, "N", out _)) {
                    throw new OperationRejectedException("invalid-chest-identity");
                }
                string owner = "chest:" + token;
                byte[] ownerBefore = read(owner) ??
                    throw new OperationRejectedException(
                        "retired-chest-ledger-missing");
                ManagedChestLedger.Image body = ManagedChestLedger.Image.Decode(
                    FileOperationEndpoints.Inventory(ownerBefore));
                if (!body.Retired) {
                    throw new OperationRejectedException("chest-is-not-retired");
                }
                Inventory inventory = ManagedChestLedger.Inventory(ownerBefore);
                List<Tuple<string, byte[], byte[]>> changes =
                    new List<Tuple<string, byte[], byte[]>>();
                long revision = FileOperationEndpoints.Revision(ownerBefore);
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray()) {
                    while (item.m_stack > 0 && changes.Count < 127) {
                        ItemDrop.ItemData.SharedData shared = item.m_dropPrefab
                            .GetComponent<ItemDrop>().m_itemData.m_shared;
                        int stack = Math.Min(item.m_stack,
                            Math.Min(65535, shared.m_maxStackSize));
                        // Because the loop keeps m_stack above zero, this fires only for a
                        // non-positive maximum stack size, which would never make progress.
                        if (stack <= 0) {
                            throw new OperationRejectedException(
                                "invalid-recovery-stack-size");
                        }
                        ItemDrop.ItemData sourceStack = item.Clone();
                        sourceStack.m_shared = shared;
                        sourceStack.m_stack = stack;
                        // Drop ids come from the token, the revision and the change index, so
                        // replanning the same revision yields the same ids.
                        string dropId = OperationRequest.Hash(
                            "retired-contents:" + token + ":" + revision.ToString(
                                System.Globalization.CultureInfo.InvariantCulture) +
                            ":" + changes.Count.ToString(
                                System.Globalization.CultureInfo.InvariantCulture))
                            .Substring(0, 32).ToLowerInvariant();
                        changes.Add(ManagedWorldDrops.Create(dropId,
                            body.Position + UnityEngine.Vector3.up * 0.35f,
                            sourceStack));
                        // Items are removed from the inventory decoded from ownerBefore. The inner
                        // loop ends once the item is no longer in that inventory.
                        if (!inventory.RemoveItem(item, stack)) {
                            throw new System.InvalidOperationException(
                                "Retired inventory changed during recovery");
                        }
                        if (!inventory.GetAllItems().Contains(item)) {
                            break;
                        }
                    }
                    // 127 drops plus the ledger change hold a plan to 128 changes.
                    if (changes.Count == 127) {
                        break;
                    }
                }
                if (changes.Count == 0) {
                    return Tuple.Create(Array.Empty<Tuple<string, byte[], byte[]>>(),
                        Array.Empty<byte>());
                }
                body.Items = NativeInventoryCodec.Save(inventory);
                // The ledger change uses the bytes read during planning as its before-image, and
                // Next builds its after-image from them and the re-encoded body.
                changes.Add(Tuple.Create(owner, ownerBefore,
                    FileOperationEndpoints.Next(ownerBefore, body.Encode())));
                return Tuple.Create(changes.ToArray(), Array.Empty<byte>());
            }
        }
    }
}
