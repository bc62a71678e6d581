namespace TeldeVia.DataCollection.File
{
    using System;
    using Serilog;

    /// <summary>
    /// Explains to the operator log when a file walk's writer falls behind the
    /// enumeration while the walk runs - including the run that never reaches
    /// its own summary log.
    /// </summary>
    /// <remarks>
    /// Writes only to the operator log and only while it has something to say,
    /// so a healthy scan adds no line.
    /// </remarks>
    internal sealed class ScanBacklogMonitor
    {
        /// <summary>Queue fill ratio taken as the writer falling behind.</summary>
        internal const double FullFraction = 0.9;

        /// <summary>Fill ratio the queue must fall back to before the log says so.</summary>
        internal const double RecoveryFraction = 0.5;

        /// <summary>The queue drained - the writer caught up.</summary>
        internal const string ClearReasonDrained = "Drained";

        /// <summary>The enumeration finished; the writer catches up on its own.</summary>
        internal const string ClearReasonWalkFinished = "WalkFinished";

        /// <summary>
        /// The run ended while the backlog was still open - the log is the only
        /// place such a run leaves an explanation.
        /// </summary>
        internal const string ClearReasonScanEnded = "ScanEnded";

        /// <summary>
        /// The property names and their order must match the values array built in Log; a Cleared
        /// entry prepends the reason, which its template names first, so adding a property means
        /// adding its value at the same position.
        /// </summary>
        private const string Properties =
            "file queue {FileQueueFillPercent:F0}% ({FileQueueDepth}/{FileQueueCapacity}), " +
            "directory queue {DirectoryQueueFillPercent:F0}% ({DirectoryQueueDepth}/{DirectoryQueueCapacity}), " +
            "writer {WriterRowsPerMinute:F0} rows/min ({WriterRowsInserted} saved), " +
            "counted {FilesCounted} files, {DirectoriesCounted} folders, {BytesCounted} bytes, " +
            "{QueueAddTimeouts} queue add timeouts, episode {ScanBacklogEpisode}";

        private readonly ILogger _logger;
        private readonly TimeProvider _clock;
        private readonly int _fileQueueCapacity;
        private readonly int _directoryQueueCapacity;
        private readonly long _origin;
        private readonly object _gate = new object();

        // When and at what writer total the queue filled, and when and at what
        // writer total the most recent entry was written.
        private TimeSpan? _fullSince;
        private long _rowsAtFullSince;
        private TimeSpan _lastEventAt;
        private long _rowsAtLastEvent;
        private bool _walkFinished;

        internal ScanBacklogMonitor(
            ILogger logger,
            TimeProvider clock,
            int fileQueueCapacity,
            int directoryQueueCapacity)
        {
            _logger = logger;
            _clock = clock;
            _origin = clock.GetTimestamp();
            _fileQueueCapacity = Math.Max(1, fileQueueCapacity);
            _directoryQueueCapacity = Math.Max(1, directoryQueueCapacity);
        }

        /// <summary>Whether the writer is currently reported as behind.</summary>
        internal bool IsBackedUp { get; private set; }

        /// <summary>Backlogs reported since the run began.</summary>
        internal int Episodes { get; private set; }

        /// <summary>
        /// Judges one sample from the gauges loop.
        /// </summary>
        internal void Observe(in Sample sample)
        {
            lock (_gate)
            {
                if (_walkFinished)
                {
                    return;
                }

                TimeSpan now = Elapsed();
                // With a capacity of 1000 the queue counts as full from a depth of 900; a capacity
                // given as zero or less was raised to 1 so the ratio never divides by zero.
                bool filled = sample.FileQueueDepth >= _fileQueueCapacity * FullFraction;

                if (!IsBackedUp)
                {
                    if (!filled)
                    {
                        // Any sample below the threshold restarts the wait, so only an unbroken
                        // run of full samples reaches BackedUpAfter.
                        _fullSince = null;
                        return;
                    }

                    if (_fullSince is null)
                    {
                        // The first full sample only starts the clock; nothing is logged until the
                        // queue has held full for BackedUpAfter.
                        _fullSince = now;
                        _rowsAtFullSince = sample.WriterRowsInserted;
                        return;
                    }

                    // For example, full at minute 3 and still full at minute 13 gives 10 minutes
                    // held, which reports; the rate covers rows saved across those 10 minutes.
                    TimeSpan heldFor = now - _fullSince.Value;
                    if (heldFor < BackedUpAfter)
                    {
                        return;
                    }

                    IsBackedUp = true;
                    Episodes++;
                    Log(
                        "Started",
                        heldFor,
                        RowsPerMinute(sample.WriterRowsInserted - _rowsAtFullSince, heldFor),
                        sample,
                        reason: null);
                    // Later samples and the clearing entry measure their rate from here, not from
                    // when the queue filled.
                    MarkEvent(now, sample);
                    return;
                }

                // A burst does not clear the episode: the queue has to drain.
                if (sample.FileQueueDepth <= _fileQueueCapacity * RecoveryFraction)
                {
                    Clear(now, sample, ClearReasonDrained);
                    return;
                }

                // A Sample entry repeats at most every SampleEvery while the episode holds; the
                // rate covers only the rows since the previous entry.
                if (now - _lastEventAt >= SampleEvery)
                {
                    Log(
                        "Sample",
                        now - _fullSince!.Value,
                        RowsPerMinute(sample.WriterRowsInserted - _rowsAtLastEvent, now - _lastEventAt),
                        sample,
                        reason: null);
                    MarkEvent(now, sample);
                }
            }
        }

        /// <summary>
        /// The enumeration finished. Folders still waiting to be saved drain on
        /// their own from here, so no further report arrives - say so now
        /// rather than suggesting the walk might still be hung.
        /// </summary>
        internal void WalkFinished(in Sample sample)
        {
            Finish(sample, ClearReasonWalkFinished);
        }

        /// <summary>
        /// The scan ended while a backlog may still be open; a run that never
        /// completes would otherwise leave the backlog's only summary unwritten.
        /// Harmless after <see cref="WalkFinished"/>: the first Finish wins.
        /// </summary>
        internal void ScanEnded(in Sample sample)
        {
            Finish(sample, ClearReasonScanEnded);
        }

        private void Finish(in Sample sample, string reason)
        {
            lock (_gate)
            {
                // Once either end has run, later calls and any further Observe do nothing, so the
                // closing entry is written at most once.
                if (_walkFinished)
                {
                    return;
                }

                _walkFinished = true;
                if (IsBackedUp)
                {
                    // Clear is only reached while backed up, which keeps _fullSince non-null for
                    // its duration.
                    Clear(Elapsed(), sample, reason);
                }

                // A queue that filled without reaching a report leaves no pending start behind.
                _fullSince = null;
            }
        }

        private void Clear(TimeSpan now, in Sample sample, string reason)
        {
            Log(
                "Cleared",
                now - _fullSince!.Value,
                RowsPerMinute(sample.WriterRowsInserted - _rowsAtLastEvent, now - _lastEventAt),
                sample,
                reason);
            IsBackedUp = false;
            _fullSince = null;
        }

        private TimeSpan Elapsed()
        {
            return _clock.GetElapsedTime(_origin);
        }

        private void MarkEvent(TimeSpan now, in Sample sample)
        {
            _lastEventAt = now;
            _rowsAtLastEvent = sample.WriterRowsInserted;
        }

        private void Log(
            string backlogEvent,
            TimeSpan backedUpFor,
            double rowsPerMinute,
            in Sample sample,
            string? reason)
        {
            // The event name travels as a property so the three entries can be told apart without
            // parsing the message.
            ILogger file = _logger.ForContext("ScanBacklogEvent", backlogEvent);
            object[] values =
            {
                backedUpFor.TotalMinutes,
                Percent(sample.FileQueueDepth, _fileQueueCapacity),
                sample.FileQueueDepth,
                _fileQueueCapacity,
                Percent(sample.DirectoryQueueDepth, _directoryQueueCapacity),
                sample.DirectoryQueueDepth,
                _directoryQueueCapacity,
                rowsPerMinute,
                sample.WriterRowsInserted,
                sample.FilesCounted,
                sample.DirectoriesCounted,
                sample.BytesCounted,
                sample.QueueAddTimeouts,
                Episodes,
            };

            switch (backlogEvent)
            {
                case "Started":
                    file.Information(StartedTemplate, values);
                    break;

                case "Sample":
                    file.Information(SampleTemplate, values);
                    break;

                default:
                    object[] arguments = new object[values.Length + 1];
                    // Clear always passes a reason; the fallback only keeps the first template
                    // slot filled.
                    arguments[0] = reason ?? ClearReasonScanEnded;
                    Array.Copy(values, 0, arguments, 1, values.Length);
                    file.Information(ClearedTemplate, arguments);
                    break;
            }
        }

        private static double Percent(int depth, int capacity)
        {
            // Capacity is at least 1 from the constructor, so this never divides by zero.
            return depth * 100.0 / capacity;
        }

        private static double RowsPerMinute(long rows, TimeSpan interval)
        {
            // An empty interval has no rate, and a negative delta counts as none.
            return interval.TotalMinutes > 0 ? Math.Max(0L, rows) / interval.TotalMinutes : 0;
        }

        private const string StartedTemplate =
            "Scan backed up for {BackedUpMinutes:F1} min while the walk runs: "
            + Properties;

        private const string SampleTemplate =
            "Scan still backed up after {BackedUpMinutes:F1} min: " + Properties;

        private const string ClearedTemplate =
            "Scan no longer backed up ({ScanBacklogClearReason}) after {BackedUpMinutes:F1} min: "
            + Properties;

        /// <summary>
        /// How long the queue must stay full before the episode is reported.
        /// </summary>
        internal static readonly TimeSpan BackedUpAfter = TimeSpan.FromMinutes(10);

        /// <summary>How often an episode is re-reported while it holds.</summary>
        internal static readonly TimeSpan SampleEvery = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The gauge values a sample is judged and reported from.
        /// </summary>
        /// <remarks>
        /// A value type rather than seven loose parameters: the order of same-
        /// typed arguments is not something a call site should be trusted to
        /// keep straight, and passing a struct names every field.
        /// </remarks>
        internal readonly record struct Sample(
            int FileQueueDepth,
            int DirectoryQueueDepth,
            long WriterRowsInserted,
            long FilesCounted,
            long DirectoriesCounted,
            long BytesCounted,
            int QueueAddTimeouts);
    }
}
