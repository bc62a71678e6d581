/*
 * Collects two kinds of per-pass state for VMware collection: a lock-free latency histogram and an
 * outcome tracker whose counts and reasons decide the final scan status. LatencyHistogram shares
 * one static array of bucket bounds across instances. Record files each sample into a counter, and
 * Percentile and Summary walk those counters afterwards. VmwareCollectionOutcome gathers
 * successes, failed request identifiers, stop reasons and stopped batches through Interlocked
 * operations and concurrent queues. ApplyTo then turns them into the ScanResult flags, message and
 * details, and Reset clears them for the next pass.
 */
using System.Collections.Concurrent;

namespace TeldeVia.DataCollection.Compute;

/// <summary>Fixed-size approximate histogram; grows by 20% ranging from 1 ms to 8 days.</summary>
internal sealed class LatencyHistogram
{
    /// <summary>
    /// Bounds start at 0.001 s and each is 1.2 times the previous one, ending with the last value
    /// below 725,760 s; a value is filed under the first bound that is not smaller than it.
    /// </summary>
    internal static readonly double[] UpperBoundsSeconds = BuildBounds();
    /// <summary>
    /// The extra last counter is an overflow bucket for values above the largest bound.
    /// </summary>
    private readonly long[] _buckets = new long[UpperBoundsSeconds.Length + 1];
    private long _count;
    /// <summary>
    /// The maximum is kept in whole microseconds so that it can be updated atomically as a long.
    /// </summary>
    private long _maxMicroseconds;

    private static double[] BuildBounds()
    {
        var bounds = new List<double>();
        for (var value = 0.001d; value < 725_760d; value *= 1.2d)
            bounds.Add(value);

        return bounds.ToArray();
    }

    internal long Count => Interlocked.Read(ref _count);
    internal double MaxSeconds => Interlocked.Read(ref _maxMicroseconds) / 1_000_000d;

    /// <summary>
    /// NaN and negative inputs are counted as zero, so they land in the first bucket instead of
    /// being dropped.
    /// </summary>
    internal void Record(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0d)
            seconds = 0d;

        // An exact hit returns the bound's own index; otherwise the bitwise complement gives the
        // next larger bound, e.g. 0.0013 s falls between 0.0012 and 0.00144 and goes to bucket 2.
        // Anything above every bound gets index Length, which is the overflow bucket.
        var bucket = Array.BinarySearch(UpperBoundsSeconds, seconds);
        if (bucket < 0)
            bucket = ~bucket;

        Interlocked.Increment(ref _buckets[bucket]);
        Interlocked.Increment(ref _count);
        // The clamp keeps the cast in range for huge or infinite inputs.
        var micros = (long)Math.Min(seconds * 1_000_000d, long.MaxValue / 2d);
        var observed = Interlocked.Read(ref _maxMicroseconds);
        // This compare-and-swap loop retries with the freshly observed value until the stored
        // maximum is at least this sample, so concurrent callers never lower it.
        while (micros > observed)
        {
            var original = Interlocked.CompareExchange(ref _maxMicroseconds, micros, observed);
            if (original == observed) break;
            observed = original;
        }
    }

    /// <summary>
    /// Returns the upper bound of the bucket where the cumulative count first reaches the target
    /// rank, capped at the recorded maximum so it never reports more than was observed. With 10
    /// samples and quantile 0.9 the target is 9, and quantile 0 still targets rank 1. The overflow
    /// bucket and the fall-through both report the maximum.
    /// </summary>
    internal double Percentile(double quantile)
    {
        var total = Count;
        if (total == 0) return 0d;

        var target = Math.Max(1L, (long)Math.Ceiling(quantile * total));
        long cumulative = 0;
        var maximum = MaxSeconds;
        for (var i = 0; i < _buckets.Length; i++)
        {
            cumulative += Interlocked.Read(ref _buckets[i]);
            if (cumulative >= target)
                return i < UpperBoundsSeconds.Length
                    ? Math.Min(UpperBoundsSeconds[i], maximum)
                    : maximum;
        }

        return maximum;
    }

    /// <summary>
    /// Returns null when nothing was recorded. Otherwise it returns an anonymous object with
    /// percentiles and the maximum rounded to three decimals.
    /// </summary>
    internal object? Summary()
    {
        var total = Count;
        if (total == 0) return null;
        return new
        {
            count = total,
            p50Seconds = Math.Round(Percentile(0.50d), 3),
            p90Seconds = Math.Round(Percentile(0.90d), 3),
            p99Seconds = Math.Round(Percentile(0.99d), 3),
            maxSeconds = Math.Round(MaxSeconds, 3)
        };
    }
}

/// <summary>Aggregate state for one VMware collection pass.</summary>
internal sealed class VmwareCollectionOutcome
{
    private readonly ConcurrentQueue<string> _stopReasons = new();
    private readonly ConcurrentQueue<string> _failedRequests = new();
    private readonly ConcurrentQueue<VmwarePerformanceBatchStop> _stoppedBatches = new();
    private int _successfulResponses;
    private int _repeatedFaultReasonRecorded;

    internal int SuccessfulResponses => Volatile.Read(ref _successfulResponses);
    internal string[] FailedRequests => _failedRequests.ToArray();
    internal void Succeeded() => Interlocked.Increment(ref _successfulResponses);
    internal void Failed(string request) => _failedRequests.Enqueue(request);
    internal void SetStopReason(string reason) => _stopReasons.Enqueue(reason);
    internal VmwarePerformanceBatchStop[] StoppedBatches => _stoppedBatches.ToArray();

    internal void RecordStoppedBatch(VmwarePerformanceBatchStop stop)
    {
        _stoppedBatches.Enqueue(stop);
        // Exchange on the flag makes sure the shared stop reason is queued only once per pass,
        // however many batches stop; Reset clears the flag again.
        if (Interlocked.Exchange(ref _repeatedFaultReasonRecorded, 1) == 0)
            SetStopReason("Some VMware performance requests were stopped after repeated server faults; see VMwareCollectionStatus.json.");
    }

    /// <summary>
    /// Returns null when no batch stopped; otherwise totals the skipped requests and lists one
    /// entry per stopped batch.
    /// </summary>
    internal string? DescribeStoppedBatches()
    {
        var stops = StoppedBatches;
        if (stops.Length == 0) return null;
        var skipped = stops.Sum(stop => stop.SkippedRequests);
        var details = string.Join("; ", stops.Select(stop => $"{stop.Batch} ({stop.FaultType}, HTTP {stop.HttpStatus}, {stop.ConsecutiveFaults} consecutive faulted responses, {stop.SkippedRequests} skipped)"));
        return $"VMware performance stopped {stops.Length} batch(es) after repeated server faults; {skipped} planned requests were skipped: {details}.";
    }

    internal void Reset()
    {
        Interlocked.Exchange(ref _successfulResponses, 0);
        Interlocked.Exchange(ref _repeatedFaultReasonRecorded, 0);
        _stoppedBatches.Clear();
        _stopReasons.Clear();
        _failedRequests.Clear();
    }

    /// <summary>Applies partial-data policy to the scan result.</summary>
    internal string ApplyTo(Core.Models.ScanResult result)
    {
        var requestFailures = _failedRequests.Count;
        var stopReasons = _stopReasons.ToArray();
        var hasStopReasons = stopReasons.Length > 0;
        // Read before ScanMessage is overwritten below, so an earlier warning is kept and the new
        // message is appended after it.
        var hadWarning = !string.IsNullOrWhiteSpace(result.ScanMessage);

        // A pass counts as successful if nothing failed or stopped, or if at least one response
        // arrived. For example, 3 failures with 5 successes is successful with warnings, while a
        // stop reason with no responses is a failure.
        result.IsSuccessful = (requestFailures == 0 && !hasStopReasons) || SuccessfulResponses > 0;
        result.HasNonFatalWarnings = (requestFailures > 0 || hadWarning || hasStopReasons) && result.IsSuccessful;

        var message = requestFailures == 0
            ? result.IsSuccessful
                ? hadWarning || hasStopReasons
                    ? "VMware scan completed with partial results; see collection warning"
                    : "Successfully completed VMware scan"
                : "VMware scan failed: performance collection stopped; no responses collected"
            : result.IsSuccessful
                ? "VMware scan completed with partial results. Some data was unavailable; the collected results were saved."
                : "VMware scan failed. No VMware data was collected; see scan details for more information.";

        if (requestFailures > 0)
        {
            var requestDetails = $"VMware collection requests: {requestFailures} failed; {SuccessfulResponses} responses collected. Failed request identifiers are in VMwareCollectionStatus.json.";
            result.ScanDetails = string.IsNullOrWhiteSpace(result.ScanDetails)
                ? requestDetails
                : result.ScanDetails + Environment.NewLine + requestDetails;
        }

        if (stopReasons.Length > 0)
        {
            // Stop reasons follow the chosen message as extra sentences; a separator is added only
            // if the message lacks a final period.
            message += (message.EndsWith('.') ? " " : ". ") + string.Join(" ", stopReasons);
        }

        result.ScanMessage = hadWarning
            ? result.ScanMessage + Environment.NewLine + message
            : message;
        return message;
    }
}
