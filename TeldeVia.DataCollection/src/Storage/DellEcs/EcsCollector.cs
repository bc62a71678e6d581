/*
 * Runs one scan of an ECS appliance and turns it into a ScanResult, while keeping a row in the
 * scan manager's list current. CollectAsync registers the row, links the caller's token with the
 * row's own cancellation source and opens a logging scope tied to the working folder. RunAsync
 * builds the HTTP client and an EcsManagement run, which signs in, collects, writes the files and
 * returns a manifest. CollectAsync then finalizes the scan folder, updates the row on the UI
 * thread, saves the scan list and reports the last stage. CompletionMessage and its helpers turn
 * the manifest into the one-paragraph summary shown as the scan message.
 */
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// Dell ECS, in the shape the ONTAP and Dell SC collectors share:
/// ready to collect, prepare the folder, verify the account can be used, collect, write, finish.
/// </summary>
public sealed class EcsCollector : IEcsCollector
{
    /// <summary>
    /// Gives either the certificate-checking client or the one that accepts self-signed
    /// certificates; RunAsync picks between them from options.ValidateCertificates.
    /// </summary>
    private readonly IModuleHttpClientResolver _httpClients;
    private readonly IScanManager _scanManager;
    private readonly StandardizedLoggingService _scanLogging;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    /// <summary>
    /// Creates a separate logger for the request log, the main client, the management run and each
    /// client built for another site.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<EcsCollector> _logger;

    /// <summary>How often a scan running for a long time reports how far it has got.</summary>
    internal TimeSpan ProgressInterval { get; init; } = EcsConstants.ProgressInterval;

    /// <summary>Whether the scan checks what the account may access.</summary>
    internal bool AccountAccess { get; init; } = EcsAccountAccess.EnabledFromEnvironment(null);

    /// <summary>The size and time caps a scan runs inside.</summary>
    internal EcsLimits Limits { get; init; } = EcsLimits.Default;

    /// <summary>Whether a scan reads the other sites of a federation.</summary>
    internal bool OtherSites { get; init; } = EcsConstants.OtherSitesFromEnvironment();

    public EcsCollector(
        IModuleHttpClientResolver httpClients,
        IScanManager scanManager,
        StandardizedLoggingService scanLogging,
        ScanDirectoryManager scanDirectoryManager,
        ILoggerFactory loggerFactory,
        ILogger<EcsCollector> logger)
    {
        _httpClients = httpClients;
        _scanManager = scanManager;
        _scanLogging = scanLogging;
        _scanDirectoryManager = scanDirectoryManager;
        _loggerFactory = loggerFactory;
        _logger = logger;
    }

    /// <summary>The wait between retries of a request; null leaves it to the client.</summary>
    internal Func<TimeSpan, CancellationToken, Task>? RetryDelay { get; init; }

    /// <summary>The check whether an S3 port answers on a host; null leaves it to the management run.</summary>
    internal Func<string, int, CancellationToken, Task<bool>>? S3Probe { get; init; }

    /// <summary>
    /// Failures inside the run, including cancellation, become an unsuccessful result with a
    /// message rather than an exception. The folder is finalized and the scan list saved on every
    /// path that reaches the end.
    /// </summary>
    public async Task<ScanResult> CollectAsync(
        EcsOptions options,
        IProgress<ScanProgress>? scanProgress = null,
        CancellationToken ct = default)
    {
        // Null options throw here, before any row is added to the scan list.
        ArgumentNullException.ThrowIfNull(options);
        ReportStage(scanProgress, options, ScanStage.WaitingInQueue);

        var row = new ScanTask
        {
            Name = options.Hostname,
            Module = "Dell ECS",
            Status = "Starting",
            Message = $"0% - Starting the {Describe(options.ScanType)}"
        };
        // Waits for the scan manager to finish initializing so that AddScan acts on a loaded list.
        await _scanManager.Initialization.ConfigureAwait(false);
        _scanManager.AddScan(row);
        // The tracking handle is held for the whole method, through folder finalization and saving
        // the scan list.
        using var work = row.TrackWork();

        // A stop from either the caller's token or the row's own cancellation source cancels the
        // run; every later check uses this linked source.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, row.CancellationTokenSource.Token);
        var result = new ScanResult
        {
            ScanType = EcsConstants.ScanType,
            ScanVersion = EcsConstants.CurrentScanVersion,
            ScanDate = DateTimeOffset.UtcNow,
            Site = options.Site,
            Project = options.Project,
            LicenseKey = options.LicenseKey,
            ScanName = options.ScanName,
            Device = options.Hostname
        };

        // Format "N" gives 32 hex digits with no hyphens, so the first eight make a short id for
        // log lines and the scan scope.
        var scanId = Guid.NewGuid().ToString("N")[..8];
        EcsManifest? manifest;
        try
        {
            // The folder must exist before the logging scope is opened on it.
            Directory.CreateDirectory(options.WorkingDir);
            using var scope = _scanLogging.BeginScanScope(scanId, options.WorkingDir);
            _logger.LogInformation(
                "Dell ECS {ScanType} started for {Host}:{Port} as {Username}, certificate validation {CertificateValidation}, TeldeVia {AppVersion}, collector {CollectorVersion}, scan {ScanId}. {ScanDescription}",
                options.ScanType.ToString(), options.Hostname, options.Port, options.Username,
                options.ValidateCertificates ? "on" : "off (self-signed accepted for this module only)",
                System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
                typeof(EcsCollector).Assembly.GetName().Version?.ToString() ?? "unknown",
                scanId,
                EcsConstants.Describe(options.ScanType.ToString()));

            SetRow(row, "Signing in", $"10% - Signing in to {options.Hostname}");
            ReportStage(scanProgress, options, ScanStage.CheckingAccess);

            manifest = await RunAsync(options, row, scanProgress, stop.Token).ConfigureAwait(false);
            // A stop that arrives just as the run returns still lands in the cancellation catch
            // instead of being reported as success.
            stop.Token.ThrowIfCancellationRequested();

            result.IsSuccessful = true;
            // Gaps do not fail the scan; they only mark it as completed with warnings.
            result.HasNonFatalWarnings = manifest.Gaps.Count > 0;
            result.DeviceVersion = manifest.SoftwareVersion;
            result.ScanMessage = CompletionMessage(manifest);
            SetRow(row, "Finalizing", "100% - Finalizing scan data...");
            ReportStage(scanProgress, options, ScanStage.Finalizing);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // The filter catches only cancellations caused by this scan's own source; any other
            // OperationCanceledException falls through to the general catch as a failure.
            result.IsSuccessful = false;
            result.ScanMessage = $"The {Describe(options.ScanType)} was stopped before it finished.";
            _logger.LogInformation("Dell ECS: scan of {Host} was stopped", options.Hostname);
        }
        catch (EcsStopException stopped)
        {
            // The stop exception's message is shown to the user unchanged, and its Reason goes
            // only to the log.
            result.IsSuccessful = false;
            result.ScanMessage = stopped.Message;
            _logger.LogWarning(
                "Dell ECS: nothing could be collected from {Host}: {Reason}. {Message}",
                options.Hostname, stopped.Reason, stopped.Message);
        }
        catch (Exception ex)
        {
            result.IsSuccessful = false;
            result.ScanMessage = $"The {Describe(options.ScanType)} of {options.Hostname} failed. The scan folder holds what was read; send it to Northwind Analytics.";
            // Only the exception type and stack trace are logged, not its message.
            _logger.LogError(
                "Dell ECS: scan of {Host} failed: {ErrorType} {StackTrace}",
                options.Hostname, ex.GetType().FullName, ex.StackTrace);
        }

        // Covers a stop that came in after the try finished but before the folder is finalized, so
        // the folder is finalized as unsuccessful.
        if (result.IsSuccessful && stop.IsCancellationRequested)
        {
            result.IsSuccessful = false;
            result.ScanMessage = $"The {Describe(options.ScanType)} was stopped before it finished.";
        }

        // The success flag passed here decides how the working folder is finalized, so the result
        // must be settled first.
        result.DirectoryPath = await _scanDirectoryManager.FinalizeScanDirectoryAsync(
            options.WorkingDir, options.FinalDir, result.IsSuccessful, options.MoveOnSuccess).ConfigureAwait(false);

        // Checked again because a stop, or a cancel of the row itself, can arrive while the folder
        // is being finalized.
        if (result.IsSuccessful && (stop.IsCancellationRequested || row.Canceled))
        {
            result.IsSuccessful = false;
            result.ScanMessage = $"The {Describe(options.ScanType)} was stopped before it finished.";
        }

        // A row already marked canceled keeps its status. A stopped scan shows as canceled, and
        // otherwise the row reads, for example, "Completed with warnings" when the scan succeeded
        // with at least one gap.
        _scanManager.InvokeOnUI(() =>
        {
            if (row.Canceled)
            {
                return;
            }
            if (stop.IsCancellationRequested)
            {
                row.Status = "Canceled";
                row.Message = "Scan Canceled by User";
                row.Canceled = true;
                row.Completed = true;
                return;
            }
            row.Status = !result.IsSuccessful ? "Failed" : result.HasNonFatalWarnings ? "Completed with warnings" : "Completed";
            row.Message = !result.IsSuccessful ? "Scan failed"
                : result.HasNonFatalWarnings ? "100% - Scan completed with warnings; see scan details"
                : "100% - Scan completed successfully";
            row.Completed = true;
        });

        // Saved only after the final row state has been queued, so the saved list reflects the
        // outcome.
        await _scanManager.SaveScanListAsync().ConfigureAwait(false);
        // The final stage carries the scan message, so a listener sees the same text as the
        // result.
        ReportStage(scanProgress, options,
            result.IsSuccessful ? ScanStage.Completed : ScanStage.Failed,
            result.ScanMessage);
        return result;
    }

    private async Task<EcsManifest> RunAsync(
        EcsOptions options,
        ScanTask row,
        IProgress<ScanProgress>? scanProgress,
        CancellationToken ct)
    {
        // The clients come from the resolver by the module's scan type; only the certificate
        // setting changes which one is used.
        var http = options.ValidateCertificates
            ? _httpClients.GetSecure(EcsConstants.ScanType)
            : _httpClients.Get(EcsConstants.ScanType);

        // One request log serves the main client and is also handed to the management run.
        var requestLog = new EcsRequestLog(_loggerFactory.CreateLogger<EcsRequestLog>());
        using var client = new EcsClient(http, options.Hostname, options.Port, requestLog, RetryDelay, _loggerFactory.CreateLogger<EcsClient>());
        // The factory lets the run build clients for the other sites of a federation with the same
        // HTTP client and retry wait as the main one.
        var run = new EcsManagement(_loggerFactory.CreateLogger<EcsManagement>(), S3Probe)
        {
            ProgressInterval = ProgressInterval,
            AccountAccess = AccountAccess,
            Limits = Limits,
            OtherSites = OtherSites,
            SiteClient = (host, port, siteLog) => new EcsClient(http, host, port, siteLog, RetryDelay,
                _loggerFactory.CreateLogger<EcsClient>())
        };
        // The callback is handed to the run, which decides when to call it; it reports the
        // collecting stage, sets the row to 30% and reports the writing stage, one after another.
        return await run.RunAsync(
            client, requestLog, options.Hostname, options.Port, options.Username, options.Password,
            options.WorkingDir,
            () =>
            {
                ReportStage(scanProgress, options, ScanStage.CollectingData);
                SetRow(row, "Collecting", options.ScanType == EcsScanType.Standard
                    ? "30% - Reading configuration, capacity, namespaces, buckets and metering"
                    : "30% - Reading configuration and capacity");
                ReportStage(scanProgress, options, ScanStage.Writing);
            },
            ct,
            options.ScanType).ConfigureAwait(false);
    }

    /// <summary>The closing message a scan reports, built from how much of it ran.</summary>
    internal static string CompletionMessage(EcsManifest manifest)
    {
        // Plain string equality, so any scan type other than exactly "Standard" is worded as a
        // quick check.
        var standard = manifest.ScanType == "Standard";
        var description = standard
            ? "Standard scan (the assessment). "
            : "Quick check: an access check and a sample, not an assessment. Run a Standard scan to collect the system. ";
        // "at least" appears only when NamespaceListComplete is exactly false; null counts as
        // complete. For example, no version, 4 nodes, 1 pool, an incomplete list of 8 namespaces
        // and 1200 GB gives "ECS: 4 nodes, 1 storage pool, at least 8 namespaces, 1,200 GB
        // provisioned."
        var summary = description
            + $"ECS{(manifest.SoftwareVersion is null ? string.Empty : " " + manifest.SoftwareVersion)}: "
            + $"{Count(manifest.NodeCount, "node")}, {Count(manifest.StoragePoolCount, "storage pool")}, "
            + $"{(manifest.NamespaceListComplete == false ? "at least " : string.Empty)}{Count(manifest.NamespaceCount, "namespace")}"
            + $"{(manifest.TotalProvisionedGb is { } provisioned ? string.Format(System.Globalization.CultureInfo.InvariantCulture, ", {0:N0} GB provisioned", provisioned) : string.Empty)}.";
        if (standard)
        {
            // The three standard-only counts follow the same pattern, each with its own
            // completeness flag.
            summary += $" {Count(manifest.ReplicationGroupCount, "replication group")}, {(manifest.BucketCountComplete == false ? "at least " : string.Empty)}{Count(manifest.BucketCount, "bucket")}, {(manifest.ObjectUserCountComplete == false ? "at least " : string.Empty)}{Count(manifest.ObjectUserCount, "object user")}.";
            if (manifest.MeteredSizeGb is { } metered)
            {
                // For example, a metered size of 3.456 with 12000 objects reads " Metering: 3.46
                // GB in 12,000 objects."
                summary += manifest.MeteredObjects is { } objects
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, " Metering: {0} GB in {1:N0} objects.", Gigabytes(metered), objects)
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, " Metering: {0} GB; object count not read.", Gigabytes(metered));
            }
            summary += Performance(manifest.Performance);
        }

        if (manifest.Sites.Count > 0)
        {
            // Sites are listed even for a quick check, which then adds a note that only a Standard
            // scan reads them.
            summary += " Other sites of the federation: "
                + string.Join("; ", manifest.Sites.Select(site => $"{site.Name} {SiteStatus(site.Status)}"))
                + "." + (standard ? string.Empty : " A Standard scan reads them.");
        }

        if (manifest.OptionalReadsFailed > 0)
        {
            summary += string.Format(System.Globalization.CultureInfo.InvariantCulture,
                " {0} of the wider reads gave no usable answer; {1} lists them.",
                manifest.OptionalReadsFailed, EcsConstants.CoverageFile);
        }

        if (manifest.LeftOut.Count > 0)
        {
            // Each area is named once, however many caps were applied to it.
            summary += " Caps applied: "
                + string.Join("; ", manifest.LeftOut.Select(entry => entry.Area).Distinct(StringComparer.Ordinal))
                + $" (what was left out is in {EcsConstants.ManifestFile}).";
        }

        // With no gaps the summary ends here and no "Not everything was collected" sentence is
        // added.
        if (manifest.Gaps.Count == 0)
        {
            return summary;
        }

        // Up to three distinct causes, then how many more there are.
        var causes = manifest.Gaps.Select(gap => gap.Fix).Distinct(StringComparer.Ordinal).ToArray();
        // With five distinct fixes, the first three are joined by spaces and " (2 more in
        // manifest.json.)" follows. With three or fewer, nothing is appended.
        var causeText = string.Join(" ", causes.Take(3));
        return summary + $" Not everything was collected. {causeText}"
            + (causes.Length > 3 ? $" ({causes.Length - 3} more in {EcsConstants.ManifestFile}.)" : string.Empty);
    }

    /// <summary>One sentence about the performance history, whichever way it went.</summary>
    private static string Performance(EcsManifest.PerformanceEntry? performance)
    {
        // A null entry gives a null status through the null-conditional and yields no sentence.
        // For example, two databases with 10 and 20 days of data give " Performance history: 30
        // days with data from 2 databases."
        return performance?.Status switch
        {
            null or "not_read" => string.Empty,
            "collected" or "partial" => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                " Performance history: {0} days with data from {1} databases{2}.",
                performance!.Databases.Sum(db => db.DaysWithData),
                performance.Databases.Count,
                performance.Status == "partial" ? ", not all of it read" : string.Empty),
            "left_out" => " Performance history was left out: the scan folder reached its size limit.",
            "not_permitted_for_this_role" => " Performance history: the account may not read it; the System Monitor role can.",
            _ => $" Performance history is not available from this system ({performance!.Reason ?? performance.Status}).",
        };
    }

    /// <summary>
    /// Any status other than the three named ones, including an empty one, reads "not collected".
    /// </summary>
    private static string SiteStatus(string status) => status switch
    {
        "collected" => "collected",
        "partial" => "partly collected",
        "not_tried" => "not read",
        _ => "not collected"
    };

    /// <summary>A size in GB: whole numbers from ten up, at most two decimals below that.</summary>
    internal static string Gigabytes(double gigabytes) => gigabytes >= 10
        ? gigabytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
        : gigabytes.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every scan type other than Standard is described as a quick check.
    /// </summary>
    internal static string Describe(EcsScanType scanType) => scanType switch
    {
        EcsScanType.Standard => "Standard scan",
        _ => "Quick check"
    };

    /// <summary>"8 namespaces" / "1 namespace" / "namespaces not read" (null says it was not read).</summary>
    private static string Count(int? count, string noun)
    {
        // Null means the value was not read. Zero is plural: 0 gives "0 nodes" and 1 gives "1
        // node".
        if (count is not { } total)
        {
            return $"{noun}s not read";
        }
        return $"{total} {noun}{(total == 1 ? string.Empty : "s")}";
    }

    /// <summary>One short status line, on the thread that owns the rows.</summary>
    private void SetRow(ScanTask row, string status, string message)
    {
        // Runs through the UI dispatcher, and a row the user has already canceled is left as it
        // is, so a late status line cannot overwrite the cancellation.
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

    /// <summary>
    /// Nothing is reported when no progress listener was passed.
    /// </summary>
    private static void ReportStage(
        IProgress<ScanProgress>? progress,
        EcsOptions options,
        ScanStage stage,
        string? message = null)
        => progress?.Report(new ScanProgress(EcsConstants.ScanType, options.Hostname, stage, message));
}
