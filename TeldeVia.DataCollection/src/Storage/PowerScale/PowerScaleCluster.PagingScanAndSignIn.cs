/*
 * Runs a full cluster scan and the REST calls behind it: it connects, signs in, picks the API
 * versions to collect, collects fixed, discovered and per-zone endpoints for each version, gathers
 * file system analytics, writes reports, and deletes the server session at the end. Paged
 * collections are streamed item by item into one JSON file per endpoint. Sign-in tries JWT, then
 * cookie/CSRF, then Basic, and the winning SessionInfo records which style was used.
 * AddAuthenticationHeaders reads that style on every later request. ScanClusterAsync resets the
 * shared per-run fields (_accessGaps, _notCollected, stop markers, CurrentTarget) before anything
 * else, because the instance keeps them between scans.
 */
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;

using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

// ReSharper disable AccessToModifiedClosure

namespace TeldeVia.DataCollection.Storage.PowerScale;
using File = System.IO.File;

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
        // HttpRequestMessage factory for OneFsPaginator — the paginator supplies the resume token
        HttpRequestMessage HttpRequestFactory(string? resumeToken)
        {
            // The first page has no token; each later page asks only for the resume token the
            // previous page returned, which carries the first page's query. The factory is called
            // once per page and builds a fresh request each time.
            string url = BaseUrl(hostname, port) + $"/platform/{apiVersion}{baseEndpoint}";
            if (resumeToken is not null)
            {
                // A later page keeps only the path and swaps the whole query for the token, so
                // "/platform/12/quota/quotas?limit=1000" with token "a b" becomes
                // "/platform/12/quota/quotas?resume=a%20b".
                url = url.Split('?', 2)[0] + "?resume=" + Uri.EscapeDataString(resumeToken);
            }
            // Each page gets its own request carrying the session's auth headers, because a sent
            // HttpRequestMessage cannot be sent again.
            return CreateRequest(HttpMethod.Get, url, session, hostname);
        }

        var paginator = new OneFsPaginator(_logger, JsonOpts);

        _logger.LogDebug(
            "PowerScale: Starting paginated collection for {Endpoint} key='{Key}' APIv{Ver}",
            baseEndpoint, itemsKey, apiVersion);

        // Build output file path
        string actualFilename  = Path.GetFileName(filename);
        // Path.GetFileName drops any directory part so the file always lands in dir; with filename
        // "quotas.json" and counter 2 the name becomes "quotas_2.json", and counter 0 keeps
        // "quotas.json".
        string baseFilename    = counter > 0
            ? $"{Path.GetFileNameWithoutExtension(actualFilename)}_{counter}{Path.GetExtension(actualFilename)}"
            : actualFilename;
        string outputPath = Path.Combine(dir, baseFilename);

        // Accumulate items as raw JSON elements without retaining entire pages in memory.
        // Items are written to a staging file as each page arrives; only the per-page
        // JSON buffer (a few MB) is held transiently at any moment.
        var  totalCount = 0;
        // The stream and writer start out null and are created only when the first item arrives,
        // so an endpoint that yields no items never creates a file.
        FileStream? fs = null;
        Utf8JsonWriter? writer = null;

        // Pushes the buffered items of a finished page to disk
        async ValueTask FlushPageAsync(int page)
        {
            // The page number is not used; flushing after each page keeps the writer's internal
            // buffer down to about one page.
            if (writer != null)
                await writer.FlushAsync(ct).ConfigureAwait(false);
        }

        try
        {
            // The paginator yields items one at a time across all pages, calling the request
            // factory for each page and FlushPageAsync as pages finish; it records in its own
            // properties whether the run finished and why it stopped.
            await foreach (JsonElement item in paginator.StreamItemsAsync(
                client,
                HttpRequestFactory,
                itemsKey,
                null,
                FlushPageAsync,
                ct).ConfigureAwait(false))
            {
                if (writer == null)
                {
                    // FileMode.Create replaces any file left over from an earlier run of the same
                    // endpoint.
                    fs = new FileStream(
                        outputPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: PowerScaleConstants.DefaultBufferSize,
                        useAsync: true);
                    writer = new Utf8JsonWriter(fs);
                    // The output has the shape {"items":[...],"total":N}, with the total written
                    // after the array once every item has been counted.
                    writer.WriteStartObject();
                    writer.WritePropertyName("items");
                    writer.WriteStartArray();
                }

                // The element is written straight into the file writer, so no page is kept after
                // its items are copied out.
                item.WriteTo(writer);
                totalCount++;
            }

            // The closing tokens are written only if the file was opened, which again leaves no
            // file for an empty result.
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
            // On any exception, cancellation included, the half-written file is closed and deleted
            // so no truncated JSON stays behind, and the original exception is rethrown.
            DisposeOutput(writer, fs);
            TryDeleteFile(outputPath);
            throw;
        }

        // Disposing writes the last buffered bytes and can fail on its own; a failure there also
        // deletes the file and is wrapped in an IOException that keeps the first error as its
        // inner exception.
        if (DisposeOutput(writer, fs) is { } disposeFailure)
        {
            TryDeleteFile(outputPath);
            throw new IOException($"Failed to finalize paginated output '{baseFilename}'.", disposeFailure);
        }

        if (!paginator.IsComplete)
        {
            // Access counts as denied only when a 403 arrives before any item; a 403 after some
            // pages were kept is treated as an ordinary incomplete run.
            bool denied = paginator.PartialStatusCode == 403 && totalCount == 0;
            if (denied)
            {
                _accessGaps.RecordDenied(
                    $"/platform/{apiVersion}{baseEndpoint}",
                    paginator.DeniedPrivileges);
            }
            else if (totalCount == 0 && !ct.IsCancellationRequested)
            {
                // A failure with no items that is not caused by cancellation is recorded as
                // unreadable, with the last status code and timeout flag.
                _accessGaps.RecordUnreadableCore(
                    $"/platform/{apiVersion}{baseEndpoint}",
                    paginator.PartialStatusCode,
                    paginator.PartialTimedOut,
                    false);
            }

            string reason = paginator.PartialReason ?? "OneFS pagination stopped before completion";
            // When the server stated a total, it is added to the reason, for example "...; server
            // reported 500 total item(s), retained 200".
            if (paginator.ServerReportedTotal is { } expected)
            {
                reason += $"; server reported {expected} total item(s), retained {totalCount}";
            }

            // The partial marker is written next to the output path even when no items were kept
            // and no output file exists.
            await TeldeVia.Core.Networking.RestPaging
                .WritePartialMarkerAsync(outputPath, paginator.PagesCollected, baseEndpoint, reason)
                .ConfigureAwait(false);

            // Worked cases: 3 items kept gives "partial pagination, items kept"; no items, no
            // timeout and status 500 gives "failed HTTP 500"; no items after a timeout gives
            // "failed timeout"; no items and no status gives "failed pagination".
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

            // FetchPaginatedEndpointAsync turns Denied and Incomplete into false; only Complete
            // counts as success.
            return denied ? PaginatedCollection.Denied : PaginatedCollection.Incomplete;
        }

        // A finished collection with zero items still counts as Complete, even though no file is
        // written.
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

    /// <summary>
    /// Deletes the file if it exists and swallows any error, so cleanup in a catch block cannot
    /// hide the exception that caused it.
    /// </summary>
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

    /// <summary>
    /// Disposes the writer first, then the stream, and returns the first exception seen instead of
    /// throwing, so the stream is still disposed when the writer fails.
    /// </summary>
    private static Exception? DisposeOutput(Utf8JsonWriter? writer, FileStream? stream)
    {
        Exception? failure = null;

        try
        {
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
            // ??= keeps the writer's exception when both disposals fail; the stream's error is
            // reported only when the writer disposed cleanly.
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
        string host = options.Hostname;
        string scanDirectory = scanConfig.DirectoryPath;
        // The collector passes the remote port as text; without one the OneFS default applies.
        int? port = int.TryParse(scanConfig.RemotePort, out int remotePort) ? remotePort : scanConfig.Port;
        // Writes the resolved port back only when the config had none, so an explicit Port value
        // is never overwritten.
        scanConfig.Port ??= port;
        _logger.LogInformation("Starting PowerScale cluster scan for {Host}", HostLogText.Describe(host));

        // Reset run state
        _accessGaps = new PowerScaleAccessGaps(_logger);
        // These fields outlive a single scan on this instance, so they are reset here before any
        // request is made.
        _notCollected.Clear();
        _deniedEndpointTasks = 0;
        TlsStop = null;
        SignInStop = null;
        CurrentTarget = null;
        SessionInfo? sessionInfo = null;
        // Both start as null so the finally block can tell whether sign-in ever produced a session
        // to delete.
        HttpClient? client = null;

        try
        {
            UpdateScanProgress(scanStatus, "Connecting", "5% - Connecting to the PowerScale cluster", 0.05, progress);
            // The connection step may report the newest API version it could see without signing
            // in; null means it saw none.
            int? unauthenticatedLatest = await ConnectAsync(scanConfig, cancellationToken).ConfigureAwait(false);
            client = _http;

            LogPhaseBoundary(1, "Signing in");
            // With no version from the connection step, the JWT threshold is passed instead, so
            // the sign-in chain still starts with the JWT attempt.
            AuthResult authResult = await AuthenticateSmartAsync(
                client,
                host,
                options.Username,
                options.Password,
                unauthenticatedLatest ?? PowerScaleConstants.JwtSupportedApiVersion,
                port,
                cancellationToken);
            if (authResult.Failure is not null)
            {
                // The failure is stored in SignInStop and then thrown; the general catch below
                // passes it to HandleScanExceptionAsync, and the finally block skips sign-out
                // because sessionInfo is still null.
                throw SignInStop = new PowerScaleSignInException(
                    authResult.Failure,
                    PowerScaleSignInMessages.For(authResult.Failure, port ?? PowerScaleConstants.DefaultPort, ConnectionStageBrowserCheck()))
                {
                    CorrelationId = TlsCorrelationId
                };
            }

            sessionInfo = authResult.Session;
            // CurrentTarget is set only after a successful sign-in, so it stays null for a run
            // that never signed in.
            CurrentTarget = new ScanTarget(host, sessionInfo, port);
            UpdateScanProgress(scanStatus, "Authenticated", "10% - Selecting the API version", 0.1, progress);
            SignedIn?.Invoke();

            LogPhaseBoundary(2, "Selecting the API version");
            // The detected version feeds the compatibility report, which settles the version used
            // for collection; the selected list may also include other offered versions, depending
            // on the pinned and latest-only options.
            int detectedApiVersion = await GetLatestApiVersionAsync(client, host, sessionInfo, port, cancellationToken).ConfigureAwait(false);
            var compatibility = await GenerateCompatibilityReportAsync(
                client, host, sessionInfo, scanDirectory, detectedApiVersion, unauthenticatedLatest,
                persistReport: true, secondPass: false, pinnedVersion: options.PinnedApiVersion, port: port, ct: cancellationToken).ConfigureAwait(false);
            int effectiveVersion = compatibility.EffectiveCollectionVersion;
            var versions = GetSelectedCompatibilityVersions(
                compatibility.OfferedVersions, effectiveVersion, options.PinnedApiVersion, options.LatestApiOnly);

            // Sums the success counts returned by every collection call across all versions, plus
            // the analytics step.
            int totalSuccess = 0;
            foreach (int apiVersion in versions)
            {
                LogPhaseBoundary(3, $"Collecting the endpoint catalogue and discovered tree for API v{apiVersion}");
                UpdateScanProgress(scanStatus, "Collecting", $"30% - Discovering API v{apiVersion}", 0.3, progress);
                // Discovery runs at the collection version; older compatibility versions take the catalogue only.
                var (coreEndpoints, dynamicEndpoints) = await BuildEndpointListAsync(
                    client, sessionInfo, host, apiVersion, port, onlyPerformance: false,
                    enableDynamicDiscovery: apiVersion == effectiveVersion, scanDirectory, scanStatus, progress, cancellationToken).ConfigureAwait(false);

                totalSuccess += await CollectEndpointsAsync(client, host, sessionInfo, scanDirectory, apiVersion, coreEndpoints,
                    "Collecting cluster configuration", scanStatus, progress, 0.4, 0.7, cancellationToken, port).ConfigureAwait(false);
                totalSuccess += await CollectEndpointsAsync(client, host, sessionInfo, scanDirectory, apiVersion, dynamicEndpoints,
                    "Collecting discovered endpoints", scanStatus, progress, 0.7, 0.8, cancellationToken, port).ConfigureAwait(false);

                // Zone-scoped protocol endpoints once more for every access zone besides System,
                // paged like the endpoint they vary.
                var zones = await ReadAccessZoneNamesAsync(client, host, sessionInfo, apiVersion, port, cancellationToken).ConfigureAwait(false);
                // Maps each endpoint path to its collection key; when a path appears more than
                // once, the key of its first entry is used.
                var itemKeys = coreEndpoints.GroupBy(endpoint => endpoint.Endpoint).ToDictionary(group => group.Key, group => group.First().CollectionKey);
                // Zone variants are built from the core list, and each variant's key is looked up
                // by its path without the query string, so a variant shares the paging key of the
                // endpoint it came from.
                var zoneEndpoints = BuildAccessZoneProtocolEndpoints(
                        coreEndpoints.Select(endpoint => (endpoint.Endpoint, endpoint.Filename, "GET")).ToList(), zones, apiVersion)
                    .Select(variant => (variant.Path, variant.File, itemKeys.GetValueOrDefault(variant.Path.Split('?', 2)[0])))
                    .ToList();
                totalSuccess += await CollectEndpointsAsync(client, host, sessionInfo, scanDirectory, apiVersion, zoneEndpoints,
                    "Collecting access zone endpoints", scanStatus, progress, 0.8, 0.85, cancellationToken, port).ConfigureAwait(false);

                // Discovery results are written only for the collection version, and only when the
                // cache holds an entry under "host:port:vN" and metrics exist.
                if (apiVersion == effectiveVersion
                    && _discoveryCache.TryGetValue($"{host}:{port}:v{apiVersion}", out var discovered)
                    && _lastDiscoveryMetrics != null)
                {
                    await WriteDiscoveryResultsToFileAsync(discovered, _lastDiscoveryMetrics, scanDirectory, apiVersion, cancellationToken).ConfigureAwait(false);
                }
                // The not-collected summary is logged once per API version, after that version's
                // three collection passes.
                LogNotCollectedSummary(apiVersion);
            }

            LogPhaseBoundary(4, "Collecting File System Analytics");
            UpdateScanProgress(scanStatus, "Collecting", "85% - Collecting File System Analytics", 0.85, progress);
            var fsaWarnings = new List<string>();
            // The FSA files themselves are fetched over SSH only when the options ask for it.
            using (HttpClient? fsaClient = options.EnableFSASSH
                ? new FsaHttpClient(client, options.SshTargetNode ?? host, options.Username, options.Password,
                    scanDirectory, fsaWarnings, cancellationToken)
                : null)
            {
                totalSuccess += await _fsaHelper.CollectCompleteFSADataAsync(
                    fsaClient ?? client, host, sessionInfo, scanDirectory, effectiveVersion, port, cancellationToken,
                    scanConfig, fsaWarnings).ConfigureAwait(false);
            }

            LogPhaseBoundary(5, "Writing reports");
            await WriteDiscoverySummaryReportAsync(scanDirectory, versions.ToList(), true, cancellationToken).ConfigureAwait(false);

            // Core inventory is checked only for the effective version's files, however many
            // versions were collected.
            bool hasCoreInventory = HasAnyCoreInventory(scanDirectory, effectiveVersion);
            string discoveryInfo = _lastDiscoveryMetrics == null
                ? string.Empty
                : $" Dynamic discovery found {_lastDiscoveryMetrics.TotalDiscovered} endpoints.";
            scanResult.Device = host;
            // A scan counts as successful only if at least one source succeeded and at least one
            // core inventory file has content.
            scanResult.IsSuccessful = totalSuccess > 0 && hasCoreInventory;
            scanResult.ScanMessage = BuildScanCompletionMessage(
                totalSuccess, _accessGaps.IncompleteEndpointCount,
                _lastDiscoveryMetrics?.PerformanceEndpoints ?? 0, discoveryInfo, hasCoreInventory);
            ApplyFsaWarnings(scanResult, fsaWarnings);
            // The progress text says "Signing out" because the session is deleted in the finally
            // block right after this.
            UpdateScanProgress(scanStatus, "Collected", "95% - Signing out", 0.95, progress);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested by the caller's token is rethrown; other cancellations,
            // such as HttpClient timeouts, go to the general handler like any other error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error is recorded on the scan result instead of being thrown, so the
            // caller still gets scanResult back.
            await HandleScanExceptionAsync(scanResult, scanStatus, ex).ConfigureAwait(false);
        }
        finally
        {
            // Sign-out runs on success, on handled failure and on rethrown cancellation, but only
            // once a session exists.
            if (client != null && sessionInfo != null)
            {
                await TryDeleteSessionAsync(client, host, sessionInfo, port).ConfigureAwait(false);
            }
        }

        // Full progress is reported after both success and handled failure; a rethrown
        // cancellation skips it.
        progress?.Report(1.0);
        return scanResult;
    }

    /// <summary>The access zone names from /zones; none when the list can't be read.</summary>
    private async Task<IReadOnlyList<string>> ReadAccessZoneNamesAsync(HttpClient client, string hostname, SessionInfo session, int apiVersion, int? port, CancellationToken ct)
    {
        using JsonDocument? zones = await ReadDiscoveryJsonAsync(client, hostname, session, $"/platform/{apiVersion}/zones", port, ct).ConfigureAwait(false);
        // A missing document, a non-object root or a "zones" value that is not an array all give
        // an empty list, so no zone variants are built.
        if (zones == null || zones.RootElement.ValueKind != JsonValueKind.Object
            || !zones.RootElement.TryGetProperty("zones", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Entries without a string "name" are skipped; ToList copies the strings out before the
        // using disposes the document.
        return list.EnumerateArray()
            .Where(zone => zone.ValueKind == JsonValueKind.Object && zone.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String)
            .Select(zone => zone.GetProperty("name").GetString()!)
            .ToList();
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
        // Missing core inventory is checked first, so it overrides the partial-coverage message
        // even when other sources succeeded.
        if (totalSuccess > 0 && !hasCoreInventory)
        {
            return $"PowerScale assessment could not collect enough core inventory to produce a usable result. " +
                   $"Gathered {totalSuccess} data sources; retained diagnostics can help Corvantis identify the unavailable surfaces.{discoveryInfo}";
        }

        // For example, 12 successes with 3 incomplete endpoints gives the partial-coverage
        // message; 0 successes with 3 incomplete gives the incomplete message.
        if (failedCollectionSurfaceCount > 0)
        {
            return totalSuccess > 0
                ? $"PowerScale assessment completed with partial coverage. Gathered {totalSuccess} data sources; " +
                  $"{failedCollectionSurfaceCount} endpoint(s) were incomplete.{discoveryInfo}"
                : $"PowerScale assessment was incomplete. No endpoint completed; {failedCollectionSurfaceCount} endpoint(s) were incomplete and any valid partial artifacts were retained.{discoveryInfo}";
        }

        // With no incomplete endpoints, 0 successes gives the no-data message and drops
        // discoveryInfo.
        return totalSuccess > 0
            ? $"PowerScale assessment completed successfully. Gathered {totalSuccess} data sources and {totalDetailedMetrics} performance metrics from your cluster.{discoveryInfo}"
            : "PowerScale assessment completed but no data could be collected. Please check your connection and permissions.";
    }

    /// <summary>
    /// Returns true if any one of the five core files exists with content for the version; for
    /// version 16, one such name is "v16_nfs_exports.json". A blank directory throws before any
    /// file check.
    /// </summary>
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

        return coreFiles.Any(name => HasStructuredArtifact(scanDirectory, prefix + name));
    }

    private static bool HasStructuredArtifact(string scanDirectory, string fileName)
    {
        string path = Path.Join(scanDirectory, fileName);
        // A file of two bytes or fewer, such as "{}" or "[]", counts as having no content.
        return File.Exists(path) && new FileInfo(path).Length > 2;
    }

    /// <summary>
    /// Deletes the server-side session with a DELETE to the session endpoint; every failure is only
    /// logged, so sign-out never ends the scan with an error.
    /// </summary>
    internal async Task TryDeleteSessionAsync(
        HttpClient client,
        string hostname,
        SessionInfo session,
        int? port = null)
    {
        // Returns without sending anything when there is no session or no host.
        if (session is null || string.IsNullOrWhiteSpace(hostname))
            return;
        // Basic sign-in creates no server-side session, so there is nothing to delete.
        if (session.AuthStyle == AuthStyle.Basic)
        {
            _logger.LogDebug("PowerScale: Skipping session teardown for Basic authentication");
            return;
        }

        try
        {
            // Uses its own 10-second token instead of the scan's, so sign-out is still tried after
            // the scan was cancelled.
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
            LogSessionTeardownFailure(ex);
        }
    }

    private void LogSessionTeardownFailure(Exception ex)
    {
        _logger.LogDebug(ex, "PowerScale: OneFS session teardown failed");
    }

    /// <summary>
    /// Posts the credentials to the session endpoint and succeeds only if the reply sets both the
    /// isisessid and isicsrf cookies; anything else becomes a failed step built from the response.
    /// </summary>
    private async Task<SignInStep> AuthenticateAsync(
        HttpClient client,
        string hostname,
        string username,
        string password,
        int? port = null,
        CancellationToken cancellationToken = default)
    {
        string loginEndpoint = BaseUrl(hostname, port) + "/session/1/session";
        // The services list limits the session to the "platform" service.
        var payload = new { username, password, services = new[] { "platform" } };
        string jsonPayload = JsonSerializer.Serialize(payload, JsonOpts);
        using HttpRequestMessage request = CreateRequest(HttpMethod.Post, loginEndpoint, null, hostname);
        request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check because the failure path logs it and passes it
        // to SignInStep.Failed.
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
                        // Each cookie line is matched by its leading name, so attributes like path
                        // or flags after the first ';' are ignored.
                        sessionCookie = ExtractCookieValue(cookie, "isisessid");
                    }
                    else if (cookie.StartsWith("isicsrf="))
                    {
                        csrfToken = ExtractCookieValue(cookie, "isicsrf");
                    }
                }
            }

            // A success status without both cookies falls through to the failed step below instead
            // of returning a session with only one of them.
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
            // The error body is redacted and cut to 500 characters before it is logged.
            _logger.LogWarning(
                "PowerScale: Authentication error details: {ErrorDetails}",
                TeldeVia.Core.Helpers.StringUtilities.Truncate(
                    TeldeVia.Core.Security.SensitiveDataRedactor.Redact(responseContent), 500));
        }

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
        // Sends the same payload shape as the cookie sign-in, but to the JWT endpoint.
        var payload = new { username = user, password = pass, services = new[] { "platform" } };

        using HttpRequestMessage req = CreateRequest(HttpMethod.Post, endpoint, null, host);
        req.Content = new StringContent(
            JsonSerializer.Serialize(payload, JsonOpts),
            Encoding.UTF8, "application/json");
        using HttpResponseMessage rsp = await client.SendAsync(req, token).ConfigureAwait(false);

        string body = await rsp.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!rsp.IsSuccessStatusCode)
        {
            // A non-success status ends the attempt without trying to read a token.
            return SignInStep.Failed(rsp, body);
        }

        // The token is read from the response body first, the "jwt" cookie as fallback.
        string? jwt = null;
        if (body.Length > 0)
        {
            try
            {
                JsonElement obj = JsonSerializer.Deserialize<JsonElement>(body, JsonOpts);
                if (obj.ValueKind == JsonValueKind.Object)
                {
                    // The first of "token", "jwt" or "access_token" that exists is taken, and only
                    // if it is a string; a non-string value under an earlier name blocks the later
                    // names.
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
            // For a cookie "jwt=abc; Path=/; Secure" this yields "abc".
            jwt = cookies.FirstOrDefault(c => c.StartsWith("jwt="))
                ?.Split(';')[0]
                .Substring("jwt=".Length);
        }

        // A missing or blank token fails even on a success status; the token goes in the session's
        // cookie field with no CSRF token.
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
        // Credentials are encoded as base64 of "user:pass" in ASCII; this string is later reused
        // as the Basic header value for every request.
        string creds = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + pass));
        string endpoint = BaseUrl(host, port) + "/platform/1/cluster/config";
        using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", creds);
        // Sets the same Referer that AddAuthenticationHeaders adds to session-based requests.
        request.Headers.Referrer = new Uri("https://" + host);

        using HttpResponseMessage response = await client.SendAsync(request, token).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);

        // A success status alone is not enough; the body must also be a JSON object before the
        // credentials count as working.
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
        // Stays null when the API version is below the JWT threshold, and is then passed as null
        // to NoSignInAnswer.
        SignInStep? jwt = null;

        // 1 — JWT (OneFS 9.5+, pAPI ≥ v15)
        if (latestApiVer >= PowerScaleConstants.JwtSupportedApiVersion)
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
            // A classified failure from any step ends the chain at once; the next method is tried
            // only when a step gave neither a session nor a failure.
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

        // Reached only when none of the attempts produced a session or a classified failure; a
        // step with no result is replaced by SignInStep.NoAnswer.
        return SignInFailed(
            NoSignInAnswer(jwt, cookie ?? SignInStep.NoAnswer, basic ?? SignInStep.NoAnswer),
            host);
    }

    /// <summary>
    /// All three styles keep their credential in SessionCookie: a bearer token for JWT, base64
    /// credentials for Basic, the session id for cookie style.
    /// </summary>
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
                // A cookie-style session without a CSRF token gets no auth headers at all, only
                // the Referer.
                if (sessionInfo.CsrfToken != null)
                {
                    // The session cookie and CSRF cookie are sent together, and the CSRF value is
                    // repeated in the header.
                    request.Headers.Add("Cookie", $"isisessid={sessionInfo.SessionCookie}; isicsrf={sessionInfo.CsrfToken}");
                    request.Headers.Add("X-CSRF-Token", sessionInfo.CsrfToken);
                }
                break;
        }

        // The Referer is added for every auth style.
        request.Headers.Add("Referer", $"https://{hostname}");
    }

    /// <summary>
    /// Returns the value of the first name=value pair in a Set-Cookie line, or an empty string when
    /// that pair has a different name.
    /// </summary>
    private string ExtractCookieValue(string cookieHeader, string cookieName)
    {
        // Parse cookie header to extract specific cookie value
        string[] parts = cookieHeader.Split(';');
        if (parts.Length == 0) return string.Empty;
        string firstPart = parts[0].Trim();
        string cookiePrefix = $"{cookieName}=";

        // The name match ignores case, so "ISISESSID=XYZ; path=/" still gives "XYZ".
        return firstPart.StartsWith(cookiePrefix, StringComparison.OrdinalIgnoreCase)
            ? firstPart[cookiePrefix.Length..]
            : string.Empty;
    }
}
