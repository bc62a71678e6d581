/*
 * Wraps a core reviewed-folder model for binding, exposing its display values as read-only
 * passthrough properties and turning each button command into a request call on the model. The
 * delete and upload-again commands are enabled only while the model reports CanModify, and
 * upload-again also needs UploadNotConfirmed. When the model raises FolderStateChanged, the view
 * model re-announces UploadNotConfirmed and requeries both commands. The constructor subscribes to
 * four model events and Dispose removes them, so an instance should be disposed when dropped, or
 * the model keeps it reachable.
 */
using TeldeVia.Core.Models.DataReview;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TeldeVia.WPF.ViewModels;

/// <summary>
/// Represents each reviewed folder on the UI.
/// </summary>
public sealed class ReviewedFolderViewModel : ObservableObject, IDisposable
{
    private readonly ReviewedFolder _reviewedFolder;
    private readonly AsyncRelayCommand _deleteFolder;
    private readonly AsyncRelayCommand _uploadAgain;

    public ReviewedFolderViewModel(
        ReviewedFolder reviewedFolder)
    {
        _reviewedFolder = reviewedFolder;

        _reviewedFolder.CopyPathRequested += OnCopyPathRequested;
        _reviewedFolder.OpenInFileExplorerRequested += OnOpenInFileExplorerRequested;
        _reviewedFolder.DeleteFolderRequested += OnDeleteFolderRequested;
        _reviewedFolder.FolderStateChanged += OnFolderStateChanged;

        this.CopyPathCommand = new RelayCommand(
            ExecuteCopyPath);

        this.OpenInFileExplorer = new RelayCommand(
            ExecuteOpenInFileExplorer);

        // The toolkit's AsyncRelayCommand also reports CanExecute false by default while a delete
        // is still awaiting, so a second click cannot start an overlapping delete.
        _deleteFolder = new AsyncRelayCommand(
            ExecuteDeleteFolderAsync,
            () => _reviewedFolder.CanModify);

        // Both conditions must hold. A folder whose upload is confirmed, or one that cannot be
        // modified, leaves the button disabled.
        _uploadAgain = new AsyncRelayCommand(
            ExecuteUploadAgainAsync,
            () => _reviewedFolder.UploadNotConfirmed && _reviewedFolder.CanModify);
    }

    public string FolderDisplayName =>
        _reviewedFolder.FolderDisplayName;

    public string FolderPath =>
        _reviewedFolder.FolderPath;

    public string FolderSize =>
        _reviewedFolder.FolderSize;

    public long SizeInBytes =>
        _reviewedFolder.SizeInBytes;

    public bool IsFileAssessment =>
        _reviewedFolder.IsFileAssessment;

    public bool UploadNotConfirmed => _reviewedFolder.UploadNotConfirmed;
    public ReviewedFolder ReviewedFolder => _reviewedFolder;

    public ICommand CopyPathCommand
    {
        get;
    }

    public ICommand OpenInFileExplorer
    {
        get;
    }

    public ICommand DeleteFolder => _deleteFolder;

    public ICommand UploadAgain => _uploadAgain;

    /// <summary>
    /// CanExecute predicates are only re-read when NotifyCanExecuteChanged is raised, so owners
    /// call this after anything that may change CanModify or UploadNotConfirmed.
    /// </summary>
    public void NotifyBatchStateChanged()
    {
        _deleteFolder.NotifyCanExecuteChanged();
        _uploadAgain.NotifyCanExecuteChanged();
    }

    private void ExecuteCopyPath()
    {
        _reviewedFolder.RequestCopyPath();
    }

    private void ExecuteOpenInFileExplorer()
    {
        _reviewedFolder.RequestOpenInFileExplorer();
    }

    private async Task ExecuteDeleteFolderAsync()
    {
        await _reviewedFolder.RequestDeleteFolderAsync();
    }

    private async Task ExecuteUploadAgainAsync()
    {
        await _reviewedFolder.RequestUploadAgainAsync();
    }

    private void OnCopyPathRequested()
    {
    }

    private void OnOpenInFileExplorerRequested()
    {
    }

    private void OnDeleteFolderRequested()
    {
    }

    /// <summary>
    /// Only UploadNotConfirmed is re-announced, so bindings to the other passthrough properties
    /// will not refresh on this event.
    /// </summary>
    private void OnFolderStateChanged()
    {
        OnPropertyChanged(nameof(UploadNotConfirmed));
        this.NotifyBatchStateChanged();
    }

    /// <summary>
    /// Removes exactly the four handlers added in the constructor. Calling it twice is harmless
    /// because removing an absent handler does nothing.
    /// </summary>
    public void Dispose()
    {
        _reviewedFolder.CopyPathRequested -= OnCopyPathRequested;
        _reviewedFolder.OpenInFileExplorerRequested -= OnOpenInFileExplorerRequested;
        _reviewedFolder.DeleteFolderRequested -= OnDeleteFolderRequested;
        _reviewedFolder.FolderStateChanged -= OnFolderStateChanged;
    }
}
