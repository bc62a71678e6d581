/*
 * Represents one reviewed output folder in a list and carries out the actions on it: copying its
 * path, opening it in the file browser, deleting it, and re-queuing an upload that was never
 * confirmed. The copy, open and delete requests each raise their matching event first, then run a
 * private step that goes through the injected clipboard, file and dialog services. Any step that
 * changes the folder's state ends in NotifyStateChanged. The IsBatchRunning delegate, set by the
 * owner, gates deletion and re-upload through CanModify, which is checked both before and after
 * each confirmation dialog.
 */
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Upload;

namespace TeldeVia.Core.Models.DataReview;

public class ReviewedFolder(IClipboardService clipboardService, IFileService fileService, IDialogService dialogService)
{
    private readonly IClipboardService _clipboardService = clipboardService;
    private readonly IFileService _fileService = fileService;
    private readonly IDialogService _dialogService = dialogService;
    /// <summary>
    /// Blocks a second delete from starting while the first is still awaiting its dialog; it is
    /// reset in a finally block even if the delete throws.
    /// </summary>
    private bool _deleting;

    /// <summary>
    /// Folder size in bytes
    /// </summary>
    public long SizeInBytes { get; set; }

    /// <summary>
    /// Formatted folder size
    /// </summary>
    public string FolderSize { get; set; } = string.Empty;

    public string FolderPath { get; set; } = string.Empty;

    public string FolderDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// True when the display name contains FileAssessment in any letter case, for example
    /// Site1_fileassessment.
    /// </summary>
    public bool IsFileAssessment => FolderDisplayName.Contains("FileAssessment", StringComparison.OrdinalIgnoreCase);

    public UnconfirmedUploadRecord UnconfirmedUpload { get; set; }
    public bool UploadNotConfirmed => UnconfirmedUpload is not null;

    public Func<bool> IsBatchRunning { get; set; }

    /// <summary>
    /// True when no IsBatchRunning delegate is set or it returns false; only a true result blocks
    /// changes.
    /// </summary>
    public bool CanModify => IsBatchRunning?.Invoke() != true;

    public Action<ReviewedFolder> StateChangedCallback { get; set; }

    public event Action FolderStateChanged;

    public event Action CopyPathRequested;
    public event Action OpenInFileExplorerRequested;
    public event Action DeleteFolderRequested;

    public void RequestCopyPath()
    {
        CopyPathRequested?.Invoke();
        ExecuteCopyPath();
    }

    public void RequestOpenInFileExplorer()
    {
        OpenInFileExplorerRequested?.Invoke();
        ExecuteOpenInFileExplorer();
    }

    public async Task RequestDeleteFolderAsync()
    {
        // The flag is set before the first await, so a repeat click during the confirmation dialog
        // returns here instead of opening a second prompt.
        if (_deleting || !CanModify) return;
        _deleting = true;
        try
        {
            DeleteFolderRequested?.Invoke();
            await ExecuteDeleteFolderAsync();
        }
        finally
        {
            _deleting = false;
        }
    }

    public async Task RequestUploadAgainAsync()
    {
        // Only a folder with a pending unconfirmed-upload record and no running batch gets the
        // warning prompt.
        if (!UploadNotConfirmed || !CanModify) return;

        var response = await _dialogService.ShowMessageBoxAsync(
            $"The last upload of {FolderDisplayName} was not confirmed and may already have arrived. " +
            "Uploading it again can create a duplicate assessment. Only continue if Northwind Analytics asked you to send it again.\n\n" +
            "Include it in the next upload?",
            "Upload Again",
            Helpers.Interfaces.MessageBoxButtons.YesNo,
            Helpers.Interfaces.MessageBoxIcon.Warning);

        // CanModify is checked again because a batch may have started while the dialog was open.
        if (response != Helpers.Interfaces.MessageBoxResult.Yes || !CanModify) return;

        try
        {
            // The marker is cleared on disk before the in-memory record is dropped, so a failed
            // clear leaves the folder flagged and shows the error instead.
            UnconfirmedUploadMarker.Clear(FolderPath);
            UnconfirmedUpload = null;
            NotifyStateChanged();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialogService.ShowMessageBoxAsync(
                $"Could not clear the upload status of {FolderDisplayName}.\n\n{ex.Message}",
                "Upload Again",
                Helpers.Interfaces.MessageBoxButtons.OK,
                Helpers.Interfaces.MessageBoxIcon.Error);
        }
    }

    private void ExecuteCopyPath()
    {
        _clipboardService.SetText(FolderPath);
    }

    private void ExecuteOpenInFileExplorer()
    {
        try
        {
            _fileService.OpenInExplorer(FolderPath);
        }
        catch (Exception ex)
        {
            // The dialog task is discarded, so this method stays synchronous and the error shows
            // without being awaited.
            _ = _dialogService.ShowMessageBoxAsync(
                $"Could not open:\n{FolderPath}\n\n{ex.Message}",
                "Open Folder",
                Helpers.Interfaces.MessageBoxButtons.OK,
                Helpers.Interfaces.MessageBoxIcon.Error);
        }
    }

    private async Task ExecuteDeleteFolderAsync()
    {
        var response = await _dialogService.ShowMessageBoxAsync($"Are you sure you want to delete {FolderDisplayName}?", "Delete Folder", Helpers.Interfaces.MessageBoxButtons.YesNo, Helpers.Interfaces.MessageBoxIcon.Warning);

        if (response != Helpers.Interfaces.MessageBoxResult.Yes) return;

        // Checked again after the confirmation, since an upload or save may have begun while the
        // user was deciding.
        if (!CanModify)
        {
            await _dialogService.ShowMessageBoxAsync(
                $"{FolderDisplayName} was not deleted because an upload or save is running. Try again when it finishes.",
                "Delete Folder",
                Helpers.Interfaces.MessageBoxButtons.OK,
                Helpers.Interfaces.MessageBoxIcon.Warning);
            return;
        }

        try
        {
            _fileService.DeleteDirectory(FolderPath, recursive: true);
            // Clearing the marker is best effort here: IO and access errors are swallowed, so the
            // state change is still reported after a successful delete.
            TryClearUnconfirmedUploadMarker();
            NotifyStateChanged();
        }
        catch (Exception ex)
        {
            await _dialogService.ShowMessageBoxAsync($"Failed to delete:\n{FolderPath}\n\n{ex.Message}", "Delete Folder", Helpers.Interfaces.MessageBoxButtons.OK, Helpers.Interfaces.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Raises the event first, then passes this folder to the callback, so listeners of either kind
    /// learn that the folder changed.
    /// </summary>
    private void NotifyStateChanged()
    {
        FolderStateChanged?.Invoke();
        StateChangedCallback?.Invoke(this);
    }

    private void TryClearUnconfirmedUploadMarker()
    {
        try
        {
            UnconfirmedUploadMarker.Clear(FolderPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
