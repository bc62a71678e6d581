using System.Threading;

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// The probe still keys on sender-observed fault responses, but stops on
/// distinct logical targets. Reconnect requests to the same target are
/// the same unit of missing evidence.
/// </summary>
internal sealed record VmwarePerformanceBatchStop(
    string Endpoint,
    string Batch,
    string Cluster,
    int HttpStatus,
    string FaultType,
    string FaultCode,
    int ConsecutiveFaults,
    int DistinctTargets,
    int SkippedRequests);

/// <summary>
/// Low-cardinality performance attempt shape. Target indices, cluster
/// identities, counter IDs, and metric values deliberately do not appear
/// here.
/// </summary>
internal readonly record struct VmwarePerfShape(
    string Operation,
    string EntityType,
    string Interval,
    string MetricCountBucket,
    string WindowBucket)
{
    /// <summary>
    /// Shared bucket for attempts whose shape is collapsed into a single "Other" value, keeping the
    /// shape set bounded.
    /// </summary>
    internal static readonly VmwarePerfShape Overflow = new(
        "Other",
        "Other",
        "Other",
        "Other",
        "Other");
}

internal sealed class VmwarePerfAttempt
{
    /// <summary>
    /// Flags are ints so Interlocked.Exchange can set them atomically; 0 means not yet, 1 means
    /// done.
    /// </summary>
    private int completed;
    private int reclassified;

    internal required VmwarePerfShape Shape { get; init; }
    internal required int MetricCount { get; init; }

    /// <summary>
    /// 1-based transport send for exact object replay. An
    /// authentication recovery is the next send and is marked separately;
    /// the authentication header counts with the failed attempt.
    /// </summary>
    internal required int Attempt { get; init; }
    internal required bool AuthenticationRetry { get; init; }
    internal required long StartTimestamp { get; init; }
    internal double? QueueWaitSeconds { get; set; }
    internal required int InFlightAtSend { get; init; }
    internal required VmwarePerformanceTelemetry.ConcurrentState State { get; init; }
    /// <summary>
    /// Mutable after construction so the party that wins TryComplete or TryReclassify can record
    /// the verdict.
    /// </summary>
    internal VmwarePerfOutcome RecordedOutcome { get; set; }
    internal int? RecordedStatus { get; set; }
    internal double ElapsedSeconds { get; set; }

    /// <summary>
    /// Exactly one party writes a verdict: the owner, the owner's late
    /// response handler, or a timeout reclassifying a completed
    /// attempt. Reclassification requires the completed SendAsync path;
    /// pre-send request construction cannot later be promoted to a
    /// computer-owned timeout.
    /// </summary>
    internal bool TryComplete() =>
        Interlocked.Exchange(ref completed, 1) == 0;

    /// <summary>
    /// Succeeds at most once, and only after TryComplete has set completed; before that it returns
    /// false without consuming the reclassify slot.
    /// </summary>
    internal bool TryReclassify() =>
        Volatile.Read(in completed) == 1 &&
        Interlocked.Exchange(ref reclassified, 1) == 0;
}
