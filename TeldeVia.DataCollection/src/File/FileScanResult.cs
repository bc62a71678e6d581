using System.Globalization;
using TeldeVia.Core.Models;
using TeldeVia.Core.Utilities;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Running totals of one file scan, shared by the walker, writer and monitor threads, and the
/// result the scanner hands back. It also keeps the scan's row in the Scan Control Panel current.
/// </summary>
public sealed class FileScanResult
{
    private readonly Serilog.ILogger _logger;
    private readonly ScanTask _scanTask;
    private readonly long _totalDataSizeBytes;
    private readonly object _lock = new();
    private readonly Dictionary<int, DepthStatistics> _depthStats = new();
    private readonly List<string> _snapshotNames = new();

    private long _totalFiles, _totalDirectories, _totalOmitted, _totalBytes, _totalInserted, _linkDirectoryRows;
    private long _snapshotDirectoriesSkipped, _snapshotsListed;
    private long _reparsePoints, _reparseResolved, _reparseRecallRisk;
    private int _maxDepth;
    private long _directoryMeasurements, _attributeMeasurements;
    private double _directoryLatencySum, _directoryLatencyPeak, _attributeLatencySum, _attributeLatencyPeak;
    private volatile bool _walkFinished;

    public FileScanResult(Serilog.ILogger logger, ScanTask scanTask, long totalDataSizeBytes)
    {
        _logger = logger;
        _scanTask = scanTask;
        _totalDataSizeBytes = totalDataSizeBytes;
    }

    public long TotalFiles => Interlocked.Read(ref _totalFiles);
    public long TotalDirectories => Interlocked.Read(ref _totalDirectories);
    public long TotalOmitted => Interlocked.Read(ref _totalOmitted);
    public long TotalBytes => Interlocked.Read(ref _totalBytes);
    public long TotalInserted => Interlocked.Read(ref _totalInserted);
    public long LinkDirectoryRows => Interlocked.Read(ref _linkDirectoryRows);
    public long SnapshotDirectoriesSkipped => Interlocked.Read(ref _snapshotDirectoriesSkipped);
    public long SnapshotsListed => Interlocked.Read(ref _snapshotsListed);
    public int MaxDepth => Volatile.Read(ref _maxDepth);

    /// <summary>Rows the writer should have stored: one per counted file plus one per link directory row.</summary>
    public long ExpectedRows => TotalFiles + LinkDirectoryRows;

    /// <summary>The file_info row count read back after the scan; null when it could not be read.</summary>
    public long? StoredRows { get; private set; }
    public bool HasRowReconciliationMismatch { get; private set; }

    public double TotalDataGiB => TotalBytes / (1024.0 * 1024 * 1024);

    /// <summary>The scan read more than the volume reports in use, by the overrun factor.</summary>
    public bool ExceededUsedSpace =>
        _totalDataSizeBytes > 0 && TotalBytes > _totalDataSizeBytes * FileScanAdvisories.UsedSpaceOverrunFactor;

    public string? RootFailureReason { get; private set; }
    public bool RootAccessDenied { get; private set; }
    public bool SnapshotListingTruncated { get; private set; }

    public IReadOnlyList<string> SnapshotNames
    {
        get { lock (_lock) return _snapshotNames.ToArray(); }
    }

    public double AverageDirectoryLatency
    {
        get { lock (_lock) return _directoryMeasurements > 0 ? _directoryLatencySum / _directoryMeasurements : 0; }
    }

    public double PeakDirectoryLatency
    {
        get { lock (_lock) return _directoryLatencyPeak; }
    }

    public double AverageAttributeLatency
    {
        get { lock (_lock) return _attributeMeasurements > 0 ? _attributeLatencySum / _attributeMeasurements : 0; }
    }

    public double PeakAttributeLatency
    {
        get { lock (_lock) return _attributeLatencyPeak; }
    }

    public Dictionary<int, DepthStatistics> GetDirectoryLatencyStatsByDepth()
    {
        lock (_lock) return new Dictionary<int, DepthStatistics>(_depthStats);
    }

    /// <summary>
    /// Sets the row's status when one is given and refreshes its progress message.
    /// </summary>
    public void UpdateScanStatus(string? status)
    {
        var message = _walkFinished
            ? string.Create(CultureInfo.InvariantCulture,
                $"Saving results: {TotalInserted:N0} of {ExpectedRows:N0} rows written")
            : string.Create(CultureInfo.InvariantCulture,
                $"{SizeFormatter.Format(TotalBytes)} in {TotalFiles:N0} files, {TotalDirectories:N0} folders");
        if (ExceededUsedSpace)
        {
            message += " | " + FileScanAdvisories.RunningOverrunText;
        }

        if (status is not null)
        {
            _scanTask.Status = status;
        }

        _scanTask.Message = message;
    }

    public void MarkWalkFinished()
    {
        _walkFinished = true;
        _logger.Information(
            "Directory walk finished: {Files:N0} files, {Directories:N0} folders, {Omitted:N0} not fully scanned, {Bytes:N0} bytes; reparse points {ReparsePoints:N0} (resolved {Resolved:N0}, recall risk {RecallRisk:N0})",
            TotalFiles, TotalDirectories, TotalOmitted, TotalBytes,
            Interlocked.Read(ref _reparsePoints), Interlocked.Read(ref _reparseResolved), Interlocked.Read(ref _reparseRecallRisk));
    }

    public void UpdateMaxDepth(int depth)
    {
        int current;
        while (depth > (current = Volatile.Read(ref _maxDepth)))
        {
            if (Interlocked.CompareExchange(ref _maxDepth, depth, current) == current)
            {
                break;
            }
        }
    }

    public void AddDirectory() => Interlocked.Increment(ref _totalDirectories);

    public void AddFile(long size)
    {
        Interlocked.Increment(ref _totalFiles);
        Interlocked.Add(ref _totalBytes, size);
    }

    /// <summary>Counts a folder whose contents were not (fully) read.</summary>
    public void AddOmitted(string path, string reason)
    {
        Interlocked.Increment(ref _totalOmitted);
        TaskLogOnlyEvents.TaskLogOnly(_logger).Warning("Folder not fully scanned: {Path}. Reason: {Reason}", path, reason);
    }

    /// <summary>Logs a folder the scan skipped on purpose; the caller counts it as omitted where it applies.</summary>
    public void AddSkipDirectory(string path, string reason) =>
        TaskLogOnlyEvents.TaskLogOnly(_logger).Warning("Skipped folder {Path}: {Reason}", path, reason);

    public void MarkRootUnreadable(Exception ex)
    {
        RootFailureReason = ex.Message;
        RootAccessDenied = ex is UnauthorizedAccessException;
    }

    /// <summary>
    /// Counts a snapshot folder that is not descended into. The first
    /// <see cref="SnapshotDirectoryPolicy.MaxRecordedPaths"/> are listed and recorded; the rest
    /// are only counted. Returns true when this folder was recorded.
    /// </summary>
    public bool AddSkippedSnapshotDirectory(string path, bool countAsDirectory, CancellationToken cancellationToken = default)
    {
        if (countAsDirectory)
        {
            AddDirectory();
        }

        var skipped = Interlocked.Increment(ref _snapshotDirectoriesSkipped);
        if (skipped > SnapshotDirectoryPolicy.MaxRecordedPaths)
        {
            lock (_lock) SnapshotListingTruncated = true;
            return false;
        }

        var listing = SnapshotDirectoryPolicy.ListSnapshots(path, cancellationToken);
        Interlocked.Add(ref _snapshotsListed, listing.Count);
        lock (_lock)
        {
            SnapshotListingTruncated |= listing.Truncated;
            foreach (var name in listing.Names)
            {
                if (_snapshotNames.Count >= SnapshotDirectoryPolicy.MaxRecordedSnapshotNames)
                {
                    break;
                }

                _snapshotNames.Add(name);
            }
        }

        TaskLogOnlyEvents.TaskLogOnly(_logger).Information(
            "Skipped {Reason} folder {Path} ({Count} snapshots listed)", SnapshotDirectoryPolicy.OmissionReason, path, listing.Count);
        return true;
    }

    public void AddDetailedDirectoryLatencyMeasurement(int depth, int entryCount, double enumerationMs, double processingMs,
        double timeToFirstEntryMs, int fileCount, int subdirCount, long totalSize)
    {
        var info = new DirectoryLatencyInfo
        {
            EntryCount = entryCount,
            EnumerationTime = enumerationMs,
            ProcessingTime = processingMs,
            TimeToFirstEntry = timeToFirstEntryMs,
            FileCount = fileCount,
            SubdirCount = subdirCount,
            TotalSize = totalSize
        };

        lock (_lock)
        {
            _depthStats[depth] = (_depthStats.TryGetValue(depth, out var stats) ? stats : DepthStatistics.Empty).Update(info);
            _directoryMeasurements++;
            _directoryLatencySum += timeToFirstEntryMs;
            _directoryLatencyPeak = Math.Max(_directoryLatencyPeak, timeToFirstEntryMs);
        }
    }

    public void AddAttributeLatencyMeasurement(double milliseconds)
    {
        lock (_lock)
        {
            _attributeMeasurements++;
            _attributeLatencySum += milliseconds;
            _attributeLatencyPeak = Math.Max(_attributeLatencyPeak, milliseconds);
        }
    }

    public void AddBatch(int rows) => Interlocked.Add(ref _totalInserted, rows);

    public void AddReparsePoint(bool resolutionSucceeded, bool wouldTriggerRecall)
    {
        Interlocked.Increment(ref _reparsePoints);
        if (resolutionSucceeded)
        {
            Interlocked.Increment(ref _reparseResolved);
        }
        if (wouldTriggerRecall)
        {
            Interlocked.Increment(ref _reparseRecallRisk);
        }
    }

    public void AddLinkDirectoryRow() => Interlocked.Increment(ref _linkDirectoryRows);

    /// <summary>Records the stored row count; rows reconcile when it and the writer's count both match the expected rows.</summary>
    public void RecordRowReconciliation(long storedRows)
    {
        StoredRows = storedRows;
        HasRowReconciliationMismatch = storedRows != ExpectedRows || TotalInserted != ExpectedRows;
    }

    /// <summary>The stored count is unknown: only the writer's count is compared with the expected rows.</summary>
    public void RecordWriterRowMismatch()
    {
        StoredRows = null;
        HasRowReconciliationMismatch = TotalInserted != ExpectedRows;
    }
}
