/*
 * Collects storage data from a NetApp ONTAP cluster over its REST API and its XML ZAPI interface,
 * writing each response to a JSON or XML file in the scan directory. REST collections are walked
 * page by page through ProcessCollectionPagesAsync, and each record with a string uuid can trigger
 * per-object follow-up calls inside a manifest scope. Volumes take a bounded-parallel path: each
 * inventory record starts a background detail task, and the walk waits whenever the in-flight cap
 * is reached. Shared state includes the _incompletePagination flag, set atomically by both REST
 * and ZAPI paging, plus _scanCancellation, _caps and the per-volume _volumeCoverage. The ZAPI path
 * runs a version canary first, then node discovery unless REST already confirmed the cluster
 * identity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

public partial class NetAppCluster : IDisposable
{
    /// <summary>
    /// Writes a JSON record saying an optional sub-resource family is unavailable. The record holds
    /// the HTTP status, error code and message taken from the benign API error, and fallbackNote
    /// names where equivalent data can still be found. Only IO and permission failures are caught
    /// here; they are reported as incomplete collection and logged. Any other exception, including
    /// cancellation through _scanCancellation, reaches the caller.
    /// </summary>
    private async Task WriteSubresourceCoverageAsync(
        string directoryPath, string family, string apiUrl, BenignApiException benign, string fallbackNote)
    {
        try
        {
            // subresourceSchema versions the record layout, and checkedUtc stamps when the
            // endpoint was found missing.
            await File.WriteAllTextAsync(
                GetSubresourceCoveragePath(directoryPath, family),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    subresourceSchema = 1,
                    family,
                    status = "unavailable",
                    reason = "api_not_found",
                    httpStatus = (int)benign.StatusCode,
                    errorCode = benign.ErrorCode,
                    errorMessage = benign.ErrorMessage,
                    apiUrl,
                    fallbackArtifact = fallbackNote,
                    checkedUtc = DateTime.UtcNow
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), _scanCancellation)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The scan outcome is still marked incomplete, so the lost coverage record is not
            // silent, while the scan itself carries on.
            ReportIncompleteCollection($"NetApp sub-resource coverage could not be persisted for {family}.");
            _logger.LogWarning(ex, "Failed to write sub-resource coverage for {Family}", family);
        }
    }

    /// <summary>
    /// Writes the volume's file listing to a file named after the volume uuid, so volumes do not
    /// overwrite each other.
    /// </summary>
    private async Task FetchVolumeFilesListing(HttpClient client, ScanConfig cfg, string uuid)
    {
        var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes/{uuid}/files?fields=**";
        var file = Path.Combine(cfg.DirectoryPath, $"api_storage_volumes_files_{uuid}.json");
        await MakeApiCallWithRetryAsync(client, url, file, cfg);
    }

    /// <summary>
    /// Makes four sequential requests for one aggregate: the full record, its statistics, its
    /// plexes and its cloud stores. Only the statistics call goes through the optional sub-resource
    /// path; the other three use the normal retrying call.
    /// </summary>
    private async Task FetchAggregateEndpoints(HttpClient client, ScanConfig scanConfig, string uuid)
    {
        var aggregateUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/aggregates/{uuid}?fields=**";
        var aggregateFile = Path.Combine(scanConfig.DirectoryPath, $"api_storage_aggregates_{uuid}.json");
        await MakeApiCallWithRetryAsync(client, aggregateUrl, aggregateFile, scanConfig);

        var statisticsUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/aggregates/{uuid}/statistics";
        var statisticsFile = Path.Combine(scanConfig.DirectoryPath, $"api_storage_aggregates_statistics_{uuid}.json");
        // The fallback note is a plain literal, so "{uuid}" stays as text and names the
        // per-aggregate file pattern written just above.
        await FetchOptionalSubresourceOnceAsync(
                client,
                scanConfig,
                AggregateStatisticsSubresourceFamily,
                statisticsUrl,
                statisticsFile,
                "Aggregate statistics remain available from the api_storage_aggregates_{uuid}.json fields=** record.")
            .ConfigureAwait(false);

        var plexesUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/aggregates/{uuid}/plexes?fields=**";
        var plexesFile = Path.Combine(scanConfig.DirectoryPath, $"api_storage_aggregates_plexes_{uuid}.json");
        await MakeApiCallWithRetryAsync(client, plexesUrl, plexesFile, scanConfig);

        var cloudStoresUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/aggregates/{uuid}/cloud-stores?fields=**";
        var cloudStoresFile = Path.Combine(scanConfig.DirectoryPath, $"api_storage_aggregates_cloud-stores_{uuid}.json");
        await MakeApiCallWithRetryAsync(client, cloudStoresUrl, cloudStoresFile, scanConfig);
    }

    /// <summary>
    /// Writes the full LUN record to a per-uuid file.
    /// </summary>
    private async Task FetchLUNDetails(HttpClient client, ScanConfig scanConfig, string uuid)
    {
        var apiUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/luns/{uuid}?fields=**";
        var file = Path.Combine(scanConfig.DirectoryPath, $"api_storage_luns_{uuid}.json");
        await MakeApiCallWithRetryAsync(client, apiUrl, file, scanConfig);
    }

    /// <summary>
    /// Issues one request per interval, one after another, each with the NormalTimeout per-request
    /// limit. The interval is part of the file name. For example, endpointType "volumes", uuid u
    /// and interval "1d" give api_storage_volumes_metrics_u_1d.json.
    /// </summary>
    private async Task FetchMetricsForEndpoint(HttpClient client, ScanConfig cfg, string endpointType, string uuid, string[] intervals)
    {
        foreach (var interval in intervals)
        {
            var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/{endpointType}/{uuid}/metrics?fields=**&interval={interval}";
            var file = Path.Combine(cfg.DirectoryPath, $"api_storage_{endpointType}_metrics_{uuid}_{interval}.json");
            await MakeApiCallWithRetryAsync(client, url, file, cfg, perRequestTimeout: NormalTimeout);
        }
    }

    /// <summary>
    /// Each (duration, interval) pair becomes its own request and file, for example ("7d","1h")
    /// gives ..._historical_metrics_u_7d_1h.json. No per-request timeout is passed, so
    /// MakeApiCallWithRetryAsync applies its default.
    /// </summary>
    private async Task FetchHistoricalMetrics(HttpClient client, ScanConfig scanConfig, string endpointType,
        string uuid, (string duration, string interval)[] timeRanges)
    {
        foreach (var (duration, interval) in timeRanges)
        {
            var apiUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/{endpointType}/{uuid}/metrics?fields=**&duration={duration}&interval={interval}";
            var file = Path.Combine(scanConfig.DirectoryPath, $"api_storage_{endpointType}_historical_metrics_{uuid}_{duration}_{interval}.json");
            await MakeApiCallWithRetryAsync(client, apiUrl, file, scanConfig);
        }
    }

    /// <summary>
    /// Forwards to CollectRestPagesAsync unchanged, except that scanConfig moves after the file
    /// path in the argument order. The bool result is passed through as is.
    /// </summary>
    private Task<bool> WritePagedCollectionAsync(
        HttpClient client,
        ScanConfig scanConfig,
        string baseApiUrl,
        string baseFilePath,
        TimeSpan? perPageTimeout = null,
        int? maxRecordsOverride = null,
        int? returnTimeoutOverride = null,
        int? maxAttemptsOverride = null,
        Action<string, bool>? onUnavailable = null)
        // The numbered pages (file, file_2, ...) and markers every reader of these files expects.
        => CollectRestPagesAsync(client, baseApiUrl, baseFilePath, scanConfig, perPageTimeout,
            maxRecordsOverride, returnTimeoutOverride, maxAttemptsOverride, onUnavailable);

    /// <summary>
    /// The flag is set before the marker is written, so it stays set even if writing the marker
    /// throws. Interlocked keeps the write atomic. Nothing in this file ever clears the flag.
    /// </summary>
    private async Task RecordIncompletePaginationAsync(string file, int pages, string endpoint, string reason)
    {
        System.Threading.Interlocked.Exchange(ref _incompletePagination, 1);
        await RestPaging.WritePartialMarkerAsync(file, pages, endpoint, reason).ConfigureAwait(false);
    }

    /// <summary>
    /// Gathers every record of a collection into a list. Clone detaches each element from its
    /// page's JsonDocument, so the list stays readable after that document is released.
    /// </summary>
    private async Task<List<System.Text.Json.JsonElement>> FetchCollectionPagesToFilesAsync(HttpClient client, ScanConfig scanConfig, string endpointType, string baseApiUrl)
    {
        var records = new List<System.Text.Json.JsonElement>();
        await ProcessCollectionPagesAsync(client, scanConfig, endpointType, baseApiUrl, record =>
        {
            records.Add(record.Clone());
            return Task.CompletedTask;
        });
        return records;
    }

    internal async Task ProcessCollectionPagesAsync(HttpClient client, ScanConfig scanConfig, string endpointType, string baseApiUrl, Func<System.Text.Json.JsonElement, Task> perRecordAsync)
    {
        // EnumerateAsync receives a page-fetch delegate and the per-record callback. A null API
        // result becomes a null document. Pagination that ends incomplete is routed to
        // RecordIncompletePaginationAsync against a fixed _pages.json marker path for the endpoint
        // type.
        var collection = await RestPaging.EnumerateAsync(
            async () =>
            {
                // Guid "N" format adds 32 hex digits without hyphens, so every page request writes
                // to a distinct file and no page overwrites another.
                var filePath = Path.Combine(scanConfig.DirectoryPath, $"api_storage_{endpointType}_pages.{Guid.NewGuid():N}.json");
                // alsoReturnBody makes the call return the response text, which is parsed below.
                var apiResult = await MakeApiCallWithRetryAsync(client, baseApiUrl, filePath, scanConfig, "GET", null, true, alsoReturnBody: true);
                return apiResult is null ? null : System.Text.Json.JsonDocument.Parse(apiResult);
            },
            perRecordAsync,
            ct: _scanCancellation,
            onPaginationIncomplete: (pages, reason) => RecordIncompletePaginationAsync(Path.Combine(scanConfig.DirectoryPath, $"api_storage_{endpointType}_pages.json"), pages, baseApiUrl, reason)).ConfigureAwait(false);

        _logger.LogDebug("[ProcessCollectionPagesAsync] Complete: {Records} records, {Pages} pages", collection.Records, collection.Pages);
    }

    /// <summary>
    /// Walks a storage collection. For each record with a string uuid, it opens a manifest, fetches
    /// metrics at five intervals, then runs the optional extra step with the same record. Records
    /// without a string uuid are skipped without logging.
    /// </summary>
    private async Task HandleRestEndpoint(HttpClient client, ScanConfig scanConfig, string endpointType, Func<HttpClient, ScanConfig, System.Text.Json.JsonElement, Task>? additionalProcessing = null)
    {
        var baseApiUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/{endpointType}?fields=**";
        
        await ProcessCollectionPagesAsync(client, scanConfig, endpointType, baseApiUrl, async record =>
        {
            try
            {
                if (record.TryGetProperty("uuid", out var uuidElement) && uuidElement.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var uuid = uuidElement.GetString();
                    if (uuid is not null)
                    {
                        // Drops one trailing "s" to get the manifest type, so "aggregates" becomes
                        // "aggregate" and "luns" becomes "lun". A name with no trailing s is kept
                        // as is.
                        var manifestType = endpointType.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? endpointType[..^1] : endpointType;
                        var manifestName = TryGetName(record);
                        // The manifest is disposed when the block ends, after both the metrics and
                        // the additional processing have finished.
                        await using var _manifest = BeginManifest(scanConfig.DirectoryPath, manifestType, uuid, manifestName);
                        await FetchMetricsForEndpoint(client, scanConfig, endpointType, uuid, ["1h", "1d", "1w", "1m", "1y"]);
                        if (additionalProcessing is not null)
                        {
                            await additionalProcessing(client, scanConfig, record);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Per-record failures are logged and swallowed so the rest of the collection is
                // still processed. Cancellation is excluded and stops the walk.
                _logger.LogError(ex, $"[HandleRestEndpoint] Error processing {endpointType} record");
            }
        });
    }

    #region Volume Handling

    /// <summary>
    /// Returns num_records from a count-only request, or null when the body is missing, the field
    /// is absent or not an Int32, or any exception occurs, cancellation included. The result only
    /// feeds the progress total.
    /// </summary>
    private async Task<int?> TryGetTotalCountAsync(HttpClient client, ScanConfig cfg, string baseApiUrl)
    {
        try
        {
            // Count probe only: return_records=false drops the record payloads while num_records
            // is still returned.
            var countUrl = baseApiUrl + "&return_records=false";
            var countFile = Path.Combine(cfg.DirectoryPath, "api_storage_volumes_count.json");
            // baseApiUrl must already carry a query string, because the parameter is appended with
            // "&". The response always goes to the same count file whatever the URL.
            var json = await MakeApiCallWithRetryAsync(client, countUrl, countFile, cfg, alsoReturnBody: true);
            if (json is null) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("num_records", out var num) && num.TryGetInt32(out var count))
            {
                return count;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not get volume count from API");
        }
        return null;
    }

    /// <summary>
    /// Streams the volume inventory and starts one detail task per usable record, keeping at most
    /// maxVolumesInFlight tasks running. It returns the number of tasks completed through
    /// FlushOneAsync and the probed total, which may be null. Failed tasks and records without a
    /// uuid are counted and reported, not thrown.
    /// </summary>
    private async Task<(int processed, int? total)> HandleVolumesWithParallelismAsync(
        HttpClient client,
        ScanConfig cfg,
        ScanTask scanStatus,
        ThrottledScanStatus ui,
        int maxVolumesInFlight)
    {
        var baseApiUrl = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes?fields=**";

        // Called once, before any CaptureAnalyticsVolume call in this pass.
        ResetAnalyticsVolumes();

        var totalVolumeCount = await TryGetTotalCountAsync(client, cfg, baseApiUrl);
        var inFlight = new List<Task>(maxVolumesInFlight);
        var failedVolumeCount = 0;
        var invalidVolumeCount = 0;
        var processed = 0;

        // Records whether the inventory walk threw, so the final drain can leave that exception as
        // the one that surfaces.
        Exception? inventoryFailure = null;
        try
        {
        // Task.WhenAny does not throw for a faulted task, so the fault is read from IsFaulted. A
        // canceled task is not faulted and is not counted as failed. Every completion advances
        // processed and the progress display.
        async Task FlushOneAsync()
        {
            var completed = await Task.WhenAny(inFlight);
            inFlight.Remove(completed);
            processed++;

            ui.Tick(processed, totalVolumeCount);

            if (completed.IsFaulted)
            {
                failedVolumeCount++;
                _logger.LogWarning(completed.Exception, "[VolumeParallelism] A volume-details task failed");
            }
        }

        // Each usable record starts its detail burst without awaiting it. Once the list reaches
        // the cap, one task must finish first. With a cap of 4, the fourth start triggers a wait,
        // so the count is back to 3 before the next record arrives.
        await ProcessCollectionPagesAsync(client, cfg, "volumes", baseApiUrl, async element =>
        {
            var uuid = element.TryGetProperty("uuid", out var uuidEl) ? uuidEl.GetString() : null;
            // Covers a missing uuid, a JSON null and an empty or whitespace string. All of these
            // are counted as invalid rather than failed.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                invalidVolumeCount++;
                _logger.LogWarning("[VolumeParallelism] Collected an inventory record without a usable volume UUID");
                return;
            }

            CaptureAnalyticsVolume(element);
            // The snapshot copies what the burst needs out of the record, so the background task
            // does not read the element after this callback returns.
            var volumeSnapshot = NetAppVolumes.BuildBurstSnapshotFromRecord(element, cfg.Hostname);
            inFlight.Add(FetchVolumeSpecificDataBurst(client, cfg, volumeSnapshot));

            if (inFlight.Count >= maxVolumesInFlight)
            {
                await FlushOneAsync();
            }
        }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception is remembered and rethrown, and the finally block still drains the
            // tasks already started.
            inventoryFailure = ex;
            throw;
        }
        finally
        {
            try
            {
                // Every started volume task is awaited before the method leaves, even after an
                // inventory failure. Task.WhenAll throws if any of them faulted.
                await Task.WhenAll(inFlight).ConfigureAwait(false);
            }
            catch (Exception) when (inventoryFailure is not null)
            {
                // Preserve the original inventory failure.
            }
            catch (Exception) when (inFlight.Any(t => t.IsFaulted))
            {
                // Drained volume tasks that faulted are counted like those seen in FlushOneAsync.
                foreach (var faulted in inFlight.Where(t => t.IsFaulted))
                {
                    failedVolumeCount++;
                    _logger.LogWarning(faulted.Exception, "[VolumeParallelism] A volume-details task failed");
                }
            }
            finally
            {
            // The coverage file is written with CancellationToken.None so the count is still
            // persisted when the scan has been canceled. Any write error is only logged.
            if (invalidVolumeCount > 0)
            {
                ReportIncompleteCollection(
                    $"NetApp volume inventory contained {invalidVolumeCount} record(s) without a usable UUID. " +
                    "Other volumes and raw inventory pages were retained.");

                try
                {
                    await File.WriteAllTextAsync(
                        Path.Combine(cfg.DirectoryPath, "netapp_volume_inventory.coverage.json"),
                        JsonSerializer.Serialize(new
                        {
                            schemaVersion = 1,
                            status = "partial",
                            volumesMissingUuid = invalidVolumeCount
                        }), CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception coverageEx)
                {
                    _logger.LogWarning(coverageEx, "Could not persist invalid NetApp volume identity count");
                }
            }

            if (failedVolumeCount > 0)
            {
                ReportIncompleteCollection(
                    $"NetApp volume details are incomplete for {failedVolumeCount} volume(s). " +
                    "Collected data was retained; see netapp_volume_*.coverage.json.");
                _logger.LogWarning("Completed volumes pass with {Count} incomplete volume(s)", failedVolumeCount);
            }
            }
        }

            return (processed, totalVolumeCount);
    }

    /// <summary>
    /// Runs one volume's collection in three stages (capacity, performance, snapshots), marking
    /// each stage on the current coverage object when one exists. The capacity calls run
    /// concurrently, but all of them finish before the metrics start.
    /// </summary>
    private async Task FetchVolumeSpecificDataBurst(
        HttpClient client, ScanConfig cfg, VolumeBurstSnapshot volume)
    {
        var uuid = volume.Uuid;
        // Every log entry written inside this task carries the volume uuid.
        using var scope = _logger.BeginScope("vol={Uuid}", uuid);

        // Per-volume forensic manifest.
        await using var _manifest = BeginManifest(cfg.DirectoryPath, "volume", uuid, volume.Name);

        _volumeCoverage.Value?.SetStage("capacity");
        var capacityCalls = new List<Task> { FetchVolumeFieldsBurst(client, cfg, uuid) };
        if (_caps.VolumeCapacityAnalytics)
        {
            // Capacity analytics is requested only when the cluster capability probe enabled it.
            capacityCalls.Add(FetchVolumeCapacityAnalytics(client, cfg, uuid));
        }

        await Task.WhenAll(capacityCalls).ConfigureAwait(false);

        _volumeCoverage.Value?.SetStage("performance");
        await FetchMetricsForEndpoint(client, cfg, "volumes", uuid, LongIntervals);

        _volumeCoverage.Value?.SetStage("snapshots");
        if (!_caps.VolumeSnapshotsEndpoint && !_caps.VolumeSnapshotsField)
        {
            // Without either snapshot capability, the gap is recorded as unavailable. The switch
            // below then decides what, if anything, is fetched.
            _volumeCoverage.Value?.RecordUnavailable("snapshot_api_unavailable");
        }

        // Only the two listed modes fetch anything; any other mode returned here leaves snapshots
        // uncollected.
        switch (DetermineVolumeSnapshotsFetchMode(_caps.VolumeSnapshotsEndpoint, _caps.VolumeSnapshotsField))
        {
            case VolumeSnapshotsFetchMode.LegacyField:
                await FetchVolumeSnapshotsLegacyField(client, cfg, uuid);
                break;
            case VolumeSnapshotsFetchMode.Endpoint:
                await FetchVolumeSnapshotsPaged(client, cfg, uuid, volume.IsFlexGroup);
                break;
        }
    }

    /// <summary>
    /// Requests the guarantee and space fields in parallel, each to its own file. For example,
    /// "space" with uuid u requests volumes/u?fields=space and writes
    /// api_storage_volumes_space_u.json.
    /// </summary>
    private Task FetchVolumeFieldsBurst(HttpClient client, ScanConfig cfg, string uuid)
    {
        var endpoints = new List<(string field, string format)>
        {
            ("guarantee", "api_storage_volumes_guarantee_{0}.json"),
            ("space", "api_storage_volumes_space_{0}.json"),
        };
        return Task.WhenAll(endpoints.Select(async ep =>
        {
            var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes/{uuid}?fields={ep.field}";
            var file = Path.Combine(cfg.DirectoryPath, string.Format(ep.format, uuid));
            await MakeApiCallWithRetryAsync(client, url, file, cfg, perRequestTimeout: NormalTimeout);
        }));
    }

    /// <summary>
    /// Matches the extra-step signature of HandleRestEndpoint. Records whose uuid is missing, not a
    /// string or empty are skipped. Otherwise the aggregate endpoints run first, then the space
    /// data.
    /// </summary>
    private async Task FetchAggregateSpecificData(HttpClient client, ScanConfig scanConfig, JsonElement record)
    {
        if (!record.TryGetProperty("uuid", out var idElement) || idElement.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var uuid = idElement.GetString();
        if (string.IsNullOrEmpty(uuid)) return;

        await FetchAggregateEndpoints(client, scanConfig, uuid);
        await FetchAggregateSpace(client, scanConfig, uuid);
    }

    /// <summary>
    /// Same uuid checks as the aggregate step, followed by the full LUN fetch.
    /// </summary>
    private async Task FetchLUNSpecificData(HttpClient client, ScanConfig scanConfig, JsonElement record)
    {
        if (!record.TryGetProperty("uuid", out var idElement) || idElement.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var uuid = idElement.GetString();
        if (string.IsNullOrEmpty(uuid)) return;
        
        await FetchLUNDetails(client, scanConfig, uuid);
    }

    #endregion

    #region ZAPI Methods
    /// <summary>
    /// Returns the scan result, a success flag, an optional notice and the discovered nodes. A
    /// failed ONTAPI canary returns failure with a skip notice and no nodes. When REST already
    /// confirmed the identity, node discovery is skipped and success comes back with no notice.
    /// Otherwise the notice lists one line per node. If no nodes are found, the method throws.
    /// </summary>
    private async Task<(ScanResult scanResult, bool success, string? notice, List<(string Name, string Model, string Serial, string SystemId)> clusterSystemShelfInformation)>
        TryZapiScanAsync(ScanResult scanResult, ScanConfig scanConfig, HttpClient client, bool clusterIdentityAlreadyConfirmed)
    {
        _logger.LogInformation("Starting ZAPI scan for " + scanConfig.Hostname);

        var ontapiVersion = await GetOntapiVersion(client, scanConfig, isCanaryCall: true);
        if (ontapiVersion == null)
        {
            // Skip the ZAPI portion instead of failing the scan.
            _logger.LogWarning("ZAPI canary call failed. Skipping ZAPI portion of the scan.");
            return (scanResult, false, BuildZapiCanarySkipNotice(_restBootstrapSucceeded), []);
        }
        // A weak identity is recorded after each version lookup that completes.
        EnsureScanState().RecordWeakIdentity();
        _logger.LogInformation("Retrieved ONTAPI Version: " + ontapiVersion + " for " + scanConfig.Hostname);

        var (ontapVersionString, _) = await GetOntapVersion(client, scanConfig);
        EnsureScanState().RecordWeakIdentity();
        _logger.LogInformation("Retrieved ONTAP Version: " + ontapVersionString + " for " + scanConfig.Hostname);

        if (clusterIdentityAlreadyConfirmed)
        {
            _logger.LogInformation("Skipping ZAPI node discovery because REST already confirmed cluster identity for {Host}",
                scanConfig.Hostname);
            await CreateZapiCallFile(client, scanConfig);
            return (scanResult, true, null, []);
        }

        var nodeInfo = await GetNodeInfo(client, scanConfig);
        _logger.LogInformation($"Processed {nodeInfo.Count} nodes for {scanConfig.Hostname}");
        var nodeInfoSb = new System.Text.StringBuilder();
        // The same display version is used in the per-node lines and as DeviceVersion.
        var versionNumber = ExtractOntapDisplayVersion(ontapVersionString);
        foreach (var node in nodeInfo)
        {
            // Produces lines such as "Node: n1 <version> Serial Number: s1", which become the
            // returned notice.
            nodeInfoSb.AppendLine($"Node: {node.Name} {versionNumber} Serial Number: {node.Serial}");
        }

        if (nodeInfo.Any())
        {
            scanResult.DeviceVersion = versionNumber;
            // The node's SystemId is stored as its Uuid, and Source marks these nodes as found
            // through ZAPI.
            EnsureScanState().RecordClusterNodes(nodeInfo.Select(node => new TeldeVia.DataCollection.Storage.Netapp.NetAppNodeInfo
            {
                Name = node.Name,
                Uuid = node.SystemId,
                SerialNumber = node.Serial,
                Version = versionNumber,
                Source = "Zapi"
            }));
            _logger.LogInformation("Successful ZAPI scan with {Count} node(s)", nodeInfo.Count);
        }

        // The call file is written before the empty-node check, so it exists even when the method
        // then throws.
        await CreateZapiCallFile(client, scanConfig);
        if (nodeInfo.Any())
        {
            return (scanResult, true, nodeInfoSb.ToString(), nodeInfo);
        }
        throw new Exception("No node information retrieved. This may not be a NetApp cluster.");
    }

    /// <summary>
    /// Runs every ZapiCalls entry in order. Iterator calls go through ZapiPaginator, which builds
    /// each page's full body and file path itself. A partial paged result sets the same
    /// incomplete-pagination flag as REST paging. The three performance handlers run after all the
    /// listed calls.
    /// </summary>
    private async Task ProcessZapiCallsAsync(HttpClient client, ScanConfig scanConfig)
    {
        foreach (var (name, xmlBody) in ZapiCalls)
        {
            var zapiFilePath = Path.Combine(scanConfig.DirectoryPath, $"zapi_{name}.xml");

            if (TeldeVia.DataCollection.Storage.Netapp.ZapiPaginator.IsIterCall(xmlBody))
            {
                var pagedResult = await TeldeVia.DataCollection.Storage.Netapp.ZapiPaginator.ExecutePagedZapiCallAsync(
                    name,
                    xmlBody,
                    zapiFilePath,
                    (fullXmlBody, currentFilePath) => MakeZAPICall(
                        client, scanConfig, fullXmlBody, currentFilePath,
                        isCanaryCall: false, alsoReturnBody: true),
                    _logger,
                    _scanCancellation,
                    warnAtPage: WarnAtPage).ConfigureAwait(false);
                if (pagedResult.WasPartial)
                {
                    Interlocked.Exchange(ref _incompletePagination, 1);
                }
            }
            else
            {
                // Non-iterator bodies are fragments, so they are wrapped in the netapp envelope
                // with API version 1.21 before sending.
                var defaultXmlBody = $@"
                <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                    {xmlBody}
                </netapp>";
                await MakeZAPICall(client, scanConfig, defaultXmlBody, zapiFilePath, isCanaryCall: false)
                    .ConfigureAwait(false);
            }
        }

        await HandleZapiVolumePerformance(client, scanConfig);
        await HandleZapiPerformanceData(client, scanConfig);
        await HandleZapiSystemPerformance(client, scanConfig);
        _logger.LogInformation("Finished processing ZAPI calls for " + scanConfig.Hostname);
    }

    /// <summary>
    /// Issues three shelf queries per node, scoped to that node. For example, two nodes give six
    /// files, each with a per-node suffix. An empty node list returns at once. The suffix set is
    /// local, so uniqueness holds only across the nodes in this call.
    /// </summary>
    private async Task ProcessPerNodeShelfCallsAsync(
        HttpClient client,
        ScanConfig scanConfig,
        IReadOnlyList<(string Name, string Model, string Serial, string SystemId)> nodeInfo)
    {
        if (nodeInfo.Count == 0) return;

        var shelfCalls = new[]
        {
            ("storage_shelf_list_info", "storage-shelf-list-info"),
            ("storage_shelf_bay_list_info", "storage-shelf-bay-list-info"),
            ("storage_shelf_environment_list_info", "storage-shelf-environment-list-info")
        };

        // Track suffixes already assigned this session.
        var usedSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (nodeName, _, _, systemId) in nodeInfo)
        {
            var nodeSuffix = BuildUniqueNodeFileSuffix(nodeName, systemId, usedSuffixes);
            foreach (var (name, body) in shelfCalls)
            {
                var zapiFilePath = Path.Combine(scanConfig.DirectoryPath, $"zapi_{name}_{nodeSuffix}.xml");
                var xmlBody = BuildNodeScopedZapiBody(body, nodeName);
                await MakeZAPICall(client, scanConfig, xmlBody, zapiFilePath, isCanaryCall: false)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The wildcard instance uuid asks for all system performance instances in one call, written to
    /// a fixed file.
    /// </summary>
    private async Task HandleZapiSystemPerformance(HttpClient client, ScanConfig scanConfig)
    {
        var xmlBody = @"
            <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                <perf-object-get-instances>
                    <objectname>system</objectname>
                    <instance-uuids>
                        <instance-uuid>*</instance-uuid>
                    </instance-uuids>
                </perf-object-get-instances>
            </netapp>";

        var zapiFilePath = Path.Combine(scanConfig.DirectoryPath, "zapi_system_performance.xml");
            await MakeZAPICall(client, scanConfig, xmlBody, zapiFilePath, isCanaryCall: false);
    }

    /// <summary>
    /// Same wildcard request as the system one, for the volume performance object.
    /// </summary>
    private async Task HandleZapiVolumePerformance(HttpClient client, ScanConfig scanConfig)
    {
        var xmlBody = @"
            <netapp xmlns='http://www.netapp.com/filer/admin' version='1.21'>
                <perf-object-get-instances>
                    <objectname>volume</objectname>
                    <instance-uuids>
                        <instance-uuid>*</instance-uuid>
                    </instance-uuids>
                </perf-object-get-instances>
            </netapp>";

        var zapiFilePath = Path.Combine(scanConfig.DirectoryPath, "zapi_volume_performance.xml");
            await MakeZAPICall(client, scanConfig, xmlBody, zapiFilePath, isCanaryCall: false);
    }

    /// <summary>
    /// Fetches the counter list first, then the instances, one after the other.
    /// </summary>
    private async Task HandleZapiPerformanceData(HttpClient client, ScanConfig scanConfig)
    {
        await HandleZapiPerfObjectCounterList(client, scanConfig);
        await HandleZapiPerfObjectInstances(client, scanConfig);
    }
    #endregion

}
