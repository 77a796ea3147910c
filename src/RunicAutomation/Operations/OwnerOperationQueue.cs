/*
 * Runs keyed operation requests for one world. Submit deduplicates requests by key and fingerprint
 * and parks new ones in per-actor lines under global and per-actor caps. Pump drains those lines
 * round-robin across actors, queries first, and Execute authorizes, plans, rechecks snapshots,
 * journals and applies each mutation. A journaled but unfinished record keeps its endpoints
 * claimed in a shared map, which blocks other plans on them until Apply commits or denies it.
 * Recover retries failed journal writes and replays pending records, then answers the callers who
 * first got RecoveryPending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RunicAutomation.Operations
{
    /// <summary>
    /// Queues operations per actor, plans and journals them, and applies their
    /// endpoint changes with compare-exchange, recovering unfinished records.
    /// </summary>
    internal sealed class OwnerOperationQueue
    {
        /// <summary>
        /// Requests and pending journal records must carry this world. Others are refused, or they
        /// abort construction.
        /// </summary>
        private readonly string world;
        private readonly IOperationJournal journal;
        private readonly IOperationEndpoints endpoints;
        /// <summary>
        /// Millisecond clock used only for elapsed time within one Pump call. The default scales
        /// Stopwatch ticks by 1000 / Frequency.
        /// </summary>
        private readonly Func<double> millisecondsNow;
        /// <summary>
        /// Reentrancy guard shared by Pump and Recover. While either runs, a nested call to either
        /// returns at once, for example one made from a reply callback.
        /// </summary>
        private bool pumping;
        /// <summary>
        /// Position in the journal's pending list where the next Recover pass starts, so small
        /// budgets rotate through the pending records.
        /// </summary>
        private int recoveryCursor;
        private int queuedQueries;
        private int queuedMutations;
        private readonly Dictionary<string, IOwnerOperationHandler> handlers =
            new Dictionary<string, IOwnerOperationHandler>();
        /// <summary>
        /// Queued entries by request key, so an identical resubmission merges into the waiting
        /// entry instead of being queued twice.
        /// </summary>
        private readonly Dictionary<string, Waiting> waiting =
            new Dictionary<string, Waiting>();
        /// <summary>
        /// Per-actor FIFO of waiting entries. An actor has a key here only while its line is
        /// non-empty, because TakeNext removes the key when the last entry leaves.
        /// </summary>
        private readonly Dictionary<string, LinkedList<Waiting>> byActor =
            new Dictionary<string, LinkedList<Waiting>>();
        /// <summary>
        /// Round-robin order of actors with waiting work. Each actor in byActor appears here
        /// exactly once.
        /// </summary>
        private readonly Queue<string> actors = new Queue<string>();
        /// <summary>
        /// Per actor, how many non-background entries were picked in a row while a background entry
        /// also waited. TakeNext clears it whenever it takes the other branch.
        /// </summary>
        private readonly Dictionary<string, int> manualBursts = new Dictionary<string, int>();
        /// <summary>
        /// Maps each endpoint to the key of the journaled, unfinished record that owns it. Execute
        /// answers Busy for any plan that touches an owned endpoint.
        /// </summary>
        private readonly Dictionary<string, string> recovering = new Dictionary<string, string>();
        /// <summary>
        /// Records whose first journal Save has not yet succeeded. If Save throws, the record stays
        /// here and Recover retries the write.
        /// </summary>
        private readonly Dictionary<string, OperationRecord> unsaved =
            new Dictionary<string, OperationRecord>();
        /// <summary>
        /// Replies whose Pump result was RecoveryPending. Recover calls them again once Apply
        /// reaches a final status.
        /// </summary>
        private readonly Dictionary<string, List<Action<OperationResult>>> recoveryReplies =
            new Dictionary<string, List<Action<OperationResult>>>();

        internal Action<Exception> ReportError = _ => { };
        /// <summary>
        /// Native apply hook that returns an outcome code and a message. Code 1 leaves the record
        /// pending, 3 denies it, and any other code continues to the managed compare-exchange path.
        /// The default returns 0, so every record takes that path.
        /// </summary>
        internal Func<OperationRecord, Tuple<int, string>> ApplyNative =
            _ => Tuple.Create(0, "");
        /// <summary>
        /// Apply's managed compare-exchange loop skips any endpoint for which this returns true.
        /// </summary>
        internal Func<string, bool> NativeEndpoint = _ => false;
        internal Action<string> NativeRequestContext = _ => { };
        internal Action<string> NativeCompleted = _ => { };

        public OwnerOperationQueue(string world, IOperationJournal journal,
            IOperationEndpoints endpoints, Func<double> millisecondsNow = null) {
            this.world = world ?? throw new ArgumentNullException(nameof(world));
            this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
            this.endpoints = endpoints ?? throw new ArgumentNullException(nameof(endpoints));
            this.millisecondsNow = millisecondsNow ??
                (() => Stopwatch.GetTimestamp() * (1000d / Stopwatch.Frequency));
            // Reclaims the endpoints of every pending record, so they stay blocked after a
            // restart. If two pending records share an endpoint, TrackRecovery throws out of the
            // constructor.
            foreach (OperationRecord record in journal.Pending()) {
                if (record.Request.World != world) {
                    throw new InvalidOperationException("Journal belongs to another world");
                }
                TrackRecovery(record);
            }
        }

        public void Register(string kind, IOwnerOperationHandler handler) {
            handlers.Add(kind, handler ?? throw new ArgumentNullException(nameof(handler)));
        }

        private bool IsReadOnly(string kind) {
            return handlers.TryGetValue(kind, out IOwnerOperationHandler handler) &&
                handler is IReadOnlyOperationHandler readOnly && readOnly.ReadOnly;
        }

        private bool IsBackground(string kind) {
            return handlers.TryGetValue(kind, out IOwnerOperationHandler handler) &&
                handler is IBackgroundOperationHandler background && background.Background;
        }

        /// <summary>
        /// Answers at once without executing anything. A key already journaled returns its stored
        /// result, and a key with a failed journal write or already in the queue is reported or
        /// merged. Under the same key, a fingerprint different from the earlier one gets
        /// IdConflict. Only a new key is queued, and its reply is called later from Pump.
        /// </summary>
        public OperationResult Submit(OperationRequest request, Action<OperationResult> reply) {
            if (request.World != world) {
                return new OperationResult(OperationStatus.WrongWorld, "", null);
            }
            OperationRecord saved = journal.Find(request.Key);
            if (saved != null) {
                return saved.Request.Fingerprint == request.Fingerprint ? saved.Result :
                    new OperationResult(OperationStatus.IdConflict, "", null);
            }
            if (unsaved.TryGetValue(request.Key, out OperationRecord pendingWrite)) {
                return pendingWrite.Request.Fingerprint == request.Fingerprint ?
                    new OperationResult(OperationStatus.RecoveryPending, "journal-write-pending", null) :
                    new OperationResult(OperationStatus.IdConflict, "", null);
            }
            if (waiting.TryGetValue(request.Key, out Waiting queued)) {
                if (queued.Request.Fingerprint != request.Fingerprint) {
                    return new OperationResult(OperationStatus.IdConflict, "", null);
                }
                // A duplicate submission adds its reply only while fewer than four are attached.
                // Any extra reply is dropped, but its caller still gets Queued.
                if (reply != null && queued.Replies.Count < 4) {
                    queued.Replies.Add(reply);
                }
                return new OperationResult(OperationStatus.Queued, "", null);
            }
            bool query = IsReadOnly(request.Kind);
            byActor.TryGetValue(request.Actor, out LinkedList<Waiting> line);
            // The per-actor limit counts only entries of the same type. An actor with 6 queued
            // queries is refused a seventh query but may still queue mutations until it holds 16.
            int sameKind = line != null ? line.Count(entry => entry.ReadOnly == query) : 0;
            bool full = query ?
                queuedQueries >= 64 || sameKind >= 6 :
                queuedMutations >= 256 || sameKind >= 16;
            if (full) {
                return new OperationResult(OperationStatus.Busy, "queue-full", null);
            }
            Waiting entry = new Waiting { Request = request, ReadOnly = query };
            if (reply != null) {
                entry.Replies.Add(reply);
            }
            if (line == null) {
                line = new LinkedList<Waiting>();
                byActor.Add(request.Actor, line);
                actors.Enqueue(request.Actor);
            }
            line.AddLast(entry);
            waiting.Add(request.Key, entry);
            if (query) {
                queuedQueries++;
            }
            else {
                queuedMutations++;
            }
            return new OperationResult(OperationStatus.Queued, "", null);
        }

        /// <summary>
        /// Makes at most one pass over the current actors and moves each inspected actor to the
        /// back. With queriesOnly it takes the first read-only entry. Otherwise it takes the first
        /// non-background entry, except that after four such picks in a row while a background
        /// entry waits, it takes that background entry. Returns null only when no actor has an
        /// eligible entry.
        /// </summary>
        private Waiting TakeNext(bool queriesOnly) {
            int count = actors.Count;
            for (int turn = 0; turn < count; turn++) {
                string actor = actors.Dequeue();
                LinkedList<Waiting> line = byActor[actor];
                LinkedListNode<Waiting> chosen = line.First;
                if (queriesOnly) {
                    while (chosen != null && !IsReadOnly(chosen.Value.Request.Kind)) {
                        chosen = chosen.Next;
                    }
                }
                else {
                    LinkedListNode<Waiting> manual = line.First;
                    while (manual != null && IsBackground(manual.Value.Request.Kind)) {
                        manual = manual.Next;
                    }
                    LinkedListNode<Waiting> background = line.First;
                    while (background != null && !IsBackground(background.Value.Request.Kind)) {
                        background = background.Next;
                    }
                    manualBursts.TryGetValue(actor, out int burst);
                    if (manual != null && background != null && burst < 4) {
                        chosen = manual;
                        manualBursts[actor] = burst + 1;
                    }
                    else {
                        chosen = background ?? manual;
                        manualBursts.Remove(actor);
                    }
                }
                if (chosen == null) {
                    actors.Enqueue(actor);
                    continue;
                }
                Waiting next = chosen.Value;
                line.Remove(chosen);
                if (line.Count == 0) {
                    byActor.Remove(actor);
                    manualBursts.Remove(actor);
                }
                else {
                    actors.Enqueue(actor);
                }
                return next;
            }
            return null;
        }

        /// <summary>
        /// Executes up to budget queued requests and stops early once the time limit has passed.
        /// The time check is skipped for the first request, so any call that does work runs at
        /// least one. A NaN or negative limit throws, and a zero limit or non-positive budget does
        /// nothing.
        /// </summary>
        public void Pump(int budget = 8, double milliseconds = double.PositiveInfinity) {
            if (double.IsNaN(milliseconds) || milliseconds < 0d) {
                throw new ArgumentOutOfRangeException(nameof(milliseconds));
            }
            if (pumping || budget <= 0 || milliseconds == 0d) {
                return;
            }
            pumping = true;
            try {
                double started = millisecondsNow();
                for (int done = 0; done < budget && actors.Count != 0; done++) {
                    if (done != 0 && millisecondsNow() - started >= milliseconds) {
                        return;
                    }
                    // Queries across all actors are served before mutations. TakeNext(false)
                    // cannot return null here, because every actor in the rotation has a non-empty
                    // line and every entry is eligible.
                    Waiting next = TakeNext(true) ?? TakeNext(false);
                    OperationResult result;
                    try {
                        NativeRequestContext(next.Request.Key);
                        result = Execute(next.Request);
                    }
                    catch (Exception error) {
                        ReportError(error);
                        result = new OperationResult(OperationStatus.RecoveryPending,
                            "authority-io-failure", null);
                    }
                    finally {
                        NativeRequestContext(null);
                    }
                    waiting.Remove(next.Request.Key);
                    if (next.ReadOnly) {
                        queuedQueries--;
                    }
                    else {
                        queuedMutations--;
                    }
                    // The replies are copied so Recover can deliver the final result later. Each
                    // reply is still called now with RecoveryPending.
                    if (result.Status == OperationStatus.RecoveryPending) {
                        recoveryReplies[next.Request.Key] =
                            new List<Action<OperationResult>>(next.Replies);
                    }
                    foreach (Action<OperationResult> reply in next.Replies) {
                        try {
                            reply(result);
                        }
                        catch (Exception error) {
                            ReportError(error);
                        }
                    }
                }
            }
            finally {
                pumping = false;
            }
        }

        private static string Disposition(Exception error) {
            return error.Data["Runic.OperationDisposition"] as string;
        }

        /// <summary>
        /// Returns the stored result if the key is already journaled. Otherwise the handler
        /// authorizes and plans, every before-image must match current endpoint bytes with no
        /// endpoint claimed, and authorization then runs again. Queries, and revision-guarded plans
        /// without changes, commit without journaling. Any other plan is journaled as
        /// RecoveryPending, its endpoints are claimed, and it is applied.
        /// </summary>
        private OperationResult Execute(OperationRequest request) {
            OperationRecord saved = journal.Find(request.Key);
            if (saved != null) {
                return saved.Result;
            }
            if (!handlers.TryGetValue(request.Kind, out IOwnerOperationHandler handler)) {
                return Deny(request, "unsupported-operation");
            }
            bool query = handler is IReadOnlyOperationHandler readOnly && readOnly.ReadOnly;
            bool guarded = handler is IRevisionGuardedOperationHandler revisionGuarded &&
                revisionGuarded.RevisionGuarded;
            // Denials for queries and revision-guarded handlers are not journaled, so the same key
            // can be retried. Other denials are journaled by Deny and become the key's permanent
            // result.
            OperationResult Reject(string message) {
                if (query || guarded) {
                    return new OperationResult(OperationStatus.Denied, message, null);
                }
                return Deny(request, message);
            }
            string reason;
            OperationPlan plan;
            try {
                if (!handler.Authorize(request, out reason)) {
                    return Reject(reason);
                }
                plan = handler.Plan(request, endpoints);
            }
            catch (Exception error) when (Disposition(error) == "rejected") {
                return Reject(error.Message);
            }
            catch (Exception error) when (Disposition(error) == "deferred") {
                return new OperationResult(OperationStatus.Busy, error.Message, null);
            }
            catch (Exception error) when (Disposition(error) == null) {
                // Nothing is journaled yet, so a failing handler is a denial, not pending recovery.
                ReportError(error);
                return Reject("handler-failure");
            }
            if (plan == null) {
                return Reject("requirements-not-met");
            }
            if (query && plan.Changes.Count != 0) {
                throw new InvalidOperationException(
                    "Read-only handler attempted an inventory mutation");
            }
            // A change whose endpoint is claimed, or whose current bytes differ from its
            // before-image, makes the whole request Busy with nothing journaled. Same treats null
            // as a mismatch, so a null before-image never passes.
            foreach (EndpointChange change in plan.Changes) {
                if (recovering.ContainsKey(change.Endpoint)) {
                    return new OperationResult(OperationStatus.Busy, "endpoint-recovering", null);
                }
                if (!Same(endpoints.Read(change.Endpoint), change.Before)) {
                    return new OperationResult(OperationStatus.Busy, "snapshot-changed", null);
                }
            }
            try {
                if (!handler.Authorize(request, out reason)) {
                    return Reject(reason);
                }
            }
            catch (Exception error) when (Disposition(error) == "rejected") {
                return Reject(error.Message);
            }
            catch (Exception error) when (Disposition(error) == "deferred") {
                return new OperationResult(OperationStatus.Busy, error.Message, null);
            }
            catch (Exception error) when (Disposition(error) == null) {
                ReportError(error);
                return Reject("handler-failure");
            }
            // Because && binds tighter than ||, every query commits here. A revision-guarded
            // request commits here only when its plan has no changes.
            if (query || guarded && plan.Changes.Count == 0) {
                return new OperationResult(OperationStatus.Committed, "", plan.Response);
            }
            OperationRecord record = new OperationRecord(request, plan,
                new OperationResult(OperationStatus.RecoveryPending, "", null));
            // Endpoints are claimed before Save. If Save throws, the record stays in unsaved with
            // its endpoints claimed, Submit answers journal-write-pending for its key, and Recover
            // retries the write.
            TrackRecovery(record);
            unsaved[request.Key] = record;
            journal.Save(record);
            unsaved.Remove(request.Key);
            return Apply(record);
        }

        /// <summary>
        /// First retries up to budget failed journal writes. Then it replays up to budget pending
        /// journal records through Apply, starting at recoveryCursor. A record that reaches a final
        /// status releases its stashed replies, and each reply is called once with that result.
        /// Each failure is reported and the pass continues.
        /// </summary>
        public void Recover(int budget = 8) {
            if (pumping) {
                return;
            }
            pumping = true;
            try {
                foreach (OperationRecord record in unsaved.Values.Take(budget).ToArray()) {
                    try {
                        journal.Save(record);
                        unsaved.Remove(record.Request.Key);
                    }
                    catch (Exception error) {
                        ReportError(error);
                    }
                }
                OperationRecord[] pendingRecords = journal.Pending().ToArray();
                int count = Math.Min(Math.Max(0, budget), pendingRecords.Length);
                for (int step = 0; step < count; step++) {
                    // The index wraps around. With 5 pending records, cursor 3 and budget 4,
                    // records 3, 4, 0 and 1 are replayed and the cursor becomes 2.
                    OperationRecord record =
                        pendingRecords[(recoveryCursor + step) % pendingRecords.Length];
                    try {
                        TrackRecovery(record);
                        OperationResult result = Apply(record);
                        if (result.Status != OperationStatus.RecoveryPending &&
                            recoveryReplies.TryGetValue(record.Request.Key,
                                out List<Action<OperationResult>> replies)) {
                            recoveryReplies.Remove(record.Request.Key);
                            foreach (Action<OperationResult> reply in replies) {
                                try {
                                    reply(result);
                                }
                                catch (Exception error) {
                                    ReportError(error);
                                }
                            }
                        }
                    }
                    catch (Exception error) {
                        ReportError(error);
                    }
                }
                recoveryCursor = pendingRecords.Length == 0 ? 0 :
                    (recoveryCursor + count) % pendingRecords.Length;
            }
            finally {
                pumping = false;
            }
        }

        /// <summary>
        /// Finishes a journaled record. The native hook may keep it pending or deny it. Otherwise
        /// each managed change is applied by compare-exchange, and endpoints that already hold
        /// their after-image are skipped, so a replay after a partial apply resumes where it
        /// stopped. Only a final Committed or Denied is journaled, and only then are the endpoints
        /// released and NativeCompleted called.
        /// </summary>
        private OperationResult Apply(OperationRecord record) {
            Tuple<int, string> native = ApplyNative(record);
            int outcome = native.Item1;
            string message = native.Item2;
            if (outcome == 1) {
                return new OperationResult(OperationStatus.RecoveryPending, message, null);
            }
            if (outcome == 3) {
                OperationResult denied = new OperationResult(OperationStatus.Denied, message, null);
                journal.Save(new OperationRecord(record.Request, record.Plan, denied));
                foreach (EndpointChange change in record.Plan.Changes) {
                    recovering.Remove(change.Endpoint);
                }
                NativeCompleted(record.Request.Key);
                return denied;
            }
            foreach (EndpointChange change in record.Plan.Changes) {
                if (NativeEndpoint(change.Endpoint)) {
                    continue;
                }
                byte[] current = endpoints.Read(change.Endpoint);
                if (Same(current, change.After)) {
                    continue;
                }
                // If the bytes match neither image, or the compare-exchange fails, the record
                // stays pending with its endpoints claimed. Changes already written stay written.
                if (!Same(current, change.Before) ||
                    !endpoints.CompareExchange(change.Endpoint, change.Before, change.After)) {
                    return new OperationResult(OperationStatus.RecoveryPending,
                        "endpoint-unavailable-or-conflicting", null);
                }
            }
            OperationResult committed = new OperationResult(OperationStatus.Committed, "",
                record.Plan.Response);
            // The committed result is saved before the endpoints are released. If Save throws, the
            // endpoints stay claimed and the caller reports the failure.
            journal.Save(new OperationRecord(record.Request, record.Plan, committed));
            foreach (EndpointChange change in record.Plan.Changes) {
                recovering.Remove(change.Endpoint);
            }
            NativeCompleted(record.Request.Key);
            // For revision-guarded handlers on a compacting journal, the terminal record is
            // dropped after the commit. A failure here is reported and the commit still stands.
            if (handlers.TryGetValue(record.Request.Kind, out IOwnerOperationHandler handler) &&
                handler is IRevisionGuardedOperationHandler guarded && guarded.RevisionGuarded &&
                journal is ICompactOperationJournal compact) {
                try {
                    compact.ForgetTerminal(record.Request.Key);
                }
                catch (Exception error) {
                    ReportError(error);
                }
            }
            return committed;
        }

        private void TrackRecovery(OperationRecord record) {
            foreach (EndpointChange change in record.Plan.Changes) {
                if (recovering.TryGetValue(change.Endpoint, out string owner) &&
                    owner != record.Request.Key) {
                    throw new InvalidOperationException("Overlapping unfinished operations");
                }
                recovering[change.Endpoint] = record.Request.Key;
            }
        }

        /// <summary>
        /// Journals a denial with an empty plan, so later Submit or Execute calls for the same key
        /// return this result.
        /// </summary>
        private OperationResult Deny(OperationRequest request, string reason) {
            OperationResult result = new OperationResult(OperationStatus.Denied, reason, null);
            journal.Save(new OperationRecord(request,
                new OperationPlan(Array.Empty<EndpointChange>(), Array.Empty<byte>(), true),
                result));
            return result;
        }

        internal static bool Same(byte[] left, byte[] right) {
            return left != null && right != null && left.AsSpan().SequenceEqual(right);
        }

        /// <summary>
        /// One queued request, whether it counted as a query at submission, and the replies to call
        /// with its result.
        /// </summary>
        private sealed class Waiting
        {
            public OperationRequest Request;
            public bool ReadOnly;
            public readonly List<Action<OperationResult>> Replies =
                new List<Action<OperationResult>>();
        }
    }
}
