/*
 * Drives the data review step. It loads the saved substitution rules, scans the Collected folder
 * for IP addresses, domain names, a custom string or a custom regex, and lets the user set
 * replacement values. It then redacts the matching files and, on approval, moves the reviewed
 * entries to Reviewed and navigates to the upload page. Scan, substitute, clear, load and save
 * each acquire the shared AsyncLock with a token tied to the lifetime source, so they run one at a
 * time and stop when the object is disposed. Scan results land in SensitiveInfoResults. Saved
 * rules and session candidates are merged through SubstitutionMergeHelper before they are saved
 * and passed to the substituter. The redaction ledger filters out rules it has already recorded as
 * applied to a file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Abstractions.Controls;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Interfaces;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models.DataReview;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Services.Orchestration;
using TeldeVia.Core.Utils;
using TeldeVia.WPF.Helpers;
using TeldeVia.WPF.Helpers.Converters;
using TeldeVia.WPF.ViewModels.Controls;
using Wpf.Ui;

namespace TeldeVia.WPF.ViewModels.Pages
{
    /// <summary>
    /// ViewModel for the data review page.
    /// </summary>
    public partial class DataReviewViewModel : ObservableObject, IDisposable, IAsyncDisposable, INavigationAware
    {
        #region Private fields (in order: services, per-instance, state)
        // 1) Services (init in ctor)
        private readonly INavigationService _navigationService;
        private readonly IMessenger _messenger;
        private readonly ILicenseFileDataRepository _licenseFileDataRepository;
        private readonly ScanDirectoryManager _scanDirectoryManager;
        private readonly IDialogService _dialogService;
        private readonly ILogger<DataReviewViewModel> _logger;
        /// <summary>
        /// Tracks which substitution rules have already been applied to which files.
        /// TryApplySubstitutionsAsync asks it to remove applied rules before a batch and records
        /// the outcome afterwards. ClearSubstitutionsAsync empties it together with the saved
        /// rules.
        /// </summary>
        private readonly RedactionProgressLedger _redactionLedger;
        private readonly ISubstitutionLogService _substitutionLogService;
        private readonly IFolderScanOrchestrator _orchestrator;
        private readonly ISensitiveInfoSubstituter _substituter;

        // 2) Per-instance collections/state
        private readonly Core.Utils.AsyncLock _lock = new();
        /// <summary>
        /// A one-slot semaphore that lets only one DisposeAsync body run at a time. DisposeAsync
        /// disposes it after leaving the guarded block.
        /// </summary>
        private readonly SemaphoreSlim _disposalSemaphore = new(1, 1);
        /// <summary>
        /// Every operation creates its token from this source. Cancelling it during disposal makes
        /// lock waits, scans, saves and delays abort with OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();
        /// <summary>
        /// Set only after cleanup finishes. The UI-thread guards inside dispatcher callbacks check
        /// this flag so they skip work once disposal has completed.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Set at the start of either dispose path. Initialization, error dialogs and
        /// navigation-away saving check it to avoid starting work on an object that is being torn
        /// down.
        /// </summary>
        private bool _disposing;

        /// <summary>
        /// Runs SafeInitializeAsync at most once, on the first read of Initialization. With
        /// ExecutionAndPublication, concurrent first reads share the same Task. A faulted Task
        /// stays cached, so later reads see the same fault.
        /// </summary>
        private readonly Lazy<Task> _initialization;

        // Model state
        private List<SensitiveInfoResult> _inMemorySubstitutions = new();
        /// <summary>
        /// Holds the files that are still unredacted after the last substitution run.
        /// DataApprovedAsync passes this list to MoveReviewedScansAsync and then resets it to an
        /// empty array.
        /// </summary>
        private IReadOnlyList<string> _unredactedFiles = Array.Empty<string>();
        #endregion

        // Child view models
        private readonly CardActionsControlViewModel _cardActionsControlViewModel;
        /// <summary>
        /// Both child view models are created here and disposed by this class in either dispose
        /// path.
        /// </summary>
        private readonly OngoingScansControlViewModel _ongoingScansControlViewModel;

        #region Observable Properties (alphabetical)
        /// <summary>
        /// Replaced wholesale by each scan rather than edited item by item. The computed
        /// HasSensitiveInfoResults and placeholder flags therefore have to be re-notified manually
        /// after each assignment.
        /// </summary>
        [ObservableProperty] private ObservableCollection<SensitiveInfoResult> _sensitiveInfoResults = new();

        /// <summary>
        /// True only while a scan is running.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowNoResultsPlaceholder))]
        [NotifyPropertyChangedFor(nameof(ShowScanningPlaceholder))]
        private bool _isScanningForSensitiveInfo;

        /// <summary>True if any sensitive info matches are currently loaded.</summary>
        public bool HasSensitiveInfoResults => SensitiveInfoResults?.Any() == true;

        /// <summary>
        /// True when the empty-state placeholder should be shown: nothing is loaded
        /// and no scan is running.
        /// </summary>
        public bool ShowNoResultsPlaceholder =>
            !HasSensitiveInfoResults && !IsScanningForSensitiveInfo;

        /// <summary>
        /// Title of the empty-state placeholder.
        /// </summary>
        public string NoResultsTitle => DescribeEmptyResults(HasScanBeenPerformed);

        /// <summary>
        /// Describes the empty state depending on whether a review scan has run.
        /// </summary>
        public static string DescribeEmptyResults(bool hasScanBeenPerformed)
            => hasScanBeenPerformed
                ? "No sensitive information found"
                : "No review scan has been run";

        /// <summary>True while a scan is running and no results exist yet.</summary>
        public bool ShowScanningPlaceholder =>
            IsScanningForSensitiveInfo && !HasSensitiveInfoResults;

        /// <summary>
        /// These flags become the first two ScanOptions arguments. DataApprovedAsync resets both to
        /// false after approval starts.
        /// </summary>
        [ObservableProperty] private bool _searchIPAddresses;
        [ObservableProperty] private bool _searchDomainNames;
        [ObservableProperty] private bool _searchCustomString;
        [ObservableProperty] private bool _searchCustomRegex;
        /// <summary>
        /// These three flags fade the step indicators. After a successful approval, collect and
        /// review are faded and upload is not, which marks the upload step as current.
        /// </summary>
        [ObservableProperty] private bool _dataCollectFade;
        [ObservableProperty] private bool _dataReviewFade;
        [ObservableProperty] private bool _dataUploadFade;
        [ObservableProperty] private bool _buttonEnabled;
        /// <summary>
        /// Only ever set to true, at the end of a completed scan. UpdateUI reads it to choose
        /// between the details grid and the locked-substitutions grid, and the empty-state title
        /// changes with it.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(NoResultsTitle))] private bool _hasScanBeenPerformed;
        [ObservableProperty] private Visibility _isGridVisible;
        [ObservableProperty] private Visibility _isInstructionVisible;
        [ObservableProperty] private Visibility _completionMessageVisible;
        [ObservableProperty] private Visibility _isLoading;
        [ObservableProperty] private Visibility _scanBarVisibility;
        [ObservableProperty] private Visibility _showApproveButton;

        /// <summary>
        /// True if the selected row has at least one detail loaded.
        /// </summary>
        public bool HasSelectedSensitiveInfoDetails => SelectedSensitiveInfoDetails?.Any() == true;

        /// <summary>True if any locked JSON substitutions exist.</summary>
        public bool HasLockedJsonSubstitutions => LockedJsonSubstitutions?.Any() == true;

        /// <summary>Flattened, UI-friendly details for the currently selected sensitive item.</summary>
        public ObservableCollection<SensitiveInfoDetail> SelectedSensitiveInfoDetails { get; } = new();

        /// <summary>Items locked from prior runs (from service).</summary>
        public ObservableCollection<SensitiveInfoResult> LockedJsonSubstitutions { get; set; } = new();

        /// <summary>New substitution candidates accumulated across scans this session.</summary>
        public ObservableCollection<SensitiveInfoResult> NewSubstitutionsTemp { get; set; } = new();

        /// <summary>
        /// An empty value is logged as "not set". Only its presence and length are written to the
        /// log, never the text itself.
        /// </summary>
        [ObservableProperty] private string _customString = string.Empty;
        [ObservableProperty] private string _customRegexPattern = string.Empty;

        /// <summary>
        /// Starts as an empty result rather than null, so the getter never returns null before the
        /// user selects a row.
        /// </summary>
        private SensitiveInfoResult _selectedSensitiveInfo = new();

        /// <summary>Currently selected result row. Reflects its details into the UI.</summary>
        public SensitiveInfoResult SelectedSensitiveInfo
        {
            get => _selectedSensitiveInfo;
            set
            {
                // SetProperty returns false when the same value is assigned again, so the details
                // list is rebuilt only on a real change. The rebuild runs without being awaited,
                // and any exception is logged under the given message.
                if (SetProperty(ref _selectedSensitiveInfo, value))
                {
                    UpdateSelectedSensitiveInfoDetailsAsync().FireAndForgetSafeAsync(_logger, "Failed to update selected sensitive info details");
                }
            }
        }

        /// <summary>
        /// These defaults show the locked grid and hide the details grid until UpdateUI or a scan
        /// switches them.
        /// </summary>
        [ObservableProperty] private Visibility _displayDetailsGrid = Visibility.Collapsed;
        [ObservableProperty] private Visibility _displayLockedGrid = Visibility.Visible;
        #endregion

        #region Public Properties

        /// <summary>Task that completes when async initialization finishes.</summary>
        public Task Initialization => _initialization.Value;

        /// <summary>View model for the card actions control.</summary>
        public CardActionsControlViewModel CardActionsControlViewModel => _cardActionsControlViewModel;

        /// <summary>View model for the ongoing scans control.</summary>
        public OngoingScansControlViewModel OngoingScansControlViewModel => _ongoingScansControlViewModel;
        #endregion

        #region Constructors and Cleanup

        /// <summary>
        /// Initializes a new instance of the DataReviewViewModel class.
        /// </summary>
        [SuppressMessage(
            "Major Bug",
            "S1066:Collapsible \"if\" statements should be merged",
            Justification = "Method is too big as it is"
        )]
        public DataReviewViewModel(
            INavigationService navigationService,
            IMessenger messenger,
            ILicenseFileDataRepository licenseFileDataRepository,
            ScanDirectoryManager scanDirectoryManager,
            IDialogService dialogService,
            ILogger<DataReviewViewModel> logger,
            ISubstitutionLogService substitutionLogService,
            IFolderScanOrchestrator orchestrator,
            ISensitiveInfoSubstituter substituter,
            IScanManager scanManager,
            IScanCountService scanCountService,
            RedactionProgressLedger redactionLedger)
        {
            // Each dependency is required. A null argument fails construction immediately with
            // ArgumentNullException naming the parameter.
            _navigationService = navigationService
                ?? throw new ArgumentNullException(nameof(navigationService));
            _messenger = messenger
                ?? throw new ArgumentNullException(nameof(messenger));
            _licenseFileDataRepository = licenseFileDataRepository
                ?? throw new ArgumentNullException(nameof(licenseFileDataRepository));
            _scanDirectoryManager = scanDirectoryManager
                ?? throw new ArgumentNullException(nameof(scanDirectoryManager));
            _dialogService = dialogService
                ?? throw new ArgumentNullException(nameof(dialogService));
            _logger = logger
                ?? throw new ArgumentNullException(nameof(logger));
            _substitutionLogService = substitutionLogService
                ?? throw new ArgumentNullException(nameof(substitutionLogService));
            _orchestrator = orchestrator
                ?? throw new ArgumentNullException(nameof(orchestrator));
            _substituter = substituter ?? throw new ArgumentNullException(nameof(substituter));
            _redactionLedger = redactionLedger
                ?? throw new ArgumentNullException(nameof(redactionLedger));

            // Init lazy once, with a no-throw envelope
            _initialization = new Lazy<Task>(
                () => SafeInitializeAsync(),
                LazyThreadSafetyMode.ExecutionAndPublication);

            // Child view models
            ArgumentNullException.ThrowIfNull(scanManager);
            // scanManager and scanCountService are not stored on this class; they are only passed
            // into the child view models below.
            ArgumentNullException.ThrowIfNull(scanCountService);

            // The card actions child shares this page's navigation service, so navigation from
            // either one goes through the same service.
            _cardActionsControlViewModel = new CardActionsControlViewModel(navigationService, scanManager, scanCountService);
            _ongoingScansControlViewModel = new OngoingScansControlViewModel(scanManager);

            // These commands are built by hand. The card-click command is instead generated from
            // the RelayCommand attribute on OnCardClickAsync.
            ContinueCommand = new AsyncRelayCommand(ContinueButtonClickedAsync);
            ClearSubstitutionsCommand = new AsyncRelayCommand(ClearSubstitutionsAsync);
            ScanFilesCommand = new AsyncRelayCommand(ScanFilesAsync);
            // Can-execute depends on the selected row being non-null. The setter above does not
            // call NotifyCanExecuteChanged, so the command state is evaluated when the command
            // system queries it.
            SubstituteCommand = new AsyncRelayCommand(
                SubstituteAsync,
                () => SelectedSensitiveInfo != null);
            DataApprovedCommand = new AsyncRelayCommand(DataApprovedAsync);

            _logger.LogDebug("DataReviewViewModel created");
            // The page opens with the instructions visible, the results grid, loading indicator
            // and scan bar hidden, and the approve button shown. The upload indicator starts
            // faded.
            SetVisibility(
                gridVisibility: Visibility.Collapsed,
                instructionVisibility: Visibility.Visible,
                completionVisibility: Visibility.Collapsed,
                dataCollectFade: false,
                dataReviewFade: false,
                dataUploadFade: true,
                buttonEnabled: true,
                isLoading: Visibility.Collapsed,
                scanBarVisibility: Visibility.Collapsed,
                showApproveButton: Visibility.Visible
            );
        }

        /// <summary>
        /// Converts disposal and cancellation into log warnings so that the cached Initialization
        /// task completes normally in those cases. Any other exception thrown by
        /// LoadSubstitutionsAsync escapes and faults that task.
        /// </summary>
        private async Task SafeInitializeAsync()
        {
            if (_disposing || _disposed)
            {
                _logger.LogWarning("Initialization aborted - object is disposing or disposed");
                return;
            }

            try
            {
                await InitializeAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                _logger.LogWarning("Initialization aborted due to object disposal");
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Initialization cancelled");
            }
        }

        private async Task InitializeAsync()
        {
            // Initialization consists only of loading the persisted substitution log.
            await LoadSubstitutionsAsync();
        }

        /// <summary>
        /// Loads substitutions asynchronously and updates the UI on the dispatcher.
        /// </summary>
        private async Task LoadSubstitutionsAsync()
        {
            // This is the same pattern used by scan, clear and save: check disposal, link a token
            // to the lifetime source, and try to take the lock. If the lock cannot be taken, the
            // method returns quietly.
            ThrowIfDisposed();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            // A null result means the wait was cancelled or the lock had already been disposed.
            // TryAcquireAsyncLockAsync has already logged which case occurred.
            var lockDisposable = await TryAcquireAsyncLockAsync("LoadSubstitutions", linkedCts.Token);
            if (lockDisposable is null) return;
            try
            {
                // Checked again after the lock wait, because disposal may have completed while
                // this call was waiting.
                ThrowIfDisposed();
                _logger.LogDebug("Starting to load substitutions");

                var records = await _substitutionLogService.LoadAsync(linkedCts.Token).ConfigureAwait(false);
                // Replaces the in-memory list with a fresh list built from the loaded records.
                // ScanFilesAsync and SaveSubstitutionsAsync later read this list as the set of
                // saved rules.
                _inMemorySubstitutions = [.. records.ToResults()];

                _logger.LogDebug("Loaded {Count} substitutions", _inMemorySubstitutions.Count);

                // After ConfigureAwait(false) the code may be on a pool thread, so collection and
                // property changes that bindings observe are marshalled to the WPF dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // LockedJsonSubstitutions is built as a new collection from the list, so later
                    // changes to _inMemorySubstitutions do not add or remove items in it.
                    if (_disposed) return; // guard on UI thread too

                    // Saved substitutions are shown as locked entries; they do not
                    // mark a review scan as performed.
                    LockedJsonSubstitutions = new ObservableCollection<SensitiveInfoResult>(_inMemorySubstitutions);

                    // Refresh UI visibilities
                    UpdateUI();
                    _logger.LogDebug("UI updated with loaded substitutions");
                });
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Load substitutions was cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading substitutions");
                // Rethrown after logging, so the failure reaches SafeInitializeAsync. That method
                // catches only disposal and cancellation, so the error faults Initialization.
                throw;
            }
            finally
            {
                // Releasing the lock in finally means a thrown load does not block later scans or
                // saves. A lock already disposed by the dispose path is tolerated.
                if (lockDisposable is not null)
                {
                    try
                    {
                        await lockDisposable.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Lock was already disposed, this is fine
                        _logger.LogDebug("Lock already disposed during load cleanup");
                    }
                }
            }
        }

        private void ThrowIfDisposed()
        {
            // Uses the runtime type name, so a subclass reports its own name in the exception.
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Helper to safely acquire the async lock, handling potential ObjectDisposedException.
        /// Returns null if lock acquisition fails for any reason (cancellation, disposal, etc.).
        /// </summary>
        private async Task<IAsyncDisposable?> TryAcquireAsyncLockAsync(string opName, CancellationToken ct)
        {
            try
            {
                // LockAsync returns a releaser; disposing it frees the lock for the next waiter.
                // Callers keep this releaser and dispose it in their finally block.
                return await _lock.LockAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("{Op} cancelled before acquiring lock", opName);
                return null;
            }
            catch (ObjectDisposedException)
            {
                _logger.LogWarning("Lock disposed before {Op} could start", opName);
                return null;
            }
        }

        #endregion

        #region Event Handlers and Commands

        /* ===================== Commands ===================== */
        public IAsyncRelayCommand ScanFilesCommand { get; }
        public IAsyncRelayCommand SubstituteCommand { get; }
        public IAsyncRelayCommand DataApprovedCommand { get; }
        public IAsyncRelayCommand ContinueCommand { get; }
        public IAsyncRelayCommand ClearSubstitutionsCommand { get; }

        /// <summary>
        /// The MVVM toolkit generator turns this method into an async command with a string
        /// parameter named CardClickCommand. DataApprovedAsync also calls the method directly.
        /// </summary>
        [RelayCommand]
        private async Task OnCardClickAsync(string parameter)
        {
            if (string.IsNullOrWhiteSpace(parameter))
                return;

            // A blank name or a name the converter cannot map to a page type ends the call without
            // navigating.
            var pageType = NameToPageTypeConverter.Convert(parameter);
            if (pageType is null)
                return;

            // Navigation should originate on UI thread
            await Application.Current.Dispatcher.InvokeAsync(() => _navigationService.Navigate(pageType));
        }

        /// <summary>
        /// Scans for sensitive information in the selected directory.
        /// </summary>
        private async Task ScanFilesAsync()
        {
            // Flow: keep the user's edits, switch the UI into scanning mode, scan the Collected
            // folder, merge new findings into the session candidates, then apply saved and
            // candidate replacement values to the fresh rows on the dispatcher.
            ThrowIfDisposed();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            var lockDisposable = await TryAcquireAsyncLockAsync("Scan", linkedCts.Token);
            if (lockDisposable is null) return;

            try
            {
                // Runs before SensitiveInfoResults is replaced, so replacement values typed into
                // the previous results carry into NewSubstitutionsTemp instead of being lost.
                SyncEditsIntoTemp();

                // Disables the buttons and switches to the details grid while the scan runs. The
                // inner finally always restores the scan bar, the scanning flag and the buttons.
                await UiThread.RunAsync(() =>
                {
                    ScanBarVisibility = Visibility.Visible;
                    IsScanningForSensitiveInfo = true;
                    ButtonEnabled = false;
                    DisplayLockedGrid = Visibility.Collapsed;
                    DisplayDetailsGrid = Visibility.Visible;
                });

                var sw = Stopwatch.StartNew();
                try
                {
                    // Positional arguments: IP search, domain search, custom literal, custom
                    // regex. These are taken from the page's current checkbox and text values.
                    var options = new ScanOptions(
                        SearchIPAddresses,
                        SearchDomainNames,
                        CustomString,
                        CustomRegexPattern
                    );

                    // Reads the Collected folder root. PopulateJsonSubDetailsAsync scans the same
                    // root, and DataApprovedAsync moves entries out of it.
                    var rootPath = _scanDirectoryManager.CollectedBasePath;

                    // Record which Collected entries this review covers before scanning.
                    CaptureReviewSnapshot(rootPath);

                    _logger.LogInformation($"Scanning path: {rootPath}");
                    // Logs whether the custom string and regex are set, and the string's length,
                    // without logging their contents.
                    _logger.LogInformation("Scan options - IP: {SearchIp}, Domain: {SearchDomain}, CustomSet: {CustomSet}, CustomLength: {CustomLength}, RegexSet: {RegexSet}",
                        SearchIPAddresses, SearchDomainNames, !string.IsNullOrEmpty(CustomString), CustomString?.Length ?? 0, !string.IsNullOrEmpty(CustomRegexPattern));

                    // The orchestrator returns the full list of findings for this scan. The count
                    // is logged once the scan completes.
                    var found = await _orchestrator.ScanFolderAsync(rootPath, options, linkedCts.Token).ConfigureAwait(false);
                    _logger.LogInformation($"Scan completed with {found.Count} results");

                    // Wraps the findings in a collection. The same object becomes
                    // SensitiveInfoResults on the UI thread below.
                    var results = new ObservableCollection<SensitiveInfoResult>(found);

                    // Compute new substitutions (not already saved)
                    var newResults = SubstitutionMergeHelper.FindNewEntries(
                        new ObservableCollection<SensitiveInfoResult>(_inMemorySubstitutions),
                        results
                    );

                    // Merge the new ones into temp substitutions (ensuring a replacement value exists)
                    NewSubstitutionsTemp = SubstitutionMergeHelper.MergeAndResolve(
                        NewSubstitutionsTemp,
                        newResults,
                        new ObservableCollection<SensitiveInfoResult>(_inMemorySubstitutions)
                    );

                    // Because of ConfigureAwait(false), the result assignment and row edits are
                    // posted to the dispatcher. The lock stays held until this work finishes.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (_disposed) return; // guard on UI thread too

                        _logger.LogDebug($"Setting SensitiveInfoResults with {results.Count} items");
                        // The generated setter raises change notification for
                        // SensitiveInfoResults. The derived flags below are not linked to it by
                        // attributes, so they are raised by hand.
                        SensitiveInfoResults = results;

                        // Edits the collection in place, which is why the count is logged again
                        // afterwards; it can drop after duplicate dependents are removed.
                        SubstitutionMergeHelper.RemoveDuplicateDependencies(SensitiveInfoResults);
                        _logger.LogDebug($"After RemoveDuplicateDependencies: {SensitiveInfoResults.Count} items");

                        // Manually notify indicator-relevant properties
                        OnPropertyChanged(nameof(HasSensitiveInfoResults));
                        OnPropertyChanged(nameof(ShowNoResultsPlaceholder));
                        OnPropertyChanged(nameof(ShowScanningPlaceholder));
                        _logger.LogDebug($"HasSensitiveInfoResults = {HasSensitiveInfoResults}");

                        // Push replacement values into rows and carry fresh details back onto the substitutions
                        IEnumerable<SensitiveInfoResult> allSubs = _inMemorySubstitutions.Concat(NewSubstitutionsTemp).Distinct();
                        // Indexes rows by their exact SensitiveInfo text. ToDictionary throws
                        // ArgumentException on a duplicate key, and that exception lands in the
                        // general catch below, which logs it and shows the error dialog.
                        var byKey = SensitiveInfoResults.ToDictionary(x => x.SensitiveInfo, x => x);

                        foreach (var sub in allSubs)
                        {
                            if (byKey.TryGetValue(sub.SensitiveInfo, out var row))
                            {
                                row.ReplacementValue = sub.ReplacementValue;
                                // The substitution takes the details found by this scan
                                sub.Details = row.Details;
                                // The substitution takes the dependent results found by this scan
                                sub.DependentResults = row.DependentResults;
                                // A locked parent must stay locked: a rescan constructs fresh
                                // rows with Locked=false.
                                if (sub.Locked)
                                {
                                    row.Locked = true;
                                }
                            }

                            // Lock any "dependent results" too, if present
                            if (sub.DependentResults != null)
                            {
                                // Dependents carry their own replacement values. A dependent is
                                // pushed onto its row only if it has a replacement and a row with
                                // the same text exists; the row is then locked and flagged as a
                                // dependent.
                                foreach (var dependent in sub.DependentResults)
                                {
                                    if (dependent.ReplacementValue != null
                                        && byKey.TryGetValue(dependent.SensitiveInfo, out var depRow))
                                    {
                                        depRow.Locked = true;
                                        depRow.ReplacementValue = dependent.ReplacementValue;
                                        depRow.IsDependent = true;
                                    }
                                }
                            }
                        }

                        // Set after the rows are updated, so UpdateUI now keeps the details grid
                        // visible and hides the locked grid.
                        HasScanBeenPerformed = true;
                        UpdateUI();
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, for example from disposal, is logged only. No dialog is shown.
                    _logger.LogInformation("Scan operation was cancelled");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error scanning files");

                    // The nested await is needed because the dispatcher call returns the dialog's
                    // Task; the outer await unwraps it and the inner await waits for the user. The
                    // dialog is skipped once disposal has begun.
                    if (!_disposed && !_disposing)
                    {
                        await (await Application.Current.Dispatcher.InvokeAsync(() =>
                            _dialogService.ShowMessageBoxAsync(
                                $"An error occurred while scanning files: {ex.Message}",
                                "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error,
                                300,
                                linkedCts.Token))).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Runs on success, cancellation and error alike, so the scan bar is hidden and
                    // the buttons are enabled again unless the object is already disposed.
                    sw.Stop();
                    _logger.LogInformation($"Scan finished in {sw.ElapsedMilliseconds} ms");

                    await UiThread.RunAsync(() =>
                    {
                        if (_disposed) return;
                        ScanBarVisibility = Visibility.Collapsed;
                        IsScanningForSensitiveInfo = false;
                        ButtonEnabled = true;
                    });
                }
            }
            finally
            {
                // The outer finally releases the lock only after the UI reset above, so the next
                // locked operation cannot start while the page still shows scanning.
                if (lockDisposable is not null)
                {
                    try
                    {
                        await lockDisposable.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        _logger.LogDebug("Lock already disposed during cleanup");
                    }
                }
            }
        } // end ScanFilesAsync

        /// <summary>
        /// Applies substitutions and updates the UI accordingly.
        /// </summary>
        private async Task SubstituteAsync()
        {
            // Creates a fresh linked token for this click and discards the success flag. Outcomes
            // are reported only through the log.
            ThrowIfDisposed();
            _logger.LogInformation("Substitute Button Clicked");
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            await TryApplySubstitutionsAsync(linkedCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Delays before each retry of the files a batch failed to redact.
        /// The batch is idempotent, so a retry never re-redacts anything already
        /// redacted; the delays absorb transient file locks.
        /// </summary>
        private static readonly TimeSpan[] SubstitutionRetryDelays =
        [
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
        ];

        /// <summary>
        /// Re-attempts the files a batch left in ErrorFilePaths and merges the
        /// outcome into the accumulated result. Files still failing after the
        /// last retry remain in ErrorFilePaths of the returned result.
        /// </summary>
        private async Task<SubstitutionBatchResult> RetryFailedFilesAsync(
            IReadOnlyDictionary<string, List<SensitiveInfoResult>> fileToSubstitutions,
            SubstitutionBatchResult result,
            CancellationToken ct)
        {
            // Runs up to three retries, waiting 1s, 2s and 4s, for at most 7s of waiting. Each
            // round retries only the files the previous round still reported as failed.
            foreach (var delay in SubstitutionRetryDelays)
            {
                // Stops early once nothing is failing, so a clean first pass returns immediately
                // without any delay.
                if (result.ErrorFilePaths.Count == 0) return result;

                _logger.LogWarning(
                    "Retrying redaction of {ErrorFiles} file(s) in {DelaySeconds}s",
                    result.ErrorFilePaths.Count, delay.TotalSeconds);

                // A cancelled token ends the wait with OperationCanceledException, which
                // propagates to the caller's cancellation handler.
                await Task.Delay(delay, ct).ConfigureAwait(false);

                // Failed paths are de-duplicated ordinally and kept only if the original plan has
                // rules for them. A path unknown to the plan is dropped from the retry.
                var toRetry = result.ErrorFilePaths
                    .Distinct(StringComparer.Ordinal)
                    .Where(fileToSubstitutions.ContainsKey)
                    .ToDictionary(path => path, path => fileToSubstitutions[path], StringComparer.Ordinal);

                // The retry uses the same default options as the first pass and reports no
                // progress.
                var retry = await _substituter
                    .SubstituteBatchAsync(toRetry, SubstitutionOptions.Default, progress: null, ct: ct)
                    .ConfigureAwait(false);

                // Example: the first pass modifies 5 files with 2 errors, and a retry fixes 1.
                // ModifiedFiles becomes 6, and ErrorFiles and ErrorFilePaths hold only the one
                // remaining failure. Conflicts accumulate, while Warnings keep only the latest
                // round's.
                result = result with
                {
                    ModifiedFiles = result.ModifiedFiles + retry.ModifiedFiles,
                    SkippedFiles = result.SkippedFiles + retry.SkippedFiles,
                    // Files still failing after a retry are the only authoritative
                    // list — earlier errors that the retry cured must not keep
                    // holding the run back.
                    ErrorFiles = retry.ErrorFiles,
                    TotalReplacements = result.TotalReplacements + retry.TotalReplacements,
                    Conflicts = [.. result.Conflicts, .. retry.Conflicts],
                    Warnings = retry.Warnings,
                    ErrorFilePaths = retry.ErrorFilePaths
                };
            }

            // Reached only after every delay has been used. The errors from the last retry remain
            // in the result for the caller.
            return result;
        }

        /// <summary>
        /// Core substitution logic with proper lock handling.
        /// </summary>
        /// <returns>True if the substitute operation succeeded, false otherwise.</returns>
        private async Task<bool> TryApplySubstitutionsAsync(CancellationToken ct)
        {
            // Returns false only when the lock cannot be taken or the operation is cancelled.
            // Redaction failures still return true so that approval can proceed.
            var lockDisposable = await TryAcquireAsyncLockAsync("Substitute", ct);
            if (lockDisposable is null) return false;
            try
            {
                // Identify new substitutions that aren't saved yet
                var newSubs = SubstitutionMergeHelper.FindNewEntries(
                    LockedJsonSubstitutions,
                    SensitiveInfoResults);

                // Merges not-yet-saved rows into the session candidates against the locked rules.
                // This assigns a new collection object to NewSubstitutionsTemp.
                NewSubstitutionsTemp = SubstitutionMergeHelper.MergeAndResolve(
                    NewSubstitutionsTemp,
                    newSubs,
                    LockedJsonSubstitutions);

                // The union removes entries that are equal under the type's equality. Sorting by
                // length puts, for example, a 9-character value ahead of a 7-character value
                // contained within it.
                try
                {
                    // Longest sensitive values first
                    var finalSubstitutions = NewSubstitutionsTemp
                        .Union(LockedJsonSubstitutions)
                        .OrderByDescending(s => s.SensitiveInfo.Length)
                        .ToList();

                    // Save the computed substitutions
                    try
                    {
                        // A save failure other than cancellation is logged and does not stop
                        // redaction. The exception filter lets cancellation escape to the handler
                        // below.
                        await _substitutionLogService.SaveAsync(finalSubstitutions.ToRecords(), ct).ConfigureAwait(false);
                    }
                    catch (Exception saveEx) when (saveEx is not OperationCanceledException)
                    {
                        _logger.LogError(saveEx, "Saving the substitution rules failed; applying them to the files anyway");
                    }

                    // Builds a file → rules map from rules that have a replacement value and at
                    // least one detail with a file name. Example: rule A found in f1 and f2 and
                    // rule B in f1 gives f1:[A,B] and f2:[A].
                    var fileToSubstitutions = finalSubstitutions
                        .Where(s => !string.IsNullOrEmpty(s.ReplacementValue) && s.Details.Count > 0)
                        .SelectMany(s => s.Details
                            .Where(d => !string.IsNullOrEmpty(d.FileName))
                            .Select(d => new { File = d.FileName, Sub = s }))
                        .GroupBy(x => x.File)
                        .ToDictionary(g => g.Key, g => g.Select(x => x.Sub).Distinct().ToList());

                    // Only rules not already applied are worth running.
                    var plan = _redactionLedger.RemoveApplied(fileToSubstitutions);
                    // Only this reduced plan goes to the substituter and the retries. The plan
                    // object itself is later passed to RecordApplied together with the files that
                    // still failed.
                    var toApply = plan.ToApply;

                    // The rule count logged here is the full merged list, not the number of rules
                    // left after the ledger filtered the plan.
                    _logger.LogInformation(
                        "Processing {FileCount} files with {RuleCount} substitution rules",
                        toApply.Count, finalSubstitutions.Count);

                    // Single batched pass over distinct files.
                    var result = await _substituter.SubstituteBatchAsync(toApply, SubstitutionOptions.Default, progress: null, ct: ct).ConfigureAwait(false);

                    // Retry the files that failed outright (for example locked by
                    // another process); remaining failures are reported below.
                    result = await RetryFailedFilesAsync(toApply, result, ct).ConfigureAwait(false);

                    // Record only what genuinely landed in the files.
                    _redactionLedger.RecordApplied(plan, result.ErrorFilePaths);

                    // Files still unredacted after the retries, handed on to the approval move.
                    _unredactedFiles = result.ErrorFilePaths;

                    _logger.LogInformation(
                        "Substitution complete: {Modified}/{Total} files modified, {Replacements} replacements, {Conflicts} conflicts",
                        result.ModifiedFiles, result.TotalFiles, result.TotalReplacements, result.Conflicts.Count);

                    // A run with any error, skipped file or conflict logs one sample warning and
                    // one sample conflict, with "none" or 0 standing in when there is nothing to
                    // sample.
                    if (result.ErrorFiles > 0 || result.SkippedFiles > 0 || result.Conflicts.Count > 0)
                    {
                        var firstConflict = result.Conflicts.FirstOrDefault();
                        var firstWarning = result.Warnings.FirstOrDefault() ?? "none";
                        _logger.LogWarning(
                            "Substitution completed with anomalies: {ErrorFiles} errors, {SkippedFiles} skipped, {ConflictCount} conflicts, sampleWarning={SampleWarning}, sampleConflictFile={SampleConflictFile}, sampleConflictLine={SampleConflictLine}, sampleConflictReason={SampleConflictReason}",
                            result.ErrorFiles,
                            result.SkippedFiles,
                            result.Conflicts.Count,
                            firstWarning,
                            firstConflict?.FilePath ?? "none",
                            firstConflict?.LineNumber ?? 0,
                            firstConflict?.Reason ?? "none");
                    }

                    // A file that survived every retry was not redacted.
                    if (result.ErrorFiles > 0)
                    {
                        // Attempts counts the first pass plus each retry delay, which is 4 with
                        // the three configured delays.
                        _logger.LogError(
                            "Redaction could not be applied to {ErrorFiles} file(s) after {Attempts} attempts; continuing so the assessment is not stuck. These files keep their original values. Sample: {SampleWarning}",
                            result.ErrorFiles,
                            SubstitutionRetryDelays.Length + 1,
                            result.Warnings.FirstOrDefault() ?? "none");
                    }

                    // Success here means the run finished. Files that failed are carried only in
                    // _unredactedFiles and the log.
                    return true;
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Substitute operation was cancelled");
                    // Cancellation reports false, which DataApprovedAsync treats as not approved.
                    return false;
                }
                catch (Exception ex)
                {
                    // On an unexpected failure the ledger is not updated. Every file named by any
                    // rule with a replacement is instead marked unredacted for the approval move.
                    _logger.LogError(ex, "Redaction failed unexpectedly; continuing so the assessment is not stuck");
                    _unredactedFiles = NewSubstitutionsTemp.Union(LockedJsonSubstitutions)
                        .Where(s => !string.IsNullOrEmpty(s.ReplacementValue) && s.Details != null)
                        .SelectMany(s => s.Details)
                        .Select(d => d.FileName)
                        .Where(f => !string.IsNullOrEmpty(f))
                        .Distinct(StringComparer.Ordinal)
                        .ToList();
                    return true;
                }
            }
            finally
            {
                try
                {
                    // lockDisposable cannot be null here because a failed acquisition has already
                    // returned false before the try.
                    await lockDisposable.DisposeAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    // Lock was already disposed, this is fine
                    _logger.LogDebug("Lock already disposed during substitute cleanup");
                }
            }
        }

        /// <summary>
        /// Moves files from Collected to Reviewed and navigates to upload page if successful.
        /// </summary>
        private async Task DataApprovedAsync()
        {
            // Flow: show the loading state, fill in missing details for locked rules, apply the
            // substitutions, move reviewed entries, show completion, warn about held entries, then
            // navigate to the upload card.
            _logger.LogInformation("DataApproved Button Clicked");

            await UiThread.RunAsync(() =>
            {
                IsLoading = Visibility.Visible;
                ShowApproveButton = Visibility.Collapsed;
            });

            try
            {
                // These are set without a dispatcher call, and they reset the IP and domain search
                // options for the next review.
                SearchIPAddresses = false;
                SearchDomainNames = false;

                // Selects locked rules that have a replacement but no details, typically rules
                // loaded from the log. Without details they would never appear in the file → rules
                // map.
                var clears = LockedJsonSubstitutions
                    .Where(x => x.ReplacementValue != null && x.Details.Count == 0)
                    .ToList();

                foreach (var info in clears)
                {
                    // Runs one literal-search scan of the Collected folder per such rule, one
                    // after another, outside the shared lock.
                    var fullDetails = await PopulateJsonSubDetailsAsync(info.SensitiveInfo);
                    var obj = LockedJsonSubstitutions.FirstOrDefault(x => x.SensitiveInfo == info.SensitiveInfo);
                    if (obj != null)
                    {
                        // Only the details are copied. The locked rule keeps its own SensitiveInfo
                        // and replacement value.
                        obj.Details = fullDetails.Details;
                    }
                }

                // Passes the lifetime token directly, so disposal during approval cancels the
                // substitution and leads into the not-approved branch.
                var applied = await TryApplySubstitutionsAsync(_lifetimeCts.Token).ConfigureAwait(false);
                if (!applied)
                {
                    // Reached only when the lock could not be taken or the substitution was
                    // cancelled. The approve button is shown again so the user can retry.
                    ReviewPlaybackLog.NotApproved("NotApproved");
                    await UiThread.RunAsync(() =>
                    {
                        IsLoading = Visibility.Collapsed;
                        ShowApproveButton = Visibility.Visible;
                    });

                    return;
                }

                var dataInsightsPath = _scanDirectoryManager.CollectedBasePath;
                var reviewedBasePath = _scanDirectoryManager.ReviewedBasePath;

                _logger.LogInformation($"Moving data from Collected: {dataInsightsPath}");
                _logger.LogInformation($"Moving data to Reviewed: {reviewedBasePath}");

                // The reviewed move is best-effort (the upload flow continues
                // regardless), but entries left behind in Collected are named to
                // the user below.
                string? heldScans = null;
                try
                {
                    // Passes the files that are still unredacted after substitution, and then
                    // clears the list below whether or not the move succeeds.
                    ReviewMoveResult move = await _scanDirectoryManager.MoveReviewedScansAsync(dataInsightsPath, reviewedBasePath, null, _lifetimeCts.Token, _unredactedFiles).ConfigureAwait(false);

                    ReviewPlaybackLog.Approved(move, dataInsightsPath!);

                    // Entries that could not be moved remain in Collected. Their description is
                    // kept here so the warning dialog can list them after the completion state is
                    // shown.
                    if (move.LeftInCollected.Count > 0)
                    {
                        _logger.LogError(
                            "Approve: {Count} reviewed entries could not be moved to Reviewed and stay in Collected for the next Approve",
                            move.LeftInCollected.Count);
                        heldScans = move.DescribeHeldScans();
                    }
                }
                catch (Exception moveEx)
                {
                    // Any move failure is caught here, so the access-denied and I/O handlers below
                    // only see exceptions from the detail scans, UI updates, dialog or navigation.
                    _logger.LogError(moveEx, "Approve: moving reviewed data failed; continuing to Step 3");

                    ReviewPlaybackLog.NotApproved("MoveFailed");
                }

                // Reset for the next review.
                _unredactedFiles = Array.Empty<string>();

                // Shows the completion message and marks the upload step as current, on both the
                // clean and the partial-move paths.
                await UiThread.RunAsync(() =>
                {
                    CompletionMessageVisible = Visibility.Visible;
                    IsGridVisible = Visibility.Collapsed;
                    IsInstructionVisible = Visibility.Collapsed;
                    DataCollectFade = true;
                    DataReviewFade = true;
                    DataUploadFade = false;
                    ButtonEnabled = true;
                    IsLoading = Visibility.Collapsed;
                });

                // The warning is awaited before navigation, so the upload page opens only after
                // the user dismisses it.
                if (heldScans is not null)
                {
                    await _dialogService.ShowMessageBoxAsync(
                        heldScans,
                        "Approval Incomplete",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning,
                        420,
                        CancellationToken.None);
                }

                // Navigate to the upload step
                await OnCardClickAsync("DataUpload");
            }
            catch (UnauthorizedAccessException uEx)
            {
                // These three handlers restore the approve button before showing the dialog, so
                // the page is usable again once the dialog closes.
                _logger.LogError(uEx, "Access denied during move operation");

                ReviewPlaybackLog.NotApproved("AccessDenied");

                await UiThread.RunAsync(() =>
                {
                    IsLoading = Visibility.Collapsed;
                    ShowApproveButton = Visibility.Visible;
                });
                await _dialogService.ShowMessageBoxAsync(
                    "Access denied. Please close any open instances of files from the Collected folder and try again.",
                    "Access Denied",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    300,
                    CancellationToken.None);
            }
            catch (IOException ioEx)
            {
                _logger.LogError(ioEx, "I/O error during move operation");

                ReviewPlaybackLog.NotApproved("IOError");

                await UiThread.RunAsync(() =>
                {
                    IsLoading = Visibility.Collapsed;
                    ShowApproveButton = Visibility.Visible;
                });
                await _dialogService.ShowMessageBoxAsync(
                    "An I/O error occurred. Please ensure no files are open and try again.",
                    "I/O Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    300,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Unlike the two handlers above, this path records no playback entry.
                _logger.LogError(ex, "Unexpected error in DataApprovedAsync");

                await UiThread.RunAsync(() =>
                {
                    IsLoading = Visibility.Collapsed;
                    ShowApproveButton = Visibility.Visible;
                });
                await _dialogService.ShowMessageBoxAsync(
                    $"An unexpected error occurred: {ex.Message}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    300,
                    CancellationToken.None);
            }
        } // end DataApprovedAsync

        // Records which Collected entries the current review covers.
        private void CaptureReviewSnapshot(string collectedPath)
        {
            // Only I/O and access errors are swallowed. Any other exception escapes into
            // ScanFilesAsync's error handling and aborts that scan.
            try
            {
                _scanDirectoryManager.CaptureReviewSnapshot(collectedPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not record which Collected entries this review covers");
            }
        }

        /// <summary>
        /// Moves directory contents via the ScanDirectoryManager; throws if the move fails.
        /// </summary>
        private async Task MoveFilesAndDirectories(string sourceContainerPath, string destinationContainerPath)
        {
            // Turns a false result from the manager into an IOException, so callers handle a
            // failed move through the exception path.
            _logger.LogDebug("MoveFilesAndDirectories called - redirecting to simplified move");

            var success = await _scanDirectoryManager.MoveDirectoryContentsAsync(sourceContainerPath, destinationContainerPath);

            if (!success)
                throw new IOException("Move operation failed");
        }

        /// <summary>
        /// Runs a drill-down scan for a specific custom/search term and aggregates all details.
        /// </summary>
        public async Task<SensitiveInfoResult> PopulateJsonSubDetailsAsync(string customSearch)
        {
            // Takes neither the shared lock nor a UI thread. It can run alongside other operations
            // and can be cancelled by disposal.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);

            // Searches only for the exact literal. IP, domain and regex searches are switched off.
            var options = new ScanOptions(
                SearchIp: false,
                SearchDomain: false,
                CustomLiteral: customSearch,
                CustomRegex: null
            );

            var scanPath = _scanDirectoryManager.CollectedBasePath;
            // Scans the same Collected root as a full scan and wraps the results so the helper can
            // edit them in place.
            var aggregateResults = new ObservableCollection<SensitiveInfoResult>(
                await _orchestrator.ScanFolderAsync(scanPath, options, linkedCts.Token).ConfigureAwait(false));

            // Collapse duplicate dependent rows before flattening the details.
            SubstitutionMergeHelper.RemoveDuplicateDependencies(aggregateResults);

            var resultsForRow = new SensitiveInfoResult
            {
                SensitiveInfo = customSearch
            };

            var seen = new HashSet<(string FileName, int LineNumber)>();
            foreach (var vm in aggregateResults)
            {
                foreach (var det in vm.Details)
                {
                    if (seen.Add((det.FileName, det.LineNumber)))
                    {
                        resultsForRow.Details.Add(det);
                    }
                }
            }

            // The returned row carries only the term and its details; the caller copies just the
            // details onto the locked rule.
            return resultsForRow;
        }

        /// <summary>
        /// Rebuilds <see cref="SelectedSensitiveInfoDetails"/> from the currently selected row.
        /// </summary>
        private async Task UpdateSelectedSensitiveInfoDetailsAsync()
        {
            // Rebuilds the bound collection on the UI thread because SelectedSensitiveInfo can
            // change from a binding while this runs without being awaited.
            await UiThread.RunAsync(() =>
            {
                SelectedSensitiveInfoDetails.Clear();

                if (SelectedSensitiveInfo?.Details != null)
                {
                    foreach (var d in SelectedSensitiveInfo.Details)
                    {
                        // Guard against nulls from partial rows
                        var fullPath = string.IsNullOrEmpty(d.FileName) ? "<unknown>" : d.FileName;
                        // Shows only the last 50 characters of a path. An 80-character path shows
                        // its final 50 characters; shorter paths appear in full.
                        const int max = 50; // keep tail of long paths for readability
                        var trimmed = fullPath.Length > max ? fullPath[^max..] : fullPath;

                        // Copies into a new display detail, so trimming the file name for display
                        // does not alter the underlying result's details.
                        SelectedSensitiveInfoDetails.Add(new SensitiveInfoDetail
                        {
                            FileName = trimmed,
                            LineNumber = d.LineNumber,
                            Context = d.Context
                        });
                    }
                }

                // Raised after the rebuild because the property is computed from the collection
                // and has no change notification of its own.
                OnPropertyChanged(nameof(HasSelectedSensitiveInfoDetails));
            });
        }


        /// <summary>
        /// Handles the continue button click event from review to upload progression.
        /// </summary>
        private async Task ContinueButtonClickedAsync()
        {
            // Reveals the results grid and disables the buttons. It does not start a scan.
            await UiThread.RunAsync(() =>
            {
                IsGridVisible = Visibility.Visible;
                IsInstructionVisible = Visibility.Collapsed;
                DataCollectFade = true;
                ButtonEnabled = false;
            });
        }

        /// <summary>
        /// Clears all saved substitutions.
        /// </summary>
        private async Task ClearSubstitutionsAsync()
        {
            ThrowIfDisposed();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            var lockDisposable = await TryAcquireAsyncLockAsync("ClearSubstitutions", linkedCts.Token);
            if (lockDisposable is null) return;
            try
            {
                // The persisted log is cleared first. If that throws, the ledger and the in-memory
                // collections are left unchanged and an error dialog is shown.
                await _substitutionLogService.ClearAsync(linkedCts.Token).ConfigureAwait(false);
                // The substitution rules are gone, so the record of applied rules goes too.
                _redactionLedger.Clear();

                // The three collections are emptied on the dispatcher. HasScanBeenPerformed is not
                // reset, so UpdateUI keeps the current grid choice after a scan.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    LockedJsonSubstitutions.Clear();
                    _inMemorySubstitutions.Clear();
                    NewSubstitutionsTemp.Clear();
                    OnPropertyChanged(nameof(HasLockedJsonSubstitutions));
                    UpdateUI();
                });
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Clear substitutions operation was cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing substitutions");
                // Reports the failure to the user through the shared error dialog, which is
                // suppressed during disposal.
                await ShowOperationErrorAsync("Persistence Error", "clear saved substitutions", ex).ConfigureAwait(false);
            }
            finally
            {
                if (lockDisposable is not null)
                {
                    try
                    {
                        await lockDisposable.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Lock was already disposed, this is fine
                        _logger.LogDebug("Lock already disposed during clear cleanup");
                    }
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Sets every step and visibility flag at once. Only the constructor uses it, to set the
        /// initial page state.
        /// </summary>
        private void SetVisibility(
            Visibility gridVisibility,
            Visibility instructionVisibility,
            Visibility completionVisibility,
            bool dataCollectFade,
            bool dataReviewFade,
            bool dataUploadFade,
            bool buttonEnabled,
            Visibility isLoading,
            Visibility scanBarVisibility,
            Visibility showApproveButton)
        {
            IsGridVisible = gridVisibility;
            IsInstructionVisible = instructionVisibility;
            CompletionMessageVisible = completionVisibility;
            DataCollectFade = dataCollectFade;
            DataReviewFade = dataReviewFade;
            DataUploadFade = dataUploadFade;
            ButtonEnabled = buttonEnabled;
            IsLoading = isLoading;
            ScanBarVisibility = scanBarVisibility;
            ShowApproveButton = showApproveButton;
        }

        /// <summary>
        /// Updates visibilities to sync UI depending on whether results exist or not.
        /// </summary>
        private void UpdateUI()
        {
            // After a scan, the details grid always wins. Before a scan, the locked grid is shown
            // only if saved rules exist, so an empty log shows neither grid.
            if (HasScanBeenPerformed)
            {
                DisplayLockedGrid = Visibility.Collapsed;
                DisplayDetailsGrid = Visibility.Visible;
            }
            else
            {
                DisplayLockedGrid = LockedJsonSubstitutions.Any() ? Visibility.Visible : Visibility.Collapsed;
                DisplayDetailsGrid = Visibility.Collapsed;
            }

            // Bindings / dependent checks
            OnPropertyChanged(nameof(LockedJsonSubstitutions));
            // Re-raises the computed flags too, because callers replace or edit the underlying
            // collections without per-property notifications.
            OnPropertyChanged(nameof(DisplayLockedGrid));
            OnPropertyChanged(nameof(DisplayDetailsGrid));
            OnPropertyChanged(nameof(HasSensitiveInfoResults));
            OnPropertyChanged(nameof(ShowNoResultsPlaceholder));
            OnPropertyChanged(nameof(ShowScanningPlaceholder));
            OnPropertyChanged(nameof(HasSelectedSensitiveInfoDetails));
            OnPropertyChanged(nameof(HasLockedJsonSubstitutions));
        }

        /// <summary>
        /// Merge any edits from the current results (Replacement Values) into NewSubstitutionsTemp before save or scan.
        /// </summary>
        private void SyncEditsIntoTemp()
        {
            // Only rows with a non-blank replacement are merged. Rows left blank do not add or
            // change candidates.
            foreach (var row in SensitiveInfoResults.Where(r => !string.IsNullOrWhiteSpace(r.ReplacementValue)))
            {
                // Matches by exact, case-sensitive SensitiveInfo text. An existing candidate has
                // only its replacement value updated.
                var existing = NewSubstitutionsTemp.FirstOrDefault(x => x.SensitiveInfo == row.SensitiveInfo);
                if (existing is null)
                {
                    NewSubstitutionsTemp.Add(row);
                }
                else
                {
                    existing.ReplacementValue = row.ReplacementValue;
                }
            }
        }

        /// <summary>
        /// Saves the in-memory rules followed by the session candidates. Exceptions are not caught
        /// here, so callers log them.
        /// </summary>
        private async Task SaveSubstitutionsAsync()
        {
            ThrowIfDisposed();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            var lockDisposable = await TryAcquireAsyncLockAsync("SaveSubstitutions", linkedCts.Token);
            if (lockDisposable is null) return;
            try
            {
                _logger.LogInformation("Saving substitutions");
                // Concat does no de-duplication, so a rule present in both lists is passed to the
                // save call twice.
                var existing = _inMemorySubstitutions.Concat(NewSubstitutionsTemp);
                await _substitutionLogService.SaveAsync(existing.ToRecords(), linkedCts.Token).ConfigureAwait(false);
                _logger.LogInformation("Substitutions saved successfully");
            }
            finally
            {
                if (lockDisposable is not null)
                {
                    try
                    {
                        await lockDisposable.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Lock was already disposed, this is fine
                        _logger.LogDebug("Lock already disposed during save cleanup");
                    }
                }
            }
        }

        /// <summary>
        /// Shows an error dialog for a user-facing failure so the app never closes silently.
        /// </summary>
        private async Task ShowOperationErrorAsync(string title, string operation, Exception ex)
        {
            // Skips the dialog during or after disposal. Otherwise it builds a message from the
            // operation phrase and the exception text.
            if (_disposed || _disposing) return;
            var message = $"TeldeVia could not {operation}: {ex.Message}\n\nClose any other running instances and try again.";
            // Awaits twice: once for the dispatcher call that returns the dialog task, and once
            // for the dialog itself.
            await (await Application.Current.Dispatcher.InvokeAsync(() =>
                _dialogService.ShowMessageBoxAsync(
                    message,
                    title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    360,
                    CancellationToken.None))).ConfigureAwait(false);
        }

        #endregion

        #region IDisposable
        /// <summary>
        /// Order: cancel in-flight work, wait for initialization, attempt a final save, dispose the
        /// children, then dispose the lock and token source on the pool.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // The lease is held for the whole body, so a second concurrent caller waits and then
            // returns at the flag check.
            await using (await SemaphoreSlimHelpers.LeaseAsync(_disposalSemaphore).ConfigureAwait(false))
            {
                if (_disposed || _disposing) return;

                // Set before cancelling, so the guards in SafeInitializeAsync and
                // ShowOperationErrorAsync see disposal as soon as the token fires.
                _disposing = true;

                // Cancel first to signal any in-flight operations to abort
                try { _lifetimeCts?.Cancel(); }
                catch { }

                // Initialization is bounded by operations honoring cancellation
                if (_initialization.IsValueCreated)
                {
                    try
                    {
                        // Awaited only if initialization was ever started. Reading Value on an
                        // unstarted Lazy would start it.
                        await _initialization.Value.ConfigureAwait(false);
                    }
                    catch
                    {
                        // swallow - we're disposing anyway
                    }
                }

                // Final safety save under lock
                try
                {
                    // The final save goes through the normal lock path. A cancelled lock wait
                    // makes it return without saving, and any exception is logged.
                    if (!_disposed)
                    {
                        await SaveSubstitutionsAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to save substitutions during disposal");
                }

                // Dispose child view models (synchronously - they don't have async disposal)
                try { _cardActionsControlViewModel?.Dispose(); }
                catch { }

                // Each child is disposed in its own try, so a failure in one still lets the other
                // be disposed.
                try { _ongoingScansControlViewModel?.Dispose(); }
                catch { }

                // Offload sync disposal to background
                await Task.Run(() =>
                {
                    // Disposal of the lock and token source runs on the thread pool. Exceptions
                    // from either are swallowed.
                    try { _lock?.Dispose(); }
                    catch { }
                    try { _lifetimeCts?.Dispose(); }
                    catch { }
                }).ConfigureAwait(false);

                // Marked disposed only after cleanup, so dispatcher callbacks still pending before
                // this point can run.
                _disposed = true;
                GC.SuppressFinalize(this);
            }

            // Disposed outside the leased block, because the lease must be released before the
            // semaphore is disposed.
            try { _disposalSemaphore?.Dispose(); }
            catch { }
        }

        /// <summary>
        /// Cleans up synchronously right away: cancel and dispose the token source, dispose the
        /// children and the lock. Exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed || _disposing)
                return;

            // mark that we are starting disposal so other operations see it
            _disposing = true;

            // All five steps share one try, so an exception in an early step skips the remaining
            // disposals in this block.
            try
            {
                _lifetimeCts?.Cancel();
                _lifetimeCts?.Dispose();
                _cardActionsControlViewModel?.Dispose();
                _ongoingScansControlViewModel?.Dispose();
                _lock?.Dispose();
            }
            catch
            {
                // ignore best-effort cleanup - we don't want to throw from sync Dispose
            }

            // Fire-and-forget the async cleanup on a background thread to avoid
            // blocking the caller during shutdown.
            Task.Run(async () =>
            {
                // Runs DisposeAsync on the pool without waiting for it. Its exceptions are
                // swallowed here, and FireAndForgetSafeAsync observes the task.
                try
                {
                    await DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    // swallow exceptions - disposal must be best-effort
                }
            }).FireAndForgetSafeAsync();

            // Set immediately, so ThrowIfDisposed and the UI-thread guards treat the object as
            // disposed as soon as Dispose returns.
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        #endregion

        #region INavigationAware

        /// <summary>
        /// Returns the cached Initialization task, so the substitution log is loaded only on the
        /// first visit; later visits get the completed task.
        /// </summary>
        public Task OnNavigatedToAsync()
        {
            return Initialization;
        }

        /// <summary>
        /// Saves the current rules and candidates when leaving the page. Failures are only logged
        /// and do not block navigation.
        /// </summary>
        public async Task OnNavigatedFromAsync()
        {
            // Save any pending changes when navigating away from the DataReview page
            if (_disposed || _disposing)
                return;

            try
            {
                await SaveSubstitutionsAsync();
                _logger.LogInformation("Substitutions saved during navigation away from DataReview page");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save substitutions during navigation away from DataReview page");
            }
        }

        #endregion
    }
}
