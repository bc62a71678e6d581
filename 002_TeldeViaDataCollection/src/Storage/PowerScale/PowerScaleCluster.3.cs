using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.DataCollection.Storage.PowerScale.Helpers;

using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

// ReSharper disable AccessToModifiedClosure

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Dell PowerScale cluster integration for isilon enterprise NAS systems
/// </summary>
/// <remarks>
/// Represents a PowerScale cluster and provides methods for authentication, session management, and data
/// collection through the OneFS REST API. Supports both session-based (cookie/CSRF) and token-based (JWT) authentication
/// styles. Thread safety is not guaranteed; instances should not be shared across multiple threads without additional
/// synchronization. All network operations require a valid HTTP client and are subject to PowerScale API permissions.
/// </remarks>
public partial class PowerScaleCluster
{
    /// <summary>
    /// Fetches a paginated endpoint and writes each page immediately.
    /// Memory: Page-based + immediate disk write = minimal per-operation size
    /// </summary>
    internal async Task<bool> FetchPaginatedEndpointAsync(
        HttpClient client,
        string hostname,
        SessionInfo session,
        string dir,
        int apiVersion,
        string baseEndpoint,
        string itemsKey,
        string filename,
        int? port = null,
        int counter = 0,
        CancellationToken ct = default
        )
        => await FetchPaginatedCollectionAsync(
            client,
            hostname,
            session,
            dir,
            apiVersion,
            baseEndpoint,
            itemsKey,
            filename,
            port,
            counter,
            ct)
            .ConfigureAwait(false) == PaginatedCollection.Complete;

    /// <summary>
    /// Fetches a paginated endpoint and writes each page immediately.
    /// Memory Profile: Page-based streaming = ~5-10 MB per request
    ///
    /// Replaces the old pattern of: fetch ALL pages into memory → deserialize → extract
    /// With a new pattern: fetch PAGE → extract items → write to disk → discard
    /// </summary>
    internal async Task<PaginatedCollection> FetchPaginatedCollectionAsync(
        HttpClient client,
        string hostname,
        SessionInfo session,
        string dir,
        int apiVersion,
        string baseEndpoint,
        string itemsKey,
        string filename,
        int? port = null,
        int counter = 0,
        CancellationToken ct = default
    )
    {
        // HttpRequestMessage factory for OneFsPaginator — the paginator supplies the page query
        HttpRequestMessage HttpRequestFactory(string query)
        {
            // The paginator appends its own page query (first page or resume token) to this fixed
            // base, so the factory is called once per page and must build a fresh request each
            // time.
            string url = BaseUrl(hostname, port) + $"/platform/{apiVersion}{baseEndpoint}" + query;
            HttpRequestMessage req = CreateRequest(HttpMethod.Get, url, session, hostname);
            return req;
        }

        var paginator = new OneFsPaginator(_logger, JsonOpts);

        _logger.LogDebug(
            "PowerScale: Starting paginated collection for {Endpoint} key='{Key}' APIv{Ver}",
            baseEndpoint, itemsKey, apiVersion);

        // Build output file path
        string actualFilename  = Path.GetFileName(filename);
        // Counter 0 keeps the given name; e.g. "zones.json" with counter 3 becomes "zones_3.json".
        // Any directory part of the filename is dropped so output stays inside dir.
        string baseFilename    = counter > 0
            ? $"{Path.GetFileNameWithoutExtension(actualFilename)}_{counter}{Path.GetExtension(actualFilename)}"
            : actualFilename;
        string outputPath = Path.Combine(dir, baseFilename);

        // Accumulate items as raw JSON elements without retaining entire pages in memory.
        // Items are written to a staging file as each page arrives; only the per-page
        // JSON buffer (a few MB) is held transiently at any moment.
        var  totalCount = 0;
        // Both stay null until the first item arrives, so an endpoint that yields nothing never
        // creates a file.
        FileStream? fs = null;
        Utf8JsonWriter? writer = null;

        // Pushes the buffered items of a finished page to disk
        async ValueTask FlushPageAsync(int page)
        {
            // Called by the paginator after each page so that page's items reach disk before the
            // next request; before the first item there is nothing to flush.
            if (writer != null)
                await writer.FlushAsync(ct).ConfigureAwait(false);
        }

        try
        {
            await foreach (JsonElement item in paginator.StreamItemsAsync(
                client,
                HttpRequestFactory,
                itemsKey,
                null,
                FlushPageAsync,
                ct).ConfigureAwait(false))
            {
                // The file is opened lazily on the first item, and the wrapper object plus the
                // "items" array are started here so later items are simply appended.
                if (writer == null)
                {
                    fs = new FileStream(
                        outputPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 65536,
                        useAsync: true);
                    writer = new Utf8JsonWriter(fs);
                    writer.WriteStartObject();
                    writer.WritePropertyName("items");
                    writer.WriteStartArray();
                }

                item.WriteTo(writer);
                totalCount++;
            }

            // The closing array, the "total" count and the closing object are only written when a
            // file exists; the result has the shape {"items":[...],"total":N}.
            if (writer != null)
            {
                writer.WriteEndArray();
                writer.WriteNumber("total", totalCount);
                writer.WriteEndObject();
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // On any failure or cancellation the half-written file is removed so no truncated JSON
            // is left behind, and the original exception is rethrown.
            DisposeOutput(writer, fs);
            TryDeleteFile(outputPath);
            throw;
        }

        // Disposal flushes the stream buffer, so a failure here means the file may be incomplete;
        // it is deleted and reported as an IOException wrapping the first disposal error.
        if (DisposeOutput(writer, fs) is { } disposeFailure)
        {
            TryDeleteFile(outputPath);
            throw new IOException($"Failed to finalize paginated output '{baseFilename}'.", disposeFailure);
        }

        // Items already written are kept on a partial run; this branch only classifies the gap and
        // writes a marker next to the output.
        if (!paginator.IsComplete)
        {
            // Only a 403 with no items counts as denied; a 403 after some pages were kept is
            // treated as a partial result instead.
            bool denied = paginator.PartialStatusCode == 403 && totalCount == 0;
            if (denied)
            {
                _accessGaps.RecordDenied(
                    $"/platform/{apiVersion}{baseEndpoint}",
                    paginator.DeniedPrivileges);
            }
            else if (totalCount == 0 && !ct.IsCancellationRequested)
            {
                // An empty, non-denied failure is recorded as unreadable, except when the stop
                // came from cancellation.
                _accessGaps.RecordUnreadableCore(
                    $"/platform/{apiVersion}{baseEndpoint}",
                    paginator.PartialStatusCode,
                    paginator.PartialTimedOut,
                    false);
            }

            string reason = paginator.PartialReason ?? "OneFS pagination stopped before completion";
            if (paginator.ServerReportedTotal is { } expected)
            {
                // E.g. server total 500 with 200 retained gives "...; server reported 500 total
                // item(s), retained 200".
                reason += $"; server reported {expected} total item(s), retained {totalCount}";
            }

            await TeldeVia.Core.Networking.RestPaging
                .WritePartialMarkerAsync(outputPath, paginator.PagesCollected, baseEndpoint, reason)
                .ConfigureAwait(false);

            // Status order matters: kept items win over any error, an HTTP code is reported only
            // when the stop was not a timeout, and a stop with neither falls back to "failed
            // pagination".
            string status = totalCount > 0
                ? "partial pagination, items kept"
                : !paginator.PartialTimedOut && paginator.PartialStatusCode is { } statusCode
                    ? $"failed HTTP {statusCode}"
                    : paginator.PartialTimedOut
                        ? "failed timeout"
                        : "failed pagination";
            CountNotCollected(status);
            _logger.LogWarning(
                "PowerScale: Retained {Count} incomplete paginated items for {Endpoint} APIv{Ver}. {Reason}",
                totalCount, baseEndpoint, apiVersion, reason);

            // Callers of FetchPaginatedEndpointAsync see both Denied and Incomplete as false.
            return denied ? PaginatedCollection.Denied : PaginatedCollection.Incomplete;
        }

        // An empty but complete endpoint still counts as Complete even though no file exists.
        if (totalCount == 0)
        {
            _logger.LogDebug("PowerScale: No items for {Endpoint} - file not written", baseEndpoint);
            return PaginatedCollection.Complete;
        }

        _logger.LogDebug(
            "PowerScale: Collected {Count} paginated items for {Endpoint} APIv{Ver}",
            totalCount, baseEndpoint, apiVersion);

        return PaginatedCollection.Complete;
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    private static Exception? DisposeOutput(Utf8JsonWriter? writer, FileStream? stream)
    {
        // Both objects are always disposed even if the first throws; only the first failure is
        // returned, and null means both closed normally.
        Exception? failure = null;

        try
        {
            // The writer is disposed before the stream because it may still push buffered bytes
            // into it.
            writer?.Dispose();
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        try
        {
            stream?.Dispose();
        }
        catch (Exception ex)
        {
            failure ??= ex;
        }

        return failure;
    }

    /// <summary>
    /// Main orchestration method for PowerScale cluster scanning.
    /// Coordinates the complete data collection workflow including discovery, authentication,
    /// and parallel processing of cluster inventory, configuration, and performance metrics.
    /// </summary>
    /// <param name="scanResult">Scan result to populate</param>
    /// <param name="scanConfig">Scan configuration including collector settings</param>
    /// <param name="options">PowerScale-specific configuration and credentials</param>
    /// <param name="scanStatus">Cancellation token and status tracking</param>
    /// <param name="progress">Progress reporting for percentage completion</param>
    /// <param name="cancellationToken">Cancellation token for operation control</param>
    public async Task<ScanResult> ScanClusterAsync(
        ScanResult scanResult,
        ScanConfig scanConfig,
        PowerScaleOptions options,
        ScanTask scanStatus,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default
    )
    {
        // The client is created before the try block; if it is invalid the method returns early
        // and the finally block that disposes it never runs.
        PowerScaleClient httpClient = PowerScaleClient.CreateStandalone(
            _logger,
            options,
            out HttpClient? client);
        if (!httpClient.IsValid)
        {
            string errorMessage = $"PowerScale scan failed: {httpClient.ErrorMessage}";
            _logger.LogError(errorMessage);
            scanResult.ErrorSummary = errorMessage;
            scanResult.AddConnectionFailure("Invalid parameters: not a valid run");
            return scanResult;
        }

        string scanDirectory = scanConfig.TempDirectory;
        _logger.LogInformation("Starting PowerScale cluster scan for {hostname}", options.Hostname);

        // Reset run state (typed fields, not magic dict keys)
        _state = new PowerScaleRunState();
        _accessGaps = new PowerScaleAccessGaps(_logger);
        scanResult.ErrorSummary = null!;

        List<LogGroup> lggroups = [];

        try
        {
            progress?.Report(5.0);

            List<int> ports = scanConfig.RestHttpPort.ToList();
            // An empty port list is shown as "443" in the message only; it does not change which
            // ports are probed.
            string portsDisplay = ports.Count == 0 ? "443" : string.Join(',', ports);

            (bool anyPortAnswered, int _) = await PowerScaleClient.ProbePortsAsync(
                client,
                options.Hostname,
                ports,
                cancellationToken
            );

            if (!anyPortAnswered)
            {
                string message =
                    $"The host '{options.Hostname}' is reachable but did not answer on the configured REST port(s) " +
                    $"{portsDisplay}. Is the OneFS API service (isi_papi_d) running and the port reachable from this agent?";

                _logger.LogWarning(message);
                scanResult.ErrorSummary = message;
                scanResult.AddConnectionFailure("The server could not be found");
                return scanResult;
            }

            scanStatus.UpdateProgress("Starting PowerScale scan...");

            string host = options.Hostname;
            string user = options.Username;
            string pass = options.Password;

            if (string.IsNullOrWhiteSpace(host))
                throw new InvalidOperationException("Hostname missing");
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            {
                throw new UnauthorizedAccessException(
                    $"Missing username or password for Hostname: {host}"
                );
            }

            // Set scan context
            scanResult.Target = host;
            scanResult.System = new SystemDetails { System = SystemInfoCollector.GetLocalHostname() };

            // With no configured port the first port falls back to 80, and portOpt is then always
            // set because an int is never null.
            int  port = scanConfig.RestHttpPort.FirstOrDefault(80);
            int? portOpt = port != null ? port : null;

            // Try all APIs free from deprecation flags (auto-detected, highest to lowest)
            int latestApiVer = await DetectLatestSupportedApiVersionAsync(host, httpClient.Http, portOpt, cancellationToken);

            _logger.LogInformation("PowerScale:  Attempting sessions for APIv{apiVer}", latestApiVer);
            AuthResult authResult = await AuthenticateSmartAsync(
                httpClient.Http,
                host,
                user,
                pass,
                latestApiVer,
                portOpt,
                cancellationToken
            );

            // A null result is turned into an exception; a non-null result with SignInFailure set
            // is handled by the reporter below, which returns false to stop the scan.
            if (authResult == null)
            {
                throw new UnauthorizedAccessException(
                    $"Authentication failed against {host}. Check credentials and account privileges."
                );
            }
            if (authResult.SignInFailure is null)
            {
                _state.AuthSucceeded = true;
            }
            SignInFailureReporter signInReporter = new(_logger);
            if (!signInReporter.Report(scanResult, authResult.SignInFailure, host))
            {
                return scanResult;
            }

            SessionInfo? sessionInfo = authResult.Session;
            scanResult.AddPipelineStage(
                nameof(AuthenticateSmartAsync),
                ScanPipelineStatus.Completed);

            _state.AuthApiVersion = latestApiVer;
            string detectedApiVersionLabel = latestApiVer >= 1 ? $"v{latestApiVer}" : "none";
            _logger.LogInformation(
                "PowerScale: Successfully authenticated to {host} using API {apiVersion}",
                host,
                detectedApiVersionLabel);
            progress?.Report(10.0);

            // Read cluster build version from posted_data.json (written by DiscoverClusterMetadataAsync).
            // Populates both OperatingSystem and OperatingSystemVersion.
            string pdPath = Path.Join(scanConfig.TempDirectory, "posted_data.json");
            if (File.Exists(pdPath) && new FileInfo(pdPath).Length > 0)
            {
                try
                {
                    using JsonDocument pd = JsonDocument.Parse(await File.ReadAllTextAsync(pdPath, cancellationToken));

                    // Assessment timestamps: discovered_at_utc and discovered_at_local
                    string? localTs = pd.RootElement.TryGetProperty("discovered_at_local", out var localProp)
                        ? localProp.GetString() : null;
                    // StartTime prefers the UTC timestamp, then the local one, then empty; EndTime
                    // prefers the local one and otherwise copies StartTime.
                    scanResult.StartTime = (pd.RootElement.TryGetProperty("discovered_at_utc", out var utcProp)
                        ? utcProp.GetString() : null) ?? localTs ?? string.Empty;
                    scanResult.EndTime = localTs ?? scanResult.StartTime;

                    if (pd.RootElement.TryGetProperty("cluster_version", out var verProp)
                        && verProp.ValueKind == JsonValueKind.String)
                    {
                        string? buildVer = verProp.GetString();
                        if (!string.IsNullOrWhiteSpace(buildVer))
                        {
                            // Full string "9.7.0.3 Build 4.737" goes into OperatingSystemVersion.
                            scanResult.System.OperatingSystemVersion = buildVer;

                            // Extract "X.Y.Z" detailed build pattern for OperatingSystem
                            var buildMatch = System.Text.RegularExpressions.Regex.Match(
                                buildVer, @"(\d+\.\d+\.\d+)");
                            scanResult.System.OperatingSystem = buildMatch.Success ? buildMatch.Groups[1].Value : buildVer;
                        }
                    }
                    else if (pd.RootElement.TryGetProperty("version", out var versionProp)
                             && versionProp.TryGetProperty("release", out var relProp))
                    {
                        // Fallback: odata version (e.g. "v9") — store raw release name only.
                        string? release = relProp.GetString();
                        scanResult.System.OperatingSystem = "";
                        scanResult.System.OperatingSystemVersion = release ?? "";
                    }
                }
                catch
                {
                    // Unreadable or malformed discovery data blanks the version and timestamps
                    // rather than failing the scan.
                    scanResult.System.OperatingSystem = "";
                    scanResult.System.OperatingSystemVersion = string.Empty;
                    scanResult.StartTime = string.Empty;
                    scanResult.EndTime = string.Empty;
                }
            }
            else
            {
                scanResult.System.OperatingSystem = "";
                scanResult.StartTime = string.Empty;
                scanResult.EndTime = string.Empty;
            }

            // Every path above can leave the version empty, so a placeholder keeps later steps
            // from receiving an empty version.
            if (string.IsNullOrEmpty(scanResult.System.OperatingSystemVersion))
            {
                scanResult.System.OperatingSystemVersion = "Unknown";
            }

            // Discovery captures version/build only. Resolve human-readable platform
            // details from Dell's documented compatibility tables during analysis.
            await LogProgress("Resolving OneFS platform details for storage visibility...");
            await DiscoverOneFsReportingDetailsAsync(
                scanDirectory,
                scanResult.System.OperatingSystemVersion,
                cancellationToken);

            // Full version string = version:build from /platform/3/upgrade/cluster
            string versionInfo = scanResult.System.OperatingSystemVersion;

            // Shared retry budget passed to every DoActionRetry call below.
            const int maxRetryLoops = 3;

            // Show discovery progress
            await LogProgress("Discovering PowerScale cluster information...");

            // Write AIOps JSON schema files — best-effort legacy context only.
            // The relationship report is the current, rich storage-visibility view.
            _state.AioPsIllegalDir = false;
            await DoActionRetry(async () =>
            {
                await WriteAiOpsJsonSchemaFilesAsync(client, host, scanResult, versionInfo, scanConfig);
                return true;
            }, $"({Path.Join(scanConfig.TempDirectory, "_aiops_raw_.json")},{Path.Join(scanConfig.TempDirectory, "posted_data.json")})", "AIOps Write Json Schemas", maxRetryLoops, cancellationToken);

            // Issue data collection commands with RAW output
            await LogProgress("Collecting PowerScale performance metrics...");

            _ = await DoActionRetry(async () =>
            {
                return await SengdConfigurationCommands(host, version: "2", provider: "REST_API", port, ports, client, sessionInfo, new Progress<(int Current, int Total, string Description)>(_ =>
                {
                }), cancellationToken);
            }, ScanPipeline.Optional, "Configuration Commands", maxRetryLoops, cancellationToken);

            // ------------------------------------------------------------------
            // Performance collection: runs after core data is available.
            // Uses Node Statistics (insights/system-stats) as primary source for
            // both hardware health and performance — all node metrics in one request.
            // ------------------------------------------------------------------
            _ = await DoActionRetry(async () =>
                await SengdPerformanceCommandsAsync(host, "2", scanResult,
                    port, ports, client, sessionInfo, scanStatus, options,
                    scanConfig.TempDirectory, cancellationToken)
            , ScanPipeline.PerformanceMetrics, "Node Performance Statistics", maxRetryLoops, cancellationToken);

            _ = await DoActionRetry(async () =>
            {
                return await SengdNetworkCommands(host, version: "1", provider: "REST_API", port, ports, client, sessionInfo, new Progress<(int Current, int Total, string Description)>(_ =>
                {
                }), cancellationToken);
            }, ScanPipeline.Optional, "Hardware Health & Network Infrastructure", maxRetryLoops, cancellationToken);

            // ------------------------------------------------------------------
            // Node hardware disk inventory (all site-critical sizing data).
            // Sequential HW drive commands collect current SSD and HDD body
            // wear for replacement analysis.
            // ------------------------------------------------------------------
            _ = await DoActionRetry(async () =>
            {
                // The drive fallback always runs first; only the result of the drive inventory
                // decides the retry outcome.
                await SengdNodeHwDriveFallbackAsync(
                    host,
                    port,
                    ports,
                    client,
                    sessionInfo,
                    cancellationToken);
                return await SengdNodeDriveInventoryAsync(
                    host,
                    port,
                    ports,
                    client,
                    sessionInfo,
                    cancellationToken);
            }, ScanPipeline.DiskInventory, "Node Hardware Disk Inventory", maxRetryLoops, cancellationToken);

            // Signal discovery complete — all raw data written to temp dir
            scanResult.AddPipelineStage(
                nameof(SengdPerformanceCommandsAsync),
                ScanPipelineStatus.Completed);
            progress?.Report(85.0);

            // ------------------------------------------------------------------
            // Consumed space reconciliation: te_node_part_hdd_errors provides per-node
            // total disk space via the checksum key, which outperforms /platform/3/storagepool/nodepools
            // (returns tier-level names that don't correlate to individual drives).
            // ------------------------------------------------------------------
            {
                // The drive-count summary only runs when the capacity summary reports failure.
                bool te_ok = await Task.Run(
                    () => SengdDriveCapacitySummaryAsync(host, port, ports, client, sessionInfo, cancellationToken),
                    cancellationToken
                );
                if (!te_ok)
                {
                    // Fall back to node drive counts and HW drive fields
                    bool drv_ok = await Task.Run(() => SengdNodeDriveCountSummaryAsync(
                        scanConfig.TempDirectory,
                        host,
                        port,
                        ports,
                        client,
                        sessionInfo,
                        cancellationToken), cancellationToken);
                    // If all failed, consumed_space.json stays empty and analysis falls back
                }
            }

            // OPTIONAL CALLS.
            await DoActionRetry(async () =>
            {
                await RegisterPowerScaleCoreAsync(
                    LogGroup.Cluster,
                    LogType.Config,
                    $"/platform/{latestApiVer}/cluster/nodes",
                    $"v{latestApiVer}_nodes.json",
                    scanConfig.TempDirectory,
                    host,
                    version: latestApiVer,
                    client,
                    sessionInfo,
                    cancellationToken: cancellationToken
                );

                await RegisterPowerScaleCoreAsync(
                    LogGroup.Cluster,
                    LogType.Config,
                    $"/platform/{latestApiVer}/cluster/identity",
                    $"v{latestApiVer}_cluster_identity.json",
                    scanConfig.TempDirectory,
                    host,
                    version: latestApiVer,
                    client,
                    sessionInfo,
                    counter: 31,
                    cancellationToken: cancellationToken
                );

                await RegisterPowerScaleCoreAsync(
                    LogGroup.Cluster,
                    LogType.Config,
                    $"/platform/{latestApiVer}/cluster/internal-networks",
                    $"v{latestApiVer}_internal-networks.json",
                    scanConfig.TempDirectory,
                    host,
                    version: latestApiVer,
                    client,
                    sessionInfo,
                    counter: 31,
                    cancellationToken: cancellationToken
                );

                await RegisterPowerScaleCoreAsync(
                    LogGroup.Ocfs,
                    LogType.Config,
                    $"/platform/{latestApiVer}/cluster/time",
                    $"v{latestApiVer}_time.json",
                    scanConfig.TempDirectory,
                    host,
                    version: latestApiVer,
                    client,
                    sessionInfo,
                    counter: 25,
                    cancellationToken: cancellationToken
                );

                await RegisterPowerScaleCoreAsync(
                    LogGroup.Cluster,
                    LogType.Config,
                    $"/platform/{latestApiVer}/event/eventlist",
                    $"v{latestApiVer}_eventlist.json",
                    scanConfig.TempDirectory,
                    host,
                    version: latestApiVer,
                    client,
                    sessionInfo,
                    counter: 26,
                    cancellationToken: cancellationToken
                );

                await RegisterPowerScaleCoreAsync(
                    LogGroup.Cluster,
                    LogType.Config,
                    $"/platform/{latestApiVer}/event/events",
                    $"v{latestApiVer}_events.json",
                    scanConfig.TempDirectory,
                    host,
                    version: latestApiVer,
                    client,
                    sessionInfo,
                    counter: 30,
                    cancellationToken: cancellationToken
                );

                await RegisterPowerScaleCoreAsync(
                    LogGroup.Cluster,
                    LogType.Config,
                    $"/platform/{latestApiVer}/onefs/version",
                    $"v{latestApiVer}_onefs_version.json",
                    scanConfig.TempDirectory,
                    host,
                    version: latestApiVer,
                    client,
                    sessionInfo,
                    counter: 30,
                    cancellationToken: cancellationToken
                );
                return true;
            }, ScanPipeline.Optional, "Cluster API Call", maxRetryLoops, cancellationToken);

            // Running cluster patch version (the actual patch revision, not the installed install-file
            // version). The installed-version endpoint /platform/1/upgrade/cluster/version returned 404
            // on OneFS 9.x and a POST-only sibling hung the connection, stalling the scan. This GET
            // sibling is the current release indicator; OneFS 9.11+ WebUI only loads it for cluster view.
            await RegisterPowerScaleCoreAsync(
                LogGroup.Health,
                LogType.Config,
                $"/platform/{latestApiVer}/upgrade/cluster/current-version",
                $"v{latestApiVer}_current_version.json",
                scanConfig.TempDirectory,
                host,
                version: latestApiVer,
                client,
                sessionInfo,
                counter: 37,
                cancellationToken: cancellationToken);

            // Optional SMB/NFS protocol metadata used by OneFS Storage Visibility to
            // explain mounted-export/share-to-path relationships and protocol context.
            await RegisterPowerScaleCoreAsync(
                LogGroup.StorageNfs,
                LogType.Config,
                $"/platform/{latestApiVer}/protocols/smb/shares/summary",
                $"v{latestApiVer}_smb_shares_summary.json",
                scanConfig.TempDirectory,
                host,
                version: latestApiVer,
                client,
                sessionInfo,
                counter: 32,
                cancellationToken: cancellationToken);

            await RegisterPowerScaleCoreAsync(
                LogGroup.StorageNfs,
                LogType.Config,
                $"/platform/{latestApiVer}/protocols/nfs/exports-summary",
                $"v{latestApiVer}_nfs_exports.json",
                scanConfig.TempDirectory,
                host,
                version: latestApiVer,
                client,
                sessionInfo,
                counter: 33,
                cancellationToken: cancellationToken);

            // Access zones expose the authentication/zone namespace used by OneFS
            // Storage Visibility relationship correlation. The platform endpoint is
            // paginated; a small response is normal and must still be marked complete.
            if (!scanConfig.IsSkippedTarget("zones"))
            {
                // The zones list is paginated; an empty list is reported as complete and writes no
                // file.
                _ = await DoActionRetry(async () =>
                {
                    return await FetchPaginatedCollectionAsync(
                        client,
                        host,
                        sessionInfo,
                        scanConfig.TempDirectory,
                        latestApiVer,
                        "/protocols/smb/zones",
                        "zones",
                        "zones.json",
                        port,
                        ct: cancellationToken);
                }, ScanPipeline.Optional, "Access Zones", maxRetryLoops, cancellationToken);
            }

            // Paginated: SyncIQ policies can range from tens to thousands per cluster
            _ = await DoActionRetry(async () =>
            {
                return await FetchPaginatedCollectionAsync(
                    client,
                    host,
                    sessionInfo,
                    scanConfig.TempDirectory,
                    latestApiVer,
                    "/sync/policies",
                    "policies",
                    "syncpolicies.json",
                    port,
                    ct: cancellationToken
                );
            }, ScanPipeline.Optional, "SyncIQ Policies", maxRetryLoops, cancellationToken);

            // Paginated for consistency — CloudPools policy counts scale with
            // tiered object inventory and must not fall back to the short OneFS default.
            _ = await DoActionRetry(async () =>
            {
                return await FetchPaginatedCollectionAsync(
                    client,
                    host,
                    sessionInfo,
                    scanConfig.TempDirectory,
                    latestApiVer,
                    "/cloud/policies",
                    "policies",
                    "cloudpolicies.json",
                    port,
                    ct: cancellationToken
                );
            }, ScanPipeline.Optional, "CloudPools Policies", maxRetryLoops, cancellationToken);

            // ------------------------------------------------------------------
            // Quota inventory: free function in PowerScaleRelationships.cs.
            // Hydrates every quota via /platform/<apiver>/quota/quotas/<id>; the
            // enriched file is consumed by both the HTML quota section and the
            // Storage Visibility relationship report. Soft-fails when the list
            // endpoint returns nothing usable.
            // ------------------------------------------------------------------
            await WriteQuotasJsonAsync(
                scanConfig.TempDirectory,
                host,
                latestApiVer,
                client,
                sessionInfo,
                port,
                cancellationToken);

            // Runs after the quota file is written, since it reads its inputs from the temp
            // directory.
            SmartQuotasStateCollector.TryApply(_state, scanConfig.TempDirectory, _logger);

            scanStatus.UpdateProgress("Creating AI Narrative for quicker Analysis...");
            if (!scanConfig.IsSkippedTarget("narrative"))
            {
                await DoActionRetry(
                    action: () => PowerScaleNarrativeBuilder.BuildAsync(scanConfig.TempDirectory, latestApiVer),
                    pipeline: ScanPipeline.Optional,
                    actionName: "AI Narrative Pack (optional)",
                    maxRetries: maxRetryLoops,
                    cancellationToken
                );
            }
            else
            {
                _logger.LogDebug("PowerScale: skipping AI narrative pack by user request");
            }

            // The access-gap CSV is written before files are moved into the zip so it is included.
            AccessGapCsvWriter.TryWrite(_accessGaps, scanConfig.TempDirectory, _logger);

            scanResult.MoveFilesToZip(scanDirectory, scanConfig.OutputDirectory, "");

            // Create the logs group
            int totalSuccess = scanResult.GetSuccessfulCollectorCount();
            int totalDetailedMetrics = _state.PerformanceMetricsCollected;

            // lggroups is never filled in this method, so the computed group comes from an empty
            // list.
            LogGroup allLogs = ComputeLogGroup.Compute(lggroups, logGroup => logGroup);
            scanResult.PopulateLogFileList(allLogs);

            scanResult.ErrorSummary = BuildScanCompletionMessage(
                totalSuccess, _accessGaps.IncompleteEndpointCount,
                totalDetailedMetrics, _state.LastDiscoveryInfo,
                HasAnyCoreInventory(scanDirectory, _state.AuthApiVersion));
            // Only session teardown and the final return are inside this catch; errors from
            // earlier steps propagate past it, with the client still disposed by the finally
            // block.
            try
            {
                await TryDeleteSessionAsync(client, host, sessionInfo, portOpt);
                progress?.Report(100.0);
                return scanResult;
            }
            catch (Exception ex)
            {
                string errorMessage = $"PowerScale data collection failed: {ex.Message}";
                _logger.LogError(ex, "Critical error during PowerScale data collection phase");
                scanResult.ErrorSummary = errorMessage;
                scanResult.AddConnectionFailure("Invalid parameters: not a valid run");
                return scanResult;
            }
        }
        finally
        {
            client?.Dispose();
        }
    }

    /// <summary>
    /// Builds an operator-facing completion summary without treating partial
    /// storage-visibility data as a complete assessment.
    /// </summary>
    internal static string BuildScanCompletionMessage(
        int totalSuccess,
        int failedCollectionSurfaceCount,
        int totalDetailedMetrics,
        string discoveryInfo,
        bool hasCoreInventory = true
    )
    {
        // Missing core inventory overrides every other outcome, even when other sources succeeded.
        if (totalSuccess > 0 && !hasCoreInventory)
        {
            return $"PowerScale assessment could not collect enough core inventory to produce a usable result. " +
                   $"Gathered {totalSuccess} data sources; retained diagnostics can help Corvantis identify the unavailable surfaces.{discoveryInfo}";
        }

        // Incomplete endpoints take precedence over the plain success message; the wording then
        // depends on whether anything at all succeeded.
        if (failedCollectionSurfaceCount > 0)
        {
            return totalSuccess > 0
                ? $"PowerScale assessment completed with partial coverage. Gathered {totalSuccess} data sources; " +
                  $"{failedCollectionSurfaceCount} endpoint(s) were incomplete.{discoveryInfo}"
                : $"PowerScale assessment was incomplete. No endpoint completed; {failedCollectionSurfaceCount} endpoint(s) were incomplete and any valid partial artifacts were retained.{discoveryInfo}";
        }

        return totalSuccess > 0
            ? $"PowerScale assessment completed successfully. Gathered {totalSuccess} data sources and {totalDetailedMetrics} performance metrics from your cluster.{discoveryInfo}"
            : "PowerScale assessment completed but no data could be collected. Please check your connection and permissions.";
    }

    internal static bool HasAnyCoreInventory(string scanDirectory, int apiVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scanDirectory);

        string prefix = $"v{apiVersion}_";
        string[] coreFiles =
        [
            "cluster_identity.json",
            "storage_pool_nodepools.json",
            "storagepools.json",
            "nfs_exports.json",
            "smb_shares_summary.json"
        ];

        // Only files for the API version used at sign-in are checked, e.g.
        // "v16_cluster_identity.json" for version 16.
        return coreFiles.Any(name => HasStructuredArtifact(scanDirectory, prefix + name));
    }

    private static bool HasStructuredArtifact(string scanDirectory, string fileName)
    {
        string path = Path.Join(scanDirectory, fileName);
        // Files of two bytes or less (such as "{}" or "[]") are treated as having no content.
        return File.Exists(path) && new FileInfo(path).Length > 2;
    }

    internal async Task TryDeleteSessionAsync(
        HttpClient client,
        string hostname,
        SessionInfo session,
        int? port = null)
    {
        if (session is null || string.IsNullOrWhiteSpace(hostname))
            return;
        // Basic sign-in creates no server session, so there is nothing to delete.
        if (session.AuthStyle == AuthStyle.Basic)
        {
            _logger.LogDebug("PowerScale: Skipping session teardown for Basic authentication");
            return;
        }

        try
        {
            // Teardown gets its own 10-second limit, independent of the scan token, so it can
            // still run after cancellation and a hung server cannot stall the end of the scan.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            string endpoint = BaseUrl(hostname, port) + "/session/1/session";
            using var request = CreateRequest(HttpMethod.Delete, endpoint, session, hostname);
            using HttpResponseMessage response = await client.SendAsync(request, timeout.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug("PowerScale: Deleted OneFS session after scan");
            }
            else
            {
                _logger.LogDebug(
                    "PowerScale: OneFS session teardown returned HTTP {StatusCode}",
                    (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // Teardown failure is only logged at debug level and never changes the scan result.
            LogSessionTeardownFailure(ex);
        }
    }

    private void LogSessionTeardownFailure(Exception ex)
    {
        _logger.LogDebug(ex, "PowerScale: OneFS session teardown failed");
    }

    private async Task<SignInStep> AuthenticateAsync(
        HttpClient client,
        string hostname,
        string username,
        string password,
        int? port = null,
        CancellationToken cancellationToken = default)
    {
        string loginEndpoint = BaseUrl(hostname, port) + "/session/1/session";
        var payload = new { username, password, services = new[] { "platform" } };
        string jsonPayload = JsonSerializer.Serialize(payload, JsonOpts);
        using HttpRequestMessage request = CreateRequest(HttpMethod.Post, loginEndpoint, hostname: hostname);
        request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        string responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            string? sessionCookie = null;
            string? csrfToken = null;

            if (response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string>? cookies))
            {
                foreach (string cookie in cookies)
                {
                    if (cookie.StartsWith("isisessid="))
                    {
                        sessionCookie = ExtractCookieValue(cookie, "isisessid");
                    }
                    else if (cookie.StartsWith("isicsrf="))
                    {
                        csrfToken = ExtractCookieValue(cookie, "isicsrf");
                    }
                }
            }

            // Both the session cookie and the CSRF token are required; a success status with
            // either missing falls through to a failed step.
            if (!string.IsNullOrEmpty(sessionCookie) && !string.IsNullOrEmpty(csrfToken))
            {
                _logger.LogDebug("PowerScale: Session & CSRF cookies obtained");
                return new SignInStep(
                    new SessionInfo(sessionCookie, csrfToken, AuthStyle.Cookie),
                    (int)response.StatusCode,
                    true);
            }

            _logger.LogWarning("PowerScale: Authentication succeeded but failed to extract required cookies");
            _logger.LogDebug(
                "PowerScale: Available cookie count: {CookieCount}",
                cookies != null ? cookies.Count() : 0
            );
        }
        else
        {
            _logger.LogWarning(
                "PowerScale: Authentication error details: {ErrorDetails}",
                TeldeVia.Core.Helpers.StringUtilities.Truncate(
                    TeldeVia.Core.Security.SensitiveDataRedactor.Redact(responseContent), 500));
        }

        // Reached both on HTTP error and on success without usable cookies.
        return SignInStep.Failed(response, responseContent);
    }

    /// <summary>
    /// Authenticates to OneFS 9.5+ endpoint via JWT bearer token (/session/1/login-jwt).
    /// Returns a SessionInfo with AuthStyle.Jwt on success.
    /// </summary>
    private async Task<SignInStep> AuthenticateJwtAsync(
        HttpClient client, string host, string user, string pass, int? port = null, CancellationToken token = default)
    {
        string endpoint = BaseUrl(host, port) + "/session/1/login-jwt";
        var payload = new { username = user, password = pass, services = new[] { "platform" } };

        using HttpRequestMessage req = CreateRequest(HttpMethod.Post, endpoint, hostname: host);
        req.Content = new StringContent(
            JsonSerializer.Serialize(payload, JsonOpts),
            Encoding.UTF8, "application/json");
        using HttpResponseMessage rsp = await client.SendAsync(req, token).ConfigureAwait(false);

        string body = await rsp.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!rsp.IsSuccessStatusCode)
        {
            return SignInStep.Failed(rsp, body);
        }

        // The token is read from the response body first, the "jwt" cookie as fallback.
        string? jwt = null;
        // An unparsable body or one without a string token is not an error; the "jwt" cookie is
        // tried next.
        if (body.Length > 0)
        {
            try
            {
                JsonElement obj = JsonSerializer.Deserialize<JsonElement>(body, JsonOpts);
                if (obj.ValueKind == JsonValueKind.Object)
                {
                    if ((obj.TryGetProperty("token", out JsonElement val)
                         || obj.TryGetProperty("jwt", out val)
                         || obj.TryGetProperty("access_token", out val))
                        && val.ValueKind == JsonValueKind.String)
                    {
                        jwt = val.GetString();
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // Fall through to the cookie path.
            }
        }

        if (jwt is null && rsp.Headers.TryGetValues("Set-Cookie", out IEnumerable<string>? cookies))
        {
            // Only the part before the first ';' is taken, which drops cookie attributes such as
            // Path.
            jwt = cookies.FirstOrDefault(c => c.StartsWith("jwt="))
                ?.Split(';')[0]
                .Substring("jwt=".Length);
        }

        return string.IsNullOrWhiteSpace(jwt)
            ? SignInStep.Failed(rsp, body)
            : new SignInStep(new SessionInfo(jwt, null, AuthStyle.Jwt), (int)rsp.StatusCode, true);
    }

    /// <summary>
    /// Authenticates by GETing /platform/1/cluster/config with Basic credentials —
    /// Pre-8.1 clusters have no session API; the probe request passes Basic auth through their API harness.
    /// </summary>
    private async Task<SignInStep> AuthenticateBasicAsync(
        HttpClient client, string host, string user, string pass, int? port = null, CancellationToken token = default)
    {
        // The Base64 credentials are stored as the session value and resent on every request,
        // since this mode has no server session.
        string creds = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + pass));
        string endpoint = BaseUrl(host, port) + "/platform/1/cluster/config";
        using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", creds);
        request.Headers.Referrer = new Uri("https://" + host);

        using HttpResponseMessage response = await client.SendAsync(request, token).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);

        // A 2xx status alone is not enough; the body must also parse as a JSON object before
        // sign-in counts as successful.
        return response.IsSuccessStatusCode && SignInStep.IsJsonObject(body)
            ? new SignInStep(
                new SessionInfo(creds, null, AuthStyle.Basic),
                (int)response.StatusCode,
                true)
            : SignInStep.Failed(response, body);
    }

    /// <summary>
    /// Intelligent auth chain for all cluster generations:
    /// JWT /login-jwt (9.5+) → cookie/CSRF /session/1/session (7.x–8.x) → Basic fallback (5.x–7.x).
    /// Returns the first AuthResult that succeeds, or a failed AuthResult describing the sign-in failure.
    /// </summary>
    internal async Task<AuthResult?> AuthenticateSmartAsync(
        HttpClient client,
        string host,
        string user,
        string pass,
        int latestApiVer,
        int? port = null,
        CancellationToken token = default)
    {
        SignInStep? jwt = null;

        // 1 — JWT (OneFS 9.5+, pAPI ≥ v15)
        if (latestApiVer >= 15)
        {
            (jwt, PowerScaleSignInFailure? jwtFailure) = await AttemptSignInAsync(
                "jwt",
                host,
                () => AuthenticateJwtAsync(client, host, user, pass, port, token),
                token).ConfigureAwait(false);
            SessionInfo? jwtSession = jwt?.Session;
            if (jwtSession != null)
            {
                _logger.LogInformation("PowerScale: authenticated via JWT (pAPI {ApiVersion})", latestApiVer);
                return new AuthResult(jwtSession, AuthStyle.Jwt);
            }
            if (jwtFailure is not null)
            {
                return SignInFailed(jwtFailure, host);
            }
            _logger.LogInformation("PowerScale: JWT sign-in not available - falling back to cookie");
        }

        // 2 — Cookie/CSRF (OneFS 7.x–9.4, pAPI ≤ v12)
        (SignInStep? cookie, PowerScaleSignInFailure? cookieFailure) = await AttemptSignInAsync(
            "session",
            host,
            () => AuthenticateAsync(client, host, user, pass, port, token),
            token).ConfigureAwait(false);
        SessionInfo? cookieSession = cookie?.Session;
        if (cookieSession != null)
        {
            _logger.LogInformation(
                "PowerScale: authenticated via cookie/CSRF (pAPI {ApiVersion})",
                latestApiVer);
            return new AuthResult(cookieSession, AuthStyle.Cookie);
        }
        // A reported cookie failure ends the chain here so Basic sign-in is not tried with
        // credentials already rejected.
        if (cookieFailure is not null)
        {
            return SignInFailed(cookieFailure, host);
        }

        // 3 — Basic Auth (OneFS 5.x–7.x pre-8.1, no session API)
        (SignInStep? basic, PowerScaleSignInFailure? basicFailure) = await AttemptSignInAsync(
            "basic",
            host,
            () => AuthenticateBasicAsync(client, host, user, pass, port, token),
            token,
            reachable: true).ConfigureAwait(false);
        SessionInfo? basicSession = basic?.Session;
        if (basicSession != null)
        {
            _logger.LogInformation("PowerScale: authenticated via Basic Auth (pre-8.1 cluster)");
            return new AuthResult(basicSession, AuthStyle.Basic);
        }
        if (basicFailure is not null)
        {
            return SignInFailed(basicFailure, host);
        }

        // Reached only when no method answered; the three step results are combined into one
        // failure, with JWT possibly null when it was never tried.
        return SignInFailed(
            NoSignInAnswer(jwt, cookie ?? SignInStep.NoAnswer, basic ?? SignInStep.NoAnswer),
            host);
    }

    private void AddAuthenticationHeaders(HttpRequestMessage request, SessionInfo sessionInfo, string hostname)
    {
        // Add appropriate authentication headers
        switch (sessionInfo.AuthStyle)
        {
            case AuthStyle.Jwt:
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionInfo.SessionCookie);
                break;
            case AuthStyle.Basic:
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", sessionInfo.SessionCookie);
                break;
            case AuthStyle.Cookie:
                // A cookie session without a CSRF token sends no credentials, only the Referer.
                if (sessionInfo.CsrfToken != null)
                {
                    request.Headers.Add("Cookie", $"isisessid={sessionInfo.SessionCookie}; isicsrf={sessionInfo.CsrfToken}");
                    request.Headers.Add("X-CSRF-Token", sessionInfo.CsrfToken);
                }
                break;
        }

        // The Referer is added for every style, always with https regardless of the port used.
        request.Headers.Add("Referer", $"https://{hostname}");
    }

    private string ExtractCookieValue(string cookieHeader, string cookieName)
    {
        // Parse cookie header to extract specific cookie value
        string[] parts = cookieHeader.Split(';');
        if (parts.Length == 0) return string.Empty;
        string firstPart = parts[0].Trim();
        string cookiePrefix = $"{cookieName}=";

        // The name match ignores case, and a header whose first pair is another cookie yields an
        // empty string, which the caller treats as missing.
        return firstPart.StartsWith(cookiePrefix, StringComparison.OrdinalIgnoreCase)
            ? firstPart[cookiePrefix.Length..]
            : string.Empty;
    }
}
