/*
 * Runs a Dell PowerScale data collection from a page form. Hostname, username, password and an
 * optional real-time duration are checked by data annotations and the static validator methods,
 * and the scan command is enabled only when the required input is present and no errors remain.
 * The command sets IsScanning, shows the progress bar on the dispatcher and awaits
 * PerformScanAsync. That method prepares output folders, saves the site configuration, builds
 * PowerScaleOptions and resolves a collector from a fresh DI scope. A PreparingData progress
 * report clears the credential fields early, and each outcome of the collection try block ends by
 * writing a result file, saving metadata and showing a message box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TeldeVia.Core;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Validation;
using TeldeVia.DataCollection.Storage.PowerScale;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;
using Wpf.Ui;

namespace TeldeVia.WPF.ViewModels.Pages.Storage;

/// <summary>
/// ViewModel for the Dell PowerScale data collection page.
/// Manages user input for PowerScale cluster connection and initiates the data collection process.
/// </summary>
public partial class DellPowerScaleViewModel : ScanPageViewModelBase
{
    #region Injected Services

    /// <summary>
    /// These services are stored after the null checks in the constructor and are used by
    /// PerformScanAsync and the input-clearing helpers.
    /// </summary>
    private readonly INavigationService _navigationService;
    private readonly CommunityToolkit.Mvvm.Messaging.IMessenger _messenger;
    private readonly ILogger<DellPowerScaleViewModel> _logger;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    private readonly IDialogService _dialogService;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// These two child view models are built in the constructor from scanManager rather than
    /// injected, and they are disposed together with this view model.
    /// </summary>
    private readonly CardActionsControlViewModel _cardActionsControlViewModel;
    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

    #endregion Injected Services

    /// <summary>
    /// Holds a token source only while CollectAsync runs. PerformScanAsync sets it, and its finally
    /// block disposes it and sets it back to null; Dispose also disposes any source that is still
    /// live.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private const bool ClearHostAndUsernameOnSuccess = true;
    private const bool ClearInputsOnAuthenticated = true;

    #region Observable Properties

    /// <summary>
    /// Position in ScanTypes: 0 is Standard and 1 is Real-time. A change runs OnScanIndexChanged,
    /// which toggles the duration field and revalidates it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PowerScaleScanCommand))]
    private int _scanIndex;

    /// <summary>
    /// The command allows concurrent executions, so this flag is what rejects a second scan. It is
    /// reset in the command's finally block and also early by the PreparingData progress callback.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PowerScaleScanCommand))]
    private bool _isScanning;

    [ObservableProperty]
    private ScanConfig _scanConfig = new ScanConfig();

    /// <summary>
    /// With NotifyDataErrorInfo, the generated setter validates on every change: Required first,
    /// then ValidateHost. The resulting ErrorsChanged event refreshes the command through the
    /// handler added in the constructor.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PowerScaleScanCommand))]
    [NotifyDataErrorInfo]
    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Hostname is required")]
    [System.ComponentModel.DataAnnotations.CustomValidation(typeof(DellPowerScaleViewModel), nameof(ValidateHost))]
    private string _hostname = string.Empty;

    /// <summary>
    /// Passes only if it is non-empty, 1 to 256 characters long, and accepted by ValidateUsername.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PowerScaleScanCommand))]
    [NotifyDataErrorInfo]
    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Username is required")]
    [System.ComponentModel.DataAnnotations.StringLength(256, MinimumLength = 1, ErrorMessage = "Username must be 1–256 characters")]
    [System.ComponentModel.DataAnnotations.CustomValidation(typeof(DellPowerScaleViewModel), nameof(ValidateUsername))]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PowerScaleScanCommand))]
    [NotifyDataErrorInfo]
    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Password is required")]
    [System.ComponentModel.DataAnnotations.StringLength(256, MinimumLength = 1, ErrorMessage = "Password must be 1–256 characters")]
    [System.ComponentModel.DataAnnotations.CustomValidation(typeof(DellPowerScaleViewModel), nameof(ValidatePassword))]
    private string _password = string.Empty;

    /// <summary>
    /// Has no Required attribute. ValidateDurationIfNeeded demands a whole number of hours only in
    /// Real-time mode; for example "200" fails against the 1 to 168 range, while any value passes
    /// in Standard mode.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PowerScaleScanCommand))]
    [NotifyDataErrorInfo]
    [System.ComponentModel.DataAnnotations.CustomValidation(typeof(DellPowerScaleViewModel), nameof(ValidateDurationIfNeeded))]
    private string _scanDurationStr = string.Empty;

    /// <summary>
    /// Hidden rather than Collapsed, so the bar keeps its layout space while it is not shown.
    /// </summary>
    [ObservableProperty]
    private Visibility _scanBarVisibility = Visibility.Hidden;

    [ObservableProperty]
    private Visibility _scanDurationVisibility = Visibility.Hidden;

    [ObservableProperty]
    private List<string> _scanTypes = new List<string>();
    #endregion Observable Properties

    #region Commands

    /// <summary>
    /// AllowConcurrentExecutions lets the command be invoked again while a scan is still awaiting,
    /// so the IsScanning check below must stay first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteScan), AllowConcurrentExecutions = true)]
    private async Task PowerScaleScanAsync()
    {
        if (IsScanning)
        {
            return;
        }

        // HasErrors covers every validated property, so an error that arrived after CanExecute was
        // last evaluated still stops the scan here.
        if (HasErrors)
        {
            return;
        }

        try
        {
            IsScanning = true;
            // The visibility change is marshalled to the UI thread through the dispatcher.
            await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Visible);
            await PerformScanAsync();
        }
        finally
        {
            // Runs even when PerformScanAsync throws, so the flag and the bar are always restored
            // after the awaited work ends.
            IsScanning = false;
            await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Hidden);
        }
    }

    #endregion Commands

    #region Computed Properties

    /// <summary>
    /// Index 1 matches "Real-time" in the list built by InitializeScanTypes.
    /// </summary>
    private bool IsRealTimeSelected => ScanIndex == 1;

    /// <summary>
    /// Hides the base member. A duration is required only in Real-time mode; for example ScanIndex
    /// 0 with an empty duration still counts as complete input.
    /// </summary>
    private new bool HasAllRequiredInput =>
        !string.IsNullOrWhiteSpace(Hostname) &&
        !string.IsNullOrWhiteSpace(Username) &&
        !string.IsNullOrWhiteSpace(Password) &&
        (!IsRealTimeSelected || !string.IsNullOrWhiteSpace(ScanDurationStr));

    /// <summary>
    /// Both conditions must hold: complete input and no validation errors on any property.
    /// </summary>
    private bool CanExecuteScan() => HasAllRequiredInput && !base.HasErrors;

    /// <summary>
    /// Falls back to the raw Hostname when NormalizeHost returns null, and to an empty string after
    /// that.
    /// </summary>
    private string NormalizedHost => InputNormalization.NormalizeHost(Hostname) ?? Hostname ?? string.Empty;

    /// <summary>
    /// Used after authentication failures, so the user keeps the host and username and only has to
    /// retype the password.
    /// </summary>
    private void ClearPasswordOnly()
    {
        Password = string.Empty;
    }

    #endregion Computed Properties

    #region Constructor

    /// <summary>
    /// Every dependency is null-checked except siteInfoService and dispatcher, which go to the base
    /// class. scanManager and scanCountService are not stored; they only feed the child view
    /// models.
    /// </summary>
    public DellPowerScaleViewModel(
        INavigationService navigationService,
        CommunityToolkit.Mvvm.Messaging.IMessenger messenger,
        ILogger<DellPowerScaleViewModel> logger,
        ILicenseFileDataRepository licenseFileDataRepository,
        IScanManager scanManager,
        ScanDirectoryManager scanDirectoryManager,
        IScanCountService scanCountService,
        ISiteInfoService siteInfoService,
        IServiceScopeFactory scopeFactory,
        IDialogService dialogService,
        IDispatcher dispatcher)
        : base(siteInfoService, logger, dispatcher)
    {
        // Diagnostic: observe validation-error events and log them
        ValidationPlaybackLog.Watch(this);
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        ArgumentNullException.ThrowIfNull(scanManager);
        ArgumentNullException.ThrowIfNull(scanCountService);
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger.LogInformation("PowerScale ViewModel Accessed");

        InitializeSiteConfiguration();
        // The ScanIndex field already starts at 0, so setting it to 0 raises no change, and
        // ScanDurationVisibility keeps its Hidden initializer.
        InitializeScanTypes();

        // Ensure ScanConfig is initialized before use
        ScanConfig = new ScanConfig();

        // Respond to validation error changes so commands update correctly
        ErrorsChanged += (_, _) => PowerScaleScanCommand.NotifyCanExecuteChanged();
    }

    private void InitializeScanTypes()
    {
        ScanTypes = new List<string>
        {
            "Standard",
            "Real-time"
        };

        // Default to Standard (first radio button)
        ScanIndex = 0;
    }

    #endregion Constructor

    #region Method

    /// <summary>
    /// The path preparation and configuration save run before the try block, so their exceptions
    /// reach the command's finally block and no dialog is shown. Everything after that point ends
    /// in the finally block below.
    /// </summary>
    private async Task PerformScanAsync()
    {

        _logger.LogInformation("PowerScale Scan started");
        _logger.LogInformation("PowerScale Cluster IP: {Hostname}", Hostname);

        var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();

        // Prepare output directories via ScanDirectoryManager
        var scanDate = DateTimeOffset.UtcNow;
        // The stamp is in UTC: a four-digit year, month and day, an underscore, then hours,
        // minutes and seconds, so folder names sort chronologically.
        var scanBase = scanDate.ToString("yyyyMMdd_HHmmss");
        var basePath = ApplicationPaths.CollectBasePath;
        // Receives the base path, the stamp, the fixed "PowerScale" label, the license name (which
        // may be null), and the site and project. It returns both the data insights folder and the
        // data collection folder.
        var paths = _scanDirectoryManager.PrepareScanPaths(basePath, scanBase, "PowerScale", licenseFileData?.License?.Name, SiteTextEntered, ProjectTextEntered);
        var dataInsightsPath = paths.DataInsightsPath;
        var dataCollectionPath = paths.DataCollectionPath;

        // Ensure iteration and defaults are persisted before starting the scan
        await UpdateAndSaveSiteConfigurationAsync();

        // Filled in up front so that each failure branch still has a result to write and save. On
        // success it is replaced by the object that the collector returns.
        ScanResult? scanResult = new ScanResult
        {
            ScanName = Path.GetFileName(dataInsightsPath),
            DirectoryPath = null,
            Site = SiteTextEntered,
            Project = ProjectTextEntered,
            LicenseKey = licenseFileData?.License?.Key ?? string.Empty,
            ScanDate = scanDate
        };

        // Every success and catch path overwrites both of these values before the finally block
        // reads them.
        string? scanMessage = "Scan initialization failed.";
        bool scanSucceeded = false;

        try
        {
            bool isRealTime = IsRealTimeSelected;

            // In Standard mode the duration is always 1. In Real-time mode "24" becomes 24, while
            // an unparsable string such as "abc" keeps 1; validation normally blocks the
            // unparsable case before this point.
            int duration = 1; // default: 1 hour when standard
            if (isRealTime && int.TryParse(ScanDurationStr, out var parsedDuration))
            {
                duration = parsedDuration;
            }

            // A blank value throws ArgumentException here, which the general catch turns into
            // "Scan encountered an error".
            ArgumentException.ThrowIfNullOrWhiteSpace(Hostname);
            ArgumentException.ThrowIfNullOrWhiteSpace(Username);
            ArgumentException.ThrowIfNullOrWhiteSpace(Password);

            // The arguments are positional, so their order must match the PowerScaleOptions
            // constructor. The normalized host goes to the collector, while logs and error dialogs
            // use the raw Hostname.
            var options = new PowerScaleOptions(
                NormalizedHost,
                Username,
                Password,
                dataCollectionPath,
                dataInsightsPath,
                SiteTextEntered,
                ProjectTextEntered,
                licenseFileData?.License?.Key ?? string.Empty,
                Path.GetFileName(dataInsightsPath),
                true,
                true,
                null,
                false,
                true,
                true,
                true,
                true,
                isRealTime,
                duration,
                5,
                true,
                true,
                300,
                false,
                false,
                null);

            // Stored in the field so that Dispose can release it if the page goes away mid-scan.
            var cts = new CancellationTokenSource();
            _cancellationTokenSource = cts;

            // Provide a progress sink that clears the inputs once the collector is preparing data
            var progress = new Progress<ScanProgress>(p =>
            {
                // Once the collector reaches PreparingData, the credentials are cleared and
                // IsScanning is reset while collection continues. The command stays disabled until
                // the inputs are entered again.
                if (p.Stage == ScanStage.PreparingData)
                {
                    // After authentication, collector emits PreparingData; clear inputs and reset validation
                    _ = _dispatcher.RunAsync(() =>
                    {
                        try
                        {
                            Hostname = string.Empty;
                            Username = string.Empty;
                            Password = string.Empty;
                            // Errors are cleared after emptying the fields, because the Required
                            // checks would otherwise flag the empty fields immediately.
                            ClearErrors(nameof(Hostname));
                            ClearErrors(nameof(Username));
                            ClearErrors(nameof(Password));
                            // Force hide progress bar at this moment
                            ScanBarVisibility = Visibility.Hidden;
                            IsScanning = false;
                            PowerScaleScanCommand.NotifyCanExecuteChanged();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to update UI after authentication");
                        }
                    });
                }
            });

            // The scope is disposed when the try block ends, so the collector and its scoped
            // dependencies live only for this scan.
            using var scope = _scopeFactory.CreateScope();

            // The cast to the concrete PowerScaleCollector throws InvalidCastException if another
            // implementation is registered, and the general catch handles that.
            scanResult = await ((PowerScaleCollector)scope.ServiceProvider
              .GetRequiredService<IPowerScaleCollector>())
              .CollectAsync(options, null, progress, _cancellationTokenSource?.Token ?? CancellationToken.None);

            // IsSuccessful and ScanMessage come from the collector's result; a null message
            // becomes the fixed error text.
            scanSucceeded = scanResult.IsSuccessful;
            scanMessage = scanResult?.ScanMessage ?? "Error: ScanResult is null.";
        }
        catch (AuthenticationException authEx)
        {
            scanMessage = authEx.Message;

            // Both prefix checks run in order, so "Login failed: Authentication failed: bad
            // password" ends up as "bad password".
            if (scanMessage.StartsWith("Login failed:", StringComparison.OrdinalIgnoreCase))
                scanMessage = scanMessage.Substring("Login failed:".Length).Trim();

            if (scanMessage.StartsWith("Authentication failed:", StringComparison.OrdinalIgnoreCase))
                scanMessage = scanMessage.Substring("Authentication failed:".Length).Trim();

            _logger.LogInformation("PowerScaleViewModel: Authentication failed: {Message}", authEx.Message);
            _logger.LogInformation("PowerScaleViewModel: Clearing password after authentication failure.");
            // Only the password is cleared; the host and username stay for a retry.
            await _dispatcher.RunAsync(ClearPasswordOnly);
            scanSucceeded = false;
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = scanMessage;
        }
        catch (HttpRequestException httpEx)
        {
            // The HTTP failure is classified and turned into dialog text that names the raw host
            // and the default PowerScale port.
            var classification = ScanError.Classify(httpEx, httpEx.StatusCode);
            var dialog = ScanError.BuildUserDialog("PowerScale Array", Hostname ?? "<unknown>", PowerScaleConstants.DefaultPort, classification, httpEx.StatusCode, httpEx.Message);
            scanMessage = dialog.Message;
            _logger.LogError("API call failed: {Message}", httpEx.Message);
            scanSucceeded = false;
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = scanMessage;

            // A 401 or 403 response also clears the password. The return below still runs the
            // finally block, so the result is written and the dialog is shown.
            if (httpEx.StatusCode == HttpStatusCode.Unauthorized ||
                httpEx.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger.LogInformation("PowerScaleViewModel: Clearing password after authentication failure.");
                await _dispatcher.RunAsync(ClearPasswordOnly);
            }
            return;
        }
        catch (IOException ioEx)
        {
            // Directory creation and file errors get their own message prefix.
            scanMessage = $"Scan failed due to directory issue: {ioEx.Message}";

            _logger.LogError(ioEx, "PowerScale: IO error during scan for {Hostname}, likely directory creation.", Hostname);
            scanSucceeded = false;
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = scanMessage;
        }
        catch (Exception ex)
        {
            // Catches everything else, including the argument checks above and a failed collector
            // cast.
            _logger.LogError(ex, "An unexpected error occurred during the PowerScale scan execution for " + Hostname);
            scanMessage = $"Scan encountered an error: {ex.Message}";
            scanSucceeded = false;
            scanResult.IsSuccessful = false;
            scanResult.ScanMessage = scanMessage;
        }
        finally
        {
            // Releases the token source as soon as collection ends, so Dispose does not touch a
            // source that has already been disposed.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            // Write the scan result file immediately after the scan completes
            if (scanResult is not null)
            {
                // The result file is written before the metadata is saved.
                _scanDirectoryManager.WriteScanResultFile(scanResult);

                // Persist scan metadata to RecentScans
                try
                {
                    // A metadata save failure is only logged, so the dialog still appears.
                    await _siteInfoService.SaveScanResultAsync(scanResult);
                }
                catch (Exception metaEx)
                {
                    _logger.LogError(metaEx, "Failed to persist Dell PowerScale scan metadata");
                }
            }

            // The message is passed through HostLogText.Scrub with the hostname before it is
            // logged.
            _logger.LogInformation("PowerScaleViewModel: Popup: {ScanMessage}", HostLogText.Scrub(scanMessage, Hostname));
            // The icon follows scanSucceeded. CancellationToken.None means the dialog is not
            // cancelled by this scan's token.
            await _dialogService.ShowMessageBoxAsync(
                scanMessage,
                "PowerScale Array",
                MessageBoxButtons.OK,
                scanSucceeded ? MessageBoxIcon.Information : MessageBoxIcon.Error,
                300,
                CancellationToken.None);
        }
    }

    // Validation helpers for ObservableValidator partial change callbacks
    public static ValidationResult? ValidateHost(string host, ValidationContext c) =>
        InputValidators.IsValidHost(host)
            ? ValidationResult.Success
            : new ValidationResult("Enter a valid hostname or IP address");
    /// <summary>
    /// CustomValidation requires public static methods that take the value and a ValidationContext;
    /// returning ValidationResult.Success means the value is valid.
    /// </summary>
    public static ValidationResult? ValidateUsername(string username, ValidationContext c) =>
        InputValidators.IsValidUsername(username)
            ? ValidationResult.Success
            : new ValidationResult("Username may not contain whitespace and must be ≤256 chars");
    public static ValidationResult? ValidatePassword(string password, ValidationContext c) =>
        InputValidators.IsValidPassword(password)
            ? ValidationResult.Success
            : new ValidationResult("Password must contain at least one non‑whitespace character");

    /// <summary>
    /// Reads the view model from ctx.ObjectInstance to check the current mode. ScanIndex changes do
    /// not revalidate this field automatically, which is why OnScanIndexChanged calls
    /// ValidateProperty. For example, "0" in Real-time mode fails, while "" in Standard mode
    /// passes.
    /// </summary>
    public static ValidationResult? ValidateDurationIfNeeded(string s, ValidationContext ctx)
    {
        var vm = (DellPowerScaleViewModel)ctx.ObjectInstance;
        if (vm.IsRealTimeSelected)
        {
            const int minHours = 1;
            const int maxHours = 168;
            return InputValidators.IsValidIntInRange(s, minHours, maxHours)
                ? ValidationResult.Success
                : new ValidationResult($"Duration must be {minHours}–{maxHours} hours");
        }
        return ValidationResult.Success; // not required in Standard
    }

    /// <summary>
    /// Runs on the dispatcher. It optionally keeps the host and username, always empties the
    /// password, broadcasts ClearSensitiveInputsMessage, and clears the validation errors left by
    /// the emptied fields.
    /// </summary>
    private Task ClearInputsAndResetValidationAsync(bool clearHostAndUsername)
    {
        return _dispatcher.RunAsync(() =>
        {
            if (clearHostAndUsername)
            {
                Hostname = string.Empty;
                Username = string.Empty;
            }
            Password = string.Empty;

            _messenger.Send(new TeldeVia.WPF.Messages.ClearSensitiveInputsMessage());

            ClearErrors(nameof(Hostname));
            ClearErrors(nameof(Username));
            ClearErrors(nameof(Password));

            PowerScaleScanCommand.NotifyCanExecuteChanged();
        });
    }

    // Show/Hide duration UI based on selected index; revalidate when changed
    partial void OnScanIndexChanged(int value)
    {
        // Show duration control only in Real-time
        ScanDurationVisibility = value == 1 ? Visibility.Visible : Visibility.Hidden;
        // Re-run duration validation (required only when Real-time)
        ValidateProperty(ScanDurationStr, nameof(ScanDurationStr));
        // Needed because the CanExecute result depends on IsRealTimeSelected, which this
        // attribute-free change would not otherwise refresh.
        PowerScaleScanCommand.NotifyCanExecuteChanged();
    }

    #endregion Method

    /// <summary>
    /// Disposes the child view models and any live token source before calling the base Dispose.
    /// </summary>
    public override void Dispose()
    {
        _cardActionsControlViewModel?.Dispose();
        _ongoingScansControlViewModel?.Dispose();
        _cancellationTokenSource?.Dispose();
        base.Dispose();
    }
}
