/*
 * Writes JSON diagnostic reports for a PowerScale scan, works out which API versions collection
 * uses, builds HTTP requests, and turns scan failures into status messages.
 * ResolveEffectiveCollectionVersion picks one version: either the latest authenticated version, or
 * a requested version that must be in the offered list. GetSelectedCompatibilityVersions and
 * GetSkippedStaticCatalogEndpointsForVersion both work from that version, and
 * WriteApiVersionAccessReportAsync records their results. Scan status text goes to ScanTask
 * through the dispatcher's PostToUI, while numeric progress is reported straight to the caller's
 * IProgress. ReadDescribeMethods reduces an endpoint description to a sorted, upper-case list of
 * HTTP verbs.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;
using TeldeVia.Core.UI;

namespace TeldeVia.DataCollection.Storage.PowerScale
{
    using File = System.IO.File;

    public partial class PowerScaleCluster
    {
        /// <summary>
        /// Builds one anonymous object from the session inputs and probe lists, serializes it as
        /// indented camel-case JSON, and writes it to api_version_access_report.json. Only
        /// cancellation, file-system, JSON and path-format exceptions are caught and logged. Any
        /// other exception, or an OperationCanceledException while ct is not canceled, reaches the
        /// caller.
        /// </summary>
        internal async Task WriteApiVersionAccessReportAsync(
            string outputDirectory,
            int? unauthenticatedLatestVersion,
            int authenticatedLatestVersion,
            int? requestedApiVersion,
            int effectiveCollectionVersion,
            IReadOnlyList<int> offeredVersions,
            IReadOnlyList<int> selectedVersions,
            bool latestApiOnly,
            bool onlyPerformance,
            IReadOnlyList<ApiVersionAccessProbe> versionAccessProbes,
            IReadOnlyList<PowerScaleCluster.FamilyAccessProbe> familyAccessProbes,
            IReadOnlyList<SkippedStaticEndpointInfo> skippedStaticCatalogEndpoints,
            CancellationToken ct = default)
        {
            try
            {
                // The reported LatestApiOnly flag is true only when no version is pinned. For
                // example, latestApiOnly=true with requestedApiVersion=22 is reported as false,
                // because pinning already narrows collection to the single requested version.
                var strictLatestMode = latestApiOnly && !requestedApiVersion.HasValue;

                // EffectiveCollectionVersion and OfferedVersions appear in both Session and
                // Summary. DiagnosticModeEnabled simply mirrors whether a version was requested.
                // Each probe list is projected to the listed properties and materialized with
                // ToList, so only those fields reach the JSON.
                var report = new
                {
                    GeneratedAt = DateTime.UtcNow,
                    Session = new
                    {
                        UnauthenticatedLatestVersion = unauthenticatedLatestVersion,
                        AuthenticatedLatestVersion = authenticatedLatestVersion,
                        RequestedApiVersion = requestedApiVersion,
                        EffectiveCollectionVersion = effectiveCollectionVersion,
                        DiagnosticModeEnabled = requestedApiVersion.HasValue,
                        OfferedVersions = offeredVersions,
                        SelectedVersions = selectedVersions,
                        LatestApiOnly = strictLatestMode,
                        OnlyPerformance = onlyPerformance
                    },
                    Summary = new
                    {
                        EffectiveCollectionVersion = effectiveCollectionVersion,
                        OfferedVersions = offeredVersions,
                        Note = requestedApiVersion.HasValue
                            ? "Diagnostic pinning mode uses the requested API version for endpoint collection after validating that the cluster offers it. The version probes below are direct authenticated GET requests against /cluster/identity for every offered API version. The family probes below run one representative endpoint per family at the effective collection version."
                            : "Endpoint collection is driven from the latest authenticated API version with per-endpoint downgrade fallback when an endpoint is unavailable. The version probes below are direct authenticated GET requests against /cluster/identity for every offered API version. The family probes below run one representative endpoint per family at the effective collection version."
                    },
                    SkippedStaticRegistryEndpoints = skippedStaticCatalogEndpoints.Select(endpoint => new
                    {
                        endpoint.MinVersion,
                        endpoint.Path,
                        endpoint.File
                    }).ToList(),
                    VersionProbes = versionAccessProbes.Select(p => new
                    {
                        p.Version,
                        p.Endpoint,
                        p.StatusCode,
                        p.Accessible,
                        p.Detail
                    }).ToList(),
                    FamilyProbes = familyAccessProbes.Select(p => new
                    {
                        p.Family,
                        p.Version,
                        p.MinVersion,
                        p.Endpoint,
                        p.StatusCode,
                        p.Accessible,
                        p.Detail,
                        p.SkippedByMinVersion
                    }).ToList()
                };

                var filePath = WritePathBuilder.SafeUnder(outputDirectory, "api_version_access_report.json");
                // The camel-case policy renames properties, so GeneratedAt is written as
                // generatedAt and SkippedStaticRegistryEndpoints as
                // skippedStaticRegistryEndpoints.
                var json = JsonSerializer.Serialize(report, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                // Passing ct lets the write be canceled. The resulting exception is then caught
                // below only when it was this token that fired.
                await File.WriteAllTextAsync(filePath, json, ct).ConfigureAwait(false);
                _logger.LogInformation("PowerScale: API version access report written to {FilePath}", filePath);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation is an expected outcome here, so it is logged at Debug rather than
                // as an error.
                _logger.LogDebug("PowerScale: API version access report write canceled");
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError(ex, "PowerScale: Failed to write API version access report due to insufficient file system permissions");
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "PowerScale: Failed to write API version access report due to I/O error");
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "PowerScale: Failed to serialize API version access report");
            }
            catch (NotSupportedException ex)
            {
                _logger.LogError(ex, "PowerScale: Failed to write API version access report due to unsupported path format");
            }
        }

        /// <summary>
        /// With no requested version, authenticatedLatestVersion is returned without being checked
        /// against offeredVersions. A requested version is returned only if it is offered;
        /// otherwise this throws. Example with offered [9,22,23]: null gives the authenticated
        /// latest, 22 gives 22, and 30 throws with the text "Offered versions: 9, 22, 23".
        /// </summary>
        internal static int ResolveEffectiveCollectionVersion(
            IReadOnlyList<int> offeredVersions,
            int authenticatedLatestVersion,
            int? requestedApiVersion)
        {
            if (!requestedApiVersion.HasValue)
            {
                return authenticatedLatestVersion;
            }

            var requestedVersion = requestedApiVersion.Value;
            if (offeredVersions.Contains(requestedVersion))
            {
                return requestedVersion;
            }

            // The versions are sorted ascending only for the message. An empty list is shown as
            // "(none reported)" instead of an empty string.
            var offeredList = offeredVersions.Count > 0
                ? string.Join(", ", offeredVersions.OrderBy(v => v))
                : "(none reported)";
            throw new InvalidOperationException($"Requested PowerScale API version v{requestedVersion} is not offered by the target cluster. Offered versions: {offeredList}");
        }

        /// <summary>
        /// A pinned version yields exactly one entry. Otherwise the effective version is always
        /// first, even if it is not in the offered list. Unless latestApiOnly is set, any fixed
        /// candidates that are at or below it and offered are added. Example: offered
        /// [1,4,12,15,21,22,23], effective 22 gives [22,21,15,12,4,1].
        /// </summary>
        internal static IReadOnlyList<int> GetSelectedCompatibilityVersions(
            IReadOnlyList<int> offeredVersions,
            int effectiveCollectionVersion,
            int? requestedApiVersion,
            bool latestApiOnly)
        {
            if (requestedApiVersion.HasValue)
            {
                return new[] { effectiveCollectionVersion };
            }

            var selectedVersions = new List<int> { effectiveCollectionVersion };
            if (!latestApiOnly)
            {
                // Only these fixed values can be added. An offered version outside this array is
                // never selected, even if it is below the effective version.
                var compatibilityVersions = new[] { 1, 4, 12, 15, 21, 22, 23 };
                foreach (var version in compatibilityVersions
                    .OrderDescending()
                    .Where(version => version <= effectiveCollectionVersion && offeredVersions.Contains(version)))
                {
                    if (!selectedVersions.Contains(version))
                    {
                        selectedVersions.Add(version);
                    }
                }
            }

            // The result is sorted highest first, so callers see the effective version before the
            // older compatibility versions.
            return selectedVersions.Distinct().OrderDescending().ToList();
        }

        /// <summary>
        /// An endpoint counts as skipped only when its minimum version (MinPlatform) is strictly greater
        /// than the effective version. An endpoint whose minimum equals the effective version is
        /// still collected. Results are sorted by minimum version, then by path ignoring case, so
        /// the report order stays the same from run to run. FileName is reported as the file.
        /// </summary>
        internal static IReadOnlyList<SkippedStaticEndpointInfo> GetSkippedStaticCatalogEndpointsForVersion(
            int effectiveCollectionVersion,
            bool onlyPerformance)
        {
            // When onlyPerformance is set, the catalog is first narrowed by
            // FilterToPerformanceEndpoints, so the report lists only the skipped performance
            // entries. CollectionKey is read but not carried into the result. Example: at
            // effective version 15, an entry with MinPlatform 15 stays collected and one with 16
            // is reported.
            IEnumerable<(int MinPlatform, string Path, string FileName, string CollectionKey)> catalog = onlyPerformance
                ? FilterToPerformanceEndpoints(EndpointCatalog)
                : EndpointCatalog;

            return catalog
                .Where(endpoint => endpoint.MinPlatform > effectiveCollectionVersion)
                .OrderBy(endpoint => endpoint.MinPlatform)
                .ThenBy(endpoint => endpoint.Path, StringComparer.OrdinalIgnoreCase)
                .Select(endpoint => new SkippedStaticEndpointInfo(endpoint.MinPlatform, endpoint.Path, endpoint.FileName))
                .ToList();
        }

        public HttpRequestMessage CreateRequest(
            HttpMethod method,
            string url,
            SessionInfo session,
            string host)
        {
            var request = new HttpRequestMessage(method, url);

            // Ensure Accept header is present
            if (!request.Headers.Accept.Any(h => h.MediaType == "application/json"))
            {
                request.Headers.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }

            // Inject authentication and referrer headers
            if (session != null)
            {
                AddAuthenticationHeaders(request, session, host);
            }

            request.Headers.Referrer = new Uri($"https://{host}");

            return request;
        }

        /// <summary>
        /// Status and Message are posted to the UI dispatcher, but progress is reported immediately
        /// on the calling thread. The numeric progress can therefore arrive before the text update.
        /// A null progress is simply skipped.
        /// </summary>
        private void UpdateScanProgress(ScanTask scanStatus, string status, string message,
            double progressPercent, IProgress<double>? progress)
        {
            _dispatcher.PostToUI(() =>
            {
                scanStatus.Status = status;
                scanStatus.Message = message;
            });

            progress?.Report(progressPercent);
        }

        /// <summary>
        /// Summarizes the shared _discoveryCache and _lastDiscoveryMetrics into
        /// dynamic_discovery_summary.json, with one entry per cache key. Every exception is caught
        /// and logged as an error, including cancellation, so a failed write never stops the scan.
        /// </summary>
        private async Task WriteDiscoverySummaryReportAsync(string outputDirectory, List<int> apiVersionsScanned, bool enabledDynamicDiscovery, CancellationToken ct = default)
        {
            try
            {
                // For each cache key, endpoints are counted by IsPerformanceRelated and grouped by
                // GetEndpointCategory of their path. The performance and non-performance counts
                // always add up to TotalEndpoints.
                var summaryReport = new
                {
                    Summary = new
                    {
                        GeneratedAt = DateTime.UtcNow,
                        ApiVersionsScanned = apiVersionsScanned,
                        DynamicDiscoveryEnabled = enabledDynamicDiscovery,
                        CacheSize = _discoveryCache.Count,
                        LastDiscoveryMetrics = _lastDiscoveryMetrics
                    },
                    CachedEndpoints = _discoveryCache.ToDictionary(kvp => kvp.Key, kvp => new
                    {
                        TotalEndpoints = kvp.Value.Count,
                        PerformanceRelated = kvp.Value.Count(e => e.IsPerformanceRelated),
                        NonPerformance = kvp.Value.Count(e => !e.IsPerformanceRelated),
                        Categories = kvp.Value.GroupBy(e => GetEndpointCategory(e.Path)).ToDictionary(g => g.Key, g => g.Count()),
                        SampleEndpoints = kvp.Value.Take(10).Select(e => e.Path).ToList() // Show first 10 as sample
                    }),
                    Recommendations = GenerateDiscoveryRecommendations()
                };

                var summaryFile = "dynamic_discovery_summary.json";
                // The file name is joined directly to outputDirectory with Path.Combine.
                var filePath = Path.Combine(outputDirectory, summaryFile);
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var summaryJson = JsonSerializer.Serialize(summaryReport, options);
                // A cancellation raised here is handled by the general catch below and logged as a
                // failure.
                await File.WriteAllTextAsync(filePath, summaryJson, ct);

                _logger.LogInformation("PowerScale: Dynamic discovery summary report written to {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PowerScale: Failed to write discovery summary report");
            }
        }

        /// <summary>
        /// Turns _lastDiscoveryMetrics into advice strings using fixed thresholds. The zero and
        /// more-than-500 checks exclude each other; the other checks are independent. Example: 600
        /// discovered, 12 failed, 0 performance endpoints and 45 seconds of discovery produce four
        /// messages.
        /// </summary>
        private List<string> GenerateDiscoveryRecommendations()
        {
            var recommendations = new List<string>();

            // Without metrics, only this single message is returned and none of the threshold
            // checks run.
            if (_lastDiscoveryMetrics == null)
            {
                recommendations.Add("No discovery metrics available - dynamic discovery may not have run");
                return recommendations;
            }

            // Performance-based recommendations
            if (_lastDiscoveryMetrics.TotalDiscovered == 0)
            {
                recommendations.Add("No endpoints discovered - check cluster permissions and API version");
            }
            else if (_lastDiscoveryMetrics.TotalDiscovered > 500)
            {
                recommendations.Add($"Large number of endpoints discovered ({_lastDiscoveryMetrics.TotalDiscovered}) - consider using performance-only mode for faster scans");
            }

            if (_lastDiscoveryMetrics.FailedEndpoints.Count > 10)
            {
                recommendations.Add($"High number of failed endpoint discoveries ({_lastDiscoveryMetrics.FailedEndpoints.Count}) - check user permissions");
            }

            if (_lastDiscoveryMetrics.PerformanceEndpoints == 0)
            {
                recommendations.Add("No performance endpoints discovered - performance analysis will be limited");
            }

            if (_lastDiscoveryMetrics.DiscoveryDuration.TotalSeconds > 30)
            {
                recommendations.Add("Discovery took longer than expected - consider enabling caching for future scans");
            }

            return recommendations;
        }

        /// <summary>
        /// Checks free space on the drive that holds ApplicationPaths.CollectBasePath. Available
        /// space equal to the requirement passes; for example, 1000 available against 1000 required
        /// returns true. An empty root, a shortfall, or any exception all return false, so callers
        /// treat "unknown" as "not enough".
        /// </summary>
        private bool IsDiskSpaceAvailable(long requiredFreeSpaceInBytes)
        {
            try
            {
                var pathRoot = Path.GetPathRoot(ApplicationPaths.CollectBasePath);
                if (string.IsNullOrEmpty(pathRoot))
                {
                    _logger.LogWarning("PowerScale: Unable to determine drive letter from temp path");
                    return false;
                }
                var drive = new DriveInfo(pathRoot);
                var availableSpace = drive.AvailableFreeSpace;
                if (availableSpace < requiredFreeSpaceInBytes)
                {
                    _logger.LogWarning($"PowerScale: Insufficient disk space. Available: {availableSpace} bytes. Required: {requiredFreeSpaceInBytes} bytes.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"PowerScale: Error checking disk space: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// An empty warning list leaves scanResult untouched, including HasNonFatalWarnings.
        /// Otherwise the warnings are joined with spaces and appended after a space. Example:
        /// message "Done" with warnings ["A","B"] becomes "Done A B".
        /// </summary>
        internal static void ApplyFsaWarnings(ScanResult scanResult, IReadOnlyCollection<string> fsaWarnings)
        {
            if (fsaWarnings.Count == 0)
            {
                return;
            }

            scanResult.HasNonFatalWarnings = true;
            scanResult.ScanMessage = string.IsNullOrEmpty(scanResult.ScanMessage)
                ? string.Join(" ", fsaWarnings)
                : scanResult.ScanMessage + " " + string.Join(" ", fsaWarnings);
        }

        /// <summary>
        /// Chooses one user message by checking cases in a fixed order: typed TLS and sign-in
        /// exceptions, then the FailureClassifier diagnostic, then case-sensitive substring matches
        /// on ex.Message, and finally the raw message. The result marks scanResult as failed and
        /// posts a short label to the UI. The method has no await, so it completes synchronously.
        /// </summary>
        private async Task HandleScanExceptionAsync(ScanResult scanResult, ScanTask scanStatus, Exception ex)
        {
            string errorMessage;
            // Handle specific SSL certificate validation errors
            var connectionDiagnostic = FailureClassifier.GetConnectionDiagnostic(ex);
            if (ex is PowerScaleTlsHandshakeException || ex is PowerScaleSignInException)
            {
                // These exceptions already carry a user-facing message. They are not logged here,
                // unlike the branches below.
                errorMessage = ex.Message;
            }
            else if (connectionDiagnostic.HasValue)
            {
                var (kind, userMessage) = connectionDiagnostic.Value;
                // The extra detail is appended after a space only when ConnectionStageBrowserCheck
                // returns non-null.
                var diagnosticDetail = ConnectionStageBrowserCheck();
                errorMessage = diagnosticDetail == null ? userMessage : userMessage + " " + diagnosticDetail;
                _logger.LogError("PowerScale: Connection failed. ConnectionFailureKind={ConnectionFailureKind} ExceptionType={ExceptionType}", kind, ex.GetType().Name);
            }
            else if (ex.Message.Contains("SSL certificate validation failed"))
            {
                errorMessage = "SSL certificate validation failed. The PowerScale cluster's certificate is not trusted by this computer. Trust the certificate's issuing CA on this computer, or ask the app's administrator to turn off certificate checking, then scan again.";
                _logger.LogError(ex, "PowerScale: SSL certificate validation failed for " + scanStatus.Name);
            }
            else if (ex.Message.Contains("Failed to authenticate"))
            {
                errorMessage = "Authentication failed. Please check your username and password.";
                _logger.LogError(ex, "PowerScale: Authentication failed for " + scanStatus.Name);
            }
            else if (ex.Message.Contains("Connection error") || ex.Message.Contains("Timeout") || ex.Message.Contains("Failed to connect"))
            {
                errorMessage = $"Network connectivity issue: {ex.Message}";
                _logger.LogError(ex, "PowerScale: Network error for " + scanStatus.Name);
            }
            else if (ex.Message.Contains("Invalid directory path"))
            {
                errorMessage = "Invalid directory path specified for scan output.";
                _logger.LogError(ex, "PowerScale: Directory path error for " + scanStatus.Name);
            }
            else
            {
                errorMessage = ex.Message;
                _logger.LogError(ex, $"PowerScale ScanCluster failed: {errorMessage}");
            }

            scanResult.ScanMessage = errorMessage;
            scanResult.IsSuccessful = false;

            _dispatcher.PostToUI(() =>
            {
                scanStatus.Status = "Failed";
                // The label follows the same priority as the message selection. In the fallback,
                // messages longer than 50 characters are cut; a 60-character message becomes its
                // first 50 characters plus "...", 53 in total.
                scanStatus.Message = ex is PowerScaleTlsHandshakeException tls
                    ? TlsHandshakeMessages.StatusLabel(tls.FindingCode)
                    : ex is PowerScaleSignInException signIn
                        ? PowerScaleSignInMessages.StatusLabel(signIn.Failure.Code)
                        : connectionDiagnostic.HasValue
                            ? connectionDiagnostic.Value.Message
                            : errorMessage.Length > 50 ? errorMessage.Substring(0, 50) + "..." : errorMessage;
                scanStatus.Completed = true;
            });
        }

        private async Task LogFailureAsync(string dir, string endpoint, string category,
            string reason, HttpStatusCode statusCode, CancellationToken cancellationToken = default,
            LogLevel level = LogLevel.Debug)
        {
            // The status code is logged as its integer value, so HttpStatusCode.NotFound appears
            // as 404. The level defaults to Debug unless the caller raises it.
            _logger.Log(level, "PowerScale: {Endpoint} failed - {Category}: {Reason} (HTTP {StatusCode})", endpoint, category, reason, (int)statusCode);
        }

        /// <summary>
        /// Combines three sources: the "methods" array, top-level verb-prefixed keys, and a GET
        /// fallback for plain metadata objects. The case-insensitive set removes duplicates such as
        /// "get" and "GET". A non-object description returns an empty list.
        /// </summary>
        internal static List<string> ReadDescribeMethods(JsonElement description)
        {
            var methods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (description.ValueKind != JsonValueKind.Object)
            {
                return new List<string>();
            }

            if (description.TryGetProperty("methods", out var rawMethods) && rawMethods.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in rawMethods.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var method = item.GetString();
                        if (method != null)
                        {
                            // Verbs are stored upper-case, so ["get","Post"] yields GET and POST.
                            // Null or non-string items are ignored.
                            methods.Add(method.ToUpperInvariant());
                        }
                    }
                }
            }

            // Some API versions expose HTTP verbs as top-level arg/schema keys.
            foreach (var verb in new[] { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS" })
            {
                // Property lookup is case-sensitive, so only keys such as GET_args or
                // POST_input_schema count; get_args would not.
                if (description.TryGetProperty($"{verb}_args", out _)
                    || description.TryGetProperty($"{verb}_input_schema", out _)
                    || description.TryGetProperty($"{verb}_output_schema", out _))
                {
                    methods.Add(verb);
                }
            }

            // Discovery sometimes returns only resource metadata (no methods, errors,
            // or directory marker); treat that as a readable GET response.
            if (methods.Count == 0
                && !description.TryGetProperty("methods", out _)
                && description.EnumerateObject().Any()
                && !description.TryGetProperty("errors", out _)
                && !description.TryGetProperty("directory", out _)
                && !description.TryGetProperty("links", out _))
            {
                methods.Add("GET");
            }

            // Ordinal sorting gives a stable order for the same input, for example
            // ["DELETE","GET","POST"].
            return methods.OrderBy(m => m, StringComparer.Ordinal).ToList();
        }
    }
}
