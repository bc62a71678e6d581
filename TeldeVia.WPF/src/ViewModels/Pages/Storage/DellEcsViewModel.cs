using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Wpf.Ui;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Validation;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.Storage;

/// <summary>
/// The Dell ECS scan page — one ECS management node, by hostname and port (default 4443),
/// scanned either with the full assessment or with the quick check.
/// </summary>
public partial class DellEcsViewModel : ScanPageViewModelBase
{
    internal const string DialogTitle = "Dell ECS";

    internal const string ScanType = "DellECS";

    // Label, not the enum's name, is what the page displays for each scan type.
    internal const string StandardLabel = "Standard (full assessment)";
    internal const string QuickCheckLabel = "Quick check (access check and sample only)";

    private readonly IMessenger _messenger;
    private readonly ILogger<DellEcsViewModel> _logger;
    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    private readonly IDialogService _dialogService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IBadSslPolicy _sslPolicy;

    private readonly CardActionsControlViewModel _cardActionsControlViewModel;
    private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

    public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;
    public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

    /// <summary>
    /// Index 1 matches QuickCheckLabel's position in ScanTypes. Any other index, including the
    /// initial 0, means Standard.
    /// </summary>
    public EcsScanType SelectedScanType => ScanIndex == 1 ? EcsScanType.Quick : EcsScanType.Standard;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(DellEcsViewModel), nameof(ValidateHost))]
    [Required(ErrorMessage = "Hostname is required")]
    private string _hostname = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(DellEcsViewModel), nameof(ValidatePort))]
    [Required(ErrorMessage = "Port is required")]
    private string _portText = "4443";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(DellEcsViewModel), nameof(ValidateUsername))]
    [Required(ErrorMessage = "Username is required")]
    [StringLength(256, MinimumLength = 1, ErrorMessage = "Username must be 1–256 characters")]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    [NotifyDataErrorInfo]
    [CustomValidation(typeof(DellEcsViewModel), nameof(ValidatePassword))]
    [Required(ErrorMessage = "Password is required")]
    [StringLength(256, MinimumLength = 1, ErrorMessage = "Password must be 1–256 characters")]
    private string _password = string.Empty;

    /// <summary>Standard first (the default), then the quick check.</summary>
    [ObservableProperty]
    private List<string> _scanTypes = new()
    {
        StandardLabel,
        QuickCheckLabel
    };

    [ObservableProperty]
    private int _scanIndex;

    /// <summary>
    /// Token used by views to scope messenger registrations (e.g. ClearSensitiveInputsMessage).
    /// Generated per instance.
    /// </summary>
    internal string ClearInputsToken { get; } = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _isScanning;

    [ObservableProperty]
    private Visibility _scanBarVisibility = Visibility.Hidden;

    // Numbers each run so a late callback can tell whether its run is still the latest.
    private int _lastRun;

    // Exactly one run may hold the form: a late beat from an abandoned run must not reopen it.
    private int _formOwner;

    public DellEcsViewModel(
        INavigationService navigationService,
        IMessenger messenger,
        ILogger<DellEcsViewModel> logger,
        ILicenseFileDataRepository licenseFileDataRepository,
        IScanManager scanManager,
        ScanDirectoryManager scanDirectoryManager,
        IScanCountService scanCountService,
        ISiteInfoService siteInfoService,
        IServiceScopeFactory scopeFactory,
        IDialogService dialogService,
        IBadSslPolicy sslPolicy,
        IDispatcher dispatcher)
        : base(siteInfoService, logger, dispatcher)
    {
        ValidationPlaybackLog.Watch(this);
        _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
        _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _sslPolicy = sslPolicy ?? throw new ArgumentNullException(nameof(sslPolicy));
        _cardActionsControlViewModel = new CardActionsControlViewModel(
            navigationService
            , scanManager
            , scanCountService);

        _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

        InitializeSiteConfiguration();

        // NotifyCanExecuteChangedFor fires only when a value changes. Validation errors can also
        // appear or clear through ClearErrors, so the command is re-queried on every ErrorsChanged
        // as well.
        ErrorsChanged += (_, _) => ScanCommand.NotifyCanExecuteChanged();
    }

    private bool CanExecuteScan()
        => !IsScanning
           && !string.IsNullOrWhiteSpace(Hostname)
           && !string.IsNullOrWhiteSpace(PortText)
           && !string.IsNullOrWhiteSpace(Username)
           && !string.IsNullOrWhiteSpace(Password)
           && !HasErrors;

    /// <remarks>
    /// Must not throw: this call is wired to <c>CommunityToolkit.Mvvm.Input.AsyncRelayCommand</c>
    /// without an exception handler, so a throw would be discarded as an unobserved Task
    /// exception while the scan bar stayed up. Failures are logged and reported in the dialog.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(CanExecuteScan), AllowConcurrentExecutions = true)]
    private async Task ScanAsync()
    {
        // Each click numbers a new run and takes over the form. An older run still awaiting its
        // collector no longer owns it, so its own release and its late Connected beats are
        // ignored.
        var run = ++_lastRun;
        _formOwner = run;
        // IsScanning feeds CanExecuteScan, so the Scan button stays disabled until the form is
        // released.
        IsScanning = true;
        ScanBarVisibility = Visibility.Visible;

        (string Text, MessageBoxIcon Icon) report;
        try
        {
            report = await PerformScanAsync(run).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Getting the license, writing the folders or saving the site configuration can
            // throw outside the scan's own catches. Report it, and release the form here if the
            // run never got to.
            _logger.LogError(ex, "Dell ECS: the scan could not run");
            report = ("The scan could not run: " + ex.Message, MessageBoxIcon.Error);
        }
        // Release here only if this run still holds the form. Once the Connected stage has
        // released it, the owner is 0. If a newer run has started, the owner is that run's number,
        // and releasing here would hide its scan bar and set IsScanning false under it.
        if (_formOwner == run)
            ReleaseForm(false);

        // After the form is handed back: the dialog blocks on the user's OK.
        try
        {
            await _dialogService.ShowMessageBoxAsync(
                report.Text, DialogTitle, MessageBoxButtons.OK, report.Icon, 300.0).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed dialog must not throw out of the command handler.
            _logger.LogError(ex, "Dell ECS: the end-of-scan message could not be shown");
        }
    }

    private async Task<(string Text, MessageBoxIcon Icon)> PerformScanAsync(int run)
    {
        // If normalization yields null, the raw entry is used as typed.
        var host = InputNormalization.NormalizeHost(Hostname) ?? Hostname ?? string.Empty;
        // Range validated at entry, so this can't throw — and InvariantCulture so a locale's
        // digits don't slip past the validator.
        var port = int.Parse(PortText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        var username = Username ?? string.Empty;
        var password = Password ?? string.Empty;

        // Read from the running policy, so a change in Settings applies without a restart.
        var validateCertificates = !_sslPolicy.AllowInsecure;
        var scanType = SelectedScanType;

        // Never the password.
        _logger.LogInformation(
            "Dell ECS: {ScanType} started for {Host}:{Port}, certificate checking {CertificateChecking}",
            scanType, host, port, validateCertificates ? "on" : "off");

        var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();

        // UTC with invariant formatting keeps folder names identical regardless of the machine's
        // time zone or culture.
        var scanDate = DateTimeOffset.UtcNow;
        var scanPaths = _scanDirectoryManager.PrepareScanPaths(
            ApplicationPaths.CollectBasePath
            , scanDate.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture)
            , ScanType
            , licenseFileData?.License?.Name
            , SiteTextEntered
            , ProjectTextEntered);

        // The site and project are saved before the collector runs. A throw here skips the scan
        // entirely and reaches ScanAsync's catch.
        await UpdateAndSaveSiteConfigurationAsync(CancellationToken.None).ConfigureAwait(true);

        var options = new EcsOptions(
            host
            , username
            , password
            , scanPaths.DataCollectionPath
            , scanPaths.DataInsightsPath
            , SiteTextEntered
            , ProjectTextEntered
            , port
            , scanType
            , licenseFileData?.License?.Key ?? string.Empty
            , Path.GetFileName(scanPaths.DataInsightsPath)
            , Quiet: true
            , ValidateCertificates: validateCertificates);

        // Once the collector reports this stage, the form is released and cleared. The gate
        // keeps a beat from a run already replaced by the user's next click from reopening it.
        void OnStage(ScanProgress p)
        {
            // Only the stage reported once signed in matters here. The collector already holds the
            // credentials in options, so clearing the form does not affect the run in progress.
            if (p.Stage == ScanStage.CollectingData && _formOwner == run)
                ReleaseForm(clearHostAndUsername: true);
        }
        // The Progress is built on the UI thread, since every await above resumes there. It posts
        // OnStage back to that thread asynchronously, so a beat can land after CollectAsync has
        // returned. That is why OnStage checks the owner rather than trusting the order of events.
        var progress = new Progress<ScanProgress>(OnStage);

        // A throw out of the collector is turned into a failed result, not a crash.
        ScanResult result;
        try
        {
            // Each run gets its own DI scope, so the collector and its scoped dependencies are
            // disposed when the run ends.
            using var scope = _scopeFactory.CreateScope();
            var collector = scope.ServiceProvider.GetRequiredService<IEcsCollector>();
            result = await collector.CollectAsync(options, progress, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dell ECS: the {ScanType} of {Host} failed", scanType.ToString(), host);
            result = new ScanResult
            {
                ScanType = ScanType,
                ScanDate = scanDate,
                Site = SiteTextEntered,
                Project = ProjectTextEntered,
                IsSuccessful = false,
                ScanMessage = "The scan of " + host + " failed: " + ex.Message,
                DirectoryPath = scanPaths.DataCollectionPath
            };
        }

        // The result is written and saved before the end-of-scan dialog is shown.
        try
        {
            // A result without a directory gets no file on disk but is still saved to the site
            // info.
            if (!string.IsNullOrEmpty(result.DirectoryPath))
                _scanDirectoryManager.WriteScanResultFile(result);
            await _siteInfoService.SaveScanResultAsync(result, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed save is logged; the caller still releases the form and reports the scan.
            _logger.LogError(ex, "Dell ECS: failed to save the scan result for {Host}", host);
        }

        // A null ScanMessage still yields a non-empty dialog text.
        return (result.ScanMessage ?? "The scan ended.", DialogIcon(result));
    }

    /// <summary>The end-of-scan modal's icon: Information for a clean run, Warning when the run
    /// recorded non-fatal warnings, Error when the scan didn't succeed.</summary>
    internal static MessageBoxIcon DialogIcon(ScanResult result) => result switch
    {
        { IsSuccessful: false } => MessageBoxIcon.Error,
        { HasNonFatalWarnings: true } => MessageBoxIcon.Warning,
        _ => MessageBoxIcon.Information
    };

    /// <summary>
    /// Releases the form for the next run. The password is always cleared; the management
    /// address and user too when asked.
    /// </summary>
    private void ReleaseForm(bool clearHostAndUsername)
    {
        // Run numbers start at 1 because of the pre-increment, so 0 never matches a run and shuts
        // every pending gate.
        _formOwner = 0; // closes the late-beat gate for this run
        if (clearHostAndUsername)
        {
            Hostname = string.Empty;
            Username = string.Empty;
            // Property-changed doesn't clear sticky errors.
            ClearErrors(nameof(Hostname));
            ClearErrors(nameof(Username));
        }

        Password = string.Empty;
        ClearErrors(nameof(Password));
        // Password boxes cannot be cleared through binding. Views registered under this instance's
        // token clear their controls on this message, and other pages' views are unaffected.
        _messenger.Send(new ClearSensitiveInputsMessage(), ClearInputsToken);

        ScanBarVisibility = Visibility.Hidden;
        IsScanning = false;
    }

    public override void Dispose()
    {
        _cardActionsControlViewModel.Dispose();
        _ongoingScansControlViewModel.Dispose();
        base.Dispose();
    }

    public static ValidationResult ValidateHost(string host, ValidationContext _)
        => InputValidators.IsValidHost(host)
            ? ValidationResult.Success!
            : new ValidationResult("Enter a valid hostname or IP address");

    /// <summary>
    /// For example, 4443 and 1 pass, while 0, 65536 and the empty string fail.
    /// </summary>
    public static ValidationResult ValidatePort(string port, ValidationContext _)
        => int.TryParse(port, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var portNumber)
           && portNumber is >= 1 and <= 65535
            ? ValidationResult.Success!
            : new ValidationResult("Port must be a number from 1 to 65535 (ECS uses 4443)");

    public static ValidationResult ValidateUsername(string username, ValidationContext _)
        => InputValidators.IsValidUsername(username)
            ? ValidationResult.Success!
            : new ValidationResult("Username may not contain whitespace and must be ≤256 chars");

    public static ValidationResult ValidatePassword(string password, ValidationContext _)
        => InputValidators.IsValidPassword(password)
            ? ValidationResult.Success!
            : new ValidationResult("Password must contain at least one non‑whitespace character");
}
