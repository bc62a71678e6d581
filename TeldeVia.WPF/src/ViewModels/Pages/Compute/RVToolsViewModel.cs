/*
 * Lets the user pick an RVTools .xlsx workbook and runs it through the injected collector as a
 * tracked scan. Choosing a file sets RvtoolsPath, whose change hook recomputes PathValid, and
 * ScanCommand is enabled only while no scan runs, the base reports no validation errors, and the
 * path is non-blank and valid. ScanAsync registers a ScanTask with the scan manager, prepares
 * output folders, and passes two progress reporters to the collector that both drive ScanPercent.
 * It then stores the result, marks the task complete, saves the scan list and shows a dialog.
 * IsScanning, ScanPercent and one cancellation source are shared across runs, and the source is
 * cancelled only by Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Wpf.Ui;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Interfaces.Compute;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Interfaces;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;
using TeldeVia.Core.Models.Compute;

namespace TeldeVia.WPF.ViewModels.Pages.Compute;
using File = System.IO.File;

public partial class RVToolsViewModel : ScanPageViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly ILogger<RVToolsViewModel> _logger;
    private readonly IDialogService _dialogService;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly IRVToolsCollector _collector;
    private readonly IScanManager _scanManager;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    /// <summary>
    /// One source serves every scan this view model starts; its token goes to each CollectAsync
    /// call, and it is cancelled only when the view model is disposed.
    /// </summary>
    private readonly CancellationTokenSource _ct = new();

    // Control ViewModels for composition
    private readonly CardActionsControlViewModel _cardActionsControlViewModel;
    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

    // Control ViewModels exposed for View binding
    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

    /// <summary>
    /// Each change refreshes ScanCommand's CanExecute and also runs OnRvtoolsPathChanged, which
    /// recomputes PathValid.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private string _rvtoolsPath = string.Empty;

    [ObservableProperty]
    private string _displayFilename = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _pathValid;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private Visibility _scanBarVisibility = Visibility.Collapsed;

    /// <summary>
    /// Guards against overlapping runs; ScanAsync sets it before any await and clears it in its
    /// finally block.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _isScanning;

    /// <summary>
    /// Progress from 0 to 100, written by both progress reporters in ScanAsync and reset to 0 when
    /// a scan ends.
    /// </summary>
    [ObservableProperty]
    private double _scanPercent;

    /// <summary>
    /// Typed as IRelayCommand so NotifyCanExecuteChanged can be raised from the ErrorsChanged
    /// handler.
    /// </summary>
    public IRelayCommand ScanCommand { get; }
    public ICommand SelectRVtoolsCommand { get; set; }

    public RVToolsViewModel(
        INavigationService navigationService,
        ILogger<RVToolsViewModel> loggingService,
        IDialogService dialogService,
        ILicenseFileDataRepository licenseFileDataRepository,
        IRVToolsCollector collector,
        IScanManager scanManager,
        IScanCountService scanCountService,
        ISiteInfoService siteInfoService,
        ScanDirectoryManager scanDirectoryManager,
        IDispatcher dispatcher)
        : base(siteInfoService, loggingService, dispatcher)
    {
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _logger = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
        _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));
        // scanCountService is not stored; it is only checked here and handed to the card actions
        // control.
        ArgumentNullException.ThrowIfNull(scanCountService);

        // Initialize control ViewModels for composition
        _cardActionsControlViewModel = new CardActionsControlViewModel(
            navigationService,
            scanManager,
            scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        // Create ScanCommand with validation logic
        ScanCommand = new AsyncRelayCommand(ScanAsync, 
            () => !IsScanning && !HasErrors && !string.IsNullOrWhiteSpace(RvtoolsPath) && PathValid);

        // ScanCommand, built just above, re-evaluates its lambda whenever a property marked with
        // NotifyCanExecuteChangedFor changes.
        SelectRVtoolsCommand = new RelayCommand(SelectRVtools);

        _logger.LogInformation("RVTools ViewModel Accessed");

        // Subscribe to error changes to update CanExecute
        ErrorsChanged += (_, _) =>
        {
            // HasErrors feeds CanExecute but raises no property change, so validation updates must
            // requery the command here.
            ScanCommand.NotifyCanExecuteChanged();
        };

        _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
        // Runs last, after every field is assigned.
        InitializeSiteConfiguration();
    }
    /// <summary>
    /// Executes one conversion end to end; every failure is caught, logged and shown in a dialog,
    /// and the finally block always hides the bar and re-enables scanning.
    /// </summary>
    private async Task ScanAsync()
    {
        // AsyncRelayCommand already blocks re-entry through CanExecute; this also covers direct
        // calls.
        if (IsScanning) return;

        IsScanning = true;
        await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Visible);

        // Create scan task for tracking
        var scanTask = new ScanTask
        {
            Module = "RVTools",
            Name = DisplayFilename,
            Status = "Starting",
            Message = "Initializing RVTools conversion..."
        };

        // Added before any work so the ongoing-scans control lists it while the conversion runs;
        // it is persisted only after completion or failure.
        _scanManager.AddScan(scanTask);

        // Use ThrottledScanStatus to automatically await throttler completion on dispose
        using var uiUpdater = new ThrottledScanStatus((IUIDispatcher)_dispatcher, scanTask, 300);

        // Create progress handler using control pattern
        var progress = new Progress<ScanProgress>(p =>
        {
            // Progress<T> runs this callback on the synchronization context captured when it was
            // created, while the percent is still posted through the UI dispatcher.
            var dispatcher = (IUIDispatcher)_dispatcher;
            
            // Each stage maps to a fixed percent: Starting 10, Processing 50, Finalizing 90,
            // Completed 100.
            switch (p.Stage)
            {
                case ScanStage.Starting:
                    uiUpdater.Status("Starting");
                    uiUpdater.Message($"Initializing RVTools conversion for {DisplayFilename}");
                    dispatcher.PostToUI(() =>
                    {
                        ScanPercent = 10;
                    });
                    break;

                case ScanStage.Processing:
                    uiUpdater.Status("Processing");
                    uiUpdater.Message($"Converting {DisplayFilename} Excel data to JSON...");
                    dispatcher.PostToUI(() =>
                    {
                        ScanPercent = 50;
                    });
                    break;

                case ScanStage.Finalizing:
                    uiUpdater.Status("Finalizing");
                    uiUpdater.Message($"Completing {DisplayFilename} scan...");
                    dispatcher.PostToUI(() =>
                    {
                        ScanPercent = 90;
                    });
                    break;

                case ScanStage.Completed:
                    uiUpdater.Status("Completed");
                    uiUpdater.Message($"RVTools conversion completed successfully for {DisplayFilename}");
                    dispatcher.PostToUI(() =>
                    {
                        ScanPercent = 100;
                    });
                    break;

                // Failed changes only the status text and leaves ScanPercent at its last value
                // until the finally block resets it.
                case ScanStage.Failed:
                    uiUpdater.Status("Failed");
                    uiUpdater.Message($"RVTools conversion failed for {DisplayFilename}: {p.Message}");
                    break;
            }
        });

        // Fine-grained percentages from the collector; both reporters write ScanPercent, so
        // whichever value is posted last is shown.
        Progress<double> simpleProgress = new(p =>
        {
            // Marshal to UI thread via IUIDispatcher (control pattern)
            ((IUIDispatcher)_dispatcher).PostToUI(() => ScanPercent = p);
        });

        try
        {
            // Load license file data using repository
            var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
            // Site configuration is saved first because SiteTextEntered and ProjectTextEntered
            // also shape the output paths below.
            await UpdateAndSaveSiteConfigurationAsync();

            // Gives a sortable fifteen-character stamp, eight date digits, an underscore and six
            // time digits, used in the scan folder names.
            var timeString = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            // License name and key may be null when no license data is loaded; the key falls back
            // to an empty string in the options.
            var pathInfo = _scanDirectoryManager.PrepareScanPaths(
                ApplicationPaths.CollectBasePath,
                timeString,
                "RVTools",
                licenseFileData?.License?.Name,
                SiteTextEntered,
                ProjectTextEntered);

            // Output directories
            var dataInsightsDir = pathInfo.DataInsightsPath;
            var dataCollectionDir = pathInfo.DataCollectionPath;

            // Convert RVTools using injected collector
            System.ArgumentException.ThrowIfNullOrWhiteSpace(RvtoolsPath);

            // MoveOnSuccess is always true for this page.
            var options = new RVToolsOptions(
                RvtoolsPath,
                dataCollectionDir,
                dataInsightsDir,
                SiteTextEntered,
                ProjectTextEntered,
                licenseFileData?.License?.Key ?? "",
                MoveOnSuccess: true);

            var result = await _collector.CollectAsync(
                options,
                progress,
                simpleProgress,
                _ct.Token);

            // Persist scan metadata (non-fatal)
            try
            {
                // Kept in its own try block so a metadata failure is only logged and the result is
                // still reported and shown.
                await _siteInfoService.SaveScanResultAsync(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist RVTools scan metadata");
            }

            // Report final progress
            if (result.IsSuccessful)
            {
                ((IProgress<ScanProgress>)progress).Report(new ScanProgress("RVTools", DisplayFilename, ScanStage.Completed, result.ScanMessage));
            }
            else
            {
                ((IProgress<ScanProgress>)progress).Report(new ScanProgress("RVTools", DisplayFilename, ScanStage.Failed, result.ScanMessage));
            }

            // Update scan task with final status
            scanTask.Name = DisplayFilename; // Use display filename instead of path
            // Status mirrors IsSuccessful, and the collector's message is carried over verbatim.
            scanTask.Status = result.IsSuccessful ? "Completed" : "Failed";
            scanTask.Message = result.ScanMessage;
            scanTask.Completed = true;

            // Save scan list
            await _scanManager.SaveScanListAsync();

            // Cleanup
            RvtoolsPath = string.Empty;
            // Clearing RvtoolsPath already sets PathValid to false through the change hook; the
            // explicit assignment keeps that state either way.
            DisplayFilename = string.Empty;
            PathValid = false;

            // Show result dialog
            await _dialogService.ShowMessageBoxAsync(
                result.ScanMessage ?? (result.IsSuccessful ? "Success" : "Failed"),
                "RV Tools Input",
                MessageBoxButtons.OK,
                result.IsSuccessful ? MessageBoxIcon.Information : MessageBoxIcon.Error,
                width: 300);
        }
        catch (Exception ex)
        {
            // Reached by any exception from license loading, path preparation, the empty-path
            // check, the collector, saving or the success dialog.
            _logger.LogError(ex, "Error during RVTools scan");

            // Report error progress
            try { ((IProgress<ScanProgress>)progress).Report(new ScanProgress("RVTools", DisplayFilename, ScanStage.Failed, ex.Message)); } catch { }

            // Update scan task with error
            scanTask.Status = "Failed";
            // The task gets a generic message; the exception text goes only to the log and to the
            // Failed progress report.
            scanTask.Message = "Error occurred";
            scanTask.Completed = true;

            // Save scan list
            await _scanManager.SaveScanListAsync();

            await _dialogService.ShowMessageBoxAsync(
                "An error occurred during the scan. Please try again.",
                "RV Tools Input",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                width: 300);
        }
        finally
        {
            // The bar is hidden and reset before IsScanning is cleared, so ScanCommand becomes
            // usable only after the display is back to its idle state.
            await _dispatcher.RunAsync(() =>
            {
                ScanBarVisibility = Visibility.Collapsed;
                ScanPercent = 0;
            });
            IsScanning = false;
        }
    }

    /// <summary>
    /// Opens a file picker limited to .xlsx files, starting in the user profile folder.
    /// </summary>
    public void SelectRVtools()
    {
        var openFileDialog = new OpenFileDialog
        {
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Filter = "XLSX Files (*.xlsx)|*.xlsx"
        };

        // ShowDialog returns bool?, so both false and null count as cancel and leave the previous
        // selection untouched.
        if (openFileDialog.ShowDialog() is not true)
        {
            return;
        }

        RvtoolsPath = openFileDialog.FileName;
        DisplayFilename = Path.GetFileName(openFileDialog.FileName);
        // This assignment replaces whatever OnRvtoolsPathChanged computed for the chosen file on
        // the line above.
        PathValid = true;
        _logger.LogInformation("Selected RVTools file: {File}", DisplayFilename);
    }

    /// <summary>
    /// Generated hook for RvtoolsPath, also run when the path is cleared. For example, an existing
    /// "report.XLSX" is valid because the extension check ignores case, while "report.xls" or a
    /// missing file is not.
    /// </summary>
    partial void OnRvtoolsPathChanged(string value)
    {
        PathValid = !string.IsNullOrWhiteSpace(value) &&
                    File.Exists(value) &&
                    string.Equals(Path.GetExtension(value), ".xlsx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cancels first so a running collection sees cancellation before the source is disposed, then
    /// disposes the child view models and finally the base.
    /// </summary>
    public override void Dispose()
    {
        _ct?.Cancel();
        _ct?.Dispose();
        _cardActionsControlViewModel?.Dispose();
        _ongoingScansControlViewModel?.Dispose();
        base.Dispose();
    }
}
