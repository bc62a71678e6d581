/*
 * Backs a scan page that collects connection details for a PowerMax Live scan, validates them,
 * runs the collector and reports the outcome in a message box. ScanAsync takes a new run number
 * and claims the form with it, then calls PerformScanAsync. PerformScanAsync parses the input,
 * prepares the scan folders, saves the site configuration, runs an IPowerMaxLiveCollector from a
 * fresh service scope, then writes and saves the result. ReleaseForm clears the credentials and
 * re-enables scanning, either when the collector reports the Collecting stage or when the run
 * ends. _lastRun and _formOwner are shared by these paths so that an older run never clears a form
 * that a newer run has claimed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Wpf.Ui;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Validation;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.Storage
{
    /// <summary>Dell PowerMax Live scan page: collects an inventory snapshot from Unisphere for PowerMax.</summary>
    public partial class DellPowerMaxLiveViewModel : ScanPageViewModelBase
    {
        /// <summary>
        /// Title of every end-of-scan message box.
        /// </summary>
        internal const string DialogTitle = "PowerMax Live";

        private readonly IMessenger _messenger;
        private readonly ILogger<DellPowerMaxLiveViewModel> _logger;
        private readonly ILicenseFileDataRepository _licenseFileDataRepository;
        private readonly ScanDirectoryManager _scanDirectoryManager;
        private readonly IDialogService _dialogService;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly CardActionsControlViewModel _cardActionsControlViewModel;
        private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

        // Invocation identity. _lastRun only ever increments, and the form may
        // be cleared solely by the run that owns it.
        private int _lastRun;
        /// <summary>
        /// Holds the run number that currently owns the form, or 0 once it is released. Run numbers
        /// start at 1, so 0 never matches a run. Example: run 1 reaches Collecting and releases the
        /// form, and the user starts run 2, so the owner becomes 2. When run 1 finishes, 1 != 2, so
        /// it leaves run 2's fields alone.
        /// </summary>
        private int _formOwner;

        public CardActionsControlViewModel CardActionsControlViewModel { get => _cardActionsControlViewModel; }
        public OngoingScansControlViewModel OngoingScansControlViewModel { get => _ongoingScansControlViewModel; }

        /// <summary>
        /// Only index 1 selects QuickCheck; 0, or any other value such as -1 when nothing is
        /// selected, gives Standard.
        /// </summary>
        public PowerMaxLiveScanType SelectedScanType
            => ScanIndex == 1 ? PowerMaxLiveScanType.QuickCheck : PowerMaxLiveScanType.Standard;

        #region Input

        /// <summary>
        /// Each change is validated at once and asks ScanCommand to re-check whether it can run.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand)), NotifyDataErrorInfo]
        [CustomValidation(typeof(DellPowerMaxLiveViewModel), nameof(ValidateHost))]
        [Required(ErrorMessage = "Hostname is required")]
        private string _hostname;

        /// <summary>
        /// The port is kept as text so that invalid input can sit in the field and show an error;
        /// it is parsed to an int only at scan time.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand)), NotifyDataErrorInfo]
        [CustomValidation(typeof(DellPowerMaxLiveViewModel), nameof(ValidatePort))]
        [Required(ErrorMessage = "Port is required")]
        private string _portText;

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand)), NotifyDataErrorInfo]
        [CustomValidation(typeof(DellPowerMaxLiveViewModel), nameof(ValidateUsername))]
        [Required(ErrorMessage = "Username is required"), StringLength(256, MinimumLength = 1, ErrorMessage = "Username must be 1–256 characters")]
        private string _username;

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand)), NotifyDataErrorInfo]
        [CustomValidation(typeof(DellPowerMaxLiveViewModel), nameof(ValidatePassword))]
        [Required(ErrorMessage = "Password is required"), StringLength(256, MinimumLength = 1, ErrorMessage = "Password must be 1–256 characters")]
        private string _password;

        // The scan type list — Standard first, so index 0 means "standard".
        [ObservableProperty]
        private List<string> _scanTypes;

        /// <summary>
        /// The order of these labels in _scanTypes must match the index test in SelectedScanType.
        /// </summary>
        internal const string StandardLabel = "Standard (full assessment)";
        internal const string QuickCheckLabel = "Quick check (access check and sample only)";

        /// <summary>
        /// Defaults to 0, which gives a Standard scan.
        /// </summary>
        [ObservableProperty]
        private int _scanIndex;

        #endregion


        /// <summary>
        /// Checks the required services for null and builds the two child controls, which this
        /// instance owns and disposes.
        /// </summary>
        public DellPowerMaxLiveViewModel(
            INavigationService navigationService,
            IMessenger messenger,
            ILogger<DellPowerMaxLiveViewModel> logger,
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
            // These assignments go to the backing fields, so no validation runs and HasErrors
            // starts false. CanExecuteScan still returns false because of its blank-field checks.
            _hostname = string.Empty;
            _portText = "8443";
            _username = string.Empty;
            _password = string.Empty;
            _scanTypes = [StandardLabel, QuickCheckLabel];
            // The progress bar stays hidden until a scan starts.
            _scanBarVisibility = Visibility.Hidden;

            ValidationPlaybackLog.Watch(this);

            _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
            _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

            // These are created here and not injected, which is why Dispose must dispose them.
            _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
            _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

            InitializeSiteConfiguration();

            // ClearErrors and validation raise ErrorsChanged, so the command re-checks HasErrors
            // whenever the set of errors changes.
            ErrorsChanged += (_, _) => ScanCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// The blank-field checks repeat the Required rules on purpose: fields set through their
        /// backing fields, or cleared after ClearErrors, carry no errors but must still block a
        /// scan.
        /// </summary>
        private bool CanExecuteScan()
        {
            return !IsScanning
                && !string.IsNullOrWhiteSpace(Hostname)
                && !string.IsNullOrWhiteSpace(PortText)
                && !string.IsNullOrWhiteSpace(Username)
                && !string.IsNullOrWhiteSpace(Password)
                && !HasErrors;
        }

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand))]
        private bool _isScanning;

        [ObservableProperty]
        private Visibility _scanBarVisibility;

        /// <summary>
        /// The command does not block a second run by itself; only CanExecuteScan does. Because
        /// ReleaseForm sets IsScanning to false at the Collecting stage, a new run can start while
        /// an earlier collect is still running.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteScan), AllowConcurrentExecutions = true)]
        private async Task ScanAsync()
        {
            // The run number always increases, so each invocation gets its own identity.
            int run = ++_lastRun;
            _formOwner = run;

            IsScanning = true;
            ScanBarVisibility = Visibility.Visible;

            (string Message, MessageBoxIcon Icon) outcome;
            // PerformScanAsync handles collector and save failures itself. This catch covers
            // earlier failures, such as path preparation or saving the site configuration.
            try
            {
                outcome = await PerformScanAsync(run);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerMax Live: the scan could not run");
                outcome = ($"The scan could not run: {ex.Message}", MessageBoxIcon.Error);
            }

            // Owner-gated: a stale run must not reach into a form a later run
            // already owns.
            if (_formOwner == run)
                ReleaseForm(clearHostAndUsername: false);

            // The message box is shown only after the form is released. If it cannot be shown, the
            // failure is logged and not thrown, so the command does not fault.
            try
            {
                await _dialogService.ShowMessageBoxAsync(
                    outcome.Message,
                    DialogTitle,
                    MessageBoxButtons.OK,
                    outcome.Icon,
                    300,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerMax Live: the end-of-scan message could not be shown");
            }
        }

        private async Task<(string Message, MessageBoxIcon Icon)> PerformScanAsync(int run)
        {
            // If normalization returns null, the raw Hostname is used instead, and an empty string
            // if that is null too.
            string host = InputNormalization.NormalizeHost(Hostname) ?? Hostname ?? string.Empty;
            // This parse relies on CanExecuteScan having required no validation errors, and
            // ValidatePort has already accepted the same digit-only invariant parse.
            // NumberStyles.None rejects signs, spaces and separators, so "8443" parses but " 8443"
            // and "+8443" do not.
            int port = int.Parse(PortText!, NumberStyles.None, CultureInfo.InvariantCulture);
            // The options receive copies of these values, so clearing the form later does not
            // affect the running collector.
            string username = Username ?? string.Empty;
            string password = Password ?? string.Empty;

            _logger.LogInformation("PowerMax Live: {ScanType} started for {Host}:{Port}",
                SelectedScanType.ToString(), host, port);

            // License data can be null; the folder name then gets a null license name, and the
            // options get an empty key.
            LicenseFileData? licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
            // The time is taken in UTC and formatted with the invariant culture, giving a
            // 15-character yyyyMMdd_HHmmss stamp for the scan folder.
            DateTimeOffset scanDate = DateTimeOffset.UtcNow;
            ScanPathInfo scanPaths = _scanDirectoryManager.PrepareScanPaths(
                ApplicationPaths.CollectBasePath,
                scanDate.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture),
                "PowerMaxLive",
                licenseFileData?.License?.Name,
                SiteTextEntered,
                ProjectTextEntered);

            // The site and project text is saved before collecting starts, so a failed scan still
            // keeps the entered site details.
            await UpdateAndSaveSiteConfigurationAsync();

            var options = new PowerMaxLiveOptions(
                host,
                username,
                password,
                scanPaths.DataCollectionPath,
                scanPaths.DataInsightsPath,
                SiteTextEntered,
                ProjectTextEntered,
                port,
                SelectedScanType,
                licenseFileData?.License?.Key ?? string.Empty,
                Path.GetFileName(scanPaths.DataInsightsPath),
                true,
                false);

            // Progress<T> posts reports to the synchronization context captured when it is
            // created, so the callback can update bound properties.
            var progress = new Progress<ScanProgress>(p =>
            {
                // Host, username and password are cleared once Unisphere accepts the sign-in. Options
                // already hold copies, so the collector keeps working while the form stops showing
                // credentials. The owner check keeps an older run's progress report from clearing
                // the fields of a newer run.
                if (p.Stage == ScanStage.Collecting && _formOwner == run)
                    ReleaseForm(clearHostAndUsername: true);
            });

            ScanResult result;
            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                IPowerMaxLiveCollector collector = scope.ServiceProvider.GetRequiredService<IPowerMaxLiveCollector>();
                result = await collector.CollectAsync(options, progress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerMax Live: the {ScanType} of {Host} failed",
                    SelectedScanType.ToString(), host);
                // The failure result still carries the collection folder, so the result file below
                // is still written for a failed scan.
                result = new ScanResult
                {
                    ScanType = "PowerMaxLive",
                    ScanDate = scanDate,
                    Site = SiteTextEntered,
                    Project = ProjectTextEntered,
                    IsSuccessful = false,
                    ScanMessage = $"The scan of {host} failed: {ex.Message}",
                    DirectoryPath = scanPaths.DataCollectionPath
                };
            }

            // Failures while writing or saving the result are only logged; the user still sees the
            // scan outcome.
            try
            {
                if (!string.IsNullOrEmpty(result.DirectoryPath))
                    _scanDirectoryManager.WriteScanResultFile(result);

                await _siteInfoService.SaveScanResultAsync(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerMax Live: failed to save the scan result for {Host}", host);
            }

            // DialogIcon gives Error when IsSuccessful is false, whatever the warnings. It gives
            // Success when the scan succeeded with no non-fatal warnings, and Warning when it
            // succeeded with some.
            return (result.ScanMessage ?? "The scan ended.", DialogIcon(result));
        }

        /// <summary>The end-of-scan dialog's icon: success when the scan finished cleanly,
        /// warning when it finished but had non-fatal warnings, error
        /// when the scan itself did not finish</summary>
        internal static MessageBoxIcon DialogIcon(ScanResult result) =>
            !result.IsSuccessful ? MessageBoxIcon.Error
            : !result.HasNonFatalWarnings ? MessageBoxIcon.Success
            : MessageBoxIcon.Warning;

        /// <summary>Releases the form: the invocation-identity slot and the password
        /// always; the host and username fields only when asked.</summary>
        private void ReleaseForm(bool clearHostAndUsername)
        {
            // Dropping ownership first means a later progress report or the end of this run cannot
            // release the form a second time.
            _formOwner = 0;
            if (clearHostAndUsername)
            {
                // Setting these through their properties runs validation and records Required
                // errors. ClearErrors removes them so that the emptied form shows no error text,
                // while CanExecuteScan still stays false because the fields are blank.
                Hostname = string.Empty;
                Username = string.Empty;
                ClearErrors(nameof(Hostname));
                ClearErrors(nameof(Username));
            }
            // The password is always cleared, both at the Collecting stage and when a run ends.
            Password = string.Empty;
            ClearErrors(nameof(Password));
            // Lets other recipients on the messenger clear any sensitive input they hold outside
            // these bound properties.
            _messenger.Send(new ClearSensitiveInputsMessage());
            ScanBarVisibility = Visibility.Hidden;
            // This is set last; it raises ScanCommand's can-execute check once the fields and
            // errors are already reset.
            IsScanning = false;
        }

        /// <summary>
        /// Disposes the child controls created in the constructor before the base class.
        /// </summary>
        public override void Dispose()
        {
            _cardActionsControlViewModel.Dispose();
            _ongoingScansControlViewModel.Dispose();
            base.Dispose();
        }

        #region Validation

        public static ValidationResult ValidateHost(string? host, ValidationContext c) =>
            InputValidators.IsValidHost(host) ? ValidationResult.Success : new ValidationResult("Enter a valid hostname or IP address");

        /// <summary>
        /// NumberStyles.None accepts digits only. "8443" and "08443" both give 8443 and pass; "0",
        /// "65536", "-1" and " 8443" all fail. The same rule lets the int.Parse in PerformScanAsync
        /// succeed.
        /// </summary>
        public static ValidationResult ValidatePort(string? port, ValidationContext c) =>
            int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p >= 1 && p <= 65535
                ? ValidationResult.Success
                : new ValidationResult("Port must be a number from 1 to 65535 (Unisphere uses 8443)");

        public static ValidationResult ValidateUsername(string? username, ValidationContext c) =>
            InputValidators.IsValidUsername(username) ? ValidationResult.Success : new ValidationResult("Username may not contain whitespace and must be ≤256 chars");

        /// <summary>
        /// The error message says at least one non-whitespace character is required.
        /// </summary>
        public static ValidationResult ValidatePassword(string? password, ValidationContext c) =>
            InputValidators.IsValidPassword(password) ? ValidationResult.Success : new ValidationResult("Password must contain at least one non‑whitespace character");

        #endregion
    }
}
