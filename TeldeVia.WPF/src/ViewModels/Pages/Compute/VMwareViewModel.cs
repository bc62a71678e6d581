/*
 * Drives a WPF page that collects a vCenter or ESXi host, username, password and scan mode,
 * validates them, and runs a VMware collection each time VMwareScanCommand is invoked. The command
 * calls PerformScanAsync, which prepares dated output folders and saves site data, resolves the
 * VMware collector from a new DI scope and awaits ScanCluster. It then either finalizes the
 * ScanResult (output-path check, result file, persisted metadata, dialog) or turns the thrown
 * exception into a dialog message, a log level and an optional password clear. IsScanning and
 * ScanBarVisibility are shared by the command and the progress callback. Once the collector
 * reports Authenticated, the inputs are cleared and the page returns to idle while collection
 * continues. ScanIndex decides whether the duration field or the threads field is shown and
 * validated, so changing it revalidates both strings.
 */
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Input;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using Wpf.Ui;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TeldeVia.Core.Exceptions;
using TeldeVia.DataCollection.Compute;
using TeldeVia.DataCollection.Exceptions;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Validation;
using TeldeVia.Core.Logging;
using TeldeVia.WPF.ViewModels.Controls;
using TeldeVia.WPF.Messages;

namespace TeldeVia.WPF.ViewModels.Pages.Compute
{
    public partial class VMwareViewModel : ScanPageViewModelBase
    {
        private readonly INavigationService _navigationService;
        private readonly IMessenger _messenger;
        private readonly ILogger<VMwareViewModel> _logger;
        private readonly IDialogService _dialogService;
        private readonly ILicenseFileDataRepository _licenseFileDataRepository;
        private readonly ScanDirectoryManager _scanDirectoryManager;
        /// <summary>
        /// Child view models built in the constructor from injected services and owned by this
        /// instance; Dispose releases both before the base class.
        /// </summary>
        private readonly CardActionsControlViewModel _cardActionsControlViewModel;
        private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;
        private readonly IServiceScopeFactory _scopeFactory;
        public CardActionsControlViewModel CardActionsControlViewModel
        {
            get => _cardActionsControlViewModel;
        }
        public OngoingScansControlViewModel OngoingScansControlViewModel
        {
            get => _ongoingScansControlViewModel;
        }

        /// <summary>
        /// CanExecuteScan does not read this flag, so it does not disable the button; the early
        /// return in VMwareScanAsync is what makes a second invocation a no-op while it is true.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(VMwareScanCommand))]
        private bool _isScanning = false;

        private const bool ClearHostAndUsernameOnSuccess = true;
        /// <summary>
        /// Gates the block in the Authenticated progress handler that empties the three credential
        /// fields and removes their validation errors.
        /// </summary>
        private const bool ClearInputsOnAuthenticated = true;

        /// <summary>
        /// With concurrent executions allowed, the command itself does not block overlapping runs.
        /// Because the Authenticated handler resets IsScanning before ScanCluster returns, a new
        /// invocation with freshly entered credentials can start while an earlier collection is
        /// still running.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteScan), AllowConcurrentExecutions = true)]
        private async Task VMwareScanAsync()
        {
            // Defensive: the command already gates on CanExecuteScan, but guard re-entry
            // in case the button handler fires during validation races.
            if (IsScanning) { return; }
            // HasErrors covers every validated property, including the duration and threads
            // strings, not only the credentials.
            if (HasErrors) { return; }

            try
            {
                IsScanning = true;
                await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Visible);
                await PerformScanAsync();
            }
            finally
            {
                // Runs even when the Authenticated handler already reset these values, so a
                // failure before authentication also restores the idle state and hides the scan
                // bar.
                IsScanning = false;
                await _dispatcher.RunAsync(() => ScanBarVisibility = Visibility.Collapsed);
            }
        }

        /// <summary>
        /// NotifyDataErrorInfo validates only when the property is assigned, so the empty initial
        /// value records no error until the user edits the field; HasAllRequiredInput covers that
        /// gap for the command.
        /// </summary>
        [Required(ErrorMessage = "Hostname is required")]
        [CustomValidation(typeof(VMwareViewModel), nameof(ValidateHost))]
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [NotifyCanExecuteChangedFor(nameof(VMwareScanCommand))]
        private string _hostname = string.Empty;

        [Required(ErrorMessage = "Username is required")]
        [StringLength(256, MinimumLength = 1,
            ErrorMessage = "Username must be 1–256 characters")]
        [CustomValidation(typeof(VMwareViewModel), nameof(ValidateUsername))]
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [NotifyCanExecuteChangedFor(nameof(VMwareScanCommand))]
        private string _username = string.Empty;

        [Required(ErrorMessage = "Password is required")]
        [StringLength(256, MinimumLength = 1,
            ErrorMessage = "Password must be 1–256 characters")]
        [CustomValidation(typeof(VMwareViewModel), nameof(ValidatePassword))]
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [NotifyCanExecuteChangedFor(nameof(VMwareScanCommand))]
        private string _password = string.Empty;

        /// <summary>
        /// Kept as a string so empty or non-numeric text can be reported as a validation error;
        /// whether it is checked at all depends on ScanIndex, and PerformScan parses it with
        /// int.TryParse.
        /// </summary>
        [CustomValidation(typeof(VMwareViewModel), nameof(ValidateDurationIfNeeded))]
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [NotifyCanExecuteChangedFor(nameof(VMwareScanCommand))]
        private string _scanDurationStr = string.Empty;

        [CustomValidation(typeof(VMwareViewModel), nameof(ValidateThreadsIfNeeded))]
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [NotifyCanExecuteChangedFor(nameof(VMwareScanCommand))]
        private string _scanThreadsStr = string.Empty;

        /// <summary>
        /// Position in ScanTypes. InitializeScanTypes assigns the same value 1, so the generated
        /// setter sees no change and OnScanIndexChanged does not run during construction; the
        /// collapsed duration and threads fields already match index 1.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(VMwareScanCommand))]
        private int _scanIndex = 1;

        /// <summary>
        /// Reset by OnScanIndexChanged: false only for index 0 ("Config Only"). Logged when a scan
        /// starts.
        /// </summary>
        [ObservableProperty]
        private bool _getPerformance = true;

        [ObservableProperty]
        private Visibility _scanBarVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private Visibility _scanDurationVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private Visibility _scanThreadsVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private List<string> _scanTypes = new List<string>();

        public VMwareViewModel(
            INavigationService navigationService,
            IMessenger messenger,
            ILogger<VMwareViewModel> logger,
            IDialogService dialogService,
            ILicenseFileDataRepository licenseFileDataRepository,
            IScanManager scanManager,
            ScanDirectoryManager scanDirectoryManager,
            IScanCountService scanCountService,
            ISiteInfoService siteInfoService,
            IServiceScopeFactory  scopeFactory,
            TeldeVia.Core.Interfaces.IDispatcher dispatcher)
            : base(siteInfoService, logger, dispatcher)
        {
            ValidationPlaybackLog.Watch(this);
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
            _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
            _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
            // These two services are checked but not stored; they only reach the child view
            // models.
            ArgumentNullException.ThrowIfNull(scanManager);
            ArgumentNullException.ThrowIfNull(scanCountService);

            _cardActionsControlViewModel = new CardActionsControlViewModel(
                navigationService,
                scanManager,
                scanCountService);
            _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

            InitializeSiteConfiguration();
            InitializeScanTypes();

            _logger.LogInformation("VMware ViewModel Accessed");
            
            // CanExecuteScan depends on HasErrors, which changes whenever any property is
            // validated, including through the ValidateProperty calls in OnScanIndexChanged, so
            // the command is re-queried on every error change.
            ErrorsChanged += (_, __) => VMwareScanCommand.NotifyCanExecuteChanged();
        }

        private void InitializeScanTypes()
        {
            // Order matters: ScanIndex values 0–4 index this list, and the validators and
            // visibility logic test 2 for "Real-Time Performance" and 3 or 4 for "Limited Threads"
            // and "Essential Performance".
            ScanTypes =
            [
                "Config Only",
                "Basic Performance",
                "Real-Time Performance",
                "Limited Threads",
                "Essential Performance"
            ];
            ScanIndex = 1;
        }


        private async Task PerformScanAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.LogInformation("VMwareViewModel: Scan started");
            _logger.LogInformation("VMwareViewModel: Performance button clicked: {GetPerformance}", GetPerformance);
            _logger.LogInformation("VMwareViewModel: Hostname IP: {Hostname}", Hostname);

            var scanMessage = string.Empty;

            try
            {
                // Preparation, collection and result handling run in sequence; a throw in any of
                // them skips the rest and goes to HandleScanError.
                var (licenseFileData, scanPaths) = await PrepareForScanAsync();
                var scanResult = await PerformScan(licenseFileData, scanPaths);
                scanMessage = await HandleScanResult(scanResult, scanPaths);
            }
            catch (Exception ex)
            {
                // Also receives exceptions raised while handling a completed result, including
                // failures from the result dialog itself.
                scanMessage = await HandleScanError(ex);
            }
            finally
            {
                // Runs even if HandleScanError throws, logging whatever message was set, which
                // stays empty when neither handler returned.
                LogScanDuration(stopwatch, scanMessage);
            }
        }

        private async Task<(LicenseFileData? licenseFileData, ScanPaths scanPaths)> PrepareForScanAsync()
        {
            // May be null; its license name and key are read with null propagation, so
            // PrepareScanPaths gets a null name and the ScanResult gets an empty key.
            var licenseFileData = _licenseFileDataRepository.GetLicenseFileData();
            var scanDate = DateTimeOffset.UtcNow;
            // Taken from UTC. PerformScan formats the same ScanDate with the same pattern, so the
            // folder names and the collector's timestamp argument agree.
            var timestamp = scanDate.ToString("yyyyMMdd_HHmmss");
            var scanPathInfo = _scanDirectoryManager.PrepareScanPaths(
                ApplicationPaths.CollectBasePath,
                timestamp,
                "VMware",
                licenseFileData?.License?.Name,
                SiteTextEntered,
                ProjectTextEntered);

            var scanPaths = new ScanPaths(scanPathInfo.DataInsightsPath, scanPathInfo.DataCollectionPath, scanDate);

            // Awaited after the folders are prepared but before the collector is resolved, so a
            // failure here aborts the scan through HandleScanError.
            await UpdateSiteAndProjectInfoAsync();

            return (licenseFileData, scanPaths);
        }

        private async Task UpdateSiteAndProjectInfoAsync()
        {
            await UpdateAndSaveSiteConfigurationAsync();
        }

        private async Task<ScanResult> PerformScan(LicenseFileData? licenseFileData, ScanPaths scanPaths)
        {
            // Validation normally prevents blanks, but if one gets through, the ArgumentException
            // lands in the default branch of HandleScanError as an unexpected error.
            ArgumentException.ThrowIfNullOrWhiteSpace(Hostname);
            ArgumentException.ThrowIfNullOrWhiteSpace(Username);
            ArgumentException.ThrowIfNullOrWhiteSpace(Password);

            var scanResult = new ScanResult
            {
                ScanName = Path.GetFileName(scanPaths.DataInsightsPath),
                DirectoryPath = string.Empty,
                Site = SiteTextEntered,
                Project = ProjectTextEntered,
                LicenseKey = licenseFileData?.License?.Key ?? string.Empty,
                ScanDate = scanPaths.ScanDate
            };

            // The parse results are ignored, so failed parses pass 0. For example, in "Config
            // Only" mode the empty threads string gives parsedThreads = 0. Ranges are enforced
            // only by the validators for modes 2, 3 and 4.
            int.TryParse(ScanDurationStr, out var parsedHours);
            int.TryParse(ScanThreadsStr, out var parsedThreads);
            var scanIndex = ScanIndex;

            // Wire up authentication completion notification
            var dataProgress = new Progress<ScanProgress>(p =>
            {
                if (p.Stage == ScanStage.Authenticated)
                {
                    // Dispatch to the UI thread before touching any bound properties.
                    _ = _dispatcher.RunAsync(() =>
                    {
                        try
                        {
                            // Once authenticated, clear the inputs and reset their validation errors.
                            if (ClearInputsOnAuthenticated)
                            {
                                Hostname = string.Empty;
                                Username = string.Empty;
                                Password = string.Empty;
                                // Assigning empty strings above triggers the Required validators,
                                // so the errors are cleared afterwards; otherwise the emptied
                                // fields would show as invalid.
                                ClearErrors(nameof(Hostname));
                                ClearErrors(nameof(Username));
                                ClearErrors(nameof(Password));
                            }

                            ScanBarVisibility = Visibility.Collapsed;
                            // Returns the page to idle while ScanCluster is still collecting;
                            // VMwareScanAsync's finally sets the same values again when the scan
                            // ends.
                            IsScanning = false;
                            VMwareScanCommand.NotifyCanExecuteChanged();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to update UI after authentication");
                        }
                    });
                }
            });

            // Resolve the collector through a scope that stays open for the whole scan.
            using var scope = _scopeFactory.CreateScope();
            // The using declaration disposes the scope only when this method exits, whether
            // ScanCluster returns or throws.
            var vmware = scope.ServiceProvider.GetRequiredService<VMware>();
            // The collector gets the normalized host on fixed port 443, while error messages and
            // logs elsewhere use the raw Hostname.
            return await vmware.ScanCluster(
                scanResult,
                NormalizedHost,
                "443",
                Username,
                Password,
                scanPaths.DataCollectionPath,
                scanPaths.ScanDate.ToString("yyyyMMdd_HHmmss"),
                dataProgress,
                scanIndex: scanIndex,
                scanDurationHours: parsedHours,
                scanThreads: parsedThreads);
        }

        private async Task<string> HandleScanResult(ScanResult scanResult, ScanPaths scanPaths)
        {
            // Must run before the directory check, because it can mark the scan failed and repoint
            // DirectoryPath at the collection folder. A failed scan whose Collect folder exists
            // therefore still gets a result file written there.
            ResolveActualOutputPath(scanResult, scanPaths.DataCollectionPath, _logger);

            if (!string.IsNullOrEmpty(scanResult.DirectoryPath) && Directory.Exists(scanResult.DirectoryPath))
            {
                _scanDirectoryManager.WriteScanResultFile(scanResult);
            }
            else if (!scanResult.IsSuccessful)
            {
                // Pre-authentication failures (auth, host validation, connectivity)
                // complete before any collection directory exists, so no scan-result
                // file is written.
                _logger.LogInformation("Skipping scan-result file write: pre-auth failure (no collection directory created)");
            }

            try
            {
                // A persistence failure is logged and swallowed so the user still sees the result
                // dialog.
                await _siteInfoService.SaveScanResultAsync(scanResult);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist VMware scan metadata");
            }

            // When the collector left ScanMessage null, a fixed text is shown; otherwise
            // VMware.BuildCustomerScanMessage builds the text from the whole result.
            var scanMessage = scanResult.ScanMessage == null
                ? "Error: ScanResult is null."
                : VMware.BuildCustomerScanMessage(scanResult);

            _logger.LogInformation(
                "VMwareViewModel: Scan result. IsSuccessful={IsSuccessful} HasNonFatalWarnings={HasNonFatalWarnings}",
                scanResult.IsSuccessful,
                scanResult.HasNonFatalWarnings);

            await ShowScanResultMessageAsync(scanMessage);
            return scanMessage;
        }

        /// <summary>
        /// Applies the VMware scan output contract from the UI layer:
        /// a successful scan must resolve to an existing directory
        /// under Collected (DirectoryPath moved there by the collector); a failed
        /// scan either points at the collection folder or publishes nothing.
        /// </summary>
        internal static void ResolveActualOutputPath(ScanResult scanResult, string collectionPath, ILogger logger)
        {
            // Checked once and used both for the failure message and for the fallback
            // DirectoryPath.
            var collectionExists = Directory.Exists(collectionPath);

            if (scanResult.IsSuccessful
                && (string.IsNullOrWhiteSpace(scanResult.DirectoryPath)
                    || !Directory.Exists(scanResult.DirectoryPath)))
            {
                // Example: IsSuccessful is true, DirectoryPath is empty and the Collect folder
                // exists. The result becomes a failure with the "remains in the Collect folder"
                // message, and the next block sets DirectoryPath to collectionPath.
                scanResult.IsSuccessful = false;
                scanResult.ScanMessage = collectionExists
                    ? "VMware collection finished but its output could not be moved to Collected; the collected data remains in the Collect folder."
                    : "VMware collection finished but its output directory is no longer available; nothing could be handed off.";
                logger.LogError(
                    "VMware scan_finalization_contract_failed ScanId={ScanId}",
                    scanResult.Id);
            }

            if (!scanResult.IsSuccessful)
            {
                // Also applies to scans the collector already reported as failed, so any
                // DirectoryPath it set is replaced by the collection folder or by an empty string.
                scanResult.DirectoryPath = collectionExists ? collectionPath : string.Empty;
            }
        }

        private async Task<string> HandleScanError(Exception ex)
        {
            string logMessage;
            string scanMessage;

            switch (ex)
            {
                case System.Security.Authentication.AuthenticationException authEx:
                    // Example: "Login failed: Login request failed: timeout" loses the first
                    // prefix, giving "Login request failed: timeout", and then the second, giving
                    // "timeout". In the opposite order, the inner prefix would remain.
                    scanMessage = authEx.Message;
                    // Tidy up legacy/API-prefixed wording so local Login failures read cleanly.
                    if (scanMessage.StartsWith("Login failed:", StringComparison.OrdinalIgnoreCase))
                        scanMessage = scanMessage["Login failed:".Length..].Trim();

                    if (scanMessage.StartsWith("Login request failed:", StringComparison.OrdinalIgnoreCase))
                        scanMessage = scanMessage["Login request failed:".Length..].Trim();

                    // Kind is the sign-in exception's Code, or "unknown" for any other
                    // AuthenticationException.
                    logMessage = $"VMwareViewModel: Authentication failed. Kind={(authEx is VMwareSignInException signIn ? signIn.Code : "unknown")}";
                    break;

                case VMwareParseException parseEx:
                    scanMessage = "VMware data collection failed due to a data parsing error. Please check the vCenter/ESXi connection and try again.";
                    logMessage = $"VMwareViewModel: VMware scan failed due to a data parsing error: {parseEx.Message}";
                    // Logged here with the exception; ScanErrorLogLevel returns None for this
                    // type, so the switch below logs nothing more.
                    _logger.LogError(parseEx, "VMware scan failed due to a data parsing error.");
                    break;

                case HttpRequestException httpEx:
                    // Port 443 matches the one passed to ScanCluster. If authentication had
                    // already completed, Hostname is an empty string, and ?? substitutes only for
                    // null.
                    var userMessage = ScanError.BuildUserDialog(
                        "VMware vCenter",
                        Hostname ?? "<unknown>",
                        443,
                        ScanError.Classify(httpEx, httpEx.StatusCode),
                        httpEx.StatusCode,
                        httpEx.Message);
                    scanMessage = userMessage.Message;
                    logMessage = $"VMwareViewModel: API call failed: {httpEx.Message}";
                    break;

                // Also matches TaskCanceledException, which derives from
                // OperationCanceledException.
                case OperationCanceledException:
                    scanMessage = "Scan Successfully Canceled";
                    logMessage = "VMwareViewModel: Operation was cancelled by user.";
                    break;

                default:
                    scanMessage = "An unexpected error occurred: " + ex.Message;
                    logMessage = $"VMwareViewModel: An unexpected error occurred: {ex.Message}";
                    break;
            }

            // Main authentication flow: a sign-in failure (or a server rejection)
            // returns control to the authentication fields with the username kept.
            switch (ScanErrorLogLevel(ex))
            {
                // Information writes the composed logMessage without the exception; Error writes
                // the exception and host but not logMessage; None (parse errors) writes nothing
                // here.
                case LogLevel.Information:
                    _logger.LogInformation("{ScanErrorMessage}", logMessage);
                    break;
                case LogLevel.Error:
                    _logger.LogError(ex, "VMware scan failed for host {Host}", Hostname);
                    break;
                default:
                    break;
            }

            // Example: an HttpRequestException with status 401 or 403 clears the password; one
            // with status 500 keeps it.
            if (ShouldClearPassword(ex))
            {
                _logger.LogInformation("VMwareViewModel: Clearing password after authentication failure.");
                ClearPasswordOnly();
            }

            await ShowScanResultMessageAsync(scanMessage);

            return scanMessage;
        }

        private async Task ShowScanResultMessageAsync(string message)
        {
            // The Information icon is used for successes and failures alike, and
            // CancellationToken.None means nothing in this class can close the dialog early.
            await _dialogService.ShowMessageBoxAsync(
                message,
                "VMware vCenter or ESXi",
                Core.Helpers.Interfaces.MessageBoxButtons.OK,
                Core.Helpers.Interfaces.MessageBoxIcon.Information,
                300,
                CancellationToken.None);
        }

        private void LogScanDuration(Stopwatch stopwatch, string scanMessage)
        {
            stopwatch.Stop();
            // Example: 90 seconds gives TotalMinutes 1.5, logged as "1.5 minutes" by the F1
            // format.
            var minutes = stopwatch.Elapsed.TotalMinutes;
            _logger.LogInformation(
                "VMwareViewModel: Popup: {Message} in {Minutes:F1} minutes",
                scanMessage,
                minutes);
        }

        // Clears the password (and, when requested, hostname and username), asks views
        // to clear their sensitive inputs and resets validation. Runs UI mutations and
        // command notifications through the dispatcher.
        private Task ClearInputsAndResetValidationAsync(bool clearHostAndUsername)
        {
            return _dispatcher.RunAsync(
                () =>
                {
                    if (clearHostAndUsername)
                    {
                        Hostname = string.Empty;
                        Username = string.Empty;
                    }

                    Password = string.Empty;

                    _messenger.Send(new ClearSensitiveInputsMessage());

                    // The assignments above trigger the Required validators, so the errors are
                    // cleared afterwards to leave blank fields rather than invalid ones.
                    ClearErrors(nameof(Hostname));
                    ClearErrors(nameof(Username));
                    ClearErrors(nameof(Password));
                    VMwareScanCommand.NotifyCanExecuteChanged();
                });
        }

        // ViewModel validation helpers. These delegate to TeldeVia.Core.Validation.InputValidators.
        public static ValidationResult? ValidateHost(string? host, ValidationContext c)
        {
            if (InputValidators.IsValidHost(host))
                return ValidationResult.Success;

            // Targeted message for an incomplete IP address.
            // Checked only on the failure path, so every accepted value stays a success.
            var normalizedHost = InputNormalization.NormalizeHost(host);

            // Example: "192.168.1" is digits with two dot-separated groups after the first, so it
            // gets the incomplete-IP message; "abc" falls through to the generic message.
            if (!string.IsNullOrEmpty(normalizedHost) &&
                System.Text.RegularExpressions.Regex.IsMatch(normalizedHost, @"^\d+(?:\.\d+){1,3}$"))
                return new ValidationResult("Incomplete IP address. Add the missing octet(s) or use a DNS name");

            return new ValidationResult("Enter a valid hostname or IP address");
        }

        public static ValidationResult? ValidateUsername(string? username, ValidationContext c)
        {
            // The 1–256 length bound is also enforced separately by the StringLength attribute on
            // Username.
            if (!InputValidators.IsValidUsername(username))
                return new ValidationResult("Username may not contain whitespace and must be ≤256 chars");
            return ValidationResult.Success;
        }

        public static ValidationResult? ValidatePassword(string? password, ValidationContext c)
        {
            if (!InputValidators.IsValidPassword(password))
                return new ValidationResult("Password must contain at least one non‑whitespace character");
            return ValidationResult.Success;
        }

        public static ValidationResult? ValidateDurationIfNeeded(string? s, ValidationContext ctx)
        {
            // ObjectInstance is the view model being validated, which lets this static validator
            // read the current ScanIndex.
            var vm = (VMwareViewModel)ctx.ObjectInstance;
            // Index 2 is "Real-Time Performance" in ScanTypes; in any other mode the duration text
            // is accepted whatever it holds.
            if (vm.ScanIndex == 2) // "by time"
            {
                if (!InputValidators.IsValidIntInRange(s, 1, 950))
                    return new ValidationResult("Duration must be 1–950 hours");
            }
            return ValidationResult.Success;
        }

        public static ValidationResult? ValidateThreadsIfNeeded(string? s, ValidationContext ctx)
        {
            var vm = (VMwareViewModel)ctx.ObjectInstance;
            // Indexes 3 and 4 are "Limited Threads" and "Essential Performance", the same pair
            // that shows the threads field.
            if (vm.ScanIndex == 3 || vm.ScanIndex == 4) // "threads"
            {
                if (!InputValidators.IsValidIntInRange(s, 1, 32))
                    return new ValidationResult("Threads must be 1–32");
            }
            return ValidationResult.Success;
        }

        public override void Dispose()
        {
            _cardActionsControlViewModel?.Dispose();
            _ongoingScansControlViewModel?.Dispose();
            base.Dispose();
        }

        partial void OnScanIndexChanged(int value)
        {
            ScanDurationVisibility = value == 2 ? Visibility.Visible : Visibility.Collapsed;
            ScanThreadsVisibility  = (value == 3 || value == 4) ? Visibility.Visible : Visibility.Collapsed;
            GetPerformance         = value != 0;

            // The duration and threads validators read ScanIndex, so they must rerun on a mode
            // change. Example: index 2 with an empty duration has an error; switching to 1 makes
            // ValidateDurationIfNeeded return Success, which clears the error and lets the command
            // enable.
            ValidateProperty(ScanDurationStr, nameof(ScanDurationStr));
            ValidateProperty(ScanThreadsStr, nameof(ScanThreadsStr));
            VMwareScanCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Needed alongside !HasErrors because fields that were never assigned have no recorded
        /// errors. The duration and threads strings are required only in the modes that validate
        /// them.
        /// </summary>
        private bool HasAllRequiredInput =>
            !string.IsNullOrWhiteSpace(Hostname) &&
            !string.IsNullOrWhiteSpace(Username) &&
            !string.IsNullOrWhiteSpace(Password) &&
            (ScanIndex != 2 || !string.IsNullOrWhiteSpace(ScanDurationStr)) &&
            ((ScanIndex != 3 && ScanIndex != 4) || !string.IsNullOrWhiteSpace(ScanThreadsStr));

        private bool CanExecuteScan() => HasAllRequiredInput && !HasErrors;

        /// <summary>
        /// Falls back to the raw Hostname when normalization returns null, and to an empty string
        /// when both are null.
        /// </summary>
        private string NormalizedHost
            => InputNormalization.NormalizeHost(Hostname) ?? Hostname ?? string.Empty;

        // Removes only the local-auth password after an authentication failure.
        // Hostname and Username are kept so the next attempt reuses them; the
        // remaining input is left for the user to finish.
        private void ClearPasswordOnly()
        {
            // Setting the property to empty triggers its Required validator and no ClearErrors
            // follows, so the field reports "Password is required" and the command stays disabled
            // until a new password is typed.
            Password = string.Empty;
        }

        /// <summary>
        /// Whether a scan failure means the authentication password should be cleared
        /// before re-prompting: a sign-in rejection, or a server refusal (401/403).
        /// Every other failure keeps the password so retries don't re-enter it.
        /// </summary>
        internal static bool ShouldClearPassword(Exception ex) => ex switch
        {
            VMwareSignInException { ClearPassword: bool shouldClear } => shouldClear,
            System.Security.Authentication.AuthenticationException => true,
            HttpRequestException http =>
                http.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden,
            _ => false
        };

        /// <summary>
        /// Log level for a scan failure exception. Cancellation and sign-in failures
        /// are operator-actionable (reconnect / fix credentials) -> Information profile;
        /// VMware parse failures are logged where they are handled -> suppressed; everything else is a
        /// real defect -> Error profile.
        /// </summary>
        internal static LogLevel ScanErrorLogLevel(Exception ex) => ex switch
        {
            OperationCanceledException => LogLevel.Information,
            VMwareSignInException => LogLevel.Information,
            VMwareParseException => LogLevel.None,
            _ => LogLevel.Error
        };

        /// <summary>
        /// Pairs the two folders with the single ScanDate from PrepareForScanAsync, so later steps
        /// share one timestamp.
        /// </summary>
        private record ScanPaths(
            string DataInsightsPath,
            string DataCollectionPath,
            DateTimeOffset ScanDate);
    }
}
