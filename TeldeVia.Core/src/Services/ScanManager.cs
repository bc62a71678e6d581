using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Utils;

namespace TeldeVia.Core.Services;

public partial class ScanManager : ObservableObject, IScanManager, IDisposable
{
    private const string HistoryFileName = "scanHistory.json";

    private readonly string _directoryPath = ApplicationPaths.LogsPath;
    private readonly ILogger<ScanManager> _logger;
    private readonly IUIDispatcher? _uiDispatcher; // Optional UI dispatcher

    // All access to _scanList and its events MUST be marshalled to the UI thread.
    private ObservableCollection<ScanTask> _scanList = new();

    // Lock object for synchronizing access to _scanList and its events.
    private readonly object _scanListGate = new();

    // Backing fields for exposing readonly views to the UI layer.
    private int _ongoingCount;
    private ReadOnlyObservableCollection<ScanTask>? _roScans;

    // Track ScansChanged handlers so they can be reattached after collection replacement and unsubscribed on dispose.
    private readonly List<NotifyCollectionChangedEventHandler> _scansChangedHandlers = new();
    // Lock object to protect mutations of the handlers list from concurrent subscribe/unsubscribe/rebind operations.
    private readonly object _handlersLock = new();

    // File system operations must be serialized across threads within the process.
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// Max attempts for the atomic File.Move replace step in <see cref="SaveScanListAsync()"/>.
    /// </summary>
    internal const int ReplaceFileAttempts = 5;

    public ReadOnlyObservableCollection<ScanTask> Scans
        => _roScans ??= new ReadOnlyObservableCollection<ScanTask>(_scanList);
    public event System.EventHandler OngoingScansCountChanged;
    public event NotifyCollectionChangedEventHandler ScansChanged
    {
        add
        {
            if (value == null)
                return;

            // Handlers go straight onto the current collection and are also recorded, so a later
            // collection replacement or Dispose can reattach or detach them.
            _scanList.CollectionChanged += value;
            lock (_handlersLock)
            {
                _scansChangedHandlers.Add(value);
            }
        }
        remove
        {
            if (value == null)
                return;

            _scanList.CollectionChanged -= value;
            lock (_handlersLock)
            {
                _scansChangedHandlers.Remove(value);
            }
        }
    }

    public int OngoingScansCount => _ongoingCount;

    // Completed when async state is loaded.
    public Task Initialization { get; private set; }

    public ScanManager(ILogger<ScanManager> logger, IUIDispatcher? uiDispatcher = null)
    {
        _logger = logger;
        _uiDispatcher = uiDispatcher;
        Initialization = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Load in a background task, then marshal to UI when reassigning collection or updating counters/properties.
        await LoadScanListAsync();
        // Subscribed only after the load, so the Clear and Add calls during reload do not trigger
        // a save per item or count loaded items twice.
        _scanList.CollectionChanged -= ScanList_CollectionChanged;
        _scanList.CollectionChanged += ScanList_CollectionChanged;
    }

    private void ScanList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Always attach handlers and persist from a background task (avoid UI-thread file IO).
        // Marshal only updates that touch UI-bound state.
        HandleCollectionChangedAsync(sender, e).ContinueWith(t =>
        {
            _logger.LogError(t.Exception, "HandleCollectionChangedAsync failed");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task HandleCollectionChangedAsync(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Attach/detach property-changed handlers to new/removed items.
        if (e.NewItems is not null)
        {
            foreach (ScanTask item in e.NewItems)
            {
                item.PropertyChanged += ScanTask_PropertyChanged;
                ScanRowPlaybackLog.Watch(item);
            }
        }

        if (e.OldItems is not null)
        {
            foreach (ScanTask item in e.OldItems)
            {
                item.PropertyChanged -= ScanTask_PropertyChanged;
                ScanRowPlaybackLog.Unwatch(item);
            }
        }

        // The save runs before the count update, so the OngoingScansCount notification for an add
        // arrives only after the file write finishes or fails.
        await SaveScanListAsync();
        // Update the ongoing scans count here
        try
        {
            // Maintain an approximate count of ongoing scans without locking.
            // This keeps the count in sync with new, removed, and updated ScanTask items.
            if (e.NewItems is not null)
            {
                foreach (ScanTask item in e.NewItems)
                {
                    if (!item.Completed)
                    {
                        // Adding an incomplete item raises the count by one, but the count is
                        // capped at the current list size so repeated or racing increments cannot
                        // report more ongoing scans than rows.
                        if (Interlocked.Increment(ref _ongoingCount) > _scanList.Count)
                        {
                            Interlocked.Exchange(ref _ongoingCount, _scanList.Count);
                        }
                    }
                }
            }

            if (e.OldItems is not null)
            {
                foreach (ScanTask item in e.OldItems)
                {
                    // Removal decrements are handled by RemoveScan; do not decrement here.
                    _ = item.Completed;
                }
            }

            // Marshal property notifications to the UI thread.
            InvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(OngoingScansCount));
                OngoingScansCountChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HandleCollectionChangedAsync Exception during OngoingScansCountChanged invocation");
        }
    }

    private void ScanTask_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ScanTask.Completed))
        {
            // Update the ongoing scans count when a scan's Completed property changes
            if (sender is ScanTask scan)
            {
                try
                {
                    // Update ongoing scan count using an approximate, non-blocking approach.
                    // Any mismatch with the collection is corrected on add, remove, and reload.
                    if (scan.Completed)
                    {
                        int originalValue;
                        int newValue;
                        do
                        {
                            originalValue = Volatile.Read(ref _ongoingCount);
                            // Compare-and-swap loop with a floor of 0: two completions racing on a
                            // count of 1 leave 0, not -1. The loop retries until no other thread
                            // changed the value between the read and the swap.
                            newValue = Math.Max(0, originalValue - 1);
                        }
                        while (Interlocked.CompareExchange(ref _ongoingCount, newValue, originalValue) != originalValue);
                    }

                    // Marshal property notifications to the UI thread (UI-safe).
                    InvokeOnUI(() =>
                    {
                        OnPropertyChanged(nameof(OngoingScansCount));
                        OngoingScansCountChanged?.Invoke(this, EventArgs.Empty);
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "ScanTask_PropertyChanged Exception during OngoingScansCountChanged invocation");
                }
            }
        }
    }

    /// <summary>
    /// Invokes the specified action on the UI thread using injected dispatcher if
    /// available. In headless environments, runs the action synchronously.
    /// </summary>
    public void InvokeOnUI(Action action)
    {
        // In an interactive session a missing dispatcher is treated as a configuration error
        // rather than running UI work on the caller's thread.
        if (Environment.UserInteractive && _uiDispatcher is null)
        {
            throw new InvalidOperationException("IUIDispatcher is null in interactive environment. Register a dispatcher implementation (e.g., services.AddDispatcherDefaults()) in your DI container.");
        }

        if (_uiDispatcher is null)
        {
            // Headless fallback
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in headless UI action execution");
                throw;
            }

            return;
        }

        // Runs synchronously through the dispatcher, so any code that calls this from inside a
        // held lock waits for the UI thread.
        _uiDispatcher.Invoke(action);
    }

    /// <summary>
    /// Invokes the specified asynchronous action on the UI thread using injected dispatcher if available. In headless environments, runs the action asynchronously and awaits it.
    /// </summary>
    public async Task InvokeOnUIAsync(Func<Task> actionAsync)
    {
        if (Environment.UserInteractive && _uiDispatcher is null)
        {
            throw new InvalidOperationException("IUIDispatcher is null in interactive environment. Register a dispatcher implementation (e.g., services.AddDispatcherDefaults()) in your DI container.");
        }

        if (_uiDispatcher is null)
        {
            // Headless fallback
            try
            {
                await actionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in headless UI async action execution");
                throw;
            }
            return;
        }

        await _uiDispatcher.InvokeAsync(actionAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Invokes the specified asynchronous action on the UI thread using injected dispatcher if available, honoring cancellation both before and after dispatch. In headless environments, runs the action
    /// asynchronously and awaits it with cancellation support.
    /// </summary>
    public async Task InvokeOnUIAsync(Func<Task> actionAsync, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (Environment.UserInteractive && _uiDispatcher is null)
        {
            throw new InvalidOperationException("IUIDispatcher is null in interactive environment. Register a dispatcher implementation (e.g., services.AddDispatcherDefaults()) in your DI container.");
        }

        if (_uiDispatcher is null)
        {
            // Headless fallback
            try
            {
                await actionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in headless UI async action execution");
                throw;
            }
            return;
        }

        // Honor cancellation even after dispatching the action
        cancellationToken.ThrowIfCancellationRequested();
        await _uiDispatcher.InvokeAsync(actionAsync).ConfigureAwait(false);
    }

    public void AddScan(ScanTask scanTask)
    {
        if (scanTask is null)
        {
            throw new ArgumentNullException(nameof(scanTask));
        }

        // Marshal UI-affecting state changes to appropriate thread
        InvokeOnUI(() =>
        {
            // Dedupe against the actual collection in case it already contains the scan.
            lock (_scanListGate)
            {
                // Contains uses the collection's equality test, so adding the same task twice is a
                // no-op and fires no CollectionChanged event.
                if (_scanList.Contains(scanTask))
                {
                    return;
                }
                _scanList.Add(scanTask);
            }
            // Let the CollectionChanged handler perform all necessary updates.
        });
    }

    public async Task AddScanAsync(ScanTask scanTask, CancellationToken cancellationToken = default)
    {
        if (scanTask is null)
        {
            throw new ArgumentNullException(nameof(scanTask));
        }

        await InvokeOnUIAsync(() =>
        {
            // Dedupe against the actual collection in case it already contains the scan.
            lock (_scanListGate)
            {
                if (_scanList.Contains(scanTask))
                {
                    return Task.CompletedTask;
                }
                _scanList.Add(scanTask);
                return Task.CompletedTask;
            }
            // Let the CollectionChanged handler perform all necessary updates.
        }, cancellationToken);
    }

    /// <summary>
    /// Try to remove the scan from the scan list.
    /// </summary>
    /// <param name="scanTask">The scan task to remove.</param>
    public void RemoveScan(ScanTask scanTask)
    {
        if (scanTask is null)
        {
            throw new ArgumentNullException(nameof(scanTask));
        }

        // Marshal UI-affecting state changes to appropriate thread
        bool wasOngoing = !scanTask.Completed;
        bool removed = false;
        InvokeOnUI(() =>
        {
            lock (_scanListGate)
            {
                removed = _scanList.Remove(scanTask);
            }
            // Let the CollectionChanged handler perform all necessary updates.
        });

        // Always sanitize the counter so a transient negative from a previous removal
        // can't leak into subsequent add/remove math.
        int observed;
        do
        {
            observed = Volatile.Read(ref _ongoingCount);
        }
        // Any negative value is reset to 0 before the decrement below. The loop stops as soon as
        // the observed value is not negative or the swap succeeds.
        while (observed < 0 &&
               Interlocked.CompareExchange(ref _ongoingCount, 0, observed) != observed);

        // Only decrement if the item was actually removed and it was an ongoing scan.
        if (wasOngoing && removed)
        {
            int originalValue;
            int newValue;
            do
            {
                originalValue = Volatile.Read(ref _ongoingCount);
                newValue = Math.Max(0, originalValue - 1);
            }
            while (Interlocked.CompareExchange(ref _ongoingCount, newValue, originalValue) != originalValue);

            InvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(OngoingScansCount));
                OngoingScansCountChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    public async Task RemoveScanAsync(ScanTask scanTask, CancellationToken cancellationToken = default)
    {
        if (scanTask is null)
        {
            throw new ArgumentNullException(nameof(scanTask));
        }

        // Same ordering as RemoveScan: the ongoing state is captured before the dispatch, and the
        // decrement happens only when Remove returned true.
        bool wasOngoing = !scanTask.Completed;
        bool removed = false;
        await InvokeOnUIAsync(() =>
        {
            lock (_scanListGate)
            {
                removed = _scanList.Remove(scanTask);
                return Task.CompletedTask;
            }
            // Let the CollectionChanged handler perform all necessary updates.
        }, cancellationToken);

        // Always sanitize the counter so a transient negative from a previous removal
        // can't leak into subsequent add/remove math.
        int observed;
        do
        {
            observed = Volatile.Read(ref _ongoingCount);
        }
        while (observed < 0 &&
               Interlocked.CompareExchange(ref _ongoingCount, 0, observed) != observed);

        // Only decrement if the item was actually removed and it was an ongoing scan.
        if (wasOngoing && removed)
        {
            int originalValue;
            int newValue;
            do
            {
                originalValue = Volatile.Read(ref _ongoingCount);
                newValue = Math.Max(0, originalValue - 1);
            }
            while (Interlocked.CompareExchange(ref _ongoingCount, newValue, originalValue) != originalValue);

            InvokeOnUI(() =>
            {
                OnPropertyChanged(nameof(OngoingScansCount));
                OngoingScansCountChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    public async Task SaveScanListAsync()
    {
        await SaveScanListAsync(CancellationToken.None);
    }

    public async Task SaveScanListAsync(CancellationToken cancellationToken)
    {
        // Take a thread-safe snapshot for serialization on the UI thread to avoid InvalidOperationException.
        List<ScanTask> snapshot = new();
        // The list is copied on the UI thread under the gate so serialization never enumerates the
        // live collection while it is being modified.
        await InvokeOnUIAsync(() =>
        {
            lock (_scanListGate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                snapshot = _scanList.ToList();
            }
            return Task.CompletedTask;
        }, cancellationToken);

        // Only one save touches the file at a time; the lease is released when this method exits,
        // including on cancellation or an exception.
        await using var saveLease =
            await SemaphoreSlimHelpers.LeaseAsync(_saveGate, cancellationToken).ConfigureAwait(false);

        try
        {
            // Serialize snapshot in a way that doesn't block the UI thread.
            cancellationToken.ThrowIfCancellationRequested();
            string json = JsonSerializer.Serialize(snapshot);

            // Ensure the directory exists
            if (!Directory.Exists(_directoryPath))
            {
                Directory.CreateDirectory(_directoryPath);
            }

            // Write the full content to a temp file, flush it, and then atomically replace the original.
            // This prevents readers from seeing a truncated or half-written file.
            cancellationToken.ThrowIfCancellationRequested();
            string filePath = Path.Combine(_directoryPath, HistoryFileName);
            string tempPath = filePath + ".tmp";
            // UTF-8 without a byte-order mark. The complete text goes to a .tmp file first, so a
            // failure mid-write leaves the previous history file intact.
            await File.WriteAllTextAsync(tempPath, json, new UTF8Encoding(false), cancellationToken)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // Retry the File.Move to ride out transient sharing violations.
            await ReplaceFileWithRetryAsync(() =>
            {
                File.Move(tempPath, filePath, overwrite: true);
            }, cancellationToken, firstDelayMilliseconds: 50).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Free up the disk location if possible so we don't leave orphaned temp files
            var tempErrorPath = Path.Combine(_directoryPath, HistoryFileName + ".tmp");
            try
            {
                if (File.Exists(tempErrorPath))
                {
                    File.Delete(tempErrorPath);
                }
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, $"Failed to clean up temp file: {tempErrorPath}");
            }

            _logger.LogError(ex, $"ScanManager: SaveScanListAsync: {ex.Message}");
            if (ex.InnerException != null)
            {
                _logger.LogError(ex.InnerException, $"ScanManager: SaveScanListAsync: Inner exception: {ex.InnerException.Message}");
            }
        }
    }

    private async Task LoadScanListAsync()
    {
        try
        {
            string filePath = Path.Combine(_directoryPath, HistoryFileName);
            if (File.Exists(filePath))
            {
                string json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
                var deserializeOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // A file holding JSON null becomes an empty list instead of a null reference;
                // malformed JSON throws and ends in the catch below.
                var loadedList = JsonSerializer.Deserialize<ObservableCollection<ScanTask>>(json, deserializeOptions)
                                 ?? new ObservableCollection<ScanTask>();

                // Normalize all DateCreated values to UTC
                foreach (var task in loadedList)
                {
                    // Deserialized dates may come back as Local or Unspecified; ToUniversalTime
                    // treats both as local time, so a value written without an offset is shifted
                    // by the machine's offset.
                    if (task.DateCreated.Kind != DateTimeKind.Utc)
                    {
                        task.DateCreated = task.DateCreated.ToUniversalTime();
                    }
                }

                // Filter scans created within the last week
                var cutoffDate = DateTime.UtcNow.AddDays(-7);
                // Deferred query: it is enumerated inside the UI action below, after the UTC
                // normalization above, so the cutoff comparison is always UTC against UTC. A task
                // created 8 days ago is dropped and one created 6 days ago is kept.
                var recentScans = loadedList.Where(task => task.DateCreated >= cutoffDate);

                // Marshal collection replacement to UI thread to avoid cross-thread access exceptions
                bool recovered = false;
                InvokeOnUI(() =>
                {
                    lock (_scanListGate)
                    {
                        _scanList.Clear();
                        foreach (var task in recentScans)
                        {
                            // Mark incomplete scans as failed since the client was closed
                            if (!task.Completed)
                            {
                                // Completed is set while the task is not yet in the new list and
                                // the collection handler is not yet attached, so this change does
                                // not decrement the count.
                                task.Completed = true;
                                task.Status = "Failed";
                                task.Message = "Scan was not completed";
                                ScanRowPlaybackLog.Recovered(task);
                                recovered = true;
                            }
                            _scanList.Add(task);
                        }
                        // Recomputes the count from the rebuilt list rather than adjusting it, so
                        // any drift from earlier approximate updates is dropped on load. Every
                        // recent task is now Completed, so this yields 0 whenever the file was
                        // read.
                        Interlocked.Exchange(ref _ongoingCount, _scanList.Count(s => !s.Completed));
                    }
                    OnPropertyChanged(nameof(OngoingScansCount));
                    OngoingScansCountChanged?.Invoke(this, EventArgs.Empty);
                });

                // Persist the corrected statuses to disk so "Failed" survives restart.
                if (recovered)
                {
                    // Reload marked unfinished tasks as failed only in memory; saving here keeps
                    // that state for the next start. Skipped when nothing changed, so a clean load
                    // does not rewrite the file.
                    await SaveScanListAsync().ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Any load failure, including a corrupt file, leaves an empty history rather than a
            // partial one.
            _logger.LogError(ex, $"ScanManager: Message: {ex.Message}");
            if (ex.InnerException != null)
            {
                _logger.LogError(ex.InnerException, $"Inner exception: {ex.InnerException.Message}");
            }

            // Safely replace collection and notify UI
            InvokeOnUI(() =>
            {
                lock (_scanListGate)
                {
                    // The old collection is swapped out, so this handler has to move to the new
                    // instance or later adds would never be saved or counted.
                    _scanList.CollectionChanged -= ScanList_CollectionChanged;
                    _scanList = new ObservableCollection<ScanTask>();
                    _scanList.CollectionChanged += ScanList_CollectionChanged;

                    // Reattach any ScansChanged handlers that were registered prior to this failure.
                    // Iterate under the lock so concurrent subscribe/unsubscribe can't mutate the list.
                    lock (_handlersLock)
                    {
                        // Subscribers added through ScansChanged were attached to the old
                        // collection instance; without replaying them here they would silently
                        // stop receiving changes.
                        foreach (var @delegate in _scansChangedHandlers)
                        {
                            _scanList.CollectionChanged += @delegate;
                        }
                    }
                    // invalidate cached readonly view so it will bind to the new collection
                    _roScans = null;
                    // The new collection starts empty, so the ongoing count is reset to match it.
                    Interlocked.Exchange(ref _ongoingCount, 0);
                }
                OnPropertyChanged(nameof(Scans));
            });
        }
    }

    /// <summary>
    /// Clean up event subscriptions and release SemaphoreSlim resources.
    /// </summary>
    public void Dispose()
    {
        // A second Dispose call returns here. The flag is set in finally, so a partly failed first
        // call is not retried.
        if (_disposed) return;
        try
        {
            _scanList.CollectionChanged -= ScanList_CollectionChanged;

            // Unsubscribe our ScansChanged wrappers as well to avoid leaks.
            // Iterate under the lock so concurrent subscribe/unsubscribe can't mutate the list.
            lock (_handlersLock)
            {
                foreach (var @delegate in _scansChangedHandlers)
                {
                    _scanList.CollectionChanged -= @delegate;
                }

                _scansChangedHandlers.Clear();
            }
            lock (_scanListGate)
            {
                // Unsubscribe property change listeners from items as well
                foreach (var item in _scanList)
                {
                    item.PropertyChanged -= ScanTask_PropertyChanged;
                    // The manager disposes every task still in the list, so tasks must not be used
                    // after the manager is disposed.
                    item.Dispose();
                }
            }
            _saveGate.Dispose(); // Clean up SemaphoreSlim
        }
        finally
        {
            _disposed = true;
        }
    }
}
