/*
 * Collects PowerScale performance evidence into a working directory over the REST platform API on
 * port 8080 and over SSH and SCP on port 22. CollectPerformanceOnlyAsync runs one pass: it logs
 * in, settles the API version, saves snapshots, reads the statistics key catalog and requests
 * history per metric group in URI-sized key batches. It saves each body as JSON, then fetches the
 * persistence database and builds a rollup. CollectRealtimePerformanceAsync repeats that pass on a
 * fixed interval under one scan-manager row, tags files with _iterNNN and runs the SSH helpers
 * after each pass. Instance state shared across calls is the HTTP client and a per-SSH-session
 * hostname flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Services;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;

using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;


namespace TeldeVia.DataCollection.Storage.PowerScale;
using File = System.IO.File;
public class PowerScalePerformanceCollector
{
    private readonly ILogger<PowerScalePerformanceCollector> _logger;
    /// <summary>
    /// Supplies authentication, API version detection, request construction and session deletion;
    /// every REST request in this class is built through its CreateRequest with the session of the
    /// current pass.
    /// </summary>
    private readonly PowerScaleCluster _cluster;
    /// <summary>
    /// Not readonly: UseClient can swap it. Calls made after the swap use the new client, including
    /// the realtime operational snapshots, which read the field directly instead of taking a client
    /// parameter.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Set once ExecuteSshCommand has logged the connected node's hostname. CollectAllSshStatsAsync
    /// clears it at the start of each SSH session, so each session logs the hostname once.
    /// </summary>
    private bool _nodeHostnameLogged = false;
    /// <summary>
    /// Sent as the interval query parameter of every statistics/history request built in
    /// FetchAndSaveHistoricalDataAsync.
    /// </summary>
    private const int HistoryIntervalSeconds = 300;
    /// <summary>
    /// Passed verbatim as the --begin argument of every isi statistics query history command built
    /// by the SSH helpers.
    /// </summary>
    private const string HistoryBeginArgument = "-1200";
    /// <summary>
    /// Port for every REST URL built here and for session deletion; the nullable port parameter of
    /// DiscoverAllKeysAsync falls back to it.
    /// </summary>
    private const int SessionApiPort = 8080;
    /// <summary>
    /// Attempt count for ExecuteSshCommandWithRetryAsync. With 2, a failing command runs twice with
    /// a single 2-second pause between the runs.
    /// </summary>
    private const int SshMaxAttempts = 2;

    public PowerScalePerformanceCollector(
        ILogger<PowerScalePerformanceCollector> logger,
        PowerScaleCluster cluster,
        Core.Networking.IModuleHttpClientResolver httpResolver)
    {
        _logger = logger;
        _cluster = cluster;
        // Resolved once by the module key at construction; UseClient may replace it afterwards.
        _http = httpResolver.Get("PowerScale");
    }

    internal HttpClient Http => _http;

    /// <summary>
    /// Replaces the client used by every call started after this point on this instance.
    /// </summary>
    internal void UseClient(HttpClient client)
    {
        _http = client;
    }

    /// <summary>Minimal progress log — no header banners (panel already shows phase).</summary>
    private void LogPhaseBoundary(int phase, string description)
    {
        _logger.LogInformation("PowerScale: [Phase {Phase}] {Description}", phase, description);
    }

    // PowerScale API Response Models
    private class StatisticsKeysResponse
    {
        /// <summary>
        /// Root of the statistics/keys response. A body without a keys array leaves the empty list
        /// in place, so discovery yields no keys rather than null.
        /// </summary>
        [JsonPropertyName("keys")]
        public List<StatisticsKeyInfo> Keys { get; set; } = new();
    }

    /// <summary>
    /// One catalog entry. Key is the full statistic name sent in history requests and tested by
    /// KeyPattern groups; BaseName is what BaseName groups test.
    /// </summary>
    private class StatisticsKeyInfo
    {
        [JsonPropertyName("key")]
        public string Key { get; set; } = "";
        
        [JsonPropertyName("base_name")]
        public string? BaseName { get; set; }
        
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        
        [JsonPropertyName("scope")]
        public string? Scope { get; set; }

        /// <summary>
        /// Null or empty Policies makes HasRetainedHistory false, and CollectMetricGroupAsync then
        /// drops the key before any history request is built.
        /// </summary>
        [JsonPropertyName("policies")]
        public List<StatisticsKeyPolicy>? Policies { get; set; }

        // Dell stores hourly telemetry for some metrics only (e.g. cluster.cpu.* avg/min/max).
        // Asking for raw keys without a supported retention policy causes /history to return
        // empty stat arrays with a 200 response.
        public bool HasRetainedHistory => Policies is { Count: > 0 };
    }

    /// <summary>
    /// Retention policy entry. Only the presence of entries matters to filtering here; the
    /// interval, retention and persistent values are deserialized but not read anywhere in this
    /// class.
    /// </summary>
    private class StatisticsKeyPolicy
    {
        [JsonPropertyName("interval")]
        public int Interval { get; set; }
        
        [JsonPropertyName("retention")]
        public int Retention { get; set; }
        
        [JsonPropertyName("persistent")]
        public bool Persistent { get; set; }
    }



    /// <summary>
    /// Chooses which property MatchesMetricGroup tests: BaseName compares the catalog base_name,
    /// KeyPattern the full key. Both are case-insensitive prefix tests.
    /// </summary>
    public enum MetricFilterType
    {
        BaseName,     // Filter by base_name property
        KeyPattern    // Filter by key with wildcard pattern
    }

    // Single group definition
    public record MetricGroup(
        string Name,                          // Display name for logging
        MetricFilterType FilterType,          // How to filter keys
        string FilterValue                    // Filter criteria
    );

    // Metrics that the history API retains at hourly granularity rather than 15-minute granularity.
    // These should only be collected on hourly boundaries to avoid flooding with empty responses
    // on the 5/10/20-minute collection cycles. Entries are matched against the group filter value.
    private static readonly HashSet<string> HourlyMetricFilters =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "cluster.cpu.",
            "cluster.protostats.count.",
            "node.load",
        };

    /// <summary>
    /// Fetched only when options.IsRealtime is set. The same summary/client resource is fetched by
    /// FetchAndSaveTopClientsAsync only in non-realtime passes, so one pass never saves it twice.
    /// </summary>
    private static readonly string[] ClientSnapshotEndpoints =
    [
        "/statistics/summary/client"
    ];

    /// <summary>
    /// Each entry is appended after /platform/{version} and fetched in this order. A failure on one
    /// endpoint is logged and the next is still tried, and the query strings become part of the
    /// saved file name.
    /// </summary>
    private static readonly string[] RealtimeOperationalSnapshotEndpoints =
    [
        "/protocols/smb/sessions",
        "/protocols/nfs/nlm/locks",
        "/statistics/summary/workload?bucket=now",
        "/event/eventgroup-occurrences?state=active",
        "/healthcheck/parameters",
    ];

    // ────────────────────────────────────────────────────────────────
    //                    COLLECTION METHODS
    // ────────────────────────────────────────────────────────────────

    /// <param name="iterationCounter">0=first run (24h history+top clients). >0=rolling iteration (20min/iter).</param>
    public async Task<ScanResult> CollectPerformanceOnlyAsync(
    PowerScaleOptions options,
    string scanId,
    CancellationToken ct,
    int iterationCounter = 0)
    {
        // Runs one complete pass and reports success only if at least one metric group yielded
        // history values. An iterationCounter of 0 means a standalone pass: 24-hour history
        // windows, SSH statistics and a crawl manifest. Values above 0 use 20-minute windows, skip
        // hourly-only groups off the hour and tag files with _iterNNN. Any exception in the pass
        // becomes a failed ScanResult, and the session is deleted in finally whatever the outcome.
        var iterDesc = iterationCounter > 0 ? $" (iteration {iterationCounter})" : "";
        _logger.LogInformation("Starting PowerScale performance-only collection for {Hostname}{Iteration}",
            options.Hostname, iterDesc);

        // IsSuccessful starts false and is raised only at the end of the try, so an exception at
        // any step leaves the result failed. A scanId that is not a GUID, such as "abc", gets a
        // fresh random Id.
        var result = new ScanResult
        {
            Id = Guid.TryParse(scanId, out var g) ? g : Guid.NewGuid(),
            Device = options.Hostname,
            ScanType = "PowerScale Performance History",
            ScanDate = DateTimeOffset.UtcNow,
            DirectoryPath = options.WorkingDir,
            IsSuccessful = false
        };
        // Declared outside the try so the finally block can delete whichever session was obtained,
        // even when a later step throws.
        PowerScaleCluster.SessionInfo? authenticatedSession = null;

        try
        {
            // Ensure working directory exists
            Directory.CreateDirectory(options.WorkingDir);

            // Resolve port for the login authorization probe
            var config = new ScanConfig
            {
                Hostname = options.Hostname,
                Username = options.Username,
                Password = options.Password,
                DirectoryPath = options.WorkingDir,
                Port = SessionApiPort
            };

            // Only config.Port (8080) is read from the ScanConfig built above; the credentials are
            // passed to AuthenticateSmartAsync straight from options.
            LogPhaseBoundary(1, "Authenticating performance collection session");
            
            // Hardened smart authentication path with SSH-to-HTTPS failover
            var authResult = await _cluster.AuthenticateSmartAsync(
                _http,
                options.Hostname,
                options.Username,
                options.Password,
                latestApiVer: 23, // Fallback version for auth probe
                port: config.Port,
                ct);

            // Assigned before the null check so finally always receives what authentication
            // returned. A null session throws, and the catch below turns that into a failed
            // result.
            authenticatedSession = authResult.Session;
            if (authResult.Session == null)
                throw new InvalidOperationException("Authentication failed. Cannot proceed with performance collection.");

            _logger.LogInformation("PowerScale: Successfully authenticated using {AuthStyle}", authResult.UsedStyle);

            LogPhaseBoundary(0, "Resolving authenticated API version");
            var detectedApiVersion = await _cluster.GetLatestApiVersionAsync(_http, options.Hostname, authResult.Session, config.Port, ct);
            // Stops before the compatibility report when cancellation arrived during version
            // detection.
            ct.ThrowIfCancellationRequested();
            // The detected version feeds the compatibility report, which may settle on a different
            // one. The report is persisted only when no version is pinned, and its
            // EffectiveCollectionVersion is the version every later URL in this pass uses.
            var compatibilityReport = await _cluster.GenerateCompatibilityReportAsync(
                _http, options.Hostname, authResult.Session, options.WorkingDir,
                detectedApiVersion, null, persistReport: options.PinnedApiVersion == null, secondPass: true,
                pinnedVersion: options.PinnedApiVersion, port: config.Port, ct: ct).ConfigureAwait(false);
            var apiVersion = compatibilityReport.EffectiveCollectionVersion;

            _logger.LogInformation("PowerScale: Using API version {ApiVersion} for performance collection", apiVersion);

            // The protocol snapshot is taken in every pass, realtime or not. Its failures are
            // logged inside the helper and never stop the pass.
            LogPhaseBoundary(8, "Collecting realtime protocol visibility artifacts");
            // Always collect protocol summary snapshot (lightweight, very useful for trends)
            await FetchAndSaveProtocolSnapshotAsync(_http, options, authResult.Session, apiVersion, ct, iterationCounter);

            // Realtime passes add the client summary and the operational snapshots. Both helpers
            // log fetch and write errors per endpoint and continue, but rethrow caller
            // cancellation.
            if (options.IsRealtime)
            {
                await FetchAndSaveClientSnapshotsAsync(_http, options, authResult.Session, apiVersion, ct, iterationCounter);
                await FetchAndSaveRealtimeOperationalSnapshotsAsync(options, authResult.Session, apiVersion, ct, iterationCounter);
            }

            // Top clients can be a very large payload on busy PowerScale clusters, so only collect it
            // when explicitly requested and never as part of a live automatic session.
            if (options.IncludeTopClients && !options.IsRealtime)
            {
            // Save top clients (truly nice to have - relatively small summary data)
                await FetchAndSaveTopClientsAsync(_http, options, authResult.Session, apiVersion, ct, iterationCounter);
            }

            // Define metric groups based on PowerScale → Isilon mapping
            var metricGroups = new[]
            {
                // ────── Cluster Resources ──────

                // Cluster CPU overall (all CPUs averaged across cluster)
                new MetricGroup(
                    Name: "Cluster CPU",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "cluster.cpu."  // Matches: cluster.cpu.all.user.avg, cluster.cpu.all.user.min, etc.
                ),

                // Cluster protocol counts (active connections per protocol across cluster)
                new MetricGroup(
                    Name: "Cluster Protocol Counts",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "cluster.protostats.count."  // Matches: cluster.protostats.count.node48.nfs.total, etc.
                ),

                // Node load averages (1min, 5min, 15min) - represents overall node CPU activity
                new MetricGroup(
                    Name: "Node Load",
                    FilterType: MetricFilterType.BaseName,
                    FilterValue: "node.load"  // Matches: node.load.1min, node.load.5min, node.load.15min (all have base_name=node.load)
                ),

                // External network
                new MetricGroup(
                    Name: "External Network",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "cluster.net.ext."  // Matches: cluster.net.ext.in.octets, cluster.net.ext.bps, etc.
                ),

                // Data Reduction / Deduplication
                new MetricGroup(
                    Name: "Deduplication Metrics",
                    FilterType: MetricFilterType.BaseName,
                    FilterValue: "cluster.dedupe"  // Matches: cluster.dedupe.saved.file.bytes, cluster.dedupe.dedupe.queued, etc.
                ),

                // Cluster-wide filesystem data rates
                new MetricGroup(
                    Name: "Cluster Filesystem Rates",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "ifs."  // Matches: ifs.bytes.in.rate, ifs.bytes.out.rate, ifs.ops.rate, etc.
                ),

                // Cluster disk I/O performance
                new MetricGroup(
                    Name: "Cluster Disk Performance",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "cluster.disk."  // Matches: cluster.disk.xfers.*, cluster.disk.bytes.*, cluster.disk.latency.*
                ),

                // ────── Node-Specific Metrics ──────

                // Node protocol stats
                new MetricGroup(
                    Name: "Node Protocol Stats",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "node.protostats."  // Matches: node.protostats.nfs.ops, node.protostats.smb.ops
                ),

                // Node filesystem stats
                new MetricGroup(
                    Name: "Filesystem Capacity",
                    FilterType: MetricFilterType.BaseName,
                    FilterValue: "node.ifs.space"  // Matches: node.ifs.space.used, node.ifs.space.free (base_name filters out duplicates)
                ),

                // Memory usage
                new MetricGroup(
                    Name: "Memory Usage",
                    FilterType: MetricFilterType.BaseName,
                    FilterValue: "node.memory"  // Matches: node.memory.used, node.memory.free, node.memory.cached.* (base_name filters out .max duplicates)
                ),

                // Cache hit rates
                new MetricGroup(
                    Name: "Cache Performance",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "node.ifs.cache."  // Matches: node.ifs.cache.access, node.ifs.cache.miss
                )
            }.ToList();

            // Add optional node-level metrics if requested
            if (options.IncludeNodeStats)
            {
                _logger.LogInformation("PowerScale: Including detailed node-level statistics (IncludeNodeStats=true)");
                
                // Node CPU keys are narrowed further in MatchesMetricGroup to four-part keys
                // ending in avg or max, so per-CPU or other node.cpu keys are not requested.
                metricGroups.Add(new MetricGroup(
                    Name: "Node CPU Usage",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "node.cpu."  // Matches: node.cpu.interrupt.used, node.cpu.system.used, node.cpu.user.used, node.cpu.idle.used
                ));

                metricGroups.Add(new MetricGroup(
                    Name: "Node Interface Rates",
                    FilterType: MetricFilterType.KeyPattern,
                    FilterValue: "node.net.iface."  // Matches: node.net.iface.bytes.in.rate, node.net.iface.bytes.out.rate
                ));
            }

            // Get all available keys first
            LogPhaseBoundary(0, "Discovering statistics key catalog");
            // An empty catalog, whether from a failed request or an empty response, leaves every
            // group without keys. The pass then ends with zero groups collected and IsSuccessful
            // false.
            var allKeys = await DiscoverAllKeysAsync(_http, options.Hostname, authResult.Session, apiVersion, config.Port, options.WorkingDir, iterationCounter, ct);
            _logger.LogInformation("PowerScale: Discovered {KeyCount} total statistics keys from cluster", allKeys.Count);

            // Process each metric group
            LogPhaseBoundary(8, "Collecting performance history");
            // These totals only include groups whose history returned at least one value sample. A
            // group whose requests succeed but carry no values is not counted.
            var totalGroupsCollected = 0;
            var totalDataPoints = 0;

            foreach (var group in metricGroups)
            {
                // Check if this metric should be skipped because it's hourly-only.
                // The first iteration always collects so fresh data is available immediately.
                if (iterationCounter > 0)
                {
                    // Iterations per hour. A 20-minute interval gives 60 / 20 = 3, so hourly
                    // groups run on iterations 3, 6, 9; a 5-minute interval gives 12. Intervals
                    // over 60 minutes give 0, clamped to 1, so hourly groups run every iteration.
                    // A non-divisor such as 25 gives 2, so hourly groups run every 50 minutes.
                    var effectiveIterations = Math.Max(1, 60 / options.IntervalMinutes);
                    // HourlyMetricFilters is looked up with the whole FilterValue
                    // (case-insensitive), not as a prefix. Only groups whose filter equals an
                    // entry are throttled: Cluster CPU, Cluster Protocol Counts and Node Load.
                    if (HourlyMetricFilters.Contains(group.FilterValue) && iterationCounter % effectiveIterations != 0)
                    {
                        _logger.LogDebug("PowerScale: Skipping hourly metric '{Metric}' on iteration {Iteration} (runs every {IterPerHour} iterations)",
                            group.FilterValue, iterationCounter, effectiveIterations);
                        continue;
                    }
                }

                // Groups run one after another. A failing group returns (false, 0) instead of
                // throwing, so later groups still run.
                var (success, dataPoints) = await CollectMetricGroupAsync(
                    _http, options, authResult.Session, apiVersion,
                    group, allKeys, ct, iterationCounter);

                if (success)
                {
                    totalGroupsCollected++;
                    totalDataPoints += dataPoints;
                }
            }

            LogPhaseBoundary(9, "Collecting advanced performance artifacts");
            // Checked here because the database download that follows catches every exception
            // itself, cancellation included.
            ct.ThrowIfCancellationRequested();
            // Runs in every pass, realtime iterations included, and each run writes its own
            // timestamped copy of the database. Failures are only logged.
            await CollectPerformanceDatabaseAsync(options, iterationCounter, ct);

            LogPhaseBoundary(10, "Rendering performance rollup");
            // A blank path means no rollup was written; that is logged by omission and not treated
            // as an error.
            var perfRollupPath = await PowerScalePerformanceRollupBuilder.WriteAsync(
                options.WorkingDir, iterationCounter, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(perfRollupPath))
                _logger.LogInformation("PowerScale: Wrote performance rollup to {FileName}", perfRollupPath);

            // SSH collection (only on first iteration to avoid spamming commands)
            if (iterationCounter == 0 && !options.IsRealtime)
                {
                    // SSH statistics and the crawl manifest belong to a standalone full pass only.
                    // Realtime runs call CollectAllSshStatsAsync themselves after each iteration
                    // and write the manifest once at the end.
                    _logger.LogInformation("PowerScale: Collecting SSH-based statistics snapshot");
                    await CollectAllSshStatsAsync(options, ct);
                    // Write crawl manifest at end of full scan
                    LogPhaseBoundary(10, "Writing crawl manifest");
                    var manifestPath = await CrawlManifestWriter.WriteAsync(options.WorkingDir, scanId, ct, options.Hostname).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(manifestPath))
                    {
                        _logger.LogInformation("PowerScale: Wrote crawl manifest to {FileName}", manifestPath);
                    }
                    else
                    {
                _logger.LogWarning("PowerScale: Crawl manifest was not written for this scan");
            }
                    }

            // Success means at least one metric group produced values. Snapshot, database, rollup
            // and SSH failures do not affect it.
            result.IsSuccessful = totalGroupsCollected > 0;
            result.ScanMessage = $"Performance history collection complete. Collected {totalGroupsCollected} metric groups with {totalDataPoints:N0} total data points.";

            _logger.LogInformation("PowerScale: Performance collection completed - {Groups} groups, {DataPoints} data points",
                totalGroupsCollected, totalDataPoints);
        }
        catch (Exception ex)
        {
            // Caller cancellation also lands here and becomes a failed result carrying the
            // cancellation message instead of propagating. The realtime loop detects it with its
            // own token check right after its call.
            _logger.LogError(ex, "PowerScale performance collection failed for {Hostname}", options.Hostname);
            result.IsSuccessful = false;
            result.ScanMessage = $"Performance collection failed: {ex.Message}";
        }
        finally
        {
            // Runs on success, failure and cancellation alike, passing whatever session was
            // obtained, which is null if authentication returned none.
            await _cluster.TryDeleteSessionAsync(_http, options.Hostname, authenticatedSession, SessionApiPort).ConfigureAwait(false);
        }

        return result;
    }

    // ────────────────────────────────────────────────────────────────
    //        COLLECT PERFORMANCE FOR SPECIFIED DURATION
    // ────────────────────────────────────────────────────────────────
    /// <summary>
    /// Collects performance history and supporting one-shot artifacts into one working directory.
    /// Iteration 0 includes the one-time 24-hour/top-client collection; later iterations use the
    /// rolling 20-minute window appropriate for packaged triage evidence.
    /// </summary>
    public async Task<ScanResult> CollectRealtimePerformanceAsync(
        PowerScaleOptions options,
        string scanId,
        IProgress<double>? progress,
        IScanManager scanManager,
        CancellationToken ct)
    {
        // Validate interval: PowerScale history has 15-minute default bucket, so smaller intervals are wasteful
        if (options.ScanDurationHours > 0 && options.IntervalMinutes < 5)
        {
            // This applies only when a duration is set. An interval below 5 minutes is raised to 5
            // on a copy of the options made by with, so the caller's object keeps its value.
            _logger.LogInformation("PowerScale: Adjusting interval from {Old} to 5 minutes (minimum allowed)", options.IntervalMinutes);
            options = options with { IntervalMinutes = 5 };
        }

        // Intervals of 5 to 14 minutes are kept but logged as finer than the 15-minute history
        // bucket.
        if (options.IntervalMinutes > 0 && options.IntervalMinutes < 15)
        {
            _logger.LogWarning("PowerScale: Using {IntervalMinutes}-minute interval. Note: PowerScale's default history bucket is 15 minutes. Smaller intervals may increase cluster load without providing additional resolution.", options.IntervalMinutes);
        }

        // Warns when 60 is not a multiple of the interval, because the hourly group throttling in
        // CollectPerformanceOnlyAsync uses integer 60 / interval.
        if (60 % options.IntervalMinutes != 0)
        {
            _logger.LogWarning("PowerScale: IntervalMinutes ({IntervalMinutes}) does not evenly divide into 60. Hourly-only metrics may not run as expected. Consider using 15, 20, 30, or 60 minutes.", options.IntervalMinutes);
        }

        _logger.LogInformation("PowerScale: Starting realtime performance scan: Duration {Hours} hours, Interval {Minutes} minutes",
            options.ScanDurationHours, options.IntervalMinutes);

        // Integer division drops any remainder: 2 hours at 20 minutes gives 6 iterations, 1 hour
        // at 25 minutes gives 60 / 25 = 2. A zero duration gives zero iterations, so the loop
        // never runs and the result reports 0/0 with IsSuccessful false.
        int totalIterations = (options.ScanDurationHours * 60) / options.IntervalMinutes;

        // Create ONE scan entry for the entire realtime duration (not per iteration)
        var realtimeTask = new ScanTask
        {
            Name = $"{options.Hostname} - Realtime Performance",
            Module = "PowerScale",
            Status = "Initializing",
            Message = $"Starting {options.ScanDurationHours} hour performance scan",
            Completed = false
        };
        // One scan row covers the whole run. Finally removes it whether the run completes, fails
        // or is stopped.
        scanManager.AddScan(realtimeTask);

        // One token for both stops: the caller's token and an abort of this row.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, realtimeTask.CancellationTokenSource.Token);
        // Reassigning ct makes every later call observe either the caller's cancellation or a stop
        // on this row. That includes the inner collection passes, the SSH helpers and the interval
        // waits.
        ct = stop.Token;

        var result = new ScanResult
        {
            Id = Guid.TryParse(scanId, out var g) ? g : Guid.NewGuid(),
            Device = options.Hostname,
            ScanType = "PowerScale Realtime Performance",
            ScanDate = DateTimeOffset.UtcNow,
            DirectoryPath = options.WorkingDir,
            IsSuccessful = false
        };
        // Tracks the session from the most recent login so finally can delete it.
        PowerScaleCluster.SessionInfo? authenticatedSession = null;

        try
        {
            int successfulIterations = 0;

            // Authenticate once at the start
            var authResult = await AuthenticateAsync(options, ct);
            // A failed first login returns at once. Finally still deletes whatever session object
            // came back and removes the row.
            authenticatedSession = authResult.Session;
            if (authResult.Session == null)
            {
                result.ScanMessage = "Authentication failed";
                return result;
            }

            // For 5-minute intervals, start immediately
            // For other intervals, wait for first iteration
            if (options.IntervalMinutes != 5)
            {
                // Show initial countdown for other intervals
                scanManager.InvokeOnUI(() =>
                {
                    realtimeTask.Status = "Waiting";
                    realtimeTask.Message = $"Initial delay - Total scan time: {options.ScanDurationHours} hours";
                });

                // Any interval other than exactly 5 minutes waits one full interval before the
                // first collection, so a 2-hour run at 20 minutes starts its first pass after 20
                // minutes.
                _logger.LogInformation("PowerScale: Waiting {Minutes} minutes before starting realtime collection", options.IntervalMinutes);
                progress?.Report(0);
                // A stop during this initial wait throws outside the loop, so the outer catch
                // turns it into a failed result and the row's status is left as Waiting until
                // finally removes it.
                await DelayRealtimeAsync(TimeSpan.FromMinutes(options.IntervalMinutes), ct);
            }
            else
            {
                // 5-minute interval aligns with PowerScale history bucket - start collecting immediately
                _logger.LogInformation("PowerScale: Starting realtime collection immediately (15-minute interval aligns with history bucket)");
                progress?.Report(0);
            }

            // Collect performance data at specified intervals
            for (int i = 0; i < totalIterations && !ct.IsCancellationRequested; i++)
            {
                // Pre-compute time remaining for UI
                var iterationCounter = i + 1;
                // Minutes left, counting this iteration. With 6 iterations of 20 minutes, i = 1
                // gives (6 - 1) * 20 = 100, shown as "1h 40m".
                var scanTimeRemaining = (totalIterations - i) * options.IntervalMinutes;
                var scanTimeRemainingStr = FormatTimeRemaining(scanTimeRemaining);

                try
                {
                    // Update UI once at the start of collection - avoid spamming
                    scanManager.InvokeOnUI(() =>
                    {
                        realtimeTask.Status = "Collecting";
                        realtimeTask.Message = $"Collecting iteration {iterationCounter}/{totalIterations} - Scan time remaining: {scanTimeRemainingStr}";
                    });

                    // Check disk space before each iteration
                    if (!CheckDiskSpace(4294967296)) // 4GB minimum
                    {
                        // Free space is checked on the drive of the collection base path before
                        // each iteration. Under 4294967296 bytes, or when the check itself fails,
                        // the run stops and keeps the iterations done so far.
                        _logger.LogWarning("PowerScale: Insufficient disk space. Stopping realtime scan.");
                        result.ScanMessage = "Realtime scan stopped due to insufficient disk space";
                        break;
                    }

                    // Re-authenticate before each collection to keep session fresh
                    await _cluster.TryDeleteSessionAsync(_http, options.Hostname, authenticatedSession, SessionApiPort).ConfigureAwait(false);
                    // The previous session is deleted and a new one created before every
                    // iteration, so no session has to outlive one interval.
                    authenticatedSession = null;

                    authResult = await AuthenticateAsync(options, ct);
                    authenticatedSession = authResult.Session;
                    // A failed re-login ends the loop. The run is then judged on the iterations
                    // completed before it.
                    if (authResult.Session == null)
                    {
                        _logger.LogError("PowerScale: Re-authentication failed during realtime scan");
                        result.ScanMessage = "Realtime scan stopped due to authentication failure";
                        break;
                    }

                    _logger.LogInformation("PowerScale: Realtime iteration {Current}/{Total} - {TimeRemaining}",
                        iterationCounter, totalIterations, scanTimeRemainingStr);

                    // Collect performance data using the same comprehensive method
                    var iterationResult = await CollectPerformanceOnlyAsync(options, scanId, ct, iterationCounter);

                    // Check for cancellation immediately after collection batch inner-work blocks
                    ct.ThrowIfCancellationRequested();

                    // CollectPerformanceOnlyAsync logs in with its own session, deletes it, and
                    // skips SSH for iteration numbers above 0, so SSH statistics are gathered here
                    // after every iteration. An inner cancellation that the pass turned into a
                    // failed result is caught by the token check just before this call.
                    await CollectAllSshStatsAsync(options, ct);

                    // Update progress
                    var progressPercent = (double)iterationCounter / totalIterations * 100;
                    // Progress is the share of iterations finished: iteration 3 of 6 reports 50.
                    progress?.Report(progressPercent);

                    // Only the inner result decides success. SSH failures are logged inside
                    // CollectAllSshStatsAsync and do not count.
                    if (iterationResult.IsSuccessful)
                    {
                        successfulIterations++;
                        _logger.LogInformation("PowerScale: Realtime iteration {Iteration} completed successfully", iterationCounter);
                    }
                    else
                    {
                        _logger.LogWarning("PowerScale: Realtime iteration {Iteration} failed: {Message}",
                            iterationCounter, iterationResult.ScanMessage);
                    }

                    // Wait for next iteration if not the last one
                    if (i < totalIterations - 1) // Don't sleep after the last iteration
                    {
                        // Show waiting status
                        scanManager.InvokeOnUI(() =>
                        {
                            realtimeTask.Status = "Waiting";
                            realtimeTask.Message = "Waiting for next collection - Scan time remaining: " + scanTimeRemainingStr;
                        });

                        // No wait follows the last iteration. The wait sits inside the try, so an
                        // iteration that throws skips it and the next iteration starts at once.
                        _logger.LogInformation("PowerScale: Waiting {Minutes} minutes for next collection...",
                            options.IntervalMinutes);
                        await DelayRealtimeAsync(TimeSpan.FromMinutes(options.IntervalMinutes), ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A stop inside an iteration marks the row Cancelled and leaves the loop. The
                    // token check after the loop then returns before the manifest is written.
                    _logger.LogInformation("PowerScale: Realtime scan cancelled by user");
                    scanManager.InvokeOnUI(() =>
                    {
                        realtimeTask.Status = "Cancelled";
                        realtimeTask.Message = "Realtime scan cancelled by user";
                    });
                    break;
                }
                catch (Exception ex)
                {
                    // Errors whose message mentions authentication, in any case, stop the run. Any
                    // other error is logged and the loop moves on to the next iteration.
                    _logger.LogError(ex, "PowerScale: Error during realtime iteration {Iteration}", iterationCounter);
                    if (ex.Message.Contains("authentication", StringComparison.OrdinalIgnoreCase))
                    {
                        // Authentication errors should stop the scan
                        break;
                    }
                    // Continue with next iteration for other errors
                }
            }

            // A stopped scan is no success, and its row keeps the status the stop gave it.
            if (ct.IsCancellationRequested)
            {
                // IsSuccessful stays false here, and the manifest write and Completed status below
                // are skipped for a stopped run.
                result.ScanMessage = "Realtime scan cancelled by user";
                return result;
            }

            // One successful iteration is enough: 1 of 6 gives IsSuccessful true with the message
            // reporting 1/6.
            result.IsSuccessful = successfulIterations > 0;
            result.ScanMessage = $"Realtime scan completed with {successfulIterations}/{totalIterations} successful iterations";

            _logger.LogInformation("PowerScale: Realtime scan completed - {Successful}/{Total} iterations",
                successfulIterations, totalIterations);

            LogPhaseBoundary(10, "Writing crawl manifest");
            // The manifest is written once for the whole run, after the last iteration.
            var realtimeManifest = await CrawlManifestWriter.WriteAsync(options.WorkingDir, scanId, ct, options.Hostname).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(realtimeManifest))
            {
                _logger.LogInformation("PowerScale: Wrote crawl manifest to {FileName}", realtimeManifest);
            }
            else
            {
                _logger.LogWarning("PowerScale: Crawl manifest was not written for this scan");
            }

            // Update the single realtime task to completed
            scanManager.InvokeOnUI(() =>
            {
                // The only place the row is marked Completed; finally removes it from the scan
                // manager right afterwards.
                realtimeTask.Status = "Completed";
                realtimeTask.Message = $"Realtime scan completed - {successfulIterations}/{totalIterations} successful";
                realtimeTask.Completed = true;
            });
        }
        catch (Exception ex)
        {
            // Errors outside the loop end here, such as a failure during the initial wait or the
            // manifest write. The row's status is not updated before finally removes it.
            _logger.LogError(ex, "PowerScale realtime performance collection failed for {Hostname}", options.Hostname);
            result.IsSuccessful = false;
            result.ScanMessage = $"Realtime performance collection failed: {ex.Message}";
        }
        finally
        {
            // Deletes the most recent session and removes the row. The using declaration on the
            // linked token source disposes it as the method returns.
            await _cluster.TryDeleteSessionAsync(_http, options.Hostname, authenticatedSession, SessionApiPort).ConfigureAwait(false);
            scanManager.RemoveScan(realtimeTask);
        }

        return result;
    }

    /// <summary>
    /// Helper method to authenticate to PowerScale cluster.
    /// Used by both CollectRealtimePerformanceAsync and CollectPerformanceOnlyAsync.
    /// </summary>
    private async Task<PowerScaleCluster.AuthResult> AuthenticateAsync(PowerScaleOptions options, CancellationToken ct)
    {
        // Builds the same login as CollectPerformanceOnlyAsync: password credentials against port
        // 8080, with API version 23 as the probe fallback. Only config.Port is read from the
        // ScanConfig.
        var config = new ScanConfig
        {
            Hostname = options.Hostname,
            Username = options.Username,
            Password = options.Password,
            DirectoryPath = options.WorkingDir,
            Port = SessionApiPort
        };

        // Smart authentication with SSH-to-HTTPS failover
        return await _cluster.AuthenticateSmartAsync(
            _http,
            options.Hostname,
            options.Username,
            options.Password,
            latestApiVer: 23,
            port: config.Port,
            ct);
    }

    /// <summary>
    /// Virtual, so a derived class can replace the interval wait. The default honours the token and
    /// throws TaskCanceledException when it fires.
    /// </summary>
    internal virtual Task DelayRealtimeAsync(TimeSpan delay, CancellationToken ct)
    {
        return Task.Delay(delay, ct);
    }

    /// <summary>
    /// Checks that the drive holding the collection base path has at least the required free space.
    /// </summary>
    internal virtual bool CheckDiskSpace(long requiredBytes)
    {
        // Any failure to read the drive, such as an unusable path root, returns false. The
        // realtime loop treats false as too little space and stops.
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(ApplicationPaths.CollectBasePath)!);
            return drive.AvailableFreeSpace >= requiredBytes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check disk space");
            return false;
        }
    }

    private string FormatTimeRemaining(TimeSpan remainingTime)
    {
        if (remainingTime.TotalHours >= 1)
        {
            var hours = (int)Math.Ceiling(remainingTime.TotalHours);
            return $"{hours} hour{(hours == 1 ? "" : "s")} remaining";
        }

        var minutes = (int)Math.Ceiling(remainingTime.TotalMinutes);
        return $"{minutes} minute{(minutes == 1 ? "" : "s")} remaining";
    }

    /// <summary>
    /// Formats whole minutes for the scan row: 125 gives "2h 5m", 120 gives "2h", 45 gives "45m",
    /// and 0 or less gives "Finalizing...".
    /// </summary>
    private string FormatTimeRemaining(int totalMinutes)
    {
        if (totalMinutes >= 60)
        {
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;
            return minutes > 0 ? $"{hours}h {minutes}m" : $"{hours}h";
        }

        if (totalMinutes > 0)
            return $"{totalMinutes}m";

        return "Finalizing...";
    }

    // ────────────────────────────────────────────────────────────────
    //                    HTTP HELPERS
    // ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Sends a request with retries on timeouts and transport failures (2s, 4s, 8s backoff).
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(
        HttpClient client,
        HttpRequestMessage request,
        CancellationToken ct,
        int maxRetries = 3)
    {
        // With maxRetries 3 the request is tried up to 4 times, waiting 2, 4 and 8 seconds between
        // attempts; a larger maxRetries reuses 8 seconds for every extra wait. Non-success status
        // codes are returned, not retried, and callers decide what to do with them.
        var delays = new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8) };
        Exception? lastException = null;

        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                // A new message is built for every attempt because HttpClient refuses to send the
                // same HttpRequestMessage twice.
                using var clonedRequest = CloneHttpRequest(request);
                if (attempt > 0)
                {
                    _logger.LogInformation("PowerScale: HTTP retry attempt {Attempt}/{MaxRetries} for {Uri}",
                        attempt, maxRetries, request.RequestUri?.PathAndQuery);
                }

                return await client.SendAsync(clonedRequest, ct);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // A TaskCanceledException while the caller's token is still live is the HttpClient
                // timeout, so it is retried like a transport failure.
                lastException = ex;
                _logger.LogWarning("PowerScale: HTTP request timeout for {Uri} (attempt {Attempt}/{MaxRetries})",
                    request.RequestUri?.PathAndQuery, attempt + 1, maxRetries + 1);
            }
            catch (HttpRequestException ex)
            {
                lastException = ex;
                _logger.LogWarning("PowerScale: HTTP request failed for {Uri} (attempt {Attempt}/{MaxRetries}): {Message}",
                    request.RequestUri?.PathAndQuery, attempt + 1, maxRetries + 1, ex.Message);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation is rethrown at once, with no further attempts.
                _logger.LogDebug("PowerScale: HTTP request cancelled by user for {Uri}", request.RequestUri?.PathAndQuery);
                throw;
            }

            if (attempt < maxRetries)
            {
                // The attempt number indexes the delay table: attempt 0 waits 2 s, attempt 1 waits
                // 4 s, attempt 2 waits 8 s, and any later attempt reuses the last entry.
                var delay = attempt >= delays.Length ? delays[^1] : delays[attempt];
                _logger.LogDebug("PowerScale: Waiting {Seconds} seconds before retry", delay.TotalSeconds);
                // The backoff wait also honours ct, so cancelling during it ends the retries with
                // TaskCanceledException.
                await Task.Delay(delay, ct);
            }
        }

        _logger.LogError("PowerScale: All HTTP retry attempts exhausted for {Uri}", request.RequestUri?.PathAndQuery);
        // Thrown only after every attempt failed with a timeout or transport error; the last such
        // exception is kept as the inner exception.
        throw new HttpRequestException($"Failed after {maxRetries + 1} attempts", lastException);
    }

    /// <summary>
    /// Builds the per-attempt message from the original's method, URI, version and request headers,
    /// reusing the original content reference. Headers are added without validation, so values the
    /// original accepted are carried over as they are.
    /// </summary>
    private HttpRequestMessage CloneHttpRequest(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Content = request.Content,
            Version = request.Version
        };

        foreach (var header in request.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (request.Content != null)
        {
            foreach (var header in request.Content.Headers)
            {
                clone.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        return clone;
    }

    // ────────────────────────────────────────────────────────────────
    //                    DISCOVERY METHODS
    // ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Discovers all available statistics keys from the cluster's live statistics service.
    /// </summary>
    private async Task<List<StatisticsKeyInfo>> DiscoverAllKeysAsync(
        HttpClient client,
        string hostname,
        PowerScaleCluster.SessionInfo session,
        int apiVersion,
        int? port,
        string workingDir,
        int iterationCounter,
        CancellationToken ct)
    {
        // Any failure is logged and yields an empty list rather than an exception, whether it is a
        // non-success status, unparsable JSON or cancellation.
        try
        {
            var url = $"https://{hostname}:{port ?? SessionApiPort}/platform/{apiVersion}/statistics/keys";
            var request = _cluster.CreateRequest(HttpMethod.Get, url, session, hostname);

            using var response = await SendWithRetryAsync(client, request, ct, maxRetries: 3);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);
            // The raw catalog is saved before it is parsed, so a body that fails to deserialize is
            // still kept on disk when saving applies.
            await PersistStatisticsKeysCatalogAsync(json, workingDir, iterationCounter, ct).ConfigureAwait(false);
            // Case-insensitive property names tolerate casing differences in the catalog fields. A
            // null result or a missing keys array becomes an empty list.
            var keyResponse = JsonSerializer.Deserialize<StatisticsKeysResponse>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            return keyResponse?.Keys ?? new List<StatisticsKeyInfo>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover statistics keys");
            return new List<StatisticsKeyInfo>();
        }
    }

    /// <summary>
    /// Saves the catalog only for iterationCounter 0 and 1, a standalone pass and the first
    /// realtime iteration; later iterations skip the write. File and path errors are non-fatal,
    /// caller cancellation is rethrown, and other exceptions reach DiscoverAllKeysAsync, which
    /// returns no keys.
    /// </summary>
    private async Task PersistStatisticsKeysCatalogAsync(string json, string workingDir, int iterationCounter, CancellationToken ct)
    {
        if (iterationCounter > 1)
            return;

        try
        {
            // A second-resolution UTC stamp keeps catalogs from different passes apart.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            // SafeUnder builds the path under the working directory; every file this class writes
            // gets its path from it.
            var filePath = WritePathBuilder.SafeUnder(workingDir, $"statistics_keys_{stamp}.json");
            await File.WriteAllTextAsync(filePath, json, ct).ConfigureAwait(false);
            _logger.LogInformation("PowerScale: [Phase 0] Persisted statistics keys catalog to {FileName}", Path.GetFileName(filePath));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning(ex, "PowerScale: Failed to persist statistics keys catalog (non-fatal)");
        }
    }

    /// <summary>
    /// Turns one group definition into key names. A key must have a retention policy and match the
    /// group's filter, and with no such key the group counts as failed without any request.
    /// </summary>
    private async Task<(bool success, int dataPoints)> CollectMetricGroupAsync(
    HttpClient client,
    PowerScaleOptions options,
    PowerScaleCluster.SessionInfo session,
    int apiVersion,
    MetricGroup group,
    List<StatisticsKeyInfo> allKeys,
    CancellationToken ct,
    int iterationCounter = 0)
    {
        try
        {
            // Filter keys based on the group's filter type
            var matchingKeys = allKeys
                .Where(k => k.HasRetainedHistory && MatchesMetricGroup(k, group))
                .Select(k => k.Key)
                .ToList();

            if (matchingKeys.Count == 0)
            {
                _logger.LogWarning("PowerScale: No keys found for metric group '{GroupName}' using filter '{FilterValue}'",
                    group.Name, group.FilterValue);
                return (false, 0);
            }

            // The trimmed filter becomes the file-name stem: "cluster.cpu." becomes "cluster.cpu",
            // later saved as perf_history_cluster_cpu_<stamp>.json.
            _logger.LogInformation("PowerScale: Collecting history for '{GroupName}' ({KeyCount} keys)",
                group.Name, matchingKeys.Count);

            // Use the filter value as the prefix for file naming (removes trailing . and *)
            var prefix = group.FilterValue.TrimEnd('.', '*');

            // Fetch historical data
            return await FetchAndSaveHistoricalDataAsync(
                client, options, session, apiVersion,
                prefix, matchingKeys, ct, iterationCounter);
        }
        catch (Exception ex)
        {
            // Exceptions from filtering or from the fetch are logged, and the group reports
            // (false, 0) so the group loop continues.
            _logger.LogError(ex, "Failed to collect historical data for group '{GroupName}'", group.Name);
            return (false, 0);
        }
    }

    // ────────────────────────────────────────────────────────────────
    //                    HISTORY/STATISTICS API METHODS
    // ────────────────────────────────────────────────────────────────

    private async Task<(bool success, int dataPoints)> FetchAndSaveHistoricalDataAsync(
        HttpClient client,
        PowerScaleOptions options,
        PowerScaleCluster.SessionInfo session,
        int apiVersion,
        string groupName,
        List<string> keys,
        CancellationToken ct,
        int iterationCounter = 0)
    {
        // Batch keys by URI length to avoid URI Too Long errors
        var batches = BatchKeysByUriLength(keys, maxLength: 7000);
        // Sends one history request per key batch and saves each successful body as its own JSON
        // file. Batches are sized so their comma-joined keys stay within 7000 characters. A failed
        // batch is logged and skipped, and the group succeeds if its batches together produced at
        // least one value sample.
        var totalDataPoints = 0;
        var batchNumber = 0;

        foreach (var batch in batches)
        {
            batchNumber++;

            try
            {
                var keysParam = string.Join(",", batch);

                // Hardware metrics at node/protocol level (node.*) are often not broadcast
                // unless an explicit device filter is specified. Ask once for all devices so
                // the history API can distinguish true "no device data" from "devid omitted".
                var requestAllNodeDevices = batch
                    .Any(key => key.StartsWith("node.", StringComparison.OrdinalIgnoreCase));

                // Use history API to get the most recent continuous history
                // Note: no &limit — that caps the total combined Values arrays across ALL
                // devices/keys in the response, not per-key. With many nodes the limit gets
                // consumed quickly by the first device and starves the rest entirely.
                var queryString = $"keys={keysParam}&degraded=true&interval={HistoryIntervalSeconds}&summarize=false";
                // One key starting with node. is enough to add devid=all to the whole batch.
                if (requestAllNodeDevices)
                    queryString += "&devid=all";

                // The window depends only on iterationCounter. Iteration 0 asks for the last 86400
                // seconds (24 hours); any later iteration asks for the last 1200 seconds (20
                // minutes).
                if (iterationCounter == 0)
                {
                    // --- FIRST ITERATION ONLY: 24-hour history dump ---
                    var nowEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var beginEpoch = nowEpoch - (long)TimeSpan.FromHours(24).TotalSeconds;
                    queryString += $"&begin={beginEpoch}&end={nowEpoch}";
                    _logger.LogDebug("PowerScale: Using 24-hour window for historical data (begin={Begin}, end={End})", beginEpoch, nowEpoch);
                }
                else
                {
                    // --- SUBSEQUENT ITERATIONS: live 20-minute rolling window ---
                    var nowEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var twentyMinAgo = nowEpoch - (long)TimeSpan.FromMinutes(20).TotalSeconds;
                    queryString += $"&begin={twentyMinAgo}&end={nowEpoch}";
                    _logger.LogDebug("PowerScale: Using 20-minute rolling window for realtime data (begin={Begin}, end={End})", twentyMinAgo, nowEpoch);
                }
                var url = $"https://{options.Hostname}:{SessionApiPort}/platform/{apiVersion}/statistics/history?{queryString}";

                _logger.LogDebug("PowerScale: Fetching history batch {BatchNumber}/{BatchCount} for '{GroupName}' ({KeyCount} keys)",
                    batchNumber, batches.Count, groupName, batch.Count);
                    // A non-success status is handled below without throwing; only exceptions
                    // reach the batch catch.
                    var request = _cluster.CreateRequest(HttpMethod.Get, url, session, options.Hostname);
                    using var response = await SendWithRetryAsync(client, request, ct, 3);
                    
                    if (!response.IsSuccessStatusCode)
                    {
                        // A failed devid=all request gets one retry without that parameter. Its
                        // status, not an exception, decides whether the batch is saved or skipped.
                        if (requestAllNodeDevices)
                        {
                            _logger.LogInformation(
                                "PowerScale: statistics/history with devid=all failed for '{GroupName}' batch {BatchNumber} with {StatusCode}; retrying without explicit devid",
                                groupName,
                                batchNumber,
                                response.StatusCode);

                            // Ordinal removal of the exact &devid=all fragment leaves every other
                            // parameter, including the time window, as first sent.
                            var fallbackQueryString = queryString.Replace(
                                "&devid=all",
                                string.Empty,
                                StringComparison.Ordinal);
                            var fallbackUrl = $"https://{options.Hostname}:{SessionApiPort}/platform/{apiVersion}/statistics/history?{fallbackQueryString}";
                            var fallbackRequest = _cluster.CreateRequest(HttpMethod.Get, fallbackUrl, session, options.Hostname);

                            using var fallbackResponse = await SendWithRetryAsync(client, fallbackRequest, ct, 3);
                            if (!fallbackResponse.IsSuccessStatusCode)
                            {
                                _logger.LogWarning("PowerScale: History request failed for '{GroupName}' batch {BatchNumber}: {StatusCode}",
                                    groupName, batchNumber, fallbackResponse.StatusCode);
                                // Both the first and the fallback request failed, so nothing is
                                // saved for this batch.
                                continue;
                            }

                            var fallbackJson = await fallbackResponse.Content.ReadAsStringAsync(ct);
                            // Counting parses the body. Invalid JSON throws here, before the file
                            // is written, so the batch is not saved and the catch below logs it.
                            var (fallbackValueCount, fallbackStatCount, fallbackDeviceCount) =
                                CountHistoricalValuesAndDevices(fallbackJson);
                            totalDataPoints += fallbackValueCount;
                            // false leaves the device count out of the log, since this request
                            // carried no devid.
                            LogHistoricalBatchResults(
                                groupName,
                                batchNumber,
                                fallbackStatCount,
                                fallbackValueCount,
                                fallbackDeviceCount,
                                false);

                            var fallbackTimestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                            var fallbackSafeGroupName = groupName.Replace('.', '_').Replace('/', '_').Replace("*", "_wildcard");
                            // Batch and iteration suffixes appear only with several batches or a
                            // realtime iteration. Batch 2 of iteration 3 for "cluster.cpu" gives
                            // perf_history_cluster_cpu_batch2_iter003_<stamp>.json, the same
                            // pattern as the main path.
                            var fallbackBatchSuffix = batches.Count > 1 ? $"_batch{batchNumber}" : "";
                            var fallbackIterSuffix = iterationCounter > 0 ? $"_iter{iterationCounter:D3}" : "";
                            var fallbackFilename = WritePathBuilder.SafeUnder(options.WorkingDir, $"perf_history_{fallbackSafeGroupName}{fallbackBatchSuffix}{fallbackIterSuffix}_{fallbackTimestamp}.json");

                            await File.WriteAllTextAsync(fallbackFilename, fallbackJson, ct);
                            var fallbackInfo = new FileInfo(fallbackFilename);
                            _logger.LogInformation("PowerScale: WROTE FILE: {FileName} ({FileSize:N0} bytes, {DataPoints:N0} value samples)",
                                fallbackFilename, fallbackInfo.Length, fallbackValueCount);
                            _logger.LogDebug("PowerScale: First 500 chars of response: {SampleData}",
                                fallbackJson.Substring(0, Math.Min(500, fallbackJson.Length)));

                            // The fallback path has saved this batch, so the main-path save below
                            // is skipped.
                            continue;
                        }

                        // Without devid=all there is no fallback; the failed batch is logged and
                        // skipped.
                        _logger.LogWarning("PowerScale: History request failed for '{GroupName}' batch {BatchNumber}: {StatusCode}",
                            groupName, batchNumber, response.StatusCode);
                        continue;
                    }

                var json = await response.Content.ReadAsStringAsync(ct);
                // As in the fallback, the count comes from parsing before the write, so an
                // unparsable body is not saved.
                var (dataPoints, statCount, deviceCount) = CountHistoricalValuesAndDevices(json);

                totalDataPoints += dataPoints;

                LogHistoricalBatchResults(
                    groupName,
                    batchNumber,
                    statCount,
                    dataPoints,
                    deviceCount,
                    requestAllNodeDevices);

                // Save to file with proper path validation. Include an iteration suffix for
                // realtime runs so each sample window is preserved.
                var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // Dots and slashes become underscores and any '*' becomes "_wildcard", keeping the
                // group stem usable in a file name.
                var safeGroupName = groupName.Replace('.', '_').Replace('/', '_').Replace("*", "_wildcard");
                var batchSuffix = batches.Count > 1 ? $"_batch{batchNumber}" : "";
                // D3 pads the iteration to three digits: 7 becomes _iter007, and 1234 stays
                // _iter1234.
                var iterSuffix = iterationCounter > 0 ? $"_iter{iterationCounter:D3}" : "";
                var filename = $"perf_history_{safeGroupName}{batchSuffix}{iterSuffix}_{timestamp}.json";
                var filePath = WritePathBuilder.SafeUnder(options.WorkingDir, filename);

                await File.WriteAllTextAsync(filePath, json, ct);
                var fileInfo = new FileInfo(filePath);

                _logger.LogInformation("PowerScale: WROTE FILE: {FileName} ({FileSize:N0} bytes, {DataPoints:N0} value samples)",
                    filePath, fileInfo.Length, dataPoints);
                // Logs the first 500 characters, or the whole body if it is shorter.
                _logger.LogDebug("PowerScale: First 500 chars of response: {SampleData}",
                    json.Substring(0, Math.Min(500, json.Length)));
            }
            catch (Exception ex)
            {
                // Any exception for a batch, caller cancellation included, is logged here and the
                // loop moves on to the next batch.
                _logger.LogError(ex, $"Failed to fetch history batch {batchNumber} for '{groupName}'");
            }
        }

        // A group counts as collected only if the summed value samples exceed zero: three batches
        // with 0, 12 and 0 samples return (true, 12).
        return (totalDataPoints > 0, totalDataPoints);
    }

    /// <summary>
    /// Both filter types are case-insensitive prefix tests, and a key with no base_name never
    /// matches a BaseName group. The node.cpu. pattern alone also requires
    /// IsAggregateNodeCpuHistoryKey to pass.
    /// </summary>
    private static bool MatchesMetricGroup(StatisticsKeyInfo keyInfo, MetricGroup group)
    {
        return group.FilterType switch
        {
            MetricFilterType.BaseName =>
                keyInfo.BaseName?.StartsWith(group.FilterValue, StringComparison.OrdinalIgnoreCase) == true,
            MetricFilterType.KeyPattern =>
                keyInfo.Key.StartsWith(group.FilterValue, StringComparison.OrdinalIgnoreCase)
                && (!string.Equals(group.FilterValue, "node.cpu.", StringComparison.OrdinalIgnoreCase)
                    || IsAggregateNodeCpuHistoryKey(keyInfo.Key)),
            _ => false
        };
    }

    /// <summary>
    /// Accepts only four-part node.cpu keys ending in avg or max. node.cpu.user.avg and
    /// node.cpu.idle.max pass; node.cpu.user.used and the five-part node.cpu.0.user.avg do not.
    /// &amp;&amp; binds tighter than ||, so each length check pairs with its own suffix test.
    /// </summary>
    internal static bool IsAggregateNodeCpuHistoryKey(string key)
    {
        if (!key.StartsWith("node.cpu.", StringComparison.OrdinalIgnoreCase)) return false;

        var components = key.Split('.');
        return components.Length == 4 &&
               components[3].Equals("avg", StringComparison.OrdinalIgnoreCase) ||
               components.Length == 4 &&
               components[3].Equals("max", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses a history body into value samples, stat entries and distinct devids. A body without a
    /// stats array counts as (0, 0, 0), and invalid JSON throws from Parse.
    /// </summary>
    internal static (int valueSamples, int stats, int devices) CountHistoricalValuesAndDevices(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("stats", out var stats) ||
            stats.ValueKind != JsonValueKind.Array)
        {
            return (0, 0, 0);
        }

        var valueSamples = 0;
        var statCount = 0;
        var devices = new HashSet<int>();

        foreach (var stat in stats.EnumerateArray())
        {
            statCount++;

            // Only integer devid values count toward the device total; stats without one still
            // count as stats.
            if (stat.TryGetProperty("devid", out var devidProp) && devidProp.TryGetInt32(out var devid))
                devices.Add(devid);

            if (!stat.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var value in values.EnumerateArray())
            {
                if (!value.TryGetProperty("value", out var valueValue))
                    continue;

                // An array value counts its elements, null counts zero and any other value counts
                // one. Two stats on devids 1 and 2, each with three scalar values, give (6, 2, 2).
                valueSamples += valueValue.ValueKind switch
                {
                    JsonValueKind.Array => valueValue.GetArrayLength(),
                    JsonValueKind.Null => 0,
                    _ => 1
                };
            }
        }

        return (valueSamples, statCount, devices.Count);
    }

    private void LogHistoricalBatchResults(
        string groupName,
        int batchNumber,
        int statCount,
        int dataPointCount,
        int deviceCount,
        bool requestedAllNodeDevices)
    {
        // The device count is logged only when the request asked for devid=all, where it shows how
        // many devices answered.
        if (requestedAllNodeDevices)
        {
            _logger.LogInformation(
                "PowerScale: Retrieved {ValueCount:N0} value samples across {StatCount:N0} stats for '{GroupName}' batch {BatchNumber} covering {DeviceCount:N0} device(s)",
                dataPointCount,
                statCount,
                groupName,
                batchNumber,
                deviceCount);
            return;
        }

        _logger.LogInformation(
            "PowerScale: Retrieved {ValueCount:N0} value samples across {StatCount:N0} stats for '{GroupName}' batch {BatchNumber}",
            dataPointCount,
            statCount,
            groupName,
            batchNumber);
    }

    /// <summary>
    /// Batches keys to avoid URI Too Long errors.
    /// Maximum safe URI length is approximately 8192 characters.
    /// We use 7000 to leave room for other query parameters.
    /// </summary>
    private List<List<string>> BatchKeysByUriLength(List<string> keys, int maxLength)
    {
        // Greedy split in input order. Each key costs its length plus one for the comma, and a
        // batch closes when the next key would push it past maxLength. With 39-character keys (40
        // each) and maxLength 7000, each batch holds 175 keys. A key longer than maxLength still
        // gets a batch of its own, and empty input gives no batches.
        var batches = new List<List<string>>();
        var currentBatch = new List<string>();
        var currentLength = 0;

        foreach (var key in keys)
        {
            var keyLength = key.Length + 1; // +1 for comma separator

            if (currentLength + keyLength > maxLength && currentBatch.Count > 0)
            {
                // Current batch is full, start a new one
                batches.Add(new List<string>(currentBatch));
                // The batch was added as a copy, so clearing and reusing currentBatch leaves the
                // stored batch intact.
                currentBatch.Clear();
                currentLength = 0;
            }

            currentBatch.Add(key);
            currentLength += keyLength;
        }

        // Add the last batch if it has any keys
        if (currentBatch.Count > 0)
        {
            // The last batch is added as it is, since nothing reuses the list afterwards.
            batches.Add(currentBatch);
        }

        return batches;
    }

    // ────────────────────────────────────────────────────────────────
    //                    PROTOCOL SNAPSHOT COLLECTION
    // ────────────────────────────────────────────────────────────────
    private async Task FetchAndSaveProtocolSnapshotAsync(
        HttpClient client,
        PowerScaleOptions options,
        PowerScaleCluster.SessionInfo session,
        int apiVersion,
        CancellationToken ct,
        int iterationCounter = 0)
    {
        // Fetches cluster-scope protocol statistics and saves the body unparsed. Every failure,
        // cancellation included, is logged as a warning and not rethrown.
        try
        {
            ct.ThrowIfCancellationRequested();
            var url = $"https://{options.Hostname}:{SessionApiPort}/platform/{apiVersion}/statistics/protocols?scope=cluster";
            var request = _cluster.CreateRequest(HttpMethod.Get, url, session, options.Hostname);
            using var response = await SendWithRetryAsync(client, request, ct, 3);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);

            var iterSuffix = iterationCounter > 0 ? $"_iter{iterationCounter:D3}" : "";
            // Here the iteration suffix follows the timestamp, e.g.
            // cluster_protocols_snapshot_<stamp>_iter004.json.
            var fileName = $"cluster_protocols_snapshot_{DateTime.UtcNow:yyyyMMdd_HHmmss}{iterSuffix}.json";
            await File.WriteAllTextAsync(WritePathBuilder.SafeUnder(options.WorkingDir, fileName), json, ct);
            _logger.LogInformation("PowerScale: Saved protocol snapshot to {FileName}", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PowerScale: Failed to fetch protocol snapshot (non-critical)");
        }
    }

    /// <summary>
    /// Same pattern as the protocol snapshot, applied to the client summary. It is reached only
    /// from non-realtime passes with IncludeTopClients set, and all failures are logged and not
    /// rethrown.
    /// </summary>
    private async Task FetchAndSaveTopClientsAsync(
    HttpClient client,
    PowerScaleOptions options,
    PowerScaleCluster.SessionInfo session,
    int apiVersion,
    CancellationToken ct,
    int iterationCounter = 0)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var url = $"https://{options.Hostname}:{SessionApiPort}/platform/{apiVersion}/statistics/summary/client";
            var request = _cluster.CreateRequest(HttpMethod.Get, url, session, options.Hostname);
            using var response = await SendWithRetryAsync(client, request, ct, 3);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);

            var iterSuffix = iterationCounter > 0 ? $"_iter{iterationCounter:D3}" : "";
            var fileName = $"top_clients_{DateTime.UtcNow:yyyyMMdd_HHmmss}{iterSuffix}.json";
            await File.WriteAllTextAsync(WritePathBuilder.SafeUnder(options.WorkingDir, fileName), json, ct);
            _logger.LogInformation("PowerScale: Saved top clients summary to {FileName}", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PowerScale: Failed to fetch top clients summary (non-critical)");
        }
    }

    /// <summary>
    /// Unlike the two helpers above, this one rethrows caller cancellation. HTTP, timeout, JSON and
    /// file errors are logged per endpoint and the loop continues; other exception types propagate
    /// to CollectPerformanceOnlyAsync's catch and fail the pass.
    /// </summary>
    private async Task FetchAndSaveClientSnapshotsAsync(
        HttpClient client,
        PowerScaleOptions options,
        PowerScaleCluster.SessionInfo session,
        int apiVersion,
        CancellationToken ct,
        int iterationCounter = 0)
    {
        foreach (var endpoint in ClientSnapshotEndpoints)
        {
            try
            {
                var url = $"https://{options.Hostname}:{SessionApiPort}/platform/{apiVersion}{endpoint}";
                var request = _cluster.CreateRequest(HttpMethod.Get, url, session, options.Hostname);
                using var response = await SendWithRetryAsync(client, request, ct, 3);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(ct);
                var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // trimStatisticsPrefix drops "/statistics/", so "/statistics/summary/client"
                // yields client_snapshot_summary_client_<stamp>.json.
                var safeEndpoint = BuildSnapshotEndpointFileSuffix(endpoint, trimStatisticsPrefix: true);
                var iterSuffix = iterationCounter > 0 ? $"_iter{iterationCounter:D3}" : string.Empty;
                var fileName = $"client_snapshot_{safeEndpoint}_{timestamp}{iterSuffix}.json";

                await File.WriteAllTextAsync(WritePathBuilder.SafeUnder(options.WorkingDir, fileName), json, ct);
                _logger.LogInformation("PowerScale: Saved client snapshot to {FileName}", fileName);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "PowerScale: Failed to fetch client snapshot from {Endpoint} (non-critical)", endpoint);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "PowerScale: Timed out fetching client snapshot from {Endpoint} (non-critical)", endpoint);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "PowerScale: Invalid JSON while processing client snapshot from {Endpoint} (non-critical)", endpoint);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                _logger.LogWarning(ex, "PowerScale: Failed to save client snapshot from {Endpoint} (non-critical)", endpoint);
            }
        }
    }

    /// <summary>
    /// Returns the full paths of the files written, in endpoint order; endpoints that failed are
    /// absent from the list.
    /// </summary>
    internal async Task<IReadOnlyList<string>> FetchAndSaveRealtimeOperationalSnapshotsAsync(
        PowerScaleOptions options,
        PowerScaleCluster.SessionInfo session,
        int apiVersion,
        CancellationToken ct,
        int iterationCounter = 0)
    {
        var writtenFiles = new List<string>();

        foreach (var endpoint in RealtimeOperationalSnapshotEndpoints)
        {
            try
            {
                // Checked before each endpoint so a stop between requests ends the loop instead of
                // starting the next request.
                ct.ThrowIfCancellationRequested();
                var url = $"https://{options.Hostname}:{SessionApiPort}/platform/{apiVersion}{endpoint}";
                var request = _cluster.CreateRequest(HttpMethod.Get, url, session, options.Hostname);
                using var response = await SendWithRetryAsync(_http, request, ct, 3);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(ct);
                var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                var fileName = BuildRealtimeSnapshotFileName(endpoint, timestamp, iterationCounter);
                var filePath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

                await File.WriteAllTextAsync(filePath, json, ct);
                writtenFiles.Add(filePath);
                _logger.LogInformation("PowerScale: Saved realtime operational snapshot to {FileName}", fileName);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "PowerScale: Failed to fetch realtime operational snapshot from {Endpoint} (non-critical)", endpoint);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "PowerScale: Timed out fetching realtime operational snapshot from {Endpoint} (non-critical)", endpoint);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                _logger.LogWarning(ex, "PowerScale: Failed to save realtime operational snapshot from {Endpoint} (non-critical)", endpoint);
            }
        }

        return writtenFiles;
    }

    /// <summary>
    /// Flattens an endpoint into a file-name fragment: leading and trailing slashes are trimmed,
    /// then / ? &amp; = and - become underscores. "/event/eventgroup-occurrences?state=active"
    /// gives event_eventgroup_occurrences_state_active.
    /// </summary>
    internal static string BuildSnapshotEndpointFileSuffix(string endpoint, bool trimStatisticsPrefix = false)
    {
        var normalizedEndpoint = trimStatisticsPrefix
            ? endpoint.Replace("/statistics/", string.Empty, StringComparison.Ordinal)
            : endpoint;

        return normalizedEndpoint
            .Trim('/')
            .Replace("/", "_", StringComparison.Ordinal)
            .Replace("?", "_", StringComparison.Ordinal)
            .Replace("&", "_", StringComparison.Ordinal)
            .Replace("=", "_", StringComparison.Ordinal)
            .Replace("-", "_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Realtime operational names keep the statistics segment.
    /// "/statistics/summary/workload?bucket=now" at iteration 12 gives
    /// realtime_snapshot_statistics_summary_workload_bucket_now_&lt;stamp&gt;_iter012.json;
    /// iteration 0 adds no suffix.
    /// </summary>
    internal static string BuildRealtimeSnapshotFileName(string endpoint, string timestamp, int iterationCounter)
    {
        var safeEndpoint = BuildSnapshotEndpointFileSuffix(endpoint);
        var iterSuffix = iterationCounter > 0
            ? $"_iter{iterationCounter:D3}"
            : string.Empty;

        return $"realtime_snapshot_{safeEndpoint}_{timestamp}{iterSuffix}.json";
    }

    // ────────────────────────────────────────────────────────────────
    //                    PERFORMANCE DATABASE COLLECTION
    // ────────────────────────────────────────────────────────────────
    internal virtual async Task CollectPerformanceDatabaseAsync(
        PowerScaleOptions options, 
        int iterationCounter = 0,
        CancellationToken ct = default)
    {
        // Copies the statistics persistence database over SCP on port 22 with the same password
        // credentials. Every failure, caller cancellation included, ends in a logged warning and
        // is not rethrown to the pass.
        try
        {
            // A blank SshTargetNode falls back to the cluster hostname, as in
            // CollectAllSshStatsAsync.
            var target = !string.IsNullOrWhiteSpace(options.SshTargetNode) ? options.SshTargetNode : options.Hostname;
            _logger.LogInformation("PowerScale: Attempting to collect performance database from {Path} via {Target}", 
                "/ifs/.ifsvar/modules/stats/persistence.db", target == options.Hostname ? "cluster" : $"specific node ({target})");

            var connInfo = new ConnectionInfo(target, 22, options.Username,
                new PasswordAuthenticationMethod(options.Username, options.Password))
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            using var scpClient = new ScpClient(connInfo);
            scpClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(600);
            
            // Connect with timeout
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The connect gets 30 seconds on a token linked to ct. Either limit ending is
                // reported as a connection timeout, and the method returns without a file.
                connectCts.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    await Task.Run(() => scpClient.Connect(), connectCts.Token).WaitAsync(connectCts.Token);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("PowerScale: SCP connection timeout while collecting performance database");
                    return;
                }
            }

            // Guards against a client that is not connected once Connect has returned.
            if (!scpClient.IsConnected)
            {
                _logger.LogWarning("PowerScale: Failed to establish SCP connection for performance database");
                return;
            }

            _logger.LogDebug("PowerScale: SCP connection established for performance database collection");

            // Create filename with timestamp and iteration counter for realtime mode
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            var iterSuffix = iterationCounter > 0 ? $"_iter{iterationCounter:D3}" : "";
            // Each call writes a new file: performance_persistence_<stamp>.db for a standalone
            // pass, with _iterNNN added for realtime iterations.
            var fileName = $"performance_persistence_{timestamp}{iterSuffix}.db";
            var localPath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

            _logger.LogInformation("PowerScale: Downloading performance database to {LocalPath}", fileName);

            // Download the performance database file using SCP
            using (var fileStream = File.Create(localPath))
            {
                // Download with timeout protection
                using (var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The download gets up to 600 seconds. On expiry or caller cancellation the
                    // partial file is closed and deleted before returning.
                    downloadCts.CancelAfter(TimeSpan.FromSeconds(600));
                    try
                    {
                        await Task.Run(() =>
                            scpClient.Download("/ifs/.ifsvar/modules/stats/persistence.db", fileStream),
                            downloadCts.Token).WaitAsync(downloadCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("PowerScale: Download timeout while collecting performance database");
                        // Closed before deletion because the open stream still holds the file.
                        fileStream.Close();
                        // Delete incomplete file
                        try { File.Delete(localPath); } catch { }
                        return;
                    }
                }
            }

            // Verify successful download
            var fileInfo = new FileInfo(localPath);
            // A missing or zero-length file after the download is deleted, so no empty database
            // stays in the working directory.
            if (fileInfo.Exists && fileInfo.Length > 0)
            {
                _logger.LogInformation("PowerScale: Successfully collected performance database: {FileName} ({Size:N0} bytes)",
                    fileName, fileInfo.Length);
            }
            else
            {
                _logger.LogWarning("PowerScale: Performance database file was empty or not created");
                try { File.Delete(localPath); } catch { }
            }
        }
        catch (Renci.SshNet.Common.SshAuthenticationException authEx)
        {
            _logger.LogWarning("PowerScale: Authentication failed for performance database collection: {Message}. User may need Backup Admin role.",
                authEx.Message);
        }
        catch (Renci.SshNet.Common.SshConnectionException connEx)
        {
            _logger.LogWarning("PowerScale: SSH connection failed for performance database: {Message}",
                connEx.Message);
        }
        catch (Renci.SshNet.Common.ScpException scpEx)
        {
            // SCP errors are classified by message text. Permission and missing-file cases get
            // their own hints; anything else logs the raw message.
            if (scpEx.Message.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("PowerScale: Permission denied accessing performance database. User needs Backup Admin role.");
            }
            else if (scpEx.Message.Contains("No such file", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("PowerScale: Performance database not found at {Path}. May be running Isilon 8.1.2 or stats module not enabled.",
                    "/ifs/.ifsvar/modules/stats/persistence.db");
            }
            else
            {
                _logger.LogWarning("PowerScale: SCP error collecting performance database: {Message}",
                    scpEx.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PowerScale: Failed to collect performance database (non-critical)");
        }
    }

    // ────────────────────────────────────────────────────────────────
    //                        SSH stats collection
    // ────────────────────────────────────────────────────────────────
    internal virtual async Task CollectAllSshStatsAsync(PowerScaleOptions options, CancellationToken ct)
    {
        // Opens one SSH session and runs six collection commands in fixed order with a 1-second
        // pause between each, writing one file per command. A connection timeout or a client left
        // disconnected returns early. Every other exception, cancellation included, is logged as a
        // warning and not rethrown.
        var target = !string.IsNullOrWhiteSpace(options.SshTargetNode) ? options.SshTargetNode : options.Hostname;
        _logger.LogInformation("PowerScale: Establishing SSH connection to {Target} for statistics collection.",
            target == options.Hostname ? "cluster" : $"specific node ({target})");
        
        try
        {
            // Reset node hostname logging for this collection session
            _nodeHostnameLogged = false;
            
            var connInfo = new ConnectionInfo(target, 22, options.Username,
                new PasswordAuthenticationMethod(options.Username, options.Password))
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            using var sshClient = new SshClient(connInfo);
            
            // Connect with timeout
            try
            {
                // The token only keeps Connect from being scheduled; once started, the connect is
                // bounded by the 30-second ConnectionInfo timeout.
                await Task.Run(() => sshClient.Connect(), ct);
            }
            catch (SshOperationTimeoutException)
            {
                _logger.LogWarning("PowerScale: SSH connection timeout for statistics collection.");
                return;
            }

            if (!sshClient.IsConnected)
            {
                _logger.LogWarning("PowerScale: Failed to establish SSH connection for statistics collection.");
                return;
            }

            _logger.LogInformation("PowerScale: SSH connection established. Running collection commands.");

            // Check statistics daemon health first
            var isDaemonHealthy = await CheckStatisticsDaemonHealth(sshClient, ct);
            // The health result only changes the log; collection runs either way.
            if (!isDaemonHealthy)
            {
                _logger.LogWarning("PowerScale: Statistics daemon health check failed. Attempting collection anyway.");
            }

            // Execute statistics collection commands
            // Add a small delay between commands to prevent rate limiting (HTTP 429)
            var commandDelay = TimeSpan.FromSeconds(1);
            
            // Order matters for the hostname log. This first command goes through
            // ExecuteSshCommandWithDynamicKeyRemoval, which does not log it, so the node hostname
            // is logged by the NFS3 client command that follows.
            await ExecuteNodeClientStatsCommand(sshClient, options, ct);
            await Task.Delay(commandDelay, ct);
            
            await ExecuteNfs3ClientStatsCommand(sshClient, options, ct);
            await Task.Delay(commandDelay, ct);
            
            await ExecuteNodeProtocolStatsCommand(sshClient, options, ct);
            await Task.Delay(commandDelay, ct);
            
            await ExecuteNfs3ProtocolStatsCommand(sshClient, options, ct);
            await Task.Delay(commandDelay, ct);
            
            await ExecuteClusterStatusCommand(sshClient, options, ct);
            await Task.Delay(commandDelay, ct);
            
            await ExecuteJobStatusCommand(sshClient, options, ct);

            // Reached only if every command returned; the using declaration disposes the client
            // when the method exits.
            _logger.LogInformation("PowerScale: All SSH commands completed. Disconnecting.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PowerScale: Error during SSH statistics collection.");
        }
    }

    /// <summary>
    /// Executes isi statistics query history for node client statistics.
    /// </summary>
    private async Task ExecuteNodeClientStatsCommand(SshClient sshClient, PowerScaleOptions options, CancellationToken ct)
    {
        // Fifteen client-stat protocol keys are tried together, and keys the cluster rejects are
        // dropped one at a time. If that still yields nothing, the nfs and smb2 keys are tried
        // alone against the same file path.
        var keys = new List<string>
        {
            "node.clientstats.proto.nfs",
            "node.clientstats.proto.nlm",
            "node.clientstats.proto.cifs",
            "node.clientstats.proto.ftp",
            "node.clientstats.proto.http",
            "node.clientstats.proto.siq",
            "node.clientstats.proto.smb2",
            "node.clientstats.proto.nfs4",
            "node.clientstats.proto.papi",
            "node.clientstats.proto.irp",
            "node.clientstats.proto.lsass_out",
            "node.clientstats.proto.hdfs",
            "node.clientstats.proto.s3",
            "node.clientstats.proto.smb1",
            "node.clientstats.proto.nfs3"
        };

        // The timestamp is taken once, so the full and the minimal attempts target the same CSV
        // name.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var fileName = $"ssh_client_stats_{timestamp}.csv";
        var localPath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

        // Try with progressive key removal on validation errors
        var result = await ExecuteSshCommandWithDynamicKeyRemoval(sshClient, keys, "node client stats", localPath, ct);
        if (string.IsNullOrEmpty(result))
        {
            _logger.LogInformation("PowerScale: Retrying with minimal safe key set for client stats");
            var minimalKeys = new List<string> { "node.clientstats.proto.nfs", "node.clientstats.proto.smb2" };
            await ExecuteSshCommandWithDynamicKeyRemoval(sshClient, minimalKeys, "node client stats (minimal)", localPath, ct);
        }
    }

    /// <summary>
    /// Executes isi statistics query history for NFS3 client statistics specifically.
    /// NFS3 is often disabled or unavailable on many clusters, so this is collected separately
    /// with explicit error handling to avoid failing the entire collection when NFS3 is not available.
    /// </summary>
    private async Task ExecuteNfs3ClientStatsCommand(SshClient sshClient, PowerScaleOptions options, CancellationToken ct)
    {
        // Runs one key through ExecuteSshCommandWithRetryAsync for up to two attempts. An empty
        // result is expected on clusters without it and is logged only at debug level, like any
        // exception here.
        try
        {
            _logger.LogDebug("PowerScale: Attempting to collect NFS3 client statistics (may not be available on all clusters)");
            
            // Use only the NFS3 key - this is a known client stat group that may not exist on all clusters
            var nfs3ClientStatsKeys = new[]
            {
                "node.clientstats.proto.nfs3"
            };

            var keysParam = string.Join(",", nfs3ClientStatsKeys);
            var command = $"isi statistics query history --format csv --begin {HistoryBeginArgument} --degraded --nodes all --keys \"{keysParam}\"";

            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            var fileName = $"ssh_nfs3_client_stats_{timestamp}.csv";
            var localPath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

            // Try multiple attempts in case of rate limiting
            var result = await ExecuteSshCommandWithRetryAsync(sshClient, command, localPath, "NFS3 client stats", ct, SshMaxAttempts);
            
            if (string.IsNullOrEmpty(result))
            {
                _logger.LogDebug("PowerScale: NFS3 client statistics not available on this cluster (this is normal for many configurations)");
                return;
            }
            
            _logger.LogInformation("PowerScale: Successfully collected NFS3 client statistics");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "PowerScale: NFS3 client statistics collection failed (non-critical)");
            // Don't fail the whole scan if NFS3 client stats fail
        }
    }

    /// <summary>
    /// Executes isi statistics query history for NFS3 protocol statistics specifically.
    /// NFS3 is often disabled or unavailable on many clusters, so this is collected separately
    /// with explicit error handling to avoid failing the entire collection when NFS3 is not available.
    /// </summary>
    private async Task ExecuteNfs3ProtocolStatsCommand(SshClient sshClient, PowerScaleOptions options, CancellationToken ct)
    {
        // Same flow as the NFS3 client collection, for the node.protostats.nfs3 key, saved as
        // ssh_nfs3_stats_<stamp>.csv. All failures stay at debug level.
        try
        {
            _logger.LogDebug("PowerScale: Attempting to collect NFS3 protocol statistics (may not be available on all clusters)");
            
            // Use only the NFS3 key - this is a known key that may not exist on all clusters
            var nfs3Keys = new[]
            {
                "node.protostats.nfs3"
            };

            var keysParam = string.Join(",", nfs3Keys);
            var command = $"isi statistics query history --format csv --begin {HistoryBeginArgument} --degraded --nodes all --keys \"{keysParam}\"";

            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            var fileName = $"ssh_nfs3_stats_{timestamp}.csv";
            var localPath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

            // Try multiple attempts in case of rate limiting
            var result = await ExecuteSshCommandWithRetryAsync(sshClient, command, localPath, "NFS3 protocol stats", ct, SshMaxAttempts);
            
            if (string.IsNullOrEmpty(result))
            {
                _logger.LogDebug("PowerScale: NFS3 statistics not available on this cluster (this is normal for many configurations)");
                return;
            }
            
            _logger.LogInformation("PowerScale: Successfully collected NFS3 protocol statistics");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "PowerScale: NFS3 statistics collection failed (non-critical)");
            // Don't fail the whole scan if NFS3 stats fail
        }
    }

    /// <summary>
    /// Checks if statistics daemon process is running and responsive.
    /// </summary>
    private async Task<bool> CheckStatisticsDaemonHealth(SshClient sshClient, CancellationToken ct)
    {
        // Returns false only when no statistics daemon process is listed or the test query reports
        // Connection refused. Every other outcome, an exception included, returns true.
        try
        {
            _logger.LogDebug("PowerScale: Checking statistics daemon health");
            
            // grep -v grep drops the grep process itself from the ps listing, so any remaining
            // line means a matching daemon process exists.
            using var healthCheckCommand = sshClient.CreateCommand("ps aux | grep -E 'isi_stats_d|isi_statistics_d' | grep -v grep");
            healthCheckCommand.CommandTimeout = TimeSpan.FromSeconds(10);
            
            var psResult = healthCheckCommand.Execute();
            var isRunning = !string.IsNullOrWhiteSpace(psResult);
            
            if (!isRunning)
            {
                _logger.LogWarning("PowerScale: Statistics daemon process not found");
                return false;
            }

            // Try a simple statistics query to test responsiveness
            using var simpleQuery = sshClient.CreateCommand("export PATH=/usr/sbin:/usr/bin:/bin:/usr/local/bin && isi statistics query current --keys 'node.cpu.usage' --nodes local:0");
            simpleQuery.CommandTimeout = TimeSpan.FromSeconds(10);
            
            var queryResult = simpleQuery.Execute();
            var queryError = simpleQuery.Error;

            if (!string.IsNullOrWhiteSpace(queryError))
            {
                if (queryError.Contains("Connection refused", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("PowerScale: Statistics daemon is not responding (connection refused)");
                    return false;
                }
                
                // An Invalid key reply still shows the daemon answered the query, so it counts as
                // healthy.
                if (queryError.Contains("Invalid key", StringComparison.OrdinalIgnoreCase))
                {
                    // Key validation works, daemon is up
                    _logger.LogDebug("PowerScale: Statistics daemon is running (key validation works)");
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(queryResult))
            {
                _logger.LogDebug("PowerScale: Statistics daemon health check passed");
                return true;
            }

            _logger.LogWarning("PowerScale: Statistics daemon health check inconclusive");
            return true; // Assume it's working if we can't determine
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "PowerScale: Error during statistics daemon health check");
            return true; // Don't fail collection due to health check issues
        }
    }

    /// <summary>
    /// Removes unsupported statistics keys from the command based on error messages.
    /// </summary>
    private string RemoveUnsupportedKeys(string command, string errorMessage)
    {
        var invalidKeyMatch = Regex.Match(errorMessage, @"Invalid key:\s*'([^']+)'");
        if (invalidKeyMatch.Success)
        {
            var invalidKey = invalidKeyMatch.Groups[1].Value;
            _logger.LogInformation("PowerScale: Removing unsupported key '{Key}' from command", invalidKey);
            
            // Extract the keys portion
            var keysMatch = Regex.Match(command, @"--keys\s+""([^""]+)""");
            if (keysMatch.Success)
            {
                var keysPart = keysMatch.Groups[1].Value;
                var keys = keysPart.Split(',').ToList();
                keys.Remove(invalidKey);
                
                if (keys.Count > 0)
                {
                    var newKeysPart = string.Join(",", keys);
                    var newCommand = command.Replace(keysMatch.Groups[0].Value, $"--keys \"{newKeysPart}\"");
                    _logger.LogDebug("PowerScale: Updated command with remaining keys: {Keys}", newKeysPart);
                    return newCommand;
                }
            }
        }
        
        return command; // Return original command if no keys were removed
    }

    /// <summary>
    /// Executes SSH command with dynamic key removal for unsupported keys.
    /// </summary>
    private async Task<string> ExecuteSshCommandWithDynamicKeyRemoval(
        SshClient sshClient, 
        List<string> keys, 
        string description, 
        string localPath, 
        CancellationToken ct)
    {
        // Reruns the history query, dropping the key named in each "Invalid key: '...'" stderr
        // line, for at most ten removals. Any other stderr, a timeout or an exception returns
        // empty. The first non-blank stdout is written to localPath and returned. Example: with
        // keys A, B and C, where C is rejected, the second run uses A,B after a 2-second pause.
        var currentKeys = new List<string>(keys);
        var keyRemovalAttempts = 0;
        const int maxKeyRemovalAttempts = 10;

        while (currentKeys.Count > 0 && keyRemovalAttempts < maxKeyRemovalAttempts)
        {
            var keysParam = string.Join(",", currentKeys);
            // PATH is set first so isi is found in the listed directories, and the key list is
            // wrapped in single quotes.
            var command = $"export PATH=/usr/sbin:/usr/bin:/bin:/usr/local/bin && " +
                         $"isi statistics query history --format csv --begin {HistoryBeginArgument} --degraded --nodes all " +
                         $"--keys '{keysParam}'";

            _logger.LogDebug("PowerScale: Attempting {Description} with {KeyCount} keys", description, currentKeys.Count);

            try
            {
                using var cmd = sshClient.CreateCommand(command);
                cmd.CommandTimeout = TimeSpan.FromMinutes(5);

                var result = cmd.Execute();
                var error = cmd.Error;
                var exitStatus = cmd.ExitStatus;

                _logger.LogDebug("PowerScale: {Description} attempt {Attempt} - Exit={Exit}, StdOut={OutBytes:N0} bytes, StdErr={ErrBytes:N0} bytes",
                    description, keyRemovalAttempts + 1, exitStatus, result?.Length ?? 0, error?.Length ?? 0);

                // Check for invalid key errors
                if (!string.IsNullOrEmpty(error))
                {
                    // The captured group is the text between the single quotes after "Invalid
                    // key:"; one match is handled per run.
                    var invalidKeyMatch = Regex.Match(error, @"Invalid key:\s*'([^']+)'");
                    if (invalidKeyMatch.Success)
                    {
                        var invalidKey = invalidKeyMatch.Groups[1].Value;
                        _logger.LogInformation("PowerScale: Removing unsupported key '{Key}' for {Description}", invalidKey, description);
                        // The cap counts matches, not successful removals, so a named key that is
                        // not in the list still uses one of the ten attempts.
                        currentKeys.Remove(invalidKey);
                        keyRemovalAttempts++;
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        continue;
                    }

                    // Connection refused means the statistics daemon is not answering, and
                    // dropping keys would not change that, so the method gives up.
                    if (error.Contains("Connection refused", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogError("PowerScale: Statistics daemon connection refused for {Description}", description);
                        return string.Empty;
                    }

                    _logger.LogWarning("PowerScale: Command error for {Description}: {Error}", description, error);
                    return string.Empty;
                }

                // Success - save results
                if (!string.IsNullOrWhiteSpace(result))
                {
                    // Output is written only when stdout has non-whitespace text, and the file
                    // must then exist with a nonzero length to count as success.
                    await File.WriteAllTextAsync(localPath, result, ct);
                    var fileInfo = new FileInfo(localPath);
                    
                    if (fileInfo.Exists && fileInfo.Length > 0)
                    {
                        _logger.LogInformation("PowerScale: Successfully collected {Description} with {KeyCount} keys to {FileName} ({Size:N0} bytes)",
                            description, currentKeys.Count, Path.GetFileName(localPath), fileInfo.Length);
                        return result;
                    }
                }
            }
            catch (SshOperationTimeoutException ex)
            {
                _logger.LogWarning("PowerScale: Timeout collecting {Description}: {Message}", description, ex.Message);
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PowerScale: Error collecting {Description}", description);
                return string.Empty;
            }
        }

        // Only reaching ten removals is logged; a key list emptied by removals ends the loop
        // without this warning.
        if (keyRemovalAttempts >= maxKeyRemovalAttempts)
        {
            _logger.LogWarning("PowerScale: Exceeded maximum key removal attempts for {Description}", description);
        }

        return string.Empty;
    }

    /// <summary>
    /// Executes protocol statistics collection and saves CSV output.
    /// </summary>
    private async Task ExecuteNodeProtocolStatsCommand(SshClient sshClient, PowerScaleOptions options, CancellationToken ct)
    {
        // Seven protocol keys go through dynamic removal first, then smb2 alone is tried as a
        // fallback against the same CSV path.
        var keys = new List<string>
        {
            "node.protostats.nfs",
            "node.protostats.nfs3",
            "node.protostats.nfs4",
            "node.protostats.smb1",
            "node.protostats.smb2",
            "node.protostats.hdfs",
            "node.protostats.s3"
        };

        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var fileName = $"ssh_protocol_stats_{timestamp}.csv";
        var localPath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

        var result = await ExecuteSshCommandWithDynamicKeyRemoval(sshClient, keys, "node protocol stats", localPath, ct);
        if (string.IsNullOrEmpty(result))
        {
            _logger.LogInformation("PowerScale: Retrying with minimal safe key set for protocol stats");
            var minimalKeys = new List<string> { "node.protostats.smb2" };
            await ExecuteSshCommandWithDynamicKeyRemoval(sshClient, minimalKeys, "node protocol stats (minimal)", localPath, ct);
        }
    }

    /// <summary>
    /// Executes cluster status command for diagnostic information.
    /// </summary>
    private async Task ExecuteClusterStatusCommand(SshClient sshClient, PowerScaleOptions options, CancellationToken ct)
    {
        // Saves the isi status -q output as text through the two-attempt helper, then scans it
        // case-insensitively for "offline" or "down" anywhere in the text. A match only logs a
        // warning.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var fileName = $"ssh_cluster_status_{timestamp}.txt";
        var localPath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

        var result = await ExecuteSshCommandWithRetryAsync(sshClient, "isi status -q", localPath, "cluster status", ct, SshMaxAttempts);
        
        if (!string.IsNullOrEmpty(result))
        {
            // Log key diagnostic information
            if (result.Contains("offline", StringComparison.OrdinalIgnoreCase) ||
                result.Contains("down", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("PowerScale: Cluster status indicates potential issues (offline/down nodes detected)");
            }
        }
    }

    /// <summary>
    /// Executes job status command to track cluster maintenance activities.
    /// </summary>
    private async Task ExecuteJobStatusCommand(SshClient sshClient, PowerScaleOptions options, CancellationToken ct)
    {
        // Counts output lines containing "Running" (case-insensitive) and logs the count only when
        // it exceeds 5. The helper has already saved the file either way.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var fileName = $"ssh_job_status_{timestamp}.txt";
        var localPath = WritePathBuilder.SafeUnder(options.WorkingDir, fileName);

        var result = await ExecuteSshCommandWithRetryAsync(sshClient, "isi job status -v", localPath, "job status", ct, SshMaxAttempts);
        
        if (!string.IsNullOrEmpty(result))
        {
            var runningJobCount = result.Split('\n')
                .Count(line => line.Contains("Running", StringComparison.OrdinalIgnoreCase));
            
            if (runningJobCount > 5)
            {
                _logger.LogInformation("PowerScale: {Count} jobs currently running on cluster", runningJobCount);
            }
        }
    }

    /// <summary>
    /// Executes SSH command with retry logic for handling rate limiting and timeouts.
    /// </summary>
    private async Task<string> ExecuteSshCommandWithRetryAsync(
        SshClient sshClient,
        string command,
        string localPath,
        string description,
        CancellationToken ct,
        int maxAttempts = SshMaxAttempts)
    {
        // Calls ExecuteSshCommand until it returns non-empty output or maxAttempts runs are used.
        // The wait after attempt n is min(2n, 10) seconds, i.e. 2, 4, 6, 8, 10, 10, so the default
        // of two attempts has one 2-second wait. An empty string is returned when all attempts
        // fail.
        var result = string.Empty;
        var attempt = 1;

        while (attempt <= maxAttempts)
        {
            result = await ExecuteSshCommand(sshClient, command, localPath, description, ct);
            
            if (!string.IsNullOrEmpty(result))
            {
                return result; // Success
            }

            if (attempt < maxAttempts)
            {
                var delaySeconds = Math.Min(attempt * 2, 10); // Backoff: 2s, 4s, 6s... capped at 10s
                _logger.LogWarning("PowerScale: Retry {Attempt}/{Max} for {Description} in {Delay}s...", 
                    attempt + 1, maxAttempts, description, delaySeconds);
                // The wait honours ct, so cancellation here throws to the calling command method.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct);
            }
            
            attempt++;
        }

        return result; // Return empty string on failure
    }

    /// <summary>
    /// Executes a single SSH command and saves results to a file.
    /// </summary>
    private async Task<string> ExecuteSshCommand(SshClient sshClient, string command, string localPath, string description, CancellationToken ct)
    {
        // Runs one command, judges its stderr, writes stdout to localPath and returns stdout;
        // every caller reads an empty return as failure. Any exception or timeout returns empty,
        // and so does any stderr other than an Invalid key message that came with usable output.
        try
        {
            // Get FQDN for diagnostics (only on first command in a session)
            if (!_nodeHostnameLogged)
            {
                // hostname runs at most once per SSH session, and the flag is set only after it
                // succeeds, so a failed lookup is tried again on the next command.
                try
                {
                    using var hostnameCmd = sshClient.CreateCommand("hostname");
                    hostnameCmd.CommandTimeout = TimeSpan.FromSeconds(10);
                    var fqdn = hostnameCmd.Execute()?.Trim();
                    _logger.LogInformation("PowerScale: SSH connected to node: {Hostname}", fqdn ?? "unknown");
                    _nodeHostnameLogged = true;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "PowerScale: Could not determine connected node hostname");
                }
            }

            _logger.LogDebug("PowerScale: Running SSH command for {Description}: {Command}", description, command);

            string result;
            int? exitStatus;
            string? error;

            try
            {
                using var cmd = sshClient.CreateCommand(command);
                cmd.CommandTimeout = TimeSpan.FromMinutes(5); // Increased timeout for complex SSH commands
                result = cmd.Execute();
                error = cmd.Error;
                // A missing exit status is recorded as -1. The status is only logged; stderr alone
                // decides failure.
                exitStatus = cmd.ExitStatus ?? -1;

                _logger.LogDebug("PowerScale: SSH command for {Description} - Exit={Exit}, StdOut={OutBytes:N0} bytes, StdErr={ErrBytes:N0} bytes", 
                    description, exitStatus, result?.Length ?? 0, error?.Length ?? 0);
            }
            catch (SshOperationTimeoutException ex)
            {
                _logger.LogWarning("PowerScale: Command execution timeout for {Description}: {Message}", description, ex.Message);
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(error))
            {
                _logger.LogWarning("PowerScale: SSH command error for {Description}: {Error}", description, error);
                
                // Check for specific error conditions
                if (error.Contains("Invalid key:", StringComparison.OrdinalIgnoreCase))
                {
                    // Partial output with rejected keys is still saved and returned, so
                    // ExecuteSshCommandWithRetryAsync treats it as success and does not retry.
                    _logger.LogWarning("PowerScale: Some statistics keys are not supported on this cluster version. " + 
                                     "Consider running 'isi statistics query history --list-keys' to see available keys.");
                    
                    // Even with invalid keys, we might have gotten partial results
                    // Treat it as a warning rather than complete failure
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        _logger.LogInformation("PowerScale: Attempting to save partial results despite key errors.");
                        // Don't return empty - continue to save the result
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else if (error.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("PowerScale: User may need additional permissions to run 'isi' commands.");
                    return string.Empty;
                }
                else
                {
                    // Other errors - log and fail
                    return string.Empty;
                }
            }

            // Save result to file
            await File.WriteAllTextAsync(localPath, result, ct);
            // Empty stdout with no stderr writes an empty file, which is deleted below. The empty
            // string returned then lets the retry helper try again.
            var fileInfo = new FileInfo(localPath);
            
            if (fileInfo.Exists && fileInfo.Length > 0)
            {
                _logger.LogInformation("PowerScale: Successfully collected {Description} to {FileName} ({Size:N0} bytes)",
                    description, Path.GetFileName(localPath), fileInfo.Length);
            }
            else
            {
                _logger.LogWarning("PowerScale: {Description} file was empty or not created", description);
                try { File.Delete(localPath); } catch { }
            }

            return result ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Errors while writing the file also end here and return empty, such as access
            // problems or cancellation during the write.
            _logger.LogWarning(ex, "PowerScale: Failed to execute SSH command for {Description}", description);
            return string.Empty;
        }
    }
}
