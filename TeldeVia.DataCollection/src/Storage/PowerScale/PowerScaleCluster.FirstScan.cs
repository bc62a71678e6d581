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

// Not built (see the csproj and README, "Kept out of the build"): the first commit's
// ScanClusterAsync, moved here unchanged from PowerScaleCluster.3.cs. It has the same signature as
// the ScanClusterAsync in .PagingScanAndSignIn that the collector runs, and it calls members that stand nowhere in
// the first commit.
public partial class PowerScaleCluster
{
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
}
