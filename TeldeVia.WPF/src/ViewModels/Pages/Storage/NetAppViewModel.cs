/*
 * Runs a NetApp array scan from a WPF page and reports the outcome to the user. The bound
 * hostname, username and password are validated on every change, and the scan command is enabled
 * only when all three are present and error-free. NetAppScanAsync guards entry and toggles the
 * progress bar around PerformScanAsync. PerformScanAsync prepares the scan directories, saves the
 * site configuration and resolves a NetAppCluster from a fresh DI scope to run the scan. It maps
 * each exception type to a user message, then writes and persists the ScanResult and shows a
 * completion dialog. A progress callback resets the form once the scan reaches its Scan stage,
 * while the cluster scan keeps running.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Validation;
using TeldeVia.DataCollection.Storage;
using TeldeVia.WPF.Helpers;
using TeldeVia.WPF.Messages;
using TeldeVia.WPF.ViewModels.Bases;
using TeldeVia.WPF.ViewModels.Controls;

namespace TeldeVia.WPF.ViewModels.Pages.Storage;

/// <summary>
/// ViewModel for the NetApp Array page.
/// Handles collection of NetApp storage metrics.
/// </summary>
public partial class NetAppViewModel : ScanPageViewModelBase
{
   private readonly INavigationService _navigationService;
   private readonly IMessenger _messenger;
   private readonly ILogger<NetAppViewModel> _logger;
   private readonly ILicenseFileDataRepository _licenseFileDataRepository;
   private readonly ScanDirectoryManager _scanDirectoryManager;
   private readonly IDialogService _dialogService;
   private readonly IServiceScopeFactory _scopeFactory;
   private readonly CardActionsControlViewModel _cardActionsControlViewModel;
   private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

   public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;

   public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

   private const bool ClearHostAndUsernameOnSuccess = true;
   private const bool ClearInputsOnAuthenticated = true;

   /// <summary>
   /// Every change re-queries the scan command's enabled state. It is set by NetAppScanAsync and
   /// reset in three places: the progress callback, the finally block of PerformScanAsync and the
   /// finally block of NetAppScanAsync.
   /// </summary>
   [ObservableProperty]
   [NotifyCanExecuteChangedFor(nameof(NetAppScanCommand))]
   private bool _isScanning;

   public NetAppViewModel(
      INavigationService navigationService,
      IMessenger messenger,
      ILogger<NetAppViewModel> logger,
      ILicenseFileDataRepository licenseFileDataRepository,
      IScanManager scanManager,
      ScanDirectoryManager scanDirectoryManager,
      IScanCountService scanCountService,
      ISiteInfoService siteInfoService,
      IServiceScopeFactory scopeFactory,
      IDialogService dialogService,
      IDispatcher dispatcher) : base(siteInfoService, logger, dispatcher)
   {
      ValidationPlaybackLog.Watch(this);
      _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
      _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _licenseFileDataRepository = licenseFileDataRepository ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
      _scanDirectoryManager = scanDirectoryManager ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
      _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
      ArgumentNullException.ThrowIfNull(scanManager);
      ArgumentNullException.ThrowIfNull(scanCountService);
      // Both child view models are built here rather than injected, so this class owns them and
      // disposes them in Dispose.
      _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
      _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);
      _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
      _logger.LogInformation("NetApp ViewModel Accessed");
      InitializeSiteConfiguration();
      ScanConfig = new ScanConfig();
      // CanExecuteScan depends on HasErrors, so any change in validation errors must re-query the
      // command; the property attributes only fire on value changes.
      ErrorsChanged += (_, __) => NetAppScanCommand.NotifyCanExecuteChanged();
   }

   /// <summary>
   /// Executes the asynchronous scan of a NetApp array and updates the UI status during the process.
   /// </summary>
   /// <remarks>This method ensures that only one scan is executed at a time and updates the scan progress
   /// bar visibility while the scan runs.</remarks>
   [RelayCommand(CanExecute = nameof(CanExecuteScan), AllowConcurrentExecutions = true)]
   private async Task NetAppScanAsync()
   {
      // AllowConcurrentExecutions is true, so the command itself does not block re-entry and this
      // flag is the only guard. Once the progress callback clears the flag at the Scan stage, a
      // new scan can start while the earlier one is still finishing.
      if (IsScanning)
      {
         return;
      }

      // Always block while any input is invalid
      if (HasErrors)
      {
         return;
      }

      try
      {
         IsScanning = true;
         // The bar is shown through the dispatcher before any scan work begins, so the page
         // reflects the running state even if the command was invoked off the UI thread.
         await _dispatcher.RunAsync(() =>
         {
            ScanBarVisibility = Visibility.Visible;
         });
         await PerformScanAsync();
      }
      finally
      {
         IsScanning = false;
         await _dispatcher.RunAsync(() =>
         {
            ScanBarVisibility = Visibility.Hidden;
         });
      }
   }

   /// <summary>
   /// Whitespace-only values count as missing; for example, a password of three spaces makes this
   /// false and keeps the command disabled.
   /// </summary>
   private bool HasAllRequiredInput => !string.IsNullOrWhiteSpace(Hostname)
                                       && !string.IsNullOrWhiteSpace(Username)
                                       && !string.IsNullOrWhiteSpace(Password);

   private bool CanExecuteScan() => HasAllRequiredInput && !HasErrors;

   /// <summary>
   /// Falls back to the raw Hostname when normalization returns null, and to an empty string when
   /// Hostname is also null.
   /// </summary>
   private string NormalizedHost
      => InputNormalization.NormalizeHost(Hostname) ?? Hostname ?? string.Empty;

   private void ClearPasswordOnly()
      => Password = string.Empty;

   [ObservableProperty]
   private ScanConfig _scanConfig = new();

   /// <summary>
   /// Required and ValidateHost run on every assignment, and their errors feed HasErrors and
   /// ErrorsChanged.
   /// </summary>
   [ObservableProperty]
   [NotifyCanExecuteChangedFor(nameof(NetAppScanCommand))]
   [NotifyDataErrorInfo]
   [Required(ErrorMessage = "Hostname is required")]
   [CustomValidation(typeof(NetAppViewModel), nameof(ValidateHost))]
   private string _hostname = string.Empty;

   /// <summary>
   /// Validation has three layers: Required rejects empty input, StringLength caps the value at 256
   /// characters, and ValidateUsername applies the InputValidators rule.
   /// </summary>
   [ObservableProperty]
   [NotifyCanExecuteChangedFor(nameof(NetAppScanCommand))]
   [NotifyDataErrorInfo]
   [Required(ErrorMessage = "Username is required")]
   [StringLength(256, MinimumLength = 1, ErrorMessage = "Username must be 1–256 characters")]
   [CustomValidation(typeof(NetAppViewModel), nameof(ValidateUsername))]
   private string _username = string.Empty;

   [ObservableProperty]
   [NotifyCanExecuteChangedFor(nameof(NetAppScanCommand))]
   [NotifyDataErrorInfo]
   [Required(ErrorMessage = "Password is required")]
   [StringLength(256, MinimumLength = 1, ErrorMessage = "Password must be 1–256 characters")]
   [CustomValidation(typeof(NetAppViewModel), nameof(ValidatePassword))]
   private string _password = string.Empty;

   [ObservableProperty]
   private Visibility _scanBarVisibility = Visibility.Hidden;

   /// <summary>
   /// Core scan logic. UI work (property updates) is dispatched to the UI thread.
   /// </summary>
   private async Task PerformScanAsync()
   {
      // The stopwatch covers directory preparation, the scan and result persistence; the elapsed
      // minutes are logged just before the completion dialog.
      var stopwatch = Stopwatch.StartNew();
      _logger.LogInformation("NetApp Scan started");
      _logger.LogInformation($"NetApp Cluster IP: {Hostname}");

      var currentLicense = _licenseFileDataRepository.GetLicenseFileData();
      var scanDate = DateTimeOffset.UtcNow;
      // A single UTC timestamp, to the second, names the scan directories and is also passed to
      // the collection config, so both refer to the same run.
      var timestamp = scanDate.ToString("yyyyMMdd_HHmmss");
      var baseScanPath = ApplicationPaths.CollectBasePath;
      // The license name may be null when no license data is loaded; the manager returns both the
      // data-insights and the data-collection paths used below.
      var scanPaths = _scanDirectoryManager.PrepareScanPaths(
         baseScanPath,
         timestamp,
         "NetApp",
         currentLicense?.License?.Name,
         SiteTextEntered,
         ProjectTextEntered
      );
      var dataInsightsPath = scanPaths.DataInsightsPath;
      var dataCollectionPath = scanPaths.DataCollectionPath;

      // This call sits outside the try block, so an exception here escapes before any result file
      // is written or any dialog is shown.
      await UpdateAndSaveSiteConfigurationAsync();

      // DirectoryPath starts null so that the finally block can choose a path, unless the cluster
      // scan has already set one. ScanName is the last segment of the data-insights path.
      var scanResult = new ScanResult
      {
         ScanName = Path.GetFileName(dataInsightsPath),
         DirectoryPath = null,
         Site = SiteTextEntered,
         Project = ProjectTextEntered,
         LicenseKey = currentLicense?.License?.Key ?? string.Empty,
         ScanDate = scanDate
      };

      // This default message stays in place only if neither a result nor a handler replaces it.
      var scanMessage = "Scan initialization failed.";
      bool scanSucceeded = false;

      try
      {
         // These checks throw ArgumentException, which reaches the general catch and yields "Scan
         // encountered an error: …".
         ArgumentException.ThrowIfNullOrWhiteSpace(Hostname);
         ArgumentException.ThrowIfNullOrWhiteSpace(Username);
         ArgumentException.ThrowIfNullOrWhiteSpace(Password);

         // The host is normalized but the credentials are passed exactly as typed, and the port is
         // fixed at 443 to match the port shown in HTTP error dialogs.
         var collectionConfig = new ScanConfig
         {
            Hostname = NormalizedHost,
            RemotePort = "443",
            Username = Username,
            Password = Password,
            DirectoryPath = dataCollectionPath,
            Timestamp = timestamp
         };

         // Reports at the stage after authentication clear all three inputs and drop IsScanning while
         // the cluster scan is still running, so the form resets as soon as the credentials have
         // been used. Progress<T> posts to the captured context, and the dispatcher call keeps the
         // property writes on the UI thread.
         var progressHandler = new Progress<ScanProgress>(p =>
         {
            // Only the Scan stage is handled; reports for any other stage are ignored.
            if (p.Stage == ScanStage.Scan)
            {
               // The dispatcher task is discarded, so the try/catch inside is the only place where
               // failures of these UI writes are observed.
               _ = _dispatcher.RunAsync(() =>
               {
                  try
                  {
                     Hostname = string.Empty;
                     Username = string.Empty;
                     Password = string.Empty;
                     // Assigning empty strings triggers the Required errors, and these calls
                     // remove them so the reset form shows no validation messages.
                     ClearErrors(nameof(Hostname));
                     ClearErrors(nameof(Username));
                     ClearErrors(nameof(Password));
                     ScanBarVisibility = Visibility.Hidden;
                     IsScanning = false;
                     NetAppScanCommand.NotifyCanExecuteChanged();
                  }
                  catch (Exception ex)
                  {
                     _logger.LogError(ex, "Failed to update UI after authentication");
                  }
               });
            }
         });

         // A DI scope per scan so scoped dependencies resolve cleanly.
         using (var scope = _scopeFactory.CreateScope())
         {
            // The cluster is resolved inside the scope and released when the scope is disposed
            // after the scan completes.
            var cluster = scope.ServiceProvider.GetRequiredService<NetAppCluster>();
            // The returned result replaces the local one, so the finally block writes and reports
            // the cluster's version.
            scanResult = await cluster.ScanNetAppAsync(
               scanResult,
               collectionConfig,
               CancellationToken.None,
               progressHandler);

            scanSucceeded = scanResult.IsSuccessful;
            scanMessage = scanResult?.ScanMessage ?? "Error: ScanResult is null.";
         }
      }
      catch (AuthenticationException authEx)
      {
         // Known prefixes are stripped in sequence; for example, "Login failed: Authentication
         // failed: bad token" becomes "bad token", and "Login failed: locked" becomes "locked".
         scanMessage = authEx.Message;
         if (scanMessage.StartsWith("Login failed:", StringComparison.OrdinalIgnoreCase))
         {
            scanMessage = scanMessage["Login failed:".Length..].Trim();
         }
         if (scanMessage.StartsWith("Authentication failed:", StringComparison.OrdinalIgnoreCase))
         {
            scanMessage = scanMessage["Authentication failed:".Length..].Trim();
         }
         _logger.LogInformation($"NetAppViewModel: Authentication failed: {authEx.Message}");
         _logger.LogInformation("NetAppViewModel: Clearing password after authentication failure.");
         // Only the password is cleared, so the host and username stay filled in for a retry.
         await _dispatcher.RunAsync(ClearPasswordOnly);
         scanSucceeded = false;
         scanResult.IsSuccessful = false;
         scanResult.ScanMessage = scanMessage;
      }
      catch (HttpRequestException httpEx)
      {
         // Only the Message of the built dialog model is used, and it becomes the text of the
         // completion dialog.
         var dialogModel = ScanError.BuildUserDialog(
            productName: "NetApp Array",
            host: Hostname ?? "<unknown>",
            port: 443,
            kind: ScanError.Classify(httpEx, httpEx.StatusCode),
            statusCode: httpEx.StatusCode,
            extra: httpEx.Message);
         scanMessage = dialogModel.Message;
         _logger.LogError($"API call failed: {httpEx.Message}");
         scanSucceeded = false;
         scanResult.IsSuccessful = false;
         scanResult.ScanMessage = scanMessage;

         // A 401/403 is an authentication failure — clear the password so the user must re-type.
         if (httpEx.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
         {
            _logger.LogInformation("NetAppViewModel: Clearing password after authentication failure.");
            await _dispatcher.RunAsync(ClearPasswordOnly);
         }
      }
      catch (IOException ioEx)
      {
         // Directory or file errors raised during the scan are reported with their own message
         // instead of the generic one.
         scanMessage = $"Scan failed due to directory issue: {ioEx.Message}";
         _logger.LogError(ioEx, $"NetApp: IO error during scan for {Hostname}, likely directory creation.");
         scanSucceeded = false;
         scanResult.IsSuccessful = false;
         scanResult.ScanMessage = scanMessage;
      }
      catch (Exception ex)
      {
         // This handler catches everything not matched above, including the ArgumentException
         // thrown by the input checks.
         _logger.LogError(ex, $"An unexpected error occurred during the NetApp scan execution for {Hostname}");
         scanMessage = $"Scan encountered an error: {ex.Message}";
         scanSucceeded = false;
         scanResult.IsSuccessful = false;
         scanResult.ScanMessage = scanMessage;
      }
      finally
      {
         // The finally block runs on every path, so the bar is hidden and a result is recorded
         // whether the scan succeeded, failed or threw.
         IsScanning = false;
         await _dispatcher.RunAsync(() =>
         {
            ScanBarVisibility = Visibility.Hidden;
         });

         // A path set by the cluster scan is kept; otherwise a success points to the data-insights
         // path and a failure to the data-collection path.
         if (string.IsNullOrEmpty(scanResult.DirectoryPath))
         {
            scanResult.DirectoryPath = scanSucceeded ? dataInsightsPath : dataCollectionPath;
         }

         // The result file is written even for failed scans. It is not wrapped in a try block, so
         // an exception here skips persistence and the dialog.
         _scanDirectoryManager.WriteScanResultFile(scanResult);

         try
         {
            // A persistence failure is only logged, so the user still sees the completion dialog.
            await _siteInfoService.SaveScanResultAsync(scanResult);
         }
         catch (Exception ex)
         {
            _logger.LogError(ex, "Failed to persist NetApp scan metadata");
         }

         stopwatch.Stop();
         // The result's message takes precedence; the local message fills in only when the result
         // has none.
         scanMessage = scanResult.ScanMessage ?? scanMessage;
         var icon = GetDialogIcon(scanSucceeded, scanResult);
         var elapsedMinutes = stopwatch.Elapsed.TotalMinutes;
         _logger.LogInformation(
            "NetAppViewModel: Popup: {Message} in {Minutes:F1} minutes", scanMessage, elapsedMinutes);
         try
         {
            _logger.LogInformation("NetAppViewModel: Attempting to show completion dialog");
            // The dialog is the final step of PerformScanAsync; any failure while showing it is
            // logged and not rethrown.
            await _dialogService.ShowMessageBoxAsync(
               scanMessage,
               "NetApp Array",
               MessageBoxButtons.OK,
               icon,
               300,
               CancellationToken.None);
            _logger.LogInformation("NetAppViewModel: Completion dialog shown successfully");
         }
         catch (Exception dialogEx)
         {
            _logger.LogError(dialogEx, "NetAppViewModel: Failed to show completion dialog");
         }
      }
   }

   /// <summary>
   /// Called through CustomValidation on Hostname; a returned error message is shown to the user
   /// through the data-error mechanism.
   /// </summary>
   public static ValidationResult ValidateHost(string host, ValidationContext c)
   {
      if (!InputValidators.IsValidHost(host))
      {
         return new ValidationResult("Enter a valid hostname or IP address");
      }
      return ValidationResult.Success!;
   }

   /// <summary>
   /// InputValidators.IsValidUsername decides the result; the message states the rule as no
   /// whitespace and at most 256 characters.
   /// </summary>
   public static ValidationResult ValidateUsername(string username, ValidationContext c)
   {
      if (!InputValidators.IsValidUsername(username))
      {
         return new ValidationResult("Username may not contain whitespace and must be ≤256 chars");
      }
      return ValidationResult.Success!;
   }

   /// <summary>
   /// Called through CustomValidation on Password, after Required and StringLength have checked the
   /// same value.
   /// </summary>
   public static ValidationResult ValidatePassword(string password, ValidationContext c)
   {
      if (!InputValidators.IsValidPassword(password))
      {
         return new ValidationResult("Password must contain at least one non‑whitespace character");
      }
      return ValidationResult.Success!;
   }

   /// <summary>
   /// Disposes the two child view models created in the constructor before base cleanup.
   /// </summary>
   public override void Dispose()
   {
      CardActionsControlViewModel?.Dispose();
      OngoingScansControlViewModel?.Dispose();
      base.Dispose();
   }

   /// <summary>
   /// Runs on the UI thread. It always clears the password, and clears the host and username only
   /// when asked. It then notifies listeners through the messenger and removes the Required errors
   /// that the blanking triggers.
   /// </summary>
   private Task ClearInputsAndResetValidationAsync(bool clearHostAndUsername) => _dispatcher.RunAsync(() =>
                                                                                {
                                                                                   if (clearHostAndUsername)
                                                                                   {
                                                                                      Hostname = string.Empty;
                                                                                      Username = string.Empty;
                                                                                   }
                                                                                   Password = string.Empty;
                                                                                   _messenger.Send(new ClearSensitiveInputsMessage());
                                                                                   ClearErrors(nameof(Hostname));
                                                                                   ClearErrors(nameof(Username));
                                                                                   ClearErrors(nameof(Password));
                                                                                   NetAppScanCommand.NotifyCanExecuteChanged();
                                                                                });

   /// <summary>
   /// A failure shows the Error icon; a success with non-fatal warnings shows Warning; any other
   /// success shows Information.
   /// </summary>
   private static MessageBoxIcon GetDialogIcon(bool scanSucceeded, ScanResult scanResult)
   {
      if (!scanSucceeded)
      {
         return MessageBoxIcon.Error;
      }

      return scanResult.HasNonFatalWarnings ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
   }
}
