/*
 * Backs the file assessment page. It lists the machine's non-CD logical drives as selectable
 * items, removes any that a background probe finds not ready, and enables the scan command only
 * while at least one item is selected. Running the command checks the selection and DuckDB
 * availability, then starts one concurrent scan per selected drive. Each scan builds a ScanResult,
 * runs a FileAssessment on a worker thread with the entered host credentials, finalizes its output
 * folders, saves the result and shows its own message. Scan counts and the ongoing-scan list are
 * relayed from the scan manager and count service through handlers kept in fields, which Dispose
 * later removes.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Scanning;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Utils;
using TeldeVia.DataCollection.File;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;
using TeldeVia.WPF.Helpers.Converters;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.File
{
    public partial class FileAssessmentViewModel : ScanPageViewModelBase, INavigationAware
    {
        private readonly INavigationService _navigationService;
        private readonly ILogger<FileAssessmentViewModel> _logger;
        private readonly ILicenseFileDataRepository _licenseFileDataRepository;
        private readonly ILogger<DataCollection.File.FileAssessment> _fileAssessmentLogger;
        private readonly IDialogService _dialogService;
        private readonly IScanManager _scanManager;
        /// <summary>
        /// Passed into every FileAssessment created in PerformDriveScanAsync, so all concurrent
        /// drive scans share this one gate instance.
        /// </summary>
        private readonly IFileAssessmentConcurrencyGate _concurrencyGate;
        /// <summary>
        /// Returns null when the DuckDB runtime is usable and otherwise the reason text.
        /// ExecuteScansAsync calls it once per run, before any drive scan starts. Being internal
        /// and settable, another delegate can be assigned in its place.
        /// </summary>
        internal Func<string, string?> DuckDbUnavailableMessage { get; set; } =
            moduleName => DuckDbRuntimeAvailability.TryGetUnavailableMessage(moduleName, out var reason)
                ? reason
                : null;
        private readonly IScanCountService _scanCountService;
        private readonly ScanDirectoryManager _scanDirectoryManager;
        /// <summary>
        /// The three handler delegates are kept in fields so that Dispose removes the same
        /// instances the constructor added; a new lambda written in Dispose would not match and
        /// would leave the subscription in place.
        /// </summary>
        private readonly NotifyCollectionChangedEventHandler _scansHandler;
        private readonly EventHandler _ongoingHandler;
        private readonly PropertyChangedEventHandler _scanCountPropHandler;
        /// <summary>
        /// Set by the first OnNavigatedToAsync, so InitializeViewModel runs only once however often
        /// the page is visited.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Read live from the scan manager on each access; the view learns of changes only through
        /// _ongoingHandler raising PropertyChanged for this name.
        /// </summary>
        public int OngoingScansCount => _scanManager.OngoingScansCount;

        /// <summary>
        /// Gets the aggregated count of scan results available for review.
        /// </summary>
        public int ScanCountReview => _scanCountService.ScanCountReview;

        /// <summary>
        /// Gets the aggregated count of scan results available for upload.
        /// </summary>
        public int ScanCountUpload => _scanCountService.ScanCountUpload;

        /// <summary>
        /// Exposes the ongoing scans control view model for composition in the view.
        /// </summary>
        public OngoingScansControlViewModel OngoingScansControlViewModel { get; }

        // Notifies the page so it can clear the bound PasswordBox.
        public event System.Action? PasswordCleared;

        /// <summary>
        /// Gets the scan mode chosen through the Safe Mode switch:
        /// Off = Balanced, On = Robust.
        /// </summary>
        public ScanMode SelectedScanMode => SafeModeEnabled ? ScanMode.Robust : ScanMode.Balanced;

        /// <summary>
        /// Gets or sets the collection of selected drives.
        /// </summary>
        public ObservableCollection<string> SelectedDrives { get; set; }

        /// <summary>
        /// Gets or sets the collection of available drives with selection state.
        /// </summary>
        public ObservableCollection<SelectableDrive> AvailableDrives { get; set; }

        /// <summary>
        /// Represents a drive item that can be selected in the UI.
        /// </summary>
        public class SelectableDrive : INotifyPropertyChanged
        {
            /// <summary>
            /// Starts as empty rather than null, so Drive and ToString never return null before a
            /// path is assigned.
            /// </summary>
            private string _drive = string.Empty;
            private bool _isSelected;

            /// <summary>
            /// Gets or sets the drive path.
            /// </summary>
            public string Drive
            {
                get => _drive;
                set
                {
                    // Every assignment raises PropertyChanged, even when the new path equals the
                    // old one.
                    _drive = value;
                    OnPropertyChanged();
                }
            }

            /// <inheritdoc />
            public override string ToString()
            {
                // Returns the path itself, for example "C:\", so a list that shows the item as
                // text shows the drive path.
                return Drive;
            }

            /// <summary>
            /// Gets or sets a value indicating whether the drive is selected.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Also raises on every assignment, so ClearDriveSelectionsAsync setting false
                    // on an already cleared drive still notifies and re-evaluates the scan
                    // command.
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }

            /// <inheritdoc />
            public event PropertyChangedEventHandler? PropertyChanged;


            /// <summary>
            /// CallerMemberName fills in "Drive" or "IsSelected"; OnSelectableDrivePropertyChanged
            /// reacts only to the latter.
            /// </summary>
            protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Gets or sets the scan index used for selecting scan options.
        /// When the value changes, additional UI properties are updated.
        /// </summary>
        public string ScanIndex
        {
            get => _scanIndex;
            set
            {
                // Only a real change updates the dependent properties, so re-assigning the same
                // index raises nothing.
                if (_scanIndex != value)
                {
                    _scanIndex = value;
                    // The duration box is shown only for index "2". GetPerformance is false only
                    // for "0", so "1" and "2" both give true.
                    OnPropertyChanged();
                    // If scanIndex is "2", show the scan duration textbox.
                    ScanDurationVisibility = _scanIndex == "2" ? Visibility.Visible : Visibility.Collapsed;
                    GetPerformance = _scanIndex != "0";
                    // Re-queries the command even though CanExecuteScanCommand looks only at the
                    // drive selection.
                    FileAnalyzerScanCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets a filtered list of ongoing scans.
        /// </summary>
        public IEnumerable<ScanTask> OngoingScansList => _scanManager.Scans.Where(scan => !scan.Completed);

        /// <summary>
        /// Gets the command to execute file analyzer scans.
        /// </summary>
        public IAsyncRelayCommand FileAnalyzerScanCommand { get; }

        [ObservableProperty] private bool _getPerformance = true;

        /// <summary>
        /// The attribute makes each change to the generated Username property re-query
        /// FileAnalyzerScanCommand; Password, Hostname and ScanDurationStr do the same.
        /// </summary>
        [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))] [ObservableProperty]
        private string _username;

        [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))] [ObservableProperty]
        private string _password;

        [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))] [ObservableProperty]
        private string _hostname;

        /// <summary>
        /// Brush names kept as strings for the view, each starting at "Transparent".
        /// </summary>
        [ObservableProperty] private string _usernameBorderBrush = "Transparent";
        [ObservableProperty] private string _hostnameBorderBrush = "Transparent";
        [ObservableProperty] private string _passwordBorderBrush = "Transparent";
        [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))] [ObservableProperty]
        private string _scanDurationStr;
        [ObservableProperty] private string _scanDurationBorderBrush = "Transparent";

        /// <summary>
        /// Shown at the start of a command run and collapsed again on every exit path of
        /// ExecuteScansAsync.
        /// </summary>
        [ObservableProperty] private Visibility _scanBarVisibility = Visibility.Collapsed;

        [ObservableProperty] private Visibility _scanDurationVisibility = Visibility.Collapsed;

        [ObservableProperty] private List<string> _scanTypes = [];

        [ObservableProperty] private bool _includeRelativePath = true;
        [ObservableProperty] private bool _includeFileName = true;
        [ObservableProperty] private bool _includeOwnerInfo;
        /// <summary>
        /// Backs SelectedScanMode: false gives Balanced, true gives Robust.
        /// </summary>
        [ObservableProperty] private bool _safeModeEnabled;
        /// <summary>
        /// Set true in the constructor just before PopulateAvailableDrives, which sets it back to
        /// false on the same thread.
        /// </summary>
        [ObservableProperty] private bool _isLoadingDrives;
        /// <summary>
        /// Starts empty, so the first non-empty ScanIndex passes the inequality check. While it
        /// stays empty, ExecuteScanAsync falls back to index 1.
        /// </summary>
        private string _scanIndex = string.Empty;

        public FileAssessmentViewModel(INavigationService navigationService,
            ILogger<FileAssessmentViewModel> logger,
            ILicenseFileDataRepository licenseFileDataRepository,
            ILogger<DataCollection.File.FileAssessment> fileAssessmentLogger,
            IDialogService dialogService,
            IScanManager scanManager,
            IFileAssessmentConcurrencyGate concurrencyGate,
            IScanCountService scanCountService,
            ISiteInfoService siteInfoService,
            ScanDirectoryManager scanDirectoryManager,
            IDispatcher dispatcher) : base(siteInfoService, logger, dispatcher)
        {
            // Each dependency is checked here, so a missing one fails at construction instead of
            // at first use; siteInfoService and dispatcher go to the base class.
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
            _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
            _fileAssessmentLogger = fileAssessmentLogger ?? throw new ArgumentNullException(nameof(fileAssessmentLogger));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));
            _concurrencyGate = concurrencyGate ?? throw new ArgumentNullException(nameof(concurrencyGate));
            _scanCountService = scanCountService ?? throw new ArgumentNullException(nameof(scanCountService));

            // ScansChanged maps to OngoingScansList because that list is filtered from
            // _scanManager.Scans anew on each read and has no change event of its own.
            _scansHandler = (_, _) => OnPropertyChanged(nameof(OngoingScansList));
            _ongoingHandler = (_, _) => OnPropertyChanged(nameof(OngoingScansCount));
            _scanManager.ScansChanged += _scansHandler;
            _scanManager.OngoingScansCountChanged += _ongoingHandler;

            // Forwards whatever property name the count service reports, unchanged, which is how
            // ScanCountReview and ScanCountUpload refresh.
            _scanCountPropHandler = (_, e) => OnPropertyChanged(e.PropertyName);
            _scanCountService.PropertyChanged += _scanCountPropHandler;

            // The child view model is handed the same scan manager, so both show the same scans.
            OngoingScansControlViewModel = new OngoingScansControlViewModel(_scanManager);

            // AsyncRelayCommand also reports CanExecute as false while a run is in progress,
            // unless concurrent runs are allowed, so a second click cannot start an overlapping
            // batch.
            FileAnalyzerScanCommand =
                new AsyncRelayCommand(ExecuteScansAsync, CanExecuteScanCommand);
            _logger.LogInformation("FileAssessment ViewModel Accessed");

            AvailableDrives = [];
            // Subscribed before any drive is added, so each Add passes through
            // AvailableDrives_CollectionChanged.
            AvailableDrives.CollectionChanged += AvailableDrives_CollectionChanged;
            IsLoadingDrives = true;
            PopulateAvailableDrives();

            // Starts empty; the scan reads its selection from the IsSelected flags in
            // AvailableDrives, not from this collection.
            SelectedDrives = [];

            // The readiness probe is not awaited, so the constructor returns at once and drives
            // that are not ready stay listed until the probe removes them.
            _ = CheckDrivesAsync().FireAndForgetSafeAsync(_logger, "Failed to check drives availability");
        }

        /// <summary>
        /// Handles navigation using card click command parameters.
        /// </summary>
        [RelayCommand]
        private void OnCardClick(string parameter)
        {
            // A blank parameter is ignored, so a card without a target does nothing.
            if (string.IsNullOrWhiteSpace(parameter))
                return;

            // The converter maps the name to a page type; a null result means no navigation
            // happens.
            var targetType = NameToPageTypeConverter.Convert(parameter);
            if (targetType != null)
            {
                _navigationService.Navigate(targetType);
            }
        }

        /// <summary>
        /// Determines if the scan command can execute.
        /// </summary>
        private bool CanExecuteScanCommand() => AvailableDrives.Any(d => d.IsSelected);

        /// <summary>
        /// Populates the AvailableDrives collection with logical drives and subscribes to each item's PropertyChanged event.
        /// </summary>
        private void PopulateAvailableDrives()
        {
            // Returns root paths such as "C:\". DriveType can be read without media present, so
            // CD-ROM drives are filtered here, while the readiness probe is left to
            // CheckDrivesAsync.
            var drives = Directory.GetLogicalDrives();
            foreach (var drive in drives)
            {
                var driveInfo = new DriveInfo(drive);
                if (driveInfo.DriveType == DriveType.CDRom) continue;
                var selectableDrive = new SelectableDrive { Drive = drive };
                selectableDrive.PropertyChanged += OnSelectableDrivePropertyChanged;
                AvailableDrives.Add(selectableDrive);
            }

            IsLoadingDrives = false;
            // Logs the kept paths joined by commas, for example "C:\, D:\".
            _logger.LogInformation("Initial drives loaded: " +
                string.Join(", ", AvailableDrives.Select(d => d.Drive)));
        }

        /// <summary>
        /// Asynchronously checks the readiness of available drives and removes unavailable ones with confirmation logging.
        /// </summary>
        private async Task CheckDrivesAsync()
        {
            // Iterates a snapshot because the loop removes items; enumerating the live collection
            // while removing would throw.
            foreach (var selectableDrive in AvailableDrives.ToList())
            {
                // Each IsReady probe runs on the thread pool, but the drives are still checked one
                // after another, because each probe is awaited before the next begins.
                var isReady = await Task.Run(() => new DriveInfo(selectableDrive.Drive).IsReady);
                if (!isReady)
                {
                    // Removal runs on the dispatcher because the collection is bound. It raises
                    // CollectionChanged, which unhooks the item and re-queries the command, so a
                    // selected drive that is removed no longer enables scanning.
                    await _dispatcher.RunAsync(() => AvailableDrives.Remove(selectableDrive));
                    _logger.LogInformation("Drive " + selectableDrive.Drive + " is not ready and was removed.");
                }
            }

            _logger.LogInformation("Drive checking complete.");
        }

        /// <summary>
        /// Handles the PropertyChanged event of individual SelectableDrive items to update command execution state.
        /// </summary>
        private void OnSelectableDrivePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected affects CanExecuteScanCommand, so changes to Drive are ignored.
            if (e.PropertyName == nameof(SelectableDrive.IsSelected))
            {
                FileAnalyzerScanCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Handles the CollectionChanged event for AvailableDrives and manages event subscriptions for new/removed items.
        /// </summary>
        private void AvailableDrives_CollectionChanged(object? sender,
            NotifyCollectionChangedEventArgs e)
        {
            // OldItems is filled for removals and replacements; unhooking here keeps a removed
            // item from still driving the command.
            if (e.OldItems != null)
            {
                foreach (SelectableDrive item in e.OldItems)
                    item.PropertyChanged -= OnSelectableDrivePropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (SelectableDrive item in e.NewItems)
                    item.PropertyChanged += OnSelectableDrivePropertyChanged;
            }

            // Any change to the list can change whether a selected drive remains, so the command
            // is re-queried each time.
            FileAnalyzerScanCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(AvailableDrives));
        }

        /// <summary>
        /// Executes the file scan process for each selected drive.
        /// </summary>
        private async Task ExecuteScansAsync()
        {
            _logger.LogInformation("FileAssessment Scan started");

            try
            {
                // The bar is shown before validation, which is why every early return below
                // collapses it again.
                await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Visible);
                var scanTimer = new Services.ScanRunTimer();
                // The selection is taken once, so toggling drives during a run does not change
                // which drives are scanned.
                var selectedDrives = AvailableDrives.Where(d => d.IsSelected).Select(d => d.Drive).ToList();

                // Guards against an empty selection; the bar is collapsed before the dialog so it
                // does not stay visible behind it.
                if (!selectedDrives.Any())
                {
                    _logger.LogWarning("No drives selected for scanning.");
                    await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Collapsed);
                    await _dialogService.ShowMessageBoxAsync(
                        "No drives selected. Please select at least one drive to scan.", "File Assessment",
                        MessageBoxButtons.Ok, MessageBoxIcon.Information);
                    return;
                }

                // When the native DuckDB runtime is unavailable, fail fast with a user-facing message.
                var duckDbUnavailableReason = DuckDbUnavailableMessage("File Assessment");
                if (duckDbUnavailableReason != null)
                {
                    // LoadFailure is passed in the exception slot, so the log entry carries the
                    // original load error with the message.
                    _logger.LogError(DuckDbRuntimeAvailability.LoadFailure,
                        "File Assessment was not started because DuckDB is unavailable in this app session.");
                    await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Collapsed);
                    await _dialogService.ShowMessageBoxAsync(duckDbUnavailableReason, "File Assessment",
                        MessageBoxButtons.Ok, MessageBoxIcon.Error);
                    return;
                }

                // All drives are scanned at once. Each per-drive task handles its own errors and
                // shows its own dialog, so WhenAll waits for every drive rather than stopping at
                // the first failure.
                await Task.WhenAll(selectedDrives.Select(drive => RunDriveScanAndShowResultAsync(drive, scanTimer)));

                // Converted to fractional minutes and logged to one decimal place: 90 seconds logs
                // as 1.5.
                var totalMinutes = scanTimer.ScanElapsed.TotalMinutes;
                _logger.LogInformation($"All scans completed in {totalMinutes:F1} minutes");
                // Inputs and selections are cleared only after every drive finishes; the catch
                // path below skips both, so the entered credentials remain.
                await ClearUserInputFieldsAsync();
                await ClearDriveSelectionsAsync();
                await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Collapsed);
            }
            catch (Exception ex)
            {
                // Reached mainly by failures outside the per-drive tasks, such as dispatcher or
                // dialog calls made in this method.
                _logger.LogError(ex, "An unexpected error occurred during scanning.");
                await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Collapsed);
                await _dialogService.ShowMessageBoxAsync(
                    $"An unexpected error occurred: {ex.Message}", "File Assessment", MessageBoxButtons.Ok,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Orchestrates the scan process for a single drive and displays a notification upon completion.
        /// This method splits responsibilities into smaller, dedicated methods.
        /// </summary>
        private async Task RunDriveScanAndShowResultAsync(string drive, Services.ScanRunTimer scanTimer)
        {
            try
            {
                // Paths are computed per drive so that each drive writes to its own folder pair.
                var dataCollectionPath = GetDataCollectionPath(drive, out var dataInsightsPath);

                // This also saves the site configuration, once for each drive.
                var scanResult = await PrepareScanResultAsync(dataCollectionPath);

                var scanMessage = await PerformDriveScanAsync(drive, dataCollectionPath, dataInsightsPath, scanResult);

                // Called as each drive finishes, on the timer that all drives share.
                scanTimer.MarkScanFinished();

                // One dialog per drive, shown as that drive finishes, so dialogs can appear while
                // other drives are still scanning.
                await _dialogService.ShowMessageBoxAsync(scanMessage, "File Assessment", MessageBoxButtons.Ok,
                    MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged and shows no dialog, unlike other errors.
                _logger.LogInformation("Scan of drive {Drive} was canceled", drive);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during scan of drive " + drive);
                await _dialogService.ShowMessageBoxAsync($"Error during scan of drive {drive}: {ex.Message}",
                    "File Assessment", MessageBoxButtons.Ok, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Performs the actual execution of the drive scan and handles its result.
        /// </summary>
        private async Task<string> PerformDriveScanAsync(string drive, string dataCollectionPath,
            string dataInsightsPath, ScanResult scanResult)
        {
            // Filled by the ScanRowCreated callback and disposed in the finally block, so the
            // tracked work spans result handling and persistence as well as the scan.
            IDisposable? scanWork = null;
            try
            {
                // The using declaration disposes the assessment when this first try block ends,
                // before HandleScanResultAsync runs.
                using var fileAssessment =
                    new DataCollection.File.FileAssessment(_scanManager, dataCollectionPath, _concurrencyGate);
                // The callback is assigned before the scan starts, so the row's TrackWork handle
                // is captured as soon as the assessment creates the row.
                fileAssessment.ScanRowCreated = row => scanWork = row.TrackWork();
                _logger.LogInformation("Initializing scan for drive " + drive);
                _logger.LogInformation("Performing scan for drive " + drive);
                // ExecuteScanAsync catches its own errors and returns the same result marked
                // failed, so this catch mostly sees failures from the constructor and setup above.
                scanResult = await ExecuteScanAsync(fileAssessment, dataCollectionPath, drive, scanResult);
                _logger.LogInformation($"Scan completed for drive {drive}. Success: {scanResult.IsSuccessful}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during scan of drive " + drive);
                // A failed result makes HandleScanResultAsync return the message without
                // finalizing folders, so the data stays in the collection path.
                scanResult.IsSuccessful = false;
                scanResult.ScanMessage = $"Error during scan of drive {drive}: {ex.Message}";
            }

            try
            {
                _logger.LogInformation($"Processing scan result for drive {drive}");
                var scanMessage = await HandleScanResultAsync(scanResult, dataCollectionPath, dataInsightsPath);
                try
                {
                    // Saved for both successful and failed scans. A save failure is only logged,
                    // and the scan message is still returned.
                    await _siteInfoService.SaveScanResultAsync(scanResult);
                }
                catch (Exception persistEx)
                {
                    _logger.LogError(persistEx, "Failed to persist File Assessment scan metadata");
                }

                _logger.LogInformation("Scan result processed for drive " + drive);
                return scanMessage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing scan result for drive " + drive);
                // The caller shows this text in an Information dialog like a normal result.
                return $"Error processing scan result for drive {drive}: {ex.Message}";
            }
            finally
            {
                scanWork?.Dispose();
            }
        }

        /// <summary>
        /// Initializes and configures a new ScanResult object with common settings.
        /// </summary>
        private async Task<ScanResult> PrepareScanResultAsync(string dataCollectionPath)
        {
            _logger.LogInformation("Initializing scan with data collection path " + dataCollectionPath);

            // The license data may be null, in which case LicenseKey becomes empty.
            var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();

            // With several drives this runs once per drive, and those calls run concurrently.
            await UpdateAndSaveSiteConfigurationAsync();

            const string scanType = nameof(DataCollection.File.FileAssessment);
            const string version = "1.1.0";
            // Starts as true; later steps set it to false when a scan fails.
            const bool isSuccessful = true;

            // A null Hostname gives an empty device name, which also appears in ScanDetails.
            var deviceName = Hostname ?? "";
            return new ScanResult
            {
                ScanName = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"),
                LicenseKey = licenseFileData?.License?.Key ?? string.Empty,
                DirectoryPath = dataCollectionPath,
                Site = SiteTextEntered ?? string.Empty,
                Project = ProjectTextEntered ?? string.Empty,
                DesktopAppVersion = GetDesktopVersion(),
                ScanType = scanType,
                ScanVersion = version,
                IsSuccessful = isSuccessful,
                Device = deviceName,
                ScanDetails = $"{scanType} scan of {deviceName} with version {version}",
                ScanDate = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Returns the executing assembly's version as a four-part string, or "Unknown" when it is
        /// null or the lookup throws.
        /// </summary>
        private string GetDesktopVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString() ?? "Unknown";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting Desktop Version");
                return "Unknown";
            }
        }

        /// <summary>
        /// Asynchronously executes the drive scan operation on a background thread and updates the scan result.
        /// </summary>
        private async Task<ScanResult> ExecuteScanAsync(DataCollection.File.FileAssessment fileAssessment,
            string dataCollectionPath, string drive, ScanResult scanResult)
        {
            // Runs the whole scan on the thread pool. Hostname, credentials, ScanIndex and the
            // include flags are read there at that moment, not captured when the command started.
            return await Task.Run(async () =>
            {
                // The SSH auth port is fixed at 443.
                const string selectedSshPort = "443";
                try
                {
                    _logger.LogInformation("Scanning drive " + drive + " on Hostname: " + Hostname);
                    // A missing or non-numeric duration falls back to 1, as does an empty index
                    // below.
                    if (!int.TryParse(ScanDurationStr, out var scanDuration))
                        scanDuration = 1;

                    if (!int.TryParse(ScanIndex, out var scanIndex))
                        scanIndex = 1;

                    // Null credentials become empty strings, and the port is the fixed constant
                    // above.
                    return await fileAssessment.ScanDriveAsync(Hostname ?? "", selectedSshPort, Username ?? "",
                        Password ?? "", dataCollectionPath,
                        drive, scanIndex, scanDuration, IncludeRelativePath, IncludeFileName, IncludeOwnerInfo,
                        scanResult, SelectedScanMode);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation inside the scan becomes a failed result with its own message
                    // and does not propagate. The drive's message box therefore still appears,
                    // reading "Scan canceled for ...".
                    _logger.LogInformation("Scan of drive {Drive} was canceled during execution", drive);
                    scanResult.IsSuccessful = false;
                    scanResult.ScanMessage = $"Scan canceled for {drive}.";
                    return scanResult;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during execution of scan for drive " + drive);
                    scanResult.IsSuccessful = false;
                    scanResult.ScanMessage = $"Error during execution of scan for drive {drive}: {ex.Message}";
                    return scanResult;
                }
            });
        }

        /// <summary>
        /// Processes the scan result, finalizes the directory path, and returns a message.
        /// </summary>
        private async Task<string> HandleScanResultAsync(ScanResult? scanResult,
            string dataCollectionPath, string dataInsightsPath)
        {
            // Null-safe, so a null result yields a fixed error text instead of throwing.
            var scanMessage = scanResult?.ScanMessage ?? "Error: ScanResult is null.";

            // Folders are finalized only for a successful scan; otherwise the message is returned
            // unchanged.
            if (scanResult == null || !scanResult.IsSuccessful)
            {
                _logger.LogWarning("Scan was not successful or ScanResult is null. Message: " + scanMessage);
                return scanMessage;
            }

            // Returns the folder where the results finally sit. DirectoryPath is updated before
            // PerformDriveScanAsync saves the result, so the saved record points there.
            var validatedPath = await DataCollection.File.FileAssessment.FinalizeScanDirectoryAsync(
                _scanDirectoryManager, dataCollectionPath, dataInsightsPath,
                scanResult.IsSuccessful, logger: _logger);

            scanResult.DirectoryPath = validatedPath;
            // A returned path that matches neither input is stored without a log entry.
            if (validatedPath == dataInsightsPath)
            {
                _logger.LogInformation("Successfully moved scan results to " + validatedPath);
            }
            else if (validatedPath == dataCollectionPath)
            {
                _logger.LogWarning("Scan results remain in collection path: " + validatedPath);
            }

            return scanMessage;
        }

        /// <summary>
        /// Generates and prepares the collection and insights directory paths using the shared
        /// scan directory manager, appending a sanitized drive identifier to the base folder
        /// names so each selected drive of the same scan lands in its own directory pair.
        /// </summary>
        private string GetDataCollectionPath(string drive, out string dataInsightsPath)
        {
            // The license name, when present, becomes part of the prepared path.
            var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
            // UTC with one-second resolution; each drive computes its own stamp, so drives started
            // in different seconds can differ.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            // The colon is stripped before sanitizing, so "C:\" reaches SanitizeInput as "C\".
            var sanitizedDriveName =
                StringSanitizer.SanitizeInput(drive.Replace(":", ""), "Drive");

            // Only the parents and the last folder name of these prepared paths are used below.
            var scanPaths = _scanDirectoryManager.PrepareScanPaths(
                ApplicationPaths.CollectBasePath,
                timestamp,
                nameof(DataCollection.File.FileAssessment),
                licenseFileData?.License?.Name,
                SiteTextEntered,
                ProjectTextEntered);

            // The per-drive suffix goes onto the last folder name of the prepared paths.
            var collectFolderName = Path.GetFileName(scanPaths.DataCollectionPath);
            // The null-forgiving operator assumes the prepared path is not a root, for which
            // GetDirectoryName would return null.
            var collectParent = Path.GetDirectoryName(scanPaths.DataCollectionPath)!;
            // For a prepared folder "Scan_A" and a sanitized drive name "C", this gives
            // "Scan_A_C".
            var folderName = collectFolderName + "_" + sanitizedDriveName;
            var dataCollectionPath = Path.Combine(collectParent, folderName);

            var insightsParent = Path.GetDirectoryName(scanPaths.DataInsightsPath)!;
            // The insights path reuses the suffixed collection folder name, so both folders of a
            // drive share one name.
            dataInsightsPath = Path.Combine(insightsParent, folderName);

            return dataCollectionPath;
        }

        /// <summary>
        /// Clears user input fields and notifies the page that the password was cleared.
        /// </summary>
        private async Task ClearUserInputFieldsAsync()
        {
            // Runs on the dispatcher because these properties are bound; the event fires there
            // too, so the page's handler runs on the UI thread.
            await _dispatcher.RunAsync(() =>
            {
                Hostname = "";
                Username = "";
                Password = "";
                PasswordCleared?.Invoke();
            });
        }

        /// <summary>
        /// Clears all selected drives from the UI.
        /// </summary>
        private async Task ClearDriveSelectionsAsync()
        {
            await _dispatcher.RunAsync(() =>
            {
                // Each assignment raises IsSelected, which in turn re-queries the scan command.
                foreach (var drive in AvailableDrives)
                {
                    drive.IsSelected = false;
                }

                // Raised as well so that bindings on the list itself refresh.
                OnPropertyChanged(nameof(AvailableDrives));
            });

            _logger.LogInformation("All drive selections have been cleared.");
        }

        /// <inheritdoc />
        public async Task OnNavigatedToAsync()
        {
            // One-time setup runs only on the first visit.
            if (!_isInitialized)
            {
                InitializeViewModel();
            }

            // Site configuration is reloaded on every navigation to the page.
            await InitializeSiteConfigurationAsync();
        }

        /// <inheritdoc />
        public Task OnNavigatedFromAsync()
        {
            // Nothing is torn down on leaving; subscriptions last until Dispose.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Initializes the ViewModel.
        /// </summary>
        private void InitializeViewModel()
        {
            _isInitialized = true;
        }

        /// <summary>
        /// Removes the three subscriptions made in the constructor before the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            _scanManager.ScansChanged -= _scansHandler;
            _scanManager.OngoingScansCountChanged -= _ongoingHandler;

            // Unsubscribes only when the service is an INotifyPropertyChanged; otherwise the
            // constructor's handler is not removed.
            if (_scanCountService is INotifyPropertyChanged npc)
            {
                npc.PropertyChanged -= _scanCountPropHandler;
            }

            base.Dispose();
        }
    }
}
