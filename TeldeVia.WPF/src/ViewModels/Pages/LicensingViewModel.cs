/*
 * Drives the licensing page. It shows the stored license, lets the user type and activate a key
 * online or import a license file, and exposes a logging toggle and card navigation. The
 * constructor starts LoadDataAsync without awaiting it; that call reads the stored license data
 * and fills the display properties. ActivateLicense and ImportLicenseFileAsync both end by calling
 * LoadDataAsync with the fresh result. DisplayLicenseKey is the edited text and LicenseKey the
 * loaded or submitted key, and UpdateCheckboxState compares them to decide whether the terms
 * checkbox is locked. CheckedTOS, CheckColor and EnableActivateButton are kept in step by the
 * generated change handlers, and IsBusy with CheckedTOS gates CanImportLicenseFile.
 */
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Serilog;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Keygen;
using TeldeVia.Core.Utils;
using TeldeVia.WPF.Helpers.AutoUpdater;
using TeldeVia.WPF.Helpers.Converters;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Controls;
using static TeldeVia.Core.Services.Keygen.LicenseService;

namespace TeldeVia.WPF.ViewModels.Pages;

/// <summary>
/// Represents the LicensingViewModel class for managing license-related data.
/// </summary>
public partial class LicensingViewModel : ObservableValidator, IDisposable
{
    private readonly Wpf.Ui.INavigationService _navigationService;

    private readonly IMessenger _messenger;

    private readonly ILicenseManager _licenseManager;

    private readonly ILicenseFileDataRepository _licenseFileDataRepository;

    private readonly IDialogService _dialogService;

    private readonly ILogger<LicensingViewModel> _logger;

    private readonly StandardizedLoggingService _standardizedLogging;

    private readonly UpdateHelper _updateHelper;

    private readonly IApplicationContextEnricher _applicationContextEnricher;

    /// <summary>
    /// Built in the constructor from the scan services and owned by this view model, so Dispose
    /// releases it together with the ongoing-scans view model.
    /// </summary>
    private readonly CardActionsControlViewModel _cardActionsControlViewModel;

    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;

    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;


    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _licenseCode;

    [ObservableProperty]
    private string _licenseExpiration;

    [ObservableProperty]
    private string _licenseName;

    [ObservableProperty]
    private string _customerName;

    [ObservableProperty]
    private string _salesForceID;

    [ObservableProperty]
    private string _entitlements;

    [ObservableProperty]
    private string _originalKey;

    [ObservableProperty]
    private bool _enableCheckBox;

    /// <summary>
    /// Starts checked. UpdateCheckboxState clears it as soon as the edited text differs from the
    /// loaded key, and OnCheckedTOSChanged then disables the Activate button.
    /// </summary>
    [ObservableProperty]
    private bool _checkedTOS = true;

    [ObservableProperty]
    private bool _enableActivateButton;

    [ObservableProperty]
    private string _checkColor = "Red";

    /// <summary>
    /// Key of the license last loaded from storage, or the sanitised key just submitted for
    /// activation. UpdateCheckboxState compares it with DisplayLicenseKey to tell a stored key from
    /// newly typed text.
    /// </summary>
    [ObservableProperty]
    private string _licenseKey;

    /// <summary>
    /// Editable input bound to the TextBox. It is sanitised whenever it changes.
    /// </summary>
    [ObservableProperty]
    private string _displayLicenseKey;

    /// <summary>
    /// Cleared on every edit of DisplayLicenseKey and set to LicenseKeyPrompt when ActivateLicense
    /// rejects the input.
    /// </summary>
    [ObservableProperty]
    private string _licenseKeyMessage = string.Empty;

    private const string LicenseKeyPrompt = "Enter the license key from your ObroLix email.";

    private const string InvalidLicenseFileMessage =
        "That file is not a valid TeldeVia license file. The current license was kept.";

    [ObservableProperty]
    private bool _isLabLicenseKey;

    [ObservableProperty]
    private bool _isAutoUpdaterURLVisible;

    [ObservableProperty]
    private string _autoUpdaterURL;

    [ObservableProperty]
    private bool _isLabLicenseKeyVisible;

    /// <summary>
    /// Set by ImportLicenseFileAsync to the chosen path before the import runs, so it keeps that
    /// path even when the file is rejected.
    /// </summary>
    [ObservableProperty]
    private string _licenseFilePath = string.Empty;

    [ObservableProperty]
    private string _displayFilename = string.Empty;

    private bool _logToSeq;

    public bool LogToSeq
    {
        get => _logToSeq;
        set
        {
            // SetProperty returns false when the value is unchanged, so the logging configuration
            // is only touched on a real change. The constructor's assignment from IsSeqEnabled
            // therefore applies nothing when it matches the false default.
            if (SetProperty(ref _logToSeq, value))
            {
                // Log the change before applying it
                _logger.LogInformation($"Changing LogToSeq setting to: {value}");

                // Apply the setting
                _standardizedLogging.ConfigureSeqLogging(value);

                // Log that the setting has been changed
                _logger.LogInformation($"LogToSeq setting changed to: {value}");
            }
        }
    }

    /// <summary>
    /// Button command for direct license entry.
    /// </summary>
    public IRelayCommand ActivateCommand { get; }

    public IRelayCommand ViewPolicyCommand { get; }

    public ICommand SelectLicenseFileCommand { get; set; }

    /// <summary>
    /// Computed from two properties, so OnIsBusyChanged and OnCheckedTOSChanged raise its change
    /// notification by hand.
    /// </summary>
    public bool CanImportLicenseFile => CheckedTOS && !IsBusy;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicensingViewModel"/> class.
    /// </summary>
    public LicensingViewModel(Wpf.Ui.INavigationService navigationService, IMessenger messenger,
        ILicenseManager licenseManager,
        ILicenseFileDataRepository licenseFileDataRepository,
        IDialogService dialogService, ILogger<LicensingViewModel> logger, IScanManager scanManager,
        IScanCountService scanCountService,
        StandardizedLoggingService standardizedLogging,
        UpdateHelper updateHelper,
        IApplicationContextEnricher applicationContextEnricher)
    {
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
        _licenseFileDataRepository = licenseFileDataRepository ??
                                     throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _applicationContextEnricher = applicationContextEnricher ??
                                      throw new ArgumentNullException(nameof(applicationContextEnricher));
        ArgumentNullException.ThrowIfNull(scanManager);
        ArgumentNullException.ThrowIfNull(scanCountService);
        // Both child view models share the injected scan manager. The null checks above run first,
        // so a missing service fails here rather than inside a child.
        _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        _updateHelper = updateHelper ?? throw new ArgumentNullException(nameof(updateHelper));

        ActivateCommand = new AsyncRelayCommand(ActivateLicense);
        SelectLicenseFileCommand = new AsyncRelayCommand(SelectLicenseFileAsync);
        // Not awaited: the constructor returns before the stored license is read, and
        // FireAndForgetSafeAsync logs any exception instead of throwing it. The display properties
        // fill in when the load completes.
        LoadDataAsync().FireAndForgetSafeAsync(_logger,
            "Failed to load license data during initialization"); // Use fire and forget pattern

        // Initialize LogToSeq to the current setting
        _standardizedLogging = standardizedLogging ?? throw new ArgumentNullException(nameof(standardizedLogging));
        LogToSeq = _standardizedLogging.IsSeqEnabled;
    }

    [RelayCommand]
    private void OnCardClick(string parameter)
    {
        // Blank parameters and names the converter cannot map to a page type are ignored, so a
        // card with no target does nothing.
        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        var pageType = NameToPageTypeConverter.Convert(parameter);

        if (pageType is null)
        {
            return;
        }

        _navigationService.Navigate(pageType);
    }

    /// <summary>
    /// Updates the state of the license checkbox and Activate button based on the license key.
    /// </summary>
    private void UpdateCheckboxState()
    {
        // A key counts as already loaded only when the edited text equals LicenseKey, is non-empty
        // and passes IsValid. In that case the terms are taken as accepted and the checkbox is
        // locked. Example: after LoadDataAsync sets both to the stored key this branch runs, but
        // typing one more character makes the texts differ and the else branch runs.
        if (DisplayLicenseKey == LicenseKey && !string.IsNullOrEmpty(DisplayLicenseKey) &&
            LicenseKeyHelper.IsValid(DisplayLicenseKey))
        {
            // Loaded license key
            EnableCheckBox = false;
            CheckedTOS = true;
            CheckColor = "Black";
            EnableActivateButton = true; // Enable Activate button when checkbox is checked
        }
        else
        {
            // New license key
            EnableCheckBox = true;
            // When the value was true, unchecking fires OnCheckedTOSChanged, which disables the
            // Activate button. The user must tick the box again before a new key can be activated.
            CheckedTOS = false;
            CheckColor = "Red";
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImportLicenseFile));
    }

    partial void OnCheckedTOSChanged(bool oldValue, bool newValue)
    {
        OnPropertyChanged(nameof(CanImportLicenseFile));
        if (CheckedTOS)
        {
            CheckColor = "Black";
            // Activate is enabled only when the box is ticked and some key text exists. Whether
            // the text is a valid key is checked later, by ActivateLicense.
            EnableActivateButton = !string.IsNullOrWhiteSpace(DisplayLicenseKey);
        }
        else
        {
            CheckColor = "Red";
            EnableActivateButton = false;
        }
    }

    partial void OnDisplayLicenseKeyChanged(string oldValue, string newValue)
    {
        if (!string.IsNullOrWhiteSpace(newValue))
        {
            // Writing the sanitised text back re-enters this handler with the new value. The
            // return stops the outer call, so the message reset and checkbox update run only once,
            // from the nested call.
            var sanitizedKey = LicenseKeyHelper.Sanitize(newValue);
            if (sanitizedKey != newValue)
            {
                DisplayLicenseKey = sanitizedKey;
                return;
            }

            // With no stored key, any status left in LicenseCode, such as a denied-status line, is
            // cleared as soon as the user types.
            if (string.IsNullOrEmpty(LicenseKey))
            {
                LicenseCode = string.Empty;
            }
        }

        // Runs for blank text too, so deleting the key also clears the message and re-evaluates
        // the checkbox.
        LicenseKeyMessage = string.Empty;
        UpdateCheckboxState();
    }

    [RelayCommand]
    public async Task ActivateLicense()
    {
        // The input is sanitised again here because the command can run without a preceding edit.
        // Blank or invalid text only shows the prompt and leaves every other property as it was.
        var sanitizedKeyInput = LicenseKeyHelper.Sanitize(DisplayLicenseKey ?? string.Empty);
        if (string.IsNullOrWhiteSpace(sanitizedKeyInput) ||
            !LicenseKeyHelper.IsValid(sanitizedKeyInput))
        {
            LicenseKeyMessage = LicenseKeyPrompt;
            return;
        }

        // Snapshot of the checkbox, button and colour state, restored in the catch block if
        // activation throws.
        var previousEnableCheckBox = EnableCheckBox;
        var previousCheckedTOS = CheckedTOS;
        var previousEnableActivateButton = EnableActivateButton;
        var previousCheckColor = CheckColor;

        try
        {
            DisplayLicenseKey = sanitizedKeyInput;
            // LicenseKey is set to the submitted key before the call, so UpdateCheckboxState
            // afterwards sees matching texts and locks the checkbox for this key.
            LicenseKey = sanitizedKeyInput;
            EnableActivateButton = false;
            EnableCheckBox = false;
            IsBusy = true;
            // Cursor changes go through the dispatcher because Mouse.OverrideCursor belongs to the
            // UI thread.
            await System.Windows.Application.Current.Dispatcher
                .InvokeAsync(() =>
                {
                    var waitCursor = System.Windows.Input.Cursors.Wait;
                    System.Windows.Input.Mouse.OverrideCursor = waitCursor;
                    return waitCursor;
                });
            (ActivateCommand as RelayCommand)?.NotifyCanExecuteChanged();

            // Load the current license file data to preserve entitlements during online activation
            var currentLicenseFileData = await _licenseFileDataRepository.GetLicenseFileDataAsync();

            // The license manager performs the activation itself. The stored data read just before
            // is used only so LeavesStoredLicenseInPlace can compare the old key with the
            // submitted one and with the result.
            LicenseFileData resultLicenseFileData = await _licenseManager.ActivateKeyAsync(sanitizedKeyInput);

            // When the stored license stays in place, LoadDataAsync still shows the result but is
            // told not to publish. No LicenseUpdatedMessage is sent and the context enricher keeps
            // its key.
            var preserveStoredLicense =
                LicenseService.LeavesStoredLicenseInPlace(currentLicenseFileData.License?.Key, sanitizedKeyInput,
                    resultLicenseFileData);
            // ConfigureAwait(false) lets the rest of the method continue on any thread, and the
            // cursor reset below is again marshalled through the dispatcher.
            await LoadDataAsync(resultLicenseFileData, !preserveStoredLicense).ConfigureAwait(false);

            UpdateCheckboxState();
            await System.Windows.Application.Current.Dispatcher
                .InvokeAsync(() => System.Windows.Input.Mouse.OverrideCursor = null);
            IsBusy = false;
            (ActivateCommand as RelayCommand)?.NotifyCanExecuteChanged();
            var title = "License Activation";
            // The dialog text is chosen from the result's validation code. A validation failure
            // that did not throw still ends in this information box rather than the error path.
            var content = GetActivationMessage(resultLicenseFileData);

            await _dialogService.ShowMessageBoxAsync
            (
                content,
                title,
                MessageBoxButtons.Ok,
                MessageBoxIcon.Information,
                300
            );
        }
        catch (Exception ex)
        {
            // Only exceptions reach here. The snapshot is restored so the checkbox and Activate
            // button look as they did before the attempt, while LicenseKey and DisplayLicenseKey
            // keep the submitted value.
            _logger.LogError(ex, "Failed to activate license");

            // Restore previous state
            EnableCheckBox = previousEnableCheckBox;
            CheckedTOS = previousCheckedTOS;
            EnableActivateButton = previousEnableActivateButton;
            CheckColor = previousCheckColor;

            await _dialogService.ShowMessageBoxAsync
            (
                "An error occurred during license activation. Please try again or contact ObroLix support.",
                "License Activation Error",
                MessageBoxButtons.Ok,
                MessageBoxIcon.Error,
                300
            );
        }
        finally
        {
            // Runs on both success and failure, so the wait cursor and busy flag are reset
            // whichever path was taken.
            System.Windows.Input.Mouse.OverrideCursor = null;
            IsBusy = false;
            (ActivateCommand as RelayCommand)?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Loads entitlement data into LicenseListView and handles errors/logging.
    /// </summary>
    private async Task LoadDataAsync(LicenseFileData? licenseFileData = null, bool publishLicenseUpdate = true)
    {
        try
        {
            // With no argument the stored data is read from the repository. Callers pass fresh
            // data after activation or import, which skips that read.
            licenseFileData ??= await _licenseFileDataRepository.GetLicenseFileDataAsync();
            if (licenseFileData != null && publishLicenseUpdate)
            {
                // Other parts of the app learn of the license through this message. It is skipped
                // when publishLicenseUpdate is false.
                _messenger.Send(new LicenseUpdatedMessage(licenseFileData));
            }

            LicenseCode = GetLicenseCodeDisplay(licenseFileData);
            LicenseKey = licenseFileData?.License?.Key ?? string.Empty;
            DisplayLicenseKey = LicenseKey;
            LicenseExpiration = licenseFileData?.License?.Expiry?.ToString() ?? string.Empty;
            LicenseName = licenseFileData?.License?.Name ?? string.Empty;
            CustomerName = licenseFileData?.CustomerName ?? string.Empty;
            SalesForceID = licenseFileData?.SalesForceID ?? string.Empty;
            Entitlements = GetEntitlementNames(licenseFileData);

            // Without a key, every field set above is cleared again and LicenseCode is replaced by
            // the denied-status sentence. That sentence is empty when the code is VALID or null,
            // or when a remote failure kind is set.
            if (licenseFileData is null || string.IsNullOrEmpty(licenseFileData.License?.Key))
            {
                ClearLicenseInformation();
                LicenseCode = GetDeniedStatusDisplay(licenseFileData);
            }

            if (publishLicenseUpdate)
            {
                _applicationContextEnricher.SetLicenseKey(LicenseKey ?? string.Empty);
            }

            _logger.LogInformation(
                "LicensingViewModel loaded. MaskedLicenseKey={MaskedLicenseKey} Entitlements={Entitlements}",
                LicenseKeyHelper.MaskForLogging(LicenseKey), Entitlements);
            // Lab mode is a case-insensitive match on the text "Yes". Any other value, including
            // null, hides the lab indicator.
            IsLabLicenseKey = string.Equals(licenseFileData?.Lab, "Yes", StringComparison.OrdinalIgnoreCase);
            IsLabLicenseKeyVisible = IsLabLicenseKey;
            var newArchitecture = ArchitectureHelper.GetCurrentArchitecture();
            // The updater address is the license's base URL with the current architecture string
            // and ".xml" appended. An empty base yields the placeholder text, and that placeholder
            // makes IsAutoUpdaterURLVisible false.
            AutoUpdaterURL =
                string.IsNullOrEmpty(licenseFileData?.AutoUpdaterURL)
                    ? "Default AutoUpdater URL"
                    : $"{licenseFileData.AutoUpdaterURL}{newArchitecture}.xml";
            IsAutoUpdaterURLVisible = !string.IsNullOrEmpty(AutoUpdaterURL) && AutoUpdaterURL != "Default AutoUpdater URL";
        }
        catch (Exception ex)
        {
            // A failed load logs only the message and blanks the display fields.
            // ClearLicenseInformation does not touch LicenseKey or DisplayLicenseKey, so they keep
            // whatever they last held.
            _logger.LogError($"Failed to load license data: {ex.Message}");
            ClearLicenseInformation();
        }
    }

    public static string GetEntitlementNames(LicenseFileData? licenseFileData)
    {
        // Joins entitlement names with a comma and space, so two entitlements named A and B give
        // "A, B". Null data, a null list or an empty list give an empty string.
        if (licenseFileData?.Entitlements is null || licenseFileData.Entitlements.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(", ", licenseFileData.Entitlements.Select(e => e.Name));
    }

    private void ClearLicenseInformation()
    {
        LicenseCode = string.Empty;
        LicenseExpiration = string.Empty;
        LicenseName = string.Empty;
        CustomerName = string.Empty;
        SalesForceID = string.Empty;
        Entitlements = string.Empty;
    }

    private static string GetLicenseCodeDisplay(LicenseFileData? licenseFileData)
    {
        if (licenseFileData is null)
        {
            return string.Empty;
        }

        // Arms are tried in order, so the remote failure kind wins over the plain code.
        // NO_INTERNET shows "Online Validation Blocked" with EndpointBlocked, "No Online
        // Connectivity" with Offline, and "No Internet Connection" with no failure kind.
        // ServiceUnavailable matches only while the code is not VALID. Otherwise the code name has
        // its underscores replaced by spaces, so TOO_MANY_MACHINES is passed to ToTitleCase as TOO
        // MANY MACHINES.
        return licenseFileData switch
        {
            { RemoteFailureKind: LicenseRemoteFailureKind.ServiceUnavailable, ValidationCode: not ValidationCode.VALID } =>
                "Licensing Service Unavailable",
            { RemoteFailureKind: LicenseRemoteFailureKind.UnknownRemoteFailure } => "Remote Validation Failure",
            { RemoteFailureKind: LicenseRemoteFailureKind.EndpointBlocked } => "Online Validation Blocked",
            { RemoteFailureKind: LicenseRemoteFailureKind.Offline, ValidationCode: ValidationCode.NO_INTERNET } =>
                "No Online Connectivity",
            { ValidationCode: ValidationCode.NO_INTERNET } => "No Internet Connection",
            _ => licenseFileData.ValidationCode?.ToString().Replace('_', ' ').ToTitleCase() ?? string.Empty
        };
    }

    public static string GetDeniedStatusDisplay(LicenseFileData? licenseFileData)
    {
        // Only a definite non-VALID code with no remote failure kind counts as a denial, since
        // remote problems are reported by GetLicenseCodeDisplay instead. Example: EXPIRED with no
        // failure kind gives "Not active — the license has expired." followed by the contact
        // sentence.
        if (licenseFileData?.ValidationCode is null or ValidationCode.VALID ||
            licenseFileData?.RemoteFailureKind is not null)
        {
            return string.Empty;
        }

        // Codes not listed below fall to the generic mismatch reason.
        var reason = licenseFileData.ValidationCode switch
        {
            ValidationCode.SUSPENDED => "the license is suspended",
            ValidationCode.EXPIRED => "the license has expired",
            ValidationCode.NOT_FOUND => "the license key was not found",
            ValidationCode.TOO_MANY_MACHINES or ValidationCode.TOO_MANY_CORES or
                ValidationCode.TOO_MANY_PROCESSES or ValidationCode.MACHINE_LIMIT_EXCEEDED
                => "the license has reached its machine limit",
            ValidationCode.ENTITLEMENTS_MISSING or ValidationCode.FINGERPRINT_SCOPE_REQUIRED
                => "the license has no entitlements",
            ValidationCode.FAILED or ValidationCode.SERVICE_UNAVAILABLE or ValidationCode.NO_INTERNET
                => "the license key was not accepted",
            _ => "the license does not match this product or machine"
        };

        return $"Not active — {reason}. Contact your ObroLix account manager.";
    }

    private static string GetActivationMessage(LicenseFileData licenseFileData)
    {
        // Arms are checked top down, so each guarded NO_INTERNET or FAILED/SERVICE_UNAVAILABLE arm
        // must stay above its unguarded counterpart. A when guard applies to the whole or-pattern,
        // so either code with ServiceUnavailable picks the first of those messages. Any other
        // code, such as NOT_FOUND, gives the generic unexpected-error text.
        return licenseFileData.ValidationCode switch
        {
            ValidationCode.VALID => "License activated successfully.",
            ValidationCode.EXPIRED =>
                "The license key is expired. Please contact your sales rep or ObroLix for a new license.",
            ValidationCode.NO_INTERNET when
                licenseFileData.RemoteFailureKind == LicenseRemoteFailureKind.EndpointBlocked =>
                "Online license validation appears to be blocked by this environment's proxy, TLS inspection, " +
                "or outbound security policy. If this machine cannot allow online validation, request a " +
                "dark-site license file from ObroLix.",
            ValidationCode.NO_INTERNET =>
                "This environment could not reach the online licensing service. Check internet, DNS, proxy, or " +
                "firewall settings and try again. If this machine is intentionally isolated, request a " +
                "dark-site license file from ObroLix.",
            ValidationCode.FAILED or ValidationCode.SERVICE_UNAVAILABLE when
                licenseFileData.RemoteFailureKind == LicenseRemoteFailureKind.ServiceUnavailable =>
                "The licensing service is temporarily unavailable. Please try again later. " +
                "If the problem persists, contact ObroLix support.",
            ValidationCode.FAILED or ValidationCode.SERVICE_UNAVAILABLE when
                licenseFileData.RemoteFailureKind == LicenseRemoteFailureKind.UnknownRemoteFailure =>
                "Online license validation failed due to a remote network or service issue. Please try " +
                "again later. If the problem persists, contact ObroLix support.",
            ValidationCode.FAILED or ValidationCode.SERVICE_UNAVAILABLE =>
                "License activation failed. Please check your license key and try again. " +
                "If the problem persists, contact ObroLix support.",
            _ => "An unexpected error occurred."
        };
    }

    public async Task SelectLicenseFileAsync()
    {
        // Only .lic files are offered, and cancelling the dialog imports nothing.
        OpenFileDialog openFileDialog = new()
        {
            InitialDirectory = "Downloads",
            Filter = "LIC Files (*.lic)|*.lic"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            // Imported data is written as licenseFileData.json under ApplicationPaths.LogsPath,
            // and that directory is created first if it is absent.
            var dataDirectory = ApplicationPaths.LogsPath;
            Directory.CreateDirectory(dataDirectory);
            await ImportLicenseFileAsync(openFileDialog.FileName, Path.Combine(dataDirectory, "licenseFileData.json"));
        }
    }

    public async Task ImportLicenseFileAsync(string licenseFilePath, string destinationLicenseFilePath)
    {
        // The chosen path and its file name are displayed before the import and stay displayed
        // even if the file is rejected.
        LicenseFilePath = licenseFilePath;
        DisplayFilename = Path.GetFileName(LicenseFilePath);
        LicenseFileData? licenseFileData = null;
        try
        {
            licenseFileData = await _licenseManager.ImportFileAsync(LicenseFilePath, destinationLicenseFilePath);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. licenseFileData stays null and goes through the
            // same validity check as a rejected file.
            _logger.LogError("Failed to import license file. ExceptionType={ExceptionType}", ex.GetType().FullName);
        }

        // On rejection the page is not reloaded and no LicenseUpdatedMessage is sent. Only a
        // result that passes IsValidLicense reaches LoadDataAsync, which publishes it.
        if (!LicenseManager.IsValidLicense(licenseFileData))
        {
            _logger.LogWarning(
                "LicensingViewModel: License file rejected; the stored license is unchanged. ValidationCode={ValidationCode}",
                licenseFileData?.ValidationCode);
            await _dialogService.ShowMessageBoxAsync(
                InvalidLicenseFileMessage, "Import License File",
                MessageBoxButtons.Ok, MessageBoxIcon.Error, 300);
            return;
        }

        await LoadDataAsync(licenseFileData);
    }

    #region IDisposable Support

    private bool _disposedValue;

    protected virtual void Dispose(bool disposing)
    {
        // _disposedValue turns repeated calls into no-ops, and the child view models are disposed
        // only on the explicit Dispose path.
        if (!_disposedValue)
        {
            if (disposing)
            {
                _cardActionsControlViewModel?.Dispose();
                _ongoingScansControlViewModel?.Dispose();
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Tells the runtime that no finalizer needs to run after explicit disposal.
        GC.SuppressFinalize(this);
    }

    #endregion
}
