using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Enumeration;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using DuckDB.NET.Data;
using Microsoft.Extensions.Caching.Memory;
using Serilog;
using TeldeVia.Core.Logging; // For LogThrottler
using TeldeVia.Core.Models;
using TeldeVia.Core.Scanning; // For SafeModeOptions

namespace TeldeVia.DataCollection.File;

/// <summary>
/// High‑performance directory scanner for Windows file systems.
/// Uses parallel enumeration with dynamic back‑pressure and adaptive queueing,
/// feeding results into a DuckDB database via a dedicated writer task.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class WindowsFileScanner : IFileScanner, IDisposable
{
#region Fields
private readonly ILogger _logger;
private readonly bool _includeRelativePath;
private readonly bool _includeFileName;
private readonly bool _includeOwnerInfo;
private readonly FileScanResult _fileScanResult;
private readonly ConcurrentDictionary<SecurityIdentifier, string> _ownerCache;
private readonly IMemoryCache _stringCache;
private readonly CancellationTokenRegistration _stopRegistration;
private volatile bool _stopRequested;

    // A writer defect cancels the scan and must become the reported failure, not a "stop".
    private volatile Exception? _writerFailure;

private readonly CancellationToken _token;
private readonly string _connectionString;
private readonly int _scanId;
private bool _disposed;

// Delay between progress monitor passes
private const int MonitorProgressIntervalMs = 1000; // 1 second

    // Rate-limited Info channel ("DirQueue=..., ScannedFiles=...") used by the progress loop.
    private readonly LogThrottler _progressLog;

    // Throughput sampling window (10 s)
    private const int ThroughputWindowSec = 10;

    // Maximum recursion depth to prevent stack overflow
    private const int MaxDepth = 150;

// Track total data size from the volume report
private readonly long _totalDataSizeBytes;

    // Captured once at construction so a mid-scan variable change (e.g. a test process
    // setting TELDEVIA_FILE_SCAN_INCLUDE_SNAPSHOTS) cannot split one backlog scan onto two populations.
    internal bool IncludeSnapshotDirectories { get; init; } = SnapshotDirectoryPolicy.IncludeSnapshotsFromEnvironment();

private readonly int _dirWalkerCount;
private readonly int _dirQueueCap;
private readonly int _fileQueueCap;
private readonly int _batchSize;
private readonly int _maxDirRetries;

// Whether link targets of reparse points are resolved and directory links followed.
private readonly bool _resolveLinks;
private readonly SafeModeOptions? _safeMode;
private ReparsePointManager? _reparsePointManager;
private ReparseTraversalGuard? _reparseTraversalGuard;
private string? _scanRootPath;

// Link targets longer than MaxLinkTargetLength are truncated and carry a
// "...[<originalLength>]" marker; the visible part is cut 50 characters early.
private const int MaxLinkTargetLength = 1000;
private const int MaxLinkTargetDbLength = MaxLinkTargetLength - 50;
// FILE_ATTRIBUTE_RECALL_ON_OPEN
private const FileAttributes FileAttributeRecallOnOpen = (FileAttributes)0x40000;
internal const string UnknownOwner = "Unknown Owner";

// Adaptive queue sizing based on available memory
private static readonly int AdaptiveDirCap;
private static readonly int AdaptiveFileCap;

    private const int SafeQueueRetryMs = 50;

    private const int SafeQueueRetryAttempts = 5;

// Memory usage high‑water‑mark for the run
private long _peakMemoryUsedBytes;
private int _peakDirQueueCount;
private int _peakFileQueueCount;

// CTS cancels all enumeration & DB writers
private readonly CancellationTokenSource _cts = new();
// Separate token for DatabaseWriterLoop so writer can finish queued rows after stop.
private readonly CancellationTokenSource _writerCts = new();

    /// <summary>
    /// Writer flush deadline when Stop() is called. Override for testing to avoid long delays.
    /// </summary>
    internal TimeSpan StopFlushDeadline { get; init; } = TimeSpan.FromSeconds(30);

private readonly CountdownEvent _countdownEvent = new(1);
// Entries of a directory handed on before a transient failure; its retry skips that many.
private readonly ConcurrentDictionary<string, int> _entriesHandedOnBeforeRetry = new(StringComparer.OrdinalIgnoreCase);
private readonly TimeSpan _stallTimeout = TimeSpan.FromSeconds(120);
/// <summary>
/// The progress loop updates this value only while there is queue depth or count movement.
/// </summary>
private DateTime _lastActivityUtc = DateTime.UtcNow;

// --- Backlog instrumentation ---
    private ScanBacklogMonitor? _backlogMonitor; // guarded lazy init: the walk task and the progress monitor both sample.
    private int _monitorPasses; // increments once per MonitorProgress pass
    private int _scanQueueAddTimeouts; // failed tries to enqueue into scannedFiles
    private int _rowsLostOnCancel; // rows that could not be written after cancellation
    internal long CountedFiles => _fileScanResult.TotalFiles;

    /// <summary>
    /// Time provider for the monitor delay and backlog sampling; defaults to System.TimeProvider.System.
    /// </summary>
    internal TimeProvider TimeProvider { get; init; } = TimeProvider.System;

    /// <summary>
    /// Timeout for one scannedFiles enqueue attempt, default 30 s; a full queue keeps retrying
    /// until the row is accepted or the scan is cancelled.
    /// </summary>
    internal int ScanQueueAddTimeoutMs { get; init; } = 30000;

    /// <summary>
    /// Timeout for requeueing a half-enumerated directory on the retry path, default 30 s, single try, no retry.
    /// </summary>
    internal int RetryRequeueTimeoutMs { get; set; } = 30000;

/// <summary>
/// Static constructor computes adaptive queue capacities based on available RAM.
/// </summary>
static WindowsFileScanner()
{
    // Example sizing. With 16 GiB available, 0.20 × 17,179,869,184 / 380 ≈ 9.0 million, which
    // clamps to 4,000,000 file slots, and 0.05 × 16 GiB / 160 ≈ 5.4 million, which clamps to
    // 2,000,000 dir slots. With 1 GiB available the results are about 565,000 and 335,500.
    var mem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    // File queue - targets ~20% of memory with 380 bytes per entry
    AdaptiveFileCap = (int)Math.Clamp(mem * 0.20 / 380.0, 250_000, 4_000_000);

    // Directory queue - targets ~5% of memory with 160 bytes per entry
    AdaptiveDirCap = (int)Math.Clamp(mem * 0.05 / 160.0, 100_000, 2_000_000);

    // This runs once per process from the static constructor, so it logs through the global
    // Serilog logger rather than an instance logger.
    Log.Logger.Information(
        "Adaptive queue sizing – FileQ={FileCap:n0}, DirQ={DirCap:n0}",
        AdaptiveFileCap, AdaptiveDirCap);
}
#endregion

/// <summary>
/// Initializes a new instance of the WindowsFileScanner.
/// </summary>
public WindowsFileScanner(ILogger logger, string connectionString, int scanId,
                             ScanTask scanTask,
                             long totalDataSizeBytes,
                             bool includeRelativePath = true,
                             bool includeFileName = true,
                             bool includeOwnerInfo = true,
                             SafeModeOptions? safeMode = null)
{
    _logger = logger;
    _connectionString = connectionString;
    _scanId = scanId;
    _includeRelativePath = includeRelativePath;
    _includeFileName = includeFileName;
    _ownerCache = new ConcurrentDictionary<SecurityIdentifier, string>();

    // Initialize the result object
    _fileScanResult = new FileScanResult(logger, scanTask, totalDataSizeBytes);
    _totalDataSizeBytes = totalDataSizeBytes;
    _token = _cts.Token;
    _progressLog = new LogThrottler(logger, TimeSpan.FromSeconds(30));

    // Register for external stop events so Stop() works without internal cancellation.
    _stopRegistration = scanTask.CancellationTokenSource.Token.Register(OnStopRequested);

    // ---- String cache（20 000 entries, SlidingExpiration = 1 h）----
    _stringCache = new MemoryCache(new MemoryCacheOptions
    {
        SizeLimit = 20_000,          // Number of entries
        CompactionPercentage = 0.25
    });

    // Determine safe mode settings with safe defaults.
    _dirWalkerCount = Math.Max(1, safeMode?.DirWalkerCount ?? Environment.ProcessorCount);
    // Without safe-mode options the capacities come from the RAM-based sizing. With options they
    // are taken as given.
    _dirQueueCap    = safeMode is null ? AdaptiveDirCap  : safeMode.MaxDirQueueCapacity;
    _fileQueueCap   = safeMode is null ? AdaptiveFileCap : safeMode.MaxFileQueueCapacity;
    _batchSize      = safeMode?.BatchSize ?? 10_000;
    _maxDirRetries  = safeMode?.MaxDirEnumerationRetries ?? 3;
    
    _includeOwnerInfo = includeOwnerInfo;
    _safeMode = safeMode;
    
    // Initialize reparse point configuration
    var reparseOptions = safeMode?.ReparsePointOptions ?? SafeModeOptions.Balanced.ReparsePointOptions;
    _resolveLinks = reparseOptions?.ResolveLinks ?? false;
    
    // Log configuration for debugging performance issues.
    var modeName = safeMode?.Name ?? "Normal";
    // A retry count of zero means safe mode. HandleEnumerationFailure then records each failing
    // directory as skipped instead of retrying it.
    var dirForensics = _maxDirRetries == 0;
    var reparseDesc = reparseOptions is not null ? $"Enhanced({reparseOptions.Scope}, {reparseOptions.AllowedTags.Count} tags, maxDepth={reparseOptions.MaxLinkDepth})" : "Disabled";
    
    _logger.Information("Windows scanner initialized in {Mode} mode: " +
                        "DirWalkers={Walkers}, DirQ={DirCap:n0}, FileQ={FileCap:n0}, " +
                        "BatchSize={BatchSize:n0}, Retries={Retries}, OwnerInfo={OwnerInfo}, " +
                        "ReparsePoints={ReparseConfig}, SkipInaccessibleDirs={IgnoreInaccessible}",
                        modeName, _dirWalkerCount, _dirQueueCap, _fileQueueCap, _batchSize, _maxDirRetries,
                        _includeOwnerInfo, reparseDesc, dirForensics);
}

#region Scan Entry Point
/// <summary>
/// Starts a scan of the specified directory recursively using BlockingCollections with timeouts.
/// </summary>
public async Task<FileScanResult> ScanDirectoryAsync(string rootPath) 
{
    _logger.Debug("[ScanDirectoryAsync] Entered. RootPath='{RootPath}' CurrentCount={CurrentCount}.", rootPath, _countdownEvent.CurrentCount);
    _fileScanResult.UpdateScanStatus("Initializing");

    _logger.Information("Starting scan of {Root}", rootPath);

    var overallSw = Stopwatch.StartNew();

    // Initialize reparse point manager with configured options  
    _scanRootPath = rootPath;
    var reparseOptions = _safeMode?.ReparsePointOptions ?? SafeModeOptions.Balanced.ReparsePointOptions;
    var enableEnhancedReparse = _safeMode?.EnableEnhancedReparseResolution ?? SafeModeOptions.Balanced.EnableEnhancedReparseResolution;
    
    // Check if we're on Windows - reparse point functionality requires Windows-specific APIs
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
        // Enhanced reparse point handling (if enabled and configured)
        if (reparseOptions is not null && enableEnhancedReparse)
        {
            _reparsePointManager = new ReparsePointManager(_logger, reparseOptions, rootPath);
            _logger.Information("Enhanced reparse point handling enabled: {Scope} scope, {TagCount} allowed tags, max depth {MaxDepth}", 
                reparseOptions.Scope, reparseOptions.AllowedTags.Count, reparseOptions.MaxLinkDepth);
        }
        else
        {
            _logger.Information("Reparse point resolution disabled");
        }

        if (_resolveLinks)
        {
            _reparseTraversalGuard = new ReparseTraversalGuard(rootPath);
            if (!_reparseTraversalGuard.IsRootResolved)
            {
                _logger.Warning("Scan root identity could not be resolved; directory links are followed without the loop guard.");
            }
        }
    }
    else
    {
        _logger.Information("Reparse point resolution disabled on non-Windows platform: {Platform}",
            RuntimeInformation.OSDescription);
    }

    // Create bounded queues for directories and scanned file info.
    var dirQueue = new BlockingCollection<(string Path, int Depth, int AttemptCount)>(_dirQueueCap);

    // scannedFiles now holds ScannedFile objects.
    var scannedFiles = new BlockingCollection<ScannedFileInfo>(_fileQueueCap);

    // Enqueue the initial directory (depth = 0, attemptCount = 0).
    // This addition is done synchronously; BlockingCollection’s default timeout is infinite here.
    dirQueue.Add((rootPath, 0, 0));

    var monitorTask = Task.CompletedTask;
    var dirWalkerTasks = new List<Task>();
    var databaseWriterTask = Task.CompletedTask;

    try
    {
        _fileScanResult.UpdateScanStatus("Collecting Meta Data");

        // --- Start walkers
        for (var i = 0; i < _dirWalkerCount; i++)
        {
            // One walker per configured count, each consuming the shared directory queue until it
            // is closed or the token is cancelled.
            dirWalkerTasks.Add(BlockingWorker.Start(
                () => WalkDirectories(dirQueue, scannedFiles, _token), _token));
        }

        // A single writer owns the only DuckDB connection used for inserts, so batches are
        // committed one at a time.
        databaseWriterTask = BlockingWorker.Start(
            () => DatabaseWriterLoop(scannedFiles, _writerCts.Token), _writerCts.Token);

        monitorTask = MonitorProgress(dirQueue, scannedFiles, _token);

        // --- Dedicated task that completes dirQueue once all directories are processed
        var dirQueueCompletionTask = BlockingWorker.Start(() =>
        {
            try
            {
                // The event starts at 1 for the root directory. Every queued or inline-enumerated
                // subdirectory adds 1 before it is handed off, and every finished directory
                // signals once. Zero therefore means no directory is queued or in progress, and
                // only then is dirQueue closed so the walkers' consuming loops end.
                _countdownEvent.Wait(_token);
                    if (_countdownEvent.CurrentCount != 0)
                        _logger.Error("CountdownEvent finished with CurrentCount={Count}", _countdownEvent.CurrentCount);
                dirQueue.CompleteAdding();
            }
            catch (OperationCanceledException)
            {
                _logger.Information("Directory queue completion was cancelled.");
                // On cancellation the queue is still closed, so walkers blocked in
                // GetConsumingEnumerable return instead of waiting forever.
                dirQueue.CompleteAdding();
            }
            catch (Exception ex)
            {
                _logger.Error("Error in dirQueueCompletionTask: " + ex.Message);
            }
        }, _token);
        // The walkers are awaited only after the queue is closed. Before that point they cannot
        // finish.
        await dirQueueCompletionTask;

        // --- Await walkers to complete producing
        await Task.WhenAll(dirWalkerTasks);

        // Backlogs live in FileScanResult.TotalDataBytes ("backlog") and DuckDB.
        var finalSample = TakeBacklogSample(dirQueue.Count, scannedFiles.Count);

        // A stopped or cancelled run publishes ScanEnded. A walk that ran to the end publishes
        // WalkFinished, and the writer may still be draining.
        if (_stopRequested || _token.IsCancellationRequested)
        {
            BacklogMonitor.ScanEnded(in finalSample);
        }
        else
        {
            BacklogMonitor.WalkFinished(in finalSample);
        }

        _fileScanResult.MarkWalkFinished();
        _fileScanResult.UpdateScanStatus(null);

        // --- Now safe to mark scannedFiles as ADDING-complete (no new producers) ---
        if (!scannedFiles.IsAddingCompleted)
        {
            // Closing scannedFiles only after every walker has returned guarantees that no
            // producer is still adding. The writer's consuming loop then ends once the queue is
            // empty.
            scannedFiles.CompleteAdding();
            _logger.Information("Scanned files collection marked as complete.");
        }

        // --- Wait for writer to drain queue.
        await databaseWriterTask;
        // If Stop() happened, report cancellation now that data is safely persisted.
        if (_stopRequested)
        {
            // The writer has already been awaited, so rows enumerated before Stop() are either
            // written or counted as lost before cancellation is reported.
            throw new OperationCanceledException(_token);
        }

        // --- Wait for monitor
        await monitorTask;

        _fileScanResult.UpdateScanStatus(null);

        if (_fileScanResult.SnapshotDirectoriesSkipped > 0)
            _logger.Information("Snapshot folders skipped (not scanned): {Count:n0}", _fileScanResult.SnapshotDirectoriesSkipped);

        overallSw.Stop();
        var filesPerSec = overallSw.Elapsed.TotalSeconds > 0
            ? _fileScanResult.TotalFiles / overallSw.Elapsed.TotalSeconds
            : 0;

        _logger.Information(
            "SUMMARY {Root}: {Dirs:n0} dirs  {Files:n0} files  {GiB:F2} GiB  {Secs:n1}s  ({Fps:n0} files/s)",
            rootPath,
            _fileScanResult.TotalDirectories,
            _fileScanResult.TotalFiles,
            _fileScanResult.TotalDataGiB,
            overallSw.Elapsed.TotalSeconds,
            filesPerSec);
    }
    catch (Exception ex)
    {
        // Stop writer immediately unless Stop() requested (StopFlushDeadline timer handles that).
        _cts.Cancel();
        // On Stop() the writer keeps its delayed cancellation from OnStopRequested so it can
        // flush. Any other failure stops it at once.
        if (!_stopRequested)
            _writerCts.Cancel();

        try
        {
            // Each task is awaited in its own try, so a failure in the monitor, walkers or writer
            // cannot hide the original exception.
            await monitorTask;
        }
        catch (OperationCanceledException)
        {
            // Expected while propagating the original failure or completing scan shutdown.
        }
        catch (Exception monitorException)
        {
            _logger.Error(monitorException, "Directory monitor faulted while handling scan failure; preserving original exception.");
        }

        try
        {
            await Task.WhenAll(dirWalkerTasks);
        }
        catch (Exception)
        {
            // The original exception is reported below.
        }

        // Only on Stop() is the scanned-file queue closed here. The writer then leaves its loop
        // when the queue empties, or when the flush deadline cancels it.
        if (_stopRequested && !scannedFiles.IsAddingCompleted)
        {
            // Close scanned-file queue on Stop() so writer can stop after flush timer.
            scannedFiles.CompleteAdding();
        }

        try
        {
            await databaseWriterTask;
        }
        catch (Exception)
        {
            // The original exception is reported below.
        }

        // Throw cancellation only after data is safely persisted.
        if (_stopRequested && _writerFailure is null)
        {
            // Rows still sitting in the queue plus rows from a final batch that failed after
            // cancellation. Both were enumerated but never saved.
            var lost = scannedFiles.Count + Volatile.Read(in _rowsLostOnCancel);
            if (lost > 0)
            {
                _logger.Warning("Scan of {Root} stopped: {Unsaved:n0} rows enumerated before Stop were not saved within {Deadline:n0}s; {Saved:n0} rows were saved.",
                                rootPath, lost, StopFlushDeadline.TotalSeconds, _fileScanResult.TotalInserted);
            }
            else
            {
                _logger.Information("Scan of {Root} stopped: all {Saved:n0} rows enumerated before Stop were saved.",
                                    rootPath, _fileScanResult.TotalInserted);
            }

            // The original exception is kept as the inner exception, so the cause of the shutdown
            // stays visible to the caller.
            throw new OperationCanceledException("The scan was stopped.", ex, _token);
        }

        _logger.Error("Error during directory scan: " + ex.Message);
        _logger.Error("Stack trace: " + ex.StackTrace);
        // A writer failure cancels the scan through _cts, so the exception caught here is often
        // only an OperationCanceledException. The writer's own exception is rethrown with its
        // original stack so it becomes the reported failure.
        if (_writerFailure is { } writerFailure)
        {
            // When there is no writer failure and no stop, the exception is logged here and the
            // method falls through to return the partial result.
            ExceptionDispatchInfo.Capture(writerFailure).Throw();
        }
    }
    finally
    {
        // Publish the terminal queue depths.
        try
        {
            // The terminal sample is taken in finally so it is published on every path, including
            // a rethrow.
            BacklogMonitor.ScanEnded(TakeBacklogSample(dirQueue.Count, scannedFiles.Count));
        }
        catch (Exception ex) { _logger.Debug(ex, "Backlog check failed while the scan ended; ignored."); }

        // --- Dispose queues to release their collections contents  ---
        dirQueue.Dispose();
        // Disposing the queues releases their contents. By this point no task is still adding to
        // or taking from them.
        scannedFiles.Dispose();

        var memBefore = GC.GetTotalMemory(false) / 1048576;
        // A blocking, compacting, aggressive full collection returns the memory of the two large
        // queues right after they are disposed. The before and after figures are logged in MB.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
        var memAfter = GC.GetTotalMemory(false) / 1048576;
        _logger.Information("Queue disposal + GC: {MemBefore} MB → {MemAfter} MB (freed {MemFreed} MB)",
                           memBefore, memAfter, memBefore - memAfter);
        
        _logger.Debug("[ScanDirectoryAsync] Finally done. CurrentCount={CurrentCount} (not disposing yet).", 
            _countdownEvent.CurrentCount);
    }

    // Return the fully populated FileScanResult
    return _fileScanResult;
}
#endregion

#region Enque Dir
private void SafeEnqueueDir(
    BlockingCollection<(string Path, int Depth, int AttemptCount)> dirQueue,
    (string Path, int Depth, int AttemptCount) item,
    BlockingCollection<ScannedFileInfo> scannedFiles,
    CancellationToken token)
{
    // Never block forever on a stuck consumer: on a full queue enumerate on the spot, with the
    // walker's depth limit.
    if (!dirQueue.TryAdd(item, 0, token))
    {
        try
        {
            _fileScanResult.UpdateMaxDepth(item.Depth);
            if (item.Depth >= MaxDepth)
                TaskLogOnlyEvents.TaskLogOnly(_logger).Warning(
                    $"Max depth of {item.Depth} reached for directory: {item.Path}. Skipping further traversal.");
            else
                EnumerateDirectory(item.Path, item.Depth, item.AttemptCount,
                                   dirQueue, scannedFiles, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Shutdown: the caller's enumeration loop observes the cancellation.
        }
        finally
        {
            // Balance the caller's AddCount on every exit path / directory exactly once.
            _countdownEvent.Signal();
        }
    }
}
#endregion

#region Enumerate Dir
/// <summary>
/// Performs a depth‑first enumeration of a single directory, posting:
/// • sub‑dirs → dirQueue  
/// • files    → scannedFiles
/// </summary>
private void EnumerateDirectory(
    string dir,
    int depth,
    int attemptCount,
    BlockingCollection<(string Path, int Depth, int AttemptCount)> dirQueue,
    BlockingCollection<ScannedFileInfo> scannedFiles,
    CancellationToken token)
{
    var totalStopwatch = Stopwatch.StartNew();
    var enumerationStopwatch = new Stopwatch();
    var entryCount = 0;
    var totalBytes = 0L;
    var isFirstEntry = true;
    var timeToFirstEntry = 0.0;
    var filesCount = 0;
    var dirCount = 0;
    var handedOn = 0;
    // A retry lists the directory again in the same order and skips what its failed attempt handed on.
    var alreadyHandedOn = attemptCount > 0 && _entriesHandedOnBeforeRetry.TryRemove(dir, out var earlier) ? earlier : 0;

    try
    {
        enumerationStopwatch.Start();

        // Enumerate entries on demand (no upfront EnumerateFileSystemEntries / FileSystemEntry.Copy allocations).
        var entries = new FileSystemEnumerable<ScannedFileInfo>(
            dir,
            (ref FileSystemEntry entry) =>
            {
                if (isFirstEntry)
                {
                    timeToFirstEntry = enumerationStopwatch.Elapsed.TotalMilliseconds;
                    isFirstEntry = false;
                }

                entryCount++;
                return GetFileInfoFromEntry(ref entry);
            },
            new EnumerationOptions
            {
                RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.None,
                // Must never be true, or we silently skip corrupted sub-dirs/files.
                IgnoreInaccessible = false,
                ReturnSpecialDirectories = false
            });

        foreach (var fileInfo in entries)
        {
            token.ThrowIfCancellationRequested();
            if (handedOn++ < alreadyHandedOn)
                continue;
            totalBytes += fileInfo.FileSize ?? 0;

            if (fileInfo.IsDirectory)
            {
                dirCount++;

                // Snapshot directories
                if (!IncludeSnapshotDirectories
                    && SnapshotDirectoryPolicy.IsSnapshotDirectoryName(Path.GetFileName(fileInfo.FullPath)))
                {
                    SkipSnapshotDirectory(fileInfo, scannedFiles, token);
                    continue;
                }

                // We want to process:
                // 1. Regular directories (not reparse points)
                // 2. Reparse point directories that we resolve and the traversal guard admits
                var shouldEnqueue = !fileInfo.IsReparsePoint || // Regular directory
                    (fileInfo.IsReparsePoint &&
                     !string.IsNullOrEmpty(fileInfo.LinkTarget) && 
                     !fileInfo.LinkTarget.StartsWith("[") &&
                     IsLinkTraversalAllowed(fileInfo.FullPath, depth + 1)); // Resolved reparse point (DFS, etc.)

                // Dedup guard: never descend into a directory that was already
                // walked through a followed link, so its subtree is counted once.
                if (!fileInfo.IsReparsePoint && _reparseTraversalGuard is {
                    // The check covers plain directories only, and only after some link has been
                    // followed. A folder already reached through a followed link is not walked a
                    // second time, so its files are counted once.
                    HasFollowedLinks: true } reparseGuard &&
                    reparseGuard.IsWalkedThroughAnotherLink(fileInfo.FullPath))
                {
                    _logger.Debug(
                        "Not descending into '{Path}': already walked through another directory link",
                        fileInfo.FullPath);
                    continue;
                }

                // Non-followed reparse point directories go to the scan result as plain rows.
                if (!fileInfo.IsReparsePoint || shouldEnqueue)
                {
                    var incrementedSignal = false;
                    try
                    {
                        // Ensure we keep track of this sub-directory
                        _countdownEvent.AddCount();
                        incrementedSignal = true;

                        // Enqueue the sub-directory for further scanning (depth+1, attemptCount=0)
                        SafeEnqueueDir(dirQueue, (fileInfo.FullPath, depth + 1, 0), scannedFiles, token);

                        // Let the scan result know a new directory has been discovered
                        _fileScanResult.AddDirectory();
                        }
                    catch (Exception enqueueException)
                    {
                        if (enqueueException is not OperationCanceledException)
                        {
                            _logger.Warning("Error adding directory to queue: " + enqueueException.Message);
                        }
                        // Decrement if we added to countdown but never scanned it.
                        if (incrementedSignal)
                            try { _countdownEvent.Signal(); }
                            catch (InvalidOperationException ex)
                            {
                                _logger.Error("Error signaling CountdownEvent during exception handling: " + ex.Message);
                            }

                        // Shutdown while blocked on a full queue is cancellation, not a per-directory failure.
                        if (enqueueException is OperationCanceledException)
                        {
                            // Cancellation rethrows to the filter in EnumerateDirectory and then
                            // to the walker. Other enqueue errors cost only this one subdirectory.
                            throw;
                        }
                    }
                    // Enqueued directories are counted through AddDirectory and never written as
                    // rows of their own. Only link directories that are not followed fall through
                    // to HandleSkippedReparsePointDirectory below.
                    continue;
                }

                HandleSkippedReparsePointDirectory(fileInfo, scannedFiles, token);
            }
            else
            {
                // It's a file: add ScannedFileInfo directly to the scannedFiles queue,
                // with a timeout in case the downstream processing is slow.
                filesCount++;
                try
                {

                    AddToScanQueue(scannedFiles, fileInfo, token);

                    _fileScanResult.AddFile(fileInfo.FileSize ?? 0);
                }
                catch (InvalidOperationException ex)
                {
                    // AddFile runs only after the row is queued, so TotalFiles counts files that
                    // reached the writer's queue.
                    _logger.Warning("scannedFiles collection has been completed. Cannot add file '" + fileInfo.FullPath + "'. Exception: " + ex.Message);
                }
            }
        }

        enumerationStopwatch.Stop();
        // Despite the name, this holds the enumeration's elapsed milliseconds.
        var entriesPerSecond = enumerationStopwatch.Elapsed.TotalMilliseconds;

        _fileScanResult.AddDetailedDirectoryLatencyMeasurement(
            depth,
            entryCount,
            entriesPerSecond,
            0, // timeToFirstSubdirectory not applicable with FileSystemEnumerable
            timeToFirstEntry,
            filesCount,
            dirCount,
            totalBytes);
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
        // Cancellation passes through unrecorded, so a stopped scan does not mark directories as
        // failed.
        throw;
    }
    catch (Exception ex)
    {
        // Every non-cancellation failure of this directory, including one partway through
        // enumeration, goes to the retry-or-omit decision. Entries queued before the failure stay
        // queued, and a retry skips them.
        _entriesHandedOnBeforeRetry[dir] = Math.Max(handedOn, alreadyHandedOn);
        HandleEnumerationFailure(dirQueue, dir, depth, attemptCount, ex, token);
    }
}
#endregion

#region MonitorProgress
private async Task MonitorProgress(
    BlockingCollection<(string Path, int Depth, int AttemptCount)> dirQueue,
    BlockingCollection<ScannedFileInfo> scannedFiles,
    CancellationToken token)
{
    long lastLoggedFileCount = 0;

    long prevDirTotal = 0;
    long prevFileTotal = 0;
    var windowStopwatch = Stopwatch.StartNew();

    // ------------------------------------------------------------------
    // Core monitor loop
    // ------------------------------------------------------------------
    while ((!dirQueue.IsCompleted || !scannedFiles.IsCompleted) && !token.IsCancellationRequested)
    {
        var totalMem = GC.GetTotalMemory(false);
        var memUsed = totalMem / 1048576;
        var dirQueueCount = dirQueue.Count;
        var fileQueueCount = scannedFiles.Count;

        if (dirQueueCount > 0 || fileQueueCount > 0 ||
            _fileScanResult.TotalFiles != prevFileTotal ||
            _fileScanResult.TotalDirectories != prevDirTotal)
        {
            // Activity means queued work or a change in totals compared with the last throughput
            // window. The values compared are window values, not per-pass ones.
            _lastActivityUtc = DateTime.UtcNow;
        }

        if (totalMem > _peakMemoryUsedBytes) _peakMemoryUsedBytes = totalMem;
        if (dirQueueCount > _peakDirQueueCount) _peakDirQueueCount = dirQueueCount;
        if (fileQueueCount > _peakFileQueueCount) _peakFileQueueCount = fileQueueCount;

        _progressLog.Information("DirQueue={DirCount}/{MaxDirCap} (~{DirQueuePercent:F1}% full, peak={PeakDirCount}), ~DirQueueMem={DirQueueMem:F1} MB, ScannedFiles={ScanCount} (peak={PeakScanCount}), ~FileQueueMem={FileQueueMem:F1} MB, TotalDirs={TotalDirs}, TotalFiles={TotalFiles}, FailedFiles={FailedFiles}, GC_MemUsed={MemUsed} MB (peak={PeakMemUsed} MB), TotalDataGiB={TotalDataGiB:F2}",
            dirQueueCount,
            _dirQueueCap,
            dirQueueCount * 100.0 / _dirQueueCap,
            _peakDirQueueCount,
            dirQueueCount * 0.0002,
            fileQueueCount,
            _peakFileQueueCount,
            fileQueueCount * 0.00035,
            _fileScanResult.TotalDirectories,
            _fileScanResult.TotalFiles,
            _fileScanResult.TotalOmitted,
            memUsed,
            _peakMemoryUsedBytes / 1048576,
            _fileScanResult.TotalDataGiB);

        // Reduce the same info as above to debug 
        _progressLog.Debug(
            "Scan Δ: {GiB:F2} GiB  Dir={Dirs:n0}  Files={Files:n0}  Fail={Fail:n0}",
            _fileScanResult.TotalDataGiB,
            _fileScanResult.TotalDirectories,
            _fileScanResult.TotalFiles,
            _fileScanResult.TotalOmitted);

        // Update status transitions if needed
        _fileScanResult.UpdateScanStatus(null);

        // Backlog sampling
        BacklogMonitor.Observe(TakeBacklogSample(dirQueueCount, fileQueueCount));

        // A milestone line is logged each time at least 1,000,000 more files have been counted
        // since the last one.
        if (_fileScanResult.TotalFiles - lastLoggedFileCount >= 1_000_000)
        {
            _logger.Information(
                "Processed {FileCount:N0} files so far (Estimated total size: {TotalSizeGiB:F2} GiB)",
                _fileScanResult.TotalFiles,
                _fileScanResult.TotalDataGiB);

            lastLoggedFileCount = _fileScanResult.TotalFiles;
        }

        if (windowStopwatch.Elapsed.TotalSeconds >= ThroughputWindowSec)
        {
            var deltaFiles = _fileScanResult.TotalFiles - prevFileTotal;
            var deltaDirs = _fileScanResult.TotalDirectories - prevDirTotal;

            var seconds = windowStopwatch.Elapsed.TotalSeconds;
            // Rates are computed over the real elapsed window, which can run a little past 10 s,
            // rather than over a fixed 10.
            var filesPerSec = deltaFiles / seconds;
            var dirsPerSec = deltaDirs / seconds;

            _logger.Information(
                "10‑s throughput ⇒ {Fps:n0} files/s, {Dps:n0} dirs/s",
                filesPerSec,
                dirsPerSec);

            // Reset for next window
            prevFileTotal = _fileScanResult.TotalFiles;
            prevDirTotal = _fileScanResult.TotalDirectories;
            windowStopwatch.Restart();
        }

        // WATCHDOG: If no throughput for 120 s, force CountdownEvent to zero
        if ((DateTime.UtcNow - _lastActivityUtc) >= _stallTimeout
            && _countdownEvent.CurrentCount > 0
            && dirQueueCount == 0
            && fileQueueCount == 0)
        {
            _logger.Error("WATCHDOG_TRIGGER: forcing scan completion. CurrentCount={Count}", 
                _countdownEvent.CurrentCount);
            
            // This watchdog runs only after 120 s with no activity, both queues empty and the
            // count still above zero. It forces the count to zero so the completion task closes
            // dirQueue and the scan can finish.
            while (_countdownEvent.CurrentCount > 0)
            {
                _countdownEvent.Signal();
            }
        }

        // The delay is created before the pass counter increments. A test that waits on
        // MonitorPasses can then advance the TimeProvider knowing the delay exists.
        var delay = Task.Delay(TimeSpan.FromMilliseconds(MonitorProgressIntervalMs), TimeProvider, token);
        Interlocked.Increment(ref _monitorPasses);
        await delay;
    }
}
#endregion

#region Backlog monitoring (see ScanBacklogMonitor) 
    /// <summary>
    /// Lazy creation guarded against both call sites racing.
    /// </summary>
    internal ScanBacklogMonitor BacklogMonitor => LazyInitializer.EnsureInitialized(ref _backlogMonitor,
        () => new ScanBacklogMonitor(_logger, TimeProvider, _fileQueueCap, _dirQueueCap));

    internal int MonitorPasses => Volatile.Read(in _monitorPasses);

    private ScanBacklogMonitor.Sample TakeBacklogSample(int dirQueueDepth, int fileQueueDepth)
        => new(fileQueueDepth, dirQueueDepth,
               _fileScanResult.TotalInserted, _fileScanResult.TotalFiles, _fileScanResult.TotalDirectories,
                _fileScanResult.TotalBytes, ScanQueueAddTimeouts);

    /// <summary>
    /// Test entry to the production progress path with short, fake queues.
    /// Stops on cancellation or IsCompleted.
    /// </summary>
    internal Task RunProgressMonitorForTestAsync(
        BlockingCollection<(string Path, int Depth, int AttemptCount)> dirQueue,
        BlockingCollection<ScannedFileInfo> scannedFiles,
        CancellationToken token)
        => MonitorProgress(dirQueue, scannedFiles, token);
#endregion

#region Walk Directories, Write DB, Retry
private void WalkDirectories(
    BlockingCollection<(string Path, int Depth, int AttemptCount)> dirQueue,
    BlockingCollection<ScannedFileInfo> scannedFiles,
    CancellationToken token)
{
    var dirsProcessed = 0;
    try
    {
        foreach (var (currentDir, currentDepth, attemptCount) in dirQueue.GetConsumingEnumerable(token))
        {
            dirsProcessed++;
            _fileScanResult.UpdateMaxDepth(currentDepth);
            try
            {
                // Skip traversal if depth exceeds maximum, preventing stack overflow.
                if (currentDepth >= MaxDepth)
                {
                    TaskLogOnlyEvents.TaskLogOnly(_logger).Warning(
                        $"Max depth of {currentDepth} reached for directory: {currentDir}. " +
                        $"Skipping further traversal.");
                    continue;
                }

                // Enumerate this directory’s entries and post to queues
                EnumerateDirectory(currentDir, currentDepth, attemptCount, dirQueue, scannedFiles, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(
                    $"Unexpected error processing directory '{currentDir}': {ex.Message}\n" +
                    $"Stack Trace: {ex.StackTrace}");
                // One unexpected error loses only this directory, and the walker continues with
                // the next item.
                _fileScanResult.AddOmitted(currentDir, $"Unexpected error: {ex.Message}");
            }
            finally
            {
                // Signal exactly once per dequeued directory (every exit path).
                try { _countdownEvent.Signal(); }
                catch (InvalidOperationException ex)
                {
                    _logger.Error("Error signaling CountdownEvent: " + ex.Message);
                }
            }
        }
    }
    catch (OperationCanceledException)
    {
        _logger.Information("Directory processing was canceled.");
    }
    catch (Exception ex)
    {
        _logger.Error(
            $"Unexpected error in directory walker: {ex.Message}\n" +
            $"Stack Trace: {ex.StackTrace}");
    }
    finally
    {
        _logger.Information($"WalkDirectories task completed. Total directories processed: {dirsProcessed}");
    }
}

/// <summary>
/// Checks whether a reparse-point directory may be traversed.
/// Allows it on a guard failure (never masks the scan); blocks it when the traversal guard rejects it.
/// </summary>
private bool IsLinkTraversalAllowed(string linkPath, int linkDepth)
{
    var guard = _reparseTraversalGuard;
    // With no guard the link is allowed. At depth 150 or more it is also allowed because the
    // walker drops it at MaxDepth anyway, so the guard is not consulted for it.
    if (guard is null || linkDepth >= MaxDepth)
    {
        // Without the loop guard the depth-MaxDepth cap still bounds nesting per path.
        return true;
    }

    string? decision;
    try
    {
        if (guard.TryAdmit(linkPath, out decision))
        {
            return true;
        }
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
        // Never fail a scan over the safety guard itself.
        _logger.Debug(ex, "Traversal guard failed for directory link '{Path}'; following it as before", linkPath);
        // A guard error lets the link be followed, so a fault in the guard never removes data from
        // the scan.
        return true;
    }

    _logger.Debug("Not following directory link '{Path}': {Reason}", linkPath, decision);
    return false;
}

private void SkipSnapshotDirectory(ScannedFileInfo fileInfo, BlockingCollection<ScannedFileInfo> scannedFiles, CancellationToken token)
{
    // The return value gates the warning, so the user is told about snapshot folders without
    // repeating it for every one. A reparse-point snapshot is not counted as a directory. It still
    // gets its link row below.
    if (_fileScanResult.AddSkippedSnapshotDirectory(fileInfo.FullPath, countAsDirectory: !fileInfo.IsReparsePoint, token))
        _logger.Warning("Found a snapshot folder named '{Name}'. Snapshot folders are not scanned; set {Variable}=1 to include them.",
            Path.GetFileName(fileInfo.FullPath),
            "TELDEVIA_FILE_SCAN_INCLUDE_SNAPSHOTS");

    _logger.Debug("Not descending into '{Path}': snapshot folder", fileInfo.FullPath);

    if (fileInfo.IsReparsePoint)
        HandleSkippedReparsePointDirectory(fileInfo, scannedFiles, token);
}

private void HandleSkippedReparsePointDirectory(
    ScannedFileInfo fileInfo,
    BlockingCollection<ScannedFileInfo> scannedFiles,
    CancellationToken token)
{
    // Not-followed link directories are not descended into; the tagged row still
    // persists, so cloud tiering stays visible.
    var relativePath = Path.GetRelativePath(fileInfo.RootPath ?? string.Empty, fileInfo.FullPath);

    var reparseFileInfo = new ScannedFileInfo
    {
        RootPath = fileInfo.RootPath,
        RelativePath = relativePath,
        FileName = string.Empty,
        FileExtension = string.Empty,
        FileSize = 0,
        CreationDate = fileInfo.CreationDate,
        LastAccessDate = fileInfo.LastAccessDate,
        LastWriteDate = fileInfo.LastWriteDate,
        Attributes = fileInfo.Attributes,
        Owner = fileInfo.Owner,
        ReadFailure = false,
        ErrorCode = 0,
        IsDirectory = fileInfo.IsDirectory,
        FullPath = fileInfo.FullPath,
        IsReparsePoint = fileInfo.IsReparsePoint,
        LinkTarget = fileInfo.LinkTarget ?? string.Empty,
        ReparseTag = fileInfo.ReparseTag,
        ReparseCategory = fileInfo.ReparseCategory,
        WouldTriggerRecall = fileInfo.WouldTriggerRecall
    };

    try
    {
        AddToScanQueue(scannedFiles, reparseFileInfo, token);
        _fileScanResult.AddLinkDirectoryRow();
    }
    catch (InvalidOperationException ex)
    {
        _logger.Warning("Scanned files collection has been marked as complete. Cannot add skipped directory '" + fileInfo.FullPath + "'. Exception: " + ex.Message);
    }
}

private void AddToScanQueue(
    BlockingCollection<ScannedFileInfo> scannedFiles,
    ScannedFileInfo item,
    CancellationToken token)
{
    var warnedStall = false;
    // Each TryAdd waits up to ScanQueueAddTimeoutMs and the loop repeats until the row is
    // accepted. Only cancellation, through the OperationCanceledException from TryAdd, or a
    // completed queue ends the wait.
    while (!scannedFiles.TryAdd(item, ScanQueueAddTimeoutMs, token))
    {
        // Every timed-out attempt is counted for backlog sampling, even though only the first one
        // per row is logged.
        Interlocked.Increment(ref _scanQueueAddTimeouts);
        if (!warnedStall)
        {
            _logger.Warning("scannedFiles full >30 s, pausing enumeration until the database writer catches up");
            warnedStall = true;
        }
    }
}

internal int ScanQueueAddTimeouts => Volatile.Read(in _scanQueueAddTimeouts);

private void DatabaseWriterLoop(BlockingCollection<ScannedFileInfo> scannedFiles, CancellationToken token)
{
    try
    {
        RunDatabaseWriter(scannedFiles, token);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
        // The failure is recorded before _cts is cancelled. When the cancellation surfaces in
        // ScanDirectoryAsync, _writerFailure is already set and is rethrown instead of reporting a
        // stop.
        _writerFailure = ex;
        _cts.Cancel();
        throw;
    }
}

internal void RunDatabaseWriter(BlockingCollection<ScannedFileInfo> scannedFiles, CancellationToken token)
{
    using var connection = new DuckDBConnection(_connectionString);
    // The list is allocated once with the batch size as its capacity and reused after each Clear.
    var batch = new List<ScannedFileInfo>(_batchSize);

    try
    {
        connection.Open();

        // The writer runs on _writerCts, separate from the walkers' token, so it keeps draining
        // after the walkers are cancelled by Stop().
        foreach (var item in scannedFiles.GetConsumingEnumerable(token))
        {
            batch.Add(item);
            // A batch size of zero or less makes every single row a batch.
            if (batch.Count >= _batchSize)
            {
                // A batch is written only when full. Example: with a batch size of 10,000, row
                // 10,000 triggers the write and rows 10,001 onward start the next batch.
                ProcessBatchWithRetry(connection, batch);
                batch.Clear();
            }
        }

        // The last, partial batch is written after the queue is closed and empty.
        if (batch.Count > 0)
            ProcessBatchWithRetry(connection, batch);

        _logger.Information($"Completed inserting all {_fileScanResult.TotalInserted} records into the database");
    }
    catch (OperationCanceledException)
    {
        // Best effort: insert any remaining rows.
        if (batch.Count > 0 && connection.State == ConnectionState.Open)
        {
            try { ProcessBatchWithRetry(connection, batch); }
            catch (Exception ex)
            {
                // These rows are added to the count of unsaved rows that ScanDirectoryAsync
                // reports after Stop().
                Interlocked.Add(ref _rowsLostOnCancel, batch.Count);
                _logger.Warning($"Could not write the last {batch.Count} rows after cancellation: {ex.Message}");
            }
        }
        _logger.Information("Database writer canceled.");
    }
    catch (Exception ex)
    {
        _logger.Error("Error during database operation: " + ex.Message);
        throw;
    }
    finally
    {
        // The connection is closed on every path, including after a rethrown database error.
        if (connection.State == ConnectionState.Open)
            connection.Close();
    }
}



private void EnsureSufficientDiskSpace() 
{
    try
    {
        // Resolve the path of the database file from the connection string.
        var databasePath = new FileInfo(
            _connectionString.Replace("Data Source=", ""));

        databasePath.Refresh();

        // Get the drive that the database file is on
        var drive = new DriveInfo(databasePath.Directory!.Root.FullName);

        // 512 << 20 = 536,870,912 bytes.
        const long minFreeBytes = 512L << 20; // 512 MB headroom.
        if (drive.AvailableFreeSpace < minFreeBytes)
            throw new IOException(
                $"Only {drive.AvailableFreeSpace / 1024 / 1024} MB free on {drive.Name}; aborting to avoid corrupt DB.");
    }
    catch (IOException)
    {
        // Do not swallow — let this bubble up so the caller sees it.
        throw;
    }
    catch (Exception ex)
    {
        // Permission / path-parse issues – warn but don't abort.
        _logger.Warning("Unable to check disk space for database: " + ex.Message);
    }
}


private void ProcessBatchWithRetry(DuckDBConnection connection, List<ScannedFileInfo> batch)
    {
        const int maxAttempts = 3;
        // Disk space is checked once per batch, before the first attempt. The retries do not check
        // it again.
        EnsureSufficientDiskSpace();
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // The same list is retried because ProcessBatch clears it only after a commit.
                // Rollback removes the partial rows of a failed attempt, so a retry does not write
                // duplicates.
                ProcessBatch(connection, batch);
                break;              // ✅ success
            }
            catch (Exception ex)
            {
                // Attempts 1 and 2 log a warning and retry at once, with no delay. Attempt 3 fails
                // the scan.
                if (attempt == maxAttempts)
                {
                    _logger.Error($"Batch insert failed after {maxAttempts} attempts. Last error: {ex.Message}");
                    // After the third failure this exception ends the writer. DatabaseWriterLoop
                    // then records it and cancels the scan.
                    throw new Exception($"Fatal: Unable to write batch to the database after {maxAttempts} attempts. Failing scan.", ex);
                }

                _logger.Warning($"Batch insert attempt {attempt} failed: {ex.Message}. Retrying...");
            }
        }
    }


    private void ProcessBatch(DuckDBConnection connection, List<ScannedFileInfo> batch)
    {
        using var transaction = connection.BeginTransaction();
        try
        {
            // File rows and reparse detail rows share one transaction, so a batch commits both or
            // neither.
            InsertBatch(connection, CollectionsMarshal.AsSpan(batch));

            // Collect reparse point details
            var reparseDetails = batch
                .Where(f => f.IsReparsePoint && f.ReparseTag.HasValue)
                .Select(f => ReparsePointDetail.FromScannedFileInfo(_scanId, f))
                .ToList();

            if (reparseDetails.Any())
            {
                InsertReparseDetails(connection, reparseDetails);
            }

            transaction.Commit();
            var processedCount = batch.Count;
            // The list is cleared only after the commit, which is what lets callers see the batch
            // as written.
            batch.Clear();

            // Totals grow only after a commit, so TotalInserted never counts rolled-back rows.
            _fileScanResult.AddBatch(processedCount);
        }
        catch
        {
            // Rollback runs before the exception reaches the retry loop, so the next attempt
            // starts with no partial rows.
            transaction.Rollback();
            throw;
        }
    }

    private void InsertReparseDetails(DuckDBConnection connection, List<ReparsePointDetail> details)
    {
        // The appender is closed after all rows, so its rows are flushed inside the open
        // transaction before the commit.
        using var appender = connection.CreateAppender("reparse_point_details");

        foreach (var detail in details)
        {
            try
            {
                appender.CreateRow()
                    .AppendValue(detail.ScanId)
                    .AppendValue(detail.RootPath)
                    .AppendValue(detail.RelativePath)
                    .AppendValue(detail.FileName)
                    .AppendValue(detail.FileExtension)
                    .AppendValue(detail.ReparseTagName)
                    .AppendValue(detail.LinkResolutionMs)
                    .AppendValue(detail.LinkDepth)
                    .AppendValue(detail.ChainPaths)
                    .AppendValue(detail.FinalTarget)
                    .AppendValue(detail.TargetServer)
                    .AppendValue(detail.TargetShare)
                    .AppendValue(detail.IsDfsLink)
                    .AppendValue(detail.IsCloudStub)
                    .AppendValue(detail.IsNasJunction)
                    .AppendValue(detail.ReparseErrorCode)
                    .AppendValue(detail.ReparseErrorMsg)
                    .EndRow();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error inserting reparse detail for '{Path}'", Path.Combine(detail.RootPath, detail.RelativePath, detail.FileName));
            }
        }

        appender.Close();
    }

    /// <summary>
    /// Sanitizes Unicode characters to prevent invalid Unicode errors in DuckDB.
    /// Optimized for the hot path using stack allocation and ArrayPool.
    /// </summary>
    private string SanitizeUnicode(ReadOnlySpan<char> inputSpan, string fieldName)
    {
        // An empty input returns an empty string and logs nothing.
        if (inputSpan.IsEmpty) return string.Empty;

        // Use stackalloc for small strings (the vast majority of filenames/paths)
        const int stackallocLimit = 128;
        // 128 chars cover most names without heap use. Longer input rents a pooled array of at
        // least the input length.
        Span<char> sanitizedSpan = stackalloc char[stackallocLimit];
        char[]? rentedArray = null;

        try
        {
            if (inputSpan.Length > stackallocLimit)
            {
                rentedArray = ArrayPool<char>.Shared.Rent(inputSpan.Length);
                sanitizedSpan = rentedArray.AsSpan();
            }

            int sanitizedIndex = 0;
            int i = 0;
            while (i < inputSpan.Length)
            {
                // The output never grows. Each valid rune writes as many chars as it consumed, and
                // each invalid char becomes exactly one U+FFFD. A buffer of the input length is
                // therefore enough.
                if (Rune.DecodeFromUtf16(inputSpan.Slice(i), out Rune rune, out int charsConsumed) == OperationStatus.Done)
                {
                    // Control characters other than whitespace are dropped. Tab and newline are
                    // whitespace, so they are kept.
                    if (!char.IsControl((char)rune.Value) || char.IsWhiteSpace((char)rune.Value))
                    {
                        if (rune.Utf16SequenceLength == 1)
                        {
                            sanitizedSpan[sanitizedIndex++] = (char)rune.Value;
                        }
                        else
                        {
                            rune.EncodeToUtf16(sanitizedSpan.Slice(sanitizedIndex));
                            sanitizedIndex += rune.Utf16SequenceLength;
                        }
                    }
                    i += charsConsumed;
                    continue;
                }

                // Invalid sequence: Replace this single char with replacement char
                sanitizedSpan[sanitizedIndex++] = '\uFFFD';
                i++;
            }

            // When nothing changed, the original text is returned without copying from the
            // buffer. Only a shorter result is logged as sanitized.
            if (sanitizedSpan[..sanitizedIndex].SequenceEqual(inputSpan))
                return inputSpan.ToString();

            var result = new string(sanitizedSpan[..sanitizedIndex]);
            if (sanitizedIndex != inputSpan.Length)
            {
                _logger.Warning($"Sanitized invalid Unicode characters in field '{fieldName}': Original length = {inputSpan.Length}, Sanitized length = {sanitizedIndex}");
            }
            return result;
        }
        finally
        {
            if (rentedArray != null)
            {
                // The rented array is returned on every path, including exceptions.
                ArrayPool<char>.Shared.Return(rentedArray);
            }
        }
    }

    /// <summary>
    /// Creates a ScannedFileInfo from a raw <see cref="FileSystemEntry"/>, reading the file
    /// metadata with spans to keep allocations low.
    /// </summary>
    private ScannedFileInfo GetFileInfoFromEntry(ref FileSystemEntry entry)
    {
        try
        {
            // 1. Full path
            var fullPathSpan = entry.ToFullPath().AsSpan();

            // 2. Root (zero‑copy)
            var rootSpan = Path.GetPathRoot(fullPathSpan);
            // An empty root means Path.GetPathRoot could not parse the path, and the entry is
            // turned into an error row below.
            if (rootSpan.IsEmpty)
            {
                _logger.Error("Unable to determine root path for " + fullPathSpan.ToString());
                // The throw is caught below and turned into an error row, so one odd path does not
                // end the directory's enumeration.
                throw new InvalidOperationException("Unable to determine root path for " + fullPathSpan.ToString());
            }

            // 3. Relative path (portion after root) – still zero‑copy
            var relativePathSpanAll = fullPathSpan.Slice(rootSpan.Length);

            // 3a. Relative path without filename
            var relativePathSpan = _includeRelativePath
                ? GetRelativePathSpan(relativePathSpanAll)
                : ReadOnlySpan<char>.Empty;

            // 4. Filename without extension
            var fileNameSpan = _includeFileName
                ? GetFileNameSpan(entry.FileName)
                : ReadOnlySpan<char>.Empty;

            // 5. Extension
            var extensionSpan = Path.GetExtension(entry.FileName);
            // Slice(1) drops the leading dot. Example: "report.PDF" is stored as "PDF", and a name
            // with no dot stores an empty extension.
            var extensionString = extensionSpan.IsEmpty ? string.Empty : PoolFileExtension(extensionSpan.Slice(1));

            // 6. Dates → ushort
            var stopwatchAttr = Stopwatch.StartNew(); // Dates and owner evaluation timer
            var creationDate = ConvertDateTimeToUshort(entry.CreationTimeUtc);
            var lastAccessDate = ConvertDateTimeToUshort(entry.LastAccessTimeUtc);
            var lastWriteDate = ConvertDateTimeToUshort(entry.LastWriteTimeUtc);

            // 6b. Owner (SID lookup + NetBIOS split – expensive, cached per scan)
            var owner = _includeOwnerInfo
                ? ResolveOwner(fullPathSpan, entry.Attributes)
                : string.Empty;
            stopwatchAttr.Stop();
            // This latency covers the date conversion and the owner lookup together. The owner
            // lookup dominates when it is enabled.
            _fileScanResult.AddAttributeLatencyMeasurement(stopwatchAttr.Elapsed.TotalMilliseconds);

            // 7. Reparse point detection
            var isReparsePoint = (entry.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;

            // 8. Return struct — LinkTarget stays empty; reparse metadata is
            //    filled in by PopulateReparsePointInfo below, for reparse points only.
            var fileInfo = new ScannedFileInfo
            {
                RootPath = PoolRootPath(rootSpan),
                RelativePath = _includeRelativePath ? relativePathSpan.ToString() : null,
                FileName = _includeFileName ? fileNameSpan.ToString() : null,
                FileExtension = extensionString,
                FileSize = entry.Length,
                CreationDate = creationDate,
                LastAccessDate = lastAccessDate,
                LastWriteDate = lastWriteDate,
                Attributes = entry.Attributes,
                Owner = owner,
                ReadFailure = false,
                ErrorCode = 0,
                IsDirectory = entry.IsDirectory,
                FullPath = fullPathSpan.ToString(),
                IsReparsePoint = isReparsePoint,
                LinkTarget = string.Empty
            };

            // Populate reparse point information if this is a reparse point
            if (isReparsePoint)
            {
                // Only reparse points pay for tag reads and link resolution. Other rows keep an
                // empty LinkTarget.
                PopulateReparsePointInfo(ref fileInfo, fullPathSpan);
            }

            return fileInfo;
        }
        catch (Exception ex)
        {
            // Any failure while reading one entry yields a row with ReadFailure = true and the
            // exception's HResult, so the entry is still counted.
            return CreateErrorFileInfo(entry.ToFullPath().AsSpan(), entry.IsDirectory, ex);
        }
    }

    /// <summary>
    /// Returns an interned, cached copy of the given file‑extension span.
    /// </summary>
    /// <param name="extension">Span containing the extension, e.g., "txt" <i>without</i> the leading dot.</param>
    /// <returns>The canonical (interned) extension string; an empty string if <paramref name="extension"/> is empty.</returns>
    private string PoolFileExtension(ReadOnlySpan<char> extension)
    {
        if (extension.IsEmpty)
            return string.Empty;

        string extensionString = extension.ToString();
        // The "ext:" and "root:" prefixes keep both kinds of keys apart in one cache. Size = 1
        // makes SizeLimit a count of 20,000 entries.
        return _stringCache.GetOrCreate($"ext:{extensionString}", entry =>
        {
            entry.Size = 1;
            entry.SlidingExpiration = TimeSpan.FromHours(1);
            // Interning means every row with the same extension shares one string instance across
            // the scan's large queues.
            return string.Intern(extensionString);
        })!;
    }

    /// <summary>
    /// Extracts the part of a relative path that precedes the final directory separator,
    /// i.e. the containing folder without the file‑name component.
    /// </summary>
    /// <param name="fullRelativePath">Span of a relative path (e.g. "Folder\\Sub\\File.txt").</param>
    /// <returns>Span containing just the folder portion (“Folder\Sub”); empty if the path has no parent.</returns>
    private ReadOnlySpan<char> GetRelativePathSpan(ReadOnlySpan<char> fullRelativePath)
    {
        var index = fullRelativePath.LastIndexOf(Path.DirectorySeparatorChar);
        // Example: "Folder\Sub\File.txt" gives "Folder\Sub". A file directly under the root has no
        // separator, so it gives an empty span.
        return index < 0 ? ReadOnlySpan<char>.Empty : fullRelativePath.Slice(0, index);
    }

    /// <summary>
    /// Returns the file name without its extension.
    /// </summary>
    private ReadOnlySpan<char> GetFileNameSpan(ReadOnlySpan<char> fileName)
    {
        // Get the index of the last dot that denotes an extension
        var index = fileName.LastIndexOf('.');
        // Only the last dot is split off. Example: "a.tar.gz" gives "a.tar", and ".gitignore"
        // gives an empty name.
        return index < 0 ? fileName : fileName.Slice(0, index);
    }

    // -------- 6b. string-pooling helpers for heavy-repeat columns --------
    /// <summary>
    /// Returns an interned, cached copy of the scan root path.
    /// </summary>
    /// <param name="rootPath">
    /// Span containing the drive root, e.g. "C:\" or "\\server\share\".
    /// </param>
    /// <returns>
    /// A canonical string instance (IL “interned”) for that root.  
    /// If <paramref name="rootPath"/> is empty, an empty string is returned.
    /// </returns>
    private string PoolRootPath(ReadOnlySpan<char> rootPath)
    {
        string rootPathString = rootPath.ToString();
        return _stringCache.GetOrCreate($"root:{rootPathString}", entry =>
        {
            entry.Size = 1;
            // Root entries expire an hour after last use, the same as extensions. A long scan
            // keeps hitting its few roots, so they stay cached.
            entry.SlidingExpiration = TimeSpan.FromHours(1);
            return string.Intern(rootPathString);
        })!;
    }

    /// <summary>
    /// Resolves the file’s owner; recall-on-open files are not opened and get <see cref="UnknownOwner"/>.
    /// </summary>
    /// <param name="fullPath">Full file path.</param>
    /// <param name="attributes">File attributes of the entry.</param>
    /// <returns>Owner string (from cache or freshly resolved).</returns>
    internal string ResolveOwner(ReadOnlySpan<char> fullPath, FileAttributes attributes)
    {
        // A recall-on-open file is not opened for its security descriptor, so reading the owner
        // never triggers a recall.
        return (attributes & FileAttributeRecallOnOpen) != 0
            ? UnknownOwner
            : GetFileOwnerCached(fullPath);
    }

    private string GetFileOwnerCached(ReadOnlySpan<char> fullPath)
    {
        string fullPathString;
        try
        {
            // The string is created before the hook runs, so the test hook and the cache lambda
            // see the same path.
            fullPathString = fullPath.ToString();

            // Test-only hook.
            ReparsePointManager.NativeOpenProbe?.Invoke(fullPathString);

            // 1) Get the SecurityIdentifier of the file’s owner
            var owner = new FileInfo(fullPathString)
                            .GetAccessControl(AccessControlSections.Owner)
                            .GetOwner(typeof(SecurityIdentifier));             // might throw

            // A non-SID owner gets the placeholder and is not cached.
            if (owner is not SecurityIdentifier sid)
            {
                TaskLogOnlyEvents.TaskLogOnly(_logger).Warning("Unable to retrieve SID for file: " + fullPathString);
                return UnknownOwner;
            }

            // 2) Resolve the account name once per SID
            return _ownerCache.GetOrAdd(sid, sidKey =>
            {
                // Attempt name resolution
                var accountName = ResolveSidToAccountName(sidKey);

                // If failed, cache a sentinel so we don't retry
                if (accountName == null)
                {
                    _logger.Warning("Failed to resolve SID " + sidKey.Value + " to account name");
                    // For a UNC path the fallback is "<name from GetNetBIOSName>\Unknown". Because
                    // the cache key is the SID, the first path seen for that SID decides the
                    // value.
                    if (fullPathString.StartsWith(@"\\"))
                        return GetNetBIOSName(fullPathString) + "\\Unknown";
                    // A local path with an unresolved SID caches the plain placeholder.
                    return UnknownOwner;
                }
                return accountName;
            });
        }
        catch (UnauthorizedAccessException)
        {
            // Owner failures become placeholder strings in the Owner column, and the row itself is
            // kept.
            return "Access Denied";
        }
        catch (IOException ex)
        {
            TaskLogOnlyEvents.TaskLogOnly(_logger).Warning("I/O error when retrieving owner for file '" + fullPath.ToString() + "': " + ex.Message);
            // I/O errors while reading the owner are logged only to the task log, which keeps a
            // failing share from flooding the main log.
            return "I/O Error";
        }
        catch (Exception ex)
        {
            TaskLogOnlyEvents.TaskLogOnly(_logger).Error("Unexpected error retrieving owner for file '" + fullPath.ToString() + "': " + ex.Message);
            return UnknownOwner;
        }
    }

    /// <summary>
    /// Gets the target path of a reparse point using FileInfo.LinkTarget
    /// with fallback to File.ResolveLinkTarget.
    /// </summary>
    /// <param name="path">Path to the reparse point.</param>
    /// <returns>Target path where the reparse point points to.</returns>
    private string? GetLinkTarget(string path)
    {
        try
        {
            // Null or empty input returns null without touching the file system.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // Test-only hook.
            ReparsePointManager.NativeOpenProbe?.Invoke(path);

            var fileInfo = new FileInfo(path);

            // First try the FileInfo property (most efficient)
            var target = fileInfo.LinkTarget;

            // If FileInfo doesn't have the link target, resolve the final target
            target ??= System.IO.File.ResolveLinkTarget(path, returnFinalTarget: true)?.FullName;

            return target;
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level only, because many links cannot be resolved in a
            // normal scan.
            _logger.Debug(ex, "Unable to resolve link target for {Path}.", path);
            // Return null instead of throwing to allow scanning to continue
            return null;
        }
    }

    /// <summary>
    /// Creates a ScannedFileInfo object with error information when an exception occurs while retrieving file information.
    /// </summary>
    private ScannedFileInfo CreateErrorFileInfo(ReadOnlySpan<char> path, bool isDirectory, Exception? ex = null)
    {
        // With no exception the error code is 0, even though ReadFailure is set.
        var errorCode = ex?.HResult ?? 0;
        var rootSpan = Path.GetPathRoot(path);
        var relativeSpan = path.Slice(rootSpan.Length);
        string relativePath;
        string fileName;
        string extensionString;

        if (isDirectory)
        {
            // For a directory the whole path below the root is kept as RelativePath. For a file,
            // only the folder part before the last separator is kept.
            relativePath = relativeSpan.ToString();
            fileName = string.Empty;
            extensionString = string.Empty;
        }
        else
        {
            if (_includeRelativePath)
            {
                var idx = relativeSpan.LastIndexOf(Path.DirectorySeparatorChar);
                relativePath = idx < 0 ? string.Empty : relativeSpan.Slice(0, idx).ToString();
            }
            else
            {
                relativePath = string.Empty;
            }

            fileName = _includeFileName
                ? Path.GetFileNameWithoutExtension(path).ToString()
                : string.Empty;

            var extensionSpan = Path.GetExtension(path);
            // Example: "\\srv\s\a\b.TXT" stores root "\\srv\s\", relative path "a", name "b" and
            // extension "TXT".
            extensionString = !extensionSpan.IsEmpty ? PoolFileExtension(extensionSpan[1..]) : string.Empty;
        }

        return new ScannedFileInfo
        {
            RootPath = rootSpan.ToString(),
            RelativePath = relativePath,
            FileName = fileName,
            FileExtension = extensionString,
            FileSize = 0,
            CreationDate = (ushort)0,
            LastAccessDate = (ushort)0,
            LastWriteDate = (ushort)0,
            Attributes = isDirectory ? FileAttributes.Directory : FileAttributes.Normal,
            Owner = "",
            ReadFailure = true,
            ErrorCode = errorCode,
            IsDirectory = isDirectory,
            FullPath = path.ToString(),
            LinkTarget = string.Empty 
        };
    }

    /// <summary>
    /// Converts a DateTimeOffset to a clamped ushort UTC day number.
    /// </summary>
    private static ushort ConvertDateTimeToUshort(DateTimeOffset dateTimeOffset)
        => FileAssessmentUtcDay.ToClampedDay(dateTimeOffset);

    private string GetNetBIOSName(string uncPath)
    {
        // uncPath is expected to be something like \\ServerOrDomain\something\file.txt
        var trimmed = uncPath.TrimStart('\\');
        // Example: "\\srv\share\f.txt" gives "srv". A path with no further separator keeps the
        // whole trimmed text.
        var slashIndex = trimmed.IndexOf('\\');
        if (slashIndex != -1)
        {
            trimmed = trimmed.Substring(0, slashIndex);
        }

        // Ask for the domain controller name of that server or domain
        var pBuffer = IntPtr.Zero;
        try
        {
            // An empty domain name asks for the primary domain controller of the given server or
            // domain.
            var result = NativeMethods.NetGetDCName(trimmed, string.Empty, out pBuffer);
            if (result == 0 && pBuffer != IntPtr.Zero)
            {
                // The name is copied out before NetApiBufferFree runs in finally. Any non-zero
                // result falls back to the extracted server part.
                return Marshal.PtrToStringUni(pBuffer) ?? trimmed;
            }
        }
        finally
        {
            // The buffer is freed whenever the call handed one back, success or not.
            if (pBuffer != IntPtr.Zero) NativeMethods.NetApiBufferFree(pBuffer);
        }
        // If unreachable or error, fallback to the raw portion we extracted
        return trimmed;
    }

    internal string? ResolveSidToAccountName(SecurityIdentifier sid)
    {
        // 1) Try .NET's built-in method first
        try
        {
            // Translation first, then LookupAccountSid. A null return means both failed, and the
            // caller caches its fallback.
            if (sid.Translate(typeof(NTAccount)) is NTAccount ntAccount)
            {
                _logger.Debug("Successfully translated owner SID {OwnerSid} using .NET methods: {AccountName}", sid.Value, ntAccount.Value);
                // Success is logged only at debug level, because this runs once per distinct SID.
                return ntAccount.Value;
            }
        }
        catch (IdentityNotMappedException)
        {
            _logger.Debug("Owner SID {OwnerSid} cannot be translated using .NET methods; proceeding to P/Invoke.", sid.Value);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Error translating owner SID {OwnerSid} using .NET methods.", sid.Value);
        }

        // 2) Fall back to LookupAccountSid
        try
        {
            // A null system name means the lookup runs against the local machine.
            return LookupAccountSidManaged(null, sid);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Error translating owner SID {OwnerSid} using LookupAccountSid.", sid.Value);
        }

        // A warning is logged once per SID, because the result is cached by the caller.
        _logger.Warning("All methods failed to resolve SID " + sid.Value);
        return null;
    }

    private void CloseDBConnection()
    {
        try
        {
            // Connections are opened per writer; report the state of a fresh connection object.
            using var testConnection = new DuckDBConnection(_connectionString);
            // A new connection object is not opened here, so this only reports the state of that
            // fresh object.
            if (testConnection.State == ConnectionState.Open)
            {
                testConnection.Close();
                _logger.Information("WindowsFileScanner: Database connection closed successfully during disposal.");
            }
            else
            {
                _logger.Information($"WindowsFileScanner: Database connection was already in state: {testConnection.State} during disposal.");
            }
        }
        catch (ObjectDisposedException)
        {
            // This is expected during cleanup when the connection is already disposed
            _logger.Information("WindowsFileScanner: Database connection was already disposed.");
        }
        catch (InvalidOperationException ex)
        {
            // State errors during disposal are logged and never rethrown, so Dispose completes.
            _logger.Warning("WindowsFileScanner: Unexpected database state during disposal: " + ex.Message);
        }
        catch (Exception ex)
        {
            _logger.Error("WindowsFileScanner: Error handling database connection during disposal: " + ex.GetType().Name + " - " + ex.Message);
        }
    }

protected virtual void Dispose(bool disposing)
{
    // Dispose is idempotent: after the first call every later one returns here.
    if (_disposed) return;
    if (disposing)
    {
        // Clean up managed resources
        _ownerCache?.Clear();
        // The ObjectDisposedException guards make Dispose tolerate objects that are already
        // disposed. _disposed makes repeat calls return at once.
        try { _stringCache?.Dispose(); } catch (ObjectDisposedException) { /* already disposed by shutdown sweep */ }

            // Dispose reparse point manager
            if (_reparsePointManager is not null)
            {
                // The manager is set to null after disposal, so a later Dispose does not reach it
                // again.
                _reparsePointManager.Dispose();
                _reparsePointManager = null;
            }

            // Dispose the countdown event
            try { _countdownEvent.Dispose(); } catch (ObjectDisposedException) { /* already disposed by shutdown sweep */ }

        _stopRegistration.Dispose();
        // After these sources are disposed, a late stop callback hits ObjectDisposedException.
        // OnStopRequested catches it.
        try { _cts?.Dispose(); _writerCts.Dispose(); } catch (ObjectDisposedException) { /* already disposed by shutdown sweep (cancel path) */ }

        // Close the database connection in a safer way
        CloseDBConnection();

        _logger.Information("WindowsFileScanner: Objects have been disposed.");
    }
        _disposed = true;
    }

public void Dispose()
{
    Dispose(true);
    GC.SuppressFinalize(this);
}

private void OnStopRequested()
{
    // Read by ScanDirectoryAsync to turn the run's end into an OperationCanceledException instead
    // of a summary, but only after the writer has been awaited.
    _stopRequested = true;
    // The writer token fires only after the deadline, so a stop lets queued rows persist. An error
    // path instead cancels _writerCts at once.
    try { _writerCts.CancelAfter(StopFlushDeadline); }
    catch (ObjectDisposedException) { /* scan already finished */ }
    // CTS.Register callbacks run synchronously and block CTS.Cancel() for this CTS; keep cancel off that path.
    ThreadPool.UnsafeQueueUserWorkItem(static state => { try { ((CancellationTokenSource)state!).Cancel(); } catch (ObjectDisposedException) { /* scan already finished */ } }, _cts);
}

    /// <summary>
    /// Handles enumeration failures by determining whether to retry or abandon the directory.
    /// </summary>
    private void HandleEnumerationFailure(
        BlockingCollection<(string Path, int Depth, int AttemptCount)> dirQueue,
        string dir,
        int depth,
        int attemptCount,
        Exception ex,
        CancellationToken token)
    {
        // A failing scan-root enumeration that will not be retried means the root is unreadable.
        if (depth == 0 && (_maxDirRetries == 0 || !IsTransientException(ex) || attemptCount >= _maxDirRetries))
        {
            // The root is marked unreadable only when no retry will follow. That covers safe mode,
            // a permanent error, and retries used up.
            _fileScanResult.MarkRootUnreadable(ex);
        }

        // Safe-mode: never retry, record the directory as a permanent skip.
        if (_maxDirRetries == 0)
        {
            // Safe mode records the directory both as a skip and as omitted, then stops. It never
            // retries.
            _fileScanResult.AddSkipDirectory(dir, "Skipped (safe‑mode): " + ex.Message);
            _fileScanResult.AddOmitted(dir, ex.Message);
            return;
        }

        if (IsTransientException(ex) && attemptCount < _maxDirRetries)
        {
            TaskLogOnlyEvents.TaskLogOnly(_logger).Warning(
                $"Transient exception enumerating directory '{dir}', attempt={attemptCount + 1}. " +
                $"Error: {ex.Message}"); // warning logging enough
            var addedSignal = false;
            try
            {
                // A retry is a new queue item, so the count goes up before TryAdd. This keeps
                // completion from firing while the retry is pending.
                _countdownEvent.AddCount();
                addedSignal = true;
                // Wait up to RetryRequeueTimeoutMs for room in the directory queue.
                if (!dirQueue.TryAdd((dir, depth, attemptCount + 1), RetryRequeueTimeoutMs, token))
                {
                    _logger.Warning($"Failed to requeue directory '{dir}' - queue full after {RetryRequeueTimeoutMs / 1000}s");
                    // A timed-out requeue undoes the AddCount and gives the directory up. If it is
                    // the root, that means the root is unreadable.
                    if (addedSignal) _countdownEvent.Signal();
                    _fileScanResult.AddOmitted(dir, "Retry enqueue timed out while the directory queue stayed full.");
                    if (depth == 0)
                        _fileScanResult.MarkRootUnreadable(ex);
                }
            }
            catch (Exception retryEx)
            {
                if (addedSignal) _countdownEvent.Signal();
                _logger.Warning("Failed to requeue directory '" + dir + "' for retry: " + retryEx.Message);
                _fileScanResult.AddOmitted(dir, "Failed to requeue for retry: " + retryEx.Message);
                if (depth == 0)
                    _fileScanResult.MarkRootUnreadable(ex);
            }
        }
        else
        {
            // A permanent error, or retries used up, omits the directory with its last error.
            // Example: with 3 retries, attempts 0 to 2 requeue and attempt 3 is omitted.
            TaskLogOnlyEvents.TaskLogOnly(_logger).Warning("SkipDirectory {@Skip}", new { Path = dir, Reason = ex.Message.Trim(), AttemptCount = attemptCount });
            _fileScanResult.AddOmitted(dir, ex.Message);
        }
    }

    /// <summary>
    /// Determines if an exception is transient and worth retrying.
    /// </summary>
    private bool IsTransientException(Exception ex)
    {
        // MUST NOT-retry: not-found, access-denied and security errors are permanent.
        if (ex is DirectoryNotFoundException or
            FileNotFoundException or
            UnauthorizedAccessException or
            System.Security.SecurityException)
        {
            // These types are checked before the IOException test below. FileNotFoundException and
            // DirectoryNotFoundException derive from IOException and would otherwise count as
            // transient.
            return false;
        }

        // Win32 error codes that a retry cannot recover from.
        if (ex is IOException ioEx &&
            (ioEx.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000))
        {
            // The upper 16 bits 0x8007 mark an HRESULT wrapping a Win32 code, and the lower 16
            // bits are that code. Example: 0x80070005 gives 5, access denied.
            int win32Code = ioEx.HResult & 0xFFFF;
            if (win32Code is 2 or // ERROR_FILE_NOT_FOUND
                             3 or // ERROR_PATH_NOT_FOUND
                             5 or // ERROR_ACCESS_DENIED
                             123 or // ERROR_INVALID_NAME
                             1314 or // ERROR_PRIVILEGE_NOT_HELD
                             1463
                ) return false;
        }

        // TO-retry paths: network/volume busy, timeouts, generic I/O conditions.
        return ex is IOException
               or TimeoutException
               or System.Net.Sockets.SocketException;
    }

    /// <summary>
    /// Populates reparse point information into the ScannedFileInfo.
    /// </summary>
    /// <param name="fileInfo">ScannedFileInfo to populate.</param>
    /// <param name="fullPath">Full path of the file/directory.</param>
    private void PopulateReparsePointInfo(ref ScannedFileInfo fileInfo, ReadOnlySpan<char> fullPath)
    {
        double? linkResolutionMs = null;
        string? linkTarget = null;
        uint? reparseTag = null;
        string? category = null;
        bool? linkIsLocal = null;
        bool? wouldTriggerRecall = null;
        string? tagName = null;
        int? depth = null;
        List<string>? chain = null;
        string? finalTarget = null;
        string? server = null;
        string? share = null;
        bool? isDfsLink = null;
        bool? isCloudStub = null;
        bool? isNasJunction = null;
        int? errorCode = null;
        string? errorMessage = null;

        // Use the attributes already read so policy checks do not re-probe the disk.
        var metadataAttributes = fileInfo.Attributes;

        // A recall-risk entry is never opened below.
        var recallOnOpenRisk = ReparsePointManager.HasRecallRiskAttributes(metadataAttributes.GetValueOrDefault());

        var resolutionStopwatch = Stopwatch.StartNew();
        try
        {
            // Without safe-mode options this path defaults to enhanced resolution.
            var enableEnhancedReparse = _safeMode?.EnableEnhancedReparseResolution ?? true;
            if (!enableEnhancedReparse)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && _reparsePointManager is not null)
                {
                    reparseTag = _reparsePointManager.GetReparseTag(fullPath.ToString(), metadataAttributes);
                }

                // Explicit opt-out keeps the tag metadata while avoiding recall-risk opens in link resolution.
                linkTarget = recallOnOpenRisk ? "[RECALL_RISK_NOT_RESOLVED]" :
                             _resolveLinks            ? GetLinkTarget(fullPath.ToString()) :
                                                        "[RESOLUTION_DISABLED]";
            }
            else
            {
                // Enhanced mode: read the reparse tag through the ReparsePointManager
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    if (_reparsePointManager is not null)
                    {
                        reparseTag = _reparsePointManager.GetReparseTag(fullPath.ToString(), metadataAttributes);
                    }
                    else
                    {
                        // A tag of zero still has a value, so the tag name, category and flags
                        // below are filled for it.
                        reparseTag = 0u; // ReparsePointManager unavailable: leave the row unresolved.
                    }
                }
                else
                {
                    _logger.Debug("Reparse tag resolution skipped on non-Windows platform");
                    reparseTag = 0u; // Zero value for non-Windows platforms
                }
            }

            if (reparseTag.HasValue)
            {
                tagName = TeldeVia.Core.Scanning.ReparseTags.GetTagName(reparseTag.Value);
                category = TeldeVia.Core.Scanning.ReparseTags.GetSecurityCategory(reparseTag.Value);
                // A recall-risk attribute marks the row as a recall trigger even when the tag is
                // not a cloud-tiering tag.
                wouldTriggerRecall = TeldeVia.Core.Scanning.ReparseTags.CloudTieringTags.Contains(reparseTag.Value) || recallOnOpenRisk;

                // Set extended properties based on reparse tag
                isCloudStub = TeldeVia.Core.Scanning.ReparseTags.CloudTieringTags.Contains(reparseTag.Value);
                // These flags are set only when a tag value exists. Otherwise they stay null, not
                // false.
                isDfsLink = reparseTag.Value == 0x8000000A || reparseTag.Value == 0x400000FF; // DFS tags
                isNasJunction = reparseTag.Value == 0xA0000003 && fullPath.ToString().StartsWith(@"\\"); // Mount point on a UNC path
            }

            // Use ReparsePointManager if available for enhanced resolution
            var shouldFollowReparsePoint = false;
            if (_reparsePointManager is not null && !recallOnOpenRisk)
            {
                // The manager's out value becomes the link target when it follows the link. A link
                // it declines is marked "[NOT_RESOLVED]".
                var decision = _reparsePointManager.ShouldFollowReparsePoint(fullPath.ToString(), out linkTarget);

                // Get enhanced decision info if available
                var enhancedDecision = decision as EnhancedReparsePointDecision;
                // A null decision leaves follow set to false, so the direct fallback below can
                // still resolve the target.
                if (decision is not null)
                {
                    shouldFollowReparsePoint = decision.ShouldFollow;
                    depth = enhancedDecision?.Depth ?? 1;
                    chain = enhancedDecision?.Chain;

                    if (!shouldFollowReparsePoint)
                    {
                        // Only log at debug level to reduce noise for frequently visited sidecars
                        _logger.Debug("Skipping reparse point '{Path}': {Reason}", fullPath.ToString(), decision.Reason);
                        // The marker starts with "[", which EnumerateDirectory reads as "do not
                        // descend".
                        linkTarget = "[NOT_RESOLVED]";
                    }
                    else
                    {
                        // Successful resolution
                        finalTarget = decision.LinkTarget;
                        linkIsLocal = enhancedDecision?.IsLocal;

                        // Extract server information from UNC paths
                        if (!string.IsNullOrEmpty(linkTarget) && linkTarget.StartsWith(@"\\"))
                        {
                            var parts = linkTarget.TrimStart('\\').Split('\\');
                            if (parts.Length >= 2)
                            {
                                // Example: a target "\\nas01\data\x" gives server "nas01" and
                                // share "data". A target with fewer than two parts leaves both
                                // null.
                                server = parts[0];
                                share = parts[1];
                            }
                        }
                    }
                }
            }

            // Fallback to direct link resolution if the manager gave no decision on it
            if (linkTarget is null && _resolveLinks && !recallOnOpenRisk)
            {
                // Direct resolution can be null when resolution fails.
                linkTarget = GetLinkTarget(fullPath.ToString());
            }
            else if (linkTarget is null)
            {
                // Default behavior when resolution is disabled.
                // Categories that would trigger cloud recall when opened stay no-open.
                linkTarget = wouldTriggerRecall ?? false
                    ? "[RECALL_RISK_NOT_RESOLVED]"
                    : "[RESOLUTION_DISABLED]";
            }

            // Truncate long link targets to prevent oversized database values
            linkTarget = TruncateWithSurrogateSafety(linkTarget, MaxLinkTargetLength, MaxLinkTargetDbLength);
            // Example: a 1,200-char target is longer than 1,000, so it becomes its first 950 chars
            // followed by "...[1200]". A target of 1,000 chars or fewer is stored unchanged.
            finalTarget = TruncateWithSurrogateSafety(finalTarget, MaxLinkTargetLength, MaxLinkTargetDbLength);

            // Update success/failure counters for final outcome
            var resolutionSucceeded = !string.IsNullOrEmpty(linkTarget) && !linkTarget.StartsWith("[");
            var recallRisk = wouldTriggerRecall ?? false;
            _fileScanResult.AddReparsePoint(resolutionSucceeded, recallRisk);
        }
        catch (Exception ex)
        {
            // The warning carries the tag in hex, the category and the elapsed time, so a failed
            // resolution can be traced from the log alone.
            TaskLogOnlyEvents.TaskLogOnly(_logger).Warning(
                ex, 
                "Reparse point resolution failed {@ReparseError}",
                new
                {
                    Path = fullPath.ToString(),
                    ReparseTag = reparseTag?.ToString("X8"),
                    Category = category,
                    ResolutionTimeMs = resolutionStopwatch.ElapsedMilliseconds,
                    HRESULT = ex.HResult,
                    ErrorType = ex.GetType().Name
                });

            // Keep the error details for the database row.
            errorCode = ex.HResult;
            // The error code and message are stored on the row and carried into
            // reparse_point_details.
            errorMessage = ex.Message;

            linkTarget = "[ERROR]";
            // On error the recall flag passed to the counter is false, whatever the tag said.
            _fileScanResult.AddReparsePoint(resolutionSucceeded: false, wouldTriggerRecall: false);
        }
        finally
        {
            resolutionStopwatch.Stop();
            // The elapsed time is recorded on both the success and error paths.
            linkResolutionMs = resolutionStopwatch.Elapsed.TotalMilliseconds;
        }

        // A null target is stored as empty.
        fileInfo.LinkTarget = linkTarget ?? string.Empty;
        fileInfo.ReparseTag = reparseTag;
        fileInfo.ReparseCategory = category;
        fileInfo.LinkIsLocal = linkIsLocal;
        fileInfo.WouldTriggerRecall = wouldTriggerRecall;
        fileInfo.ReparseTagName = tagName;
        fileInfo.LinkResolutionMs = linkResolutionMs;
        fileInfo.LinkDepth = depth;
        fileInfo.ChainPaths = chain;
        fileInfo.FinalTarget = finalTarget;
        fileInfo.TargetServer = server;
        fileInfo.TargetShare = share;
        fileInfo.IsDfsLink = isDfsLink;
        fileInfo.IsCloudStub = isCloudStub;
        fileInfo.IsNasJunction = isNasJunction;
        fileInfo.ReparseErrorCode = errorCode;
        fileInfo.ReparseErrorMsg = errorMessage;
    }

    private static string? TruncateWithSurrogateSafety(string? target, int maxLength, int dbMaxLength)
    {
        // A null input returns an empty string, not null.
        if (target is null || target.Length <= maxLength)
        {
            return target ?? string.Empty;
        }

        var originalLength = target.Length;
        var truncateAt = dbMaxLength;
        // The cut is moved back one char when it would split a surrogate pair. Example: if char
        // 950 of the text, counting from 1, is a high surrogate, 949 chars are kept, so no
        // unpaired half reaches the database.
        if (truncateAt > 1 && truncateAt < target.Length && char.IsHighSurrogate(target[truncateAt - 1]))
        {
            truncateAt--;
        }

        // The suffix records the original length, so truncated values can be told apart.
        return $"{target[..truncateAt]}...[{originalLength}]";
    }
    #endregion

}
