using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeldeVia.Core.Models;

namespace TeldeVia.WPF.ViewModels;

/// <summary>
/// Adapter that bridges the Core <see cref="ScanTask"/> model to WPF, adding abort-scan command behavior.
/// </summary>
public sealed class ScanTaskViewModel : ObservableObject, IDisposable
{
    private readonly ScanTask _scanTask;

    /// <summary>
    /// Creates a WPF scan task adapter around the shared core scan task model.
    /// </summary>
    public ScanTaskViewModel(ScanTask scanTask)
    {
        _scanTask = scanTask;
        _scanTask.PropertyChanged += OnScanTaskPropertyChanged;

        // Abort is enabled only while the task is neither completed nor canceled.
        AbortScanCommand = new RelayCommand(
            ExecuteAbortScan,
            CanExecuteAbortScan);
    }

    /// <inheritdoc cref="ScanTask.Status" />
    public string Status
    {
        get => _scanTask.Status;
    }

    /// <inheritdoc cref="ScanTask.Id" />
    public string Id
    {
        get => _scanTask.Id;
    }

    /// <inheritdoc cref="ScanTask.Module" />
    public string Module
    {
        get => _scanTask.Module;
    }

    /// <inheritdoc cref="ScanTask.Message" />
    public string Message
    {
        get => _scanTask.Message;
    }

    /// <inheritdoc cref="ScanTask.Name" />
    public string Name
    {
        get => _scanTask.Name;
    }

    /// <inheritdoc cref="ScanTask.Completed" />
    public bool Completed
    {
        get => _scanTask.Completed;
    }

    /// <inheritdoc cref="ScanTask.Canceled" />
    public bool Canceled
    {
        get => _scanTask.Canceled;
    }

    /// <inheritdoc cref="ScanTask.DateCreated" />
    public DateTime DateCreated
    {
        get => _scanTask.DateCreated;
    }

    /// <summary>
    /// Gets the underlying core scan task model.
    /// </summary>
    public ScanTask ScanTask => _scanTask;

    /// <summary>
    /// Command that aborts the current scan when it is still running.
    /// </summary>
    public ICommand AbortScanCommand
    {
        get;
    }

    /// <summary>
    /// Relays each core property change under the matching wrapper property name so bindings on
    /// this adapter update.
    /// </summary>
    private void OnScanTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ScanTask.Status):
                OnPropertyChanged(nameof(Status));
                break;
            case nameof(ScanTask.Id):
                OnPropertyChanged(nameof(Id));
                break;
            case nameof(ScanTask.Module):
                OnPropertyChanged(nameof(Module));
                break;
            case nameof(ScanTask.Message):
                OnPropertyChanged(nameof(Message));
                break;
            case nameof(ScanTask.Name):
                OnPropertyChanged(nameof(Name));
                break;
            // Completion changes the abort predicate, so the command must re-query its can-execute
            // state.
            case nameof(ScanTask.Completed):
                OnPropertyChanged(nameof(Completed));
                ((RelayCommand)AbortScanCommand).NotifyCanExecuteChanged();
                break;
            // Cancellation also disables abort, so the command state is refreshed here too.
            case nameof(ScanTask.Canceled):
                OnPropertyChanged(nameof(Canceled));
                ((RelayCommand)AbortScanCommand).NotifyCanExecuteChanged();
                break;
            case nameof(ScanTask.DateCreated):
                OnPropertyChanged(nameof(DateCreated));
                break;
        }
    }

    private void ExecuteAbortScan()
    {
        _scanTask.RequestAbort();
    }

    private bool CanExecuteAbortScan()
    {
        return !_scanTask.Completed && !_scanTask.Canceled;
    }

    /// <summary>
    /// Releases subscriptions held on the underlying scan task.
    /// </summary>
    public void Dispose()
    {
        _scanTask.PropertyChanged -= OnScanTaskPropertyChanged;
    }
}
