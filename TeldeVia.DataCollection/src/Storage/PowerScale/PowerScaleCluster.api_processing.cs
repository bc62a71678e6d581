/*
 * Discovers PowerScale platform API endpoints at runtime with a breadth-first walk. The queue is
 * seeded with the version root and a fixed set of sub-paths, and each path gets a describe
 * request. Child paths come from the JSON "directory" array, or from "links" when there is no
 * "directory". Non-directory paths become DiscoveredEndpoint records built with
 * ReadDescribeMethods and ReadRequiredGetArguments, and the run's counts and failures are stored
 * in _lastDiscoveryMetrics. A failure on one path is logged and collected while the walk goes on,
 * and only cancellation of ct ends it early.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Buffers;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Services;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Interfaces;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Extensions.Caching.Memory;


namespace TeldeVia.DataCollection.Storage.PowerScale
{
    /// <summary>
    /// Dell PowerScale cluster data provider.
    /// </summary>
    public partial class PowerScaleCluster
    {
        
        
        /// <summary>
        /// Enables dynamic API discovery and schema parsing, bypassing hardcoded endpoints.
        /// Parses Dell describe&list&json payloads to automatically find available 
        /// and performance endpoints at runtime and records discovery metrics
        /// across different PowerScale host versions.
        /// </summary>
        internal async Task<IReadOnlyList<DiscoveredEndpoint>> DiscoverEndpointsAsync(ScanTask scanStatus, int apiVersion, IProgress<double>? progress, double baseProgress, double progressRange, string hostname, int? port, SessionInfo session, HttpClient client, CancellationToken ct)
        {
            _logger.LogInformation("PowerScale: Starting dynamic API discovery for v{ApiVersion}", apiVersion);
            var sw = Stopwatch.StartNew();
            // The queue holds paths waiting to be described. discoveredRaw holds every trimmed
            // path already taken from the queue, which is what prevents duplicate requests.
            // failedEndpoints collects entries of the form "path (reason)".
            var discoveryQueue = new Queue<string>();
            var discoveredRaw = new HashSet<string>();
            var discoveredEndpoints = new List<DiscoveredEndpoint>();
            var failedEndpoints = new List<string>();
            
            // Kick off BFS discovery at the root level and the specific sub-paths
            discoveryQueue.Enqueue($"/platform/{apiVersion}");
            
            // These names also drive the directory check below: "/platform/9/cluster" splits into
            // ["", "platform", "9", "cluster"], which has length 4 and a name in this set, so it
            // is described as a directory.
            var subpaths = new HashSet<string>
            {
                "cluster", "statistics", "protocols", "fsa", "storagepool", "quota", "snapshot", "sync", "cloud", "dedupe", "network", "job", "event", "auth", "antivirus", "license"
            };
            foreach (var sub in subpaths)
            {
                discoveryQueue.Enqueue($"/platform/{apiVersion}/{sub}");
            }
            
            int processedCount = 0;

            // Only non-directory endpoints count toward the 2000 cap, so the walk ends when the
            // queue is empty or 2000 endpoints have been recorded.
            while (discoveryQueue.Count > 0 && discoveredEndpoints.Count < 2000)
            {
                // Trimming makes "/platform/9/cluster/" and "/platform/9/cluster" the same key for
                // deduplication.
                var currentPath = discoveryQueue.Dequeue().TrimEnd('/');
                
                // The blacklist is checked before the path is added to discoveredRaw, so a
                // blacklisted path is never counted as processed.
                if (IsBlacklistedPath(currentPath))
                {
                    _logger.LogDebug("PowerScale Discovery: Skipping blacklisted path {Path}", currentPath);
                    continue;
                }

                // A path can be queued more than once, because enqueueing only checks
                // discoveredRaw and not the queue. Add returns false for a repeat, which drops it
                // here.
                if (!discoveredRaw.Add(currentPath)) continue;
                
                processedCount++;
                if (scanStatus != null && progress != null && processedCount % 5 == 0)
                {
                    // processedCount always equals discoveredRaw.Count, so the fraction never
                    // exceeds 1. The floor of 50 damps early jumps: with 10 processed and 5
                    // queued, 10/max(15,50) = 0.2 of progressRange.
                    var currentProgress = baseProgress + ((double)processedCount / Math.Max(discoveredRaw.Count + discoveryQueue.Count, 50)) * progressRange;
                    // The scan status is set through the dispatcher, and progress is also reported
                    // directly. Both happen only on every fifth processed path.
                    _dispatcher.PostToUI(() => scanStatus.CurrentProgress = currentProgress);
                    progress.Report(currentProgress);
                }
                
                string failureReason = string.Empty;
                try
                {
                    // 1. Send describe request for the path
                    var segments = currentPath.Split('/', StringSplitOptions.None);
                    // Ensure /platform/{apiVersion}/{name}/ determines directory vs leaf resource
                    bool isDirectory = segments.Length == 3 && segments[1] == "platform" 
                        ? true 
                        : (segments.Length == 4 && subpaths.Contains(segments[3]));
                    
                    // The root path (3 segments) and the seeded sub-directories are listed with
                    // "?describe&list&json". Every other path is described as a leaf with
                    // "?describe&json".
                    string describeQuery;
                    var describeTargetPath = currentPath;
                    if (isDirectory)
                    {
                        describeQuery = "?describe&list&json";
                        // Only the root gets a trailing slash appended to the request path. The
                        // trimmed currentPath is still what gets recorded.
                        if (segments.Length == 3) describeTargetPath += "/";
                    }
                    else
                    {
                        describeQuery = "?describe&json";
                    }

                    var describeUrl = $"{BaseUrl(hostname, port)}{describeTargetPath}{describeQuery}";
                    
                    var req = CreateRequest(HttpMethod.Get, describeUrl, session, hostname);
                    // The response is disposed when this iteration ends, including on the continue
                    // paths below.
                    using var res = await client.SendAsync(req, ct);
                    var content = await res.Content.ReadAsStringAsync(ct);
                    // The body is read before the status check, and then discarded for a failed
                    // status.
                    if (!res.IsSuccessStatusCode)
                    {
                        failureReason = $"HTTP {(int)res.StatusCode}";
                        failedEndpoints.Add($"{currentPath} ({failureReason})");
                        _logger.LogWarning("PowerScale Discovery: ❌ FAILED '{Path}' - Reason: {Reason}", currentPath, failureReason);
                        continue;
                    }
                    // Any body that does not start with "{" after leading whitespace counts as a
                    // failure, so JsonDocument.Parse only sees object-like text.
                    if (string.IsNullOrWhiteSpace(content) || !content.TrimStart().StartsWith("{"))
                    {
                        failureReason = "Non-JSON response";
                        failedEndpoints.Add($"{currentPath} ({failureReason})");
                        _logger.LogWarning("PowerScale Discovery: ❌ FAILED '{Path}' - Reason: {Reason}", currentPath, failureReason);
                        continue;
                    }

                    // Malformed JSON throws here and is recorded as an exception failure by the
                    // catch below.
                    using var doc = JsonDocument.Parse(content);
                    
                    // 2. Append found child paths from the directory array, or else from the links array
                    var root = doc.RootElement;
                    // Directory entries are relative to "/platform": an entry "/9/cluster/config"
                    // becomes "/platform/9/cluster/config". Unlike links, they are not checked
                    // against apiVersion.
                    if (root.TryGetProperty("directory", out var dirArr))
                    {
                        foreach (var item in dirArr.EnumerateArray())
                        {
                            var val = item.GetString();
                            if (!string.IsNullOrEmpty(val))
                            {
                                var childPath = "/platform" + val;
                                // This only skips paths that have already been processed. Copies
                                // of a path that are still in the queue are dropped when they are
                                // dequeued.
                                if (!discoveredRaw.Contains(childPath.TrimEnd('/')))
                                {
                                    discoveryQueue.Enqueue(childPath);
                                }
                            }
                        }
                    }
                    else if (root.TryGetProperty("links", out var linksArr))
                    {
                        // Links are read only when "directory" is absent. Only hrefs under
                        // "/platform/{apiVersion}/" are followed, so links into other API versions
                        // are ignored.
                        foreach (var link in linksArr.EnumerateArray())
                        {
                            if (link.TryGetProperty("href", out var hrefProp))
                            {
                                var href = hrefProp.GetString();
                                if (!string.IsNullOrEmpty(href) && href.StartsWith($"/platform/{apiVersion}/") && !discoveredRaw.Contains(href.TrimEnd('/')))
                                {
                                    discoveryQueue.Enqueue(href);
                                }
                            }
                        }
                    }

                    // 3. Add to discovered list if it's an endpoint (not a plain directory)
                    if (!isDirectory)
                    {
                        // Paths classified as directories are never recorded, even when their
                        // describe response lists methods.
                        var methods = ReadDescribeMethods(doc.RootElement);
                        root = doc.RootElement;
                        string? description = root.TryGetProperty("description", out var descElem) ? descElem.GetString() : null;
                        // Performance classification depends only on the path string, not on the
                        // describe content.
                        var isPerf = ClassifyEndpointAsPerformance(currentPath);
                        
                        // Each record is stamped with the UTC time of discovery.
                        discoveredEndpoints.Add(new DiscoveredEndpoint(
                            currentPath,
                            methods,
                            "GET",
                            isPerf,
                            description,
                            DateTime.UtcNow,
                            ReadRequiredGetArguments(doc.RootElement)));
                    }
                    
                    _logger.LogDebug("PowerScale Discovery: ✅ SUCCESS '{Path}'", currentPath);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Cancellation through ct is rethrown by the filter above. Any other exception
                    // becomes a failure entry, including an OperationCanceledException from an
                    // HTTP timeout while ct is not cancelled.
                    failureReason = $"Exception: {ex.GetType().Name}";
                    failedEndpoints.Add($"{currentPath} ({failureReason})");
                    _logger.LogWarning(ex, "PowerScale Discovery: ❌ FAILED '{Path}' - Reason: {Reason}", currentPath, failureReason);
                }
            }

            sw.Stop();
            // Each call replaces the previous metrics. PerformanceEndpoints plus
            // ConfigurationEndpoints always equals TotalDiscovered.
            _lastDiscoveryMetrics = new DiscoveryMetrics
            {
                TotalDiscovered = discoveredEndpoints.Count,
                PerformanceEndpoints = discoveredEndpoints.Count(e => e.IsPerformanceRelated),
                ConfigurationEndpoints = discoveredEndpoints.Count(e => !e.IsPerformanceRelated),
                DiscoveryDuration = sw.Elapsed,
                ApiVersion = apiVersion.ToString(),
                FailedEndpoints = failedEndpoints
            };
            
            _logger.LogInformation("PowerScale: Dynamic discovery completed for v{ApiVersion}. Found {Count} total endpoints in {Duration:F1}s", apiVersion, discoveredEndpoints.Count, sw.Elapsed.TotalSeconds);
            _logger.LogInformation("PowerScale: Discovery breakdown - Performance: {Perf}, Config: {Config}, Failed: {Failed}", 
                _lastDiscoveryMetrics.PerformanceEndpoints, _lastDiscoveryMetrics.ConfigurationEndpoints, failedEndpoints.Count);
            
            // Endpoints are returned in the order they were described, and directory paths are
            // never included.
            return discoveredEndpoints;
        }

        /// <summary>
        /// This is nested in the partial class, so it is referenced as PowerScaleCluster.AuthStyle,
        /// and it is public while the discovery method is internal.
        /// </summary>
        public enum AuthStyle
        {
            Jwt,
            Cookie,
            Basic,
        }

        internal enum PaginatedCollection
        {
            Complete,
            Incomplete,
            Denied,
        }
    }
}
