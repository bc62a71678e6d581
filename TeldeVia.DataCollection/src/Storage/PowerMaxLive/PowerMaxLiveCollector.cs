/*
 * Runs one PowerMax scan from start to finish. CollectAsync adds a row to the scan manager, links
 * the caller's token with the row's own cancel source, and calls RunAsync inside a per-scan
 * logging scope. RunAsync gets a Basic session, builds a UnisphereClient over the module's HTTP
 * client and hands the work to PowerMaxLiveUnisphere, which returns the manifest. CollectAsync
 * turns the manifest, or the exception that ended the run, into a ScanResult and finalizes the
 * scan directory. It then sets the row's final state on the UI thread, saves the scan list and
 * reports the last stage, with CompletionMessage writing the summary text.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// Collects a Dell PowerMax scan through Unisphere's REST API alone.
/// </summary>
public sealed class PowerMaxLiveCollector : IPowerMaxLiveCollector
{
    /// <summary>Carried in the manifest. Bump it when the file sets a parser reads change shape.</summary>
    public const string ArtifactVersion = "1";

    private readonly IModuleHttpClientResolver _httpClients;
    private readonly IAuthenticatorResolver _authenticators;
    private readonly IScanManager _scanManager;
    private readonly StandardizedLoggingService _scanLogging;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    /// <summary>
    /// Creates loggers for the per-scan helpers that RunAsync builds: the request log and the
    /// Unisphere runner.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<PowerMaxLiveCollector> _logger;

    /// <summary>
    /// How to wait out a retry. Passed down to the client. Injected for the tests; in production it
    /// stays <see langword="null"/> and the client uses its own wait.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task>? RetryDelay { get; init; }

    public PowerMaxLiveCollector(
        IModuleHttpClientResolver httpClients,
        IAuthenticatorResolver authenticators,
        IScanManager scanManager,
        StandardizedLoggingService scanLogging,
        ScanDirectoryManager scanDirectoryManager,
        ILoggerFactory loggerFactory,
        ILogger<PowerMaxLiveCollector> logger)
    {
        _httpClients = httpClients;
        _authenticators = authenticators;
        _scanManager = scanManager;
        _scanLogging = scanLogging;
        _scanDirectoryManager = scanDirectoryManager;
        _loggerFactory = loggerFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ScanResult> CollectAsync(
        PowerMaxLiveOptions options,
        IProgress<ScanProgress>? scanProgress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Reported before any row exists, so a progress listener hears of the scan first.
        Report(scanProgress, options, ScanStage.DetectingModule);

        var row = new ScanTask
        {
            Name = options.Hostname,
            Module = "Dell PowerMax Live",
            Status = "Starting",
            Message = $"0% - Starting the {Describe(options.ScanType)}",
        };
        // The row is added only once the scan manager has finished initializing.
        await _scanManager.Initialization.ConfigureAwait(false);
        _scanManager.AddScan(row);
        // Disposed when CollectAsync returns, so the work stays tracked through directory
        // finalization and the save of the scan list.
        using var work = row.TrackWork();

        // Filled from the options up front, so a failed or stopped scan still returns its site,
        // project, name and device.
        var result = new ScanResult
        {
            ScanType = "PowerMaxLive",
            ScanVersion = ArtifactVersion,
            ScanDate = DateTimeOffset.UtcNow,
            Site = options.Site,
            Project = options.Project,
            LicenseKey = options.LicenseKey,
            ScanName = options.ScanName,
            Device = options.Hostname,
        };

        // Stops on either the caller's token or the row's own cancel source; every later check
        // uses this linked source rather than ct.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, row.CancellationTokenSource.Token);
        // The "N" format gives 32 hex digits with no hyphens, and the slice keeps the first eight
        // as a short id for the logs.
        string scanId = Guid.NewGuid().ToString("N")[..8];

        try
        {
            // Created before the logging scope, which is handed this directory.
            Directory.CreateDirectory(options.WorkingDir);
            using (_scanLogging.BeginScanScope(scanId, options.WorkingDir))
            {
                _logger.LogInformation(
                    "PowerMax Live {ScanType} started for {Host}:{Port} as {Username}, certificate validation {CertificateValidation}, TeldeVia {AppVersion}, collector {CollectorVersion}, scan {ScanId}. {ScanDescription}",
                    options.ScanType.ToString(), options.Hostname, options.Port, options.Username,
                    options.ValidateCertificates ? "on" : "off (self-signed accepted for this module only)",
                    Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
                    typeof(PowerMaxLiveCollector).Assembly.GetName().Version?.ToString() ?? "unknown",
                    scanId, PowerMaxLiveConstants.Describe(options.ScanType.ToString()));

                SetRow(row, "Signing in", $"10% - Signing in to {options.Hostname}");
                Report(scanProgress, options, ScanStage.Authenticating);

                var manifest = await RunAsync(options, row, scanProgress, stop.Token).ConfigureAwait(false);
                // RunAsync can return normally after a stop was requested; this throw sends that
                // case to the stopped branch instead of a success.
                stop.Token.ThrowIfCancellationRequested();

                result.IsSuccessful = true;
                // Gaps leave the scan successful and only mark it as having warnings.
                result.HasNonFatalWarnings = manifest.Gaps.Count > 0;
                result.SymmetrixIds = manifest.Arrays.Select(array => array.SymmetrixId).ToArray();
                result.DeviceVersion = manifest.UnisphereVersion;
                result.ScanMessage = CompletionMessage(manifest);

                SetRow(row, "Finalizing", "100% - Finalizing scan data...");
                Report(scanProgress, options, ScanStage.Finalizing);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // The catch filter means an OperationCanceledException that did not come from the
            // linked source is not handled here and falls through to the general catch as a
            // failure.
            result.IsSuccessful = false;
            result.ScanMessage = $"The {Describe(options.ScanType)} was stopped before it finished.";
            _logger.LogInformation("PowerMax Live: scan of {Host} was stopped", options.Hostname);
        }
        catch (PowerMaxLiveStopException ex)
        {
            result.IsSuccessful = false;
            // The stop exception's message already explains why nothing was collected, so it is
            // shown as it stands and logged as a warning, not an error.
            result.ScanMessage = ex.Message;
            _logger.LogWarning("PowerMax Live: nothing could be collected from {Host}: {Reason}. {Message}",
                options.Hostname, ex.Reason, ex.Message);
        }
        catch (Exception ex)
        {
            result.IsSuccessful = false;
            result.ScanMessage = $"The {Describe(options.ScanType)} of {options.Hostname} failed: {ex.Message}";
            _logger.LogError(ex, "PowerMax Live: scan of {Host} failed", options.Hostname);
        }

        // A stop that arrives after the check inside the try still turns a success into a stopped
        // scan.
        if (result.IsSuccessful && stop.IsCancellationRequested)
        {
            result.IsSuccessful = false;
            result.ScanMessage = $"The {Describe(options.ScanType)} was stopped before it finished.";
        }

        // Receives the final success flag, so a stop or failure decided above is passed on here.
        result.DirectoryPath = await _scanDirectoryManager.FinalizeScanDirectoryAsync(
            options.WorkingDir, options.FinalDir, result.IsSuccessful, options.MoveOnSuccess).ConfigureAwait(false);

        // The row's final state is what the scan window shows.
        _scanManager.InvokeOnUI(() =>
        {
            // A row that is already canceled keeps the state it has.
            if (row.Canceled)
            {
                return;
            }
            // A stop that did not mark the row, such as one from the caller's token, is still
            // shown as a user cancel.
            if (stop.IsCancellationRequested)
            {
                row.Status = "Canceled";
                row.Message = "Scan Canceled by User";
                row.Canceled = true;
                row.Completed = true;
                return;
            }
            // Failure comes first; a success with gaps reads "Completed with warnings" and a
            // success without gaps reads "Completed".
            row.Status = !result.IsSuccessful ? "Failed"
                : result.HasNonFatalWarnings ? "Completed with warnings"
                : "Completed";
            row.Message = !result.IsSuccessful ? "Scan failed"
                : result.HasNonFatalWarnings ? "100% - Scan completed with warnings; see scan details"
                : "100% - Scan completed successfully";
            row.Completed = true;
        });
        await _scanManager.SaveScanListAsync().ConfigureAwait(false);

        // Listeners get Completed or Failed together with the same message that is stored in the
        // result.
        Report(scanProgress, options, result.IsSuccessful ? ScanStage.Completed : ScanStage.Failed, result.ScanMessage);
        return result;
    }

    /// <summary>
    /// The whole collection, with the session disposed when it ends. Returns the manifest that was
    /// written; throws on a failure it could not carry on from.
    /// </summary>
    private async Task<PowerMaxLiveManifest> RunAsync(
        PowerMaxLiveOptions options,
        ScanTask row,
        IProgress<ScanProgress>? scanProgress,
        CancellationToken ct)
    {
        // When no authenticator is registered for the module, the module's own one is used with a
        // logger that discards output.
        IAuthenticator authenticator = _authenticators.Get("PowerMaxLive")
            ?? new PowerMaxLiveAuthenticator(Microsoft.Extensions.Logging.Abstractions.NullLogger<PowerMaxLiveAuthenticator>.Instance);

        var outcome = await authenticator.AuthenticateAsync(
            new AuthInput(options.Hostname, options.Port, options.Username, options.Password), ct).ConfigureAwait(false);

        // A success that returns no session is treated like a failed sign-in, so RunAsync never
        // proceeds without a session.
        if (!outcome.Success || outcome.Session is null)
        {
            throw new PowerMaxLiveStopException(
                PowerMaxLiveStop.WrongCredentials,
                outcome.Message ?? "Sign-in could not be prepared.");
        }

        // Disposed when RunAsync returns or throws, after the Unisphere run has finished with it.
        await using var session = outcome.Session;
        // A single request log is shared by the client and the runner.
        var log = new PowerMaxLiveRequestLog(_loggerFactory.CreateLogger<PowerMaxLiveRequestLog>());
        // With validation turned off, the module's plain client is used; the log line above
        // records this as accepting self-signed certificates for this module only.
        var http = options.ValidateCertificates
            ? _httpClients.GetSecure("PowerMaxLive")
            : _httpClients.Get("PowerMaxLive");
        var client = new UnisphereClient(http, options.Hostname, options.Port, session, log, RetryDelay);
        var unisphere = new PowerMaxLiveUnisphere(_loggerFactory.CreateLogger<PowerMaxLiveUnisphere>());
        // The callback moves the row to 30% and reports Collecting and then Parsing one after the
        // other, so a listener passes through both stages.
        return await unisphere.RunAsync(
            client, log, options.Hostname, options.Port, options.Username, options.WorkingDir,
            onSignedIn: () =>
            {
                Report(scanProgress, options, ScanStage.Collecting);
                // A Standard scan promises up to 15 days of performance; any other type promises
                // one hour.
                SetRow(row, "Collecting", options.ScanType == PowerMaxLiveScanType.Standard
                    ? "30% - Reading arrays, configuration and up to 15 days of performance"
                    : "30% - Reading arrays and one hour of performance");
                Report(scanProgress, options, ScanStage.Parsing);
            }, ct, options.ScanType).ConfigureAwait(false);
    }

    /// <summary>What was collected, said in the scan window's own words. Internal for the tests.</summary>
    internal static string CompletionMessage(PowerMaxLiveManifest manifest)
    {
        int withPerformance = manifest.Arrays.Count(PowerMaxLiveManifest.HasPerformanceRows);
        // The manifest stores the scan type as a string, so any value other than the Standard name
        // is worded as a Quick check.
        bool standard = manifest.ScanType == PowerMaxLiveScanType.Standard.ToString();
        // The release name is preferred, with the version used when it is null. For example, a
        // Standard scan that lists 3 arrays, 2 of them with performance rows, reads "...lists 3
        // array(s); 2 read with performance for the whole diagnostic window."
        string message = (standard
            ? "Standard scan (the assessment). "
            : "Quick check: an access check and a sample, not an assessment. Run a Standard scan to collect the arrays. ")
            + $"Unisphere {manifest.UnisphereRelease ?? manifest.UnisphereVersion} (REST API {manifest.ApiVersion}) lists "
            + $"{manifest.Arrays.Count} array(s); {withPerformance} read with "
            + (standard ? "performance for the whole diagnostic window." : "one hour of performance.");
        // Named only when some configuration was read for at least one array.
        int configured = manifest.Arrays.Count(array => array.Configuration.Any(area => area.Read > 0 || area.Listed > 0));
        // An array counts once it has any configuration area with a Read or Listed count above
        // zero.
        if (configured > 0)
        {
            message += $" Configuration and capacity read for {configured} array(s).";
        }

        if (manifest.Gaps.Count == 0)
        {
            return message;
        }

        // Gaps that share a fix give a single hint, since duplicates are dropped by ordinal
        // comparison while the first-seen order is kept.
        string[] fixes = manifest.Gaps.Select(gap => gap.Fix).Distinct(StringComparer.Ordinal).ToArray();
        string hints = string.Join(" ", fixes.Take(3));
        // With 5 distinct fixes, the first 3 are shown, followed by "(2 more in manifest.json.)";
        // with 3 or fewer no tail is added.
        return message + " Not everything was collected. " + hints
            + (fixes.Length > 3 ? $" ({fixes.Length - 3} more in manifest.json.)" : string.Empty);
    }

    /// <summary>The kind of scan, as the scan window names it.</summary>
    internal static string Describe(PowerMaxLiveScanType scanType) => scanType switch
    {
        PowerMaxLiveScanType.Standard => "Standard scan",
        _ => "Quick check",
    };

    /// <summary>
    /// Update a row on the UI thread, unless it was already canceled.
    /// </summary>
    private void SetRow(ScanTask row, string status, string message)
    {
        // Runs on the UI thread, and a row that is already canceled keeps its canceled text
        // instead of being overwritten by a later stage.
        _scanManager.InvokeOnUI(() =>
        {
            if (row.Canceled)
            {
                return;
            }
            row.Status = status;
            row.Message = message;
        });
    }

    private static void Report(
        IProgress<ScanProgress>? progress,
        PowerMaxLiveOptions options,
        ScanStage stage,
        string? message = null)
    {
        // When there is no listener nothing is reported; the message is null unless the final
        // stage supplies one.
        progress?.Report(new ScanProgress("PowerMaxLive", options.Hostname, stage, message));
    }
}
