/*
 * Imports user-chosen Oracle AWR artifact files and records them as a completed scan.
 * ImportArtifactsAsync first prepares scan paths from the license name, site and project. It then
 * has the intake service stage the sources into a working directory. If nothing was imported, it
 * deletes that directory and shows a warning. Otherwise it saves site configuration, finalizes the
 * directory, records a ScanResult and shows a summary dialog. Unexpected errors remove the working
 * directory and show a generic error dialog. Handlers created in the constructor forward scan
 * manager and scan count changes as property notifications until Dispose detaches them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using TeldeVia.WPF.ViewModels.Bases;
using Wpf.Ui;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.ArtifactIntake;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.ArtifactIntake;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.WPF.Helpers.Converters;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.Database;

public partial class OracleAWRViewModel : ScanPageViewModelBase, INavigationAware
{
    private readonly INavigationService _navigationService;
    private readonly ILogger<OracleAWRViewModel> _logger;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly IScanManager _scanManager;
    private readonly IScanCountService _scanCountService;
    private readonly IDialogService _dialogService;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    private readonly IArtifactIntakeService _artifactIntakeService;
    /// <summary>
    /// The handlers are kept in fields so Dispose can detach the same delegate instances. A fresh
    /// lambda in Dispose would not match, and the subscriptions would stay in place.
    /// </summary>
    private readonly NotifyCollectionChangedEventHandler _scansHandler;
    private readonly EventHandler _ongoingHandler;
    private readonly PropertyChangedEventHandler _scanCountPropHandler;
    private const string OracleCollectionFolder = "OracleAWR";
    private const string OracleScanVersion = "1.0.0";
    private bool _isInitialized;
    /// <summary>
    /// Stays set for the whole of ImportArtifactsAsync, so a second call while one is running
    /// returns at once instead of staging into another directory.
    /// </summary>
    private bool _isImporting;

    public int OngoingScansCount => _scanManager.OngoingScansCount;
    public int ScanCountReview => _scanCountService.ScanCountReview;
    public int ScanCountUpload => _scanCountService.ScanCountUpload;
    /// <summary>
    /// Re-evaluated on every read, filtering the scan manager's current list down to scans not yet
    /// completed. The ScansChanged handler raises its change notification.
    /// </summary>
    public IEnumerable<ScanTask> OngoingScansList => _scanManager.Scans.Where(scan => !scan.Completed);

    public OracleAWRViewModel(INavigationService navigationService,
        ILogger<OracleAWRViewModel> logger,
        ILicenseFileDataRepository licenseFileDataRepository,
        IScanManager scanManager,
        IScanCountService scanCountService,
        ISiteInfoService siteInfoService,
        IDialogService dialogService,
        ScanDirectoryManager scanDirectoryManager,
        IArtifactIntakeService artifactIntakeService,
        IDispatcher dispatcher)
        : base(siteInfoService, logger, dispatcher)
    {
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));
        _scanCountService = scanCountService ?? throw new ArgumentNullException(nameof(scanCountService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
        _artifactIntakeService = artifactIntakeService ?? throw new ArgumentNullException(nameof(artifactIntakeService));

        _scansHandler = (_, _) => OnPropertyChanged(nameof(OngoingScansList));
        _ongoingHandler = (_, _) => OnPropertyChanged(nameof(OngoingScansCount));
        _scanManager.ScansChanged += _scansHandler;
        _scanManager.OngoingScansCountChanged += _ongoingHandler;

        // Re-raises the service's own property names, so when the service reports ScanCountReview
        // or ScanCountUpload, the same-named pass-through property here is refreshed.
        _scanCountPropHandler = (_, e) => OnPropertyChanged(e.PropertyName);
        _scanCountService.PropertyChanged += _scanCountPropHandler;

        _logger.LogInformation("OracleAWRViewModel Accessed");
    }

    /// <summary>
    /// Callers get no feedback when the call is ignored: an empty list, or an import already
    /// running, returns before any dialog.
    /// </summary>
    public async Task ImportArtifactsAsync(IReadOnlyList<ArtifactSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        if (_isImporting || sources.Count == 0)
        {
            return;
        }

        // Stays null until scan paths are prepared. This lets the outer catch skip cleanup when
        // the failure came earlier, for example while reading license data.
        string? workingDirectory = null;

        try
        {
            _isImporting = true;

            var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
            var scanDate = DateTimeOffset.UtcNow;
            // The string is eight date digits, an underscore and six time digits in UTC, and it
            // feeds the path names. The same instant is stored as ScanDate below.
            string scanDateString = scanDate.ToString("yyyyMMdd_HHmmss");
            // The license name is null when the license data or its License is missing. It is
            // passed along with the site and project text either way.
            ScanPathInfo scanPaths = _scanDirectoryManager.PrepareScanPaths(
                ApplicationPaths.CollectBasePath,
                scanDateString,
                OracleCollectionFolder,
                licenseFileData?.License?.Name,
                SiteTextEntered,
                ProjectTextEntered);
            workingDirectory = scanPaths.DataCollectionPath;

            // Passed CancellationToken.None, so once staging starts it cannot be cancelled from
            // here.
            var intakeResult = await _artifactIntakeService.StageArtifactsAsync(
                new ArtifactIntakeRequest(ScanType.OracleAwr, workingDirectory, sources),
                CancellationToken.None);

            // When nothing was imported, the working directory is removed and the intake summary
            // is shown as a warning. No site configuration or scan record is saved.
            if (intakeResult.ImportedArtifacts.Count == 0)
            {
                await TryDeleteDirectoryAsync(workingDirectory);
                await ShowCompletionDialogAsync(BuildScanMessage(intakeResult), MessageBoxIcon.Warning);
                return;
            }

            // Site configuration is saved only after at least one artifact has been imported.
            await UpdateAndSaveSiteConfigurationAsync();

            // The scan record points to the returned path, not the working directory, and the last
            // segment of that path becomes ScanName.
            string scanDirectoryPath = await _scanDirectoryManager.FinalizeScanDirectoryAsync(
                workingDirectory,
                scanPaths.DataInsightsPath);

            string scanMessage = BuildScanMessage(intakeResult);
            // The record is marked successful even when artifacts were skipped. Skips show only as
            // HasNonFatalWarnings and in the message text.
            var scanResult = new ScanResult
            {
                ScanName = Path.GetFileName(scanDirectoryPath),
                DirectoryPath = scanDirectoryPath,
                Site = SiteTextEntered,
                Project = ProjectTextEntered,
                LicenseKey = licenseFileData?.License?.Key ?? string.Empty,
                ScanType = OracleCollectionFolder,
                ScanVersion = OracleScanVersion,
                IsSuccessful = true,
                Device = string.Empty,
                ScanDetails = BuildScanDetails(intakeResult),
                HasNonFatalWarnings = intakeResult.SkippedArtifacts.Count > 0,
                ScanMessage = scanMessage,
                ScanDate = scanDate
            };

            // A failure to save the scan record is logged but not shown. The user still gets the
            // normal completion dialog, and the finalized directory is kept.
            try
            {
                await _siteInfoService.SaveScanResultAsync(scanResult);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist Oracle AWR scan metadata");
            }

            await ShowCompletionDialogAsync(
                scanMessage,
                intakeResult.HasWarnings ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any exception from the outer block lands here. The working directory is deleted only
            // if it had been set, and the user sees a fixed message rather than the exception
            // text.
            _logger.LogError(ex, "Oracle AWR artifact intake failed.");

            if (!string.IsNullOrWhiteSpace(workingDirectory))
            {
                await TryDeleteDirectoryAsync(workingDirectory);
            }

            await ShowCompletionDialogAsync(
                "An unexpected error occurred while importing Oracle AWR artifacts.",
                MessageBoxIcon.Error);
        }
        finally
        {
            // Reset on every exit path, including the early return after an empty import, so later
            // imports are not blocked.
            _isImporting = false;
        }
    }

    [RelayCommand]
    private void OnCardClick(string parameter)
    {
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        Type? pageType = NameToPageTypeConverter.Convert(parameter);

        if (pageType == null)
        {
            return; // Handle invalid parameter
        }

        _navigationService.Navigate(pageType);
    }

    /// <summary>
    /// InitializeViewModel runs only on the first navigation, while site configuration is reloaded
    /// on every visit to the page.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        if (!_isInitialized)
        {
            InitializeViewModel();
        }

        await InitializeSiteConfigurationAsync();
    }

    public Task OnNavigatedFromAsync()
    {
        return Task.CompletedTask;
    }

    private void InitializeViewModel()
    {
        _isInitialized = true;
    }

    /// <summary>
    /// Every dialog from this page shares the same title and a single OK button; only the message
    /// and icon vary.
    /// </summary>
    private async Task ShowCompletionDialogAsync(string message, MessageBoxIcon icon)
    {
        await _dialogService.ShowMessageBoxAsync(
            message,
            "Oracle AWR Collection",
            MessageBoxButtons.OK,
            icon,
            450);
    }

    /// <summary>
    /// Example: 3 imported, 1 skipped and ManifestPath "C:\scans\manifest.json" give "Oracle AWR
    /// import staged 3 artifact(s) with 1 skipped artifact(s). Manifest: manifest.json." A blank
    /// ManifestPath falls back to "import-manifest.json".
    /// </summary>
    private static string BuildScanDetails(ArtifactIntakeResult intakeResult)
    {
        int importedCount = intakeResult.ImportedArtifacts.Count;
        int skippedCount = intakeResult.SkippedArtifacts.Count;
        string manifestName = string.IsNullOrWhiteSpace(intakeResult.ManifestPath)
            ? "import-manifest.json"
            : Path.GetFileName(intakeResult.ManifestPath);

        return $"Oracle AWR import staged {importedCount} artifact(s) with {skippedCount} skipped artifact(s). Manifest: {manifestName}.";
    }

    /// <summary>
    /// With 2 imported and none skipped, the text is "Imported 2 Oracle AWR artifact(s)." followed
    /// by "No artifacts were skipped." on the next line. With skips, each skip gets a line "- name:
    /// reason", and TrimEnd drops the final line break.
    /// </summary>
    private static string BuildScanMessage(ArtifactIntakeResult intakeResult)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Imported {intakeResult.ImportedArtifacts.Count} Oracle AWR artifact(s).");

        if (intakeResult.SkippedArtifacts.Count == 0)
        {
            builder.Append("No artifacts were skipped.");
            return builder.ToString();
        }

        builder.AppendLine($"Skipped {intakeResult.SkippedArtifacts.Count} artifact(s):");
        foreach (var skippedArtifact in intakeResult.SkippedArtifacts)
        {
            builder.Append("- ");
            builder.Append(GetDisplayName(skippedArtifact));
            builder.Append(": ");
            builder.AppendLine(skippedArtifact.Reason);
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Prefers the relative path so nested files with the same name stay distinguishable; otherwise
    /// only the file name of SourcePath is shown.
    /// </summary>
    private static string GetDisplayName(SkippedArtifact skippedArtifact)
    {
        if (!string.IsNullOrWhiteSpace(skippedArtifact.RelativeSourcePath))
        {
            return skippedArtifact.RelativeSourcePath!;
        }

        return Path.GetFileName(skippedArtifact.SourcePath);
    }

    /// <summary>
    /// Only missing-directory, access and I/O errors are logged and swallowed. Any other exception
    /// propagates to the caller.
    /// </summary>
    private async Task TryDeleteDirectoryAsync(string path)
    {
        try
        {
            await _scanDirectoryManager.DeleteDirectoryRecursiveAsync(path);
        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogWarning(ex, "Failed to clean up Oracle AWR intake directory {Path}", path);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Failed to clean up Oracle AWR intake directory {Path}", path);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Failed to clean up Oracle AWR intake directory {Path}", path);
        }
    }

    /// <summary>
    /// Detaches the three handlers before base cleanup, so the scan services no longer reference
    /// this instance through them.
    /// </summary>
    public override void Dispose()
    {
        _scanManager.ScansChanged -= _scansHandler;
        _scanManager.OngoingScansCountChanged -= _ongoingHandler;
        _scanCountService.PropertyChanged -= _scanCountPropHandler;
        base.Dispose();
    }
}
