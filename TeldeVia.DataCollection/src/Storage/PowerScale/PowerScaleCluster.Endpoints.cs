/*
 * Builds the list of PowerScale REST endpoints to collect and fetches each one into a file in a
 * working directory. BuildEndpointListAsync starts from the static catalog through
 * BuildEndpointList. When discovery is enabled it merges discovered API paths into two lists:
 * catalog-known routes and dynamic-only routes, deduplicated together on request path plus
 * filename. CollectEndpointsAsync runs a list with bounded parallelism. It sends entries that
 * carry a collection key to the paginated fetch and the rest to ProcessEndpointAsync, which writes
 * JSON bodies and retries one API version lower on 404 or 403. Shortfalls are tallied in
 * _notCollected for LogNotCollectedSummary, and denied or unreadable routes are recorded in
 * _accessGaps.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using TeldeVia.Core.Utils;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core;
using Serilog;
using Renci.SshNet;
using System.Net.Sockets;
using System.IO;

namespace TeldeVia.DataCollection.Storage.PowerScale;
using File = System.IO.File;

public partial class PowerScaleCluster
{
    internal async Task<(List<(string Endpoint, string Filename, string? CollectionKey)> CoreEndpoints, List<(string Endpoint, string Filename, string? CollectionKey)> DynamicOnlyEndpoints)> BuildEndpointListAsync(
        HttpClient client,
        SessionInfo session,
        string hostname,
        int apiVersion,
        int? port,
        bool onlyPerformance,
        bool enableDynamicDiscovery,
        string? workingDir,
        ScanTask? scanStatus,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The static catalog list is built first and returned on every path out of this method, so
        // the caller gets at least static coverage even when discovery is off or fails.
        var coreEndpoints = BuildEndpointList(apiVersion, onlyPerformance);
        var dynamicOnlyEndpoints = new List<(string Endpoint, string Filename, string? CollectionKey)>();

        // Dedupe set across BOTH lists, so discovered copies of the same routes don't duplicate static coverage.
        var seenEndpointFilePairs = new HashSet<string>(coreEndpoints.Select(endpoint => $"{endpoint.Endpoint}|{endpoint.Filename}"), StringComparer.OrdinalIgnoreCase);
        // With discovery disabled, control skips straight to the final return: the static list
        // plus an empty dynamic-only list.
        if (enableDynamicDiscovery)
        {
            try
            {
                IReadOnlyList<DiscoveredEndpoint> discovered = await DiscoverApiTreeAsync(
                    client, session, hostname, apiVersion, port, scanStatus, progress, 0.3, 0.4, ct);

                if (onlyPerformance)
                {
                    // Performance-only mode narrows discovered paths by each entry's
                    // IsPerformanceRelated flag, mirroring the filter BuildEndpointList applies to
                    // the catalog.
                    discovered = discovered.Where(e => e.IsPerformanceRelated).ToList();
                }

                // Keyed by catalog Path, so the catalog must not repeat a Path or ToDictionary
                // throws and the whole discovery falls back to the static list.
                var staticFileMap = EndpointCatalog.ToDictionary(ep => ep.Path, ep => (File: ep.FileName, CollectionKey: ep.CollectionKey));
                // Computed once from the full discovered set and then passed to
                // GetNodeReadSkipReason for every expanded path.
                bool nodeSubresourcesDiscovered = HasReadableNodeHardware(discovered);
                // Counts skips per reason with ordinal ordering, so the summary log below lists
                // reasons in a stable alphabetical order.
                var planSkips = new SortedDictionary<string, int>(StringComparer.Ordinal);
                foreach (var endpoint in discovered)
                {
                    // Templates that do not advertise GET are never requested, because this
                    // collector only reads.
                    if (!endpoint.Methods.Contains("GET"))
                    {
                        _logger.LogDebug(
                            "PowerScale: Collection plan skips {Path}: GET-not-advertised; methods={Methods}",
                            endpoint.Path,
                            string.Join(",", endpoint.Methods));
                        planSkips["GET-not-advertised"] = planSkips.GetValueOrDefault("GET-not-advertised") + 1;
                        continue;
                    }

                    // The blacklist is checked on the template before expansion, so a blacklisted
                    // template produces no requests for any of its expansions.
                    if (IsBlacklistedPath(endpoint.Path))
                    {
                        _logger.LogDebug("PowerScale Expander: Skipping blacklisted endpoint {Path}", endpoint.Path);
                        planSkips["blacklisted"] = planSkips.GetValueOrDefault("blacklisted") + 1;
                        continue;
                    }

                    // One template can expand into several concrete paths. Any result still
                    // containing '<' has an unresolved placeholder and is dropped by the filter
                    // below.
                    var expandedPaths = await _resolver.ExpandPlaceholdersAsync(endpoint.Path);
                    foreach (var p in expandedPaths.Where(p => !p.Contains("<")))
                    {
                        // The base path comes from the template rather than the expanded path, so
                        // it is the same for every expansion. It drives both the request shape
                        // override and the catalog lookup.
                        var basePath = _resolver.GetBasePath(endpoint.Path);
                        var requestPath = ApplyRequestShapeOverrides(p, basePath);

                        // Registration happens before the skip checks, so every planned expansion
                        // is linked to its template, including ones skipped next.
                        _accessGaps.RegisterTemplate(requestPath, endpoint.Path);

                        // The dynamic read reason takes precedence; the node reason is consulted
                        // only when the first is null. Only the first non-null reason is counted.
                        string? skipReason = GetDynamicReadSkipReason(endpoint, requestPath)
                            ?? GetNodeReadSkipReason(requestPath, nodeSubresourcesDiscovered);
                        if (skipReason != null)
                        {
                            _logger.LogDebug(
                                "PowerScale: Collection plan skips {Path}: {Reason}",
                                p,
                                skipReason);
                            planSkips[skipReason] = planSkips.GetValueOrDefault(skipReason) + 1;
                            continue;
                        }

                        // Catalog-known base paths go to the core list with catalog filenames and
                        // collection keys. Unknown paths go to the dynamic-only list.
                        if (staticFileMap.TryGetValue(basePath, out var staticInfo))
                        {
                            // Use the static catalog for known endpoints to get the correct filenames and metadata
                            var fileName = _resolver.ExpandFilename(staticInfo.File, p);
                            // For example, apiVersion 16 and a catalog file "nfs_exports.json"
                            // give "v16_nfs_exports.json". This is the same naming
                            // BuildEndpointList uses, so a static entry with the same request path
                            // collides with it in the dedupe set.
                            var dynFilename = $"v{apiVersion}_{fileName}";
                            var pair = $"{requestPath}|{dynFilename}";
                            // Add returns false when the pair already exists, either from the
                            // static list or from an earlier expansion.
                            if (!seenEndpointFilePairs.Add(pair))
                            {
                                continue; // already present — drop this duplicate
                            }

                            // The catalog collection key goes in the third slot.
                            // CollectEndpointsAsync reads that slot as the items key,
                            // and any non-null value selects the paginated fetch.
                            coreEndpoints.Add((requestPath, dynFilename, staticInfo.CollectionKey));
                        }
                        else
                        {
                            // The dedupe key is the full request path together with the response filename.
                            var sanitizedName = SafeFilename.FromPath(p.Replace($"/platform/{apiVersion}", ""));
                            // For example, "/platform/16/protocols/nfs/exports" loses its version
                            // prefix before sanitizing, and the result is prefixed "dyn_" to keep
                            // it apart from catalog filenames.
                            var dynFilename = $"dyn_{sanitizedName}";

                            var pair = $"{requestPath}|{dynFilename}";
                            if (!seenEndpointFilePairs.Add(pair))
                            {
                                continue;
                            }

                            // A null third slot means CollectEndpointsAsync fetches this path with
                            // a single ProcessEndpointAsync call and no pagination.
                            dynamicOnlyEndpoints.Add((requestPath, dynFilename, null));
                        }
                    }
                }

                // The summary is logged only when something was skipped. Its total is the sum of
                // the per-reason counts, e.g. blacklisted=3 and GET-not-advertised=2 give 5.
                if (planSkips.Count > 0)
                {
                    _logger.LogInformation(
                        "PowerScale: Collection plan skipped {SkippedCount} discovered paths: {SkipReasons}",
                        planSkips.Values.Sum(),
                        string.Join(", ", planSkips.Select(pair => $"{pair.Key}={pair.Value}")));
                }

                // Returning inside the try means the final return below is reached only when
                // discovery is disabled or has thrown.
                return (coreEndpoints, dynamicOnlyEndpoints);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // coreEndpoints is returned as it stands, so discovered entries already appended
                // to it before the exception are kept, while the dynamic-only list is replaced by
                // an empty one.
                _logger.LogWarning(ex, "Dynamic discovery failed, falling back to static endpoint catalog for API v{ApiVersion}.", apiVersion);
                // Fall through to static catalog
            }
        }

        return (coreEndpoints, new List<(string Endpoint, string Filename, string? CollectionKey)>());
    }

    /// <summary>
    /// Reports whether a path matches a safety keyword or a blacklisted fragment.
    /// BuildEndpointListAsync uses it to drop templates, and IsExpectedSoftFailure uses it to
    /// soften certain error statuses.
    /// </summary>
    internal static bool IsBlacklistedPath(string path)
    {
        // Keywords are then compared ordinally against this lowercased copy, so only lowercase
        // keywords can ever match.
        var normalized = path.ToLowerInvariant();

        // Each keyword must start a path segment: "/" + keyword matches "/keyword" and also any
        // longer segment beginning with it, but not the keyword in the middle of a segment.
        if (SafetyKeywords.Any(keyword => normalized.Contains("/" + keyword, StringComparison.Ordinal)))
        {
            return true;
        }

        // Fragments match anywhere in the path, with no segment boundary required.
        return BlacklistedPathFragments.Any(fragment => normalized.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    // Some PowerScale endpoints publish mandatory query parameters in their OpenAPI request shape. Replace
    // the generic templated request with the concrete request shape while retaining the canonical output
    // filename assigned by the static catalog.
    private static string ApplyRequestShapeOverrides(string requestPath, string basePath)
    {
        // Only the workload summary gets a default bucket, and only when the caller has not
        // already given one. For example, "/platform/16/statistics/summary/workload" becomes
        // "/platform/16/statistics/summary/workload?bucket=now".
        if (string.Equals(basePath, "/statistics/summary/workload", StringComparison.Ordinal) &&
            !requestPath.Contains("?bucket=", StringComparison.OrdinalIgnoreCase))
        {
            return requestPath + "?bucket=now";
        }

        return requestPath;
    }

    /// <summary>
    /// Turns the static catalog into versioned request entries for one API version, keeping each
    /// entry's collection key.
    /// </summary>
    private List<(string Endpoint, string Filename, string? CollectionKey)> BuildEndpointList(int apiVersion, bool onlyPerformance = false)
    {
        var result = new List<(string Endpoint, string Filename, string? CollectionKey)>();

        // Filter to performance-related endpoints if requested
        var endpointsToUse = onlyPerformance
            ? FilterToPerformanceEndpoints(EndpointCatalog)
            : EndpointCatalog;

        _logger.LogDebug("PowerScale: BuildEndpointList - onlyPerformance={OnlyPerformance}, catalog size: {OriginalSize} -> {FilteredSize}", onlyPerformance, EndpointCatalog.Length, endpointsToUse.Length);

        // Entries whose minimum version exceeds the target are left out. For example, minVer 12
        // with apiVersion 11 is skipped.
        foreach (var (minVer, path, file, collectionKey) in endpointsToUse)
        {
            if (apiVersion < minVer)
            {
                continue;
            }

            // If path has {lnn}, it is for node-specific drilling and excluded from basic list
            if (path.Contains("{lnn}")) continue;

            // The "v{version}_" prefix keeps files from different API versions distinct in one
            // directory.
            var dynamicFilename = $"v{apiVersion}_{file}";
            // The catalog path serves as its own base path, since static paths are not expanded
            // templates.
            var requestPath = ApplyRequestShapeOverrides(path, path);
            // As with discovered entries, the collection key fills the third slot and selects
            // paginated fetching.
            result.Add(($"/platform/{apiVersion}{requestPath}", dynamicFilename, collectionKey));
        }

        return result;
    }

    /// <summary>
    /// Fetches every entry of one list and returns how many completed. Progress moves linearly from
    /// baseProgress to nextProgress as entries finish.
    /// </summary>
    private async Task<int> CollectEndpointsAsync(HttpClient client, string hostname, SessionInfo session,
        string dir, int apiVersion,
        List<(string Endpoint, string Filename, string? CollectionKey)> endpoints, string progressMessage,
        ScanTask? scanStatus, IProgress<double>? progress, double baseProgress, double nextProgress, CancellationToken token,
        int? port = null, int counter = 0)
    {
        // The early return also keeps the progress division below from dividing by a zero count.
        if (endpoints.Count == 0) return 0;

        int successCount = 0;
        int processedCount = 0;
        double progressRange = nextProgress - baseProgress;

        // All tasks start at once through Select, but each waits for a lease, so at most
        // _parallelism requests are in flight.
        using var semaphore = new SemaphoreSlim(_parallelism, _parallelism);
        await Task.WhenAll(endpoints.Select(async item =>
        {
            // Disposing the lease releases the slot whether the body succeeds, fails or is
            // cancelled.
            await using var _ = await semaphore.LeaseAsync(token).ConfigureAwait(false);

            var (ep, filename, collectionKey) = item;
            _logger.LogDebug("PowerScale Collector: ▶️ GET {Endpoint}", ep);
            try
            {
                // The paginated fetch takes the API version as a separate argument, so it is given
                // the path without the "/platform/{version}" prefix.
                var endpointPathForFiles = ep.Replace($"/platform/{apiVersion}", "");
                bool isSuccessFlag;
                if (collectionKey != null)
                {
                    var paginated = await FetchPaginatedCollectionAsync(client, hostname, session, dir, apiVersion, endpointPathForFiles, collectionKey, filename, port, counter, token).ConfigureAwait(false);
                    // Only Complete counts as success. Denied additionally bumps
                    // _deniedEndpointTasks, and any non-complete result goes to the warning below
                    // with its partial data kept.
                    isSuccessFlag = paginated == PaginatedCollection.Complete;
                    if (paginated == PaginatedCollection.Denied)
                    {
                        Interlocked.Increment(ref _deniedEndpointTasks);
                    }
                }
                else
                {
                    // A false return, such as a non-JSON body or an exhausted version fallback,
                    // still counts as success here. ProcessEndpointAsync tallies its own
                    // shortfalls.
                    await ProcessEndpointAsync(client, hostname, session, dir, apiVersion, ep, filename, port, counter, token).ConfigureAwait(false);
                    // ProcessEndpointAsync returns Task<bool>; here we just consider it successful if no exception
                    isSuccessFlag = true;
                }

                if (isSuccessFlag)
                {
                    Interlocked.Increment(ref successCount);
                }
                else
                {
                    _logger.LogWarning("PowerScale: Retained incomplete paginated collection for endpoint {Endpoint}", ep);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerScale: Failed to process endpoint {Endpoint}", ep);
                // The tally is keyed by exception type, e.g. "failed HttpRequestException", so
                // LogNotCollectedSummary groups failures by kind.
                CountNotCollected($"failed {ex.GetType().Name}");
            }
            finally
            {
                // Running in finally advances progress for every finished entry, whatever its
                // outcome. For example, base 0.4, next 0.6 and 5 of 10 done gives 0.5 and the
                // message "50% - ...: 5/10".
                var currentProcessed = Interlocked.Increment(ref processedCount);
                // Calculate progress based on endpoints processed within this batch
                var currentProgress = baseProgress + ((double)currentProcessed / endpoints.Count * progressRange);

                if (scanStatus != null)
                {
                    // The lambda captures this iteration's locals, so each posted update shows its
                    // own count even if posts run out of order.
                    _dispatcher.PostToUI(() => scanStatus.Message = $"{(int)(currentProgress * 100)}% - {progressMessage}: {currentProcessed}/{endpoints.Count}");
                }
                progress?.Report(currentProgress);
            }
        })).ConfigureAwait(false);

        // Read only after WhenAll, so every Interlocked increment has completed.
        return successCount;
    }

    // Some endpoints (like internal or restricted ones) are quietly skipped rather than reported as hard failures, to collect as much as possible without cluttering the failure logs.
    internal async Task<bool> ProcessEndpointAsync(HttpClient client, string hostname, SessionInfo session,
        string dir, int originalApiVersion, string endpoint, string filename, int? port = null, int counter = 0,
        CancellationToken cancellationToken = default, HttpMethod? method = null, string? requestBody = null,
        bool rawBinary = false)
    {
        // apiVersion starts as the caller's version and is the one stepped down in the 404/403
        // fallback below.
        int attempt = 0;
        int apiVersion = originalApiVersion;
        method ??= HttpMethod.Get;
        Exception? lastException = null;
        HttpStatusCode? lastStatusCode = null;

        // Attempt loop; the delay between attempts grows with each attempt.
        while (attempt < 1)
        {
            // The endpoint already carries its "/platform/{version}" prefix, so only scheme, host
            // and port are prepended.
            var url = BaseUrl(hostname, port) + endpoint;
            try
            {
                var req = CreateRequest(method, url, session, hostname);
                // The aggregate nodes endpoint serializes every node's complete hardware record into
                // one response. Large clusters can legitimately exceed the default PowerScale client
                // timeout while generating that response, so extend that one request only.
                if (IsAggregateNodeInventory(endpoint))
                {
                    // The longer timeout is set on this request only, so the client's timeout for
                    // all other requests stays as it is.
                    req.Options.Set(
                        PowerScaleHttpExtensions.RequestOptions.PerRequestTimeout,
                        PowerScaleConstants.SlowNodeInventoryTimeout);
                }
                // A body is attached only for non-empty text, so plain GETs go out without
                // content.
                if (!string.IsNullOrEmpty(requestBody))
                {
                    req.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                }

                using (var rsp = await client.SendAsync(req, cancellationToken).ConfigureAwait(false))
                {
                    if (rsp.IsSuccessStatusCode)
                    {
                        var path = Path.Combine(dir, filename);
                        // Raw downloads skip both the media-type check and the JSON-shape check
                        // below.
                        if (rawBinary)
                        {
                            // Raw content is copied as-is; decoding it as UTF-8 text would rewrite the bytes.
                            using var fileStream = new FileStream(path, FileMode.Create);
                            await rsp.Content.CopyToAsync(fileStream, cancellationToken);
                            var fileInfo = new FileInfo(path);
                            _logger.LogDebug("PowerScale: Downloaded binary file: {FilePath} ({FileSize:N0} bytes)", path, fileInfo.Length);
                            return true;
                        }
                        // A missing Content-Type becomes "", which fails the JSON check and is
                        // classified as an invalid response.
                        var mediaType = rsp.Content.Headers.ContentType?.MediaType ?? "";
                        if (!mediaType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                        {
                            var (failureCategory, mediaFailureReason) = FailureClassifier.Classify(endpoint, (int)rsp.StatusCode, mediaType);
                            await LogFailureAsync(
                                dir,
                                endpoint,
                                failureCategory,
                                mediaFailureReason,
                                rsp.StatusCode,
                                cancellationToken,
                                LogLevel.Information);
                            CountNotCollected("failed invalid response");
                            return false;
                        }

                        var content = await rsp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                        // Even with a JSON media type, a body that does not open with '{' (a
                        // top-level array, for instance) is rejected. A 5000-character body is
                        // saved as its first 2048 characters plus "…".
                        if (!content.TrimStart().StartsWith('{'))
                        {
                            var nonJsonPath = Path.Combine(dir, "nonjson_" + SafeFilename.FromPath(endpoint).Replace(".json", ".txt"));
                            await File.WriteAllTextAsync(nonJsonPath, content.Length > 2048 ? content[..2048] + "…" : content, cancellationToken);
                            await LogFailureAsync(
                                dir,
                                endpoint,
                                "invalid-response",
                                "response body is not JSON",
                                rsp.StatusCode,
                                cancellationToken,
                                LogLevel.Information);
                            CountNotCollected("failed invalid response");
                            return false;
                        }
                        // Statistics summaries are parsed only to log point counts and time range.
                        // A parse failure is logged as a warning and the file is still written
                        // below.
                        if (endpoint.Contains("/statistics/summary/"))
                        {
                            try
                            {
                                var root = JsonSerializer.Deserialize<JsonElement>(content, JsonOpts);
                                if (root.TryGetProperty("stats", out var statsArray) && statsArray.ValueKind == JsonValueKind.Array)
                                {
                                    var count = statsArray.GetArrayLength();
                                    _logger.LogInformation($"PowerScale: {endpoint} returned {count} data points");

                                    if (count > 0)
                                    {
                                        var first = statsArray.EnumerateArray().First();
                                        DateTimeOffset? firstTime = null;
                                        if (first.TryGetProperty("time", out var firstTs))
                                        {
                                            // Timestamps are read as Unix seconds. A non-numeric
                                            // "time" makes GetInt64 throw, which the catch below
                                            // absorbs.
                                            var epoch = firstTs.GetInt64();
                                            firstTime = DateTimeOffset.FromUnixTimeSeconds(epoch);
                                            _logger.LogInformation($"PowerScale: First data point timestamp: {firstTime} ({epoch})");
                                        }

                                        if (count > 1)
                                        {
                                            var last = statsArray.EnumerateArray().Last();
                                            if (last.TryGetProperty("time", out var lastTs))
                                            {
                                                var epoch = lastTs.GetInt64();
                                                var lastTime = DateTimeOffset.FromUnixTimeSeconds(epoch);
                                                _logger.LogInformation($"PowerScale: Last data point timestamp: {lastTime} ({epoch})");

                                                // The span is logged only when both first and last
                                                // timestamps were read.
                                                if (firstTime.HasValue)
                                                {
                                                    var span = lastTime - firstTime.Value;
                                                    _logger.LogInformation($"PowerScale: Time span covered: {span}");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "PowerScale: Could not parse statistics response for debugging");
                            }
                        }

                        await File.WriteAllTextAsync(path, content, cancellationToken).ConfigureAwait(false);
                        _logger.LogDebug("PowerScale: Wrote file: {Path} ({FileSize} bytes)", path,
                            new FileInfo(path).Length);
                        _logger.LogDebug("PowerScale: Successfully collected data from {Endpoint}", endpoint);
                        return true;
                    }

                    // Blacklisted paths answering 400, 405, 409 or 500 are counted as skips, with
                    // no failure file entry and no version fallback.
                    if (IsExpectedSoftFailure(endpoint, rsp.StatusCode))
                    {
                        _logger.LogInformation("PowerScale: Skipping optional endpoint {Endpoint} after {StatusCode}", endpoint, rsp.StatusCode);
                        CountNotCollected($"skipped HTTP {(int)rsp.StatusCode}");
                        return false;
                    }

                    // Kept so that, if neither branch below returns, the post-loop reporting
                    // describes this status.
                    lastStatusCode = rsp.StatusCode;
                    lastException = null;
                    var endpointMediaType = rsp.Content.Headers.ContentType?.MediaType ?? "";
                    var (endpointFailureCategory, endpointFailureReason) = FailureClassifier.Classify(endpoint, (int)rsp.StatusCode, endpointMediaType);
                    await LogFailureAsync(
                        dir,
                        endpoint,
                        endpointFailureCategory,
                        endpointFailureReason,
                        rsp.StatusCode,
                        cancellationToken,
                        LogLevel.Debug);
                    // Both statuses recurse one version lower. For example, a 404 at v16 tries
                    // v15, then v14, down to v1, and the first success stops the chain.
                    if (rsp.StatusCode == HttpStatusCode.NotFound || rsp.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // Forbidden = route exists but this principal lacks the privilege (per-endpoint
                        // RBAC, e.g. read-only roles); NotFound = the route does not exist at this API
                        // version, so try the next-lower version either way.
                        string[]? deniedPrivileges = rsp.StatusCode == HttpStatusCode.Forbidden
                            ? (await PowerScaleAccessPreflight.ReadDeniedPrivilegesAsync(rsp, cancellationToken, cancellationToken).ConfigureAwait(false))
                            : null;
                        // Version 1 has nothing lower, so there fell stays false and no recursion
                        // happens.
                        bool fell = apiVersion > 1;
                        if (fell)
                        {
                            // The endpoint already contains the version prefix (e.g. "/platform/16/protocols/nfs"),
                            // so rebase the version segment rather than appending another prefix.
                            fell = await ProcessEndpointAsync(client, hostname, session, dir, apiVersion - 1,
                                RebaseEndpointVersion(endpoint, apiVersion - 1), filename,
                                port, counter, cancellationToken, method, requestBody, rawBinary).ConfigureAwait(false);
                        }
                        // A denial is recorded only if every lower version also failed.
                        if (deniedPrivileges != null && !fell)
                        {
                            // Only a real gap if the privileged fallback found nothing either.
                            _accessGaps.RecordDenied(endpoint, deniedPrivileges);
                        }
                        // Only the version-1 call tallies a 404 or 403, so a whole fallback chain
                        // adds one count rather than one per version.
                        if (apiVersion <= 1)
                        {
                            _logger.LogInformation("PowerScale: Skipping endpoint {Endpoint} after {StatusCode}", endpoint, (int)rsp.StatusCode);
                            CountNotCollected($"failed HTTP {(int)rsp.StatusCode}");
                        }
                        return fell;
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation exceptions land here as well. The IsCancellationRequested check
                // after the loop keeps them out of the access gap record.
                lastException = ex;
                lastStatusCode = null;
                _logger.LogWarning(ex, "PowerScale: Request failed for {Url} (attempt {Attempt})", url, attempt + 1);
            }

            // With the bound of 1 the loop body runs once, and the delay is never reached.
            attempt++;
            if (attempt < 1)
                await Task.Delay(1000 * attempt, cancellationToken);
        }

        // Only an exception can be classed as a timeout. A status-code failure always gives false
        // here.
        var isTimeout = lastException != null && PowerScaleAccessGaps.IsTimeout(lastException, cancellationToken);
        if (!cancellationToken.IsCancellationRequested)
        {
            // The status is passed only when no exception occurred, so the two failure kinds are
            // never mixed in one record.
            _accessGaps.RecordUnreadableCore(
                endpoint,
                lastException == null ? (int?)lastStatusCode : null,
                isTimeout,
                expandedChain: false);
        }

        string failureReason = isTimeout ? "the request timed out" : lastException != null ? $"an exception occurred ({lastException.GetType().Name})" : lastStatusCode.HasValue ? $"the API returned status code {(int)lastStatusCode.Value} ({lastStatusCode.Value})" : "an unknown error occurred";
        // Client errors other than 401, 408 and 429 count as skips rather than failures. 404 and
        // 403 returned earlier, so this catches cases such as 400 or 405.
        if (lastException == null && lastStatusCode.HasValue && IsSkippedEndpointStatus(lastStatusCode.Value))
        {
            _logger.LogInformation("PowerScale: Skipping endpoint {Endpoint} after {StatusCode}", endpoint, (int)lastStatusCode.Value);
            CountNotCollected($"skipped HTTP {(int)lastStatusCode.Value}");
            return false;
        }

        _logger.LogWarning("PowerScale: Gave up on {Endpoint} after {MaxRetries} attempts because {FailureReason}", endpoint, 1, failureReason);
        var reason = isTimeout
            ? "failed timeout"
            : lastException != null
                ? $"failed {lastException.GetType().Name}"
                : lastStatusCode.HasValue
                    ? $"failed HTTP {(int)lastStatusCode.Value}"
                    : "failed unknown";
        // The reason mirrors failureReason in a short form. For example, a status of 502 gives
        // "failed HTTP 502".
        CountNotCollected(reason);
        return false;
    }

    /// <summary>
    /// The first occurrence of a reason inserts 1 and each later one adds 1.
    /// </summary>
    private void CountNotCollected(string reason) => _notCollected.AddOrUpdate(reason, 1, (_, count) => count + 1);

    /// <summary>
    /// Ordinal ordering keeps the summary stable across runs, e.g. "failed HTTP 500=2, skipped HTTP
    /// 400=1", or "none" with a total of 0 when nothing was tallied.
    /// </summary>
    internal void LogNotCollectedSummary(int apiVersion)
    {
        var summary = _notCollected.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray();
        _logger.LogInformation(
            "PowerScale: v{Version} {NotCollectedCount} endpoint requests returned no or partial data, by reason: {Reasons}",
            apiVersion,
            summary.Sum(pair => pair.Value),
            summary.Length == 0 ? "none" : string.Join(", ", summary.Select(pair => $"{pair.Key}={pair.Value}")));
    }

    /// <summary>
    /// Examples: 404 gives true, while 401, 408, 429 and any 5xx give false.
    /// </summary>
    internal static bool IsSkippedEndpointStatus(HttpStatusCode statusCode) =>
        ((int)statusCode >= 400 && (int)statusCode < 500) &&
        statusCode is not (
            HttpStatusCode.Unauthorized or 
            HttpStatusCode.RequestTimeout or 
            HttpStatusCode.TooManyRequests);

    /// <summary>
    /// Both conditions must hold; a blacklisted path with any other status goes through normal
    /// failure handling.
    /// </summary>
    private static bool IsExpectedSoftFailure(string endpoint, HttpStatusCode statusCode)
    {
        return IsBlacklistedPath(endpoint) &&
               statusCode is HttpStatusCode.BadRequest or HttpStatusCode.MethodNotAllowed or HttpStatusCode.Conflict or HttpStatusCode.InternalServerError;
    }

    // "/platform/16/protocols/nfs" -> "/platform/15/protocols/nfs". Apply to the versioned endpoint path after 'ep' already starts with "/platform/".
    private static string RebaseEndpointVersion(string ep, int newVer)
    {
        // "/platform/" is 10 characters, so the search starts at the version digits. In
        // "/platform/16/protocols/nfs" it finds the '/' at index 12, and with no later '/' the
        // result is just "/platform/{newVer}".
        var afterVer = ep.IndexOf('/', 10); // first '/' after "/platform/" (position 10)
        return afterVer < 0 ? $"/platform/{newVer}" : $"/platform/{newVer}{ep[afterVer..]}";
    }
}
