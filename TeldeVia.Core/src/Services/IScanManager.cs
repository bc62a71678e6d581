namespace TeldeVia.Core.Services;

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using TeldeVia.Core.Models;

/// <summary>
/// A service to manage scans.
/// </summary>
public interface IScanManager : INotifyPropertyChanged
{
    /// <summary>
    /// Collection of scans.
    /// </summary>
    ReadOnlyObservableCollection<ScanTask> Scans { get; }

    /// <summary>
    /// Gets the number of scan-task that are stil in progress.
    /// </summary>
    int OngoingScansCount { get; }

    /// <summary>
    /// Event that is triggered when <see cref="OngoingScansCount"/> changes.
    /// </summary>
    event EventHandler? OngoingScansCountChanged;

    /// <summary>
    /// Event triggered when a scan is changed.
    /// </summary>
    event NotifyCollectionChangedEventHandler? ScansChanged;

    /// <summary>
    /// Completes after async initialization has finished.
    /// </summary>
    Task Initialization { get; }

    /// <summary>
    /// Adds a scan to the current scan list.
    /// </summary>
    /// <param name="scanTask">Scan task to add.</param>
    void AddScan(ScanTask scanTask);

    /// <summary>
    /// Adds a scan to the current scan list.
    /// </summary>
    /// <param name="scanTask">Scan task to add.</param>
    /// <param name="cancellationToken">Cancellation token for any follow-up persistence.</param>
    Task AddScanAsync(ScanTask scanTask, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an existing scan from the scan list.
    /// </summary>
    /// <param name="scanTask">Scan task to remove.</param>
    void RemoveScan(ScanTask scanTask);

    /// <summary>
    /// Removes an existing scan from the scan list.
    /// </summary>
    /// <param name="scanTask">Scan task to remove.</param>
    /// <param name="cancellationToken">Cancellation token for any follow-up persistence.</param>
    Task RemoveScanAsync(ScanTask scanTask, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the scan list.
    /// </summary>
    Task SaveScanListAsync();

    /// <summary>
    /// Saves the scan list.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for any follow-up persistence.</param>
    Task SaveScanListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Invokes an action on the primary UI thread.
    /// </summary>
    /// <param name="action">Delegate to execute.</param>
    void InvokeOnUI(Action action);

    /// <summary>
    /// Invokes a function on the primary UI thread.
    /// </summary>
    /// <param name="actionAsync">Delegate to execute.</param>
    Task InvokeOnUIAsync(Func<Task> actionAsync);

    /// <summary>
    /// Invokes a function on the primary UI thread.
    /// </summary>
    /// <param name="actionAsync">Delegate to execute.</param>
    /// <param name="cancellationToken">Cancellation token for any follow-up persistence.</param>
    Task InvokeOnUIAsync(Func<Task> actionAsync, CancellationToken cancellationToken);
}
