/*
 * Boots the WPF process. The constructor registers embedded native loaders for DuckDB and SQLite,
 * creates a bootstrap Serilog logger, lets only the primary instance continue, creates the data
 * folders, hooks process-wide exception events and builds the host. OnStartup then starts the host
 * and waits up to 180 seconds for IAppInitState.InitializationComplete. OnExit stops and disposes
 * the host and may delete the local data root. Fatal paths from startup, the UI dispatcher and the
 * AppDomain all go through one FatalDialogGate, whose TryClaim decides whether a dialog is shown
 * and whose ExitStarted decides whether Shutdown(1) is still called.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.WPF.Services;
using TeldeVia.WPF.Services.Contracts;
using TeldeVia.WPF.Startup;

namespace TeldeVia.WPF
{
    public partial class App : Application
    {
        /// <summary>
        /// Null when the constructor returned early (secondary instance or folder failure) or
        /// AppHost.Create threw; every member that touches it checks for null first.
        /// </summary>
        private readonly IHost _host;
        private readonly int _processId = Environment.ProcessId;
        /// <summary>
        /// 32 hex digits with no hyphens ("N" format), attached to every event of the bootstrap
        /// logger and later to the host's enricher so all log lines of one launch can be grouped.
        /// </summary>
        private readonly string _startupSessionId = Guid.NewGuid().ToString("N");
        private readonly SingleInstanceGuard _singleInstanceGuard;
        /// <summary>
        /// Prevents subscribing the two static handlers twice and lets OnExit unsubscribe only what
        /// was subscribed.
        /// </summary>
        private bool _globalHandlersRegistered;
        /// <summary>
        /// Shared by the startup, dispatcher, AppDomain and exit paths so they coordinate who may
        /// show a fatal dialog and whether shutdown is still needed.
        /// </summary>
        private readonly FatalDialogGate _fatalDialogs = new();
        /// <summary>
        /// Started at construction, so SessionSeconds in the exit log covers the whole process
        /// lifetime including host creation.
        /// </summary>
        private readonly Stopwatch _sessionStopwatch = Stopwatch.StartNew();

        public App() {

            // Registered before any other setup; the results are kept so they can be reported once
            // a logger exists.
            var duckDbNativeLoaderRegistered = EmbeddedNativeLibraryLoader.TryRegisterDuckDb(typeof(App).Assembly);

            var sqliteNativeLoaderRegistered = EmbeddedNativeLibraryLoader.TryRegisterSqlite(typeof(App).Assembly);

            // Bootstrap logger used from here on; both sinks are wrapped by Redacted, and a line
            // looks like "[14:03:07 INF] text".
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.WithProperty("ProcessId", _processId)
                .Enrich.WithProperty("StartupSessionId", _startupSessionId)
                .WriteTo.Redacted(writeTo =>
                {
                    writeTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
                    writeTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
                })
                .CreateBootstrapLogger();

            // A missing loader is reported only when running as a single-file bundle, the case
            // these warnings describe.
            if (!duckDbNativeLoaderRegistered && EmbeddedNativeLibraryLoader.IsSingleFileBundle)
            {
                Log.Warning("DuckDB native loader was not registered in this single-file build; DuckDB-backed modules will fail.");
            }

            if (!sqliteNativeLoaderRegistered && EmbeddedNativeLibraryLoader.IsSingleFileBundle)
            {
                Log.Warning("SQLite native loader was not registered in this single-file build; SQLite will not load.");
            }

            // Runs before folders, handlers and host are set up: a secondary instance calls
            // Shutdown(0) and returns, leaving _host null so OnStartup does nothing.
            _singleInstanceGuard = SingleInstanceGuard.TryAcquire();
            if (!_singleInstanceGuard.IsPrimaryInstance)
            {
                Log.Information("Another TeldeVia WPF instance is already running; requesting activation and exiting.");
                Shutdown(0);
                return;
            }

            try
            {
                // Failure here is fatal; the dialog is shown directly because no host or global
                // handler exists yet.
                ApplicationPaths.EnsureRequiredDirectoriesExist();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Failed to create required application directories.");
                AppCloseTrigger.Record(AppCloseTrigger.StartupFailure);
                MessageBox.Show($"A critical error occurred while preparing the application folders:\n{ex.Message}", "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // Registered only after the instance and folder checks pass, so an exiting secondary
            // instance never subscribes.
            RegisterGlobalExceptionHandlers();

            try
            {
                // Any throw here, including a missing embedded configuration resource, leaves
                // _host null and ends the process with exit code 1.
                _host = AppHost.Create(Environment.GetCommandLineArgs());
                InitializeStartupLoggingContext();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Host creation failed.");
                AppCloseTrigger.Record(AppCloseTrigger.StartupFailure);
                MessageBox.Show($"A critical error occurred during application startup:\n{ex.Message}", "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when Current is not this App, the host was never
        /// created, or T is not registered.
        /// </summary>
        public static T? GetService<T>() where T : class
        {
            return (Current as App)?._host?.Services.GetService<T>();
        }

        /// <summary>
        /// Get required service. Throws InvalidOperationException if host is not initialized.
        /// </summary>
        /// <typeparam name="T">Service type</typeparam>
        /// <returns>Service instance</returns>
        public static T GetRequiredService<T>() where T : class
        {
            var host = (Current as App)?._host;
            if (host == null)
                throw new InvalidOperationException("Host is not initialized yet. Call after Application.Startup.");

            return host.Services.GetRequiredService<T>();
        }

        /// <summary>
        /// Event handler declared async void, so every exception is caught inside; one that escaped
        /// would surface on the dispatcher rather than reach a caller.
        /// </summary>
        private async void OnStartup(object sender, StartupEventArgs e)
        {
            var startupStopwatch = Stopwatch.StartNew();
            // Nothing to start when the constructor exited early.
            if (_host is null) return;

            try
            {

                Log.Information("Startup session initialized. ProcessId={ProcessId} StartupSessionId={StartupSessionId}",
                    _processId,
                    _startupSessionId);
                // Starts the hosted services; completion of initialization is awaited separately
                // below through IAppInitState.
                await _host.StartAsync();

                var initState = _host.Services.GetRequiredService<IAppInitState>();

                try
                {
                    // WhenAny returns whichever task finishes first and does not throw, so a
                    // faulted initialization is seen only by the await below. Example: if
                    // initialization completes at 40 s startup continues; if it is still running
                    // at 180 s the delay wins and the app closes.
                    var initCompletedTask = await Task.WhenAny(
                        initState.InitializationComplete,
                        Task.Delay(TimeSpan.FromSeconds(180)));

                    if (!ReferenceEquals(initCompletedTask, initState.InitializationComplete))
                    {
                        Log.Error("Initialization timed out after 180 seconds.");
                        AppCloseTrigger.Record(AppCloseTrigger.StartupTimeout);
                        ShowFatalDialogAndShutdown("Startup timed out. Please check logs.", "Startup Error");
                        return;
                    }

                    // Rethrows a fault or cancellation of initialization into the inner catch,
                    // which records StartupFailure rather than StartupTimeout.
                    await initState.InitializationComplete;
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Critical initialization failed.");
                    AppCloseTrigger.Record(AppCloseTrigger.StartupFailure);
                    ShowFatalDialogAndShutdown($"Initialization failed: {ex.Message}", "Startup Error");
                    return;
                }

                startupStopwatch.Stop();
                Log.Information("Application started successfully in {ElapsedMilliseconds}ms ({ElapsedSeconds:F2}s)",
                    startupStopwatch.ElapsedMilliseconds,
                    startupStopwatch.Elapsed.TotalSeconds);
            }
            catch (Exception ex)
            {
                // Reached for failures outside the initialization wait, such as StartAsync
                // throwing.
                Log.Error(ex, "An error occurred during startup.");
                AppCloseTrigger.Record(AppCloseTrigger.StartupFailure);
                ShowFatalDialogAndShutdown($"An error occurred during startup: {ex.Message}", "Startup Error");
            }
        }

        /// <summary>
        /// Used by every startup failure path; when TryClaim refuses, nothing is shown and no
        /// shutdown is requested from here.
        /// </summary>
        private void ShowFatalDialogAndShutdown(string message, string title)
        {
            if (!_fatalDialogs.TryClaim())
            {
                Log.Warning("{DialogTitle} was not shown: the application is already closing or showing an error.", title);
                return;
            }

            try
            {
                // Records the dialog's text before it is shown; the return value is discarded.
                _ = UserVisibleLog.Write("dialog", title, message, "Error", "OK");
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // In finally so a throwing MessageBox still ends the app; skipped once exit has
                // started.
                if (!_fatalDialogs.ExitStarted)
                {
                    Shutdown(1);
                }
            }
        }

        /// <summary>
        /// Copies the session id into the host's context enricher so host-configured logging
        /// carries the same StartupSessionId as the bootstrap logger; without a host or enricher it
        /// does nothing.
        /// </summary>
        private void InitializeStartupLoggingContext()
        {
            if (_host is null)
            {
                return;
            }

            var enricher = _host.Services.GetService<IApplicationContextEnricher>();
            if (enricher is null)
            {
                return;
            }

            enricher.SetProperty("StartupSessionId", _startupSessionId);
        }

        /// <summary>
        /// Order matters: the gate learns exit began first, the host is stopped and then disposed
        /// even if stopping failed, and logging is closed before any data deletion.
        /// </summary>
        private void OnExit(object sender, ExitEventArgs e)
        {
            string? localDataRootToDelete = null;
            _fatalDialogs.BeginExit();
            // StartupFinished is false for any exit before initialization succeeded, including
            // timeouts; SessionSeconds is rounded to one decimal, e.g. 12.345 s logs as 12.3.
            Log.Information(
                "Application exiting. ExitCode={ExitCode} StartupFinished={StartupFinished} CloseTrigger={CloseTrigger} SessionSeconds={SessionSeconds}",
                e.ApplicationExitCode,
                IsStartupFinished(GetInitState()),
                AppCloseTrigger.Current,
                Math.Round(_sessionStopwatch.Elapsed.TotalSeconds, 1));
            try
            {

                if (_host is not null)
                {
                    // StopAsync gets at most 5 seconds, and the wait is synchronous so the host
                    // has stopped before the handler moves on.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    _host.StopAsync(cts.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Host.StopAsync failed during shutdown.");
            }
            finally
            {
                // Read before disposal because the request is held by a host service that cannot
                // be resolved once the provider is disposed.
                localDataRootToDelete = TakeLocalDataDeletionRequest();
                var hostDisposalException = DisposeHostForExit(_host);
                if (hostDisposalException is not null)
                {
                    Log.Warning(hostDisposalException, "Host disposal failed during shutdown; continuing with exit");
                }

                // Without a deletion request the instance guard is released here; with one it is
                // held until the deletion below finishes, so this process stays the primary
                // instance while the folder is removed.
                if (localDataRootToDelete is null)
                {
                    _singleInstanceGuard?.Dispose();
                }
                UnregisterGlobalExceptionHandlers();
                // Anything after this point, including deletion failures, is reported only through
                // a dialog.
                Log.CloseAndFlush();
            }

            if (localDataRootToDelete is not null)
            {
                try
                {
                    DeleteLocalDataRootAfterExit(localDataRootToDelete);
                }
                finally
                {
                    // In finally so the guard is released even if deletion throws.
                    _singleInstanceGuard?.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing so the caller can log it and still unregister
        /// handlers and flush logs; a null host gives null.
        /// </summary>
        internal static Exception? DisposeHostForExit(IHost? host)
        {
            try
            {
                host?.Dispose();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// True only when initialization ran to completion; a null state or a running, faulted or
        /// cancelled task gives false.
        /// </summary>
        internal static bool IsStartupFinished(IAppInitState? initState)
        {
            return initState?.InitializationComplete.IsCompletedSuccessfully == true;
        }

        /// <summary>
        /// Any resolution error yields null so the exit log line is still written.
        /// </summary>
        private IAppInitState? GetInitState()
        {
            try
            {
                return _host?.Services.GetService<IAppInitState>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only WpfApplicationLifetimeService can carry the request; another implementation logs a
        /// warning, and a missing service or a lookup error yields null, meaning nothing is
        /// deleted.
        /// </summary>
        private string? TakeLocalDataDeletionRequest()
        {
            try
            {
                switch (_host?.Services.GetService<IApplicationLifetimeService>())
                {
                    case WpfApplicationLifetimeService service:
                        return service.TakeLocalDataDeletionRequest();
                    case { } service:
                        Log.Warning("Application lifetime service {LifetimeType} cannot carry a local data deletion request; no data will be deleted at exit", service.GetType().FullName);
                        return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read the local data deletion request during exit; no data will be deleted");
                return null;
            }
        }

        /// <summary>
        /// Deleted and AlreadyAbsent are silent; UnsafePath shows an error box, and any other
        /// status shows a warning asking the user to delete the folder manually.
        /// </summary>
        private static void DeleteLocalDataRootAfterExit(string dataRoot)
        {
            var result = LocalDataRootDeletion.Delete(dataRoot);
            if (result is LocalDataRootDeletionStatus.Deleted or LocalDataRootDeletionStatus.AlreadyAbsent)
            {
                return;
            }

            var message = result is LocalDataRootDeletionStatus.UnsafePath
                ? $"TeldeVia stopped deleting local data because this folder is not a safe location to delete:\n{dataRoot}"
                : $"TeldeVia closed, but some local data could not be deleted:\n{dataRoot}\n\nFiles may still be open in another program, be read-only, or need permissions you do not have. Close programs using this folder, check its permissions, then delete it manually.";
            try
            {
                // An InvalidOperationException from showing the box is ignored so exit still
                // completes.
                MessageBox.Show(
                    message,
                    "Delete All Local TeldeVia Data",
                    MessageBoxButton.OK,
                    result == LocalDataRootDeletionStatus.UnsafePath ? MessageBoxImage.Error : MessageBoxImage.Warning);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Cancellations, including aggregates made only of them, are logged and swallowed so the
        /// app keeps running; everything else is handled as fatal, with the network check adding
        /// only a warning.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (IsNonFatalException(e.Exception))
            {
                Log.Warning(e.Exception, "Non-fatal exception on UI thread swallowed by global handler.");
                e.Handled = true;
                return;
            }

            if (IsRecoverableNetworkException(e.Exception))
            {
                Log.Warning(e.Exception, "Recoverable network exception occurred");
            }

            // Recorded before the gate check so the close trigger reflects the crash even when no
            // dialog is shown.
            AppCloseTrigger.Record(AppCloseTrigger.UnhandledException);
            if (!_fatalDialogs.TryClaim())
            {
                Log.Fatal(e.Exception, "Unhandled UI exception while the application is closing or already showing an error.");
                e.Handled = true;
                return;
            }

            // Marked handled so WPF does not terminate the process itself; the app closes through
            // Shutdown(1) instead.
            e.Handled = true;

            try
            {
                Log.Fatal(e.Exception, "An unhandled exception occurred on the UI thread");

                // Logged with @ so Serilog destructures the anonymous object into separate
                // properties.
                var envInfo = new
                {
                    OSVersion = Environment.OSVersion.ToString(),
                    DotNetVersion = Environment.Version.ToString(),
                    Culture = CultureInfo.CurrentCulture.Name,
                    AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown",
                    UserName = Environment.UserName,
                    MachineName = Environment.MachineName
                };
                Log.Fatal("Environment information: {@EnvironmentInfo}", envInfo);

                // Flatten unwraps nested aggregates so each leaf exception is logged separately;
                // for other exceptions only the first inner level is logged.
                if (e.Exception is AggregateException aggrEx)
                {
                    foreach (var innerEx in aggrEx.Flatten().InnerExceptions)
                    {
                        Log.Fatal(innerEx, "Inner exception: {Message}", innerEx.Message);
                    }
                }
                else if (e.Exception.InnerException != null)
                {
                    Log.Fatal(e.Exception.InnerException, "Inner exception: {Message}", e.Exception.InnerException.Message);
                }

                var message = $"An unexpected error occurred: {e.Exception.Message}\n\nThe application will close now. Please check the logs for more details.";
                _ = UserVisibleLog.Write("dialog", "Unexpected Error", message, "Error", "OK");
                MessageBox.Show(message, "Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error); 
            }
            finally
            {
                if (!_fatalDialogs.ExitStarted)
                {
                    Shutdown(1);
                }
            }
        }

        /// <summary>
        /// True for any cancellation, an HTTP 408, 502, 503 or 504 status, a listed socket error on
        /// its own or inside an HttpRequestException, or an IOException inside one. Example: an
        /// HttpRequestException with status 500 and no inner exception gives false.
        /// </summary>
        private static bool IsRecoverableNetworkException(Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                return true;
            }

            if (ex is HttpRequestException httpEx)
            {
                if (httpEx.StatusCode.HasValue &&
                    (httpEx.StatusCode.Value == HttpStatusCode.RequestTimeout ||
                     httpEx.StatusCode.Value == HttpStatusCode.BadGateway ||
                     httpEx.StatusCode.Value == HttpStatusCode.ServiceUnavailable ||
                     httpEx.StatusCode.Value == HttpStatusCode.GatewayTimeout))
                {
                    return true;
                }

                if (httpEx.InnerException is SocketException socketEx)
                {
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.NetworkDown:
                        case SocketError.NetworkUnreachable:
                        case SocketError.ConnectionAborted:
                        case SocketError.ConnectionReset:
                        case SocketError.TimedOut:
                        case SocketError.HostDown:
                        case SocketError.HostUnreachable:
                            return true;
                    }
                }

                if (httpEx.InnerException is IOException)
                {
                    return true;
                }
            }

            if (ex is SocketException socketException)
            {
                switch (socketException.SocketErrorCode)
                {
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                    case SocketError.TimedOut:
                    case SocketError.HostDown:
                    case SocketError.HostUnreachable:
                        return true;
                }
            }

            // Recursive: all flattened inner exceptions must qualify, so one TimedOut socket error
            // plus one InvalidOperationException gives false; an aggregate with no inner
            // exceptions gives true, as All does on an empty sequence.
            if (ex is AggregateException aggregateEx)
            {
                return aggregateEx.Flatten().InnerExceptions.All(IsRecoverableNetworkException);
            }

            return false;
        }

        /// <summary>
        /// Only cancellations count as non-fatal; an UnauthorizedAccessException with the
        /// file-in-use text is classed fatal like every other exception, and an aggregate qualifies
        /// only if all its flattened leaves do.
        /// </summary>
        private static bool IsNonFatalException(Exception exception)
        {
            return exception switch
            {
                TaskCanceledException => true,
                OperationCanceledException => true,
                UnauthorizedAccessException unauth when unauth.Message?.Contains("The process cannot access the file", StringComparison.OrdinalIgnoreCase) == true => false,
                AggregateException aggr => aggr.Flatten().InnerExceptions.All(IsNonFatalException),
                _ => false
            };
        }

        private void RegisterGlobalExceptionHandlers()
        {
            if (_globalHandlersRegistered)
                return;

            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            _globalHandlersRegistered = true;
        }

        /// <summary>
        /// Errors while unsubscribing are ignored and the flag is cleared regardless, since this
        /// runs inside OnExit's finally block.
        /// </summary>
        private void UnregisterGlobalExceptionHandlers()
        {
            if (!_globalHandlersRegistered)
                return;

            try
            {
                TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            }
            catch
            {

            }
            finally
            {
                _globalHandlersRegistered = false;
            }
        }

        /// <summary>
        /// Cancelled network operations are logged at Warning and other faults at Error; either way
        /// SetObserved marks the exception observed and the app keeps running.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (UnobservedTaskExceptionClassifier.IsCancelledNetworkOperation(e.Exception))
                {
                    Log.Warning(e.Exception, "Unobserved cancelled network operation (aborted after a timeout or cancel). Observing and continuing.");
                }
                else
                {
                    Log.Error(e.Exception, "Unobserved task exception (background task fault). Observing and continuing.");
                }

                e.SetObserved();
            }
            catch (Exception ex)
            {

                // Logging failures are swallowed so this handler never throws.
                try { Log.Fatal(ex, "Exception in UnobservedTaskException handler"); } catch { }
            }
        }

        /// <summary>
        /// When IsTerminating is set, only the fatal log is written and the log is flushed because
        /// the process is ending; otherwise a dialog and Shutdown(1) are queued on the UI
        /// dispatcher and flushing is left to OnExit.
        /// </summary>
        private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            var shutdownScheduled = false;
            try
            {
                // ExceptionObject need not be an Exception; then ex is null and the dialog message
                // shows no text.
                var ex = e.ExceptionObject as Exception;
                Log.Fatal(ex, "AppDomain unhandled exception. IsTerminating={IsTerminating}", e.IsTerminating);

                if (e.IsTerminating)
                {
                    return;
                }

                try
                {
                    AppCloseTrigger.Record(AppCloseTrigger.UnhandledException);
                    var disp = Application.Current?.Dispatcher;
                    // Not queued without a dispatcher, while the dispatcher is shutting down, or
                    // after exit began; shutdownScheduled then stays false and the finally block
                    // flushes the log.
                    if (disp is not null && !disp.HasShutdownStarted && !_fatalDialogs.ExitStarted)
                    {
                        disp.BeginInvoke(() =>
                        {
                            // The gate is checked when the queued work runs on the UI thread, not
                            // when it is queued, so a dialog claimed in between takes precedence.
                            if (!_fatalDialogs.TryClaim())
                            {
                                return;
                            }
                            try
                            {
                                var message = $"A critical error occurred: {ex?.Message}\n\nThe application may be unstable and will exit. Please check the logs.";
                                _ = UserVisibleLog.Write("dialog", "Critical Error", message, "Error", "OK");
                                MessageBox.Show(message, "Critical Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                if (!_fatalDialogs.ExitStarted)
                                {
                                    try { Shutdown(1); } catch { }
                                }
                            }
                        });
                        shutdownScheduled = true;
                    }
                }
                catch
                {

                }
            }
            catch (Exception inner)
            {

                try { Log.Fatal(inner, "Exception thrown while handling AppDomain.UnhandledException"); } catch { }
            }
            finally
            {

                if (!shutdownScheduled)
                {
                    try { Log.CloseAndFlush(); } catch { } 
                }
            }
        }
    }
}
