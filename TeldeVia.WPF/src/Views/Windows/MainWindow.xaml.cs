using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Wpf.Ui;
using Wpf.Ui.Controls;
using TeldeVia.WPF.Services.Contracts;
using LicenseFileData = TeldeVia.Core.Models.Keygen.LicenseFileData;
using NavigateToPageMessage = TeldeVia.Core.Models.NavigateToPageMessage;
using DataCollectPage = TeldeVia.WPF.Views.Pages.DataCollectPage;
using LicensingPage = TeldeVia.WPF.Views.Pages.LicensingPage;
using ValidationCode = TeldeVia.Core.Models.Keygen.ValidationCode;
using TeldeVia.WPF.ViewModels.Windows;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services.Keygen;
using TeldeVia.Core.Utils;
using TeldeVia.WPF.Startup;
using TeldeVia.WPF.Services;

namespace TeldeVia.WPF.Views.Windows;

public partial class MainWindow : IWindow, IDisposable
{
    // ViewModel
    public MainWindowViewModel ViewModel { get; }

    // Services

    private readonly IMessenger _messenger;
    private readonly ILogger<MainWindow> _logger;

    private readonly ILicenseFileDataRepository _licenseFileDataRepository;
    private readonly IWindowPlacementService _windowPlacementService;
    private readonly IApplicationContextEnricher _applicationContextEnricher;
    private readonly ISnackbarService _snackbarService;
    // Present only when the main window participates in graceful quit. It asks
    // before closes that must stop running scans and pauses Windows restart or
    // shutdown long enough to stop them, but the window-only constructor used
    // by tests still builds without it.
    private readonly ScanExitCoordinator? _scanExitCoordinator;
    // Saved because Application.Current is already null by the time the
    // Closed handler runs.
    private System.Windows.Application? _sessionEndingApplication;

    private IDisposable? _currentDisposablePage;

    private bool _disposed;

    private readonly Task? _initializationTask;

    private const double WidthThreshold = 1000;

    public MainWindow(
        MainWindowViewModel viewModel,
        INavigationService navigationService,
        IServiceProvider serviceProvider,
        ISnackbarService snackbarService,
        IContentDialogService contentDialogService,
        ILicenseManager licenseManager,
        ILicenseFileDataRepository licenseFileDataRepository,
        IMessenger messenger,
        ILogger<MainWindow> logger,
        IWindowPlacementService windowPlacementService,
        IApplicationContextEnricher applicationContextEnricher,
        ScanExitCoordinator? scanExitCoordinator = null
    )
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        // Let a second launch hand its --log.* request to this (visible)
        // window instead of opening a duplicate.
        SingleInstanceGuard.RegisterActivationHandler(this);

        _logger = logger;
        _snackbarService = snackbarService;
        _scanExitCoordinator = scanExitCoordinator;
        _applicationContextEnricher = applicationContextEnricher;

        _licenseFileDataRepository = licenseFileDataRepository;

        // Initialize window manager


        _windowPlacementService = windowPlacementService;

        _messenger = messenger;
        // Registered before navigation is wired, so a request that arrives early is still picked
        // up; the handler itself defers to the dispatcher and to NavigationView.Loaded when
        // needed.
        _messenger.Register<NavigateToPageMessage>(this, OnNavigateToPageMessageReceived);

        ConfigureWindowSize();

        // --- UI and navigation setup here ---

        snackbarService.SetSnackbarPresenter(SnackbarPresenter);
        navigationService.SetNavigationControl(NavigationView);
        contentDialogService.SetDialogHost(RootContentDialog);
        NavigationView.SetServiceProvider(serviceProvider);
        NavigationView.Navigated += OnNavigationViewNavigated;



        // Started before Loaded handlers are attached; InitializeAsync covers both orders by
        // checking NavigationView.IsLoaded and otherwise waiting for its Loaded event.
        _initializationTask = InitializeAsync();

        Loaded += (_, _) => { _windowPlacementService.ConfigureWindowSize(this); };

        DpiChanged += MainWindow_OnDpiChanged;
        LocationChanged += MainWindow_LocationChanged;
        Closed += OnMainWindowClosed;

        if (_scanExitCoordinator is not null)
        {
            Closing += OnMainWindowClosing;
            // Captured while Application.Current is still set, because DetachSessionEnding needs
            // the same instance after Application.Current has gone null.
            _sessionEndingApplication = Application.Current;
            if (_sessionEndingApplication is not null)
                _sessionEndingApplication.SessionEnding += OnSessionEnding;
        }
    }

    // Every close path — the title-bar close button, the taskbar, Alt+F4,
    // View > Exit — runs this. The window is cancelled and a page-hosted
    // dialog asks, so running scans are never stopped without confirmation;
    // the real close reruns once they have stopped.
    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_scanExitCoordinator is null)
            return;

        ScanCloseRequest request;
        try
        {
            request = _scanExitCoordinator.BeginCloseRequest();
        }
        catch (Exception ex)
        {
            // Detection must never fail the close; closing normally still beats hanging open.
            _logger.LogError(ex, "Checking for running scans before closing failed.");
            return;
        }

        if (!request.ShouldCancelClose)
            return;

        // Cancel now so the window stays up while the dialog is open, then
        // finish the close from a follow-up continuation once the scans stop.
        //
        // The dialog is shown from a continuation that has yielded back to the
        // dispatcher — not from this Closing callback. A confirm dialog starts
        // its own dispatcher frame, and WPF documents that closing a window
        // while a secondary dispatcher loop is running can terminate the thread
        // with an unhandled InvalidOperationException, which here ended the
        // process mid-close. Letting this callback return first means no
        // dispatcher frame is running when the close is cancelled.
        e.Cancel = true;
        // A null prompt means there is nothing to ask, so the close stays cancelled and the window
        // stays open.
        var prompt = request.Prompt;
        if (prompt is not null)
            _ = ConfirmStopAndCloseAsync(prompt).FireAndForgetSafeAsync(_logger, "Closing while scans run failed");
    }

    // Asks whether to stop the running scans and, on confirmation, closes once
    // they have stopped. Declining leaves the window exactly as it was. If the
    // confirmation dialog itself cannot be shown, the window stays up rather
    // than going away without making that choice.
    private async Task ConfirmStopAndCloseAsync(ScanExitPrompt prompt)
    {
        // Yields so the Closing callback returns before any dialog starts its own dispatcher
        // frame.
        await Task.Yield();

        // Only reached from OnMainWindowClosing, which returns early when the coordinator is null.
        var coordinator = _scanExitCoordinator!;
        bool confirmed;
        try
        {
            confirmed = await coordinator.ConfirmExitAsync(prompt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The prompt about running scans could not be shown; the window stays open.");
            return;
        }

        if (!confirmed)
            return;

        // A snackbar is transient UI: it shows while the scans stop and clears
        // itself after the stop timeout.
        var result = await coordinator.StopActiveScansAsync(
            ScanExitCoordinator.DefaultStopTimeout,
            ShowStoppingNotice);
        _logger.LogInformation(
            "Closing after stopping {Stopped} scan(s); {StillRunning} had not finished.",
            result.StoppedCount,
            result.StillRunningCount);

        // Runs Closing again; with the scans stopped, BeginCloseRequest is expected not to cancel,
        // so the close goes through.
        Close();
    }

    private void ShowStoppingNotice(string message)
    {
        // Logged the same moment the snackbar appears, so the notice lands in
        // the file log and the UI Logs page before the close lifecycle flushes.
        UserVisibleLog.Write(
            source: "notice",
            message: "Stopping scans",
            body: message,
            severity: "Information");
        _snackbarService.Show(
            "Stopping scans",
            message,
            ControlAppearance.Info,
            new SymbolIcon(SymbolRegular.Stop16),
            ScanExitCoordinator.DefaultStopTimeout);
    }

    // Windows is shutting down or signing out. Running scans are told to stop
    // without waiting for them to finish.
    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        AppCloseTrigger.Record(AppCloseTrigger.SessionEnding);
        try
        {
            // Zero is logged when no coordinator is present; nothing waits here, because Windows
            // gives the session only limited time to end.
            var stopped = _scanExitCoordinator?.StopActiveScansWithoutWaiting() ?? 0;
            _logger.LogInformation(
                "Windows is ending the session ({Reason}); stopped {Count} running scan(s).",
                e.ReasonSessionEnding,
                stopped);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stopping running scans at session end failed.");
        }
    }

    private void ConfigureWindowSize()
    {
        _windowPlacementService.ConfigureWindowSize(this);
    }

    private void MainWindow_OnDpiChanged(object sender, DpiChangedEventArgs e)
    {
        // DpiChanged is routed, so events raised by child elements are ignored and only the
        // window's own change reapplies placement.
        if (Equals(e.OriginalSource, this))
        {
            _windowPlacementService.ConfigureWindowSize(this);
        }
    }

    private void MainWindow_LocationChanged(object? sender, EventArgs e)
    {
        _windowPlacementService.HandleLocationChanged(this);
    }

    private void NavigationViewOnLoaded(object sender, RoutedEventArgs e)
    {
        NavigationView.Navigate(typeof(DataCollectPage));
    }

    private async Task InitializeAsync()
    {
        try
        {
            var licenseFileData = await _licenseFileDataRepository.GetLicenseFileDataAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A null result, any type other than LicenseFileData, or any ValidationCode other
                // than OK sends the user to licensing.
                if (licenseFileData is not LicenseFileData { ValidationCode: ValidationCode.VALID })
                {
                    if (NavigationView.IsLoaded)
                    {
                        NavigationView.Navigate(typeof(LicensingPage));
                    }
                    else
                    {
                        NavigationView.Loaded += (_, _) => NavigationView.Navigate(typeof(LicensingPage));
                    }
                }
                else
                {
                    if (NavigationView.IsLoaded)
                    {
                        NavigationView.Navigate(typeof(DataCollectPage));
                    }
                    else
                    {
                        NavigationView.Loaded += (_, _) =>
                            NavigationView.Navigate(typeof(DataCollectPage));
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure while reading the licence is treated like an invalid licence, so the app
            // never opens the collection page without a checked licence.
            _logger.LogError(ex, "MainWindow: Initialization failed.");

            // Ensure the LicensingPage navigation is posted on the UI thread

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (NavigationView.IsLoaded)
                {
                    NavigationView.Navigate(typeof(LicensingPage));
                }
                else
                {
                    NavigationView.Loaded += (_, _) => NavigationView.Navigate(typeof(LicensingPage));
                }
            });
        }
    }

    private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        try
        {
            if (e.WidthChanged)
            {
                // For example, at 999 device-independent pixels wide the pane closes and its
                // length becomes 0; at 1000 it opens at 200.
                NavigationView.IsPaneOpen = ActualWidth >= WidthThreshold;
                NavigationView.OpenPaneLength = NavigationView.IsPaneOpen ? 200 : 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error handling size change: " + ex.Message);
        }
    }

    private void OnNavigationSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not NavigationView navigationView)
        {
            return;
        }

        // The header is hidden only on the collection page, and shown when nothing is selected.
        NavigationView.HeaderVisibility = navigationView.SelectedItem?.TargetPageType != typeof(DataCollectPage)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnNavigateToPageMessageReceived(object recipient, NavigateToPageMessage message)
    {
        // Use message.Value as page type name or found by convention

        var pageTypeName = $"TeldeVia.WPF.Views.Pages.{message.Value}";
        // The message value must be a bare type name in the TeldeVia.WPF.Views.Pages namespace of
        // this assembly; any other value is logged and the navigation is dropped.
        var pageType = System.Reflection.Assembly
            .GetExecutingAssembly()
            .GetType(pageTypeName);
        if (pageType is not null)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (NavigationView.IsLoaded)
                {
                    NavigationView.Navigate(pageType);
                }
                else
                {
                    NavigationView.Loaded += (_, _) => NavigationView.Navigate(pageType);
                }
            });
        }
        else
        {
            _logger.LogError($"MainWindow:Page type not found for message value: {message.Value}");
        }
    }

    private void OnNavigationViewNavigated(object sender, NavigatedEventArgs e)
    {
        // Record every page moved to in the UI log ring too, so a user report
        // carries the tabs that were visited, not only the errors.
        UserVisibleLog.Navigated(e.Page?.GetType().Name ?? string.Empty);
        try
        {
            // Dispose previous page if it is disposable

            _currentDisposablePage?.Dispose();

            // Cleared before the new page is checked, so a page that is not disposable is never
            // left tracked as the current one.
            _currentDisposablePage = null;

            // Track current page if it is disposable

            if (e.Page is IDisposable disposablePage)
            {
                _currentDisposablePage = disposablePage;
                _logger.LogDebug("Tracking disposable page: {PageType}", disposablePage.GetType().Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Page-disposal tracking failed");
        }
    }

    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        // The call-site stamp for the afterlog: scan rows still mid-playback
        // cannot wait out their reveal animation once the process is tearing
        // down, so their held remainder goes in now, with the reason.
        AppCloseTrigger.Record(AppCloseTrigger.WindowClose);
        // Runs before the scans are stopped, so rows still playing back are written out before
        // anything else is torn down.
        ScanRowPlaybackLog.FinishAllWaiting();
        // Reached on every normal close, including the Closing flow above once
        // the scans have stopped. Also stops anything that somehow remains.
        try
        {
            _scanExitCoordinator?.StopActiveScansWithoutWaiting();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stopping running scans after the window closed failed.");
        }

        DetachSessionEnding();
        // The field is not cleared here; Dispose clears it after disposing again, so pages must
        // tolerate Dispose being called twice.
        _currentDisposablePage?.Dispose();
    }

    // Application.SessionEnding outlives this window. A window that has been
    // created and closed more than once — the host builder does exactly that
    // once per process after a tray-driven restart — must not leave its own
    // closed copy subscribed to it.
    private void DetachSessionEnding()
    {
        // Application.Current is null by the time Closed runs, so the handle
        // saved at subscription time is used. Its dispatcher is checked first:
        // a stray Closed event from another thread frees the subscription
        // rather than tripping the dispatcher's thread-affinity assertion.
        var application = _sessionEndingApplication;
        // When called from another thread the handle is kept, so a later call on the dispatcher
        // thread can still detach it.
        if (application is not null && application.Dispatcher.CheckAccess())
        {
            application.SessionEnding -= OnSessionEnding;
            _sessionEndingApplication = null;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Dispose managed resources
                _currentDisposablePage?.Dispose();

                _currentDisposablePage = null;

                _messenger.Unregister<NavigateToPageMessage>(this);

                NavigationView.Navigated -= OnNavigationViewNavigated;
                DpiChanged -= MainWindow_OnDpiChanged;
                LocationChanged -= MainWindow_LocationChanged;
                Closed -= OnMainWindowClosed;
                // Removing a handler that was never added does nothing, so this is fine when there
                // is no coordinator.
                Closing -= OnMainWindowClosing;
                DetachSessionEnding();
            }
            // Set even when disposing is false, so a later Dispose(true) does not unsubscribe
            // anything.
            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // Explicit interface implementation to forward the Loaded event to the underlying FluentWindow
    event RoutedEventHandler IWindow.Loaded
    {
        add
        {
            // Forwards to the FluentWindow's own Loaded event, so handlers attached through
            // IWindow fire when the window loads.
            base.Loaded += value;
        }
        remove
        {
            base.Loaded -= value;
        }
    }

    // Explicit interface implementation to forward the Show method to the underlying window
    void IWindow.Show() => base.Show();

}
