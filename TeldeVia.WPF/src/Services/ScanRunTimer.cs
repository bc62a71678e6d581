namespace TeldeVia.WPF.Services;

/// <summary>
/// Measures one scan run from scan start to scan completion.
/// </summary>
public sealed class ScanRunTimer
{
    private readonly TimeProvider _timeProvider;
    private readonly long _started;
    private readonly object _gate = new();
    private long? _lastScanFinished;

    /// <summary>
    /// Starts a new scan timer using the given clock, or the system clock when none is given.
    /// </summary>
    public ScanRunTimer(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _started = _timeProvider.GetTimestamp();
    }

    /// <summary>
    /// Records when scan work completed, preserving the latest observed completion timestamp.
    /// </summary>
    public void MarkScanFinished()
    {
        // The timestamp is read outside the lock so the clock call does not lengthen the critical
        // section.
        long finished = _timeProvider.GetTimestamp();
        lock (_gate)
        {
            // Keeps only the latest completion, so a late caller with an older timestamp cannot
            // shorten the measured run.
            if (_lastScanFinished is null || finished > _lastScanFinished.Value)
            {
                _lastScanFinished = finished;
            }
        }
    }

    /// <summary>
    /// Gets scan wall-clock time. If no completion timestamp was captured, the current
    /// timestamp is used so callers can still read the elapsed duration so far.
    /// </summary>
    public TimeSpan ScanElapsed
    {
        get
        {
            long finished;
            lock (_gate)
            {
                // Before any completion is marked, this reads the live clock, so successive reads
                // keep growing.
                finished = _lastScanFinished ?? _timeProvider.GetTimestamp();
            }
            // Elapsed time runs from construction, not from the first scan, so build the timer
            // right when the scan starts.
            return _timeProvider.GetElapsedTime(_started, finished);
        }
    }
}
