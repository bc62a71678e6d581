/*
 * Keeps two folder counts, each computed by the file service, and watches both folders so that
 * creating, deleting or renaming a directory triggers a recount, exposing the counts as observable
 * properties. The internal constructor stores its dependencies and paths, starts the watchers, and
 * then takes the initial counts. The public constructor points the review count at the collected
 * folder and the upload count at the reviewed folder. Watchers live in a dictionary keyed by path,
 * and every add and remove on it happens under one lock, together with the disposed flag. A
 * watcher that errors, or whose handler throws, is replaced in the background after a five-second
 * wait that can be cancelled, and disposal cancels that wait and tears down all watchers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Utils;
using TaskExtensions = TeldeVia.Core.Utils.TaskExtensions;

namespace TeldeVia.Core.Services
{
    public class ScanCountService : ObservableObject, IScanCountService, IDisposable
    {
        /// <summary>
        /// Holds one watcher per folder path, keyed by the watched directory, so a second watcher
        /// for the same path is refused at registration rather than replacing the first.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileSystemWatcher> _watchers = new();
        /// <summary>
        /// Serializes every add to and remove from _watchers with writes to _disposed, so a
        /// background recovery cannot register a new watcher after Dispose has cleared the
        /// dictionary.
        /// </summary>
        private readonly object _watcherGate = new();
        private readonly CancellationTokenSource _shutdown = new();
        private readonly IFileService _fileService;
        private readonly ILogger<ScanCountService> _logger;
        private readonly Func<string, FileSystemWatcher> _watcherFactory;
        /// <summary>
        /// Wait used before recreating a failed watcher; because it takes the shutdown token,
        /// Dispose can end the wait early.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
        /// <summary>
        /// Captured once because reading Token from a disposed CancellationTokenSource throws, and
        /// recovery code may still run after Dispose has disposed _shutdown.
        /// </summary>
        private readonly CancellationToken _shutdownToken;

        private int _scanCountReview = 0;
        private int _scanCountUpload = 0;
        private bool _disposed;
        private string _pathReview = string.Empty;
        private string _pathUpload = string.Empty;

        /// <summary>
        /// Test seam: inject review/upload paths and a watcher factory so the
        /// public constructor's wiring is unit-testable without real FileSystemWatcher.
        /// </summary>
        internal ScanCountService(IFileService fileService, ILogger<ScanCountService> logger, string pathReview, string pathUpload,
            Func<string, FileSystemWatcher> watcherFactory,
            Func<TimeSpan, CancellationToken, Task> delayAsync)
        {
            _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _watcherFactory = watcherFactory ?? throw new ArgumentNullException(nameof(watcherFactory));
            _delayAsync = delayAsync ?? throw new ArgumentNullException(nameof(delayAsync));
            _shutdownToken = _shutdown.Token;
            // Paths go straight into the fields, bypassing the property setters, so no change
            // notification or recount fires before the watchers exist; the explicit updates below
            // take the initial counts.
            _pathReview = pathReview ?? throw new ArgumentNullException(nameof(pathReview));
            _pathUpload = pathUpload ?? throw new ArgumentNullException(nameof(pathUpload));
            // Must follow the path assignments, because setup reads PathReview and PathUpload to
            // decide which folders exist and can be watched.
            SetupFolderWatcher();
            UpdateScanCountReview();
            UpdateScanCountUpload();
        }

        // The public constructor wires the product defaults: the shared application
        // folders and a watcher factory over the real file system.
        public ScanCountService(IFileService fileService, ILogger<ScanCountService> logger)
            : this(fileService, logger,
                ApplicationPaths.CollectedPath,
                ApplicationPaths.ReviewedPath,
                path => new FileSystemWatcher(path),
                (delay, cancellationToken) => Task.Delay(delay, cancellationToken))
        {
        }

        public int ScanCountReview
        {
            get => _scanCountReview;
            private set
            {
                // A negative count is logged and discarded, so the previous value stays: with 3
                // stored, setting -1 leaves 3 and raises no notification.
                if (value < 0)
                {
                    _logger.LogError($"ScanCountReview: Attempted to set ScanCountReview to a negative value: {value}");
                    return;
                }
                SetProperty(ref _scanCountReview, value, nameof(ScanCountReview));
            }
        }

        public int ScanCountUpload
        {
            get => _scanCountUpload;
            private set
            {
                // Unlike the review count, a negative upload count is clamped: setting -1 logs an
                // error and stores 0, raising a notification only if the stored value was not
                // already 0.
                if (value < 0)
                {
                    _logger.LogError($"ScanCountUpload: Attempted to set ScanCountUpload to a negative value: {value}");
                    SetProperty(ref _scanCountUpload, 0, nameof(ScanCountUpload));
                    return;
                }
                SetProperty(ref _scanCountUpload, value, nameof(ScanCountUpload));
            }
        }

        public string PathReview
        {
            get => _pathReview;
            set
            {
                // SetProperty returns true only when the value actually changed, so assigning the
                // same path again does not trigger a recount.
                if (SetProperty(ref _pathReview, value, nameof(PathReview)))
                {
                    UpdateScanCountReview();
                }
            }
        }

        public string PathUpload
        {
            get => _pathUpload;
            set
            {
                if (SetProperty(ref _pathUpload, value, nameof(PathUpload)))
                {
                    UpdateScanCountUpload();
                }
            }
        }

        private void SetupFolderWatcher()
        {
            // Disposes any watchers already tracked, so repeated setup never leaves two watchers
            // on one folder.
            CleanUpWatchers();
            try
            {
                // A folder that is missing at setup is skipped without error and gets no watcher
                // here.
                if (Directory.Exists(PathReview))
                {
                    var watcher = AddWatcherForDirectory(PathReview, UpdateScanCountReview);
                    if (watcher != null) TryTrackAndStartWatcher(PathReview, watcher);
                }
                if (Directory.Exists(PathUpload))
                {
                    var watcher = AddWatcherForDirectory(PathUpload, UpdateScanCountUpload);
                    if (watcher != null) TryTrackAndStartWatcher(PathUpload, watcher);
                }
            }
            catch (Exception ex)
            {
                // Reached when starting a watcher rethrows; all watchers are then torn down,
                // including one already running for the review folder, so a partial setup is not
                // left behind.
                _logger.LogError(ex, "ScanCountService: An error occurred while setting up the folder watchers.");
                CleanUpWatchers();
            }
        }

        private FileSystemWatcher? AddWatcherForDirectory(string directoryPath, Action updateAction)
        {
            FileSystemWatcher? watcher = null;
            try
            {
                watcher = _watcherFactory(directoryPath);
                // Only directory names are watched, so creating or changing files raises no event;
                // the count is refreshed only when folders appear, vanish or are renamed.
                watcher.NotifyFilter = NotifyFilters.DirectoryName;
                // Needed so that directories created below the first level, not only direct
                // children, raise events.
                watcher.IncludeSubdirectories = true;
                // Each handler logs and recounts; if that throws, the same recovery used for the
                // Error event replaces this watcher. The lambdas capture the local watcher, which
                // is already assigned here, so recovery receives this exact instance.
                watcher.Created += (_, e) =>
                {
                    try
                    {
                        _logger.LogInformation("Directory created: {Path}", LogPath.Shorten(e.FullPath));
                        updateAction();
                    }
                    catch (Exception ex)
                    {
                        TaskExtensions.FireAndForgetSafeAsync(
                            RecoverWatcherAsync(directoryPath, updateAction, watcher, ex),
                            _logger,
                            $"Failed to recover scan-count watcher for {directoryPath}.");
                    }
                };
                watcher.Deleted += (_, e) =>
                {
                    try
                    {
                        _logger.LogInformation("Directory deleted: {Path}", LogPath.Shorten(e.FullPath));
                        updateAction();
                    }
                    catch (Exception ex)
                    {
                        TaskExtensions.FireAndForgetSafeAsync(
                            RecoverWatcherAsync(directoryPath, updateAction, watcher, ex),
                            _logger,
                            $"Failed to recover scan-count watcher for {directoryPath}.");
                    }
                };
                watcher.Renamed += (_, e) =>
                {
                    try
                    {
                        _logger.LogInformation("Directory renamed: {OldPath} -> {Path}", LogPath.Shorten(e.OldFullPath), LogPath.Shorten(e.FullPath));
                        updateAction();
                    }
                    catch (Exception ex)
                    {
                        TaskExtensions.FireAndForgetSafeAsync(
                            RecoverWatcherAsync(directoryPath, updateAction, watcher, ex),
                            _logger,
                            $"Failed to recover scan-count watcher for {directoryPath}.");
                    }
                };
                // Raised when the watcher itself fails, for example when its internal buffer
                // overflows; recovery removes and disposes it and starts a replacement.
                watcher.Error += (_, e) =>
                {
                    TaskExtensions.FireAndForgetSafeAsync(
                        RecoverWatcherAsync(directoryPath, updateAction, watcher, e.GetException()),
                        _logger,
                        $"Failed to recover scan-count watcher for {directoryPath}.");
                };
            }
            catch (Exception ex)
            {
                // Any failure while configuring disposes the partly built watcher and returns
                // null, which callers treat as having no watcher for this folder.
                _logger.LogError(ex, $"AddWatcherForDirectory: Error adding watcher for directory {directoryPath} Ex: {ex}");
                watcher?.Dispose();
                watcher = null;
            }
            return watcher;
        }

        private bool TryTrackAndStartWatcher(string directoryPath, FileSystemWatcher watcher)
        {
            lock (_watcherGate)
            {
                // Refuses when the service is disposed or another watcher already holds this path;
                // the offered watcher is disposed here, so the caller must not use it after a
                // false return.
                if (_disposed || !_watchers.TryAdd(directoryPath, watcher))
                {
                    watcher.Dispose();
                    return false;
                }

                try
                {
                    // Enabled inside the lock, so Dispose or CleanUpWatchers cannot run between
                    // tracking the watcher and starting it.
                    watcher.EnableRaisingEvents = true;
                    return true;
                }
                catch
                {
                    // Removes the entry only if it still maps to this watcher, then rethrows so
                    // the caller's own handler sees the failure.
                    var tracked = new KeyValuePair<string, FileSystemWatcher>(directoryPath, watcher);
                    _watchers.TryRemove(tracked);
                    watcher.Dispose();
                    throw;
                }
            }
        }

        private async Task RecoverWatcherAsync(string directoryPath, Action updateAction, FileSystemWatcher failedWatcher, Exception ex)
        {
            var failed = new KeyValuePair<string, FileSystemWatcher>(directoryPath, failedWatcher);
            lock (_watcherGate)
            {
                // The pair must still match. If a recovery already started for this watcher, or
                // cleanup cleared it, TryRemove fails and nothing more happens, so two Error
                // events from one watcher start only one replacement.
                if (!_watchers.TryRemove(failed)) return;
                failedWatcher.Dispose();
            }

            _logger.LogError(ex, $"RecoverWatcherAsync: An error occurred while watching directory {directoryPath}.");
            // Dispose cancels the shutdown token, which ends this wait and the whole recovery.
            try { await _delayAsync(TimeSpan.FromSeconds(5), _shutdownToken).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                return;
            }
            try
            {
                // Checked again after the wait, because Dispose may have run during it.
                if (_disposed || _shutdownToken.IsCancellationRequested) return;
                // Recreates the watched folder in case it was deleted; when the folder already
                // exists this has no effect.
                Directory.CreateDirectory(directoryPath);
                var watcher = AddWatcherForDirectory(directoryPath, updateAction);
                if (watcher != null)
                {
                    // A false result means TryTrackAndStartWatcher has already disposed the new
                    // watcher.
                    if (!TryTrackAndStartWatcher(directoryPath, watcher))
                    {
                        _logger.LogWarning($"RecoverWatcherAsync: Another watcher for {directoryPath} was already registered; disposed the duplicate.");
                        return;
                    }
                    // Recounts, because folder changes made while no watcher was running raised no
                    // events.
                    updateAction();
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                // Only permission errors are handled here; any other exception faults the returned
                // task, which is passed to the fire-and-forget helper.
                _logger.LogError(uae, $"RecoverWatcherAsync: Permission denied while trying to access {directoryPath}.");
            }
        }

        private void UpdateScanCountReview()
        {
            try
            {
                ScanCountReview = _fileService.GetSecondLevelSubdirectoriesCount(PathReview);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateScanCountReview: An error occurred while updating the review scan count.");
            }
        }

        private void UpdateScanCountUpload()
        {
            try
            {
                int uploadCount = _fileService.GetSecondLevelSubdirectoriesCount(PathUpload);
                _logger.LogInformation($"UpdateScanCountUpload: GetSecondLevelSubdirectoriesCount returned: {uploadCount}");
                // Goes through the setter, so a negative result is logged and stored as 0.
                ScanCountUpload = uploadCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateScanCountUpload: An error occurred while updating the upload scan count.");
            }
        }

        public void CleanUpWatchers()
        {
            lock (_watcherGate)
            {
                // Holding the lock means no recovery can add or remove a watcher between disposing
                // these entries and clearing the dictionary.
                foreach (var watcher in _watchers)
                {
                    watcher.Value.Dispose();
                }
                _watchers.Clear();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_watcherGate)
            {
                // Setting the flag under the watcher lock makes repeated or concurrent calls
                // return here, and any later TryTrackAndStartWatcher sees it and disposes its
                // watcher.
                if (_disposed) return;
                _disposed = true;
            }

            if (disposing)
            {
                // Cancels before cleanup, so pending recovery waits end and return on cancellation
                // instead of rebuilding watchers.
                _shutdown.Cancel();
                CleanUpWatchers();
                // Disposed last; recovery code reads only the token captured in the constructor,
                // not _shutdown itself.
                _shutdown.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
