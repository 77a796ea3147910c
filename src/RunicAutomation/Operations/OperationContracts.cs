using System.Collections.Generic;

namespace RunicAutomation.Operations;

/// <summary>
/// Status of an operation as the queue, the journal and the network carry it (as an int on the
/// wire). Queued is Accepted: the answer comes later through the reply.
/// </summary>
internal enum OperationStatus
{
    Accepted = 0,
    Queued = 0,
    Busy = 1,
    Committed = 2,
    Denied = 3,
    Retryable = 4,
    RecoveryPending = 5,
    UnknownResult = 6,
    WrongWorld = 7,
    IdConflict = 8
}

/// Durable records of operations, one per request key.
internal interface IOperationJournal
{
    OperationRecord Find(string key);
    IEnumerable<OperationRecord> Pending();
    void Save(OperationRecord record);
}

/// A journal that may drop terminal records it no longer needs.
internal interface ICompactOperationJournal
{
    void ForgetTerminal(string key);
}

/// Endpoint images read and swapped by the queue.
internal interface IOperationEndpoints
{
    byte[] Read(string endpoint);
    bool CompareExchange(string endpoint, byte[] expected, byte[] replacement);
}

/// Authorizes and plans the requests of one kind.
internal interface IOwnerOperationHandler
{
    bool Authorize(OperationRequest request, out string reason);
    OperationPlan Plan(OperationRequest request, IOperationEndpoints endpoints);
}

internal interface IReadOnlyOperationHandler
{
    bool ReadOnly { get; }
}

internal interface IRevisionGuardedOperationHandler
{
    bool RevisionGuarded { get; }
}

internal interface IBackgroundOperationHandler
{
    bool Background { get; }
}
