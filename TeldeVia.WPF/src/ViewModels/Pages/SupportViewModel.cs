using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Options;
using TeldeVia.Core.Services;
using TeldeVia.WPF.Helpers.AutoUpdater;
using TeldeVia.WPF.Helpers.Converters;
using TeldeVia.WPF.Services.Contracts;
using TeldeVia.WPF.ViewModels.Controls;
using Wpf.Ui.Abstractions.Controls;
using System.Threading.Tasks;
using MessageBoxResult = TeldeVia.Core.Helpers.Interfaces.MessageBoxResult;

namespace TeldeVia.WPF.ViewModels.Pages
{
    /// <summary>
    /// ViewModel for the Support page that manages the display of possible errors
    /// and provides functionality to uninstall the application.
    /// </summary>
    public partial class SupportViewModel : ObservableObject, INavigationAware, IDisposable
    {
        private readonly Wpf.Ui.INavigationService _navigationService;
        private readonly IMessenger _messenger;
        private readonly ILogger<SupportViewModel> _logger;
        private readonly StandardizedLoggingService _standardizedLogging;
        private readonly UpdateHelper _updateHelper;
        private readonly BrandingOptions _brandingOptions;
        private const string DeleteDialogTitle = "Delete All Local TeldeVia Data";

        private readonly IDialogService _dialogService;
        private readonly IScanManager _scanManager;
        private readonly IApplicationLifetimeService _applicationLifetimeService;
        private readonly CardActionsControlViewModel _cardActionsControlViewModel;
        private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

        /// <summary>
        /// Gets the card actions view model that manages the state and command for the main card action.
        /// </summary>
        public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;

        /// <summary>
        /// Gets the ongoing scans control view model that manages running scan counters display and shutdown warning.
        /// </summary>
        public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;

        [ObservableProperty]
        private string _appVersion = string.Empty;

        [ObservableProperty]
        private string _teldeViaDirectoryPath = ApplicationPaths.BaseDataPath;

        private bool _isInitialized = false;

        private bool _logToSeq;

        /// <summary>
        /// Gets or sets a value indicating whether logs should be sent to Seq.
        /// Returns true if Seq is currently enabled, false otherwise.
        /// </summary>
        public bool LogToSeq
        {
            get => _logToSeq;
            set
            {
                // SetProperty returns false when the value is unchanged, so Seq is reconfigured
                // only on a real toggle; the constructor's initial assignment reconfigures it only
                // if IsSeqEnabled is true, since the field starts false.
                if (SetProperty(ref _logToSeq, value))
                {
                    _logger.LogInformation($"Changing LogToSeq setting to: {value}");
                    _standardizedLogging.ConfigureSeqLogging(value);
                    _logger.LogInformation($"LogToSeq setting changed to: {value}");
                }
            }
        }

        /// <summary>
        /// Command to copy the TeldeVia directory path to clipboard.
        /// </summary>
        public ICommand CopyPathCommand { get; }

        /// <summary>
        /// Command to open the TeldeVia directory in File Explorer.
        /// </summary>
        public ICommand OpenInFileExplorer { get; }

        /// <summary>
        /// Command to delete the TeldeVia folder from the user's drive.
        /// </summary>
        public IAsyncRelayCommand DeleteFolder { get; }

        /// <summary>
        /// Command to check for application updates.
        /// </summary>
        public ICommand CheckForUpdatesCommand { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SupportViewModel"/> class.
        /// </summary>
        public SupportViewModel(
            Wpf.Ui.INavigationService navigationService,
            IMessenger messenger,
            IOptions<BrandingOptions> brandingOptions,
            ILogger<SupportViewModel> logger,
            IScanManager scanManager,
            IScanCountService scanCountService,
            StandardizedLoggingService standardizedLogging,
            UpdateHelper updateHelper,
            IDialogService dialogService,
            IApplicationLifetimeService applicationLifetimeService)
        {
            _navigationService = navigationService;
            _messenger = messenger;
            _logger = logger;
            _brandingOptions = brandingOptions.Value;
            _dialogService = dialogService;
            _scanManager = scanManager ?? throw new ArgumentNullException(nameof(scanManager));
            _applicationLifetimeService = applicationLifetimeService
                ?? throw new ArgumentNullException(nameof(applicationLifetimeService));

            // Initialize card actions view model
            _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);

            // Initialize ongoing scans control view model
            _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

            _updateHelper = updateHelper;

            // Initialize commands
            CopyPathCommand = new RelayCommand(ExecuteCopyPathCommand);
            OpenInFileExplorer = new RelayCommand(ExecuteOpenInFileExplorerCommand);
            DeleteFolder = new AsyncRelayCommand(ExecuteDeleteFolderCommandAsync);
            // RelayCommand takes a synchronous action, so this async lambda runs fire-and-forget;
            // CheckForUpdatesAsync catches its own exceptions so none escape unobserved.
            CheckForUpdatesCommand = new RelayCommand(async () => await CheckForUpdatesAsync());

            // Get application version
            string appVersion = GetAssemblyVersion();
            string architecture = ArchitectureHelper.GetCurrentArchitecture();
            AppVersion = $"TeldeVia - {appVersion} ({architecture})";

            // Initialize logging toggle state
            _standardizedLogging = standardizedLogging;
            // This must stay after _standardizedLogging is assigned, because the LogToSeq setter
            // calls into it when the value changes.
            LogToSeq = _standardizedLogging.IsSeqEnabled;
        }

        /// <summary>
        /// Handles card click navigation.
        /// </summary>
        [RelayCommand]
        private void OnCardClick(string parameter)
        {
            if (string.IsNullOrWhiteSpace(parameter))
            {
                return;
            }

            var pageType = NameToPageTypeConverter.Convert(parameter);
            if (pageType == null)
            {
                return;
            }

            _navigationService.Navigate(pageType);
        }

        /// <summary>
        /// Checks for application updates.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                // The true argument is passed on every manual check from this page.
                await _updateHelper.CheckForUpdates(true);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the exception object, so the stack trace is not
                // recorded.
                _logger.LogError("An error occurred while checking for updates: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the copy path command execution.
        /// </summary>
        private void ExecuteCopyPathCommand()
        {
            // Copy the file path to the clipboard
            Clipboard.SetText(TeldeViaDirectoryPath);
        }

        /// <summary>
        /// Handles the open in file explorer command execution.
        /// </summary>
        private void ExecuteOpenInFileExplorerCommand()
        {
            // Open the file location in Explorer
            Process.Start("explorer.exe", TeldeViaDirectoryPath);
        }

        /// <summary>
        /// Handles the delete folder command execution after confirmation, shutting down
        /// the application and finally removing the folder.
        /// </summary>
        private async Task ExecuteDeleteFolderCommandAsync()
        {
            // Snapshot the path once so the prompt, confirmation flow, warning, and deletion all refer to the same root.
            var dataRoot = TeldeViaDirectoryPath;

            // Deleting the data folder is not suitable while scans are running as it blocks their routine, so check that first.
            if (await ShowActiveRunsBlockDeleteAsync())
            {
                return;
            }

            // The safety check runs before any state lookup or confirmation, so an unsafe root is
            // never described to the user as deletable.
            if (!LocalDataRootDeletion.IsSafeToDelete(dataRoot))
            {
                await ShowDeleteNoticeAsync(
                    "TeldeVia did not delete any local data because this folder is not a safe location to delete:\n" + dataRoot,
                    MessageBoxIcon.Warning);
                return;
            }

            // Only Missing and Inaccessible stop here; every other state falls through to the
            // confirmation prompt.
            var rootState = LocalDataRootDeletion.GetRootState(dataRoot);
            switch (rootState)
            {
                case LocalDataRootState.Missing:
                    await ShowDeleteNoticeAsync(
                        "There is no local TeldeVia data to delete in:\n" + dataRoot,
                        MessageBoxIcon.Information);
                    return;

                case LocalDataRootState.Inaccessible:
                    await ShowDeleteNoticeAsync(
                        "TeldeVia cannot read this folder, so it did not delete any local data:\n" +
                        dataRoot + "\n\nCheck that you have permission to open it, then try again.",
                        MessageBoxIcon.Warning);
                    return;
            }

            var confirmationResult = await _dialogService.ShowMessageBoxAsync(
                "Permanently delete all local TeldeVia data in:\n" + dataRoot + "\n\n" +
                "This includes scans that have not been uploaded, logs, settings, and cached files. " +
                "This cannot be undone. TeldeVia will close, then delete this folder.",
                DeleteDialogTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Anything other than an explicit Yes, including closing the dialog, leaves the data
            // untouched.
            if (confirmationResult != MessageBoxResult.Yes)
            {
                return;
            }

            // Rare but possible that a run was started while the dialog was open
            if (await ShowActiveRunsBlockDeleteAsync())
            {
                return;
            }

            // Shut down the application and delete the local data folder afterwards.
            _applicationLifetimeService.ShutdownAndDeleteLocalData(dataRoot);
        }

        /// <summary>
        /// Helper to decrease boilerplate code
        /// </summary>
        /// <returns>True - if managed runs are still running</returns>
        private async Task<bool> ShowActiveRunsBlockDeleteAsync()
        {
            // Count only the scans this instance actually manages.
            var trackedScanCount = _scanManager.Scans?.Count(scan => !scan.Completed) ?? 0;

            // The tracked collection can lag the per-counter count (which is
            // reconciled by scan events), so take the larger as a safety net.
            var activeScanCount = Math.Max(_scanManager.OngoingScansCount, trackedScanCount);
            // Both sources at zero means nothing is running; a null Scans collection counts as
            // zero tracked runs.
            if (activeScanCount == 0)
            {
                return false;
            }

            // Example: 1 gives "1 assessment run is", 3 gives "3 assessment runs are".
            var scanLabel = activeScanCount == 1 ? "1 assessment run is" : $"{activeScanCount} assessment runs are";

            await ShowDeleteNoticeAsync(
                "Local data was not deleted because " + scanLabel + " still active. " +
                "Wait for active runs to finish, or cancel them in Task Manager, then try again.",
                MessageBoxIcon.Question);

            // True tells the caller to abort the deletion; the notice has already been shown.
            return true;
        }

        /// <summary>
        /// Shows a read only dialog with possible informations regarding the deletion of the local files
        /// </summary>
        /// <param name="message">Message that gets displayed</param>
        /// <param name="icon">Cosmetic icon type</param>
        private async Task ShowDeleteNoticeAsync(string message, MessageBoxIcon icon)
        {
            await _dialogService.ShowMessageBoxAsync(
                message,
                DeleteDialogTitle,
                MessageBoxButtons.OK,
                icon);
        }

        /// <summary>
        /// Gets the current assembly version.
        /// </summary>
        private static string GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        }

        #region INavigationAware implementation
        /// <inheritdoc/>
        public Task OnNavigatedToAsync()
        {
            // Initialization only sets a flag, so repeated navigation does no work after the first
            // visit.
            if (!_isInitialized)
                InitializeViewModel();

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public Task OnNavigatedFromAsync()
        {
            return Task.CompletedTask;
        }

        private void InitializeViewModel()
        {
            _isInitialized = true;
            // Initialization is handled in the constructor
        }
        #endregion

        /// <summary>
        /// Disposes any resources held by the view model.
        /// </summary>
        public void Dispose()
        {
            // The child view models are created in the constructor, so they are disposed here
            // together with this page.
            _cardActionsControlViewModel?.Dispose();
            _ongoingScansControlViewModel?.Dispose();
        }
    }
}
