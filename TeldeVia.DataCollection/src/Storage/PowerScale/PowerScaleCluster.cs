/*
 * Part of the PowerScale cluster collector: it sets up the shared HTTP client, parallelism and
 * history settings, and holds the discovery helpers used when the cluster's API is probed. Pure
 * static helpers pick the API version to collect with, expand zone-scoped protocol endpoints into
 * one variant per access zone, and filter or classify endpoint paths as performance-related.
 * Discovery documents are fetched with a per-request deadline that turns transport, timeout and
 * parse failures into null, while cancellation by the caller still propagates. Discovered
 * endpoints can be written out as a JSON report, a minimal OpenAPI document and a CSV in one
 * output directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly.Timeout;
using Renci.SshNet;
using TeldeVia.Core.Services;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.DataCollection.Networking;

namespace TeldeVia.DataCollection.Storage.PowerScale
{
    using File = System.IO.File;
    public partial class PowerScaleCluster
    {
        #region Private Fields
        private readonly ILogger<PowerScaleCluster> _logger;
        private int _deniedEndpointTasks;
        private readonly IScanManager _scanManager;
        private readonly IUIDispatcher _dispatcher;
        private HttpClient _http;
        private readonly IModuleHttpClientResolver _httpResolver;
        private readonly PowerScaleFSAHelper _fsaHelper;
        private readonly PowerScaleResourceResolver _resolver;
        private DiscoveryMetrics _lastDiscoveryMetrics;
        private readonly int _parallelism;
        private readonly bool _collectAllHistoricalData;
        private readonly int _historyDays;
        private readonly int _historyIntervalSecs;
        /// <summary>
        /// Starts as an empty gap record; it is not readonly, so it can be replaced as a whole.
        /// </summary>
        private PowerScaleAccessGaps _accessGaps = new();
        /// <summary>
        /// Concurrent and keyed with ordinal comparison, so counts stay exact-case and can be
        /// updated from parallel tasks.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _notCollected = new(StringComparer.Ordinal);
        #endregion

        #region Constants
        internal const string DeviceName = "PowerScale cluster";
        private string _browserUrl;
        /// <summary>
        /// A plain Dictionary, not a concurrent one, unlike _notCollected above.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<DiscoveredEndpoint>> _discoveryCache = new();

        /// <summary>
        /// Defaults to the options that TlsConnectionCheck.DefaultOptions builds for the
        /// "/platform/latest" path; the setter lets callers replace them per instance.
        /// </summary>
        internal TeldeVia.DataCollection.Networking.TlsCheckOptions TlsCheckOptions { get; set; }
            = TeldeVia.DataCollection.Networking.TlsConnectionCheck.DefaultOptions("/platform/latest");
        /// <summary>Per-instance correlation token.</summary>
        internal string TlsCorrelationId { get; } = Guid.NewGuid().ToString("N")[..12];
        internal const string VersionProbe = "version-probe";

        /// <summary>
        /// Builds the per-access-zone variants of zone-scoped protocol endpoints
        /// from the planned (path, filename) list. Pure: same inputs give the
        /// same variants. Each zone yields a `?zone=` query param path plus a
        /// zone-suffixed filename so OPTIONS/reports keep the zone attribution.
        /// </summary>
        internal static List<(string Path, string File, string Method)> BuildAccessZoneProtocolEndpoints(
            IReadOnlyList<(string Path, string File, string Method)> plannedEndpoints,
            IReadOnlyList<string> accessZones,
            int apiVersion)
        {
            // Empty input, or zones that are all blank or "System", return this empty list without
            // scanning the planned endpoints.
            var variants = new List<(string Path, string File, string Method)>();
            // "System" is dropped case-insensitively, but Distinct is ordinal, so "Zone1" and
            // "zone1" both survive as separate zones.
            var zones = accessZones
                .Where(z => !string.IsNullOrWhiteSpace(z)
                            && !string.Equals(z, "System", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (zones.Count == 0) return variants;

            var prefix = $"/platform/{apiVersion}";
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (path, file, method) in plannedEndpoints)
            {
                // Only versioned, non-zone-qualified protocol paths qualify.
                if (!path.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (path.Contains("zone=", StringComparison.Ordinal)) continue;
                // The family is the path after the prefix with any query string cut off; for
                // "/platform/12/protocols/smb/shares?resolve_names=false" it is
                // "/protocols/smb/shares", which must appear in ZoneScopedProtocolEndpoints.
                var family = path[prefix.Length..].Split('?', 2)[0];
                if (!ZoneScopedProtocolEndpoints.Contains(family, StringComparer.Ordinal)) continue;

                foreach (var zone in zones)
                {
                    // A path that already has a query gets "&zone=", otherwise "?zone="; the zone
                    // is URI-escaped, so "Zone A" becomes "?zone=Zone%20A".
                    var zonedPath = $"{path}{(path.Contains('?') ? '&' : '?')}zone={Uri.EscapeDataString(zone)}";
                    var zonedFile = AppendZoneToFilename(file, zone);
                    // The path|file key drops repeats, so a planned endpoint listed twice yields
                    // each zone variant only once.
                    if (seen.Add(zonedPath + "|" + zonedFile))
                        variants.Add((zonedPath, zonedFile, method));
                }
            }
            return variants;
        }

        /// <summary>
        /// Replaces every character other than ASCII letters, digits, '-', '.' and '_' with '_',
        /// and inserts the slug before the extension: "smb_shares.json" with zone "Zone A" gives
        /// "smb_shares_zone_Zone_A.json"; a file with no extension, such as "stats", gives
        /// "stats_zone_Zone_A".
        /// </summary>
        internal static string AppendZoneToFilename(string file, string zone)
        {
            var slug = new System.Text.StringBuilder(zone.Length);
            foreach (var ch in zone)
                slug.Append(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_');
            var ext = Path.GetExtension(file);
            var stem = ext.Length > 0 ? file[..^ext.Length] : file;
            return $"{stem}_zone_{slug}{ext}";
        }

        /// <summary>
        /// Picks the API version to collect with. API 14 and 15 releases are held
        /// at a compatibility baseline of 13 unless a version was pinned explicitly.
        /// </summary>
        internal static ApiDiscoveryDecision SelectDiscoveredApiVersion(
            int? reportedLatest,
            IReadOnlyList<int> offeredVersions,
            IReadOnlyList<string> releases,
            int fallbackVersion,
            int? requestedVersion)
        {
            // A reported latest of zero or less, or none at all, falls back to the highest
            // positive offered version, or to fallbackVersion when none is positive: no report, no
            // offers and fallback 9 gives latest 9.
            var latest = reportedLatest.HasValue && reportedLatest.GetValueOrDefault() > 0
                ? reportedLatest.Value
                : offeredVersions.Where(v => v > 0).DefaultIfEmpty(fallbackVersion).Max();
            var highestOffered = offeredVersions.DefaultIfEmpty(latest).Max();
            // The ceiling applies when either the latest or the highest offered version is 14 or
            // 15; any other value leaves it null.
            int? compatibilityCeiling = latest is 14 or 15 || highestOffered is 14 or 15 ? 13 : null;

            // With a pinned version the ceiling is still recorded in the decision but is not
            // applied here; ResolveEffectiveCollectionVersion picks the version instead.
            if (requestedVersion.HasValue)
            {
                var effective = ResolveEffectiveCollectionVersion(offeredVersions, latest, requestedVersion);
                return new ApiDiscoveryDecision(reportedLatest, offeredVersions, releases, compatibilityCeiling, effective, "explicit-api-pin");
            }

            // Example: reported latest 15 with offers 12 to 15 gives ceiling 13, selected 13 and
            // reason "api-14-15-compatibility-baseline"; reported 12 gives selected 12 and
            // "authenticated-latest".
            var selected = compatibilityCeiling.HasValue ? Math.Min(latest, compatibilityCeiling.Value) : latest;
            // The reason only checks HasValue, so a reported value of 0 that fell back to the
            // offered versions is still tagged "authenticated-latest".
            var reason = selected < latest
                ? "api-14-15-compatibility-baseline"
                : reportedLatest.HasValue ? "authenticated-latest" : "latest-unavailable-advertised-fallback";
            return new ApiDiscoveryDecision(reportedLatest, offeredVersions, releases, compatibilityCeiling, selected, reason);
        }

        /// <summary>
        /// GET a discovery document under a bounded deadline. Returns null on a
        /// non-success status, transport failure, timeout or unparsable body.
        /// </summary>
        private async Task<JsonDocument?> ReadDiscoveryJsonAsync(HttpClient client, string hostname, SessionInfo session, string path, int? port, CancellationToken cancellationToken)
        {
            // Stops before any request is sent if the caller has already cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            // The linked source fires on either the caller's token or the DiscoveryRequestTimeout
            // deadline; the filter below tells the two apart.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(DiscoveryRequestTimeout);
            var elapsed = Stopwatch.StartNew();
            try
            {
                using var request = CreateRequest(HttpMethod.Get, BaseUrl(hostname, port) + path, session, hostname);
                using var response = await client.SendAsync(request, deadline.Token).ConfigureAwait(false);
                _logger.LogInformation("PowerScale: Discovery GET {Path}: HTTP {StatusCode}, elapsedMs={ElapsedMs}",
                    path, (int)response.StatusCode, elapsed.ElapsedMilliseconds);
                if (!response.IsSuccessStatusCode) return null;
                var body = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
                // The caller receives the JsonDocument and is responsible for disposing it.
                return JsonDocument.Parse(body);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TimeoutRejectedException || ex is JsonException
                                       || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Rechecks the caller's token, so a caller cancellation that arrives during this
                // handling is thrown rather than logged as a timeout.
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogWarning("PowerScale: Discovery GET {Path}: failure={Failure}, elapsedMs={ElapsedMs}",
                    path, ex.GetType().Name, elapsed.ElapsedMilliseconds);
                return null;
            }
        }

        private void LogPhaseBoundary(int phase, string description)
        {
            _logger.LogInformation("PowerScale: [Phase {Phase}] {Description}", phase, description);
        }
        #endregion

        #region Constructor
        public PowerScaleCluster(
            ILogger<PowerScaleCluster> logger,
            ILoggerFactory loggerFactory,
            IScanManager scanManager,
            IUIDispatcher dispatcher,
            IModuleHttpClientResolver httpResolver,
            int parallelism = PowerScaleConstants.DefaultParallelism,
            bool collectAllHistoricalData = true,
            int historyDays = PowerScaleConstants.DefaultHistoryDays,
            int historyIntervalSecs = PowerScaleConstants.DefaultHistoryIntervalSeconds)
        {
            _logger = logger;
            _scanManager = scanManager;
            _dispatcher = dispatcher;
            _httpResolver = httpResolver;
            // The client is fetched once under the "PowerScale" key and handed to the resource
            // resolver below, so both use the same instance.
            _http = httpResolver.Get("PowerScale");
            // Settings are forced into range: parallelism 0 becomes 1 and is capped at
            // MaxParallelism, historyDays 0 becomes 1, and an interval of 30 seconds becomes 60.
            _parallelism = Math.Clamp(parallelism, 1, PowerScaleConstants.MaxParallelism);
            _collectAllHistoricalData = collectAllHistoricalData;
            _historyDays = Math.Max(1, historyDays);
            _historyIntervalSecs = Math.Max(60, historyIntervalSecs);
            // Both helpers receive this instance while the constructor is running; every field is
            // assigned before they are created.
            _fsaHelper = new PowerScaleFSAHelper(loggerFactory.CreateLogger<PowerScaleFSAHelper>(), this, loggerFactory.CreateLogger<PowerScaleFSASSHService>());
            _resolver = new PowerScaleResourceResolver(loggerFactory.CreateLogger<PowerScaleResourceResolver>(), this, _http);
        }
        #endregion

        #region HTTP Methods
        /// <summary>
        /// Always builds an https URL; with no port, PowerScaleConstants.DefaultPort is used.
        /// </summary>
        public string BaseUrl(string host, int? port = null) => $"https://{host}:{(port ?? PowerScaleConstants.DefaultPort)}";
        #endregion

        #region Discovery Methods
        private static (int MinPlatform, string Path, string FileName, string CollectionKey)[] FilterToPerformanceEndpoints((int MinPlatform, string Path, string FileName, string CollectionKey)[] catalog)
        {
            // Paths containing "/statistics/" are kept, plus only the exact paths listed; these
            // are whole-string matches, so "/cluster/nodes/{lnn}/drives" is kept only in its
            // literal placeholder form.
            return catalog.Where(endpoint =>
                // Performance endpoints (what we want for dynamic discovery)
                endpoint.Path.Contains("/statistics/") ||
                endpoint.Path == "/cluster/identity" ||  // System resource collection
                endpoint.Path == "/cluster/nodes" ||    // Node info
                endpoint.Path == "/cluster/statfs" ||   // Cluster statistics
                endpoint.Path == "/cluster/time" ||     // Time synchronization
                endpoint.Path == "/cluster/timezone" || // Timezone info
                endpoint.Path == "/storagepool/storagepools" || // Storage info
                endpoint.Path == "/storagepool/status" ||  // Filesystem info
                endpoint.Path == "/cluster/nodes/{lnn}/drives").ToArray(); // Drive collection per node
        }

        /// <summary>Classify if an endpoint is performance-related for PowerScale OneFS.</summary>
        private static bool ClassifyEndpointAsPerformance(string path)
        {
            string[] performanceIndicators = new[]
            {
                "/statistics/", "/stats/", "/performance/", "/metrics/",
                "/health", "/monitor", "/utilization", "/summary/system",
                "/summary/node", "/summary/client", "/summary/drive",
                "/summary/protocol", "/summary/workload", "/summary/heat",
                "/summary/cache", "/operations", "/current"
            };

            string[] configIndicators = new[]
            {
                "/settings", "/config", "/policies", "/rules", "/exports",
                "/shares", "/buckets", "/licenses", "/accounts", "/users",
                "/groups", "/certificates", "/firmware", "/upgrade",
                "/ipmi", "/suspend", "/purpose"
            };

            // Case-insensitive substring matching, so "/platform/12/statistics/current" is
            // performance and "/health" also matches any longer path such as "/healthcheck".
            bool isPerformance = performanceIndicators.Any(indicator =>
                path.Contains(indicator, StringComparison.OrdinalIgnoreCase));

            bool isConfiguration = configIndicators.Any(indicator =>
                path.Contains(indicator, StringComparison.OrdinalIgnoreCase));

            // The result depends only on the performance indicators.
            return isPerformance;
        }

        /// <summary>
        /// Write discovery results to output directory for analysis and replay
        /// </summary>
        private async Task WriteDiscoveryResultsToFileAsync(
            IReadOnlyList<DiscoveredEndpoint> discoveredEndpoints,
            DiscoveryMetrics metrics,
            string outputDirectory,
            int apiVersion,
            CancellationToken ct = default)
        {
            // Any exception, including one from the first write, is logged and swallowed, so later
            // files are skipped and the caller is not told.
            try
            {
                // The anonymous object is serialized in camelCase; categories come from
                // GetEndpointCategory and filenames from SafeFilename.FromPath.
                var discoveryData = new
                {
                    ApiVersion = apiVersion,
                    DiscoveredAt = metrics.Timestamp,
                    DiscoveryDurationMs = (int)metrics.DiscoveryDuration.TotalMilliseconds,
                    TotalDiscovered = metrics.TotalDiscovered,
                    PerformanceEndpoints = metrics.PerformanceEndpoints,
                    ConfigurationEndpoints = metrics.ConfigurationEndpoints,
                    FailedEndpoints = metrics.FailedEndpoints.Count,
                    UsedCache = metrics.UsedCache,
                    EndpointsByCategory = discoveredEndpoints
                        .GroupBy(e => GetEndpointCategory(e.Path))
                        .ToDictionary(g => g.Key, g => g.Count()),
                    PerformanceBreakdown = new
                    {
                        Performance = discoveredEndpoints.Count(e => e.IsPerformanceRelated),
                        NonPerformance = discoveredEndpoints.Count(e => !e.IsPerformanceRelated)
                    },
                    PerformanceEndpointsList = discoveredEndpoints
                        .OrderBy(e => e.Path)
                        .Select(e => new
                        {
                            Path = e.Path,
                            Method = e.Method,
                            IsPerformance = e.IsPerformanceRelated,
                            Description = e.Description,
                            DiscoveredAt = e.DiscoveredAt,
                            Category = GetEndpointCategory(e.Path),
                            GeneratedFilename = SafeFilename.FromPath(e.Path)
                        })
                        .ToArray(),
                    FailedEndpointsList = metrics.FailedEndpoints
                };

                // The report and CSV names carry the API version, so reports for different
                // versions sit side by side in the directory.
                var discoveryFilename = $"v{apiVersion}_dynamic_discovery_report.json";
                var filePath = Path.Combine(outputDirectory, discoveryFilename);

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var json = JsonSerializer.Serialize(discoveryData, options);
                await File.WriteAllTextAsync(filePath, json, ct);
                _logger.LogInformation("PowerScale: Dynamic discovery report written to {FilePath}", filePath);

                // Minimal OpenAPI document listing every discovered path.
                var openApiSpec = new
                {
                    openapi = "3.1.0",
                    info = new { title = "PowerScale API", version = apiVersion.ToString() },
                    servers = new[] { new { url = "https://powerscale:8080" } },
                    paths = discoveredEndpoints.ToDictionary(
                        d => d.Path,
                        d => new
                        {
                            get = new { description = d.Description ?? "undocumented" }
                        })
                };

                // This name has no version in it, so each run for another API version replaces the
                // previous stub.
                var openApiFilename = "openapi_stub.json";
                var openApiPath = Path.Combine(outputDirectory, openApiFilename);
                await File.WriteAllTextAsync(openApiPath, JsonSerializer.Serialize(openApiSpec, new JsonSerializerOptions { WriteIndented = true }), ct);
                _logger.LogInformation("PowerScale: OpenAPI stub written to {FilePath}", openApiPath);

                // Create a CSV version for easier analysis
                var csvFilename = $"v{apiVersion}_discovered_endpoints.csv";
                var csvFilePath = Path.Combine(outputDirectory, csvFilename);
                
                var csvBuilder = new System.Text.StringBuilder();
                csvBuilder.AppendLine("Path,Method,IsPerformance,Category,Description,GeneratedFilename");
                
                foreach (var endpoint in discoveredEndpoints.OrderBy(e => e.Path))
                {
                    // Embedded quotes are doubled and each text field is wrapped in quotes, so
                    // descriptions containing commas or quotes stay in one CSV column; a null
                    // description writes an empty field.
                    var escapedDescription = endpoint.Description?.Replace("\"", "\"\"") ?? "";
                    var category = GetEndpointCategory(endpoint.Path);
                    var filename = SafeFilename.FromPath(endpoint.Path);
                    
                    // IsPerformanceRelated is written unquoted as the bool's text, "True" or
                    // "False".
                    csvBuilder.AppendLine($"\"{endpoint.Path}\",\"{endpoint.Method}\",{endpoint.IsPerformanceRelated},\"{category}\",\"{escapedDescription}\",\"{filename}\"");
                }
                
                await File.WriteAllTextAsync(csvFilePath, csvBuilder.ToString(), ct);
                _logger.LogInformation("PowerScale: Discovery CSV report written to {FilePath}", csvFilePath);
                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerScale: Failed to write discovery results to file");
            }
        }


        /// <summary>
        /// Get a human-readable category for an endpoint path
        /// </summary>
        private static string GetEndpointCategory(string path)
        {
            // Checks run in order and the first match wins, so "/platform/12/statistics/protocol"
            // is "Statistics" rather than "Protocols"; string.Contains is ordinal here, so
            // matching is case-sensitive, and a path matching none of the segments is "Other".
            if (path.Contains("/statistics/")) return "Statistics";
            if (path.Contains("/cluster/")) return "Cluster";
            if (path.Contains("/protocols/")) return "Protocols";
            if (path.Contains("/storagepool/")) return "Storage";
            if (path.Contains("/quota/")) return "Quota";
            if (path.Contains("/snapshot/")) return "Snapshot";
            if (path.Contains("/sync/")) return "Sync";
            if (path.Contains("/cloud/")) return "Cloud";
            if (path.Contains("/fsa/")) return "FSA";
            if (path.Contains("/network/")) return "Network";
            if (path.Contains("/job/")) return "Jobs";
            if (path.Contains("/event/")) return "Events";
            if (path.Contains("/auth/")) return "Authentication";
            if (path.Contains("/license/")) return "Licensing";
            if (path.Contains("/antivirus/")) return "Security";
            if (path.Contains("/dedupe/")) return "Dedupe";
            if (path.Contains("/upgrade/")) return "Maintenance";
            return "Other";
        }
        #endregion
    }
}
