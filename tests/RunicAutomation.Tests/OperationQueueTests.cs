/*
 * Tests an operation queue joined with a file journal and file endpoints, all in a fresh temp
 * folder for each test. The constructor builds the three parts and seeds one endpoint, "chest".
 * Restart disposes the journal and rebuilds all three over the same folder, so later asserts show
 * what persisted. Run submits a request and, if it was queued, pumps once and returns the reply.
 * The Kind handlers are shared across restarts, and each test reshapes them through their
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RunicAutomation.Operations;
using Xunit;

namespace RunicAutomation.Tests;

/// <summary>
/// The server authority's queue over the journal and endpoint files it is joined with (as
/// SharedOperationHost joins them), in a temp folder.
/// </summary>
public sealed class OperationQueueTests : IDisposable
{
    private const string World = "world-1";
    /// <summary>
    /// A new Guid per instance gives every test its own journal and inventory folders.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "runic-queue", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Not readonly because Open replaces the journal, endpoints and queue on each restart.
    /// </summary>
    private FileOperationJournal journal;
    private FileOperationEndpoints endpoints;
    private OwnerOperationQueue queue;
    // "set" writes its payload into the endpoint "chest"; "query" reads it; "guarded" is "set" revision-guarded.
    private readonly Kind set = new(), query = new() { ReadOnly = true }, guarded = new() { RevisionGuarded = true };

    public OperationQueueTests()
    {
        Open();
        // Imported only here and not in Open, so after Restart the chest is whatever the endpoint
        // files hold. Tests treat the single byte 0 as the untouched chest.
        endpoints.Import("chest", new byte[] { 0 });
    }

    private void Open()
    {
        journal = new FileOperationJournal(Path.Combine(folder, "journal"), World);
        endpoints = new FileOperationEndpoints(Path.Combine(folder, "inventories"), World);
        // The queue is built last because it takes the journal and endpoints. Its constructor can
        // throw, as the world-2 case shows.
        queue = new OwnerOperationQueue(World, journal, endpoints);
        // The same Kind instances are registered again after each restart, so Plans counts and
        // swapped delegates carry across.
        queue.Register("set", set);
        queue.Register("query", query);
        queue.Register("guarded", guarded);
    }

    private void Restart()
    {
        // Only the journal is disposed. The new one opens over the same folder, so its unfinished
        // and stored records reach the rebuilt queue.
        journal.Dispose();
        Open();
    }

    public void Dispose()
    {
        // The journal is disposed before its folder is deleted.
        journal.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The payload is a single byte, which the default planner writes as the chest's whole
    /// inventory.
    /// </summary>
    private static OperationRequest Request(string id, byte payload, string kind = "set", string actor = "actor", string world = World) =>
        new(world, actor, id, kind, new[] { payload });

    /// <summary>Submits and pumps: the immediate answer, or the one the reply brings.</summary>
    private OperationResult Run(OperationRequest request)
    {
        // Stays null if pumping never answers the callback.
        OperationResult replied = null;
        OperationResult immediate = queue.Submit(request, r => replied = r);
        // Answers not Queued (stored results, WrongWorld, IdConflict, Busy) come back from Submit
        // itself.
        if (immediate.Status != OperationStatus.Queued) return immediate;
        queue.Pump();
        return replied;
    }

    /// <summary>
    /// Decodes the inventory bytes out of the chest's endpoint image.
    /// </summary>
    private byte[] Chest => FileOperationEndpoints.Inventory(endpoints.Read("chest"));

    [Fact]
    public void FullQueueAnswersBusyPerActorAndOverallForQueriesAndMutations()
    {
        // A fresh id per call keeps these submissions from meeting the repeated-id rules.
        OperationStatus Submit(string kind, string actor) => queue.Submit(Request(Guid.NewGuid().ToString("N"), 1, kind, actor), null).Status;
        for (int i = 0; i < 6; i++) Assert.Equal(OperationStatus.Queued, Submit("query", "a"));
        OperationResult full = queue.Submit(Request("q7", 1, "query", "a"), null);
        Assert.Equal(OperationStatus.Busy, full.Status);
        Assert.Equal("queue-full", full.Reason);
        // The per-actor count is per kind: the actor's six queries leave its sixteen mutations free.
        for (int i = 0; i < 16; i++) Assert.Equal(OperationStatus.Queued, Submit("set", "a"));
        Assert.Equal(OperationStatus.Busy, Submit("set", "a"));
        // The integer division spreads 58 queries over actors q0 to q9, at most six each. With
        // actor a's six, that makes 64 queued queries, and the next one is refused.
        for (int i = 0; i < 58; i++) Assert.Equal(OperationStatus.Queued, Submit("query", "q" + i / 6));
        Assert.Equal(OperationStatus.Busy, Submit("query", "fresh"));
        // Fifteen actors times sixteen sets, plus actor a's sixteen, make 256 queued mutations
        // before the refusal.
        for (int i = 0; i < 240; i++) Assert.Equal(OperationStatus.Queued, Submit("set", "m" + i / 16));
        Assert.Equal(OperationStatus.Busy, Submit("set", "fresh"));
        // Queries run first; 65 runs free a slot of each kind.
        queue.Pump(65);
        Assert.Equal(OperationStatus.Queued, Submit("query", "fresh"));
        Assert.Equal(OperationStatus.Queued, Submit("set", "fresh"));
    }

    [Fact]
    public void RepeatedIdGetsTheStoredResultAndAnotherPayloadUnderItIdConflict()
    {
        // Collects replies from both the first submission and the attached duplicate.
        var replies = new List<OperationResult>();
        OperationRequest first = Request("op", 5);
        Assert.Equal(OperationStatus.Queued, queue.Submit(first, replies.Add).Status);
        // While queued: the same request attaches its reply; another payload conflicts.
        Assert.Equal(OperationStatus.Queued, queue.Submit(Request("op", 5), replies.Add).Status);
        // The conflicting submission is not attached, so only two replies arrive.
        Assert.Equal(OperationStatus.IdConflict, queue.Submit(Request("op", 6), replies.Add).Status);
        queue.Pump();
        Assert.Equal(new[] { OperationStatus.Committed, OperationStatus.Committed }, replies.Select(r => r.Status));
        Assert.Equal(OperationStatus.Committed, queue.Submit(first, null).Status);
        Assert.Equal(OperationStatus.IdConflict, queue.Submit(Request("op", 6), null).Status);
        // The stored result survives a restart; the same id of another actor is another request.
        Restart();
        Assert.Equal(OperationStatus.Committed, queue.Submit(first, null).Status);
        Assert.Equal(OperationStatus.IdConflict, queue.Submit(Request("op", 6), null).Status);
        // One plan across four resubmissions and a restart: every repeat was answered from the
        // stored result.
        Assert.Equal(1, set.Plans);
        Assert.Equal(new byte[] { 5 }, Chest);
        Assert.Equal(1L, FileOperationEndpoints.Revision(endpoints.Read("chest")));
        // The key includes the actor, so "op" from "other" is a separate request.
        Assert.Equal(OperationStatus.Committed, Run(Request("op", 6, actor: "other")).Status);
    }

    [Fact]
    public void AnotherWorldIsRefused()
    {
        Assert.Equal(OperationStatus.WrongWorld, queue.Submit(Request("op", 5, world: "world-2"), null).Status);
        // The refused request was never queued, so pumping plans nothing.
        queue.Pump();
        Assert.Equal(0, set.Plans);
        // A queue for another world over a journal holding an unfinished record is not built.
        queue.ApplyNative = _ => Tuple.Create(1, "wait");
        Assert.Equal(OperationStatus.RecoveryPending, Run(Request("op", 5)).Status);
        Assert.Throws<InvalidOperationException>(() => new OwnerOperationQueue("world-2", journal, endpoints));
    }

    [Fact]
    public void UnfinishedRecordHoldsItsEndpointAndIsRecoveredAfterARestart()
    {
        queue.ApplyNative = _ => Tuple.Create(1, "chest-not-loaded");
        OperationResult pending = Run(Request("op", 5));
        Assert.Equal(OperationStatus.RecoveryPending, pending.Status);
        Assert.Equal("chest-not-loaded", pending.Reason);
        Assert.Equal(new byte[] { 0 }, Chest);
        Restart();
        // A different id touching the same endpoint is held off while the record is unfinished.
        OperationResult held = Run(Request("next", 6));
        Assert.Equal(OperationStatus.Busy, held.Status);
        Assert.Equal("endpoint-recovering", held.Reason);
        Assert.Equal(OperationStatus.RecoveryPending, queue.Submit(Request("op", 5), null).Status);
        // The rebuilt queue has no ApplyNative set by this test, and recovery writes the journaled
        // payload 5 into the chest.
        queue.Recover();
        Assert.Equal(new byte[] { 5 }, Chest);
        Assert.Empty(journal.Pending());
        Assert.Equal(OperationStatus.Committed, queue.Submit(Request("op", 5), null).Status);
        Assert.Equal(OperationStatus.Committed, Run(Request("next", 6)).Status);
        Assert.Equal(new byte[] { 6 }, Chest);
    }

    [Fact]
    public void NativeOutcomeOneKeepsTheRecordPendingAndThreeDeniesItForGood()
    {
        var replies = new List<OperationResult>();
        var completed = new List<string>();
        queue.NativeCompleted = completed.Add;
        int outcome = 1;
        // The closure reads outcome on each call, so changing the local changes what recovery
        // sees.
        queue.ApplyNative = _ => Tuple.Create(outcome, outcome == 1 ? "wait" : "chest-holds-other-contents");
        OperationRequest request = Request("op", 5);
        queue.Submit(request, replies.Add);
        queue.Pump();
        // With outcome still 1, recovery leaves the record pending: no second reply and no
        // completion callback.
        queue.Recover();
        Assert.Equal(OperationStatus.RecoveryPending, Assert.Single(replies).Status);
        Assert.Empty(completed);
        outcome = 3;
        queue.Recover();
        // The kept reply gets the final denial, which is journaled; the endpoint stays as it was and is free again.
        Assert.Equal(2, replies.Count);
        Assert.Equal(OperationStatus.Denied, replies[1].Status);
        Assert.Equal("chest-holds-other-contents", replies[1].Reason);
        Assert.Equal(OperationStatus.Denied, journal.Find(request.Key).Result.Status);
        Assert.Equal(new[] { request.Key }, completed);
        Assert.Equal(new byte[] { 0 }, Chest);
        // Outcome 0 lets a new id on the freed endpoint commit.
        outcome = 0;
        Assert.Equal(OperationStatus.Committed, Run(Request("next", 6)).Status);
    }

    [Fact]
    public void ChangedSnapshotIsBusyAndUnjournaledSoTheSameIdCanRetry()
    {
        // Captured before "early" commits, so the later plan is built on an outdated image.
        byte[] stale = endpoints.Read("chest");
        var planner = set.Planner;
        set.Planner = (request, read) => request.Id == "late" ? Change(stale, request.Payload) : planner(request, read);
        Assert.Equal(OperationStatus.Committed, Run(Request("early", 1)).Status);
        OperationResult late = Run(Request("late", 2));
        Assert.Equal(OperationStatus.Busy, late.Status);
        Assert.Equal("snapshot-changed", late.Reason);
        // The Busy answer left no record, which is why the same id can be submitted again.
        Assert.Null(journal.Find(Request("late", 2).Key));
        Assert.Equal(new byte[] { 1 }, Chest);
        // Refreshing the captured image lets the retry's plan match the current chest.
        stale = endpoints.Read("chest");
        Assert.Equal(OperationStatus.Committed, Run(Request("late", 2)).Status);
        Assert.Equal(new byte[] { 2 }, Chest);
    }

    [Fact]
    public void DenialsAreJournaledOnlyForPlainMutations()
    {
        set.Deny = guarded.Deny = query.Deny = _ => "no-access";
        OperationResult denied = Run(Request("a", 1));
        Assert.Equal(OperationStatus.Denied, denied.Status);
        Assert.Equal("no-access", denied.Reason);
        Assert.Equal(OperationStatus.Denied, journal.Find(Request("a", 1).Key).Result.Status);
        // A plain mutation's denial is stored, so resubmitting it is answered immediately.
        Assert.Equal(OperationStatus.Denied, queue.Submit(Request("a", 1), null).Status);
        Assert.Equal(OperationStatus.Denied, Run(Request("b", 1, "guarded")).Status);
        Assert.Equal(OperationStatus.Denied, Run(Request("c", 1, "query")).Status);
        Assert.Null(journal.Find(Request("b", 1, "guarded").Key));
        Assert.Null(journal.Find(Request("c", 1, "query").Key));
        // The guarded denial was not stored, so the same request queues again. Pump drains it so
        // it is not left behind.
        Assert.Equal(OperationStatus.Queued, queue.Submit(Request("b", 1, "guarded"), null).Status);
        queue.Pump();
        // An unknown kind is denied for good.
        Assert.Equal("unsupported-operation", Run(Request("d", 1, "unknown")).Reason);
        // An unknown kind is journaled like a plain mutation's denial.
        Assert.Equal(OperationStatus.Denied, journal.Find(Request("d", 1, "unknown").Key).Result.Status);
        // A handler's rejection is a denial, its deferral Busy; rights withdrawn while planning deny.
        set.Deny = _ => null;
        set.Planner = (request, _) => throw new OperationRejectedException("bad-payload");
        Assert.Equal("bad-payload", Run(Request("e", 1)).Reason);
        // The deferral leaves no stored answer, unlike the rejection above.
        set.Planner = (request, _) => throw new OperationDeferredException("starting");
        OperationResult deferred = Run(Request("f", 1));
        Assert.Equal(OperationStatus.Busy, deferred.Status);
        Assert.Equal("starting", deferred.Reason);
        // A handler that fails outright is denied for good and its reply is answered.
        set.Planner = (request, _) => throw new InvalidOperationException("bug");
        OperationResult failed = Run(Request("h", 1));
        Assert.Equal((OperationStatus.Denied, "handler-failure"), (failed.Status, failed.Reason));
        // The handler-failure denial is stored, so the repeat is answered without planning.
        Assert.Equal(OperationStatus.Denied, queue.Submit(Request("h", 1), null).Status);
        // A new Kind has ReadOnly false, so its planner writes the payload.
        set.Planner = new Kind().Planner;
        int asked = 0;
        // asked counts Authorize calls. The first passes and the second returns "revoked", and
        // that later answer is what the request gets.
        set.Deny = _ => ++asked == 2 ? "revoked" : null;
        Assert.Equal("revoked", Run(Request("g", 1)).Reason);
        // The revoked request left the chest at its seeded byte.
        Assert.Equal(new byte[] { 0 }, Chest);
    }

    [Fact]
    public void GuardedCommitsAreCompactedAndReadOnlyKindsMayNotMutate()
    {
        OperationRequest request = Request("a", 7, "guarded");
        Assert.Equal(OperationStatus.Committed, Run(request).Status);
        Assert.Equal(new byte[] { 7 }, Chest);
        Assert.Null(journal.Find(request.Key));
        // A guarded commit leaves neither a findable record nor any .operation file in the journal
        // folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "journal"), "*.operation"));
        var errors = new List<Exception>();
        queue.ReportError = errors.Add;
        // The new Kind's planner checks that Kind's ReadOnly, which is false, so the read-only
        // query now plans a chest change.
        query.Planner = new Kind().Planner;
        OperationResult mutated = Run(Request("b", 8, "query"));
        Assert.Equal(OperationStatus.RecoveryPending, mutated.Status);
        Assert.Equal("authority-io-failure", mutated.Reason);
        Assert.IsType<InvalidOperationException>(Assert.Single(errors));
        // The mutation planned by the read-only kind was not applied, and the chest keeps the
        // guarded commit's 7.
        Assert.Equal(new byte[] { 7 }, Chest);
    }

    /// <summary>
    /// Builds a plan with one change of "chest" from image to the image Next derives for inventory.
    /// The plan also returns inventory.
    /// </summary>
    private static OperationPlan Change(byte[] image, byte[] inventory) =>
        new(new[] { new EndpointChange("chest", image, FileOperationEndpoints.Next(image, inventory)) }, inventory);

    /// <summary>A handler as a module registers one: a reason to deny (null allows) and a planner.</summary>
    private sealed class Kind : IOwnerOperationHandler, IReadOnlyOperationHandler, IRevisionGuardedOperationHandler
    {
        public Func<OperationRequest, string> Deny = _ => null;
        /// <summary>
        /// Tests swap this to inject stale snapshots, rejections, deferrals or failures.
        /// </summary>
        public Func<OperationRequest, IOperationEndpoints, OperationPlan> Planner;
        /// <summary>
        /// Counts every call to Plan, including calls whose planner throws.
        /// </summary>
        public int Plans;
        public bool ReadOnly { get; init; }
        public bool RevisionGuarded { get; init; }

        /// <summary>
        /// ReadOnly is read when the lambda runs. A read-only kind returns no changes and the
        /// chest's current inventory; otherwise the chest is replaced by the payload.
        /// </summary>
        public Kind() => Planner = (request, read) => ReadOnly ?
            new OperationPlan(Array.Empty<EndpointChange>(), FileOperationEndpoints.Inventory(read.Read("chest"))) :
            Change(read.Read("chest"), request.Payload);

        /// <summary>
        /// The denial reason is assigned inside the comparison, so a null reason authorizes and
        /// leaves reason null.
        /// </summary>
        public bool Authorize(OperationRequest request, out string reason) => (reason = Deny(request)) == null;

        public OperationPlan Plan(OperationRequest request, IOperationEndpoints read)
        {
            // Counted before Planner runs, so a throwing planner is still counted.
            Plans++;
            return Planner(request, read);
        }
    }
}
