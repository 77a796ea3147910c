/*
 * Keeps vanilla chest saves and loads in step with a shared operation host. When a managed chest's
 * inventory changes, the difference between its last known baseline and its new contents is packed
 * into an edit and sent as an operation, and the native save is skipped. Most static members
 * forward through a delegate table kept in SharedState, so callers sharing that state reach one
 * Bridge and its per-chest entries. On the host, Authorize checks an edit's chest identity and
 * access, and Plan merges it into the ledger image and answers with revision, receipts and items.
 * Returned snapshots and later native loads are overlaid with edits still pending via a three-way
 * Merge, and what cannot be merged is written to a recovery file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunicAutomation.Operations;

internal static class NativeChestInterop
{
    /// <summary>
    /// Operation kind under which Bridge registers Authorize and Plan with SharedOperationHost and
    /// under which every edit is submitted or sent.
    /// </summary>
    internal const string Kind = "inventory.native-chest.v1";
    /// <summary>
    /// ZDO long holding the revision of the last published native snapshot; Loaded and the
    /// four-argument Apply compare it with Entry.Revision so older snapshots never overwrite newer
    /// local state.
    /// </summary>
    internal const string RevisionKey = "runic.inventory.native-revision.v1";
    internal const string ReceiptsKey = "runic.inventory.native-receipts.v1";
    /// <summary>
    /// Actor name used when the server submits its own edits; Authorize skips the distance and
    /// access check for this actor only.
    /// </summary>
    private const string ServerActor = "native-chest:server";
    /// <summary>
    /// Reflected vanilla fields and methods; setting m_loading to true around inventory replacement
    /// keeps the container from treating the swap as a player change.
    /// </summary>
    private static readonly FieldInfo Loading = AccessTools.Field(typeof(Container), "m_loading");
    private static readonly FieldInfo LastRevision = AccessTools.Field(typeof(Container), "m_lastRevision");
    private static readonly FieldInfo InventoryWidth = AccessTools.Field(typeof(Inventory), "m_width");
    private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

    /// <summary>
    /// The route table is created once per SharedState key from a new Bridge, and each facade
    /// member below casts its entry to a fixed delegate type, so the keys and signatures in
    /// Bridge.Routes must match these casts exactly.
    /// </summary>
    private static Dictionary<string, Delegate> Routes => SharedState.Get("operations.native-chest.v1", () => new Bridge().Routes());
    internal static bool IsApplying => ((Func<bool>)Routes["applying"]).Invoke();
    internal static bool OwnsPatches
    {
        get
        {
            // The first assembly to read this property records its full name as owner; later reads
            // from other assemblies get false, so only one copy's Harmony patches are applied.
            var owners = SharedState.Get("operations.native-chest.patch-owner.v1", () => new Dictionary<string, string>());
            var assembly = typeof(NativeChestInterop).Assembly.FullName;
            lock (SharedState.Sync)
            {
                if (!owners.TryGetValue("owner", out var owner)) owners["owner"] = owner = assembly;
                return owner == assembly;
            }
        }
    }
    /// <summary>
    /// Counts queued chest edits plus replica edits still waiting for a committed result.
    /// </summary>
    internal static int PendingCount => ((Func<int>)Routes["pending"]).Invoke();

    internal static void Seed(Container chest) => ((Action<Container>)Routes["seed"]).Invoke(chest);

    internal static bool CaptureSave(Container chest) => ((Func<Container, bool>)Routes["capture"]).Invoke(chest);

    /// <summary>
    /// Writes a snapshot straight into a chest this peer does not own, bypassing the Bridge; owners
    /// and chests without a valid view are left alone.
    /// </summary>
    internal static void ApplySnapshot(Container chest, byte[] items, int width, int height)
    {
        var zdo = chest == null ? null : ContainerAuthority.View(chest);
        if (zdo == null || !zdo.IsValid() || zdo.IsOwner()) return;
        // The previous loading flag is restored in the finally block rather than forced to false,
        // so a caller already inside a load keeps its state.
        var loading = (bool)Loading.GetValue(chest);
        Loading.SetValue(chest, true);
        try
        {
            var inventory = chest.GetInventory();
            InventoryWidth.SetValue(inventory, width);
            inventory.SetHeight(height);
            inventory.Load(new ZPackage(items));
            // Recording the ZDO's current data revision marks this snapshot as already seen by the
            // container.
            LastRevision.SetValue(chest, zdo.GetZDO().DataRevision);
        }
        finally { Loading.SetValue(chest, loading); }
    }

    internal static void Loaded(Container chest) => ((Action<Container>)Routes["loaded"]).Invoke(chest);
    internal static void Tick() => ((Action)Routes["tick"]).Invoke();
    internal static void Clear() => ((Action)Routes["clear"]).Invoke();
    internal static void ObserveReplica(ZDO zdo) => ((Action<ZDO>)Routes["replica"]).Invoke(zdo);

    internal static void Published(ZDO zdo, byte[] items, int width, int height, long revision, string receipts) => ((Action<ZDO, byte[], int, int, long, string>)Routes["published"]).Invoke(zdo, items, width, height, revision, receipts);

    /// <summary>
    /// Returns an inventory at least as large as every stored grid position needs. Example: width
    /// 5, height 4 and one item at x 7, y 2 give width 8 and height 4. The pre-scan only runs when
    /// the package starts with the item format version it can read; otherwise the given size is
    /// passed through.
    /// </summary>
    internal static Inventory LoadFlexible(byte[] bytes, int width, int height)
    {
        var package = new ZPackage(bytes);
        if (package.ReadInt() == (int)Version.Item.kJotunnVersion)
        {
            var count = package.ReadUShort();
            if (count > ushort.MaxValue) throw new InvalidDataException("Too many native chest items");
            for (var i = 0; i < count; i++)
            {
                var item = ItemDrop.ItemData.Load(package, Version.Item.kJotunnVersion).Item2;
                width = Math.Max(width, item.m_gridPos.x + 1);
                height = Math.Max(height, item.m_gridPos.y + 1);
            }
        }
        // The scan above only reads a private copy of the package; the real load starts again from
        // the original bytes with the enlarged size.
        return NativeInventoryCodec.Load(bytes, width, height, "Runic operation");
    }

    /// <summary>
    /// Three-way merge: reapplies the change from baseline to changed on top of latest. Items are
    /// matched by NativeInventoryCodec.ItemIdentity and compared by total count, not by slot.
    /// </summary>
    internal static Inventory Merge(Inventory baseline, Inventory changed, Inventory latest)
    {
        // If nothing else changed since the baseline, the changed inventory is the answer and no
        // count arithmetic is needed.
        if (baseline.GetWidth() == latest.GetWidth() && baseline.GetHeight() == latest.GetHeight() &&
            OwnerOperationQueue.Same(NativeInventoryCodec.Save(baseline), NativeInventoryCodec.Save(latest)))
            return NativeInventoryCodec.Clone(changed);

        // Otherwise start from the latest contents and grow to the larger size of latest and
        // changed, but only while the grid stays within 64 by 64 and at most 65535 slots.
        var result = NativeInventoryCodec.Clone(latest);
        var width = Math.Max(result.GetWidth(), changed.GetWidth());
        var height = Math.Max(result.GetHeight(), changed.GetHeight());
        if (width <= 64 && height <= 64 && width * height <= ushort.MaxValue)
        {
            InventoryWidth.SetValue(result, width);
            result.SetHeight(height);
        }

        var baselineTotals = Totals(baseline);
        var changedTotals = Totals(changed);
        var removedConcurrently = 0;
        foreach (var removal in baselineTotals)
        {
            // Per identity, removed is how many fewer the changed side holds than the baseline.
            // Example: baseline 10 wood, changed 4 wood gives 6 to take out of the result.
            var removed = removal.Value.Item2 - (changedTotals.TryGetValue(removal.Key, out var after) ? after.Item2 : 0);
            if (removed <= 0) continue;
            foreach (var item in result.GetAllItems().Where(x => NativeInventoryCodec.ItemIdentity(x) == removal.Key).ToArray())
            {
                // Stacks are drained in inventory order and emptied stacks are dropped; if latest
                // holds only 3 wood, 3 are removed and the other 3 count as already withdrawn by
                // someone else.
                var amount = (int)Math.Min(removed, item.m_stack);
                item.m_stack -= amount;
                removed -= amount;
                if (item.m_stack == 0) result.GetAllItems().Remove(item);
                if (removed == 0) break;
            }
            // Saturating add: the total stops at int.MaxValue instead of overflowing.
            removedConcurrently += (int)Math.Min(int.MaxValue - removedConcurrently, removed);
        }

        foreach (var addition in changedTotals)
        {
            // Additions are the mirror case: baseline 0 stone and changed 20 stone adds 20 stone,
            // cloned from the changed side's template item.
            var amount = addition.Value.Item2 - (baselineTotals.TryGetValue(addition.Key, out var before) ? before.Item2 : 0);
            while (amount > 0)
            {
                var item = addition.Value.Item1.Clone();
                // Stacks are capped at 65535 per loop pass, so very large additions are split
                // across several AddExact calls.
                item.m_stack = (int)Math.Min(amount, ushort.MaxValue);
                // Rows are added one at a time until the item fits, up to 64 rows and 65535 slots;
                // past that AddExact fails and the whole merge throws rather than losing items.
                while (NativeInventoryCodec.CapacityFor(result, item) < item.m_stack && result.GetHeight() < 64 && result.GetWidth() * (result.GetHeight() + 1) <= ushort.MaxValue)
                    result.SetHeight(result.GetHeight() + 1);
                if (!NativeInventoryCodec.AddExact(result, item)) throw new InvalidDataException("Native chest additions exceed supported capacity");
                amount -= item.m_stack;
            }
        }

        if (removedConcurrently != 0)
            Debug.LogWarning("Runic native chest compatibility: concurrent withdrawal already consumed " + removedConcurrently + " item(s); retained the native transfer and all additions.");
        NativeInventoryCodec.Validate(result);
        return result;
    }

    /// <summary>
    /// Sums stack sizes per item identity with ordinal keys. Item1 is the last item seen for that
    /// key and serves only as a template; the checked sum throws on overflow instead of wrapping.
    /// </summary>
    private static Dictionary<string, Tuple<ItemDrop.ItemData, long>> Totals(Inventory inventory)
    {
        var totals = new Dictionary<string, Tuple<ItemDrop.ItemData, long>>(StringComparer.Ordinal);
        foreach (var item in inventory.GetAllItems())
        {
            var key = NativeInventoryCodec.ItemIdentity(item);
            totals[key] = Tuple.Create(item, checked((totals.TryGetValue(key, out var existing) ? existing.Item2 : 0) + item.m_stack));
        }
        return totals;
    }

    /// <summary>
    /// Inflates a deflate stream chunk by chunk and throws as soon as the output would pass
    /// maximum, so a small response cannot expand without limit.
    /// </summary>
    private static byte[] Expand(byte[] bytes, int maximum)
    {
        using (var source = new MemoryStream(bytes, false))
        using (var stream = new DeflateStream(source, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            var buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                if (output.Length + read > maximum) throw new InvalidDataException("Native chest response too large");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Receipts are a comma-separated list of edit ids; null counts as empty.
    /// </summary>
    private static bool HasReceipt(string receipts, string id) => (receipts ?? "").Split(',').Contains(id);

    /// <summary>
    /// One inventory change to a single chest, carried from the capturing peer to the host. World,
    /// Payload, Sent and Retry stay local and are not part of the encoded form.
    /// </summary>
    private sealed class Edit
    {
        internal ZDOID Chest;
        internal string Token;
        internal string Id;
        /// <summary>
        /// World id at capture time; Send drops the edit silently while a different world is
        /// loaded.
        /// </summary>
        internal string World;
        internal Inventory Before;
        internal Inventory After;
        internal byte[] Payload;
        /// <summary>
        /// Sent marks an edit in flight so Send does not repeat it; Retry is the earliest
        /// realtimeSinceStartup at which Send may try again.
        /// </summary>
        internal bool Sent;
        internal float Retry;

        /// <summary>
        /// Layout: format 1, chest id, token, id, then width, height and saved items for Before and
        /// After, all deflated. Decode must read the fields in this exact order.
        /// </summary>
        internal byte[] Encode()
        {
            var package = new ZPackage();
            package.Write(1);
            package.Write(Chest);
            package.Write(Token);
            package.Write(Id);
            package.Write(Before.GetWidth());
            package.Write(Before.GetHeight());
            package.Write(NativeInventoryCodec.Save(Before));
            package.Write(After.GetWidth());
            package.Write(After.GetHeight());
            package.Write(NativeInventoryCodec.Save(After));
            using (var output = new MemoryStream())
            {
                // The deflate stream is opened with leaveOpen so disposing it flushes the
                // compressed tail into output, which is still readable on the next line.
                using (var stream = new DeflateStream(output, CompressionLevel.Fastest, true)) { var bytes = package.GetArray(); stream.Write(bytes, 0, bytes.Length); }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Rejects inputs that inflate past 2101248 bytes, that are not format 1, or whose token or
        /// id is not a 32-digit hexadecimal Guid; each inventory blob is read with a 1048576-byte
        /// limit.
        /// </summary>
        internal static Edit Decode(byte[] bytes)
        {
            using (var source = new MemoryStream(bytes, false))
            using (var stream = new DeflateStream(source, CompressionMode.Decompress))
            using (var expanded = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    if (expanded.Length + read > 2101248L) throw new InvalidDataException("Native edit too large");
                    expanded.Write(buffer, 0, read);
                }
                var package = new ZPackage(expanded.ToArray());
                if (package.ReadInt() != 1) throw new InvalidDataException("Unsupported native edit");
                var edit = new Edit { Chest = package.ReadZDOID(), Token = package.ReadString(), Id = package.ReadString() };
                // Authorize relies on this throwing: any decode failure becomes the invalid-edit
                // refusal.
                if (!Guid.TryParseExact(edit.Token, "N", out _) || !Guid.TryParseExact(edit.Id, "N", out _)) throw new InvalidDataException("Invalid native edit identity");
                int w = package.ReadInt(), h = package.ReadInt();
                edit.Before = LoadFlexible(OperationPacket.Bytes(package, 1048576), w, h);
                w = package.ReadInt(); h = package.ReadInt();
                edit.After = LoadFlexible(OperationPacket.Bytes(package, 1048576), w, h);
                OperationPacket.End(package);
                return edit;
            }
        }
    }

    /// <summary>
    /// Per-chest tracking: Baseline is the inventory the bridge last treated as agreed, Pending
    /// holds unconfirmed edits in capture order, and Revision is the last applied snapshot
    /// revision, with -1 meaning none yet.
    /// </summary>
    private sealed class Entry
    {
        internal Inventory Baseline;
        internal readonly List<Edit> Pending = new List<Edit>();
        internal long Revision = -1;
    }

    /// <summary>
    /// One snapshot the server published for a chest, kept so ObserveReplica can tell which
    /// revision a persisted inventory started from.
    /// </summary>
    private sealed class Projection
    {
        internal byte[] Items;
        internal int Width, Height;
        internal long Revision;
        internal string Receipts;
    }

    /// <summary>
    /// Holds all mutable interop state; it is reached only through the delegate table it builds in
    /// Routes.
    /// </summary>
    private sealed class Bridge
    {
        readonly Dictionary<Container, Entry> entries = new Dictionary<Container, Entry>();
        readonly Dictionary<ZDOID, List<Projection>> published = new Dictionary<ZDOID, List<Projection>>();
        readonly Dictionary<string, Edit> replicas = new Dictionary<string, Edit>();
        readonly HashSet<string> preserved = new HashSet<string>();
        /// <summary>
        /// applying counts nested SetInventory calls; while it is above zero, Seed, Capture and
        /// Loaded ignore callbacks caused by the bridge's own writes. observing guards
        /// ObserveReplica the same way.
        /// </summary>
        int applying;
        bool observing, registered;
        /// <summary>
        /// Frame number of the last Tick, so repeated Tick calls in one frame do nothing.
        /// </summary>
        int frame = -1;

        /// <summary>
        /// Clear resets every collection and guard except registered, so the host registration made
        /// by Register is kept.
        /// </summary>
        internal Dictionary<string, Delegate> Routes() => new Dictionary<string, Delegate>
        {
            ["applying"] = new Func<bool>(() => applying > 0),
            ["pending"] = new Func<int>(() => entries.Values.Sum(x => x.Pending.Count) + replicas.Count),
            ["seed"] = new Action<Container>(Seed),
            ["capture"] = new Func<Container, bool>(Capture),
            ["apply"] = new Action<Container, byte[], int, int>(Apply),
            ["loaded"] = new Action<Container>(Loaded),
            ["tick"] = new Action(Tick),
            ["clear"] = new Action(() => { entries.Clear(); published.Clear(); replicas.Clear(); preserved.Clear(); applying = 0; observing = false; frame = -1; }),
            ["replica"] = new Action<ZDO>(ObserveReplica),
            ["published"] = new Action<ZDO, byte[], int, int, long, string>(Published)
        };

        static ZDO Zdo(Container chest) => chest == null ? null : ContainerAuthority.View(chest)?.GetZDO();
        /// <summary>
        /// Only containers that have an inventory and are not managed drawers take part.
        /// </summary>
        static bool Eligible(Container chest) => chest != null && chest.GetInventory() != null && !ManagedDrawerInventory.IsDrawer(chest);

        void Register()
        {
            if (registered) return;
            SharedOperationHost.Register(Kind, Authorize, Plan);
            registered = true;
        }

        /// <summary>
        /// Takes a first baseline after Awake; already tracked chests keep their existing entry and
        /// pending edits.
        /// </summary>
        void Seed(Container chest)
        {
            if (!Eligible(chest) || applying != 0 || entries.ContainsKey(chest)) return;
            try { entries[chest] = new Entry { Baseline = NativeInventoryCodec.Clone(chest.GetInventory()) }; }
            catch (Exception error) { Warn(chest, "could not track its native baseline", error); }
        }

        /// <summary>
        /// Returns true when the bridge has taken over this save, which makes the save and change
        /// prefixes skip vanilla; false lets the native write go ahead.
        /// </summary>
        bool Capture(Container chest)
        {
            if (!Eligible(chest) || applying != 0 || (bool)Loading.GetValue(chest)) return false;
            var zdo = Zdo(chest);
            // When the network is not ready or the chest is not managed, the current contents
            // become the new baseline and the native write proceeds.
            if (!InventoryOperationNetwork.Ready || !ManagedChestLedger.Managed(zdo))
            {
                if (Eligible(chest)) try { entries[chest] = new Entry { Baseline = NativeInventoryCodec.Clone(chest.GetInventory()) }; } catch { }
                return false;
            }
            try
            {
                Register();
                // With no entry yet, the baseline is what the ZDO last persisted; a chest with
                // nothing persisted falls back to the native write.
                if (!entries.TryGetValue(chest, out var entry))
                {
                    var saved = zdo.GetByteArray(ZDOVars.s_items);
                    if (saved == null) return false;
                    entries[chest] = entry = new Entry { Baseline = LoadFlexible(saved, chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight()) };
                }
                var changed = NativeInventoryCodec.Clone(chest.GetInventory());
                // Unchanged contents still return true, so the native write is skipped even though
                // nothing is sent.
                if (Same(entry.Baseline, changed)) return true;
                var edit = NewEdit(zdo, entry.Baseline, changed);
                entry.Pending.Add(edit);
                // The baseline moves forward right away, so the next capture queues only changes
                // made after this edit.
                entry.Baseline = changed;
                // Only the head of the queue is sent here; later edits wait for Tick, which keeps
                // each chest's edits in order.
                if (entry.Pending.Count == 1) Send(edit, (status, reason, response) => Complete(chest, entry, edit, status, reason, response));
                return true;
            }
            catch (Exception error)
            {
                // A failed capture writes a recovery copy of the current inventory before letting
                // the native save run.
                Preserve(zdo, SafeSave(chest.GetInventory()), "native-save-unsupported");
                Warn(chest, "kept an unsupported native save for recovery; allowing the native write", error);
                return false;
            }
        }

        static bool Same(Inventory a, Inventory b) => a.GetWidth() == b.GetWidth() && a.GetHeight() == b.GetHeight() && OwnerOperationQueue.Same(NativeInventoryCodec.Save(a), NativeInventoryCodec.Save(b));
        /// <summary>
        /// Token is the chest's ledger marker, which Authorize compares against the live ZDO; the
        /// id is a fresh Guid. Encoded edits larger than 65536 bytes throw here, before anything is
        /// queued.
        /// </summary>
        static Edit NewEdit(ZDO zdo, Inventory before, Inventory after)
        {
            var edit = new Edit
            {
                Chest = zdo.m_uid,
                Token = zdo.GetString(ManagedChestLedger.Marker, ""),
                Id = Guid.NewGuid().ToString("N"),
                World = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
                Before = NativeInventoryCodec.Clone(before),
                After = NativeInventoryCodec.Clone(after)
            };
            edit.Payload = edit.Encode();
            if (edit.Payload.Length > 65536) throw new InvalidDataException("Native edit exceeds network packet capacity");
            return edit;
        }

        /// <summary>
        /// Runs after a successful native load and replaces what vanilla loaded with the tracked
        /// view.
        /// </summary>
        void Loaded(Container chest)
        {
            if (!Eligible(chest) || applying != 0) return;
            var zdo = Zdo(chest);
            if (InventoryOperationNetwork.Ready && ManagedChestLedger.Managed(zdo))
            {
                var items = zdo.GetByteArray(ZDOVars.s_items);
                if (items != null)
                {
                    // If the ZDO's revision is older than one already applied, the stored baseline
                    // is put back instead of the stale bytes.
                    if (entries.TryGetValue(chest, out var pristine) && pristine.Baseline != null && zdo.GetLong(RevisionKey, 0L) < pristine.Revision)
                        SetInventory(chest, pristine, NativeInventoryCodec.Clone(pristine.Baseline), pristine.Revision);
                    else try { Apply(chest, items, chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight(), zdo.GetLong(RevisionKey, 0L), zdo.GetString(ReceiptsKey, "")); }
                    catch (Exception error)
                    {
                        // When overlaying fails but edits are still pending, the chest shows the
                        // local baseline again so those edits stay visible, and the loaded bytes
                        // go to recovery.
                        if (entries.TryGetValue(chest, out var entry) && entry.Pending.Count != 0 && entry.Baseline != null) SetInventory(chest, entry, NativeInventoryCodec.Clone(entry.Baseline), entry.Revision);
                        Preserve(zdo, items, "native-load-overlay-unsupported");
                        Warn(chest, "retained pending native edits after a snapshot could not be merged", error);
                    }
                    return;
                }
            }
            // Unmanaged chests, or a network that is not ready, get a new entry from the loaded
            // inventory, replacing any existing entry for this chest.
            try { entries[chest] = new Entry { Baseline = NativeInventoryCodec.Clone(chest.GetInventory()) }; }
            catch (Exception error) { Warn(chest, "could not track its loaded inventory", error); }
        }

        /// <summary>
        /// Any local changes are captured into pending edits first, so the snapshot below is
        /// overlaid with them rather than erasing them.
        /// </summary>
        void Apply(Container chest, byte[] items, int width, int height)
        {
            if (!Eligible(chest)) return;
            var zdo = Zdo(chest);
            if (zdo == null) return;
            if (entries.ContainsKey(chest)) Capture(chest);
            Apply(chest, items, width, height, zdo.GetLong(RevisionKey, 0L), zdo.GetString(ReceiptsKey, ""));
        }

        /// <summary>
        /// Builds the chest view for a snapshot: load it, replay each pending edit the host has not
        /// yet acknowledged, then install the result. Example: pending edits A and B with receipts
        /// holding A replays only B.
        /// </summary>
        void Apply(Container chest, byte[] items, int width, int height, long revision, string receipts)
        {
            if (!entries.TryGetValue(chest, out var entry)) entries[chest] = entry = new Entry();
            // Snapshots older than the last applied revision are ignored; an equal revision is
            // applied again.
            if (revision < entry.Revision) return;
            var tracked = NativeChestInterop.LoadFlexible(items, width, height);
            foreach (var pending in entry.Pending)
            {
                if (HasReceipt(receipts, pending.Id)) continue;
                tracked = Merge(pending.Before, pending.After, tracked);
            }
            var targetWidth = Math.Max(tracked.GetWidth(), chest.GetInventory().GetWidth());
            var targetHeight = Math.Max(tracked.GetHeight(), chest.GetInventory().GetHeight());
            // The view never shrinks below the chest's current size while it stays within 64 by 64
            // and 65535 slots.
            if (targetWidth <= 64 && targetHeight <= 64 && targetWidth * targetHeight <= ushort.MaxValue)
            {
                InventoryWidth.SetValue(tracked, targetWidth);
                tracked.SetHeight(targetHeight);
            }
            SetInventory(chest, entry, tracked, revision);
        }

        /// <summary>
        /// Replaces the chest's item list with the given inventory's items and stores a separate
        /// clone as baseline, so later edits to the chest do not touch the baseline.
        /// </summary>
        void SetInventory(Container chest, Entry entry, Inventory inventory, long revision)
        {
            var loading = (bool)Loading.GetValue(chest);
            // The counter and the loading flag are both raised before the change notification
            // below, so patched callbacks it triggers see the write as the bridge's own.
            applying++;
            Loading.SetValue(chest, true);
            try
            {
                var target = chest.GetInventory();
                InventoryWidth.SetValue(target, inventory.GetWidth());
                target.SetHeight(inventory.GetHeight());
                target.GetAllItems().Clear();
                target.GetAllItems().AddRange(inventory.GetAllItems());
                entry.Baseline = NativeInventoryCodec.Clone(inventory);
                entry.Revision = revision;
                // Calls the private Inventory.Changed through reflection so the game reacts to the
                // replaced list.
                Changed.Invoke(target, new object[] { false, false });
                LastRevision.SetValue(chest, Zdo(chest).DataRevision);
            }
            finally { Loading.SetValue(chest, loading); applying--; }
        }

        /// <summary>
        /// Drives retries once per frame: resends the head edit of each chest queue and every
        /// replica still waiting.
        /// </summary>
        void Tick()
        {
            Register();
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            foreach (var pair in entries.ToArray())
            {
                var chest = pair.Key;
                var entry = pair.Value;
                // Entries of destroyed chests are dropped only when nothing is pending; entries
                // with pending edits stay so those edits are still sent.
                if (chest == null && entry.Pending.Count == 0) { entries.Remove(chest); continue; }
                if (entry.Pending.Count != 0) { var edit = entry.Pending[0]; Send(edit, (status, reason, response) => Complete(chest, entry, edit, status, reason, response)); }
            }
            // Replica edits leave the table only when committed; other results allow a retry after
            // two seconds and write a recovery copy.
            foreach (var edit in replicas.Values.ToArray())
                Send(edit, (status, reason, response) => {
                    if (status == (int)OperationStatus.Committed)
                    {
                        replicas.Remove(edit.Id);
                        return;
                    }
                    edit.Sent = false;
                    edit.Retry = Time.realtimeSinceStartup + 2f;
                    Preserve(ZDOMan.instance?.GetZDO(edit.Chest), SafeSave(edit.After), "native-replica-" + reason);
                });
        }

        /// <summary>
        /// Does nothing while the edit is in flight, before its retry time, with no network or
        /// ZNet, or after the world changed.
        /// </summary>
        void Send(Edit edit, Action<int, string, byte[]> completed)
        {
            if (edit.Sent || !InventoryOperationNetwork.Ready || Time.realtimeSinceStartup < edit.Retry || ZNet.instance == null || edit.World != ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)) return;
            // This short delay spaces retries after a busy or retryable answer, or after a client
            // send that returned false.
            edit.Retry = Time.realtimeSinceStartup + .25f;
            if (ZNet.instance.IsServer())
            {
                edit.Sent = true;
                var result = SharedOperationHost.Submit(edit.World, ServerActor, edit.Id, Kind, edit.Payload, completed);
                // On the server, busy and retryable results free the edit for the next Tick; any
                // other immediate result except Accepted is passed to the callback right away.
                if (result.Item1 == (int)OperationStatus.Busy || result.Item1 == (int)OperationStatus.Retryable) edit.Sent = false;
                else if (result.Item1 != (int)OperationStatus.Accepted) completed(result.Item1, result.Item2, result.Item3);
            }
            else edit.Sent = InventoryOperationNetwork.Send(edit.World, edit.Id, Kind, edit.Payload, completed);
        }

        /// <summary>
        /// Handles the host's answer for one edit. Callbacks for edits no longer pending, such as
        /// after Clear, are ignored.
        /// </summary>
        void Complete(Container chest, Entry entry, Edit edit, int status, string reason, byte[] response)
        {
            if (!entry.Pending.Contains(edit)) return;
            if (status != (int)OperationStatus.Committed)
            {
                edit.Sent = false;
                edit.Retry = Time.realtimeSinceStartup + 2f;
                // A failed edit stays at the head of its queue, is retried no sooner than two
                // seconds later, and its After inventory is kept on disk under the failure reason.
                Preserve(ZDOMan.instance?.GetZDO(edit.Chest), SafeSave(edit.After), "native-edit-" + reason);
                return;
            }
            entry.Pending.Remove(edit);
            // The edit is removed from the queue even when the chest is gone; the next pending
            // edit goes out on a later Tick.
            if (chest == null) return;
            try
            {
                // Response layout matches Plan: revision, receipts, width, height and items,
                // inflated with a 1056768-byte limit.
                var package = new ZPackage(Expand(response, 1056768));
                var revision = package.ReadLong(); var receipts = package.ReadString();
                var width = package.ReadInt(); var height = package.ReadInt();
                var data = OperationPacket.Bytes(package, 1048576); OperationPacket.End(package);
                Apply(chest, data, width, height, revision, receipts);
            }
            catch (Exception error) { Warn(chest, "native edit committed; refreshed view deferred", error); }
        }

        /// <summary>
        /// Returns null to allow the edit or a refusal reason; a missing, unmanaged or retokened
        /// chest is refused as an identity change.
        /// </summary>
        string Authorize(string actor, byte[] bytes)
        {
            try
            {
                var edit = Edit.Decode(bytes);
                var zdo = ZDOMan.instance?.GetZDO(edit.Chest);
                if (zdo == null || !ManagedChestLedger.Managed(zdo) || zdo.GetString(ManagedChestLedger.Marker, "") != edit.Token) return "native-chest-identity-changed";
                if (actor == ServerActor) return null;
                // Other actors must pass NetworkInventoryAccess.CanAccess with a range of 100; its
                // refusal reason is passed back unchanged.
                return NetworkInventoryAccess.CanAccess(actor, zdo, 100f, false, false, out var refusal) ? null : refusal;
            }
            catch { return "invalid-native-chest-edit"; }
        }

        /// <summary>
        /// Host-side plan for one edit: merges it into the chest's ledger image and returns one
        /// ledger write plus the compressed response that Complete reads.
        /// </summary>
        Tuple<Tuple<string, byte[], byte[]>[], byte[]> Plan(string actor, byte[] bytes, Func<string, byte[]> read)
        {
            var edit = Edit.Decode(bytes);
            var zdo = ZDOMan.instance.GetZDO(edit.Chest);
            var old = ManagedChestLedger.Read(zdo);
            var image = ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(old));
            // The ledger image serves as latest in the three-way merge, so withdrawals made by
            // others since Before are respected.
            var merged = Merge(edit.Before, edit.After, NativeInventoryCodec.Load(image.Items, image.Width, image.Height, "Runic operation"));
            image.Width = merged.GetWidth(); image.Height = merged.GetHeight(); image.Items = NativeInventoryCodec.Save(merged);
            // Keeps earlier receipts that are 32 characters long, drops a duplicate of this id,
            // appends this id and keeps the last 64. Example: 64 older ids plus this one leaves
            // the newest 63 and this one.
            image.NativeReceipts = string.Join(",", (image.NativeReceipts ?? "").Split(',')
                .Where(x => x.Length == 32 && x != edit.Id).Concat(new[] { edit.Id }).Reverse().Take(64).Reverse());
            var next = FileOperationEndpoints.Next(old, image.Encode());
            var response = new ZPackage();
            response.Write(FileOperationEndpoints.Revision(next));
            response.Write(image.NativeReceipts);
            response.Write(image.Width); response.Write(image.Height); response.Write(image.Items);
            byte[] wire;
            using (var output = new MemoryStream())
            {
                using (var stream = new DeflateStream(output, CompressionLevel.Fastest, true)) { var uncompressed = response.GetArray(); stream.Write(uncompressed, 0, uncompressed.Length); }
                wire = output.ToArray();
            }
            // Responses over 65536 compressed bytes are not sent; the merged items are kept on
            // disk and the operation is deferred.
            if (wire.Length > 65536)
            {
                Preserve(zdo, image.Items, "native-edit-response-too-large");
                throw new OperationDeferredException("native-edit-response-too-large");
            }
            // Returned write is keyed by the chest token and carries the old and next ledger
            // records.
            return Tuple.Create(new[] { Tuple.Create("chest:" + image.Token, old, next) }, wire);
        }

        /// <summary>
        /// Records what the server published for each chest, one entry per revision, so
        /// ObserveReplica can match persisted bytes to a known snapshot.
        /// </summary>
        void Published(ZDO zdo, byte[] items, int width, int height, long revision, string receipts)
        {
            if (!published.TryGetValue(zdo.m_uid, out var list)) published[zdo.m_uid] = list = new List<Projection>();
            // When more than 64 snapshots are kept, the oldest is dropped first.
            if (!list.Any(x => x.Revision == revision)) { list.Add(new Projection { Items = (byte[])items.Clone(), Width = width, Height = height, Revision = revision, Receipts = receipts }); if (list.Count > 64) list.RemoveAt(0); }
        }

        /// <summary>
        /// On an active server host, turns a managed chest's persisted items that differ from the
        /// published snapshot of its revision into a replica edit, so changes written outside the
        /// operation path still reach the ledger.
        /// </summary>
        void ObserveReplica(ZDO zdo)
        {
            if (observing || zdo == null || !ManagedChestLedger.Managed(zdo) || ZNet.instance == null || !ZNet.instance.IsServer() || !SharedOperationHost.Active) return;
            var persisted = zdo.GetByteArray(ZDOVars.s_items);
            if (persisted == null) return;
            if (!published.TryGetValue(zdo.m_uid, out var knowns) || knowns.Count == 0) return;
            var known = knowns.LastOrDefault(x => x.Revision == zdo.GetLong(RevisionKey, -1));
            // If the ZDO's revision matches no kept snapshot, the bytes cannot be diffed; unless
            // they equal the newest snapshot they are only written to recovery.
            if (known == null) { if (!OwnerOperationQueue.Same(knowns[knowns.Count - 1].Items, persisted)) Preserve(zdo, persisted, "unknown-native-baseline"); return; }
            if (OwnerOperationQueue.Same(known.Items, persisted)) return;
            observing = true;
            try
            {
                var replica = NewEdit(zdo, NativeChestInterop.LoadFlexible(known.Items, known.Width, known.Height), NativeChestInterop.LoadFlexible(persisted, known.Width, known.Height));
                // The id is a hash of token, revision and persisted bytes, so the same observed
                // state always yields the same id and is queued at most once.
                replica.Id = OperationRequest.Hash(replica.Token + ":" + known.Revision + ":" + Convert.ToBase64String(persisted)).Substring(0, 32).ToLowerInvariant();
                if (NativeChestInterop.HasReceipt(knowns[knowns.Count - 1].Receipts, replica.Id) || replicas.ContainsKey(replica.Id)) return;
                // Payload is encoded again because the encoded form includes the id replaced
                // above.
                replica.Payload = replica.Encode();
                replicas.Add(replica.Id, replica);
            }
            catch (Exception error) { Preserve(zdo, persisted, "unsupported-native-replica"); Debug.LogWarning("Runic retained a native chest snapshot that could not be merged: " + error.Message); }
            finally { observing = false; }
        }

        /// <summary>
        /// Writes a recovery copy at most once per chest and items pair in this session; chest id,
        /// prefab, position, token, reason and items go into one file named by their hash.
        /// </summary>
        void Preserve(ZDO zdo, byte[] items, string reason)
        {
            if (zdo == null || items == null) return;
            var name = OperationRequest.Hash(zdo.m_uid + ":" + Convert.ToBase64String(items));
            // A write failure removes the name again, so a later call for the same items can try
            // once more.
            if (!preserved.Add(name)) return;
            try
            {
                var directory = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "RunicOperations", ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture), "native-recovery");
                Directory.CreateDirectory(directory);
                var package = new ZPackage();
                package.Write(1); package.Write(zdo.m_uid); package.Write(zdo.GetPrefab()); package.Write(zdo.GetPosition());
                package.Write(zdo.GetString(ManagedChestLedger.Marker, "")); package.Write(reason); package.Write(items);
                File.WriteAllBytes(Path.Combine(directory, name + ".native-inventory"), package.GetArray());
                Debug.LogWarning("Runic preserved an external chest inventory for recovery: chest=" + zdo.m_uid + "; reason=" + reason + "; file=" + name + ".native-inventory");
            }
            catch (Exception error) { preserved.Remove(name); Debug.LogWarning("Runic could not write the retained native chest recovery copy: " + error.Message); }
        }

        /// <summary>
        /// Null on failure, which Preserve treats as nothing to keep.
        /// </summary>
        static byte[] SafeSave(Inventory inventory)
        {
            try { var package = new ZPackage(); inventory.Save(package); return package.GetArray(); } catch { return null; }
        }

        static void Warn(Container chest, string message, Exception error) => Debug.LogWarning("Runic native chest compatibility " + (chest == null ? "" : chest.name) + ": " + message + "; " + error.Message);
    }
}

/// Captures native chest contents before native save and load under the same fence.
[HarmonyPatch(typeof(Container), "Awake")]
internal static class NativeChestInteropAwake
{
	/// Applies these interop patches only while this component owns them.
	private static bool Prepare() => NativeChestInterop.OwnsPatches;

	/// Seeds registered native chests after vanilla container initialization.
	private static void Postfix(Container __instance) => NativeChestInterop.Seed(__instance);
}

/// <summary>
/// Runs before vanilla reacts to an inventory change, so the change is sent as an edit rather than
/// saved natively.
/// </summary>
[HarmonyPatch(typeof(Container), "OnContainerChanged")]
internal static class NativeChestInteropChanged
{
	/// <summary>
	/// Harmony calls Prepare before patching; false leaves the method unpatched, so only the owning
	/// assembly's copy is applied.
	/// </summary>
	private static bool Prepare() => NativeChestInterop.OwnsPatches;
	/// <summary>
	/// Returning false skips vanilla when the capture was taken over; if an earlier prefix already
	/// skipped the original, no capture is attempted.
	/// </summary>
	private static bool Prefix(Container __instance, bool __runOriginal) => !__runOriginal || !NativeChestInterop.CaptureSave(__instance);
}

[HarmonyPatch(typeof(Container), "Save")]
internal static class NativeChestInteropSave
{
	private static bool Prepare() => NativeChestInterop.OwnsPatches;
	/// <summary>
	/// Same rule as the change patch: a taken-over save never reaches the native write.
	/// </summary>
	private static bool Prefix(Container __instance, bool __runOriginal) => !__runOriginal || !NativeChestInterop.CaptureSave(__instance);
}

[HarmonyPatch(typeof(Container), "Load")]
internal static class NativeChestInteropLoad
{
	private static bool Prepare() => NativeChestInterop.OwnsPatches;

	/// Fences current native chest contents before vanilla replaces authority.
	private static void Prefix(Container __instance, bool __runOriginal)
	{
		// The return value of CaptureSave is ignored here, so vanilla load always runs; only
		// managed chests are captured first.
		if (__runOriginal && ManagedChestLedger.Managed(ContainerAuthority.View(__instance)?.GetZDO()))
			NativeChestInterop.CaptureSave(__instance);
	}

	/// Participates only after original native storage succeeds.
	private static void Postfix(Container __instance, bool __result)
	{
		if (__result)
			NativeChestInterop.Loaded(__instance);
	}
}
