/*
 * Lists the scan folders under the reviewed path and sends them one at a time through the upload
 * service, either remotely or as local files, while reporting progress and ending with a summary
 * dialog. LoadFoldersAsync rebuilds ReviewedFolders on the dispatcher when the page is shown and
 * when the folder watcher signals a change. CommandState is shared by both paths: it holds the
 * batch flag and the folder counts, and its Changed event refreshes the two commands and every
 * folder row. RunBatchAsync claims the batch, pauses the watcher and, whatever happens, resumes
 * watching, ends the batch and reloads the list, in that order.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.FileSystem;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Messages;
using TeldeVia.Core.Models.DataReview;
using TeldeVia.Core.Models.Upload;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Upload;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Controls;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.ViewModels.Pages;

/// <summary>
/// The Data Upload page: the reviewed scans, uploaded one after another to secure storage or
/// saved as local .wool files. A scan delivered is moved from Reviewed to Uploaded; a scan whose
/// delivery can't be confirmed gets the unconfirmed-upload marker and is held back until the user
/// asks to upload it again.
/// </summary>
public partial class DataUploadViewModel : ObservableObject, INavigationAware, IDisposable
{
    /// <summary>The token DataUploadPage listens on for its dialogs.</summary>
    internal const string DialogToken = "DataUploadToken";

    private readonly IFolderWatcherService _folderWatcherService;
    private readonly IUploadService _uploadService;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    private readonly IMessenger _messenger;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<DataUploadViewModel> _logger;

    public CardActionsControlViewModel CardActionsControlViewModel { get; }

    public OngoingScansControlViewModel OngoingScansControlViewModel { get; }

    public DataUploadCommandState CommandState { get; } = new();

    public ObservableCollection<ReviewedFolderViewModel> ReviewedFolders { get; } = new();

    [ObservableProperty]
    private string _operationStatus = string.Empty;

    [ObservableProperty]
    private double _uploadProgress;

    public DataUploadViewModel(
        INavigationService navigationService,
        IMessenger messenger,
        IFolderWatcherService folderWatcherService,
        IUploadService uploadService,
        IScanManager scanManager,
        IScanCountService scanCountService,
        ILicenseFileDataRepository licenseFileDataRepository,
        ScanDirectoryManager scanDirectoryManager,
        IDispatcher dispatcher,
        ILogger<DataUploadViewModel> logger)
    {
        _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        _folderWatcherService = folderWatcherService ?? throw new ArgumentNullException(nameof(folderWatcherService));
        _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Both child view models are built here rather than injected, so this class owns them and
        // disposes them in Dispose.
        CardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        OngoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        // Both subscriptions are undone in Dispose, which runs when the page is left.
        CommandState.Changed += OnCommandStateChanged;
        _folderWatcherService.FolderChanged += OnFolderChanged;
    }

    public Task OnNavigatedToAsync() => LoadFoldersAsync();

    /// <summary>The page is made anew on each visit, so leaving it lets go of the folder watcher's event.</summary>
    public Task OnNavigatedFromAsync()
    {
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both commands share this check; it is asked again only when OnCommandStateChanged calls
    /// NotifyCanExecuteChanged.
    /// </summary>
    private bool CanUpload() => CommandState.UploadEnabled;

    [RelayCommand(CanExecute = nameof(CanUpload))]
    private Task UploadAsync() => RunBatchAsync(isLocal: false);

    [RelayCommand(CanExecute = nameof(CanUpload))]
    private Task SaveLocallyAsync() => RunBatchAsync(isLocal: true);

    /// <summary>Lists the reviewed scans again; a batch in progress keeps the list it started with.</summary>
    private async Task LoadFoldersAsync()
    {
        // Changes seen during a batch are not lost, because RunBatchAsync reloads the list itself
        // once the batch has ended.
        if (CommandState.IsBatchRunning)
        {
            return;
        }

        try
        {
            // The folders are read before the dispatcher call, and only the collection the view is
            // bound to is replaced on the UI thread.
            var folders = (await _folderWatcherService.GetReviewedFoldersAsync(ApplicationPaths.ReviewedPath)).ToList();
            await _dispatcher.RunAsync(() =>
            {
                // Each old row is disposed before the collection is cleared, just as Dispose does
                // for the last list.
                foreach (var old in ReviewedFolders)
                {
                    old.Dispose();
                }
                ReviewedFolders.Clear();

                foreach (var folder in folders)
                {
                    // The delegate reads CommandState each time it is called, so a row always sees
                    // the current batch state rather than the state when it was listed.
                    folder.IsBatchRunning = () => CommandState.IsBatchRunning;
                    // Any change in a folder's state recounts the list, so CommandState's ready
                    // count follows it.
                    folder.StateChangedCallback = _ => UpdateFolderCounts();
                    ReviewedFolders.Add(new ReviewedFolderViewModel(folder));
                }

                // An empty reviewed path gives SetFolders(0, 0).
                UpdateFolderCounts();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Data Upload: the reviewed scans could not be listed");
        }
    }

    /// <summary>A scan whose last upload is unconfirmed is not ready until the user asks to upload it again.</summary>
    private void UpdateFolderCounts() =>
        CommandState.SetFolders(ReviewedFolders.Count, ReviewedFolders.Count(f => !f.UploadNotConfirmed));

    private async Task RunBatchAsync(bool isLocal)
    {
        // A second start while a batch runs returns here, before the try, so its finally cannot
        // resume the watcher or end the running batch.
        if (!CommandState.TryBeginBatch())
        {
            return;
        }

        // Watching is paused so the packaging of a folder doesn't trigger rescans meanwhile.
        _folderWatcherService.PauseWatching();
        try
        {
            var license = _licenseFileDataRepository.GetLicenseFileData();
            // The list is captured once, and unconfirmed folders are left out; LoadFoldersAsync
            // does not touch ReviewedFolders while the batch runs.
            var folders = ReviewedFolders.Where(f => !f.UploadNotConfirmed).Select(f => f.ReviewedFolder).ToList();
            var gate = new UploadBatchLicenseGate();
            var failures = new List<string>();
            var delivered = 0;

            // Folders skipped after a licence rejection are neither sent nor moved, and they stay
            // in Reviewed.
            for (var i = 0; i < folders.Count; i++)
            {
                // Once the service has refused the licence, the rest of the batch is not sent.
                if (gate.TrySkip())
                {
                    continue;
                }

                var folder = folders[i];
                // A copy of i is taken so that each progress callback uses its own folder's
                // position.
                var index = i;
                OperationStatus = $"{(isLocal ? "Saving" : "Uploading")} {folder.FolderDisplayName} ({i + 1} of {folders.Count})";
                // Overall percent = (position × 100 + folder percent) / folder count. For example,
                // the second of 4 folders at 50% gives (100 + 50) / 4 = 37.5.
                var progress = new Progress<MultiUploadProgress>(p =>
                    ReportProgress((index * 100 + p.GetTotalProgress()) / folders.Count));

                // Only one folder is sent per call, so the result is per folder. If the service
                // returns anything but exactly one result, Single throws and the outer catch ends
                // the batch.
                var results = await _uploadService.UploadMultipleAsync(
                    [folder.FolderPath],
                    license?.CustomerName,
                    license?.License?.Key ?? string.Empty,
                    license?.TenantId ?? string.Empty,
                    isLocal,
                    progress);
                var result = results.Single();

                if (result.Success)
                {
                    delivered++;
                    // A failed move is only logged, so a delivered folder still counts as
                    // delivered.
                    MoveToUploaded(folder);
                    continue;
                }

                if (result.FailureKind == UploadFailureKind.LicenseRejected)
                {
                    // The gate keeps the rejection message and skips every later folder in this
                    // batch.
                    gate.Reject(result.Message);
                }
                else if (result.FailureKind == UploadFailureKind.TransferOutcomeUnknown)
                {
                    // The marker holds the blob name, or an empty string if the service gave none,
                    // and the time in UTC. After the reload the folder is held back from the ready
                    // count and from the next batch.
                    UnconfirmedUploadMarker.Write(folder.FolderPath, result.BlobName ?? string.Empty, DateTimeOffset.UtcNow);
                }

                // Every failure of any kind is listed here, and any failure turns the summary icon
                // to Warning.
                failures.Add($"{folder.FolderDisplayName}: {result.Message}");
            }

            // The bar ends at 100 even when folders were skipped or failed.
            ReportProgress(100);
            OperationStatus = string.Empty;
            ShowSummary(isLocal, delivered, failures, gate.BuildSkippedSummary());
        }
        catch (Exception ex)
        {
            // Folders delivered before the exception have already been moved, and no summary is
            // shown, only the error.
            _logger.LogError(ex, "Data Upload: the batch stopped");
            OperationStatus = string.Empty;
            _messenger.Send(new ShowDialogMessage("Data Upload", "The upload stopped: " + ex.Message, MessageBoxIcon.Error), DialogToken);
        }
        finally
        {
            // EndBatch comes before the reload because LoadFoldersAsync returns at once while
            // CommandState reports a batch running.
            _folderWatcherService.ResumeWatching();
            CommandState.EndBatch();
            await LoadFoldersAsync();
        }
    }

    private void ReportProgress(double percent)
    {
        UploadProgress = percent;
        // Progress is broadcast on the default channel, unlike the dialogs, which go only to
        // DialogToken listeners.
        _messenger.Send(new UploadProgressMessage(percent));
    }

    /// <summary>Reviewed/&lt;type&gt;/&lt;scan&gt; goes to Uploaded/&lt;type&gt;/&lt;scan&gt;, where the uploaded scans are counted.</summary>
    private void MoveToUploaded(ReviewedFolder folder)
    {
        try
        {
            _scanDirectoryManager.MoveDirectory(
                folder.FolderPath,
                Path.Combine(_scanDirectoryManager.UploadedBasePath, folder.FolderDisplayName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here; any other exception propagates to the
            // batch's catch and ends the batch.
            _logger.LogWarning(ex, "Data Upload: {Folder} was delivered but stays in Reviewed", folder.FolderDisplayName);
        }
    }

    private void ShowSummary(bool isLocal, int delivered, List<string> failures, string? skippedSummary)
    {
        // For example, 1 delivered gives "1 scan was uploaded."; 3 saved locally give "3 scans
        // were saved."
        var lines = new List<string> { $"{delivered} {(delivered == 1 ? "scan was" : "scans were")} {(isLocal ? "saved" : "uploaded")}." };
        lines.AddRange(failures);
        if (skippedSummary is not null)
        {
            lines.Add(skippedSummary);
        }

        var icon = failures.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
        // Entries are separated by a blank line: the count first, then each failure, then the
        // skipped summary.
        _messenger.Send(new ShowDialogMessage(isLocal ? "Save Locally" : "Data Upload", string.Join("\n\n", lines), icon), DialogToken);
    }

    /// <summary>
    /// The commands and rows are updated on the dispatcher, whichever thread raises Changed.
    /// </summary>
    private void OnCommandStateChanged(object? sender, EventArgs e) =>
        _ = _dispatcher.RunAsync(() =>
        {
            UploadCommand.NotifyCanExecuteChanged();
            SaveLocallyCommand.NotifyCanExecuteChanged();
            foreach (var folder in ReviewedFolders)
            {
                folder.NotifyBatchStateChanged();
            }
        });

    /// <summary>
    /// The task is discarded; LoadFoldersAsync catches and logs its own errors.
    /// </summary>
    private void OnFolderChanged(object? sender, EventArgs e) => _ = LoadFoldersAsync();

    public void Dispose()
    {
        CommandState.Changed -= OnCommandStateChanged;
        _folderWatcherService.FolderChanged -= OnFolderChanged;
        foreach (var folder in ReviewedFolders)
        {
            folder.Dispose();
        }
        CardActionsControlViewModel.Dispose();
        OngoingScansControlViewModel.Dispose();
    }
}
