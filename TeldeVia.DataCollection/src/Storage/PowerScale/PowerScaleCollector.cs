/*
 * Runs one PowerScale scan from start to end, tracking it as a ScanTask in the scan manager and
 * reporting coarse stages through an optional ScanProgress reporter. In performance-only mode it
 * connects first and hands the engine's HTTP client to the performance collector. Otherwise the
 * cluster engine scans, and performance collection may follow on success. Thrown failures and
 * unsuccessful results go through HandleScanExceptionAsync, which records the message, marks the
 * task Failed and saves the scan list; user cancellation is caught separately. Paths that do not
 * return early then finalize the working directory, set the task's final status on the UI, save
 * the list again and report Completed or Failed.
 */
using Serilog;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.Core.UI;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// The engine carries per-scan state that CollectAsync sets or reads around ScanClusterAsync: the
/// SignedIn callback, TlsStop, SignInStop and Http.
/// </summary>
public class PowerScaleCollector : IPowerScaleCollector
{
    private readonly PowerScaleCluster engine;
    private readonly PowerScalePerformanceCollector performanceCollector;
    private readonly IScanManager _scanManager;
    private readonly StandardizedLoggingService _standardizedLoggingService;
    private readonly ScanDirectoryManager _scanDirectoryManager;

    public PowerScaleCollector(PowerScaleCluster cluster, PowerScalePerformanceCollector performanceCollector,
        IScanManager scanManager, StandardizedLoggingService standardizedLoggingService,
        ScanDirectoryManager scanDirectoryManager)
    {
        engine = cluster;
        this.performanceCollector = performanceCollector;
        _scanManager = scanManager;
        _standardizedLoggingService = standardizedLoggingService;
        _scanDirectoryManager = scanDirectoryManager;
    }


    public Task<ScanResult> CollectAsync(PowerScaleOptions opts, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // This overload passes no ScanProgress reporter, so only the double progress and the scan
        // task show the scan's state.
        return CollectAsync(opts, progress, null, ct);
    }

    public async Task<ScanResult> CollectAsync(PowerScaleOptions opts, IProgress<double>? progress,
        IProgress<ScanProgress>? scanProgress, CancellationToken ct)
    {
        // Report initial progress
        scanProgress?.Report(new ScanProgress("PowerScale", opts.Hostname, ScanStage.Starting));

        // Create initial scan status for UI tracking
        var scanStatus = new ScanTask
        {
            Name = opts.Hostname,
            Module = "Dell PowerScale",
            Status = "Starting",
            Message = $"0% - Initializing scan for {opts.Hostname}",
            Completed = false
        };

        // Add to scan manager so it appears in UI
        _scanManager.AddScan(scanStatus);
        Log.Information($"PowerScale: Created scan task for {opts.Hostname}");

        // One token for both stops: the caller's token and an abort of the row.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, scanStatus.CancellationTokenSource.Token);
        // Reassigning ct means every later await and the cancellation filter on the catch below
        // see either stop. Cancelling the task's own CancellationTokenSource therefore ends the
        // scan the same way the caller's token does.
        ct = stop.Token;


        // The ID is the first 8 hex characters of a dashless GUID and tags the logging scope and
        // log lines. Performance collection gets its own ID.
        var scanId = Guid.NewGuid().ToString("N")[..8]; // Short scan ID
        // In the performance-only path this object is replaced by the collector's result. In the
        // comprehensive path it is passed into ScanClusterAsync, which returns the result used
        // from then on.
        var result = new ScanResult
        {
            ScanType = "PowerScale",
            ScanVersion = PowerScaleConstants.CurrentScanVersion,
            ScanDate = DateTimeOffset.UtcNow,
            Site = opts.Site,
            Project = opts.Project,
            LicenseKey = opts.LicenseKey,
            ScanName = opts.ScanName
        };

        // Cancellation is a user decision, not a scan failure, so it has to be seen before the
        // error handlers would turn it into "Scan failed".
        var cancelled = false;

        // Early returns inside this block skip the directory finalization and final status block
        // below, because the handler has already marked the task and saved the list.
        try
        {
            // Begin scan scope for consistent logging context.
            using var scope = _standardizedLoggingService.BeginScanScope(scanId, opts.WorkingDir);

            Log.Information("PowerScale scan started for cluster {Hostname} with scan ID {ScanId}",
                opts.Hostname, scanId);

            // Changes to scanStatus go through InvokeOnUI here and in every later step.
            _scanManager.InvokeOnUI(() =>
            {
                scanStatus.Status = "Preparing";
                scanStatus.Message = "5% - Setting up scan environment";
            });

            // Creating the working directory here means every collector that follows can write
            // into it; an existing directory is left as it is.
            Directory.CreateDirectory(opts.WorkingDir);

            // The logged snapshot leaves out Password.
            Log.Information("PowerScale scan options: {@Options}", new
            {
                opts.Hostname,
                opts.Username,
                opts.Site,
                opts.Project,
                opts.WorkingDir,
                opts.FinalDir,
                opts.MoveOnSuccess,
                opts.LatestApiOnly,
                opts.PinnedApiVersion,
                opts.OnlyPerformance,
                scanId
            });

            // Check if this is performance-only mode
            if (opts.OnlyPerformance)
            {
                Log.Information("PowerScale: Using performance-only collection mode");

                // Connect first so the performance HttpClient is built from the engine's handler.
                // A TLS failure stops the scan with its finding.
                try
                {
                    // Only TLS handshake failures and cancellation come out of this call.
                    // Cancellation passes this catch and reaches the outer cancellation handler.
                    await PrepareConnectionAsync(opts, ct);
                }
                catch (PowerScaleTlsHandshakeException tlsEx)
                {
                    // Device is set so the failed result still names the cluster, since no
                    // collection ran to fill it.
                    result.Device = opts.Hostname;

                    await HandleScanExceptionAsync(result, scanStatus, tlsEx, opts, scanProgress);

                    return result;
                }

                // Only the realtime collector receives the double progress reporter and the scan
                // manager.
                if (opts.IsRealtime)
                {
                    // Use realtime performance collection
                    result = await performanceCollector.CollectRealtimePerformanceAsync(opts, scanId, progress, _scanManager, ct);
                }
                else
                {
                    result = await performanceCollector.CollectPerformanceOnlyAsync(opts, scanId, ct);
                }
            }
            else
            {
                Log.Information("PowerScale: Using comprehensive collection mode");

                // Timestamp uses the UTC format yyyyMMdd_HHmmss.
                var scanConfig = new ScanConfig
                {
                    Hostname = opts.Hostname,
                    Username = opts.Username,
                    Password = opts.Password,
                    DirectoryPath = opts.WorkingDir,
                    RemotePort = PowerScaleConstants.DefaultRemotePort,
                    Timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")
                };
                // The options flags travel to the engine as named parameters on the config,
                // alongside the full options passed to ScanClusterAsync.
                scanConfig.AddParameter("LatestApiOnly", opts.LatestApiOnly);
                scanConfig.AddParameter("OnlyPerformance", opts.OnlyPerformance);
                scanConfig.AddParameter("EnableFSASSH", opts.EnableFSASSH);
                scanConfig.AddParameter("IsRealtime", opts.IsRealtime);
                scanConfig.AddParameter("ScanDurationHours", opts.ScanDurationHours);
                scanConfig.AddParameter("IntervalMinutes", opts.IntervalMinutes);

                // Connecting goes out before the scan. The callback assigned next sends
                // PreparingData once the engine signs in, and it captures this call's reporter and
                // hostname.
                scanProgress?.Report(new ScanProgress("PowerScale", opts.Hostname, ScanStage.Connecting));
                // The engine signs in first; the data is read from then on.
                engine.SignedIn = () => scanProgress?.Report(new ScanProgress("PowerScale", opts.Hostname, ScanStage.PreparingData));

                result = await engine.ScanClusterAsync(
                    result,
                    scanConfig,
                    opts, // Pass the full options including LatestApiOnly setting and progress callback
                    scanStatus, // Pass the scan status for UI updates
                    progress, // Pass the double progress reporter for legacy compatibility
                    ct
                );

                if (result.IsSuccessful)
                {
                    // Packaging and RemoteReadyToDownload are reported back to back, and only
                    // after a successful cluster scan.
                    scanProgress?.Report(new ScanProgress("PowerScale", opts.Hostname, ScanStage.Packaging));
                    scanProgress?.Report(new ScanProgress("PowerScale", opts.Hostname,
                        ScanStage.RemoteReadyToDownload));
                }

                // If IncludePerformance is true, also collect performance data
                if (result.IsSuccessful && opts.IncludePerformance)
                {
                    // Performance collection reuses the engine's HTTP client after the cluster
                    // scan.
                    performanceCollector.UseClient(engine.Http);

                    Log.Information(
                        "PowerScale: Adding comprehensive performance collection to standard scan");

                    // Generate a unique scan ID for performance collection as well.
                    var perfScanId = Guid.NewGuid().ToString("N")[..8]; // Short scan ID

                    ScanResult
                        performanceResult;

                    // Check if realtime performance collection is requested
                    if (opts.IsRealtime)
                    {
                        // Unlike the non-realtime branch, an exception here is not caught locally
                        // and goes to the outer handlers.
                        performanceResult = await performanceCollector.CollectRealtimePerformanceAsync(
                            opts,
                            perfScanId,
                            progress,
                            _scanManager,
                            ct
                        );

                        if (performanceResult.IsSuccessful)
                        {
                            // The performance outcome only extends ScanMessage and never changes
                            // result.IsSuccessful.
                            result.ScanMessage += " Realtime performance collection completed.";
                        }
                        else
                        {
                            result.ScanMessage += " Realtime performance collection failed.";
                        }
                    }
                    else
                    {
                        // Regular performance collection (non-realtime)
                        try
                        {
                            var perfResult = await performanceCollector.CollectPerformanceOnlyAsync(
                                opts,
                                perfScanId, // Pass unique scan ID
                                ct
                            );

                            if (perfResult.IsSuccessful)
                            {
                                Log.Information(
                                    "PowerScale: Performance collection completed successfully");
                                result.ScanMessage += " Performance collection completed successfully.";
                            }
                            else
                            {
                                Log.Warning(
                                    "PowerScale: Performance collection failed but continuing with standard results");
                                result.ScanMessage +=
                                    " Performance collection failed but standard collection succeeded.";
                            }
                        }
                        catch (Exception perfEx)
                        {
                            // This catch also takes OperationCanceledException. The cancellation
                            // check after collection rethrows when the token is set, so a stop
                            // here still counts as a cancellation.
                            Log.Warning(perfEx,
                                "PowerScale: Performance collection failed but continuing with standard results");
                            result.ScanMessage +=
                                " Performance collection encountered errors but standard collection succeeded.";
                        }
                    }
                }
            }

            // A stop during collection may have ended it early with a partial result.
            ct.ThrowIfCancellationRequested();

            // Check the result after all collection operations are complete
            if (!result.IsSuccessful)
            {
                // When the failed result is handed on, TlsStop takes precedence over SignInStop.
                // Only when neither is set does ScanMessage become a plain exception, whose text
                // the handler then matches against its keyword list.
                if (engine.TlsStop != null)
                {
                    var tlsFinding = engine.TlsStop;

                    Log.Information(
                        "PowerScale: Scan returned as failed. Host={Host} Finding={TlsFinding} CorrelationId={CorrelationId}",
                        HostLogText.Describe(opts.Hostname), tlsFinding.FindingCode, tlsFinding.CorrelationId);
                }
                else
                {
                    Log.Information(
                        "PowerScale: Scan returned as failed. Host={Host} ScanMessage={ScanMessage}",
                        HostLogText.Describe(opts.Hostname),
                        HostLogText.Scrub(result.ScanMessage, opts.Hostname));
                }

                // A stop the connection recorded describes the failure; anything else keeps its own reason.
                var exception = engine.TlsStop ?? engine.SignInStop ??
                                new Exception(result.ScanMessage ?? "Scan failed without specific error message");
                // The progress reporter is passed here, so the Failed stage goes out once, from the
                // handler, since the early return below skips the final report.
                await HandleScanExceptionAsync(result, scanStatus, exception, opts, scanProgress);
                // The handler has already set the task to Failed, saved the list and reported
                // Failed. Returning here leaves the working directory without the finalize step
                // below, so DirectoryPath stays as the handler set it.
                return result; // Return early with error result
            }

            // HasNonFatalWarnings picks the log level here and the completion wording through
            // CompletionMessage later.
            if (result.HasNonFatalWarnings)
            {
                Log.Warning("PowerScale scan completed with warnings: {ScanMessage}", result.ScanMessage);
            }
            else
            {
                Log.Information("PowerScale scan completed successfully: {ScanMessage}", result.ScanMessage);
            }

            Log.Information("Scan result details: {@ScanResult}", new
            {
                result.ScanName,
                result.DirectoryPath,
                result.ScanType,
                result.IsSuccessful,
                result.ScanMessage
            });

            // Update scan status for successful completion
            _scanManager.InvokeOnUI(() =>
            {
                // The task is left uncompleted here; the final status block after finalization
                // sets Completed.
                Log.Information($"PowerScale: Updating scan task status (not marking completed yet) for {scanStatus.Name}");
                scanStatus.Status = "Finalizing";
                scanStatus.Message = "100% - Finalizing scan data...";
                Log.Information(
                    $"PowerScale: Scan task updated - Status: {scanStatus.Status}, Message: {scanStatus.Message}");
            });

            scanProgress?.Report(new ScanProgress("PowerScale", opts.Hostname, ScanStage.Importing));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The handler is not called for a cancellation. The final status block marks the task
            // Canceled, and the closing report sends Failed with this message.
            cancelled = true;
            Log.Information(
                "PowerScale: Scan cancelled by the user. Host={Host} ScanId={ScanId}",
                HostLogText.Describe(opts.Hostname), scanId);
            result.IsSuccessful = false;
            result.ScanMessage = "The PowerScale scan was stopped before it finished.";
        }
        catch (Exception ex)
        {
            // This also receives OperationCanceledException when the linked token was not
            // cancelled, and such a failure is treated like any other.
            Log.Information(
                $"PowerScale: Exception caught in CollectAsync for {opts.Hostname}: {ex.Message}");
            Log.ForContext("ScanId", scanId)
                .Error(ex, "PowerScale scan failed: {Message}", ex.Message);

            // Hand the exception to the shared handler so the scan list and the progress
            // reporter carry the same message.
            await HandleScanExceptionAsync(result, scanStatus, ex, opts, scanProgress);
        }

        // Move the working directory's output to the final directory and record where it went.
        result.DirectoryPath = await _scanDirectoryManager.FinalizeScanDirectoryAsync(
            opts.WorkingDir, opts.FinalDir, result.IsSuccessful, opts.MoveOnSuccess);

        // A task already marked Canceled is left untouched. After the generic catch, the else
        // branch replaces the handler's task message with "Scan failed".
        _scanManager.InvokeOnUI(() =>
        {
            if (cancelled)
            {
                if (!scanStatus.Canceled)
                {
                    scanStatus.Status = "Canceled";
                    scanStatus.Message = "Scan Canceled by User";
                    scanStatus.Canceled = true;
                    scanStatus.Completed = true;
                }
            }
            else if (!scanStatus.Canceled)
            {
                Log.Information(
                    $"PowerScale: Setting scan task status to Completed for {scanStatus.Name}");
                scanStatus.Status = result.IsSuccessful ? "Completed" : "Failed";
                scanStatus.Message = result.IsSuccessful ? CompletionMessage(result) : "Scan failed";
                scanStatus.Completed = true;
                Log.Information(
                    $"PowerScale: Final scan task status - Status: {scanStatus.Status}, Completed: {scanStatus.Completed}");
            }
        });

        // Save the completed scan task
        await _scanManager.SaveScanListAsync();
        // The list was already saved once by the handler on failure paths that reach here, so this
        // is a second save.
        Log.Information($"PowerScale: Successfully saved completed scan task for {opts.Hostname}");

        // Report completion in coarse grained progress.
        scanProgress?.Report(new ScanProgress("PowerScale", opts.Hostname,
            result.IsSuccessful ? ScanStage.Completed : ScanStage.Failed,
            result.IsSuccessful
                ? CompletionMessage(result).Replace("100% - ", "", StringComparison.Ordinal)
                : result.ScanMessage));

        // On the generic-catch path, the reporter has received Failed twice: once from the handler
        // and once from the closing report. On success, the report carries the completion message
        // without its "100% - " prefix.
        return result;
    }

    // Creates the HTTP client the performance-only path is about to run on and checks the cluster first.
    // A TLS failure reaches the caller; any other failure is left for the collection to report.
    internal async Task PrepareConnectionAsync(PowerScaleOptions opts, CancellationToken ct)
    {
        // The probe carries only host, directory and DefaultPort, with no credentials.
        var probe = new ScanConfig
        {
            Hostname = opts.Hostname,
            DirectoryPath = opts.WorkingDir,
            Port = PowerScaleConstants.DefaultPort
        };

        // The filter lets cancellation and TLS handshake failures reach the caller. Any other
        // failure is logged at Debug by type name only.
        try
        {
            await engine.ConnectAsync(probe, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not PowerScaleTlsHandshakeException)
        {
            Log.Debug("PowerScale: Connection probe before performance collection failed; the collection reports it. ExceptionType={ExceptionType}",
                ex.GetType().Name);
        }

        // The client is handed over even if the probe failed, so the collector gets whatever
        // engine.Http holds at that point.
        performanceCollector.UseClient(engine.Http);
    }

    internal static string CompletionMessage(ScanResult result)
    {
        // The same text serves the scan task message and, with its prefix stripped, the final
        // progress report.
        return result.HasNonFatalWarnings
            ? "100% - Scan completed with warnings; see scan details"
            : "100% - Scan completed successfully";
    }

    /// <summary>
    /// Folds TLS, sign-in and other failures into friendly messages, records them on the result
    /// and marks the scan task as failed.
    /// </summary>
    private async Task HandleScanExceptionAsync(ScanResult scanResult, ScanTask scanStatus, Exception ex, PowerScaleOptions? opts, IProgress<ScanProgress>? scanProgress = null)
    {
        // Typed TLS and sign-in exceptions are checked first, then case-sensitive substring
        // matches on Message in a fixed order, and the first match wins. A message containing both
        // "Failed to authenticate" and "Timeout" becomes the authentication message.
        Log.Information($"PowerScale: HandleScanExceptionAsync called for {scanStatus.Name}");

        string errorMessage;
        if (ex is PowerScaleTlsHandshakeException tls)
        {
            errorMessage = ex.Message;
            Log.Error(
                "PowerScale: Scan stopped by the TLS connection check. CorrelationId={CorrelationId} Finding={TlsFinding} Host={Host}",
                tls.CorrelationId, tls.FindingCode, HostLogText.Describe(opts?.Hostname));
        }
        else if (ex is PowerScaleSignInException signIn)
        {
            errorMessage = ex.Message;
            // Stage is logged as "connect" when the failing method is "version-probe", and as
            // "sign-in" otherwise.
            Log.Error(
                "PowerScale: Sign-in stopped the scan. CorrelationId={CorrelationId} Stage={Stage} SignInFailure={SignInFailure} SignInMethod={SignInMethod} HttpStatus={HttpStatus} ElapsedMs={ElapsedMs} Host={Host}",
                signIn.CorrelationId, signIn.Failure.Method == "version-probe" ? "connect" : "sign-in",
                signIn.Failure.Code, signIn.Failure.Method, signIn.Failure.HttpStatus, signIn.ElapsedMs,
                HostLogText.Describe(opts?.Hostname));
        }
        else if (ex.Message.Contains("SSL certificate validation failed"))
        {
            errorMessage =
                "SSL certificate validation failed. The PowerScale cluster's certificate is not trusted by this computer. Trust the certificate's issuing CA on this computer, or ask the app's administrator to turn off certificate checking, then scan again.";
            Log.Error(ex, "PowerScale: SSL certificate validation failed for " + scanStatus.Name);
        }
        else if (ex.Message.Contains("Failed to authenticate"))
        {
            errorMessage = "Authentication failed. Please check your username and password.";
            Log.Error(ex, "PowerScale: Authentication failed for " + scanStatus.Name);
        }
        else if (ex.Message.Contains("Connection error") || ex.Message.Contains("Timeout") ||
                 ex.Message.Contains("Failed to connect"))
        {
            // Network failures keep the original message after the prefix.
            errorMessage = "Network connectivity issue: " + ex.Message;
            Log.Error(ex, "PowerScale: Network error for " + scanStatus.Name);
        }
        else if (ex.Message.Contains("Invalid directory path"))
        {
            errorMessage = "Invalid directory path specified for scan output.";
            Log.Error(ex, "PowerScale: Directory path error for " + scanStatus.Name);
        }
        else
        {
            // Only the log line is scrubbed of the hostname; errorMessage is stored on the result
            // as it stands.
            errorMessage = ex.Message;
            Log.Error(
                ex,
                "PowerScale collector failed: {ErrorMessage}",
                HostLogText.Scrub(errorMessage, opts?.Hostname));
        }

        // Any earlier ScanMessage, including appended performance notes, is replaced.
        scanResult.ScanMessage = errorMessage;
        scanResult.IsSuccessful = false;

        // Report the failure over the live progress channel as well.
        scanProgress?.Report(new ScanProgress("PowerScale", opts?.Hostname ?? string.Empty,
            ScanStage.Failed, errorMessage));

        // A failure keeps whatever was gathered before it stopped in the working directory.
        if (string.IsNullOrEmpty(scanResult.DirectoryPath) && !string.IsNullOrEmpty(opts?.WorkingDir))
        {
            // This runs only when no DirectoryPath is recorded yet and a working directory is
            // known. If creating it fails, the failure is only logged, and DirectoryPath stays
            // empty.
            try
            {
                Directory.CreateDirectory(opts.WorkingDir);
                scanResult.DirectoryPath = opts.WorkingDir;
                Log.Information(
                    "PowerScale: Created failure directory for scan results: " + opts.WorkingDir);
            }
            catch (Exception dirEx)
            {
                Log.Warning(dirEx,
                    "PowerScale: Could not create failure directory " + opts.WorkingDir);
            }
        }

        // Mark the scan task completed on failure so it no longer shows as pending.
        _scanManager.InvokeOnUI(() =>
        {
            Log.Information($"PowerScale: Setting scan task status to Failed for {scanStatus.Name}");
            // TLS and sign-in failures show a short label for their code. Other messages longer
            // than 50 characters are cut to 50 and end with "...", so a 60-character message shows
            // as 53 characters.
            scanStatus.Status = "Failed";
            scanStatus.Message = ex is PowerScaleTlsHandshakeException tlsStop
                ? TlsHandshakeMessages.StatusLabel(tlsStop.FindingCode)
                : ex is PowerScaleSignInException signInStop
                    ? PowerScaleSignInMessages.StatusLabel(signInStop.Failure.Code)
                    : errorMessage.Length > 50
                        ? errorMessage.Substring(0, 50) + "..."
                        : errorMessage;
            scanStatus.Completed = true;
            Log.Information(
                "PowerScale: Scan task updated - Status: {Status}, Message: {Message}, Completed: {Completed}",
                scanStatus.Status, HostLogText.Scrub(scanStatus.Message, opts?.Hostname), scanStatus.Completed);
        });

        // Save the failed scan task
        Log.Information($"PowerScale: Saving failed scan task for {scanStatus.Name}");
        // After the generic catch in CollectAsync, the list is saved here and again once the final
        // status is set.
        await _scanManager.SaveScanListAsync();
        Log.Information($"PowerScale: Successfully saved failed scan task for {scanStatus.Name}");
    }
}
