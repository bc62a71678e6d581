/*
 * Collects a PowerScale cluster's File System Analytics results over its platform REST API,
 * handing each endpoint to the cluster's ProcessEndpointAsync along with a target file name.
 * CollectCompleteFSADataAsync lists the FSA results and keeps finished, published jobs, newest
 * first. For each kept job it collects the child links from GetFsaChildLinksAsync one at a time,
 * then calls CollectFsaHistogramsAsync, which falls back to TryBruteForceHistogramProbeAsync when
 * no describe listing is found. Histogram fetches run at most four at a time. The cluster object
 * holds shared state: this code writes its LastFsaSelection summary and sets CurrentFsaFilePrefix
 * for each job, and that prefix is read again before the SSH step.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeldeVia.DataCollection.Storage.PowerScale;
using TeldeVia.Core.Models;
using TeldeVia.Core.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace TeldeVia.DataCollection.Storage.PowerScale
{
    /// <summary>
    /// Helper class for PowerScale File System Analytics (FSA) data collection
    /// </summary>
    internal partial class PowerScaleFSAHelper
    {
        private readonly ILogger<PowerScaleFSAHelper> _logger;
        /// <summary>
        /// Supplies BaseUrl, CreateRequest and ProcessEndpointAsync, and also holds the
        /// CurrentFsaFilePrefix and LastFsaSelection values that this class writes.
        /// </summary>
        private readonly PowerScaleCluster _cluster;
        private readonly PowerScaleFSASSHService _sshService;

        internal PowerScaleFSAHelper(
            ILogger<PowerScaleFSAHelper> logger,
            PowerScaleCluster cluster,
            ILogger<PowerScaleFSASSHService> sshLogger)
        {
            _logger = logger;
            _cluster = cluster;
            _sshService = new PowerScaleFSASSHService(sshLogger, null);
        }

        /// <summary>
        /// Returns how many histogram endpoints were written, not how many were found. Errors from
        /// the describe requests propagate to the caller, while each failed fetch only lowers the
        /// count.
        /// </summary>
        private async Task<int> CollectFsaHistogramsAsync(
            HttpClient client,
            string hostname,
            PowerScaleCluster.SessionInfo session,
            string dir,
            int apiVersion,
            int resultId,
            int? port,
            CancellationToken ct,
            int? maxStats = null)
        {
            // The singular root is tried first, and the first root whose describe response parses
            // and has a "links" property wins. The plural root is only requested when the singular
            // one fails.
            var candidateRoots = new[] {
                $"/platform/{apiVersion}/fsa/results/{resultId}/histogram",
                $"/platform/{apiVersion}/fsa/results/{resultId}/histograms"
            };

            // Stays null unless some root yielded links; a null value after the loop is what
            // selects the brute-force path.
            string? baseRoot = null;
            JsonElement linksEl = default;
            string methodUsed = "unknown";

            // Probe both “histogram” and “histograms” roots with the JSON describe format
            foreach (var root in candidateRoots)
            {
                var url = _cluster.BaseUrl(hostname, port) + root + "?describe&json";
                _logger.LogDebug("Trying FSA histogram describe with URL: {Url}", url);

                var req = _cluster.CreateRequest(HttpMethod.Get, url, session, hostname);
                using var rsp = await client.SendAsync(req, ct);
                // A non-success status moves on to the next root without reading the body, so a
                // 404 on one spelling does not end discovery.
                if (!rsp.IsSuccessStatusCode)
                {
                    _logger.LogDebug("FSA histogram describe failed for {Root}: {Status}", root, rsp.StatusCode);
                    continue;
                }

                var json = await rsp.Content.ReadAsStringAsync(ct);
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    // The document is disposed when this iteration ends, so linksEl is cloned to
                    // outlive it; it is enumerated after the loop has exited.
                    if (doc.RootElement.TryGetProperty("links", out linksEl))
                    {
                        linksEl = linksEl.Clone();
                        baseRoot = root;
                        methodUsed = "describe";
                        _logger.LogDebug("Successfully found FSA histogram links using {Root}", root);
                        break;
                    }
                    else
                    {
                        _logger.LogDebug("FSA histogram describe response missing 'links' array for {Root}", root);
                    }
                }
                catch (JsonException jsonEx)
                {
                    _logger.LogDebug(jsonEx, "Failed to parse JSON from FSA histogram describe response for {Root}. Raw response: {RawJson}", root, json);
                    continue;
                }
            }

            // Both roots failed, or neither answered with parseable JSON holding "links". The
            // probe is given the singular root, so any files it writes use the "histogram" name.
            if (baseRoot is null)
            {
                _logger.LogWarning("Neither /histogram nor /histograms expose a JSON describe list for result {ResultId}", resultId);
                var bruteForceResult = await TryBruteForceHistogramProbeAsync(client, hostname, session, dir, apiVersion, resultId, candidateRoots[0], port, ct, maxStats);
                _logger.LogInformation("Histogram discovery method={Method} resultCount={Count} jobId={JobId}", "brute_force", bruteForceResult, resultId);
                return bruteForceResult;
            }

            // 2) Gather every href
            var candidateHrefs = new List<string>();
            // Reached only when baseRoot is set, and baseRoot is set only together with the cloned
            // linksEl. Entries without an "href", or with an empty one, are dropped silently.
            foreach (var link in linksEl.EnumerateArray())
            {
                if (link.TryGetProperty("href", out var hrefElement))
                {
                    var hrefAsString = hrefElement.GetString();
                    if (!string.IsNullOrEmpty(hrefAsString))
                    {
                        candidateHrefs.Add(hrefAsString);
                    }
                }
            }
            // Deduplication runs before the cap so that repeated hrefs do not use up slots. For
            // example, hrefs [a, a, b, c] with maxStats 2 give [a, b], kept in listing order.
            candidateHrefs = candidateHrefs.Distinct().ToList();
            if (maxStats.HasValue)
            {
                candidateHrefs = candidateHrefs.Take(maxStats.Value).ToList();
            }

            if (candidateHrefs.Count == 0)
            {
                _logger.LogInformation("No histograms exposed for result {Id}", resultId);
                return 0;
            }

            // Checks for "/histograms" so the singular root, which lacks the trailing "s", maps to
            // "histogram". The result goes into both the log and each file name.
            var rootType = baseRoot.Contains("/histograms") ? "histograms" : "histogram";
            _logger.LogInformation(
                "Discovered {Count} FSA histograms via /{RootType}?describe for result {Id}",
                candidateHrefs.Count, rootType, resultId);

            _logger.LogInformation("Histogram discovery method={Method} resultCount={Count} jobId={JobId}", methodUsed, candidateHrefs.Count, resultId);

            var successCount = 0;
            // Four slots bound how many ProcessEndpointAsync calls run against the cluster at
            // once; the rest of the hrefs wait for a lease.
            var sem = new SemaphoreSlim(4);
            try
            {
                // 3) Fetch each one
                await Task.WhenAll(candidateHrefs.Select(async endpointPath =>
                {
                    // The lease is disposed when the lambda ends, whichever way it ends, because
                    // of the await using.
                    await using var _ = await SemaphoreSlimHelpers.LeaseAsync(sem, ct);
                    // The last path segment names the file. For example, an href ending
                    // "/histogram/atime" with apiVersion 3 and resultId 12 gives
                    // "v3_fsa_histogram_12_atime.json".
                    var statName = endpointPath.Split('/').Last();
                    var fileName = $"v{apiVersion}_fsa_{rootType}_{resultId}_{statName}.json";
                    try
                    {
                        await _cluster.ProcessEndpointAsync(
                            client, hostname, session, dir,
                            apiVersion, endpointPath, fileName,
                            port, 0, ct);
                        // The lambdas run concurrently, so a plain ++ could lose updates;
                        // Interlocked makes each success count once.
                        Interlocked.Increment(ref successCount);
                        _logger.LogDebug("Successfully collected FSA histogram: {Stat}", statName);
                    }
                    catch (Exception ex)
                    {
                        // Catching per fetch keeps one failed histogram from faulting the whole
                        // WhenAll and discarding the other results.
                        _logger.LogWarning(ex, "Failed to collect FSA histogram {Stat}: {Message}", statName, ex.Message);
                    }
                }));

                return successCount;
            }
            finally
            {
                // Runs only after WhenAll has completed, so no lambda still holds or waits on the
                // semaphore when it is disposed.
                sem.Dispose();
            }
        }

        /// <summary>
        /// The fallback when no describe listing exists. It checks a fixed set of stat names with
        /// HEAD requests and then collects the ones that answer, returning the number written.
        /// </summary>
        private async Task<int> TryBruteForceHistogramProbeAsync(HttpClient client, string hostname, PowerScaleCluster.SessionInfo session, string dir, int apiVersion, int resultId, string baseRoot, int? port, CancellationToken ct, int? maxStats = null)
        {
            // Known common histogram STATs based on PowerScale documentation and observed field names
            var knownStats = new[] {
                "atime",        // Access time histogram
                "attribute",    // File attribute histogram
                "btime",        // Birth time histogram
                "ctime",        // Change time histogram
                "group",        // Group ID histogram
                "log_size",     // Logical size histogram
                "mtime",        // Modification time histogram
                "owner",        // Owner ID histogram
                "path_ext",     // Path extension histogram
                "phys_size"     // Physical size histogram
            };

            _logger.LogInformation("Attempting brute-force probe of {Count} well-known FSA histogram STATs", knownStats.Length);

            var histogramEndpoints = new List<string>();
            var failedStats = new List<string>();
            
            // Probes run one after another in the array's order, and that order decides which
            // stats survive the maxStats cap.
            foreach (var stat in knownStats)
            {
                var endpoint = $"{baseRoot}/{stat}";
                var checkUrl = _cluster.BaseUrl(hostname, port) + endpoint;
                
                try
                {
                    // Use HEAD request to check if endpoint exists without downloading content
                    var req = _cluster.CreateRequest(HttpMethod.Head, checkUrl, session, hostname);
                    using var rsp = await client.SendAsync(req, ct);
                    // Only a success status counts as available; redirects, 404s and auth failures
                    // all land in failedStats.
                    if (rsp.IsSuccessStatusCode)
                    {
                        histogramEndpoints.Add(endpoint);
                        _logger.LogDebug("Found working FSA histogram STAT: {Stat}", stat);
                    }
                    else
                    {
                        failedStats.Add(stat);
                        _logger.LogDebug("FSA histogram STAT {Stat} not available: {Status}", stat, rsp.StatusCode);
                    }
                }
                catch (Exception ex)
                {
                    // A thrown exception is logged but not added to failedStats, so the failure
                    // list logged later names only stats that answered with a status code.
                    _logger.LogDebug(ex, "Error probing FSA histogram STAT {Stat}", stat);
                }
            }

            // Applied after all ten probes. For example, if atime, ctime and mtime answer and
            // maxStats is 2, only atime and ctime are fetched.
            if (maxStats.HasValue)
            {
                histogramEndpoints = histogramEndpoints.Take(maxStats.Value).ToList();
            }

            // Returns 0 without an exception so that the caller's histogram count simply adds
            // nothing.
            if (histogramEndpoints.Count == 0)
            {
                _logger.LogWarning("No working FSA histogram STATs found via brute-force probe for result {ResultId}", resultId);
                _logger.LogDebug("FSA brute‑force failures for job {JobId}: {Failed}", resultId, string.Join(", ", failedStats));
                return 0;
            }

            _logger.LogInformation("Found {Count} working FSA histogram STATs via brute-force probe: {Stats}", 
                histogramEndpoints.Count, string.Join(", ", histogramEndpoints.Select(ep => ep.Split('/').Last())));

            // Now collect the working histogram endpoints in parallel
            var successCount = 0;
            var sem = new SemaphoreSlim(4);
            try
            {
                await Task.WhenAll(histogramEndpoints.Select(async endpoint =>
                {
                    await using var _ = await SemaphoreSlimHelpers.LeaseAsync(sem, ct);
                    var statName = endpoint.Split('/').Last();
                    // Always uses "histogram" because the probed root is the singular one passed
                    // in by CollectFsaHistogramsAsync.
                    var fileName = $"v{apiVersion}_fsa_histogram_{resultId}_{statName}.json";
                    try
                    {
                        await _cluster.ProcessEndpointAsync(
                            client, hostname, session, dir,
                            apiVersion, endpoint, fileName,
                            port, 0, ct);
                        // Interlocked for the same reason as in the describe path: increments come
                        // from concurrent lambdas.
                        Interlocked.Increment(ref successCount);
                        _logger.LogDebug("Successfully collected brute-force FSA histogram: {Stat}", statName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to collect brute-force FSA histogram: {Stat}", statName);
                    }
                }));

                return successCount;
            }
            finally
            {
                sem.Dispose();
            }
        }

        /// <summary>
        /// Discover all links under the FSA “result/{resultId}” endpoint via Describe query,
        /// collect each of them and return the number of collected endpoints.
        /// </summary>
        internal async Task<int> CollectCompleteFSADataAsync(
            HttpClient client,
            string hostname,
            PowerScaleCluster.SessionInfo session,
            string dir,
            int apiVersion,
            int? port = null,
            CancellationToken ct = default,
            ScanConfig? scanConfig = null,
            ICollection<string>? scanWarnings = null
        )
        {
            // Any exception not handled further in, including cancellation, malformed JSON or
            // unexpected JSON types, reaches the final catch. That catch returns 0 and discards
            // any count gathered so far.
            try
            {
                // A null scanConfig gives null here, which is not equal to false, so collection
                // goes ahead when no configuration is passed.
                if (scanConfig?.IncludeFSA == false)
                {
                    _logger.LogInformation("PowerScale: FSA collection skipped because scan configuration disabled it.");
                    return 0;
                }

                // 1) List the latest FSA jobs
                var jobsUrl = _cluster.BaseUrl(hostname, port) + $"/platform/{apiVersion}/fsa/results";
                var listRequest = _cluster.CreateRequest(HttpMethod.Get, jobsUrl, session, hostname);
                using var listResponse = await client.SendAsync(listRequest, ct);

                if (!listResponse.IsSuccessStatusCode)
                {
                    _logger.LogWarning("PowerScale: Failed to enumerate FSA jobs: {StatusCode}", listResponse.StatusCode);
                    return 0;
                }

                var listJson = await listResponse.Content.ReadAsStringAsync(ct);
                using var jobsDoc = JsonDocument.Parse(listJson);
                var candidateJobs = new List<(bool isFinished, bool isPublished, long beginTime, string? contentPath, int id)>();

                // Accepts either an object with a "results" array or a bare array. An object
                // without "results" makes EnumerateArray throw, which ends in the outer catch.
                var jobEntries = jobsDoc.RootElement.TryGetProperty("results", out var resultsEl)
                    ? resultsEl.EnumerateArray()
                    : jobsDoc.RootElement.EnumerateArray();

                foreach (var job in jobEntries)
                {
                    // job_state is read as an array whose second element holds the state, e.g.
                    // ["...", "STATE_FINISHED"]. A missing property or one with fewer than two
                    // entries counts as unfinished.
                    var isFinished = job.TryGetProperty("job_state", out var js)
                        && js.GetArrayLength() > 1
                        && js[1].GetString() == "STATE_FINISHED";
                    var isPublished = job.TryGetProperty("fsa_state", out var fs) && fs.GetString() == "publish";
                    // A missing begin_time becomes 0, which sorts such a job after every dated
                    // one; a missing id becomes -1.
                    var beginTime = job.TryGetProperty("begin_time", out var bt) ? bt.GetInt64() : 0L;
                    var contentPath = job.TryGetProperty("content_path", out var cp) ? cp.GetString() : null;
                    var jobId = job.TryGetProperty("id", out var idProp) ? idProp.GetInt32() : -1;
                    candidateJobs.Add((isFinished, isPublished, beginTime, contentPath, jobId));
                }

                // Evaluate collection eligibility up front so the rest of the method can
                // operate on the resulting selection.
                var jobLimit = scanConfig?.Fsa.MaxJobsPerCollection ?? 5;
                if (jobLimit <= 0)
                {
                    jobLimit = 5;
                }

                int selectedJobTotal;
                bool jobsLimited;
                IEnumerable<(bool isFinished, bool isPublished, long beginTime, string? contentPath, int id)> jobsToProcessQuery;
                (bool isFinished, bool isPublished, long beginTime, string? contentPath, int id) latestJob;

                // Runs only when a scan config is present and AllowFsaBeyondLatest is false. It
                // logs every raw listing entry after the first, pairing each with the tuple at the
                // same index.
                if (!scanConfig?.Fsa.AllowFsaBeyondLatest ?? false)
                {
                    var duplicates = jobsDoc.RootElement.TryGetProperty("results", out resultsEl)
                        ? resultsEl.EnumerateArray().ToList()
                        : jobsDoc.RootElement.EnumerateArray().ToList();

                    _logger.LogWarning("PowerScale: {Count} FSA jobs published match the selection filter", duplicates.Count);

                    for (int i = 1; i < duplicates.Count; i++)
                    {
                        _logger.LogWarning(
                            " • Skipping job id={JobId} fsa_state={State} begin_time={BeginTime} content_path={ContentPath}",
                            candidateJobs[i].id,
                            duplicates[i].TryGetProperty("fsa_state", out var skippedState) ? skippedState.GetString() : null,
                            candidateJobs[i].beginTime,
                            candidateJobs[i].contentPath
                        );
                    }
                }

                // The filter needs a finished job state, fsa_state "publish" and a non-empty
                // content_path. OrderByDescending is stable, so jobs with equal begin times keep
                // their listing order.
                var completedJobsQuery = candidateJobs
                    .Where(c => c.isFinished && c.isPublished && !string.IsNullOrEmpty(c.contentPath))
                    .OrderByDescending(c => c.beginTime);

                // Counts every eligible job before any Take, so ConsideredCount and LimitApplied
                // describe the whole eligible set rather than what gets processed.
                selectedJobTotal = completedJobsQuery.Count();
                jobsLimited = jobLimit > 0 && selectedJobTotal > jobLimit;
                jobsToProcessQuery = completedJobsQuery;
                // With no scan config, or with AllowFsaBeyondLatest false, only the newest
                // eligible job is kept. The jobLimit cap then applies on top of that.
                if (!(scanConfig?.Fsa.AllowFsaBeyondLatest ?? false))
                {
                    jobsToProcessQuery = jobsToProcessQuery.Take(1);
                }
                if (jobLimit > 0)
                {
                    jobsToProcessQuery = jobsToProcessQuery.Take(jobLimit);
                }

                // For example, 7 eligible jobs with a limit of 5 record HasEligibleJobs true,
                // LimitApplied true, Allowed 5 and ConsideredCount 7, even though a single job may
                // be processed.
                _cluster.LastFsaSelection = new PowerScaleCluster.FsaSelectionInfo
                {
                    HasEligibleJobs = selectedJobTotal > 0,
                    LimitApplied = jobsLimited,
                    Allowed = jobLimit,
                    ConsideredCount = selectedJobTotal
                };

                int successCount = 0;

                // Materialising the query fixes the selection before any network calls are made in
                // the loop.
                var jobsToProcess = jobsToProcessQuery.ToList();
                _logger.LogInformation("FSA collection is limited to the latest {Count} published job(s)", jobsToProcess.Count);

                // 2) For each, describe and probe its links
                foreach (var jobData in jobsToProcess)
                {
                    // Jobs are processed in order from newest to oldest, and each sets the
                    // cluster's file prefix before its endpoints are written.
                    latestJob = jobData;
                    // In the switch below, the "/ifs/.ifsvar/modules" arm has to come before
                    // "/ifs/.ifsvar", because the shorter prefix also matches module paths. The
                    // non-null assertion holds because the filter rejected empty content paths.
                    _logger.LogInformation("PowerScale: Collecting FSA data for latest published job {JobId}", latestJob.id);

                    // Set the proper file prefix (_etc or _zone)
                    _cluster.CurrentFsaFilePrefix = latestJob.contentPath switch
                    {
                        var p when p!.StartsWith("/ifs/.ifsvar/modules") => "_zone",
                        var p when p!.StartsWith("/ifs/.ifsvar") => "_etc",
                        _ => ""
                    };

                    _logger.LogInformation("Processing FSA job {JobId}: state={JobState}, fsa_state={FsaState}, content_path={ContentPath}, begin_time={BeginTime}",
                        latestJob.id, latestJob.isFinished ? "finished" : "running", latestJob.isPublished ? "publish" : "other", latestJob.contentPath, latestJob.beginTime);

                    // GetFsaChildLinksAsync returns an empty list on every failure, so a job whose
                    // describe call fails is skipped rather than ending the whole loop.
                    var endpoints = await GetFsaChildLinksAsync(client, session, hostname, apiVersion, latestJob.id.ToString(), port, ct);
                    if (endpoints == null || endpoints.Count == 0)
                    {
                        _logger.LogInformation("PowerScale: No FSA child links found for result {JobId}", latestJob.id);
                        continue;
                    }

                    // Here only a positive MaxStatsPerJob trims the child links, keeping the first
                    // ones in the order the describe response gave. The same raw value is also
                    // passed to the histogram step.
                    var maxStats = scanConfig?.Fsa.MaxStatsPerJob;
                    var filteredEndpoints = endpoints;
                    if (maxStats.HasValue && maxStats.Value > 0 && filteredEndpoints.Count > maxStats.Value)
                    {
                        filteredEndpoints = filteredEndpoints.Take(maxStats.Value).ToList();
                        _logger.LogInformation("FSA histograms for job {JobId} are limited to the first {Count} endpoints", latestJob.id, maxStats.Value);
                    }

                    // Child endpoints are fetched one at a time, so the plain increment of
                    // successCount needs no synchronisation.
                    foreach (var endpoint in filteredEndpoints)
                    {
                        // Extract STAT name from endpoint path for better file naming
                        var statName = endpoint.Split('/').Last();
                        // Unlike the histogram file names, this name has no root-type segment. For
                        // example, job 12 with stat "atime" gives "v3_fsa_12_atime.json" and does
                        // not overwrite "v3_fsa_histogram_12_atime.json".
                        var fileName  = $"v{apiVersion}_fsa_{latestJob.id}_{statName}.json";
                        try
                        {
                            await _cluster.ProcessEndpointAsync(
                                client, hostname, session, dir, apiVersion,
                                endpoint, fileName, port, 0, ct);
                            successCount++;
                            _logger.LogDebug("Successfully collected FSA endpoint: {Endpoint}", endpoint);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to collect FSA endpoint {Endpoint}: {Message}", endpoint, ex.Message);
                            // Continue with other endpoints instead of failing entire collection
                        }
                    }

                    // Histogram collection for each job runs after its child links. A failure here
                    // only loses that job's histograms, and the count from the other endpoints is
                    // kept.
                    try
                    {
                        var histCount = await CollectFsaHistogramsAsync(
                            client, hostname, session,
                            dir, apiVersion,
                            latestJob.id, port, ct, maxStats);
                        successCount += histCount;
                        _logger.LogInformation("PowerScale: Collected {Count} FSA histogram endpoints for result {ResultId}", histCount, latestJob.id);
                    }
                    catch (Exception histEx)
                    {
                        _logger.LogWarning(histEx, "PowerScale: Failed to collect FSA histograms for result {ResultId}", latestJob.id);
                        // Continue since this is optional
                    }
                }

                _logger.LogInformation("PowerScale: FSA collection completed - successfully collected {SuccessCount} endpoints", successCount);

                // SSH collection required for custom_zone_stats (API shows 0 results)
                try
                {
                    // The prefix holds whatever the last processed job set, or the cluster's
                    // earlier value if no job was processed. Both branches call CollectViaSSHAsync
                    // when the client is an FsaHttpClient and differ only in their log messages.
                    if (!string.IsNullOrEmpty(_cluster.CurrentFsaFilePrefix))
                    {
                        _logger.LogInformation("Detected zone-based FSA data (prefix: {Prefix}) - attempting SSH collection for custom zone statistics", _cluster.CurrentFsaFilePrefix);
                        // The SSH step runs only for an FsaHttpClient; with any other client it is
                        // skipped and only a message is logged.
                        if (client is FsaHttpClient fsaClient)
                        {
                            await CollectViaSSHAsync(fsaClient);
                            _logger.LogInformation("SSH collection for zone-based FSA data completed successfully");
                        }
                        else
                        {
                            _logger.LogWarning("HttpClient is not FsaHttpClient - cannot pass zone context to SSH collection");
                        }
                    }
                    else
                    {
                        // Some PowerScale configurations still store FSA zone exports under the default
                        // location. Try a best-effort SSH collection before giving up so operators do not
                        // have to rely solely on the HTTP APIs.
                        _logger.LogInformation("No zone-specific FSA prefix detected. Attempting SSH collection from default FSA paths for additional context.");

                        if (client is FsaHttpClient fsaClient)
                        {
                            await CollectViaSSHAsync(fsaClient);
                            _logger.LogInformation("Default SSH collection for FSA data completed successfully");
                        }
                        else
                        {
                            _logger.LogInformation("Skipping SSH collection for default FSA paths because the HTTP client is not FSA-aware.");
                        }
                    }
                }
                catch (Exception sshEx)
                {
                    // SSH failures are caught separately so the endpoint count already gathered is
                    // still returned.
                    _logger.LogWarning(sshEx, "SSH collection failed - some FSA data may be missing");
                    // Don't fail the entire collection if SSH fails - API data was successfully collected
                }

                return successCount;
            }
            catch (Exception ex)
            {
                // The last safety net: every failure reports 0 collected endpoints instead of
                // propagating to the caller.
                _logger.LogError(ex, "PowerScale: Critical error in FSA data collection procedure: {Message}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Fetch the FSA child links for a given result ID
        /// </summary>
        private async Task<IReadOnlyList<string>> GetFsaChildLinksAsync(
            HttpClient client,
            PowerScaleCluster.SessionInfo session,
            string hostname,
            int apiVersion,
            string resultId,
            int? port,
            CancellationToken ct)
        {
            // Describes one FSA result and returns its link hrefs in response order, without
            // deduplication. A null base URL, a non-success status, a parse error or any other
            // exception all yield an empty array, never null.
            try
            {
                var baseUrl = _cluster.BaseUrl(hostname, port);
                if (baseUrl == null)
                {
                    _logger.LogError("Could not determine base URL for host {Hostname}. Aborting FSA link discovery.", hostname);
                    return Array.Empty<string>();
                }
                var url = $"{baseUrl}/platform/{apiVersion}/fsa/results/{resultId}?describe&json";

                var req = _cluster.CreateRequest(HttpMethod.Get, url, session, hostname);
                using var response = await client.SendAsync(req, ct);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("PowerScale: Failed to get FSA child links for result {ResultId}: {StatusCode}",
                        resultId, response.StatusCode);
                    return Array.Empty<string>();
                }

                var json = await response.Content.ReadAsStringAsync(ct);
                using var jsonDoc = JsonDocument.Parse(json);

                var links = new List<string>();

                // A response without "links" returns an empty list and logs zero endpoints rather
                // than a warning.
                if (jsonDoc.RootElement.TryGetProperty("links", out var linksEl))
                {
                    foreach (var link in linksEl.EnumerateArray())
                    {
                        if (link.TryGetProperty("href", out var hrefElement))
                        {
                            var hrefAsString = hrefElement.GetString();
                            // Entries with an empty href are skipped with a warning, while entries
                            // that have no href at all are skipped without a log entry.
                            if (string.IsNullOrEmpty(hrefAsString))
                            {
                                _logger.LogWarning("PowerScale: Skipping FSA link with null/empty href");
                                continue;
                            }

                            links.Add(hrefAsString);
                            _logger.LogDebug("PowerScale: Discovered FSA endpoint: {Endpoint}", hrefAsString);
                        }
                    }
                }

                _logger.LogInformation("PowerScale: Discovered {EndpointCount} FSA endpoints for result {ResultId}", links.Count, resultId);
                return links;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerScale: Error discovering FSA child links for result {ResultId}", resultId);
                return Array.Empty<string>();
            }
        }
    }
}
