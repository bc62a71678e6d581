using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models.DataReview;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Upload;
using TeldeVia.Core.Utilities;
using TeldeVia.Core.Utils;

namespace TeldeVia.Core.Helpers.FileSystem
{
    public class FolderWatcherService : IFolderWatcherService, IDisposable
    {
        // Additional configuration constants
        private const int DEFAULT_BUFFER_SIZE = 32768;      // Keep at 32KB - known stable
        private const int MAX_BUFFER_SIZE = 65536;          // 64KB cap for overflow scenarios
        private const int MAX_RETRY_ATTEMPTS = 3;
        private const int RETRY_DELAY_BASE_MS = 1000;
        private const int ERROR_RESET_INTERVAL_MS = 300000;  // Reset error counts every 5 minutes

        // Path keys are normalized and compared ordinally on macOS/Linux (case-sensitive),
        // ordinal-ignore-case on Windows.
        private static readonly StringComparer PathComparer =
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        // Tracked watchers keyed by normalized full path.
        private readonly ConcurrentDictionary<string, FileSystemWatcher> _watchers = new(PathComparer);
        private readonly ConcurrentDictionary<string, int> _watcherErrorCounts = new(PathComparer);
        private readonly ConcurrentDictionary<string, int> _recoveryCounts = new(PathComparer);
        private readonly ConcurrentDictionary<string, byte> _recoveringPaths = new(PathComparer);
        private readonly ConcurrentDictionary<string, byte> _pendingRecoveries = new(PathComparer);
        private readonly ConcurrentDictionary<string, byte> _rootPaths = new(PathComparer);

        // Guards the watcher dictionaries and the dispose/recover interplay.
        private readonly object _watcherGate = new();
        private readonly ILogger<FolderWatcherService> _logger;
        private readonly IClipboardService _clipboardService;
        private readonly IFileService _fileService;
        private readonly IDialogService _dialogService;
        private readonly Func<string, FileSystemWatcher> _watcherFactory;
        private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
        private readonly AsyncLock _scanLock = new();
        private readonly System.Timers.Timer _debounceTimer;
        private readonly System.Timers.Timer _errorResetTimer;
        private readonly CancellationTokenSource _watcherCts = new();
        private readonly CancellationToken _shutdownToken;
        private bool _isPaused;
        private volatile bool _disposed;
        private volatile int _isProcessingEvents;  // 0 = idle, 1 = processing (use Interlocked for thread safety)

        // Public events
        public event EventHandler? FolderChanged;

        public FolderWatcherService(
            ILogger<FolderWatcherService> logger,
            IClipboardService clipboardService,
            IFileService fileService,
            IDialogService dialogService)
            : this(
                logger,
                clipboardService,
                fileService,
                dialogService,
                path => new FileSystemWatcher(path),
                (delay, cancellationToken) => Task.Delay(delay, cancellationToken))
        {
        }

        internal FolderWatcherService(
            ILogger<FolderWatcherService> logger,
            IClipboardService clipboardService,
            IFileService fileService,
            IDialogService dialogService,
            Func<string, FileSystemWatcher> watcherFactory,
            Func<TimeSpan, CancellationToken, Task> delayAsync)
        {
            _logger = logger;
            _clipboardService = clipboardService;
            _fileService = fileService;
            _dialogService = dialogService;
            _watcherFactory = watcherFactory ?? throw new ArgumentNullException(nameof(watcherFactory));
            _delayAsync = delayAsync ?? throw new ArgumentNullException(nameof(delayAsync));
            _shutdownToken = _watcherCts.Token;

            // Initialize debounce timer
            _debounceTimer = new System.Timers.Timer(500) { AutoReset = false };
            // With AutoReset off, the timer fires once, 500 ms after the last restart, so a burst
            // of changes yields a single notification.
            _debounceTimer.Elapsed += (s, e) => OnFolderChangedDebounced();

            // Initialize error reset timer
            _errorResetTimer = new System.Timers.Timer(ERROR_RESET_INTERVAL_MS) { AutoReset = true };
            _errorResetTimer.Elapsed += (s, e) => ResetErrorCounts();
            _errorResetTimer.Start();
        }

        public async Task<IEnumerable<ReviewedFolder>> GetReviewedFoldersAsync(string rootPath)
        {
            // Watchers are intentionally left running across calls: stopping them here
            // would leave the UI with no change notifications until the next refresh,
            // and rebuilding watchers on every refresh causes avoidable event-buffer churn.

            if (string.IsNullOrWhiteSpace(rootPath))
                throw new ArgumentException("rootPath cannot be null or whitespace", nameof(rootPath));

            if (!Path.IsPathRooted(rootPath))
                throw new ArgumentException("rootPath must be an absolute path", nameof(rootPath));

            // Scans are serialized. A caller that cannot get the lock within 5 seconds gets an
            // empty listing, not an exception, so callers cannot tell a busy service from an empty
            // root.
            await using var scanLease = await _scanLock.TryLockAsync(TimeSpan.FromSeconds(5));
            if (scanLease == null)
            {
                _logger.LogWarning("Could not acquire scan lock within timeout period");
                return Enumerable.Empty<ReviewedFolder>();
            }

            var folders = new List<ReviewedFolder>();

            // A missing review folder is the initial state, not a failure: create it
            // (empty listing until content is written) and watch it like any other
            // root so the list appears as soon as content shows up. A root that
            // cannot be created yields an empty listing.
            if (!Directory.Exists(rootPath))
            {
                try
                {
                    Directory.CreateDirectory(rootPath);
                    _logger.LogInformation("Created root path {RootPath}", rootPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Root path {RootPath} could not be created", rootPath);
                    return folders;
                }
            }

            // The configured path can differ (e.g. in its trailing separator) from the
            // full path the watchers are keyed by. Register the normalized form so the
            // root's own watcher is recognized as a root during stale cleanup.
            _rootPaths.TryAdd(NormalizeKey(Path.GetFullPath(rootPath)), 0);

            // Watch the root itself so folder creation/deletion is noticed even when no
            // module folders exist yet; the root watcher deliberately skips subdirectories.
            await SetupWatcherAsync(rootPath, includeSubdirectories: false).ConfigureAwait(false);

            // Drop watchers whose folders no longer exist before listing the folders below.
            await CleanupStaleWatchersAsync().ConfigureAwait(false);

            // Get all subdirectories
            var moduleFolders = new List<string>();
            
            // First, set up a watcher for each module folder and collect its subfolders
            foreach (var dir in Directory.GetDirectories(rootPath))
            {
                // A folder can vanish between the listing and this check; it is skipped instead of
                // failing the scan.
                if (!Directory.Exists(dir)) continue;
                
                try
                {
                    // A module watcher includes subdirectories, so changes at any depth below a
                    // module trigger a rescan. The root watcher only sees its direct children.
                    await SetupWatcherAsync(dir).ConfigureAwait(false);
                    
                    // Get subdirectories (which should be our folders we're looking for)
                    var subDirs = Directory.GetDirectories(dir);
                    foreach (var subDir in subDirs)
                    {
                        if (Directory.Exists(subDir))
                        {
                            moduleFolders.Add(subDir);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing module folder {ModuleFolder}", dir);
                }
            }

            // Process each folder and calculate its size in parallel with throttling
            var limiter = new SemaphoreSlim(Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2)));
            try
            {
                var tasks = moduleFolders.Select(async scanFolder =>
                {
                    await using var _ = await SemaphoreSlimHelpers.LeaseAsync(limiter).ConfigureAwait(false);
                    try
                    {
                        // Get folder size with improved error handling
                        var totalSize = await GetFolderSizeAsync(scanFolder).ConfigureAwait(false);

                        return new ReviewedFolder(_clipboardService, _fileService, _dialogService)
                        {
                            FolderDisplayName = Path.GetRelativePath(rootPath, scanFolder),
                            FolderPath = scanFolder,
                            FolderSize = SizeFormatter.Format(totalSize),
                            SizeInBytes = totalSize,
                            // Pre-read the upload marker so bindings stay synchronous.
                            UnconfirmedUpload = UnconfirmedUploadMarker.TryRead(scanFolder)
                        };
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        _logger.LogWarning("Skipping folder {ScanFolder}: {Message}", scanFolder, ex.Message);
                        return null;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _logger.LogWarning("Skipping inaccessible folder {ScanFolder}: {Message}", scanFolder, ex.Message);
                        return null;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing folder {ScanFolder}", scanFolder);
                        return null;
                    }
                });

                var results = await Task.WhenAll(tasks).ConfigureAwait(false);
                // Failed or skipped folders come back as null, and OfType drops them. The result
                // therefore holds only folders that were sized successfully.
                folders.AddRange(results.OfType<ReviewedFolder>());

                // Ordinal sort by folder name, case-insensitive on Windows
                var comparer = OperatingSystem.IsWindows()
                    ? StringComparer.OrdinalIgnoreCase
                    : StringComparer.Ordinal;
                folders.Sort((a, b) => comparer.Compare(a.FolderDisplayName, b.FolderDisplayName));
            }
            finally
            {
                limiter.Dispose();
            }

            return folders;
        }

        private async Task CleanupStaleWatchersAsync()
        {
            // This snapshots the stale entries first, so removing them below does not change the
            // collection being iterated.
            var stalePaths = _watchers.Where(entry => !Directory.Exists(entry.Key)).ToList();

            foreach (var entry in stalePaths)
            {
                var path = entry.Key;
                var watcher = entry.Value;

                // A vanished root is handed to the failure path instead, which re-creates
                // the root folder and its watcher so top-level watching is not silently dropped.
                if (_rootPaths.ContainsKey(path))
                {
                    // The watcher's own Path is passed, and HandleWatcherFailure normalizes it to
                    // the same key. Because the pair is removed there, a root reaching this point
                    // twice only recovers once.
                    HandleWatcherFailure(watcher.Path, watcher, false);
                    continue;
                }

                // Remove by key AND value pair so a concurrently recreated watcher
                // (which has a different value) is never removed here.
                if (!_watchers.TryRemove(entry))
                {
                    // The entry was already removed or replaced by another path.
                    continue;
                }

                // FileSystemWatcher.Dispose on an invalidated handle can block for a few
                // seconds. Keep that wait off the caller's thread and never crash on an
                // OS error here.
                await Task.Run(() =>
                {
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                        _logger.LogInformation("Removed stale watcher for path: {Path}", path);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            "Error disposing watcher for path {Path}: {Message}",
                            path, ex.Message);
                    }
                }).ConfigureAwait(false);
            }
        }

        private Task SetupWatcherAsync(string path, bool includeSubdirectories = true)
        {
            // Never let a watcher failure abort the surrounding scan: the caller keeps
            // processing its other folders.
            if (!TryStartWatcher(path, includeSubdirectories, out var failure)
                && failure is not null)
            {
                bool folderExists = Directory.Exists(path);
                _logger.Log(
                    folderExists ? LogLevel.Error : LogLevel.Warning,
                    failure,
                    "Failed to setup watcher for {Path} (folder exists: {FolderExists})",
                    path,
                    folderExists);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Resolves the tracking key for a path: full path with the trailing separator
        /// stripped, so a configured path with a trailing separator matches the watcher's
        /// path. Drive roots are left intact.
        /// </summary>
        private static string NormalizeKey(string fullPath)
        {
            // The drive or file system root is kept as is, because trimming "C:\" or "/" would
            // yield a different or empty path. For example, "/data/review/" becomes
            // "/data/review".
            return PathComparer.Equals(Path.GetPathRoot(fullPath), fullPath)
                ? fullPath
                : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Attempts to create and start a watcher for <paramref name="path"/>, placing it
        /// in the tracking dictionary. Watcher failures are not thrown; the exception is
        /// returned through <paramref name="failure"/> so the caller can log with the right context.
        /// Returns true when a watcher is registered for the path (including the case where
        /// one already exists and no new watcher was needed).
        /// </summary>
        private bool TryStartWatcher(
            string path,
            bool includeSubdirectories,
            out Exception? failure,
            bool isRecovery = false)
        {
            failure = null;
            path = Path.GetFullPath(path);
            var dictKey = NormalizeKey(path);

            lock (_watcherGate)
            {
                // Only recovery attempts are held to the budget. A normal setup from a folder scan
                // ignores it, which is how a path that used up its retries gets watched again on
                // the next load.
                if (_disposed || (isRecovery && IsRecoveryBudgetSpent(dictKey)))
                {
                    return false;
                }

                // A watcher is already registered for this path; no new one is needed.
                if (_watchers.ContainsKey(dictKey))
                {
                    return true;
                }
            }

            FileSystemWatcher? watcher = null;
            try
            {
                // Compute the FileSystemWatcher size from the current error count
                // e.g. errorCount=0 -> 32768 bytes (32KB), error=1 -> 65536 (64KB), etc.
                // MAX_BUFFER_SIZE is treated as an inclusive upper bound, and the value
                // is floored to a 4096-byte boundary after capping.
                var errorCount = _watcherErrorCounts.GetOrAdd(dictKey, 0);
                // Each buffer overflow doubles the size up to the cap. An error count of 0 gives
                // 32768, 1 gives 65536, and 2 or more gives min(131072, 65536) = 65536.
                var bufferSize = (int)Math.Min(DEFAULT_BUFFER_SIZE * Math.Pow(2, errorCount), MAX_BUFFER_SIZE);
                bufferSize = Math.Min(bufferSize, MAX_BUFFER_SIZE);
                // This keeps the buffer a multiple of 4096. With the current constants every value
                // is already aligned, so the step only matters if the constants change.
                bufferSize -= bufferSize % 4096;

                watcher = _watcherFactory(path);

                // Raw event forwarding only ever triggers a debounced folder rescan. File
                // and directory creation, deletion, rename and content changes are all
                // noticed so folder sizes and upload markers stay current.
                watcher.NotifyFilter = NotifyFilters.DirectoryName
                    | NotifyFilters.FileName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite;
                watcher.IncludeSubdirectories = includeSubdirectories;
                watcher.EnableRaisingEvents = false;
                watcher.Filter = "*";
                watcher.InternalBufferSize = bufferSize;

                watcher.Created += OnFolderChangedRaw;
                watcher.Deleted += OnFolderChangedRaw;
                watcher.Renamed += OnFolderChangedRaw;
                watcher.Changed += OnFolderChangedRaw;
                watcher.Error   += OnWatcherError;

                lock (_watcherGate)
                {
                    // Re-check inside the lock: disposal (under the same gate) must not
                    // see a new watcher appear, and a recovery must not recreate past
                    // its budget.
                    if (_disposed || (isRecovery && IsRecoveryBudgetSpent(dictKey)))
                    {
                        watcher.Dispose();
                        return false;
                    }

                    // Another thread registered this key between the first check and here. A
                    // watcher exists either way, so the extra one is disposed and the call counts
                    // as success.
                    if (!_watchers.TryAdd(dictKey, watcher))
                    {
                        watcher.Dispose();
                        _logger.LogDebug(
                            "Watcher for path {Path} was already registered; disposed the duplicate",
                            path);
                        return true;
                    }

                    // Notifications start only once the watcher is tracked, so a failing
                    // start always has an entry the error path can remove. The pause state
                    // is read under the lock: a pause that landed while this watcher was
                    // being prepared must not come out of it with events switched on.
                    try
                    {
                        if (!_isPaused)
                        {
                            watcher.EnableRaisingEvents = true;
                        }
                    }
                    catch
                    {
                        // Only this exact watcher is removed, by key and value pair, so a watcher
                        // registered for the key in the meantime is left alone. The outer catch
                        // then disposes this one and reports the failure.
                        _watchers.TryRemove(new KeyValuePair<string, FileSystemWatcher>(dictKey, watcher));

                        throw;
                    }
                }
                _logger.LogInformation(
                    "Created new watcher for path: {Path} with buffer size: {BufferSize:N0} bytes",
                    LogPath.Shorten(path), bufferSize);

                return true;
            }
            catch (Exception ex)
            {
                watcher?.Dispose();
                failure = ex;
                return false;
            }
        }

        public void PauseWatching()
        {
            if (_disposed) return;
            _isPaused = true;

            // Watchers added while paused stay disabled because TryStartWatcher reads the pause
            // flag under the gate.
            foreach (var watcher in _watchers.Values)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Error pausing watcher: {Message}", ex.Message);
                }
            }
            _logger.LogInformation("Folder watching paused");
        }

        public void ResumeWatching()
        {
            if (_disposed) return;
            _isPaused = false;

            foreach (var watcher in _watchers.Values)
            {
                try
                {
                    // Enabling a watcher whose folder disappeared would throw, so vanished
                    // folders are skipped; stale cleanup removes their watchers.
                    if (Directory.Exists(watcher.Path))
                    {
                        watcher.EnableRaisingEvents = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Error resuming watcher: {Message}", ex.Message);
                }
            }
            _logger.LogInformation("Folder watching resumed");
        }
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            if (_disposed) return;

            var exception = e.GetException();
            var errorMessage = exception.Message;

            // The sender identifies the failed watcher; without it only the exception
            // can be logged.
            if (sender is not FileSystemWatcher failedWatcher)
            {
                _logger.LogError(
                    exception,
                    "FileSystemWatcher error: {ErrorMessage}",
                    errorMessage);
                return;
            }

            var failedPath = failedWatcher.Path;
            bool folderStillExists = Directory.Exists(failedPath);
            _logger.Log(
                folderStillExists ? LogLevel.Error : LogLevel.Warning,
                exception,
                "FileSystemWatcher error: {ErrorMessage} for {Path} ({ExceptionType}, HResult {HResult}, native error {NativeErrorCode}, folder exists: {FolderExists})",
                errorMessage,
                failedPath,
                exception.GetType().Name,
                exception.HResult,
                (exception as System.ComponentModel.Win32Exception)?.NativeErrorCode,
                folderStillExists);
                    
            // Check if this is a buffer overflow error
            // "Too many changes at once in directory" is the typical error during VMware scans
            bool isBufferOverflow = exception is InternalBufferOverflowException
                ||
                errorMessage.Contains("Too many changes at once", StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("internal buffer overflow", StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("buffer overflow", StringComparison.OrdinalIgnoreCase);
            
            // Log buffer overflows; the recreated watcher gets a larger buffer
            if (isBufferOverflow)
            {
                _logger.LogWarning(
                    "Buffer overflow detected for path: {Path}. This typically occurs during high-frequency file operations like VMware scans.", 
                    failedPath);
            }
            
            HandleWatcherFailure(failedPath, failedWatcher, isBufferOverflow);
        }

        private void HandleWatcherFailure(string path, FileSystemWatcher watcher, bool isBufferOverflow)
        {
            string dictKey = NormalizeKey(path);
            bool startRecovery;

            // Captured before the watcher is disposed.
            bool includeSubdirectories;

            try
            {
                includeSubdirectories = watcher.IncludeSubdirectories;
                var errorCount = 0;
                int recoveryCount;

                lock (_watcherGate)
                {
                    // Only this exact watcher generation may be recovered: a late Error
                    // event from an already recreated or reconciled-away watcher must not
                    // spawn another recovery. Removing the key/value pair means a foreign
                    // watcher that wins a key race in the meantime is never removed here.
                    if (_disposed
                        || !_watchers.TryRemove(new KeyValuePair<string, FileSystemWatcher>(dictKey, watcher)))
                    {
                        _logger.LogDebug(
                            "Ignoring error from a watcher that is no longer tracked for path: {Path}",
                            path);
                        return;
                    }

                    // Buffer overflows raise this path's error count so the next watcher
                    // gets a larger buffer.
                    if (isBufferOverflow)
                    {
                        // The error count only grows on buffer overflows, so other failures retry
                        // with the same buffer size.
                        errorCount = _watcherErrorCounts.AddOrUpdate(dictKey, 1, (k, c) => c + 1);
                    }

                    // Every failure counts against this path's recovery budget, which the
                    // error reset timer restores.
                    recoveryCount = _recoveryCounts.AddOrUpdate(dictKey, 1, (_, c) => c + 1);

                    // Recovery is serialized per path: at most one recreation loop runs
                    // for a key, even when several error events arrive at once. Further
                    // failures while one is running only schedule another round through
                    // _pendingRecoveries instead of spawning competing loops.
                    if (recoveryCount <= MAX_RETRY_ATTEMPTS)
                    {
                        // The first failure for a key owns the recovery loop. Later failures only
                        // mark a pending round, which the running loop picks up after its current
                        // pass.
                        if (_recoveringPaths.TryAdd(dictKey, 0))
                        {
                            startRecovery = true;
                        }
                        else
                        {
                            _pendingRecoveries[dictKey] = 0;
                            startRecovery = false;
                        }
                    }
                    else
                    {
                        startRecovery = false;
                    }
                }

                // Dispose stays outside the lock: it can block for seconds while
                // the OS closes the watcher's handle.
                StopAndDisposeWatcher(watcher, path);

                if (isBufferOverflow)
                {
                    _logger.LogInformation(
                        "Buffer overflow error count for path '{Path}': {ErrorCount}", 
                        path, 
                        errorCount);
                }

                if (recoveryCount > MAX_RETRY_ATTEMPTS)
                {
                    _logger.LogWarning(
                        "Watcher for path '{Path}' failed {RecoveryCount} times within {ResetIntervalMinutes} minutes; it is not recreated until reviewed folders are loaded again.",
                        path,
                        recoveryCount,
                        ERROR_RESET_INTERVAL_MS / 60000);
                    return;
                }

                // Recreation runs off this error callback; the recovery task reports
                // its own failures.
                if (startRecovery)
                {
                    // Task.Run keeps the backoff delays and recreation off the watcher's error
                    // callback thread.
                    Task.Run(() => RecoverWatcherAsync(path, dictKey, includeSubdirectories))
                        .FireAndForgetSafeAsync(_logger, $"Failed to recover folder watcher for {path}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error recovering from watcher failure for path '{Path}'", 
                    path);
            }
        }

        private void StopAndDisposeWatcher(FileSystemWatcher watcher, string path)
        {
            try
            {
                // Stop raising events first; a failure here must not keep the watcher
                // from being disposed.
                watcher.EnableRaisingEvents = false;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(
                    "Error stopping failed watcher for path {Path}: {Message}",
                    path, ex.Message);
            }

            // Dispose can block for a few seconds when the native handle was invalidated.
            watcher.Dispose();
        }

        private async Task RecoverWatcherAsync(string path, string dictKey, bool includeSubdirectories)
        {
            bool released = false;

            try
            {
                // Another round only runs when an error event arrived while the previous
                // round was running.
                while (true)
                {
                    // Each pass makes up to three attempts. A pending mark set during the pass
                    // makes the loop run another full pass.
                    await RunRecoveryAttemptsAsync(path, dictKey, includeSubdirectories).ConfigureAwait(false);

                    lock (_watcherGate)
                    {
                        // Errors that came in while this loop was away scheduled another
                        // round through _pendingRecoveries; otherwise the slot is released
                        // so a later failure can start a fresh loop. The release happens
                        // inside the lock handing off to the next error event, so two
                        // loops can never own the same key at once.
                        if (_disposed || !_pendingRecoveries.TryRemove(dictKey, out _))
                        {
                            // The slot is released under the same gate in which
                            // HandleWatcherFailure decides between starting a loop and marking a
                            // pending round. A failure therefore either sees this loop and marks
                            // pending before this check, or sees the slot free and starts its own
                            // loop.
                            _recoveringPaths.TryRemove(dictKey, out _);
                            released = true;
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
            {
                _logger.LogDebug("Watcher recreation cancelled for path: {Path}", path);
            }
            finally
            {
                // This path is taken when the loop exits through an exception or cancellation. The
                // pending mark is also cleared, so a later failure starts a fresh loop instead of
                // waiting on a loop that no longer runs.
                if (!released)
                {
                    // Recovery ended early (cancelled or failed): clear the slot.
                    lock (_watcherGate)
                    {
                        _pendingRecoveries.TryRemove(dictKey, out _);
                        _recoveringPaths.TryRemove(dictKey, out _);
                    }
                }
            }
        }

        /// <summary>
        /// One bounded pass of recreation attempts with exponential backoff. Shutdown
        /// cancels the backoff and is checked again after each delay.
        /// </summary>
        private async Task RunRecoveryAttemptsAsync(string path, string dictKey, bool includeSubdirectories)
        {
            Exception? lastFailure = null;

            for (int attempt = 1; attempt <= MAX_RETRY_ATTEMPTS; attempt++)
            {
                lock (_watcherGate)
                {
                    // Defensive: a tracked watcher means there is nothing to recover.
                    if (_watchers.ContainsKey(dictKey))
                    {
                        // A scan may have registered a new watcher for this key while the loop was
                        // waiting. Creating another one would then be redundant.
                        return;
                    }
                }

                // The backoff doubles per attempt: 1000 ms, then 2000 ms, then 4000 ms, so a pass
                // waits about 7 seconds at most.
                int delay = RETRY_DELAY_BASE_MS * (1 << (attempt - 1));

                _logger.LogInformation(
                    "Scheduling watcher recreation for path '{Path}' in {DelayMs}ms (attempt {Attempt}/{MaxRetryAttempts})",
                    path, delay, attempt, MAX_RETRY_ATTEMPTS);

                // Shutdown cancels the token, so this delay throws OperationCanceledException.
                // RecoverWatcherAsync catches it only when the shutdown token is the cause.
                await _delayAsync(TimeSpan.FromMilliseconds(delay), _shutdownToken).ConfigureAwait(false);

                if (_disposed || _shutdownToken.IsCancellationRequested)
                {
                    return;
                }

                if (TryRecreateWatcher(path, dictKey, includeSubdirectories, out lastFailure))
                {
                    _logger.LogInformation(
                        "Recreated watcher for path: {Path} (attempt {Attempt}/{MaxRetryAttempts})",
                        LogPath.Shorten(path), attempt, MAX_RETRY_ATTEMPTS);

                    // Events that arrived during recovery were dropped, so a full rescan
                    // is scheduled to pick up whatever changed in the meantime.
                    RestartDebounceTimer();
                    return;
                }

                // A false result with no exception comes from TryStartWatcher or
                // TryRecreateWatcher backing off because of disposal or a spent budget, not from
                // an OS failure.
                if (lastFailure is null)
                {
                    // Disposed or over budget; retrying cannot help either case.
                    return;
                }

                // Every attempt result is logged, not just the last one: a watcher that
                // keeps failing for a folder that exists points at a permission problem,
                // while one that fails with a vanished folder waits out the retry budget.
                _logger.LogInformation(
                    lastFailure,
                    "Watcher recreation attempt {Attempt}/{MaxRetryAttempts} failed for path '{Path}' (folder exists: {FolderExists})",
                    attempt, MAX_RETRY_ATTEMPTS, path, Directory.Exists(path));
            }

            _logger.LogWarning(
                lastFailure,
                "Gave up recreating watcher for path '{Path}' after {MaxRetryAttempts} attempts (folder exists: {FolderExists}). It is set up again the next time reviewed folders are loaded.",
                path, MAX_RETRY_ATTEMPTS, Directory.Exists(path));
        }

        /// <summary>
        /// Recreates a single watcher. Re-creates the directory first when it disappeared
        /// and the path belongs to a root this service explicitly watches - blindly
        /// recreating any other deleted directory would defeat the point of deleting it.
        /// </summary>
        private bool TryRecreateWatcher(
            string path, string dictKey, bool includeSubdirectories, out Exception? failure)
        {
            failure = null;

            lock (_watcherGate)
            {
                // A spent path budget means the loop must stand down.
                if (IsRecoveryBudgetSpent(dictKey))
                {
                    return false;
                }
            }

            // Only registered roots are recreated when missing. A deleted module folder stays
            // deleted, and its recovery attempts fail until the budget runs out.
            if (_rootPaths.ContainsKey(dictKey) && !Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                    _logger.LogInformation("Re-created missing root folder {Path}", path);
                }
                catch (Exception ex)
                {
                    failure = ex;
                    return false;
                }
            }

            return TryStartWatcher(path, includeSubdirectories, out failure, isRecovery: true);
        }

        private bool IsRecoveryBudgetSpent(string dictKey)
        {
            // The budget counts failures, so it is spent only once a path has failed more than
            // three times since the last reset.
            return _recoveryCounts.GetValueOrDefault(dictKey, 0) > MAX_RETRY_ATTEMPTS;
        }

        private void RestartDebounceTimer()
        {
            try
            {
                _debounceTimer.Stop();
                _debounceTimer.Start();
            }
            catch (ObjectDisposedException)
            {
                // Service disposed during shutdown
            }
        }

        private void ResetErrorCounts()
        {
            if (_disposed) return;
            try
            {
                var resetPaths = new List<string>();
                foreach (var kvp in _watcherErrorCounts)
                {
                    if (kvp.Value > 0)
                    {
                        resetPaths.Add(kvp.Key);
                    }
                }

                foreach (var path in resetPaths)
                {
                    // Counts are set back to zero rather than removed, so the buffer size returns
                    // to the default for the next watcher created for the path.
                    _watcherErrorCounts.AddOrUpdate(path, 0, (_, __) => 0);
                }

                // A clean reset interval also restores the recovery budget for every path.
                lock (_watcherGate)
                {
                    // This is cleared under the gate because budget checks and count increments
                    // happen under the same gate. A check therefore never sees a half-finished
                    // reset.
                    _recoveryCounts.Clear();
                }

                if (resetPaths.Count > 0)
                {
                    _logger.LogDebug("Reset error counts for {PathCount} paths", resetPaths.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error resetting error counts: {Message}", ex.Message);
            }
        }

        private void OnFolderChangedRaw(object sender, FileSystemEventArgs e)
        {
            // A late raw event after disposal or while paused must not restart the
            // debounce timer.
            if (_disposed || _isPaused) return;

            // Use Interlocked.Exchange for atomic flag handling
            if (Interlocked.Exchange(ref _isProcessingEvents, 1) == 1)
            {
                return; // Already processing an event
            }
            
            try
            {
                _debounceTimer.Stop();
                _debounceTimer.Start();
            }
            catch (ObjectDisposedException)
            {
                // Service disposed during shutdown
            }
            finally
            {
                // Reset the flag once the timer is restarted
                Interlocked.Exchange(ref _isProcessingEvents, 0);
            }
        }

        private void OnFolderChangedDebounced()
        {
            if (_disposed || _isPaused) return;

            try
            {
                // Remove stale watchers in the background on every notification;
                // the outcome is intentionally unobserved (failures are logged inside).
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await CleanupStaleWatchersAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "CleanupStaleWatchersAsync failed in OnFolderChangedDebounced");
                    }
                });
                FolderChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in folder change event handler");
            }
        }

        private async Task<long> GetFolderSizeAsync(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                return 0;
                
            try
            {
                // Configure to handle big directories efficiently
                var opts = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint, // Skip symlinks to avoid issues
                    ReturnSpecialDirectories = false
                };
                
                // Parallelize file enumeration with better resource management
                var maxDop = Math.Max(1, Environment.ProcessorCount / 2); // Limit parallelism to avoid I/O contention
                
                // Files that fail to read count as 0 bytes, so the total can be lower than the
                // real size instead of the folder being skipped. Reparse points are skipped so
                // links cannot cause loops or double counting.
                return await Task.Run(() =>
                    Directory.EnumerateFiles(folderPath, "*", opts)
                             .AsParallel()
                             .WithDegreeOfParallelism(maxDop)
                             .Select(file =>
                             {
                                 try
                                 {
                                     return new FileInfo(file).Length;
                                 }
                                 catch (Exception ex)
                                 {
                                     _logger.LogDebug("Error getting size for file {File}: {Message}", file, ex.Message);
                                     return 0L;
                                 }
                             })
                             .Sum())
                .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error calculating folder size for {FolderPath}", folderPath);
                return 0;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag is flipped under the watcher gate, so a concurrent watcher start
            // either registers before disposal or sees the flag and backs off.
            bool alreadyDisposed;

            // Setting the flag under the gate means TryStartWatcher, which checks the flag under
            // the same gate, can never add a watcher after the loop below has taken its snapshot.
            lock (_watcherGate)
            {
                alreadyDisposed = _disposed;
                _disposed = true;
            }

            if (alreadyDisposed) return;

            if (disposing)
            {
                // Make sure we're not in the middle of processing events
                _isPaused = true;
                
                // Cancel any running tasks
                _watcherCts.Cancel();
                _scanLock.Dispose();
                
                // Stop and dispose timers
                _debounceTimer.Dispose();
                _errorResetTimer.Dispose();
                _watcherCts.Dispose();
                
                // Dispose watchers
                foreach (var watcher in _watchers.Values)
                {
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Created -= OnFolderChangedRaw;
                        watcher.Deleted -= OnFolderChangedRaw;
                        watcher.Renamed -= OnFolderChangedRaw;
                        watcher.Changed -= OnFolderChangedRaw;
                        watcher.Error -= OnWatcherError;
                        watcher.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Error disposing watcher: {Message}", ex.Message);
                    }
                }
                // _recoveringPaths is not cleared here. A running loop sees the disposed flag and
                // removes its own slot.
                _watchers.Clear();
                _watcherErrorCounts.Clear();
                _recoveryCounts.Clear();
                _pendingRecoveries.Clear();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~FolderWatcherService()
        {
            // When called from the finalizer, only the disposed flag is set. Managed timers and
            // watchers are not touched, because they may already be finalized.
            Dispose(false);
        }
    }
}
