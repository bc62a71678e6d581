/*
 * Counts and times VMware performance request attempts, and turns the results into capped log
 * lines, progress and summary lines and a report object. A caller gets a bucketed shape from
 * Describe, opens an attempt with Begin and closes it with Complete. Reclassify can later move an
 * attempt that was recorded as a success to another outcome. Each attempt keeps the
 * ConcurrentState it began under, so Complete and Reclassify update that state even after Reset
 * has swapped in a new one. Counters are kept per shape, per operation and overall, and the
 * constants below cap each of these.
 */
namespace TeldeVia.DataCollection.Compute;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

/// <summary>
/// Observability for VMware performance work.
///
/// Every request attempt — successes, SOAP faults, timeouts, cancellations — is counted and timed per
/// request shape and per operation. Failed attempts are logged at Warning, slow successes at Information,
/// both within fixed budgets; everything else is aggregated into progress lines, a summary and a report.
///
/// Nothing here can affect collection: telemetry is best-effort and any internal error is swallowed and counted.
/// </summary>
internal sealed class VmwarePerformanceTelemetry : IDisposable
{
    // Logging policy. Failed and slow attempts: first N per (shape, outcome), plus a process-wide cap per scan,
    // reset by Reset. Everything else is aggregated; shapes past the cap land in a single `<Overflow>` bucket.
    internal const int EventsPerShapeAndOutcome = 3;    // failed-method and slow-method lines, per (shape, outcome)
    internal const int MaximumIndividualEvents = 100;   // process-wide, per scan — failures and slow together
    internal const int MaximumShapes = 200;             // per run; further shapes land in <Overflow>
    internal const int MaximumDetailsPerShape = 16;     // detail buckets kept per shape
    internal const int MaximumOperations = 32;          // per run; further methods total into <Other>
    /// <summary>
    /// A progress line is logged whenever the completed count reaches a multiple of this: at 500,
    /// 1000, 1500 and so on.
    /// </summary>
    internal const int AggregateEveryAttempts = 500;
    /// <summary>
    /// An attempt whose elapsed time is at or above this counts as slow, even if it succeeded, and
    /// becomes a candidate for an individual log line.
    /// </summary>
    internal static readonly TimeSpan SlowCallThreshold = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Period of the timer that Reset starts. The first tick comes one full interval after Reset.
    /// </summary>
    internal static readonly TimeSpan AggregateInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Describe uses these names only when the request carries an entity type attribute. Any other
    /// value becomes "Other", which keeps the number of shapes small.
    /// </summary>
    private static readonly HashSet<string> KnownEntityTypes = new(StringComparer.Ordinal)
    {
        "VirtualMachine", "HostSystem", "Datastore", "ClusterComputeResource", "ResourcePool", "Datacenter", "ComputeResource"
    };

    private readonly ILogger _logger;
    /// <summary>
    /// Guards only the replacement of the timer in Reset and Stop. Counters are updated with
    /// Interlocked calls and do not take this lock.
    /// </summary>
    private readonly object _lifecycle = new();
    /// <summary>
    /// Reset replaces this object as a whole. Methods copy it into a local once, so a single call
    /// reads from one state throughout.
    /// </summary>
    private ConcurrentState _state = new();
    private Timer? _timer;
    /// <summary>
    /// Written into every log line. It is null until the first Reset.
    /// </summary>
    private string? _scanId;

    // Test-only fault injection invoked inside the telemetry helpers' try blocks. Null outside tests.
    internal Action? FaultInjectionForTests { get; set; }

    internal VmwarePerformanceTelemetry(ILogger logger) => _logger = logger;

    /// <summary>
    /// Counts attempts begun but not yet completed in the current state. An attempt begun before a
    /// Reset decrements the old state when it completes, not this one.
    /// </summary>
    internal int InFlight => Volatile.Read(ref _state.InFlight);

    /// <summary>
    /// Counts exceptions that the telemetry helpers caught and swallowed.
    /// </summary>
    internal long TelemetryErrors => Interlocked.Read(ref _state.TelemetryErrors);

    /// <summary>
    /// Adds planned request counts for an operation.
    /// </summary>
    internal void AddPlanned(string operation, long count)
    {
        try
        {
            // Zero and negative counts are ignored. Once MaximumOperations names exist, a new
            // operation name is totalled under "Other".
            if (count > 0 && Operation(operation) is { } totals)
                Interlocked.Add(ref totals.Planned, count);
        }
        catch (Exception) { Interlocked.Increment(ref _state.TelemetryErrors); }
    }

    internal void Reset(string scanId)
    {
        lock (_lifecycle)
        {
            // The old timer is disposed before the state is replaced, so the previous scan's timer
            // stops ticking into the new scan.
            _timer?.Dispose();
            // Attempts still in flight keep a reference to the old state, so their completions
            // never enter the new scan's totals.
            _state = new ConcurrentState();
            _scanId = scanId;
            // Interval ticks pass onlyIfChanged, so a scan with no progress and nothing in flight
            // produces no repeated lines.
            _timer = new Timer(_ => LogAggregate("interval", onlyIfChanged: true), null, AggregateInterval, AggregateInterval);
        }
    }

    /// <summary>
    /// Disposing only stops the timer. The state stays in place, so LogSummary and BuildReport can
    /// still read it afterwards.
    /// </summary>
    public void Dispose() => Stop();

    /// <summary>
    /// Stops the periodic progress timer.
    /// </summary>
    internal void Stop()
    {
        lock (_lifecycle)
        {
            // Clearing the reference lets a later Reset or Stop run without disposing the same
            // timer twice.
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Builds a shape key by plain string search in the raw request, not by XML parsing. Every
    /// field is reduced to a small set of bucket values, and any exception makes the result null.
    /// </summary>
    internal static VmwarePerfShape? Describe(string operation, string request, int metricCount)
    {
        try
        {
            string entityType;
            // An entityRefId element takes precedence, and the entity type is whatever
            // VmwareVsanSafeTelemetry.Family returns for its text.
            string? reference = ElementText(request, "entityRefId");
            if (reference != null)
            {
                entityType = VmwareVsanSafeTelemetry.Family(reference);
            }
            else
            {
                // Otherwise the type attribute of the first entity element is used. If it is
                // absent the type is "n/a"; if the name is not in KnownEntityTypes it is "Other".
                string? type = AttributeAfter(request, "<entity type=\"");
                entityType = type == null ? "n/a" : KnownEntityTypes.Contains(type) ? type : "Other";
            }

            string? intervalText = ElementText(request, "intervalId");
            // NumberStyles.None accepts digits only, with no sign. For example, "300" stays "300",
            // while "-20", "2000000" or a value too large for int becomes "Other". A missing
            // element gives "n/a".
            string intervalSegment = intervalText == null
                ? "n/a"
                : int.TryParse(intervalText, NumberStyles.None, CultureInfo.InvariantCulture, out int seconds) && seconds <= 1_000_000
                    ? seconds.ToString(CultureInfo.InvariantCulture)
                    : "Other";

            return new VmwarePerfShape(
                operation,
                entityType,
                intervalSegment,
                MetricCountBucket(metricCount),
                WindowBucket(ElementText(request, "startTime"), ElementText(request, "endTime")));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Maps a metric count to a fixed range. For example, 12 gives "10-14", 0 or a negative count
    /// gives "0", and 250 gives "100+".
    /// </summary>
    internal static string MetricCountBucket(int count) => count switch
    {
        <= 0 => "0",
        <= 4 => "1-4",
        <= 9 => "5-9",
        <= 14 => "10-14",
        <= 19 => "15-19",
        <= 24 => "20-24",
        <= 49 => "25-49",
        <= 99 => "50-99",
        _ => "100+",
    };

    internal static string WindowBucket(string? start, string? end)
    {
        // When both times are missing, the server chooses the window. When only one is missing,
        // TryParse fails on the null string and the result is "unparsed".
        if (start == null && end == null)
            return "server-default";
        // AssumeUniversal reads timestamps that carry no offset as UTC, so both ends are compared
        // on the same clock.
        if (!DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset startTime)
            || !DateTimeOffset.TryParse(end, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset endTime))
            return "unparsed";

        // For example, a start of 10:00Z and an end of 16:00Z give 6 hours, which is "<=6h".
        // Exactly 1 hour is still "<=1h", and an end before the start gives "negative".
        double hours = (endTime - startTime).TotalHours;
        return hours switch
        {
            < 0 => "negative",
            <= 1 => "<=1h",
            <= 6 => "<=6h",
            <= 24 => "<=1d",
            <= 168 => "<=7d",
            _ => ">7d",
        };
    }

    /// <param name="scheduledTimestamp">Stopwatch timestamp when the request was submitted to the concurrency bound.</param>
    internal VmwarePerfAttempt? Begin(VmwarePerfShape shape, int metricCount, int attempt, bool authenticationRetry, long scheduledTimestamp, long startTimestamp = 0)
    {
        try
        {
            FaultInjectionForTests?.Invoke();
            // The state is captured once and stored on the attempt. This is how Complete reaches
            // the same counters even if Reset runs in between.
            var state = _state;
            // A positive start timestamp from the caller is used as given. Otherwise the attempt
            // starts now.
            long start = startTimestamp > 0 ? startTimestamp : Stopwatch.GetTimestamp();
            // The count includes this attempt, so the third attempt running at once records
            // InFlightAtSend as 3. MaxInFlight is raised to match if needed.
            int inFlight = Interlocked.Increment(ref state.InFlight);
            InterlockedMax(ref state.MaxInFlight, inFlight);
            var perfAttempt = new VmwarePerfAttempt
            {
                Shape = shape,
                MetricCount = metricCount,
                Attempt = attempt,
                AuthenticationRetry = authenticationRetry,
                StartTimestamp = start,
                InFlightAtSend = inFlight,
                State = state,
            };
            // Queue wait is null when no scheduling timestamp was given or when it lies after the
            // start. Otherwise it is the number of seconds from scheduling to the start.
            perfAttempt.QueueWaitSeconds = scheduledTimestamp <= 0 || scheduledTimestamp > start
                ? null
                : Stopwatch.GetElapsedTime(scheduledTimestamp, start).TotalSeconds;
            return perfAttempt;
        }
        catch (Exception)
        {
            // A null attempt is accepted by Complete, which then does nothing.
            Interlocked.Increment(ref _state.TelemetryErrors);
            return null;
        }
    }

    internal void Complete(VmwarePerfAttempt? attempt, VmwarePerfOutcome outcome, int? httpStatus, string? detail, VmwarePerfTimeoutKind timeoutKind = VmwarePerfTimeoutKind.None)
    {
        // Nothing is counted for a null attempt, which comes from a failed Begin, or for an
        // attempt whose TryComplete returns false.
        if (attempt == null || !attempt.TryComplete())
            return;

        var state = attempt.State;
        // This decrement sits outside the try block, so InFlight still drops when the recording
        // below throws.
        Interlocked.Decrement(ref state.InFlight);
        try
        {
            FaultInjectionForTests?.Invoke();
            double elapsed = Stopwatch.GetElapsedTime(attempt.StartTimestamp).TotalSeconds;
            bool slow = elapsed >= SlowCallThreshold.TotalSeconds;
            // The outcome, status and elapsed time are stored on the attempt because Reclassify
            // needs them later.
            attempt.RecordedOutcome = outcome;
            attempt.RecordedStatus = httpStatus;
            attempt.ElapsedSeconds = elapsed;

            var stats = Shape(state, attempt.Shape);
            stats.Record(attempt, outcome, timeoutKind, elapsed, slow, httpStatus, detail);
            // The overall bucket is given no status or detail, so its detail map stays empty.
            // BuildReport omits details for it anyway.
            state.Overall.Record(attempt, outcome, timeoutKind, elapsed, slow, null, null);

            if (Operation(attempt.Shape.Operation, state) is { } totals)
            {
                Interlocked.Increment(ref totals.Attempts);
                if (outcome == VmwarePerfOutcome.Success)
                    Interlocked.Increment(ref totals.Succeeded);
            }

            // A success reaches the limited logger only when it was slow. Every other outcome is a
            // candidate regardless of its duration.
            if (outcome != VmwarePerfOutcome.Success || slow)
                LogLimited(state, stats, attempt, outcome, timeoutKind, elapsed, slow, httpStatus, detail);

            // The value returned by Increment decides the trigger, so exactly one completer logs
            // each 500th progress line even under concurrency.
            if (Interlocked.Increment(ref state.Completed) % AggregateEveryAttempts == 0)
                LogAggregate("attempts", onlyIfChanged: false);
        }
        catch (Exception) { Interlocked.Increment(ref state.TelemetryErrors); }
    }

    internal void Reclassify(VmwarePerfAttempt attempt, VmwarePerfOutcome outcome, string? detail)
    {
        // Only an attempt recorded as a success can be moved, and only when TryReclassify returns
        // true.
        if (attempt.RecordedOutcome != VmwarePerfOutcome.Success || !attempt.TryReclassify())
            return;

        var state = attempt.State;
        try
        {
            var stats = Shape(state, attempt.Shape);
            // One count moves from success to the new outcome in both the shape and the overall
            // bucket. Latency, slow and attempt counts stay as Complete recorded them.
            stats.Move(VmwarePerfOutcome.Success, outcome, attempt.RecordedStatus, detail);
            state.Overall.Move(VmwarePerfOutcome.Success, outcome, null, null);
            if (Operation(attempt.Shape.Operation, state) is { } totals)
                Interlocked.Decrement(ref totals.Succeeded);
            attempt.RecordedOutcome = outcome;
            // The event goes through the same budgets. The timeout kind is None, and slowness is
            // recomputed from the stored elapsed time.
            LogLimited(state, stats, attempt, outcome, VmwarePerfTimeoutKind.None, attempt.ElapsedSeconds, attempt.ElapsedSeconds >= SlowCallThreshold.TotalSeconds, attempt.RecordedStatus, detail);
        }
        catch (Exception) { Interlocked.Increment(ref state.TelemetryErrors); }
    }

    private void LogLimited(ConcurrentState state, ShapeStats stats, VmwarePerfAttempt attempt, VmwarePerfOutcome outcome, VmwarePerfTimeoutKind timeoutKind, double elapsed, bool slow, int? httpStatus, string? detail)
    {
        // The per-shape counter is checked first, and the scan-wide counter is incremented only
        // when the shape still has budget. For example, the fourth timeout in one shape is
        // suppressed without using scan budget, and once 100 lines have been written every later
        // event is suppressed. Both counters keep rising past their caps.
        if (Interlocked.Increment(ref stats.EventsByOutcome[(int)outcome]) <= EventsPerShapeAndOutcome
            && Interlocked.Increment(ref state.IndividualEvents) <= MaximumIndividualEvents)
        {
            LogAttempt(attempt, outcome, timeoutKind, elapsed, slow, httpStatus, detail);
            return;
        }
        Interlocked.Increment(ref state.SuppressedEvents);
    }

    private void LogAttempt(VmwarePerfAttempt attempt, VmwarePerfOutcome outcome, VmwarePerfTimeoutKind timeoutKind, double elapsed, bool slow, int? httpStatus, string? detail)
    {
        // A success reaches this point only when it was slow, so it is logged at Information with
        // the reason "slow". Cancelled is also logged at Information, and every other outcome at
        // Warning with the reason "failed".
        var level = outcome is VmwarePerfOutcome.Success or VmwarePerfOutcome.Cancelled ? LogLevel.Information : LogLevel.Warning;
        _logger.Log(level, "VMware: Performance call {Reason}. Operation={Operation} EntityType={EntityType} SampleInterval={SampleInterval} MetricCount={MetricCount} WindowBucket={WindowBucket} Outcome={Outcome} TimeoutKind={TimeoutKind} HttpStatus={HttpStatus} Detail={Detail} ElapsedSeconds={ElapsedSeconds:F3} QueueWaitSeconds={QueueWaitSeconds:F3} InFlightAtSend={InFlightAtSend} Attempt={Attempt} AuthenticationRetry={AuthenticationRetry} ScanId={ScanId}",
            outcome == VmwarePerfOutcome.Success ? "slow" : "failed",
            attempt.Shape.Operation, attempt.Shape.EntityType, attempt.Shape.Interval, attempt.MetricCount, attempt.Shape.WindowBucket, OutcomeName(outcome), TimeoutKindName(timeoutKind), httpStatus, detail ?? "none", elapsed, attempt.QueueWaitSeconds, attempt.InFlightAtSend, attempt.Attempt, attempt.AuthenticationRetry, _scanId);
    }

    /// <summary>
    /// Logs a progress line. With <paramref name="onlyIfChanged"/>, nothing is logged when no attempt completed
    /// since the last line and none is outstanding, so a scan stuck inside slow requests still reports.
    /// </summary>
    internal void LogAggregate(string trigger, bool onlyIfChanged)
    {
        try
        {
            var state = _state;
            long completed = Interlocked.Read(ref state.Completed);
            int inFlight = Volatile.Read(ref state.InFlight);
            // The exchange stores this line's completed count for the next comparison, even when
            // the line is then skipped.
            long previous = Interlocked.Exchange(ref state.LastAggregateCompleted, completed);
            // For example, if two interval ticks both see 1200 completed attempts and none in
            // flight, the second tick is skipped; with 2 in flight it logs.
            if (onlyIfChanged && completed == previous && inFlight == 0)
                return;

            var overall = state.Overall;
            _logger.LogInformation("VMware: Performance telemetry progress. Trigger={Trigger} Completed={Completed} InFlight={InFlight} MaxInFlight={MaxInFlight} Succeeded={Succeeded} Failed={Failed} Timeouts={Timeouts} Slow={Slow} P50Seconds={P50Seconds:F3} P90Seconds={P90Seconds:F3} P99Seconds={P99Seconds:F3} MaxSeconds={MaxSeconds:F3} QueueWaitP90Seconds={QueueWaitP90Seconds:F3} SuppressedEvents={SuppressedEvents} ScanId={ScanId}",
                trigger, completed, inFlight, Volatile.Read(ref state.MaxInFlight), overall.Count(VmwarePerfOutcome.Success), overall.FailedCount(), overall.Count(VmwarePerfOutcome.Timeout), Interlocked.Read(ref overall.Slow),
                overall.Latency.Percentile(0.5), overall.Latency.Percentile(0.9), overall.Latency.Percentile(0.99), overall.Latency.MaxSeconds, overall.QueueWait.Percentile(0.9), Interlocked.Read(ref state.SuppressedEvents), _scanId);
        }
        catch (Exception) { Interlocked.Increment(ref _state.TelemetryErrors); }
    }

    /// <summary>
    /// Reads the current state without resetting anything. Planned is summed across all operation
    /// totals.
    /// </summary>
    internal void LogSummary()
    {
        var state = _state;
        var overall = state.Overall;
        long completed = Interlocked.Read(ref state.Completed);
        // The timeout kinds listed here are PerRequest, HttpClient, Resilience and Budget.
        // PerAttempt and CallerOrUnknown are still counted under Timeouts but are not broken out
        // on this line.
        _logger.LogInformation("VMware: Performance telemetry summary. Planned={Planned} Completed={Completed} Succeeded={Succeeded} Timeouts={Timeouts} PerRequestTimeouts={PerRequestTimeouts} HttpClientTimeouts={HttpClientTimeouts} ResilienceTimeouts={ResilienceTimeouts} BudgetTimeouts={BudgetTimeouts} SoapFaults={SoapFaults} HttpErrors={HttpErrors} NetworkErrors={NetworkErrors} AuthExpired={AuthExpired} Cancelled={Cancelled} OtherErrors={OtherErrors} Slow={Slow} P50Seconds={P50Seconds:F3} P90Seconds={P90Seconds:F3} P99Seconds={P99Seconds:F3} MaxSeconds={MaxSeconds:F3} QueueWaitP50Seconds={QueueWaitP50Seconds:F3} QueueWaitP90Seconds={QueueWaitP90Seconds:F3} QueueWaitMaxSeconds={QueueWaitMaxSeconds:F3} MaxInFlight={MaxInFlight} Shapes={Shapes} SuppressedEvents={SuppressedEvents} TelemetryErrors={TelemetryErrors} ScanId={ScanId}",
            state.Operations.Values.Sum(o => Interlocked.Read(ref o.Planned)), completed,
            overall.Count(VmwarePerfOutcome.Success), overall.Count(VmwarePerfOutcome.Timeout),
            overall.TimeoutCount(VmwarePerfTimeoutKind.PerRequest), overall.TimeoutCount(VmwarePerfTimeoutKind.HttpClient), overall.TimeoutCount(VmwarePerfTimeoutKind.Resilience), overall.TimeoutCount(VmwarePerfTimeoutKind.Budget),
            overall.Count(VmwarePerfOutcome.SoapFault), overall.Count(VmwarePerfOutcome.HttpError), overall.Count(VmwarePerfOutcome.NetworkError), overall.Count(VmwarePerfOutcome.AuthExpired), overall.Count(VmwarePerfOutcome.Cancelled), overall.Count(VmwarePerfOutcome.OtherError),
            Interlocked.Read(ref overall.Slow), overall.Latency.Percentile(0.5), overall.Latency.Percentile(0.9), overall.Latency.Percentile(0.99), overall.Latency.MaxSeconds,
            overall.QueueWait.Percentile(0.5), overall.QueueWait.Percentile(0.9), overall.QueueWait.MaxSeconds,
            Volatile.Read(ref state.MaxInFlight), state.Shapes.Count, Interlocked.Read(ref state.SuppressedEvents), Interlocked.Read(ref state.TelemetryErrors), _scanId);
    }

    internal object? BuildReport(string scanId, string collectorVersion)
    {
        var state = _state;
        long completed = Interlocked.Read(ref state.Completed);
        long planned = state.Operations.Values.Sum(o => Interlocked.Read(ref o.Planned));
        // When nothing was planned in the current state, the result is null even if some attempts
        // completed.
        if (planned == 0)
            return null;

        // IndividualEvents is clamped because LogLimited keeps incrementing it past the cap.
        // Operations and shapes are sorted by ordinal key so that repeated reports list them in
        // the same order.
        return new
        {
            SchemaVersion = 1,
            GeneratedUtc = DateTime.UtcNow,
            ScanId = scanId,
            CollectorVersion = collectorVersion,
            Scope = "Every VMware performance request attempt seen by the collector (successes, faults, timeouts, cancellations). Latency and queue-wait percentiles are histogram upper bounds (at most 20% high); Max is exact. QueueWait is the time from scheduling to the first send. Retries inside the HTTP resilience handler are not visible here. Response-header arrival is not measured: requests buffer the full response before returning. No entity identifiers, names, URLs, payloads or exception text are recorded.",
            SlowThresholdSeconds = SlowCallThreshold.TotalSeconds,
            Totals = new
            {
                Planned = planned,
                Completed = completed,
                InFlight = Volatile.Read(ref state.InFlight),
                MaxInFlight = Volatile.Read(ref state.MaxInFlight),
                IndividualEvents = Math.Min(Interlocked.Read(ref state.IndividualEvents), MaximumIndividualEvents),
                SuppressedEvents = Interlocked.Read(ref state.SuppressedEvents),
                ShapeOverflow = state.Shapes.ContainsKey(VmwarePerfShape.Overflow),
                TelemetryErrors = Interlocked.Read(ref state.TelemetryErrors),
                Stats = state.Overall.Report(includeDetails: false),
            },
            Operations = state.Operations
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new
                {
                    Operation = pair.Key,
                    Planned = Interlocked.Read(ref pair.Value.Planned),
                    Attempts = Interlocked.Read(ref pair.Value.Attempts),
                    Succeeded = Interlocked.Read(ref pair.Value.Succeeded),
                })
                .ToArray(),
            Shapes = state.Shapes
                .OrderBy(pair => pair.Key.Operation, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.EntityType, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Interval, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.MetricCountBucket, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.WindowBucket, StringComparer.Ordinal)
                .Select(pair => new
                {
                    pair.Key.Operation,
                    pair.Key.EntityType,
                    pair.Key.Interval,
                    pair.Key.MetricCountBucket,
                    pair.Key.WindowBucket,
                    Stats = pair.Value.Report(includeDetails: true),
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// Any value not listed, including OtherError, maps to "other-error".
    /// </summary>
    internal static string OutcomeName(VmwarePerfOutcome outcome) => outcome switch
    {
        VmwarePerfOutcome.Success => "success",
        VmwarePerfOutcome.Timeout => "timeout",
        VmwarePerfOutcome.HttpError => "http-error",
        VmwarePerfOutcome.SoapFault => "soap-fault",
        VmwarePerfOutcome.Cancelled => "cancelled",
        VmwarePerfOutcome.AuthExpired => "auth-expired",
        VmwarePerfOutcome.NetworkError => "network-error",
        _ => "other-error",
    };

    /// <summary>
    /// None and any value not listed map to "none".
    /// </summary>
    internal static string TimeoutKindName(VmwarePerfTimeoutKind kind) => kind switch
    {
        VmwarePerfTimeoutKind.PerRequest => "per-request",
        VmwarePerfTimeoutKind.HttpClient => "http-client",
        VmwarePerfTimeoutKind.Resilience => "resilience",
        VmwarePerfTimeoutKind.Budget => "budget",
        VmwarePerfTimeoutKind.PerAttempt => "per-attempt",
        VmwarePerfTimeoutKind.CallerOrUnknown => "caller-or-unknown",
        _ => "none",
    };

    /// <summary>
    /// A lock-free lookup serves the common case. New shapes are double-checked under a lock on the
    /// dictionary, so the cap check and the insert happen together. Once 200 shapes exist, every
    /// new shape maps to Overflow, which may itself become entry 201.
    /// </summary>
    private static ShapeStats Shape(ConcurrentState state, VmwarePerfShape shape)
    {
        if (state.Shapes.TryGetValue(shape, out var stats))
            return stats;

        lock (state.Shapes)
        {
            if (state.Shapes.TryGetValue(shape, out stats))
                return stats;
            if (state.Shapes.Count >= MaximumShapes)
                shape = VmwarePerfShape.Overflow;
            return state.Shapes.GetOrAdd(shape, _ => new ShapeStats());
        }
    }

    /// <summary>
    /// Falls back to the current state when none is given. Once 32 names exist, new names map to
    /// "Other", which may become an extra entry.
    /// </summary>
    private OperationTotals Operation(string operation, ConcurrentState? state = null)
    {
        state ??= _state;
        if (state.Operations.TryGetValue(operation, out var totals))
            return totals;
        if (state.Operations.Count >= MaximumOperations)
            operation = "Other";
        return state.Operations.GetOrAdd(operation, _ => new OperationTotals());
    }

    /// <summary>
    /// Compare-and-swap loop. For example, with a target of 5 and a value of 7 the swap succeeds.
    /// If another thread has meanwhile written 8, the swap returns 8, and the loop ends because 7
    /// is not greater than 8.
    /// </summary>
    private static void InterlockedMax(ref int target, int value)
    {
        int current = Volatile.Read(ref target);
        while (value > current)
        {
            int previous = Interlocked.CompareExchange(ref target, value, current);
            if (previous == current)
                return;
            current = previous;
        }
    }

    /// <summary>
    /// Matches only a bare tag such as &lt;intervalId&gt;, with no attributes or namespace prefix.
    /// It returns the trimmed text up to the next '&lt;', or null when the tag is absent, no '&lt;'
    /// follows, or the text is longer than 256 characters.
    /// </summary>
    private static string? ElementText(string xml, string name)
    {
        int open = xml.IndexOf("<" + name + ">", StringComparison.Ordinal);
        if (open < 0)
            return null;
        // The extra 2 skips the '<' and '>' around the name.
        int start = open + name.Length + 2;
        int end = xml.IndexOf('<', start);
        return end >= 0 && end - start <= 256 ? xml.Substring(start, end - start).Trim() : null;
    }

    /// <summary>
    /// Returns the text between the prefix and the next double quote, or null when the prefix is
    /// absent, no quote follows, or the value is longer than 64 characters.
    /// </summary>
    private static string? AttributeAfter(string xml, string prefix)
    {
        int index = xml.IndexOf(prefix, StringComparison.Ordinal);
        if (index < 0)
            return null;
        int start = index + prefix.Length;
        int end = xml.IndexOf('"', start);
        return end >= 0 && end - start <= 64 ? xml.Substring(start, end - start) : null;
    }

    /// <summary>
    /// Holds all counters for one scan. The fields are plain fields because Interlocked and
    /// Volatile need to pass them by reference.
    /// </summary>
    internal sealed class ConcurrentState
    {
        internal int InFlight;
        internal int MaxInFlight;
        internal long Completed;
        /// <summary>
        /// The completed count as of the last progress line. LogAggregate uses it to detect
        /// progress.
        /// </summary>
        internal long LastAggregateCompleted;
        /// <summary>
        /// Counts individual log lines charged against MaximumIndividualEvents, including those
        /// charged after the cap was reached.
        /// </summary>
        internal long IndividualEvents;
        internal long SuppressedEvents;
        internal long TelemetryErrors;
        internal readonly ConcurrentDictionary<VmwarePerfShape, ShapeStats> Shapes = new();
        internal readonly ConcurrentDictionary<string, OperationTotals> Operations = new(StringComparer.Ordinal);
        internal readonly ShapeStats Overall = new();
    }

    /// <summary>
    /// AddPlanned fills Planned, Complete fills Attempts and Succeeded, and Reclassify decrements
    /// Succeeded.
    /// </summary>
    internal sealed class OperationTotals
    {
        internal long Planned;
        internal long Attempts;
        internal long Succeeded;
    }

    /// <summary>
    /// Counters for one shape or for the overall bucket. Arrays are sized by the number of enum
    /// members and indexed by the value cast to int, which requires the enum values to run from 0
    /// without gaps.
    /// </summary>
    internal sealed class ShapeStats
    {
        private static readonly int OutcomeCount = Enum.GetValues<VmwarePerfOutcome>().Length;

        private readonly long[] _outcomes = new long[OutcomeCount];
        private readonly long[] _timeouts = new long[Enum.GetValues<VmwarePerfTimeoutKind>().Length];
        private readonly ConcurrentDictionary<string, long> _details = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-outcome event counters for this shape, used only by LogLimited as its per-shape log
        /// budget.
        /// </summary>
        internal readonly long[] EventsByOutcome = new long[OutcomeCount];
        internal readonly LatencyHistogram Latency = new();
        internal readonly LatencyHistogram QueueWait = new();
        internal long Slow;
        internal long RetryAttempts;
        internal int MaxInFlightAtSend;
        internal long OmittedDetails;

        internal long Count(VmwarePerfOutcome outcome) => Interlocked.Read(ref _outcomes[(int)outcome]);

        /// <summary>
        /// Every outcome other than success counts as failed, Cancelled included.
        /// </summary>
        internal long FailedCount()
        {
            long failed = 0;
            foreach (var outcome in Enum.GetValues<VmwarePerfOutcome>())
            {
                if (outcome != VmwarePerfOutcome.Success)
                    failed += Count(outcome);
            }
            return failed;
        }

        internal long TimeoutCount(VmwarePerfTimeoutKind kind) => Interlocked.Read(ref _timeouts[(int)kind]);

        internal void Record(VmwarePerfAttempt attempt, VmwarePerfOutcome outcome, VmwarePerfTimeoutKind kind, double elapsed, bool slow, int? httpStatus, string? detail)
        {
            Interlocked.Increment(ref _outcomes[(int)outcome]);
            if (kind != VmwarePerfTimeoutKind.None)
                Interlocked.Increment(ref _timeouts[(int)kind]);
            Latency.Record(elapsed);
            if (attempt.QueueWaitSeconds is { } queueWait)
                QueueWait.Record(queueWait);
            if (slow)
                Interlocked.Increment(ref Slow);
            // An attempt number above 1 or an authentication retry counts as a retry.
            if (attempt.Attempt > 1 || attempt.AuthenticationRetry)
                Interlocked.Increment(ref RetryAttempts);
            InterlockedMax(ref MaxInFlightAtSend, attempt.InFlightAtSend);

            // A status outside 2xx prefixes the detail key. For example, 503 with no detail gives
            // "HTTP 503". A status of 200, or no status, leaves the detail alone, and when the
            // detail is also null nothing is added.
            string? key = httpStatus is { } status && (status < 200 || status >= 300)
                ? detail == null
                    ? "HTTP " + status.ToString(CultureInfo.InvariantCulture)
                    : "HTTP " + status.ToString(CultureInfo.InvariantCulture) + " " + detail
                : detail;
            AddDetail(key);
        }

        internal void Move(VmwarePerfOutcome from, VmwarePerfOutcome to, int? httpStatus, string? detail)
        {
            Interlocked.Decrement(ref _outcomes[(int)from]);
            Interlocked.Increment(ref _outcomes[(int)to]);
            // Unlike Record, the HTTP prefix is added only when both a status and a detail are
            // present, whatever the status range. A status alone adds nothing.
            string? key = httpStatus is { } status && detail != null
                ? "HTTP " + status.ToString(CultureInfo.InvariantCulture) + " " + detail
                : detail;
            AddDetail(key);
        }

        /// <summary>
        /// The lock is taken only for keys not yet present, so the cap check and the insert happen
        /// together. Known keys are counted without locking. For example, a 17th distinct key is
        /// dropped and counted in OmittedDetails.
        /// </summary>
        private void AddDetail(string? key)
        {
            if (key == null)
                return;
            if (!_details.ContainsKey(key))
            {
                lock (_details)
                {
                    if (!_details.ContainsKey(key) && _details.Count >= MaximumDetailsPerShape)
                    {
                        Interlocked.Increment(ref OmittedDetails);
                        return;
                    }
                    // The key is inserted at 0, and the update below brings it to 1.
                    _details.TryAdd(key, 0);
                }
            }
            _details.AddOrUpdate(key, 1, (_, n) => n + 1);
        }

        /// <summary>
        /// Only non-zero outcomes and timeout kinds are listed, keyed by name in ordinal order.
        /// Attempts comes from the latency histogram's count, which Reclassify does not change.
        /// </summary>
        internal object Report(bool includeDetails)
        {
            var outcomes = new SortedDictionary<string, long>(StringComparer.Ordinal);
            foreach (var outcome in Enum.GetValues<VmwarePerfOutcome>())
            {
                long count = Count(outcome);
                if (count > 0)
                    outcomes[OutcomeName(outcome)] = count;
            }

            var timeouts = new SortedDictionary<string, long>(StringComparer.Ordinal);
            foreach (var kind in Enum.GetValues<VmwarePerfTimeoutKind>())
            {
                if (kind == VmwarePerfTimeoutKind.None)
                    continue;
                long count = TimeoutCount(kind);
                if (count > 0)
                    timeouts[TimeoutKindName(kind)] = count;
            }

            return new
            {
                Attempts = Latency.Count,
                RetryAttempts = Interlocked.Read(ref RetryAttempts),
                Slow = Interlocked.Read(ref Slow),
                MaxInFlightAtSend = Volatile.Read(ref MaxInFlightAtSend),
                Outcomes = outcomes,
                Timeouts = timeouts,
                Details = includeDetails ? new SortedDictionary<string, long>(_details, StringComparer.Ordinal) : null,
                OmittedDetails = includeDetails ? Interlocked.Read(ref OmittedDetails) : (long?)null,
                Latency = Latency.Summary(),
                QueueWait = QueueWait.Summary(),
            };
        }
    }
}
