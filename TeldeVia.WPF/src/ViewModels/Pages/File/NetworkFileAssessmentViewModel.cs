/*
 * Drives a WPF page that runs a network (SMB) file assessment against one remote host, using
 * Windows or entered credentials. The constructor wires scan-manager and scan-count events into
 * property notifications, builds the scan command and starts loading local drives in the
 * background. Running the command checks that the DuckDB runtime is available, then prepares
 * paired collection and insights folders and a ScanResult. It runs the FileAssessment scan off the
 * UI thread, finalizes the folder and saves metadata on success, then shows a message and clears
 * the inputs. UI-bound state changes go through the dispatcher; Dispose detaches the event
 * handlers stored in fields.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Reflection;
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
using TeldeVia.WPF.Helpers.Converters;
using TeldeVia.WPF.Services;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.File;

/// <summary>
/// ViewModel para Network File Assessment.
/// </summary>
public partial class NetworkFileAssessmentViewModel : ScanPageViewModelBase, INavigationAware
{
    /// <summary>
    /// A local drive entry for a selectable list. Both setters raise PropertyChanged on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public class SelectableDrive : INotifyPropertyChanged
    {
        private string _drive = string.Empty;
        public string Drive
        {
            get => _drive;
            set
            {
                _drive = value;
                OnPropertyChanged(nameof(Drive));
            }
        }

        /// <summary>
        /// Returns the drive string, so a control that shows items by ToString shows the drive
        /// root.
        /// </summary>
        public override string ToString() => Drive;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private readonly INavigationService _navigationService;
    private readonly ILogger<NetworkFileAssessmentViewModel> _logger;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ILogger<TeldeVia.DataCollection.File.FileAssessment> _networkFileAssessmentLogger;
    private readonly IScanManager _scanManager;
    private readonly IFileAssessmentConcurrencyGate _concurrencyGate;
    private readonly IScanCountService _scanCountService;
    private readonly IDialogService _dialogService;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    /// <summary>
    /// Returns null when DuckDB can be used, otherwise the message to show. It is a settable
    /// delegate rather than a direct call, so the availability check can be replaced on an
    /// instance; ExecuteScansAsync stops the scan whenever it returns non-null.
    /// </summary>
    internal Func<string, string?> DuckDbUnavailableMessage { get; set; } = moduleName =>
        DuckDbRuntimeAvailability.TryGetUnavailableMessage(moduleName, out var message)
            ? message
            : null;
    /// <summary>
    /// These handlers are kept in fields so Dispose can unsubscribe the same delegate instances the
    /// constructor attached; a fresh lambda would not match and could not be removed.
    /// </summary>
    private readonly NotifyCollectionChangedEventHandler _scansHandler;
    private readonly EventHandler _ongoingHandler;
    private readonly PropertyChangedEventHandler _scanCountPropHandler;
    /// <summary>
    /// Set on the first navigation so InitializeViewModel runs once per instance.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// The next three are pass-through values with no backing field; they refresh in the view only
    /// because the constructor's handlers raise PropertyChanged for them.
    /// </summary>
    public int OngoingScansCount => _scanManager.OngoingScansCount;
    public int ScanCountReview => _scanCountService.ScanCountReview;
    public int ScanCountUpload => _scanCountService.ScanCountUpload;
    public OngoingScansControlViewModel OngoingScansControlViewModel { get; }

    /// <summary>
    /// Raised on the dispatcher by ClearUserInputFieldsAsync right after Password is blanked.
    /// </summary>
    public event Action? PasswordCleared;

    /// <summary>
    /// Username, Password and Hostname each re-query FileAnalyzerScanCommand.CanExecute on change,
    /// because CanExecuteScanCommand reads all three.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))]
    private string? _username;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))]
    private string? _password;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))]
    private string? _hostname;

    /// <summary>
    /// Also notifies IsCustomAuthenticationEnabled, which is its negation; the generated
    /// OnUseWindowsAuthenticationChanged hook below rewrites the credential fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomAuthenticationEnabled))]
    [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))]
    private bool _useWindowsAuthentication;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FileAnalyzerScanCommand))]
    private string? _scanDurationStr;

    /// <summary>
    /// Defaults to true and is overwritten whenever ScanIndex changes: false only for index "0".
    /// </summary>
    [ObservableProperty]
    private bool _getPerformance = true;

    [ObservableProperty]
    private string? _usernameBorderBrush = "Transparent";

    [ObservableProperty]
    private string? _hostnameBorderBrush = "Transparent";

    [ObservableProperty]
    private string? _passwordBorderBrush = "Transparent";

    [ObservableProperty]
    private string? _scanDurationBorderBrush = "Transparent";

    [ObservableProperty]
    private Visibility _scanBarVisibility = Visibility.Hidden;

    [ObservableProperty]
    private Visibility _scanDurationVisibility = Visibility.Hidden;

    [ObservableProperty]
    private List<string> _scanTypes = new();

    [ObservableProperty]
    private bool _includeRelativePath = true;

    [ObservableProperty]
    private bool _includeFileName = true;

    [ObservableProperty]
    private bool _includeOwnerInfo;

    [ObservableProperty]
    private bool _safeModeEnabled;

    public bool IsCustomAuthenticationEnabled => !UseWindowsAuthentication;
    /// <summary>
    /// Safe mode maps to Robust and anything else to Balanced; the value is read once, when
    /// ExecuteScanAsync passes it to ScanDriveAsync.
    /// </summary>
    public ScanMode SelectedScanMode => SafeModeEnabled ? ScanMode.Robust : ScanMode.Balanced;

    private string _scanIndex = string.Empty;
    public ObservableCollection<string> SelectedDrives { get; set; }
    public ObservableCollection<SelectableDrive> AvailableDrives { get; set; }

    /// <summary>
    /// Hand-written rather than generated so one change can also drive other properties. "2" shows
    /// the duration input, "0" turns GetPerformance off, and any other value, "1" for example,
    /// hides the duration and turns performance on. Assigning the same string again does nothing.
    /// </summary>
    public string ScanIndex
    {
        get => _scanIndex;
        set
        {
            if (_scanIndex != value)
            {
                _scanIndex = value;
                OnPropertyChanged();
                ScanDurationVisibility = _scanIndex == "2" ? Visibility.Visible : Visibility.Hidden;
                GetPerformance = _scanIndex != "0";
                FileAnalyzerScanCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Recomputed on every read; _scansHandler raises a change for it whenever the manager's scan
    /// collection changes.
    /// </summary>
    public IEnumerable<ScanTask> OngoingScansList => _scanManager.Scans.Where(scan => !scan.Completed);
    public IAsyncRelayCommand FileAnalyzerScanCommand { get; }

    public NetworkFileAssessmentViewModel(INavigationService navigationService,
        ILogger<NetworkFileAssessmentViewModel> logger,
        ILicenseFileDataRepository licenseFileDataRepository,
        ILogger<TeldeVia.DataCollection.File.FileAssessment> networkFileAssessmentLogger,
        IScanManager scanManager,
        IFileAssessmentConcurrencyGate concurrencyGate,
        IScanCountService scanCountService,
        ISiteInfoService siteInfoService,
        IDialogService dialogService,
        ScanDirectoryManager scanDirectoryManager,
        IDispatcher dispatcher) : base(siteInfoService, logger, dispatcher)
    {
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _networkFileAssessmentLogger = networkFileAssessmentLogger ?? throw new ArgumentNullException(nameof(networkFileAssessmentLogger));
        _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));
        _concurrencyGate = concurrencyGate ?? throw new ArgumentNullException(nameof(concurrencyGate));
        _scanCountService = scanCountService ?? throw new ArgumentNullException(nameof(scanCountService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

        // Notification-only bridges: the manager's events carry no data the view model uses, so
        // they just tell bindings to re-read OngoingScansList and OngoingScansCount.
        _scansHandler = (_, __) => OnPropertyChanged(nameof(OngoingScansList));
        _ongoingHandler = (_, __) => OnPropertyChanged(nameof(OngoingScansCount));
        _scanManager.ScansChanged += _scansHandler;
        _scanManager.OngoingScansCountChanged += _ongoingHandler;

        // Forwards the service's property name unchanged, so ScanCountReview and ScanCountUpload
        // refresh only when the service raises those same names.
        _scanCountPropHandler = (s, e) => OnPropertyChanged(e.PropertyName!);
        _scanCountService.PropertyChanged += _scanCountPropHandler;

        OngoingScansControlViewModel = new OngoingScansControlViewModel(_scanManager);
        // CanExecuteScanCommand gates the command; the property setters and drive handlers call
        // NotifyCanExecuteChanged to re-evaluate it.
        FileAnalyzerScanCommand = new AsyncRelayCommand(ExecuteScansAsync, CanExecuteScanCommand);

        _logger.LogInformation("NetworkFileAssessment ViewModel Accessed");

        AvailableDrives = new ObservableCollection<SelectableDrive>();
        AvailableDrives.CollectionChanged += AvailableDrives_CollectionChanged;
        // Not awaited: the constructor returns before the drive list fills, and failures are
        // logged under the given message instead of being thrown.
        LoadAvailableDrivesAsync().FireAndForgetSafeAsync(_logger, "Failed to load available drives");

        SelectedDrives = new ObservableCollection<string>();
    }

    /// <summary>
    /// Navigates to the page whose name is passed; a blank name or one the converter cannot map to
    /// a page type does nothing.
    /// </summary>
    [RelayCommand]
    private void OnCardClick(string? parameter)
    {
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        var destination = NameToPageTypeConverter.Convert(parameter);
        if (destination == null)
        {
            return;
        }
        _navigationService.Navigate(destination);
    }

    /// <summary>
    /// A scan can start only with a non-blank hostname. With Windows authentication that is enough;
    /// otherwise username and password must both be non-blank. For example, host "fs01" with custom
    /// auth and an empty password returns false.
    /// </summary>
    private bool CanExecuteScanCommand()
    {
        if (string.IsNullOrWhiteSpace(Hostname))
        {
            return false;
        }

        if (UseWindowsAuthentication)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(Username)
               && !string.IsNullOrWhiteSpace(Password);
    }

    /// <summary>
    /// Lists logical drives off the UI thread, checks them all in parallel, drops the ones that
    /// fail, sorts the rest by drive string (C:\ before D:\) and replaces AvailableDrives on the
    /// dispatcher.
    /// </summary>
    private async Task LoadAvailableDrivesAsync()
    {
        var drives = await Task.Run(() => Directory.GetLogicalDrives());
        _logger.LogInformation("All detected drives: " + string.Join(", ", drives));

        var tasks = drives.Select(CheckDriveAsync).ToList();
        var results = await Task.WhenAll(tasks);
        var validDrives = results.Where(d => d is not null).Cast<SelectableDrive>().ToList();
        // The null entries were removed on the line above, so the null-forgiving operator here
        // only satisfies the compiler.
        var sortedDrives = validDrives.OrderBy(d => d!.Drive).ToList();

        await UpdateAvailableDrivesOnUIThreadAsync(sortedDrives);
        _logger.LogInformation("Filtered and sorted drives: " + string.Join(", ", AvailableDrives.Select(d => d.Drive)));
    }

    /// <summary>
    /// Returns an entry for a ready drive of any type except CD-ROM. It returns null for drives
    /// that are not ready, for CD-ROM drives, or when DriveInfo throws; errors are logged and not
    /// rethrown, so one bad drive never fails the Task.WhenAll above.
    /// </summary>
    private async Task<SelectableDrive?> CheckDriveAsync(string drive)
    {
        try
        {
            var isValid = await Task.Run(() =>
            {
                // Consideramos qualquer drive pronto (indep. do tipo) exceto CD-ROM
                var di = new DriveInfo(drive);
                // IsReady is queried inside Task.Run so a slow device does not stall the caller.
                return di.IsReady && di.DriveType != DriveType.CDRom;
            });

            _logger.LogInformation($"Drive {drive}: IsValid={isValid}");
            return isValid ? new SelectableDrive { Drive = drive } : null;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error checking drive {drive}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Runs on the dispatcher because AvailableDrives is bound to the UI.
    /// </summary>
    private async Task UpdateAvailableDrivesOnUIThreadAsync(List<SelectableDrive> drives)
    {
        await _dispatcher.RunAsync(() =>
        {
            // The collection handler is detached while items are added, because this loop already
            // subscribes each drive; with it attached, every Add would subscribe the same drive a
            // second time.
            AvailableDrives.CollectionChanged -= AvailableDrives_CollectionChanged;
            AvailableDrives.Clear();
            foreach (var d in drives)
            {
                d.PropertyChanged += OnSelectableDrivePropertyChanged;
                AvailableDrives.Add(d);
            }
            AvailableDrives.CollectionChanged += AvailableDrives_CollectionChanged;
        });
    }

    /// <summary>
    /// Re-evaluates the scan command whenever a drive's IsSelected changes; other property changes
    /// are ignored.
    /// </summary>
    private void OnSelectableDrivePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectableDrive.IsSelected))
        {
            FileAnalyzerScanCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Keeps drive subscriptions in step with the collection: removed items are unsubscribed and
    /// added items subscribed. Then the command and the AvailableDrives binding are refreshed.
    /// </summary>
    private void AvailableDrives_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (SelectableDrive d in e.OldItems)
            {
                d.PropertyChanged -= OnSelectableDrivePropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (SelectableDrive d in e.NewItems)
            {
                d.PropertyChanged += OnSelectableDrivePropertyChanged;
            }
        }

        FileAnalyzerScanCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(AvailableDrives));
    }

    /// <summary>
    /// Runs on every change of UseWindowsAuthentication. Both branches post to the dispatcher and
    /// check IsDisposed again there, because the view model can be disposed before the queued work
    /// runs.
    /// </summary>
    partial void OnUseWindowsAuthenticationChanged(bool value)
    {
        if (IsDisposed)
        {
            return;
        }

        if (value)
        {
            _dispatcher.RunAsync(() =>
            {
                if (IsDisposed)
                {
                    return;
                }
                Username = $"{Environment.UserDomainName}\\{Environment.UserName}";
                Password = null;
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(Password));
                FileAnalyzerScanCommand.NotifyCanExecuteChanged();
            }).FireAndForgetSafeAsync(_logger, "Failed to update Windows authentication fields");
        }
        else
        {
            // Leaving Windows mode blanks both fields, so CanExecuteScanCommand returns false
            // until the user types new credentials.
            _dispatcher.RunAsync(() =>
            {
                if (IsDisposed)
                {
                    return;
                }
                Username = string.Empty;
                Password = string.Empty;
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(Password));
                FileAnalyzerScanCommand.NotifyCanExecuteChanged();
            }).FireAndForgetSafeAsync(_logger, "Failed to clear authentication fields");
        }
    }

    /// <summary>
    /// Command body. The outer try catches anything outside the scan itself, hides the progress bar
    /// and shows the error. The inner try reports a canceled scan only in the log, without a
    /// dialog, and shows a dialog for other errors. After the inner block the inputs are cleared,
    /// so a new hostname is needed before the next run.
    /// </summary>
    private async Task ExecuteScansAsync()
    {
        _logger.LogInformation("NetworkFileAssessment Scan started for host {Host}", Hostname);
        try
        {
            // The progress bar is shown before validation, so each early return below hides it
            // again itself.
            await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Visible);
            var scanTimer = new ScanRunTimer();

            // Checked again at run time so a blank host ends the run with a message instead of
            // reaching the scanner.
            if (string.IsNullOrWhiteSpace(Hostname))
            {
                _logger.LogWarning("Hostname is required.");
                await _dispatcher.RunAsync(() =>
                {
                    ScanBarVisibility = Visibility.Hidden;
                });
                await ShowMessageAsync("Hostname is required. Please enter a hostname.");
                return;
            }

            // The module name is placed in the unavailable message; the message box uses width
            // 450, wider than the 300 used by ShowMessageAsync.
            var duckDbUnavailableMessage = DuckDbUnavailableMessage("Network File Assessment");
            if (duckDbUnavailableMessage is not null)
            {
                _logger.LogError(DuckDbRuntimeAvailability.LoadFailure,
                    "Network File Assessment was not started because DuckDB is unavailable in this app session.");
                await _dispatcher.RunAsync(() =>
                {
                    ScanBarVisibility = Visibility.Hidden;
                });
                await _dialogService.ShowMessageBoxAsync(
                    duckDbUnavailableMessage,
                    "File Assessment",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    450);
                return;
            }

            // Filled by the scanner's row-created callback; the disposable marks the scan row as
            // in progress until it is disposed, either after results are handled or in the finally
            // block when something throws.
            IDisposable? scanWork = null;
            try
            {
                // "SMB" becomes the folder suffix. The out value is the insights folder that a
                // successful scan is moved to.
                var dataCollectionPath = GetDataCollectionPath("SMB", out var dataInsightsPath);

                var finalScanResult = await PrepareScanResultAsync(dataCollectionPath);

                using (var fileAssessment = new TeldeVia.DataCollection.File.FileAssessment(
                           _scanManager,
                           dataCollectionPath,
                           _concurrencyGate))
                {
                    // The callback is assigned before the scan runs, so the first created row is
                    // tracked.
                    fileAssessment.ScanRowCreated = row => scanWork = row.TrackWork();
                    _logger.LogInformation("Initializing scan for hostname " + Hostname);

                    _logger.LogInformation("Performing scan for hostname " + Hostname);
                    // ExecuteScanAsync turns scan exceptions into a failed ScanResult, so errors
                    // inside the scan normally arrive here as IsSuccessful false with a message,
                    // not as an exception.
                    finalScanResult = await ExecuteScanAsync(fileAssessment, dataCollectionPath, "SMB", finalScanResult);

                    scanTimer.MarkScanFinished();

                    _logger.LogInformation($"Scan completed for hostname {Hostname}. Success: {finalScanResult.IsSuccessful}");
                }

                await EnsureResourcesDisposedAsync();
                // Runs after the FileAssessment using block has ended, so its disposal happens
                // before the folder is finalized.
                await HandleScanResultAsync(finalScanResult, dataCollectionPath, dataInsightsPath);

                scanWork?.Dispose();
                await ShowMessageAsync(finalScanResult.ScanMessage);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Scan of hostname {Host} was canceled", Hostname);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during scan of hostname " + Hostname);
                await ShowMessageAsync($"Error during scan of hostname {Hostname}: {ex.Message}");
            }
            finally
            {
                // Covers the paths where an exception skipped the dispose inside the try.
                scanWork?.Dispose();
            }

            // Measured from the ScanRunTimer created at the start; an early return above skips
            // this log.
            var scanDurationInMinutes = scanTimer.ScanElapsed.TotalMinutes;
            _logger.LogInformation($"Scan completed in {scanDurationInMinutes:F1} minutes");

            await ClearUserInputFieldsAsync();
            await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Hidden);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An unexpected error occurred during scanning.");
            await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Hidden);
            await ShowMessageAsync("An unexpected error occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the base ScanResult before scanning. ScanName is the UTC time as yyyyMMdd_HHmmss; the
    /// license key, site and project fall back to empty strings, and the device is the hostname.
    /// IsSuccessful starts true; the scan can set it to false.
    /// </summary>
    private async Task<ScanResult> PrepareScanResultAsync(string dataCollectionPath)
    {
        _logger.LogInformation("Initializing scan with data collection path " + dataCollectionPath);
        var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
        // Saves the site configuration first, before SiteTextEntered and ProjectTextEntered are
        // copied into the result.
        await UpdateAndSaveSiteConfigurationAsync();

        string scanType = "NetworkFileAssessment";
        string scanVersion = "1.0.0";
        bool isSuccessful = true;

        string host = Hostname ?? "";
        string scanDetails = $"NetworkFileAssessment scan of {host} with version {scanVersion}";

        return new ScanResult
        {
            ScanName = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"),
            LicenseKey = licenseFileData?.License?.Key ?? string.Empty,
            DirectoryPath = dataCollectionPath,
            Site = SiteTextEntered ?? string.Empty,
            Project = ProjectTextEntered ?? string.Empty,
            DesktopAppVersion = GetDesktopVersion(),
            ScanType = scanType,
            ScanVersion = scanVersion,
            IsSuccessful = isSuccessful,
            Device = host,
            ScanDetails = scanDetails,
            ScanDate = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Uses the executing assembly's version, or "Unknown" when it has none or reading it throws.
    /// </summary>
    private string GetDesktopVersion()
    {
        try
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Desktop Version");
            return "Unknown";
        }
    }

    /// <summary>
    /// Executa o scan (SMB) de forma assincrona na thread de background.
    /// </summary>
    private async Task<ScanResult> ExecuteScanAsync(
        TeldeVia.DataCollection.File.FileAssessment networkFileAssessment,
        string dataCollectionPath,
        string drive,
        ScanResult scanResult)
    {
        // The whole scan runs on a thread-pool thread and reads view-model properties from there;
        // no exception leaves the method, because each one is converted into a failed ScanResult.
        return await Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Scanning host {Host} with {AuthMode} authentication",
                    Hostname,
                    UseWindowsAuthentication ? "Windows" : "custom");
                // Unparsable or empty inputs fall back to 1: ScanDurationStr "abc" gives duration
                // 1, and an empty ScanIndex gives index 1.
                var duration = int.TryParse(ScanDurationStr, out var d) ? d : 1;
                var indexScan = int.TryParse(ScanIndex, out var i) ? i : 1;
                string selectedDrive = drive;

                // Custom credentials are rechecked here; a blank value throws ArgumentException,
                // which the catch below turns into a failed result that carries the exception
                // message.
                if (!UseWindowsAuthentication)
                {
                    ArgumentException.ThrowIfNullOrWhiteSpace(Username);
                    ArgumentException.ThrowIfNullOrWhiteSpace(Password);
                }
                ArgumentException.ThrowIfNullOrWhiteSpace(Hostname);

                return await networkFileAssessment.ScanDriveAsync(
                    hostname: Hostname,
                    remotePort: null,
                    username: UseWindowsAuthentication ? null : Username,
                    password: UseWindowsAuthentication ? null : Password,
                    directoryPath: dataCollectionPath,
                    selectedDrive: selectedDrive,
                    scanIndex: indexScan,
                    scanDuration: duration,
                    includeRelativePath: IncludeRelativePath,
                    includeFileName: IncludeFileName,
                    includeOwnerInfo: IncludeOwnerInfo,
                    scanResult: scanResult,
                    scanMode: SelectedScanMode
                );
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Scan of hostname {Host} was canceled during execution", Hostname);
                // Cancellation marks the result failed with its own message instead of
                // propagating.
                scanResult.IsSuccessful = false;
                scanResult.ScanMessage = $"Scan canceled for {Hostname}.";
                return scanResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during execution of file scan");
                scanResult.IsSuccessful = false;
                scanResult.ScanMessage = $"Error during execution of scan for hostname {Hostname}: {ex.Message}";
                return scanResult;
            }
        });
    }

    /// <summary>
    /// Does nothing more for a null or failed result, leaving the files in the collection folder.
    /// On success it finalizes the folder, records the resulting path and persists the metadata. In
    /// both cases it returns the scan message, or a fixed error text when the result is null.
    /// </summary>
    private async Task<string?> HandleScanResultAsync(ScanResult? scanResult,
        string dataCollectionPath,
        string dataInsightsPath)
    {
        var scanMessage = scanResult?.ScanMessage ?? "Error: ScanResult is null.";

        if (scanResult == null || !scanResult.IsSuccessful)
        {
            _logger.LogWarning("Scan was not successful or ScanResult is null. Message: " + scanMessage);
            return scanMessage;
        }

        // With moveOnSuccess true and a successful result, the returned path is either the
        // insights path, after a move, or the collection path; the checks below log which one
        // happened.
        var finalPath = await TeldeVia.DataCollection.File.FileAssessment.FinalizeScanDirectoryAsync(
            _scanDirectoryManager,
            dataCollectionPath,
            dataInsightsPath,
            scanResult.IsSuccessful,
            moveOnSuccess: true,
            _logger);

        // Set before saving, so the stored metadata points at wherever the files ended up.
        scanResult.DirectoryPath = finalPath;

        try
        {
            // A failed save is only logged, so the caller still shows the scan message.
            await _siteInfoService.SaveScanResultAsync(scanResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist Network File Assessment scan metadata");
        }

        if (finalPath == dataInsightsPath)
        {
            _logger.LogInformation("Successfully moved scan results to " + finalPath);
        }
        else if (finalPath == dataCollectionPath)
        {
            _logger.LogWarning("Scan results remain in collection path: " + finalPath);
        }

        return scanMessage;
    }

    private async Task EnsureResourcesDisposedAsync()
    {
        _logger.LogInformation("Ensuring all resources are disposed.");
        await Task.Yield();
        _logger.LogInformation("Resource disposal completed.");
    }

    /// <summary>
    /// Builds the collection and insights paths with PrepareScanPaths, then renames both leaves to
    /// the same name with the sanitized drive appended. For example, a collection folder named X
    /// becomes X_SMB, and the insights folder becomes X_SMB under the insights parent, so the two
    /// folders always share a name.
    /// </summary>
    private string GetDataCollectionPath(string drive, out string dataInsightsPath)
    {
        var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
        var currentDateTime = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // Colons are removed first, so "C:" would become "C" before sanitizing with a length limit
        // of 10.
        var sanitizedDrive = StringSanitizer.SanitizeInput(drive.Replace(":", ""), "Drive", 10);

        var scanPaths = _scanDirectoryManager.PrepareScanPaths(
            ApplicationPaths.CollectBasePath,
            currentDateTime,
            "NetworkFileAssessment",
            licenseFileData?.License?.Name,
            SiteTextEntered,
            ProjectTextEntered);

        var collectBaseName = Path.GetFileName(scanPaths.DataCollectionPath);
        var collectParent = Path.GetDirectoryName(scanPaths.DataCollectionPath)!;
        var collectionLeaf = $"{collectBaseName}_{sanitizedDrive}";
        var dataCollectionPath = Path.Combine(collectParent, collectionLeaf);

        var insightsParent = Path.GetDirectoryName(scanPaths.DataInsightsPath)!;
        dataInsightsPath = Path.Combine(insightsParent, collectionLeaf);
        return dataCollectionPath;
    }

    private async Task ShowMessageAsync(string message)
    {
        await _dialogService.ShowMessageBoxAsync(
            message,
            "File Assessment",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information,
            300);
    }

    /// <summary>
    /// Hostname is blanked too, so CanExecuteScanCommand is false until a new host is entered.
    /// UseWindowsAuthentication is left as it was.
    /// </summary>
    private async Task ClearUserInputFieldsAsync()
    {
        await _dispatcher.RunAsync(() =>
        {
            Hostname = "";
            Username = "";
            Password = "";
            PasswordCleared?.Invoke();
        });
    }

    private async Task ClearDriveSelectionsAsync()
    {
        await _dispatcher.RunAsync(() =>
        {
            foreach (var drive in AvailableDrives)
            {
                drive.IsSelected = false;
            }
            OnPropertyChanged(nameof(AvailableDrives));
        });
        _logger.LogInformation("All drive selections have been cleared.");
    }

    /// <summary>
    /// The one-time setup runs on the first navigation only; the site configuration is reloaded on
    /// every navigation to the page.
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
    /// Detaches the three handlers from the longer-lived manager and count service before the base
    /// disposal, so those services no longer call into this view model.
    /// </summary>
    public override void Dispose()
    {
        _scanManager.ScansChanged -= _scansHandler;
        _scanManager.OngoingScansCountChanged -= _ongoingHandler;
        _scanCountService.PropertyChanged -= _scanCountPropHandler;
        base.Dispose();
    }
}
