/*
 * Removes chosen stacks from the local player's inventory into a saved escrow and sends a request
 * built from that escrow to the server. It then puts the server's result back into the inventory,
 * or the escrow itself when the server denies the request. The public static members reach one
 * shared Session only through a delegate table. Session reloads whenever the local Player object
 * changes: it reads the active receipt from CharacterOperationCheckpoint and a queue of parked
 * deliveries from the player's custom data. Tick moves the receipt from Prepared to Returning to
 * Applied. Results that do not fit are parked and drained later, stack by stack, and the caller's
 * callback fires once its delivery is fully placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RunicAutomation.Operations;

// Holds items in a persisted escrow on the character while a server operation
// runs, then delivers the result back into the character's inventory.
internal static class CharacterOperationEscrow
{
    /// <summary>
    /// Each of these casts must match the delegate type stored under the same name in
    /// Session.Routes, or the call throws InvalidCastException.
    /// </summary>
    internal static bool Busy => ((Func<bool>)Routes["busy"])();
    internal static string Status => ((Func<string>)Routes["status"])();
    internal static Tuple<int, int> CompletedItemCounts =>
        ((Func<Tuple<int, int>>)Routes["completed-counts"])();

    internal static void Tick() => ((Action)Routes["tick"])();
    internal static bool WakeDelivery(string kind, byte[] request) =>
        ((Func<string, byte[], bool>)Routes["wake-delivery"])(kind, request);
    internal static void Clear() => ((Action)Routes["clear"])();

    internal static void RegisterDeliveryProcessor(string kind,
        Func<Player, byte[], Inventory, bool> process) =>
        ((Action<string, Func<Player, byte[], Inventory, bool>>)Routes["processor"])(kind, process);

    internal static bool Begin(string kind, Func<byte[], byte[]> payload,
        Tuple<ItemDrop.ItemData, int>[] items, Action<bool, string> completed) =>
        ((Func<string, Func<byte[], byte[]>, Tuple<ItemDrop.ItemData, int>[],
            Action<bool, string>, bool>)Routes["begin"])(kind, payload, items, completed);

    /// <summary>
    /// The table is fetched from SharedState by key, with a factory that builds a new Session, so
    /// every public member works on the Session behind that key.
    /// </summary>
    private static Dictionary<string, Delegate> Routes =>
        SharedState.Get("operations.character.v2",
            () => new Session().Routes());

    /// <summary>
    /// Prepared means the items are removed and the request is unanswered. Returning means Delivery
    /// holds what must go back. Applied means the delivery has been placed.
    /// </summary>
    private enum Stage { Prepared, Returning, Applied }

    /// <summary>
    /// Request is the sent payload and Escrow is the removed items saved as a 32x32 inventory.
    /// Delivery is what returns, and Origins[i] is the slot that escrow item i came from.
    /// </summary>
    private sealed class Receipt
    {
        internal string World;
        internal string Id;
        internal string Kind;
        internal Stage Stage;
        internal bool Accepted;
        internal string Reason;
        internal bool Processed;
        internal byte[] Request;
        internal byte[] Escrow;
        internal byte[] Delivery;
        internal Vector2i[] Origins;

        /// <summary>
        /// Writes wire version 4. A null Reason or Delivery is written as empty, and a null Origins
        /// is written as count -1 so Decode can tell null from empty.
        /// </summary>
        internal string Encode()
        {
            var write = new ZPackage();
            write.Write(4);
            write.Write(World);
            write.Write(Id);
            write.Write(Kind);
            write.Write((int)Stage);
            write.Write(Accepted);
            write.Write(Reason ?? "");
            write.Write(Processed);
            write.Write(Request);
            write.Write(Escrow);
            write.Write(Delivery ?? Array.Empty<byte>());
            write.Write(Origins?.Length ?? -1);
            if (Origins != null)
            {
                foreach (Vector2i origin in Origins)
                {
                    write.Write(origin.x);
                    write.Write(origin.y);
                }
            }
            return Convert.ToBase64String(write.GetArray());
        }

        /// <summary>
        /// Accepts versions 2 to 4. Version 2 carries no Processed flag, so it reads as false.
        /// Versions below 4 carry no Origins, so AddDelivery places everything without slot
        /// restoration.
        /// </summary>
        internal static Receipt Decode(string value)
        {
            // The Base64 text length is checked before decoding so an oversized value is rejected
            // without allocating its bytes.
            if (value.Length > 2097152)
                throw new InvalidDataException("Character receipt too large");
            var read = new ZPackage(Convert.FromBase64String(value));
            int wire = read.ReadInt();
            if (wire < 2 || wire > 4)
                throw new InvalidDataException("Unsupported character receipt");
            var receipt = new Receipt
            {
                World = read.ReadString(),
                Id = read.ReadString(),
                Kind = read.ReadString(),
                Stage = (Stage)read.ReadInt(),
                Accepted = read.ReadBool(),
                Reason = read.ReadString(),
                Processed = wire >= 3 && read.ReadBool(),
                Request = OperationPacket.Bytes(read, 65536),
                Escrow = OperationPacket.Bytes(read, 65536),
                Delivery = OperationPacket.Bytes(read, 65536)
            };
            if (wire >= 4)
            {
                // A count of -1 leaves Origins null, and 0 gives an empty array; AddDelivery
                // treats both the same way.
                int count = read.ReadInt();
                if (count < -1 || count > 65535)
                    throw new InvalidDataException("Invalid character origin count");
                if (count >= 0)
                {
                    receipt.Origins = new Vector2i[count];
                    var seen = new HashSet<Vector2i>();
                    for (int i = 0; i < count; i++)
                    {
                        var origin = new Vector2i(read.ReadInt(), read.ReadInt());
                        // The 0..255 range and the uniqueness check mirror the slot limits that
                        // Begin enforces when it records origins.
                        if (origin.x < 0 || origin.y < 0 || origin.x > 255 ||
                            origin.y > 255 || !seen.Add(origin))
                        {
                            throw new InvalidDataException("Invalid character origin slot");
                        }
                        receipt.Origins[i] = origin;
                    }
                }
            }
            OperationPacket.End(read);
            // Runs after every field is read. The Id must be a 32-digit GUID in "N" format, as
            // Begin creates it.
            if (!Enum.IsDefined(typeof(Stage), receipt.Stage) ||
                !Guid.TryParseExact(receipt.Id, "N", out _) ||
                receipt.World.Length > 128 ||
                receipt.Kind.Length > 128 ||
                receipt.Reason.Length > 4096 ||
                receipt.Request.Length > 65536 ||
                receipt.Escrow.Length > 65536 ||
                receipt.Delivery.Length > 65536)
                throw new InvalidDataException("Invalid character receipt");
            return receipt;
        }
    }

    private sealed class Session
    {
        /// <summary>
        /// Key in player.m_customData under which parked Returning receipts are stored, version 1
        /// format: count followed by encoded receipts.
        /// </summary>
        private const string PendingKey = "runic.operations.deliveries.v1";
        /// <summary>
        /// Receipts whose delivery did not fit, still in Returning stage. Their callbacks live only
        /// in pendingCallbacks, keyed by Id, so Load and Clear drop them.
        /// </summary>
        private readonly List<Receipt> pending = new List<Receipt>();
        private readonly Dictionary<string, Action<bool, string>> pendingCallbacks =
            new Dictionary<string, Action<bool, string>>();
        private Player player;
        /// <summary>
        /// The active receipt. finished is true once it reaches Applied and Finish ran, or when it
        /// was loaded already Applied.
        /// </summary>
        private Receipt receipt;
        private Receipt lastCompleted;
        private string status = "";
        private bool finished;
        /// <summary>
        /// Once set, Begin refuses and Tick does nothing until Clear runs or a different Player
        /// instance is loaded.
        /// </summary>
        private bool corrupt;
        /// <summary>
        /// Tick does nothing while Time.realtimeSinceStartup is below this value; setting it to 0
        /// makes the next Tick act at once.
        /// </summary>
        private float retry;
        private Action<bool, string> completed;
        private readonly Dictionary<string, Func<Player, byte[], Inventory, bool>>
            processors = new Dictionary<string, Func<Player, byte[], Inventory, bool>>(StringComparer.Ordinal);

        internal Dictionary<string, Delegate> Routes() => new Dictionary<string, Delegate>
        {
            ["busy"] = new Func<bool>(() =>
            {
                Load();
                // && binds tighter, so this reads corrupt || (receipt != null && !finished).
                return corrupt || receipt != null && !finished;
            }),
            ["status"] = new Func<string>(() => status),
            ["completed-counts"] = new Func<Tuple<int, int>>(CompletedItemCounts),
            ["tick"] = new Action(Tick),
            ["wake-delivery"] = new Func<string, byte[], bool>((kind, request) =>
            {
                // Resets the retry timer only for the current Returning receipt of the same kind
                // whose processor has not yet run. OwnerOperationQueue.Same decides whether the
                // request bytes match.
                Load();
                if (player == null || receipt == null || corrupt || finished ||
                    receipt.Stage != Stage.Returning || receipt.Processed ||
                    receipt.Kind != kind || request == null ||
                    !OwnerOperationQueue.Same(receipt.Request, request))
                    return false;
                retry = 0;
                return true;
            }),
            ["clear"] = new Action(() =>
            {
                // Setting player to null makes the next Load treat the local player as new and
                // re-read the saved state; registered processors are kept.
                player = null;
                receipt = null;
                lastCompleted = null;
                pending.Clear();
                pendingCallbacks.Clear();
                completed = null;
                finished = false;
                corrupt = false;
                retry = 0;
                status = "";
            }),
            ["begin"] = new Func<string, Func<byte[], byte[]>,
                Tuple<ItemDrop.ItemData, int>[], Action<bool, string>, bool>(Begin),
            ["processor"] = new Action<string, Func<Player, byte[], Inventory, bool>>((kind, process) =>
                processors[kind] = process)
        };

        /// <summary>
        /// Returns the total escrowed stack count and total delivered count of the last applied
        /// receipt, or null when there is none or any step throws.
        /// </summary>
        private Tuple<int, int> CompletedItemCounts()
        {
            try
            {
                Load();
                // The most recent completion wins. Otherwise the active receipt counts only when
                // finished.
                var completedReceipt = lastCompleted ??
                    (finished ? receipt : null);
                if (player == null || corrupt || completedReceipt == null ||
                    completedReceipt.Stage != Stage.Applied)
                    return null;
                var release = NativeInventoryCodec.Load(completedReceipt.Escrow, 32, 32,
                    "Runic operation");
                var delivery = NativeInventoryCodec.Load(completedReceipt.Delivery, 32, 32,
                    "Runic operation");
                return Tuple.Create(
                    release.GetAllItems().Sum(x => x.m_stack),
                    delivery.GetAllItems().Sum(x => x.m_stack));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing while the same Player instance is loaded. On any change, including to or
        /// from null, all in-memory state and callbacks are dropped before re-reading.
        /// </summary>
        private void Load()
        {
            if (ReferenceEquals(player, Player.m_localPlayer))
                return;
            player = Player.m_localPlayer;
            receipt = null;
            lastCompleted = null;
            pending.Clear();
            pendingCallbacks.Clear();
            completed = null;
            finished = false;
            corrupt = false;
            retry = 0;
            status = "";
            if (player == null)
                return;
            string source = CharacterOperationCheckpoint.Receipt(player);
            try
            {
                // Parked receipts are read before the active one. If either fails, corrupt is set,
                // and entries already added to pending stay.
                if (player.m_customData.TryGetValue(PendingKey, out string pendingValue))
                {
                    var read = new ZPackage(Convert.FromBase64String(pendingValue));
                    if (read.ReadInt() != 1)
                        throw new InvalidDataException("Unsupported pending deliveries");
                    int count = read.ReadInt();
                    if (count < 0 || count > 4096)
                        throw new InvalidDataException("Invalid pending delivery count");
                    for (int i = 0; i < count; i++)
                    {
                        // Each entry must still be Returning and have a unique Id, because
                        // DrainPending and pendingCallbacks look receipts up by Id.
                        var held = Receipt.Decode(read.ReadString());
                        // Pending entries represent acceptances already committed
                        // by the server, so their client stage must remain returning.
                        if (held.Stage != Stage.Returning ||
                            pending.Any(p => p.Id == held.Id))
                            throw new InvalidDataException("Invalid pending delivery");
                        pending.Add(held);
                    }
                    OperationPacket.End(read);
                }
                // An empty checkpoint string means no active receipt, which leaves receipt null.
                if (source.Length == 0)
                    return;
                receipt = Receipt.Decode(source);
                // A receipt saved as Applied counts as finished, but no callback is restored for
                // it.
                finished = receipt.Stage == Stage.Applied;
                status = finished ? "" : "Recovering pending inventory operation";
            }
            catch (Exception error)
            {
                corrupt = true;
                status = "Character operation receipt needs recovery";
                MutationGate.Report(status + ": " + error);
            }
        }

        /// <summary>
        /// Refuses while an unfinished or unreadable receipt exists. Every item must be unequipped,
        /// present in the inventory, listed once, in a distinct in-range slot, and taken in an
        /// amount between 1 and its stack size.
        /// </summary>
        private bool Begin(string kind, Func<byte[], byte[]> buildPayload,
            Tuple<ItemDrop.ItemData, int>[] items, Action<bool, string> callback)
        {
            Load();
            if (player == null || player.IsDead() || corrupt ||
                receipt != null && !finished || !InventoryOperationNetwork.Ready ||
                buildPayload == null ||
                items == null || items.Length > NativeInventoryCodec.MaximumItems)
                return false;
            var source = player.GetInventory();
            var release = new Inventory("Runic pending transfer",
                null, 32, 32);
            // seen rejects the same ItemData listed twice, and occupied rejects two entries at the
            // same grid slot, so origins stay unique as Decode requires.
            var seen = new HashSet<ItemDrop.ItemData>();
            var origins = new Vector2i[items.Length];
            var occupied = new HashSet<Vector2i>();
            for (int i = 0; i < items.Length; i++)
            {
                var value = items[i]?.Item1;
                int amount = items[i]?.Item2 ?? 0;
                if (value == null || value.m_equipped || amount < 1 || amount > value.m_stack ||
                    !source.ContainsItem(value) || !seen.Add(value))
                    return false;
                // Coordinates above 255 are refused because Decode rejects them, which would make
                // the saved receipt unreadable.
                if (value.m_gridPos.x < 0 || value.m_gridPos.y < 0 ||
                    value.m_gridPos.x >= source.GetWidth() ||
                    value.m_gridPos.y >= source.GetHeight() ||
                    value.m_gridPos.x > 255 || value.m_gridPos.y > 255 ||
                    !occupied.Add(value.m_gridPos))
                    return false;
                origins[i] = value.m_gridPos;
                var staged = value.Clone();
                staged.m_stack = amount;
                staged.m_equipped = false;
                // Item i is placed at escrow slot (i % 32, i / 32), so AddDelivery can recover i
                // as y * 32 + x. For example, item 33 sits at (1, 1), and 1 * 32 + 1 = 33 indexes
                // Origins[33].
                staged.m_gridPos = new Vector2i(i % 32, i / 32);
                release.GetAllItems().Add(staged);
            }
            byte[] escrow = NativeInventoryCodec.Save(release);
            // The same 65536-byte limit that Decode applies to Escrow and Request.
            if (escrow.Length > 65536)
                return false;
            byte[] request = buildPayload(escrow);
            if (request == null || request.Length > 65536)
                return false;
            var prepared = new Receipt
            {
                World = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
                Id = Guid.NewGuid().ToString("N"),
                Kind = kind,
                Request = request,
                Escrow = escrow,
                Origins = origins,
                Stage = Stage.Prepared,
                Reason = ""
            };
            // Encoding happens before the inventory is touched, so a failure here or in the checks
            // above leaves every item in place.
            string encoded = prepared.Encode();
            // Partial amounts shrink the stack in place: a stack of 20 with amount 5 keeps 15.
            // Only stacks reduced to 0 are removed.
            foreach (var (value, amount) in items)
            {
                value.m_stack -= amount;
                if (value.m_stack == 0)
                    source.GetAllItems().Remove(value);
            }
            receipt = prepared;
            completed = callback;
            finished = false;
            retry = 0;
            // The receipt is saved to the character right after the items leave the inventory,
            // before Notify and the first send.
            CharacterOperationCheckpoint.SetReceipt(player, encoded);
            Notify(source);
            // retry was reset to 0, so this Tick sends the request immediately.
            Tick();
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order: reload, corrupt or timer, death, then idle draining. Only
        /// after these does it handle the active receipt, and retry is pushed 2 seconds ahead so an
        /// unanswered request is resent at most that often.
        /// </summary>
        private void Tick()
        {
            Load();
            if (player == null || corrupt || Time.realtimeSinceStartup < retry)
                return;
            if (player.IsDead())
            {
                status = "Pending inventory delivery will resume after respawn";
                return;
            }
            if (receipt == null || finished)
            {
                DrainPending();
                return;
            }
            retry = Time.realtimeSinceStartup + 2f;
            if (receipt.Stage == Stage.Applied)
            {
                Finish();
                return;
            }
            // The receipt records the world it was made in; nothing is sent or delivered in
            // another world.
            if (ZNet.instance == null ||
                receipt.World != ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture))
            {
                status = "Return to the original world to reconcile the pending transfer";
                return;
            }
            if (receipt.Stage == Stage.Prepared)
            {
                status = "Waiting for inventory operation";
                // The Id is captured now so a reply that arrives after this receipt is replaced is
                // ignored by Receive.
                string expectedId = receipt.Id;
                InventoryOperationNetwork.Send(receipt.World, receipt.Id, receipt.Kind,
                    receipt.Request, (code, reason, response) =>
                        Receive(expectedId, code, reason, response));
                return;
            }
            Deliver();
        }

        /// <summary>
        /// Acts only on a reply for the current Prepared receipt. A reply that arrives after a
        /// player change finds player and receipt reloaded, and the Id check rejects a mismatch.
        /// </summary>
        private void Receive(string id, int code, string reason, byte[] payload)
        {
            if (player == null || receipt == null || receipt.Id != id ||
                receipt.Stage != Stage.Prepared)
                return;
            // Any status other than Committed or Denied marks the session corrupt instead of
            // guessing which items to return.
            if (code != (int)OperationStatus.Committed && code != (int)OperationStatus.Denied)
            {
                status = "Inventory operation requires reconciliation: " + reason;
                corrupt = true;
                return;
            }
            // Denied returns the escrow itself, so the player gets back exactly what was removed.
            byte[] result = code == (int)OperationStatus.Committed ? payload : receipt.Escrow;
            try
            {
                // The result is test-loaded first. If it fails, the receipt stays Prepared and the
                // next Tick resends after the retry delay.
                NativeInventoryCodec.Load(result, 32, 32, "Runic operation");
            }
            catch (Exception error)
            {
                status = "Inventory delivery codec is incompatible";
                MutationGate.Report(status + ": " + error);
                return;
            }
            receipt.Accepted = code == (int)OperationStatus.Committed;
            receipt.Reason = reason;
            receipt.Delivery = result;
            receipt.Stage = Stage.Returning;
            // The Returning state is saved before retry is cleared, so a restart resumes delivery
            // rather than resending.
            CharacterOperationCheckpoint.SetReceipt(player, receipt.Encode());
            retry = 0;
        }

        /// <summary>
        /// Works in two phases. An accepted result first goes through the processor registered for
        /// its kind, which may change both the player inventory and the delivery. The delivery is
        /// then placed, or parked when it does not fit. Inventory change callbacks are suppressed
        /// during each phase and restored in finally.
        /// </summary>
        private void Deliver()
        {
            var source = NativeInventoryCodec.Load(receipt.Delivery, 32, 32, "Runic operation");
            var destination = player.GetInventory();
            bool actionProcessed = false;
            if (receipt.Accepted && !receipt.Processed &&
                processors.TryGetValue(receipt.Kind, out var process))
            {
                var actionCheckpoint = new NativeInventoryMemoryCheckpoint(destination);
                var suppressed = destination.m_onChanged;
                destination.m_onChanged = null;
                try
                {
                    // A false return rolls the inventory back and leaves the receipt Returning, so
                    // the processor is retried on a later Tick.
                    if (!process(player, receipt.Request, source))
                    {
                        actionCheckpoint.Restore();
                        status = "Waiting to complete the pending action";
                        return;
                    }
                    // The changed delivery is saved and Processed is set together, so after a
                    // restart the processor is not run a second time on the same result.
                    receipt.Delivery = NativeInventoryCodec.Save(source);
                    receipt.Processed = true;
                    actionProcessed = true;
                    CharacterOperationCheckpoint.SetReceipt(player, receipt.Encode());
                }
                catch (Exception error)
                {
                    try
                    {
                        actionCheckpoint.Restore();
                    }
                    catch (Exception rollbackError)
                    {
                        MutationGate.Report($"Action rollback failed: {rollbackError}");
                    }
                    corrupt = true;
                    status = "Pending action requires reconciliation";
                    MutationGate.Report(status + ": " + error);
                    return;
                }
                finally
                {
                    destination.m_onChanged = suppressed;
                }
            }
            // A dry run on a clone decides whether the whole delivery fits. If it does not, the
            // receipt is parked and the live inventory is left untouched.
            if (!AddDelivery(NativeInventoryCodec.Clone(destination), source, receipt))
            {
                ParkPending();
                if (actionProcessed)
                    Notify(destination);
                return;
            }
            // The real placement runs under a checkpoint. A failure or exception restores the
            // inventory, and only success saves Applied.
            var checkpoint = new NativeInventoryMemoryCheckpoint(destination);
            var original = destination.m_onChanged;
            destination.m_onChanged = null;
            bool blocked = false;
            try
            {
                if (!AddDelivery(destination, source, receipt))
                {
                    checkpoint.Restore();
                    blocked = true;
                }
                else
                {
                    receipt.Stage = Stage.Applied;
                    CharacterOperationCheckpoint.SetReceipt(player, receipt.Encode());
                }
            }
            catch (Exception error)
            {
                try
                {
                    checkpoint.Restore();
                }
                catch (Exception rollbackError)
                {
                    MutationGate.Report($"Inventory delivery rollback failed: {rollbackError}");
                }
                corrupt = true;
                status = "Inventory delivery requires reconciliation";
                MutationGate.Report(status + ": " + error);
                return;
            }
            finally
            {
                destination.m_onChanged = original;
            }
            // Reached only when the real run fails after the dry run succeeded; the receipt is
            // parked instead of being retried here.
            if (blocked)
            {
                ParkPending();
                if (actionProcessed)
                    Notify(destination);
                return;
            }
            // One Notify follows the restore of m_onChanged, so listeners see the final inventory
            // once.
            Notify(destination);
            retry = 0;
            Finish();
        }

        /// <summary>
        /// Moves the active receipt into pending and clears the checkpoint, which lets Begin start
        /// a new operation while this delivery waits.
        /// </summary>
        private void ParkPending()
        {
            pending.Add(receipt);
            if (completed != null)
            {
                var held = receipt;
                byte[] originalDelivery = receipt.Delivery;
                var callback = completed;
                // DrainPending overwrites held.Delivery with what remains, so the wrapper puts the
                // full delivery back before calling the callback. CompletedItemCounts then reports
                // the whole result, not an empty remainder.
                pendingCallbacks[receipt.Id] = (accepted, reason) =>
                {
                    held.Delivery = originalDelivery;
                    callback(accepted, reason);
                };
            }
            PersistPending();
            CharacterOperationCheckpoint.SetReceipt(player, "");
            receipt = null;
            completed = null;
            finished = false;
            retry = 0;
            status = "Items are waiting for inventory space. You can deposit other items to make room.";
            player.Message(MessageHud.MessageType.TopLeft, status);
        }

        /// <summary>
        /// Works on a clone of the delivery, so the dry run and the real run in Deliver both see
        /// the same unchanged delivery inventory.
        /// </summary>
        private static bool AddDelivery(Inventory destination, Inventory delivery, Receipt receipt)
        {
            if (receipt.Origins == null || receipt.Origins.Length == 0)
                return NativeInventoryCodec.AddAll(destination, delivery);
            var release = NativeInventoryCodec.Load(receipt.Escrow, 32, 32, "Runic operation");
            var ordered = NativeInventoryCodec.Clone(delivery);
            foreach (var stack in ordered.GetAllItems().ToArray())
            {
                // A returned stack maps back to its origin only if it sits in the escrow slot of
                // the same index and the escrow held an identical item there.
                int index = stack.m_gridPos.y * 32 + stack.m_gridPos.x;
                if (stack.m_gridPos.x >= 32 || index < 0 || index >= receipt.Origins.Length)
                    continue;
                ItemDrop.ItemData expected = release.GetItemAt(
                    stack.m_gridPos.x, stack.m_gridPos.y);
                if (expected == null ||
                    NativeInventoryCodec.ItemIdentity(expected) !=
                        NativeInventoryCodec.ItemIdentity(stack))
                    continue;
                Vector2i origin = receipt.Origins[index];
                if (origin.x < 0 || origin.y < 0 ||
                    origin.x >= destination.GetWidth() ||
                    origin.y >= destination.GetHeight())
                    continue;
                var occupant = destination.GetItemAt(origin.x, origin.y);
                // A returned item goes back to its recorded slot when that slot is
                // empty or holds a matching stack; the rest is added afterwards.
                int amount = Math.Min(stack.m_stack, expected.m_stack);
                if (occupant == null)
                {
                    var placement = stack.Clone();
                    placement.m_stack = amount;
                    placement.m_equipped = false;
                    placement.m_gridPos = origin;
                    destination.GetAllItems().Add(placement);
                }
                else
                {
                    if (NativeInventoryCodec.ItemIdentity(occupant) !=
                        NativeInventoryCodec.ItemIdentity(stack))
                        continue;
                    amount = Math.Min(amount, Math.Max(0,
                        occupant.m_shared.m_maxStackSize - occupant.m_stack));
                    if (amount == 0)
                        continue;
                    occupant.m_stack += amount;
                }
                stack.m_stack -= amount;
                if (stack.m_stack == 0)
                    ordered.GetAllItems().Remove(stack);
            }
            // Whatever could not return to its origin, plus any stack without a matching escrow
            // slot, is added wherever AddAll places it, and AddAll's result decides success.
            return NativeInventoryCodec.AddAll(destination, ordered);
        }

        /// <summary>
        /// The callback is cleared before it is invoked, so it fires at most once even if it starts
        /// a new operation.
        /// </summary>
        private void Finish()
        {
            lastCompleted = receipt;
            finished = true;
            status = "";
            var callback = completed;
            completed = null;
            if (callback != null)
                callback(receipt.Accepted, receipt.Reason);
        }

        private void PersistPending()
        {
            // When nothing is parked, the key is removed entirely instead of storing an empty
            // list.
            if (pending.Count == 0)
            {
                player.m_customData.Remove(PendingKey);
                return;
            }
            var write = new ZPackage();
            write.Write(1);
            write.Write(pending.Count);
            foreach (var held in pending)
                write.Write(held.Encode());
            player.m_customData[PendingKey] = Convert.ToBase64String(write.GetArray());
        }

        /// <summary>
        /// Runs only while no unfinished receipt exists, at most every 0.1 seconds, and only for
        /// parked receipts from the current world. The remainder is saved after each stack that
        /// goes in, so partial progress survives a restart.
        /// </summary>
        private void DrainPending()
        {
            retry = Time.realtimeSinceStartup + 0.1f;
            if (pending.Count == 0 || ZNet.instance == null)
                return;
            string world = ZNet.instance.GetWorldUID().ToString(
                CultureInfo.InvariantCulture);
            var inventory = player.GetInventory();
            bool changed = false;
            var deferred = new List<Action>();
            var notificationHeld = inventory.m_onChanged;
            inventory.m_onChanged = null;
            try
            {
                foreach (var held in pending.Where(p => p.World == world).ToArray())
                {
                    var undelivered = NativeInventoryCodec.Load(held.Delivery, 32,
                        32, "Runic operation");
                    bool progressed = false;
                    foreach (var stack in undelivered.GetAllItems().ToArray())
                    {
                        // Only as much of the stack as the inventory can currently hold is
                        // attempted; a stack with no room is skipped.
                        int amount = Math.Min(stack.m_stack,
                            NativeInventoryCodec.CapacityFor(inventory, stack));
                        if (amount == 0)
                            continue;
                        var checkpoint = new NativeInventoryMemoryCheckpoint(inventory);
                        var accepted = stack.Clone();
                        accepted.m_stack = amount;
                        accepted.m_equipped = false;
                        try
                        {
                            // If AddExact refuses, the inventory is restored and the next stack is
                            // tried.
                            if (!NativeInventoryCodec.AddExact(inventory, accepted))
                            {
                                checkpoint.Restore();
                                continue;
                            }
                        }
                        catch
                        {
                            checkpoint.Restore();
                            throw;
                        }
                        stack.m_stack -= amount;
                        if (stack.m_stack == 0)
                            undelivered.GetAllItems().Remove(stack);
                        held.Delivery = NativeInventoryCodec.Save(undelivered);
                        PersistPending();
                        progressed = changed = true;
                    }
                    if (progressed || undelivered.NrOfItems() == 0)
                    {
                        if (undelivered.NrOfItems() == 0)
                        {
                            // A fully drained receipt leaves the queue. Its callback is deferred
                            // until after m_onChanged is restored and Notify runs.
                            pending.Remove(held);
                            held.Stage = Stage.Applied;
                            if (pendingCallbacks.TryGetValue(held.Id, out var callback))
                            {
                                pendingCallbacks.Remove(held.Id);
                                deferred.Add(() =>
                                {
                                    lastCompleted = held;
                                    callback(held.Accepted, held.Reason);
                                });
                            }
                        }
                        else
                        {
                            held.Delivery = NativeInventoryCodec.Save(undelivered);
                        }
                        PersistPending();
                    }
                }
            }
            finally
            {
                inventory.m_onChanged = notificationHeld;
            }
            if (changed)
                Notify(inventory);
            if (pending.Count == 0)
                status = "";
            foreach (var callback in deferred)
                callback();
        }

        /// <summary>
        /// Invokes Inventory.Changed(bool, bool) through reflection with false, false. A failure is
        /// reported only by its exception type name.
        /// </summary>
        private static void Notify(Inventory inventory)
        {
            try
            {
                AccessTools.Method(typeof(Inventory), "Changed",
                        new[] { typeof(bool), typeof(bool) })
                    .Invoke(inventory, new object[] { false, false });
            }
            catch (Exception error)
            {
                MutationGate.Report("inventory callback after operation: " + error.GetType().Name);
            }
        }
    }
}
