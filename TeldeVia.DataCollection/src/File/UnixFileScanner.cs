using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;
using TeldeVia.Core.Scanning;
using Serilog;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.File
{
    using File = System.IO.File;
    [SupportedOSPlatform("linux")]
    [SupportedOSPlatform("macos")]
    public abstract class UnixFileScanner : IFileScanner, IDisposable
    {
        protected readonly Serilog.ILogger _logger;
        protected readonly bool _includeRelativePath;
        protected readonly bool _includeFileName;
        protected readonly bool _includeOwnerInfo;    // Whether to include owner info.
        protected readonly FileScanResult _fileScanResult;
        protected readonly string _connectionString;
        protected const int BatchSize = 10000;
        protected const int MaxDepth = 150;
        protected const int MonitorProgressInterval = 1000;
        protected readonly int _scanId;
        protected bool _disposed;
        protected readonly long _totalDataSizeBytes; // Stores the total data size

        // Constructor parameters (defaults are used if safeMode is null)
        protected readonly int _dirWalkerCount;
        protected readonly int _dirQueueCap;
        protected readonly int _fileQueueCap;
        protected readonly int _batchSize;
        protected readonly int _maxDirRetries;   // 0 = skip
        protected readonly bool _resolveLinks;

        // ── Snapshot-directory handling ───────────────────────────────
        // Snapshot directories are not descended into by default. The flag is
        // read at construction time from the environment and defaults to false.
        internal bool IncludeSnapshotDirectories { get; init; }
            = SnapshotDirectoryPolicy.IncludeSnapshotsFromEnvironment();

        // ── Time seam ────────────────────────────────────────────────
        // Production default = real wall-clock. Tests may override it to drive
        // MonitorProgress deterministically.
        internal System.TimeProvider TimeProvider { get; init; } = System.TimeProvider.System;

        // Concurrent collection for storing root paths
        protected readonly ConcurrentDictionary<string, string> _rootPathPool = new();
        protected readonly ConcurrentDictionary<string, string> _extensionPool = new();
        protected readonly ConcurrentDictionary<int, string> _userIdCache = new();
        protected readonly ConcurrentDictionary<int, string> _groupIdCache = new();
        protected long _peakMemoryUsedBytes = 0;
        protected int _peakDirQueueCount = 0;
        protected int _peakFileQueueCount = 0;

        /// <summary>
        /// Starts at 1 for the root directory. Every enqueue calls AddCount before Add and every
        /// dequeued directory signals once, so the count reaches zero only when no directory is
        /// queued or being processed. That zero is what lets the completion task call
        /// CompleteAdding on dirQueue.
        /// </summary>
        protected readonly CountdownEvent _countdownEvent = new CountdownEvent(1);

        protected abstract string GetFileOwner(string fullPath);

        protected abstract bool ShouldExcludeFileSystem(string path);

        protected abstract FileAttributes GetExtendedAttributes(string fullPath, bool isDirectory);

        // Constructor: parameters for bounded queues and batch size are optional.
        // If safeMode is not provided, defaults are used.
        protected UnixFileScanner(
            Serilog.ILogger logger,
            string connectionString,
            int scanId,
            ScanTask scanTask,
            long totalDataSizeBytes, // Total data size
            bool includeRelativePath = true,
            bool includeFileName = true,
            bool includeOwnerInfo = true,     // Optional flag to omit owner info.
            SafeModeOptions? safeMode = null)
        {
            _logger = logger;
            _connectionString = connectionString;
            _scanId = scanId;
            _includeRelativePath = includeRelativePath;
            _includeFileName = includeFileName;
            _fileScanResult = new FileScanResult(logger, scanTask, totalDataSizeBytes);
            _totalDataSizeBytes = totalDataSizeBytes; // Initialize the total data size

            // Always use SafeModeOptions via safeMode parameter.
            _dirWalkerCount = Math.Max(1, safeMode?.DirWalkerCount ?? Environment.ProcessorCount);
            _dirQueueCap = safeMode?.MaxDirQueueCapacity ?? 1_000_000;
            _fileQueueCap = safeMode?.MaxFileQueueCapacity ?? 1_000_000;
            _batchSize = safeMode?.BatchSize ?? BatchSize;
            _maxDirRetries = safeMode?.MaxDirEnumerationRetries ?? 3;
            _resolveLinks = true;
            _includeOwnerInfo = includeOwnerInfo;

            string modeName = safeMode?.Name ?? "Normal";
            bool skipOn = _maxDirRetries == 0;
            _logger.Information(
                "Unix scanner initialized in {Mode} mode: DirWalkers={Walkers}, DirQ={DirCap:n0}, FileQ={FileCap:n0}, BatchSize={BatchSize:n0}, Retries={Retries}, OwnerInfo={OwnerInfo}, ResolveLinks={ResolveLinks}, SkipInaccessibleDirs={IgnoreInaccessible}",
                modeName, _dirWalkerCount, _dirQueueCap, _fileQueueCap, _batchSize, _maxDirRetries, _includeOwnerInfo, _resolveLinks, skipOn);
        }

        // This method now uses our custom iterator approach.
        public virtual async Task<FileScanResult> ScanDirectoryAsync(string rootPath)
        {
            _logger.Debug("[ScanDirectoryAsync] Entered. RootPath='{RootPath}' CurrentCount={CurrentCount}", rootPath, _countdownEvent.CurrentCount);
            _fileScanResult.UpdateScanStatus("Initializing");
            _logger.Information($"Starting to scan directory: {rootPath}");

            // Create bounded collections using configured capacities.
            var dirQueue = new BlockingCollection<(string path, int depth, int attemptCount)>(_dirQueueCap);
            var scannedFiles = new BlockingCollection<ScannedFileInfo>(_fileQueueCap);

            using var monitorCts = new CancellationTokenSource();
            var monitorTask = Task.CompletedTask;
            var databaseWriterTask = Task.CompletedTask;

            // Add the root path to the directory queue.
            dirQueue.Add((rootPath, 0, 0));

            try
            {
                _fileScanResult.UpdateScanStatus("Collecting Meta Data");

                // Start a fixed number of directory walker tasks.
                var dirWalkerTasks = new List<Task>();
                for (int i = 0; i < _dirWalkerCount; i++)
                {
                    dirWalkerTasks.Add(BlockingWorker.Start(() => WalkDirectories(dirQueue, scannedFiles)));
                }

                // Start nested tasks for database writer and progress monitor.
                databaseWriterTask = BlockingWorker.Start(() => DatabaseWriterLoop(scannedFiles));
                monitorTask = MonitorProgress(dirQueue, scannedFiles, monitorCts.Token);

                // The wait runs on its own blocking worker so the countdown wait does not tie up
                // the async caller. Awaiting it here also means dirQueue is completed before the
                // walker tasks are awaited, which is what lets them exit.
                await BlockingWorker.Start(() =>
                {
                    try
                    {
                        // Blocks until every queued directory, including retries, has been
                        // processed. Completing dirQueue earlier would end the walkers' consuming
                        // loops while subdirectories could still be added.
                        _countdownEvent.Wait();
                        dirQueue.CompleteAdding();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Error in dirQueueCompletionTask: {ex.Message}");
                    }
                });


                // Wait for all directory-walk workers to finish.
                await Task.WhenAll(dirWalkerTasks);

                // Tell the backlog monitor that the walk has finished.
                var sample = TakeBacklogSample(dirQueue.Count, scannedFiles.Count);
                BacklogMonitor.WalkFinished(sample);

                _fileScanResult.MarkWalkFinished();
                _fileScanResult.UpdateScanStatus(null);

                // Completing scannedFiles here lets the database writer's consuming loop end after
                // it drains the remaining items. The walkers never complete it themselves, so this
                // must run after every walker has finished.
                if (!scannedFiles.IsAddingCompleted)
                {
                    scannedFiles.CompleteAdding();
                    _logger.Information("Scanned files collection marked as complete.");
                }

                // Wait for the remaining tasks (database writer and monitor task).
                await Task.WhenAll(databaseWriterTask, monitorTask);
                _fileScanResult.UpdateScanStatus(null);

                _logger.Information($"Finished scanning directory: {rootPath}");
            }
            catch (Exception ex)
            {
                // On failure the monitor is cancelled and awaited so that it does not keep logging
                // after the queues are disposed. Its own exception is logged, not rethrown, so the
                // scan error stays the one reported.
                monitorCts.Cancel();

                try
                {
                    await monitorTask;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception faulted)
                {
                    _logger.Error(faulted, "Directory monitor faulted while handling scan failure; preserving original exception.");
                }

                _logger.Error($"Error during directory scan: {ex.Message}");
                _logger.Error($"Stack trace: {ex.StackTrace}");
                // A database writer failure is the scan's failure, as in WindowsFileScanner; any
                // other error falls through to return the partial result.
                if (databaseWriterTask.IsFaulted)
                {
                    throw;
                }
            }
            finally
            {
                // Scan end reconciliation: one terminal sample for the backlog monitor.
                try
                {
                    BacklogMonitor.ScanEnded(TakeBacklogSample(dirQueue.Count, scannedFiles.Count));
                }
                catch (Exception ex)
                {
                    // Terminal diagnostics must not mask the real scan outcome.
                    _logger.Debug(ex, "Backlog check failed while the scan ended; ignored.");
                }

                // The queues are disposed only after every task that uses them has been awaited or
                // cancelled. On the failure path, though, walkers may still hold them.
                dirQueue.Dispose();
                scannedFiles.Dispose();

                _logger.Debug("[ScanDirectoryAsync] Finally done. CurrentCount={CurrentCount}", _countdownEvent.CurrentCount);
            }

            return _fileScanResult;
        }



        // MonitorProgress task: logs queue and memory statistics until both queues are completed or cancelled
        protected virtual async Task MonitorProgress(
            BlockingCollection<(string path, int depth, int attemptCount)> dirQueue,
            BlockingCollection<ScannedFileInfo> scannedFiles,
            CancellationToken cancellationToken)
        {
            long lastLoggedFileCount = 0;

            // Runs until both queues are completed, or until cancellation. The delay below also
            // ends early on cancellation by throwing OperationCanceledException.
            while ((!dirQueue.IsCompleted || !scannedFiles.IsCompleted) && !cancellationToken.IsCancellationRequested)
            {
                // Gather queue and memory usage stats
                long memoryUsed = GC.GetTotalMemory(forceFullCollection: false);
                long memoryUsedMB = memoryUsed / (1024 * 1024);
                int dirQueueCount = dirQueue.Count;
                int fileQueueCount = scannedFiles.Count;

                // Track peak memory usage
                if (memoryUsed > _peakMemoryUsedBytes)
                {
                    _peakMemoryUsedBytes = memoryUsed;
                }

                // Track peak directory and file queue counts
                if (dirQueueCount > _peakDirQueueCount) _peakDirQueueCount = dirQueueCount;
                if (fileQueueCount > _peakFileQueueCount) _peakFileQueueCount = fileQueueCount;


                _logger.Information(
                    "DirQueue={DirCount}/{MaxDirCap} (~{DirQueuePercent:F1}% full, peak={PeakDirCount}), " +
                    "ScannedFiles={ScanCount} (peak={PeakScanCount}), " +
                    "TotalDirs={TotalDirs}, TotalFiles={TotalFiles}, " +
                    "FailedFiles={FailedFiles}, " +
                    "GC_MemUsed={MemUsed} MB (peak={PeakMemUsed} MB), " +
                    "TotalDataGiB={TotalDataGiB:F2}",
                    dirQueueCount, _dirQueueCap, dirQueueCount * 100.0 / _dirQueueCap, _peakDirQueueCount,
                    fileQueueCount, _peakFileQueueCount,
                    _fileScanResult.TotalDirectories, _fileScanResult.TotalFiles,
                    _fileScanResult.TotalOmitted,
                    memoryUsedMB, _peakMemoryUsedBytes / (1024 * 1024),
                    _fileScanResult.TotalDataGiB);

                _fileScanResult.UpdateScanStatus(null);

                // ── Distress detection ──
                // Single route through the scanner's shared BacklogMonitor.
                BacklogMonitor.Observe(TakeBacklogSample(dirQueueCount, fileQueueCount));

                // Check for 1,000,000 file intervals for logging
                if (_fileScanResult.TotalFiles - lastLoggedFileCount >= 1_000_000)
                {
                    _logger.Information("Processed {FileCount:N0} files so far (Estimated total size: {TotalSizeGiB:F2} GiB)",
                        _fileScanResult.TotalFiles, _fileScanResult.TotalDataGiB);
                    lastLoggedFileCount = _fileScanResult.TotalFiles;
                }

                await Task.Delay(TimeSpan.FromMilliseconds(MonitorProgressInterval), TimeProvider, cancellationToken);
            }
        }

        /// <summary>
        /// Shared <see cref="ScanBacklogMonitor"/> for Unix scanners, built lazily on
        /// first property read from the scanner's logger, time provider and queue capacities.
        /// </summary>
        internal ScanBacklogMonitor BacklogMonitor =>
            LazyInitializer.EnsureInitialized(ref _backlogMonitor, () =>
                new ScanBacklogMonitor(_logger, TimeProvider, _fileQueueCap, _dirQueueCap));

        private ScanBacklogMonitor? _backlogMonitor;

        /// <summary>
        /// Produces a fresh sample for the current monitor tick from the queue depths
        /// and the scan result counters.
        /// </summary>
        private ScanBacklogMonitor.Sample TakeBacklogSample(int dirQueueDepth, int fileQueueDepth)
            => new(
                fileQueueDepth,
                dirQueueDepth,
                _fileScanResult.TotalInserted,
                _fileScanResult.TotalFiles,
                _fileScanResult.TotalDirectories,
                _fileScanResult.TotalBytes,
                0);

        // WalkDirectories: consumes directories from the bounded queue until it is complete.
        protected virtual void WalkDirectories(
            BlockingCollection<(string path, int depth, int attemptCount)> dirQueue,
            BlockingCollection<ScannedFileInfo> scannedFiles)
        {
            // Counter for how many directories this particular walker task processes
            int dirsProcessed = 0;

            try
            {
                // Continuously consume directories from dirQueue until complete.
                foreach (var (dir, depth, attemptCount) in dirQueue.GetConsumingEnumerable())
                {
                    // Excluded filesystems are still signalled, because the count for this
                    // directory was added when it was enqueued.
                    if (ShouldExcludeFileSystem(dir))
                    {
                        _logger.Debug("Skipping excluded filesystem {DirectoryPath}", dir);
                        try
                        {
                            _countdownEvent.Signal();
                        }
                        catch (InvalidOperationException iox)
                        {
                            _logger.Error($"Error signaling CountdownEvent: {iox.Message}");
                        }
                        continue;
                    }
                    // Counts only directories that were not excluded. This is the figure in the
                    // walker's final log line.
                    dirsProcessed++;

                    _fileScanResult.UpdateMaxDepth(depth);
                    try
                    {
                        // The depth check sits inside the try so that the continue still runs the
                        // finally block, which signals the countdown.
                        if (depth >= MaxDepth)
                        {
                            TaskLogOnlyEvents.TaskLogOnly(_logger).Warning($"Max depth of {depth} reached for directory: {dir}. Skipping further traversal.");
                            continue;
                        }

                        ProcessDirectory(dir, depth, attemptCount, dirQueue, scannedFiles);
                    }
                    catch (Exception ex)
                    {
                        // ProcessDirectory already catches its own enumeration failures. This
                        // catch handles anything thrown outside that path, such as the max-depth
                        // warning.
                        HandleEnumerationFailure(dirQueue,dir, depth, attemptCount, ex);
                    }
                    finally
                    {
                        try
                        {
                            _countdownEvent.Signal();
                        }
                        catch (InvalidOperationException iox)
                        {
                            _logger.Error($"Error signaling CountdownEvent: {iox.Message}");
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
                _logger.Error($"Unexpected error in directory walker: {ex.Message}\nStack Trace: {ex.StackTrace}");
            }
            finally
            {
                _logger.Information($"WalkDirectories task completed. Total directories processed: {dirsProcessed}");
            }
        }

        /// <summary>
        /// Enumerates the entries of one directory without recursing.
        /// <list type="bullet">
        /// <item>A <c>directory</c> that yields zero entries is valid and not a skipped
        /// directory </item>
        /// <item>Enumeration failures are passed to
        /// <see cref="HandleEnumerationFailure"/>.</item>
        /// </list>
        /// Order of visits follows the OS <c>readdir(3)</c> ordering, which is
        /// filesystem-dependent and arbitrary from our perspective — callers
        /// should not rely on a particular order.
        /// </summary>
        protected virtual void ProcessDirectory(
            string dir,
            int depth,
            int attemptCount,
            BlockingCollection<(string path, int depth, int attemptCount)> dirQueue,
            BlockingCollection<ScannedFileInfo> scannedFiles)
        {
            var enumerationStopwatch = new Stopwatch();
            int entryCount = 0;
            long dirSizeBytes = 0;
            bool isFirstEntry = true;
            double timeToFirstEntry = 0;

            int filesFoundThisDir = 0;
            int dirsFoundThisDir = 0;

            try
            {
                enumerationStopwatch.Start();

                // Stream the directory one entry at a time.
                var fileSystemEntries = new FileSystemEnumerable<ScannedFileInfo>(
                    dir,
                    (ref FileSystemEntry entry) =>
                    {
                        // Track timing for the first entry
                        if (isFirstEntry)
                        {
                            timeToFirstEntry = enumerationStopwatch.Elapsed.TotalMilliseconds;
                            isFirstEntry = false;
                        }

                        entryCount++;
                        // Runs once per entry. Any exception inside it becomes a ReadFailure
                        // record and does not abort the enumeration.
                        return GetFileInfoFromEntry(ref entry);
                    },
                    new EnumerationOptions
                    {
                        RecurseSubdirectories = false,
                        AttributesToSkip = FileAttributes.None,
                        IgnoreInaccessible = false,
                        ReturnSpecialDirectories = false
                    });

                foreach (var fileInfo in fileSystemEntries)
                {
                    // Directory entries add their own entry length as well, so dirSizeBytes is the
                    // sum over every entry, not over files only.
                    dirSizeBytes += fileInfo.FileSize ?? 0;

                    // Track if it's a file or a directory
                    if (fileInfo.IsDirectory)
                    {
                        dirsFoundThisDir++;

                        // Snapshot directories are not scanned by default.
                        if (!IncludeSnapshotDirectories && SnapshotDirectoryPolicy.IsSnapshotDirectoryName(Path.GetFileName(fileInfo.FullPath)))
                        {
                            // A snapshot entry that is a link is recorded with the second argument
                            // false. A real snapshot directory is recorded with it true.
                            var isReparsePoint = fileInfo.IsReparsePoint || !string.IsNullOrEmpty(fileInfo.LinkTarget);
                            var addedSkip = _fileScanResult.AddSkippedSnapshotDirectory(fileInfo.FullPath, !isReparsePoint);
                            // The warning is logged only when AddSkippedSnapshotDirectory returns
                            // true, so a name that repeats does not flood the log.
                            if (addedSkip)
                            {
                                _logger.Warning(
                                    "Found a snapshot folder named '{Name}'. Snapshot folders are not scanned; set {Variable}=1 to include them.",
                                    Path.GetFileName(fileInfo.FullPath),
                                    "TELDEVIA_FILE_SCAN_INCLUDE_SNAPSHOTS");
                            }

                            _logger.Debug("Not descending into '{Path}': snapshot folder", fileInfo.FullPath);
                        }
                        else
                        {
                            ProcessFoundDirectory(fileInfo, depth, dirQueue, scannedFiles);
                        }
                    }
                    else
                    {
                        filesFoundThisDir++;
                        ProcessFoundFile(fileInfo, scannedFiles);
                    }
                }

                // Compute timing
                enumerationStopwatch.Stop();
                double enumerationTime = enumerationStopwatch.Elapsed.TotalMilliseconds;
                // The 0 fills a latency slot that this scanner does not measure.
                _fileScanResult.AddDetailedDirectoryLatencyMeasurement(depth, entryCount, enumerationTime, 0, timeToFirstEntry, filesFoundThisDir, dirsFoundThisDir, dirSizeBytes);
            }
            catch (Exception ex)
            {
                HandleEnumerationFailure(dirQueue, dir, depth, attemptCount, ex);
            }
        }

        protected virtual void ProcessFoundDirectory(
            ScannedFileInfo fileInfo,
            int depth,
            BlockingCollection<(string path, int depth, int attemptCount)> dirQueue,
            BlockingCollection<ScannedFileInfo> scannedFiles)
        {
            // Links to directories are never queued. This prevents cycles and double counting, and
            // subclasses decide what to do with them.
            bool isSymbolicDirectory = fileInfo.IsReparsePoint || !string.IsNullOrEmpty(fileInfo.LinkTarget);
            if (!isSymbolicDirectory)
            {
                bool countdownIncremented = false;
                try
                {
                    // AddCount must happen before Add. If the order were reversed, another walker
                    // could drain the queue and take the count to zero between the two calls,
                    // which would complete dirQueue while this child is still pending.
                    _countdownEvent.AddCount();
                    countdownIncremented = true;
                    if (!dirQueue.TryAdd((fileInfo.FullPath, depth + 1, 0)))
                    {
                        // A full queue would leave every walker waiting on it, so this child is
                        // walked on the current thread instead. The helper signals its count.
                        countdownIncremented = false;
                        WalkDirectoryInline(fileInfo.FullPath, depth + 1, dirQueue, scannedFiles);
                    }
                    _fileScanResult.AddDirectory();
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Error adding directory to queue: {ex.Message}");
                    // Roll back only a count that was actually added. Otherwise the countdown
                    // would never reach zero and the scan would hang, or it would signal one time
                    // too many.
                    if (countdownIncremented)
                    {
                        try
                        {
                            _countdownEvent.Signal();
                        }
                        catch (InvalidOperationException iox)
                        {
                            _logger.Error($"Error signaling CountdownEvent during exception handling: {iox.Message}");
                        }
                    }
                }
            }
            else
            {
                HandleSkippedReparsePointDirectory(fileInfo, scannedFiles);
            }
        }

        private void WalkDirectoryInline(
            string dir,
            int depth,
            BlockingCollection<(string path, int depth, int attemptCount)> dirQueue,
            BlockingCollection<ScannedFileInfo> scannedFiles)
        {
            try
            {
                if (ShouldExcludeFileSystem(dir))
                {
                    _logger.Debug("Skipping excluded filesystem {DirectoryPath}", dir);
                    return;
                }

                _fileScanResult.UpdateMaxDepth(depth);
                if (depth >= MaxDepth)
                {
                    TaskLogOnlyEvents.TaskLogOnly(_logger).Warning($"Max depth of {depth} reached for directory: {dir}. Skipping further traversal.");
                    return;
                }

                ProcessDirectory(dir, depth, 0, dirQueue, scannedFiles);
            }
            catch (Exception ex)
            {
                HandleEnumerationFailure(dirQueue, dir, depth, 0, ex);
            }
            finally
            {
                try
                {
                    _countdownEvent.Signal();
                }
                catch (InvalidOperationException iox)
                {
                    _logger.Error($"Error signaling CountdownEvent: {iox.Message}");
                }
            }
        }

        protected virtual void ProcessFoundFile(ScannedFileInfo fileInfo, BlockingCollection<ScannedFileInfo> scannedFiles)
        {
            try
            {
                scannedFiles.Add(fileInfo);
                // The file is counted only after Add succeeds. A completed collection throws
                // first, so the file is neither queued nor counted.
                _fileScanResult.AddFile(fileInfo.FileSize ?? 0);
            }
            catch (InvalidOperationException ioe)
            {
                _logger.Warning($"scannedFiles collection has been completed. Cannot add file '{fileInfo.FullPath}'. Exception: {ioe.Message}");
            }
        }

        // Creates a ScannedFileInfo from a FileSystemEntry.
        // Computes file metadata such as timestamps; file owner information is computed only if IncludeOwnerInfo is enabled.
        protected virtual ScannedFileInfo GetFileInfoFromEntry(ref FileSystemEntry entry)
        {
            try
            {
                ReadOnlySpan<char> fullPath = entry.ToFullPath();
                // Every entry must have a root. An empty root becomes an error record through the
                // catch block below.
                ReadOnlySpan<char> rootPath = Path.GetPathRoot(fullPath);
                if (rootPath.IsEmpty)
                {
                    _logger.Error("Unable to determine root path for " + fullPath.ToString());
                    throw new InvalidOperationException("Unable to determine root path for " + fullPath.ToString());
                }
                string rootPathPooled = PoolRootPath(rootPath);
                // For example, "/data/a/b.txt" with root "/" gives "data/a/b.txt".
                // GetRelativePathSpan then gives "data/a".
                ReadOnlySpan<char> fullRelativePath = fullPath.Slice(rootPath.Length);
                ReadOnlySpan<char> relativePath = _includeRelativePath ? GetRelativePathSpan(fullRelativePath) : default;

                ReadOnlySpan<char> fileNameSpan = _includeFileName ? GetFileNameSpan(entry.FileName) : default;

                ReadOnlySpan<char> fileExtension = Path.GetExtension(entry.FileName);
                // The leading dot is dropped before pooling. For example, ".txt" is stored as
                // "txt".
                string fileExtensionPooled = fileExtension.IsEmpty ? string.Empty : PoolFileExtension(fileExtension.Slice(1));

                // The timing covers the dates, owner lookup and extended attributes. It is
                // recorded as per-entry attribute latency.
                Stopwatch stopwatch = Stopwatch.StartNew();
                ushort creationDate = ConvertDateTimeToUshort(entry.CreationTimeUtc);
                ushort lastAccessDate = ConvertDateTimeToUshort(entry.LastAccessTimeUtc);
                ushort lastWriteDate = ConvertDateTimeToUshort(entry.LastWriteTimeUtc);
                string fileOwner = _includeOwnerInfo
                    ? GetFileOwner(fullPath.ToString()) ?? string.Empty
                    : string.Empty;
                var extendedAttributes = GetExtendedAttributes(fullPath.ToString(), entry.IsDirectory);
                // OS-specific extended attributes are ORed onto the flags the enumerator reports.
                var attributes = (entry.Attributes | extendedAttributes);
                stopwatch.Stop();
                _fileScanResult.AddAttributeLatencyMeasurement(stopwatch.Elapsed.TotalMilliseconds);

                // Detect whether the entry is a symbolic link (reparse point) and resolve target path.
                bool isReparsePoint = (entry.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
                // Links are resolved only for reparse points, so the extra filesystem call is
                // skipped for ordinary entries.
                string? linkTarget = isReparsePoint ? GetLinkTarget(fullPath) : null;

                return new ScannedFileInfo
                {
                    RootPath = rootPathPooled,
                    RelativePath = _includeRelativePath ? relativePath.ToString() : null,
                    FileName = _includeFileName ? fileNameSpan.ToString() : null,
                    FileExtension = fileExtensionPooled, // Use the pooled file extension
                    FileSize = entry.Length,
                    CreationDate = creationDate,
                    LastAccessDate = lastAccessDate,
                    LastWriteDate = lastWriteDate,
                    Attributes = attributes,
                    Owner = fileOwner,
                    ReadFailure = false,
                    ErrorCode = 0,
                    IsDirectory = entry.IsDirectory,
                    FullPath = fullPath.ToString(),
                    IsReparsePoint = isReparsePoint,
                    LinkTarget = linkTarget ?? string.Empty
                };
            }
            catch (Exception ex)
            {
                // Catch all exceptions to ensure that we return a ScannedFileInfo with error information
                return CreateErrorFileInfo(entry.ToFullPath(), entry.IsDirectory, ex);
            }
        }

        protected virtual string PoolFileExtension(ReadOnlySpan<char> extension)
        {
            if (extension.IsEmpty) return string.Empty;

            string extstr = extension.ToString();

            // Use GetOrAdd to atomically check and add the extension to the pool
            var pooledExtension = _extensionPool.GetOrAdd(extstr, ext =>
            {
                // This delegate will only run if the key is not already present
                return string.Intern(ext);
            });

            // GetOrAdd returns either the newly added value (from the delegate)
            // or the existing value if the key was present.
            return pooledExtension;
        }
        // Extracts the relative path from a full path slice using the OS directory separator
        protected virtual ReadOnlySpan<char> GetRelativePathSpan(ReadOnlySpan<char> fullRelativePath)
        {
            int lastSlashIndex = fullRelativePath.LastIndexOf(Path.DirectorySeparatorChar);
            if (lastSlashIndex < 0)
            {
                return ReadOnlySpan<char>.Empty;
            }

            return fullRelativePath.Slice(0, lastSlashIndex);
        }

        // Extracts the file name span from a full file name slice removing the file extension if any
        protected virtual ReadOnlySpan<char> GetFileNameSpan(ReadOnlySpan<char> fileName)
        {
            // Find the position of the last '.' in the file name
            int lastDotIndex = fileName.LastIndexOf('.');
            if (lastDotIndex < 0)
            {
                return fileName;
            }
            return fileName.Slice(0, lastDotIndex);
        }

        // Uses ConcurrentDictionary to store root paths and intern them
        protected virtual string PoolRootPath(ReadOnlySpan<char> rootPath)
        {
            return _rootPathPool.GetOrAdd(rootPath.ToString(), path => string.Intern(path));
        }

        /// <summary>
        /// Returns the target path for a symbolic link, or null if unresolvable.
        /// Falls back to resolving the final target when FileInfo.LinkTarget is null.
        /// </summary>
        protected virtual string? GetLinkTarget(ReadOnlySpan<char> path)
        {
            try
            {
                var fi = new FileInfo(path.ToString());
                // If FileInfo reports no LinkTarget, the final target of the whole chain is
                // resolved instead. Any failure returns null, and the caller stores that as an
                // empty string.
                return fi.LinkTarget ?? File.ResolveLinkTarget(path.ToString(), returnFinalTarget: true)?.FullName;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Unable to resolve link target for {Path}.", path.ToString());
                return null;
            }
        }

        // Inline method to convert a DateTime to clamped days since the scan-assessment anchor.
        protected virtual ushort ConvertDateTimeToUshort(DateTimeOffset dateTimeOffset)
        {
            // Dates are stored as ushort day numbers and clamped to that range.
            return FileAssessmentUtcDay.ToClampedDay(dateTimeOffset);
        }

        // CreateErrorFileInfo method including the IsDirectory parameter
        protected virtual ScannedFileInfo CreateErrorFileInfo(ReadOnlySpan<char> path, bool isDirectory, Exception? ex = null)
        {
            // Get the HRESULT from the exception
            int comHResult = ex?.HResult ?? 0; // Default to 0 if ex is null

            ReadOnlySpan<char> rootPath = Path.GetPathRoot(path);

            return new ScannedFileInfo
            {
                RootPath = rootPath.ToString(),
                RelativePath = string.Empty,
                FileName = string.Empty,
                FileExtension = string.Empty,
                FileSize = 0,
                CreationDate = 0,
                LastAccessDate = 0,
                LastWriteDate = 0,
                Attributes = isDirectory ? FileAttributes.Directory : FileAttributes.Archive,
                Owner = string.Empty,
                ReadFailure = true,
                ErrorCode = comHResult,
                IsDirectory = isDirectory,
                FullPath = path.ToString(),
                LinkTarget = string.Empty
            };
        }

        /// <summary>
        /// Called when a directory is determined to be a reparse-point.
        /// Override in OS-specific subclasses to implement symlink-follow logic.
        /// </summary>
        protected virtual void HandleSkippedReparsePointDirectory(
            ScannedFileInfo fileInfo,
            BlockingCollection<ScannedFileInfo> scannedFiles)
        {
            _logger.Debug("Skipped symbolic link directory {DirectoryPath} -> {LinkTarget}",
                fileInfo.FullPath, fileInfo.LinkTarget);
        }

        /// <summary>
        /// Handles failures when enumerating a directory (Linux version).
        /// On Linux, access-denied usually throws an <see cref="UnauthorizedAccessException"/>.
        /// When <see cref="_maxDirRetries"/> is 0 (SAFE mode), the directory is skipped.
        /// A depth=0 failure that will not be retried marks the root as unreadable.
        /// </summary>
        protected virtual void HandleEnumerationFailure(
            BlockingCollection<(string path, int depth, int attemptCount)> dirQueue,
            string dir,
            int depth,
            int attemptCount,
            Exception ex)
        {
            // Root-level failure remains fatal
            if (depth == 0)
            {
                // A root failure is marked unreadable only when no retry will follow. A transient
                // failure that still has attempts left is requeued first.
                if (_maxDirRetries == 0 || !IsTransientException(ex) || attemptCount >= _maxDirRetries)
                {
                    // Root scan cannot proceed.
                    _fileScanResult.MarkRootUnreadable(ex);
                }
            }

            // If SAFE mode (i.e. no retries), skip the bad directory
            if (_maxDirRetries == 0)
            {
                // With retries set to 0, every failure skips the directory, whether transient or
                // not, and records it both as skipped and as omitted.
                _fileScanResult.AddSkipDirectory(dir, "Skipped (safe‑mode): " + ex.Message);
                _fileScanResult.AddOmitted(dir, ex.Message);
                return;
            }

            // Transient errors (timeouts, network blips, etc.) get limited retries
            if (IsTransientException(ex) && attemptCount < _maxDirRetries)
            {
                TaskLogOnlyEvents.TaskLogOnly(_logger).Warning($"Transient exception enumerating directory '{dir}', attempt={attemptCount + 1}. Error: {ex.Message}");
                bool requeued = false;
                try
                {
                    // A retry is a new queue item, so it needs its own count. The finally block in
                    // WalkDirectories still signals for the attempt that just failed.
                    _countdownEvent.AddCount();
                    requeued = true;
                    dirQueue.Add((dir, depth, attemptCount + 1));
                }
                catch (Exception requeueEx)
                {
                    if (requeued)
                    {
                        // The requeue failed, so the count taken for it is released here. Without
                        // this, the countdown would never reach zero.
                        _countdownEvent.Signal();
                    }

                    _logger.Warning($"Failed to requeue directory '{dir}' for retry: {requeueEx.Message}");
                    _fileScanResult.AddOmitted(dir, $"Failed to requeue for retry: {requeueEx.Message}");
                    // A root that cannot be requeued will never be read, so it is marked
                    // unreadable here.
                    if (depth == 0) _fileScanResult.MarkRootUnreadable(ex);
                }
            }
            else
            {
                TaskLogOnlyEvents.TaskLogOnly(_logger).Warning("SkipDirectory {@Skip}", new { Dir = dir, Reason = ex.Message.Trim(), Attempts = attemptCount });
                _fileScanResult.AddOmitted(dir, ex.Message);
            }
        }

        /// <summary>
        /// Determines if the given exception is likely transient (like a temporary IO hiccup or network timeout).
        /// On Linux, you often get <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.
        /// </summary>
        protected virtual bool IsTransientException(Exception ex)
        {
            // UnauthorizedAccessException is not in this list, so access-denied directories are
            // omitted without any retry.
            return ex is IOException
                   || ex is TimeoutException
                   || ex is SocketException;
        }

        private void DatabaseWriterLoop(BlockingCollection<ScannedFileInfo> scannedFiles)
        {
            // The connection is opened for the writer's whole lifetime and closed in the finally
            // block.
            using var connection = new DuckDBConnection(_connectionString);
            try
            {
                connection.Open();

                var batch = new List<ScannedFileInfo>(_batchSize);

                foreach (var item in scannedFiles.GetConsumingEnumerable())
                {
                    batch.Add(item);
                    // Full batches are flushed as they fill. The remainder is flushed after the
                    // collection completes, so a final partial batch is not lost.
                    if (batch.Count >= _batchSize)
                    {
                        ProcessBatch(connection, batch);
                        batch.Clear();
                    }
                }

                if (batch.Count > 0)
                {
                    ProcessBatch(connection, batch);
                }

                _logger.Information($"Completed inserting all {_fileScanResult.TotalInserted} records into the database");
            }
            catch (OperationCanceledException)
            {
                _logger.Information("Database writer canceled.");
            }
            catch (Exception ex)
            {
                _logger.Error($"Database writer error: {ex.Message}");
                // No one drains the file queue after this, so walkers must stop waiting on it.
                scannedFiles.CompleteAdding();
                // Rethrowing faults databaseWriterTask, so the error reaches ScanDirectoryAsync
                // through Task.WhenAll.
                throw;
            }
            finally
            {
                if (connection.State == System.Data.ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Appends one batch to file_info, then records it in the scan result counters.
        /// </summary>
        private void ProcessBatch(
            DuckDBConnection connection,
            List<ScannedFileInfo> batch)
        {
            try
            {
                FileInfoTable.AppendRows(connection, _scanId, System.Runtime.InteropServices.CollectionsMarshal.AsSpan(batch));
                var successfulInserts = batch.Count;
                // TotalInserted grows by the batch size once the rows are appended. This is the
                // value the monitor samples as inserted rows.
                _fileScanResult.AddBatch(successfulInserts);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to process batch: {ex.Message}");
                throw;
            }
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _rootPathPool?.Clear();
                    _extensionPool?.Clear();
                    _userIdCache?.Clear();
                    _groupIdCache?.Clear();
                    try
                    {
                        // The countdown is disposed here, so the scanner must not be reused after
                        // Dispose.
                        _countdownEvent.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    _logger.Information("UnixFileScanner: Objects have been disposed.");
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
