/*
 * Tracks vSphere and vSAN performance requests for telemetry, stops performance batches that keep
 * faulting, and makes the first contact with an endpoint before sign-in. A performance request
 * takes a timestamp from SchedulePerformanceRequest, which MarkPerformanceRequestScheduled stores
 * in _performanceScheduledAt. DescribePerformanceRequest then gives it a shape, and
 * BeginPerformanceAttempt opens an attempt that takes that stored timestamp once.
 * CompletePerformanceAttempt or ObservePerformanceAttemptFailure classify how the attempt ended.
 * Successful responses are kept in _validatedPerformanceAttempts so MarkPerformanceResponseInvalid
 * can reclassify them later, and WritePerformanceTelemetryAsync writes the final report.
 * Separately, ContactEndpointBeforeSignInAsync reads the ServiceInstance, may retry once off the
 * proxy, and on failure probes the endpoint, classifies the failure, logs it and saves a JSON
 * summary.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Polly.Timeout;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.DataCollection.Exceptions;
using TeldeVia.DataCollection.Models.Compute;

namespace TeldeVia.DataCollection.Compute
{
    using File = System.IO.File;
    /// <summary>
    /// Performs data collection from VMware vSphere (ESXi/vCenter) endpoints via SOAP API.
    /// </summary>
    /// <remarks>
    /// This class is responsible for all interactions with VMware endpoints, including:
    /// - Authentication (login/logout) with retry semantics for transient errors and timeouts.
    /// - Retrieving ServiceInstance info and detecting API version.
    /// - Collecting inventory for clusters, hosts and virtual machines.
    /// - Collecting performance metrics using PerformanceManager (Counters/Intervals).
    /// Logging uses a consistent prefix "VMware: ..." to simplify troubleshooting and correlate logs.
    /// </remarks>
    public partial class VMware : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Feeds one performance response into the fault tracker of scope's batch. Responses that
        /// cannot be faults count as other responses. Expired-session responses are not counted at
        /// all. A fault that cannot be parsed, or that is a maxQueryMetrics or
        /// RestrictedByAdministratorFault fault, also counts as an other response rather than a
        /// fault. A warning is logged only when ObserveFault returns a stop record.
        /// </summary>
        private void ObservePerformanceBatchResponse(PerformanceFaultScope scope, HttpStatusCode status, string soapResult)
        {
            // Cheap check on status and body text before any XML parsing is tried.
            if (!MayBeSoapFault(status, soapResult))
            {
                scope.Batch.ObserveOtherResponse();
                return;
            }
            // Session expiry is neither a fault nor an other response here, so it does not move
            // the batch's fault count either way.
            if (IsVmwareSessionExpiredResponse(status, soapResult))
            {
                return;
            }
            // Interlocked because several requests may report at once; the count is read back
            // through PerformanceFaultParses.
            Interlocked.Increment(ref _performanceFaultParses);
            var details = TryReadRawSoapFaultDetails(soapResult);
            // Limit and permission faults are treated as ordinary responses so they never count
            // toward stopping the batch.
            if (details is null || IsMaxQueryMetricsFault(soapResult))
            {
                scope.Batch.ObserveOtherResponse();
                return;
            }
            var (faultType, faultCode, faultReason) = details.Value;
            // The fingerprint uses only type and code joined by a newline, so two faults with the
            // same type and code but different reason text get the same fingerprint.
            string reasonFingerprint = FingerprintSoapFaultReason(faultType + "\n" + faultCode);
            var stopped = scope.Batch.ObserveFault((int)status, reasonFingerprint, SafeVmwareFaultType(faultType), SafeVmwareFaultCode(faultCode), scope.Target);
            // A null result means the batch keeps running, so nothing is logged.
            if (stopped is null)
            {
                return;
            }
            _logger.LogWarningSafe(
                "VMware: Stopping performance batch after repeated faults. Endpoint={Endpoint} Batch={Batch} HttpStatus={HttpStatus} FaultType={FaultType} FaultCode={FaultCode} ReasonCategory={ReasonCategory} ConsecutiveFaults={ConsecutiveFaults} DistinctTargets={DistinctTargets} ScanId={ScanId}",
                stopped.Endpoint, stopped.Batch, stopped.HttpStatus, stopped.FaultType, stopped.FaultCode, ClassifySoapFaultReason(faultReason), stopped.ConsecutiveFaults, stopped.DistinctTargets, _vmwareDiagnosticScanId);
        }

        /// <summary>
        /// Examples: status 500 gives true whatever the body; status 200 with a body containing a
        /// closing "...Fault&gt;" tag gives true; status 200 without that text gives false. The
        /// match is ordinal and case-sensitive.
        /// </summary>
        internal static bool MayBeSoapFault(HttpStatusCode status, string soapResult)
        {
            // Redirects and informational codes (for example 302 or 199) count as non-success
            // here.
            bool nonSuccess = (int)status is < 200 or >= 300;
            return nonSuccess || soapResult.Contains("Fault>", StringComparison.Ordinal);
        }

        internal int PerformanceFaultParses => Volatile.Read(ref _performanceFaultParses);

        /// <summary>
        /// Closes a batch after its last request. CompletedStop returns null when there is no stop
        /// to report; otherwise the stop is recorded in CollectionOutcome and logged with the
        /// number of skipped requests.
        /// </summary>
        private void CompletePerformanceFaultBatch(PerformanceFaultBatch batch)
        {
            var stopped = batch.CompletedStop();
            if (stopped is null)
            {
                return;
            }
            CollectionOutcome.RecordStoppedBatch(stopped);
            _logger.LogWarningSafe(
                "VMware: Performance batch stopped. Endpoint={Endpoint} Batch={Batch} FaultType={FaultType} ConsecutiveFaults={ConsecutiveFaults} SkippedRequests={SkippedRequests} ScanId={ScanId}",
                stopped.Endpoint, stopped.Batch, stopped.FaultType, stopped.ConsecutiveFaults, stopped.SkippedRequests, _vmwareDiagnosticScanId);
        }

        /// <summary>
        /// The endpoint label is fixed as "vSAN", and the batch name adds the entity family, so
        /// every vSAN entity of one family shares a batch name for a given cluster.
        /// </summary>
        internal static PerformanceFaultBatch CreateVsanFaultBatch(string clusterId, string entity)
        {
            return new PerformanceFaultBatch(
                "vSAN",
                "vSAN " + VmwareVsanSafeTelemetry.Family(entity),
                clusterId);
        }

        /// <summary>
        /// Example: scanIndex 2 with counter 3 gives "vSphere QueryPerf real-time iteration 3";
        /// scanIndex 1, or counter 0 or below, gives the single pass name.
        /// </summary>
        internal static string BuildVspherePerformanceBatchName(int scanIndex, int counter)
        {
            return scanIndex == 2 && counter > 0
                ? $"vSphere QueryPerf real-time iteration {counter}"
                : "vSphere QueryPerf pass";
        }

        /// <summary>
        /// Splits a sequence into a lazy enumeration of consecutive chunks of up to <paramref name="max"/> entries.
        /// </summary>
        private static IEnumerable<List<(int counterId, string instance)>> ChunkSeries(
            IEnumerable<(int counterId, string instance)> series, int max)
        {
            var chunk = new List<(int counterId, string instance)>(max);
            foreach (var s in series)
            {
                chunk.Add(s);
                if (chunk.Count >= max)
                {
                    yield return chunk;
                    // A new list is started after each yield, because the consumer keeps the
                    // yielded list; reusing it would change chunks already handed out.
                    chunk = new List<(int counterId, string instance)>(max);
                }
            }
            // Example: five entries with max 2 give chunks of 2, 2 and 1. Empty input yields no
            // chunk at all.
            if (chunk.Count > 0) yield return chunk;
        }

        /// <summary>
        /// Check if a soap response is a QueryPerf fault caused by the vCenter maxQueryMetrics limit
        /// or by a RestrictedByAdministratorFault.
        /// </summary>
        private static bool IsMaxQueryMetricsFault(string soap)
        {
            // Empty or whitespace text and malformed XML both give false, so those responses are
            // never taken for a limit fault.
            if (string.IsNullOrWhiteSpace(soap)) return false;
            try
            {
                var doc = XDocument.Parse(soap);
                // Only the first Fault element in the SOAP 1.1 or SOAP 1.2 envelope namespace is
                // inspected; a Fault in any other namespace is ignored.
                var fault = doc.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName == "Fault" &&
                    (e.Name.NamespaceName == "http://schemas.xmlsoap.org/soap/envelope/" ||
                     e.Name.NamespaceName == "http://www.w3.org/2003/05/soap-envelope"));
                // The whole serialized element is searched, including its detail children, so the
                // marker text may appear in any nested element name or value, in any letter case.
                string? faultText = fault?.ToString();
                return faultText is not null &&
                    (faultText.Contains("maxQueryMetrics", StringComparison.OrdinalIgnoreCase) ||
                     faultText.Contains("RestrictedByAdministratorFault", StringComparison.OrdinalIgnoreCase));
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Computes per-split file names ("base.p1.ext" / "base.p2.ext") for a file name.
        /// The pattern "(.*?)(\.p[0-9]+)*$" is applied to the name WITHOUT its extension, so dots
        /// in host names and the extension are not taken for split suffixes.
        /// </summary>
        private static (string P1, string P2) ComputeSplitFileNames(string filename)
        {
            // Only the file name part is used, so any directory in filename is dropped from both
            // results.
            string stem = Path.GetFileNameWithoutExtension(filename);
            string extension = Path.GetExtension(filename);
            // The lazy group and the trailing repeated ".pN" group together always cover the whole
            // stem when they match, so root plus splitSuffix equals the stem.
            var match = Regex.Match(stem, @"^(.*?)(\.p[0-9]+)*$");
            string root = match.Success ? match.Groups[1].Value : stem;
            // Example: "hosts.p1.xml" gives stem "hosts.p1", root "hosts" and suffix ".p1", so the
            // results are "hosts.p1.p1.xml" and "hosts.p1.p2.xml"; "data" with no extension gives
            // "data.p1" and "data.p2".
            string splitSuffix = match.Success ? stem[root.Length..] : string.Empty;
            string p1 = root + splitSuffix + ".p1" + extension;
            string p2 = root + splitSuffix + ".p2" + extension;
            return (p1, p2);
        }

        internal VmwarePerformanceTelemetry PerformanceTelemetry
        {
            // EnsureInitialized publishes a single instance even if several threads race, though
            // the factory may run more than once under such a race.
            get { return LazyInitializer.EnsureInitialized(ref _performanceTelemetry, () => new VmwarePerformanceTelemetry(_logger)); }
        }

        private void MarkPerformanceRequestScheduled(long scheduledTimestamp)
        {
            // A fresh box on each call means a box already read elsewhere is never overwritten by
            // a later schedule.
            _performanceScheduledAt.Value = new StrongBox<long>(scheduledTimestamp);
        }

        /// <summary>
        /// Returns null, so that no timing happens, unless the request is a planned vSphere
        /// performance operation, or it goes to a vSAN endpoint while
        /// _vsanPerformanceCollectionActive is nonzero.
        /// </summary>
        private VmwarePerfShape? DescribePerformanceRequest(string reqName, string xmlString, int metricCount, bool isVmwarePerfOp, bool isVsanEndpoint)
        {
            // Start timing only for planned performance requests.
            if (!isVmwarePerfOp && (!isVsanEndpoint || Volatile.Read(ref _vsanPerformanceCollectionActive) == 0)) return null;
            return VmwarePerformanceTelemetry.Describe(SafeVmwareDiagnosticToken(reqName, 40), xmlString, metricCount);
        }

        /// <summary>
        /// The recorded attempt number is the larger of this attempt and
        /// _performanceCallerAttempt.Value; for example, attempt 1 with a caller attempt of 3 is
        /// recorded as 3.
        /// </summary>
        private VmwarePerfAttempt? BeginPerformanceAttempt(VmwarePerfShape? shape, int metricCount, int attempt, bool authenticationRetry)
        {
            if (shape is not VmwarePerfShape plannedShape)
            {
                return null;
            }
            // TakePerformanceScheduledTimestamp clears the stored value, so only the first attempt
            // after scheduling carries the scheduled time; later retries pass 0.
            return PerformanceTelemetry.Begin(
                plannedShape,
                metricCount,
                Math.Max(attempt, _performanceCallerAttempt.Value),
                authenticationRetry,
                TakePerformanceScheduledTimestamp(),
                0);
        }

        /// <summary>
        /// With a null operation nothing is added to the planned counts, but a timestamp is still
        /// returned for the caller to store.
        /// </summary>
        private long SchedulePerformanceRequest(string? plannedOperation)
        {
            if (plannedOperation is not null)
            {
                PerformanceTelemetry.AddPlanned(plannedOperation, 1);
            }
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Undoes a success verdict when a response that passed classification later turns out to
        /// have an unusable body. The entry is removed first, so a second call on the same response
        /// does nothing.
        /// </summary>
        private void MarkPerformanceResponseInvalid(HttpResponseMessage response)
        {
            try
            {
                if (_validatedPerformanceAttempts.TryGetValue(response, out var attempt))
                {
                    _validatedPerformanceAttempts.Remove(response);
                    PerformanceTelemetry.Reclassify(attempt, VmwarePerfOutcome.OtherError, "InvalidSoapResponse");
                }
            }
            catch (Exception)
            {
                // Diagnostics must never alter collection behavior.
            }
        }

        private long TakePerformanceScheduledTimestamp()
        {
            var cell = _performanceScheduledAt.Value;
            // Exchange with 0 takes the timestamp exactly once even under concurrent readers; the
            // result is 0 when nothing was stored or it was already taken.
            return cell is null ? 0 : Interlocked.Exchange(ref cell.Value, 0);
        }

        /// <summary>
        /// Checks are made in a fixed order: session expiry, then a vSAN failure, then parsed fault
        /// details, then the HTTP status. Example: an expired session with 401 gives AuthExpired
        /// and "Http401", while one with 200 gives "SoapNotAuthenticated".
        /// </summary>
        internal static (VmwarePerfOutcome Outcome, string? FaultCategory) ClassifyPerformanceResponse(HttpStatusCode status, bool sessionExpired, VmwareVsanFailure? vsanFailure, (string Type, string Code, string Reason)? faultDetails)
        {
            if (sessionExpired)
            {
                return (VmwarePerfOutcome.AuthExpired, status == HttpStatusCode.Unauthorized ? "Http401" : "SoapNotAuthenticated");
            }
            if (vsanFailure is not null)
            {
                string category = VmwareVsanSafeTelemetry.FaultType(vsanFailure.FaultType);
                return category switch
                {
                    "HttpError" => (VmwarePerfOutcome.HttpError, null),
                    "InvalidSoapResponse" => ((int)status is >= 200 and < 300 ? VmwarePerfOutcome.OtherError : VmwarePerfOutcome.HttpError, "InvalidSoapResponse"),
                    _ => (VmwarePerfOutcome.SoapFault, category + "/" + VmwareVsanSafeTelemetry.FaultCategory(vsanFailure))
                };
            }
            if (faultDetails is { } fault)
            {
                return (VmwarePerfOutcome.SoapFault, SafeVmwareFaultType(fault.Type) + "/" + ClassifySoapFaultReason(fault.Reason));
            }
            // With nothing else found, any 2xx status is Success and every other status is
            // HttpError with no category.
            return (int)status is >= 200 and < 300 ? (VmwarePerfOutcome.Success, null) : (VmwarePerfOutcome.HttpError, null);
        }

        /// <summary>
        /// Order matters: a cancellation counts as Cancelled only when the caller's token was
        /// cancelled; any other cancellation is a timeout. Its kind is PerAttempt when HttpClient
        /// wrapped a TimeoutException, Budget when budgeted, and CallerOrUnknown otherwise.
        /// </summary>
        internal static (VmwarePerfOutcome Outcome, VmwarePerfTimeoutKind TimeoutKind) ClassifyPerformanceException(Exception exception, bool callerCancelled, bool budgeted)
        {
            if (exception is OperationCanceledException && callerCancelled)
            {
                return (VmwarePerfOutcome.Cancelled, VmwarePerfTimeoutKind.None);
            }
            // A Polly timeout is reported as a resilience-pipeline timeout.
            if (exception is TimeoutRejectedException)
            {
                return (VmwarePerfOutcome.Timeout, VmwarePerfTimeoutKind.Resilience);
            }
            if (exception is OperationCanceledException operationCanceled)
            {
                return (VmwarePerfOutcome.Timeout, operationCanceled.InnerException is TimeoutException ? VmwarePerfTimeoutKind.PerAttempt : budgeted ? VmwarePerfTimeoutKind.Budget : VmwarePerfTimeoutKind.CallerOrUnknown);
            }
            if (exception is HttpRequestException http)
            {
                // An HttpRequestException that carries a status code means the server answered, so
                // it is an HTTP error; one without a status is a network error.
                if (http.StatusCode is not null)
                {
                    return (VmwarePerfOutcome.HttpError, VmwarePerfTimeoutKind.None);
                }
            }
            if (exception is HttpRequestException)
            {
                return (VmwarePerfOutcome.NetworkError, VmwarePerfTimeoutKind.None);
            }
            return (VmwarePerfOutcome.OtherError, VmwarePerfTimeoutKind.None);
        }

        /// <summary>
        /// Records the result of an attempt that got a response. Only Success attempts are kept
        /// against the response, so MarkPerformanceResponseInvalid can later downgrade them.
        /// </summary>
        private void CompletePerformanceAttempt(VmwarePerfAttempt? attempt, HttpResponseMessage response, bool sessionExpired, VmwareVsanFailure? vsanFailure, (string Type, string Code, string Reason)? faultDetails)
        {
            if (attempt is null)
            {
                return;
            }
            try
            {
                var (outcome, category) = ClassifyPerformanceResponse(response.StatusCode, sessionExpired, vsanFailure, faultDetails);
                // The status is passed as its numeric value; the timeout kind is None because a
                // response arrived.
                PerformanceTelemetry.Complete(attempt, outcome, (int)response.StatusCode, category, VmwarePerfTimeoutKind.None);
                if (outcome == VmwarePerfOutcome.Success)
                {
                    _validatedPerformanceAttempts.AddOrUpdate(response, attempt);
                }
            }
            catch (Exception)
            {
                // Diagnostics must never alter collection behavior.
            }
        }

        /// <summary>
        /// Records an attempt that ended in an exception; the exception type name goes through
        /// SafeVmwareDiagnosticToken with a limit of 64. The method returns false on every path.
        /// </summary>
        private bool ObservePerformanceAttemptFailure(VmwarePerfAttempt? attempt, Exception exception, CancellationToken cancellationToken, bool budgeted)
        {
            if (attempt is null)
            {
                return false;
            }
            try
            {
                var (outcome, timeoutKind) = ClassifyPerformanceException(exception, cancellationToken.IsCancellationRequested, budgeted);
                // A status is recorded only when the exception is an HttpRequestException that
                // carries one; otherwise it is null.
                int? status = exception is HttpRequestException { StatusCode: HttpStatusCode value } ? (int)value : null;
                PerformanceTelemetry.Complete(attempt, outcome, status, SafeVmwareDiagnosticToken(exception.GetType().Name, 64), timeoutKind);
            }
            catch (Exception)
            {
                // Diagnostics must never alter collection behavior.
            }
            return false;
        }

        /// <summary>
        /// Stops telemetry, builds the report with the scan id in "D" format and the assembly
        /// version, and writes it as indented JSON. A null report means no file is written and no
        /// summary is logged. Any failure is logged by exception type only, and the scan result is
        /// left as it is.
        /// </summary>
        private async Task WritePerformanceTelemetryAsync(string directory, ScanResult result)
        {
            try
            {
                var telemetry = PerformanceTelemetry;
                telemetry.Stop();
                var report = telemetry.BuildReport(result.Id.ToString("D"), typeof(VMware).Assembly.GetName().Version?.ToString());
                if (report is null)
                {
                    return;
                }

                telemetry.LogSummary();
                // The report goes to a temporary file first and is then moved over the final name,
                // so a reader never sees a half-written report.
                string temporary = Path.Combine(directory, PerformanceTelemetryFilename + ".evidence.tmp");
                try
                {
                    // FileShare.None keeps other processes from opening the temporary file while
                    // it is being written.
                    await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await JsonSerializer.SerializeAsync(stream, report, new JsonSerializerOptions { WriteIndented = true }).ConfigureAwait(false);
                    }
                    File.Move(temporary, Path.Combine(directory, PerformanceTelemetryFilename), overwrite: true);
                }
                finally
                {
                    try
                    {
                        // After a successful move the temporary file no longer exists, and
                        // File.Delete does not throw for a missing file; this removes leftovers
                        // after a failed write.
                        File.Delete(temporary);
                    }
                    catch (Exception)
                    {
                        // Best-effort cleanup of a private temporary file.
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    "VMware: Could not write {Filename}: {ErrorType}. Collected data is retained.",
                    PerformanceTelemetryFilename,
                    exception.GetType().Name);
            }
        }

        /// <summary>Optional proxy route used for tests.</summary>
        internal IWebProxy? RouteProxyForTesting { get; set; }

        /// <summary>
        /// Decides whether a failed direct connectivity pre-check is final: it is only when no proxy
        /// applies to the endpoint and the proxy lookup succeeded. Otherwise the first request is tried.
        /// </summary>
        internal async Task<bool> DirectPreCheckFailureIsFinalAsync(Uri endpoint, CancellationToken cancellationToken)
        {
            VMwareRoute route = await VMwarePreSignIn.DescribeRouteAsync(endpoint, RouteProxyForTesting, cancellationToken).ConfigureAwait(false);
            // A failure is final only when the request did not use a proxy and the proxy lookup
            // reported "ok"; any proxy use or failed lookup leaves the first request to be tried.
            if (!route.ViaProxy && route.Lookup == "ok")
            {
                return true;
            }
            _logger.LogInformation(
                "VMware: The direct connectivity pre-check failed, but a proxy may apply to the address; trying the first request. Port={Port} ViaProxy={ViaProxy} ProxyLookup={ProxyLookup} ProxyHost={ProxyHost} ProxyPort={ProxyPort}",
                endpoint.Port, route.ViaProxy, route.Lookup, VMwarePreSignIn.DescribeHost(route.Proxy?.Host), route.Proxy?.Port);
            return false;
        }

        /// <summary>
        /// Appends, on a new line, the browser check message with the manual URL for the endpoint.
        /// </summary>
        internal static string PreCheckFailureMessage(string connectivityMessage, Uri endpoint)
            => connectivityMessage + Environment.NewLine + Core.UI.UiMessages.VcenterBrowserCheck(VMwarePreSignIn.BrowserUrl(endpoint));

        /// <summary>
        /// Makes the first ServiceInstance request. If a proxied request failed, it retries once on
        /// a direct route. After a failure it runs a connectivity probe, classifies the failure,
        /// writes the message into scanResult, logs and saves a summary. The result is returned in
        /// every case; failure shows up as a non-empty ScanMessage.
        /// </summary>
        internal async Task<FirstContactResult> ContactEndpointBeforeSignInAsync(ScanResult scanResult, HttpClient client, SessionConfig sessionConfig, string directoryPath, CancellationToken cancellationToken)
        {
            var endpoint = new Uri(sessionConfig.Url);
            VMwareRoute route = await VMwarePreSignIn.DescribeRouteAsync(endpoint, RouteProxyForTesting, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "VMware: Route to endpoint. Scheme={Scheme} Port={Port} ViaProxy={ViaProxy} ProxyHost={ProxyHost} ProxyPort={ProxyPort} ProxyBypassed={ProxyBypassed} ProxyLookup={ProxyLookup} ProxyLookupMs={ProxyLookupMs}",
                endpoint.Scheme, endpoint.Port, route.ViaProxy, VMwarePreSignIn.DescribeHost(route.Proxy?.Host), route.Proxy?.Port, route.Bypassed, route.Lookup, route.LookupMs);
            var stopwatch = Stopwatch.StartNew();
            // RetrieveServiceInstance reports its exception through this box instead of throwing,
            // so both the exception and the scan message can be checked afterwards.
            var failure = new StrongBox<Exception?>();
            (scanResult, string serverType, Version? version) = await RetrieveServiceInstance(scanResult, client, sessionConfig, directoryPath, silent: false, cancellationToken, route.ViaProxy, failure).ConfigureAwait(false);

            // Success means no exception and no scan message; the probe is not run in that case.
            if (failure.Value is null && string.IsNullOrEmpty(scanResult.ScanMessage))
            {
                return new FirstContactResult(scanResult, serverType, version, PrecheckFailureIsFinal: false);
            }
            Exception? lastFailure = failure.Value;
            // The reported attempt count starts at 1 for a proxied route and 2 for a direct one,
            // and grows by one if the direct retry is made.
            int attempts = route.ViaProxy ? 1 : 2;
            bool proxyAndDirectFailed = false;

            var notVcenterAnswer = string.Equals(scanResult.ScanMessage, Core.UI.UiMessages.VcenterNotVcenterApi, StringComparison.Ordinal);

            // Since && binds before ||, a retry happens via proxy either on an exception that is
            // not a certificate rejection, or on no exception with a not-vCenter answer.
            // Certificate rejections never trigger the retry.
            if (route.ViaProxy && (lastFailure is not null && !VMwarePreSignIn.IsCertificateRejection(lastFailure) || lastFailure is null && notVcenterAnswer))
            {
                // UseDirectRoute may return null, in which case no retry is made; the handle is
                // disposed when the block ends.
                using (IDisposable? directRoute = _httpResolver.UseDirectRoute("Vmware"))
                {
                    if (directRoute is not null)
                    {
                        _logger.LogWarning(
                            "VMware: The request through the system proxy failed; retrying once directly. ProxyHost={ProxyHost} ElapsedMs={ElapsedMs} ExceptionChain={ExceptionChain}",
                            VMwarePreSignIn.DescribeHost(route.Proxy?.Host), stopwatch.ElapsedMilliseconds,
                            lastFailure is null ? "not-vcenter-answer" : VMwarePreSignIn.FormatExceptionChain(lastFailure, endpoint.Host));
                        HttpClient directClient = _httpResolver.Get("Vmware");
                        // Both failure signals are cleared so the direct attempt's result is not
                        // mixed with the proxied one.
                        scanResult.ScanMessage = null;
                        failure.Value = null;
                        attempts++;
                        (scanResult, serverType, version) = await RetrieveServiceInstance(scanResult, directClient, sessionConfig, directoryPath, silent: false, cancellationToken, true, failure).ConfigureAwait(false);
                        bool worked = failure.Value is null && string.IsNullOrEmpty(scanResult.ScanMessage);
                        _logger.LogWarning(
                            "VMware: Direct route after the proxy route failed. DirectWorked={DirectWorked} ElapsedMs={ElapsedMs}",
                            worked, stopwatch.ElapsedMilliseconds);
                        if (worked)
                        {
                            // A working direct route ends the method here, before any probe runs.
                            return new FirstContactResult(scanResult, serverType, version, true);
                        }
                        lastFailure = failure.Value;
                        // This is true only when the direct attempt also threw; a direct attempt
                        // that returned only a scan message leaves it false.
                        proxyAndDirectFailed = lastFailure is not null;
                    }
                }
            }

            // The probe runs after every failed path, whether or not the direct retry was made.
            VMwareEndpointProbe probe = await VMwarePreSignIn.ProbeAsync(endpoint, route, ConnectivityCheckBudgetForTesting, cancellationToken).ConfigureAwait(false);
            // An exception is classified together with the probe. Without one, only the
            // not-vCenter message maps to NotVcenterApi; any other message gives null, which is
            // logged as "AnswerNotUsable".
            VMwarePreSignInFailure? failure_ = lastFailure is not null
                ? VMwarePreSignIn.Classify(lastFailure, proxyAndDirectFailed, probe)
                : string.Equals(scanResult.ScanMessage, Core.UI.UiMessages.VcenterNotVcenterApi, StringComparison.Ordinal) ? VMwarePreSignInFailure.NotVcenterApi : null;
            string classification = failure_?.ToString() ?? "AnswerNotUsable";
            // ScanMessage is replaced only when a classification exists; otherwise the message
            // from RetrieveServiceInstance stays.
            if (failure_ is VMwarePreSignInFailure realFailure)
            {
                scanResult.ScanMessage = VMwarePreSignIn.MessageWithBrowserCheck(realFailure, endpoint);
            }
            string summary = failure_ is VMwarePreSignInFailure other
                ? VMwarePreSignIn.Summarize(other, route, probe, attempts, stopwatch.ElapsedMilliseconds)
                : VMwarePreSignIn.Summarize(null, route, probe, attempts, stopwatch.ElapsedMilliseconds);
            LogConnectivityCheck(endpoint, route, probe);


            _logger.LogError(
                "VMware: Pre-sign-in failure. Classification={Classification} Attempts={Attempts} ElapsedMs={ElapsedMs} Summary={Summary} ExceptionChain={ExceptionChain}",
                classification, attempts, stopwatch.ElapsedMilliseconds, summary, VMwarePreSignIn.FormatExceptionChain(lastFailure, endpoint.Host));
            // The saved summary uses the same classification, summary, attempt count and elapsed
            // time as the error log just above.
            await TryWriteConnectivitySummaryAsync(directoryPath, endpoint, route, probe, classification, summary, attempts, stopwatch.ElapsedMilliseconds, lastFailure).ConfigureAwait(false);
            // Failures end here with the message carried in scanResult and PrecheckFailureIsFinal
            // false.
            return new FirstContactResult(scanResult, serverType, version, PrecheckFailureIsFinal: false);
        }

        /// <summary>
        /// Logs the probe as one warning for DNS and ping, one per probed port, one for TLS and the
        /// certificate, and one per HTTP probe. Host names are passed through DescribeHost.
        /// </summary>
        private void LogConnectivityCheck(Uri endpoint, VMwareRoute route, VMwareEndpointProbe probe)
        {
            _logger.LogWarning(
                "VMware: Connectivity check. Host={Host} Scheme={Scheme} Port={Port} ViaProxy={ViaProxy} ProxyHost={ProxyHost} ProxyBypassed={ProxyBypassed} AddressCount={AddressCount} AddressFamily={AddressFamily} DnsMs={DnsMs} DnsError={DnsError} PingAnswered={PingAnswered} PingMs={PingMs} CheckMs={CheckMs}",
                VMwarePreSignIn.DescribeHost(endpoint.Host), endpoint.Scheme, endpoint.Port, route.ViaProxy, VMwarePreSignIn.DescribeHost(route.Proxy?.Host), route.Bypassed,
                probe.AddressCount, probe.AddressFamily, probe.DnsMs, probe.DnsError, probe.PingAnswered, probe.PingMs, probe.ElapsedMs);
            foreach (VMwarePortProbe port in probe.Ports)
            {
                _logger.LogWarning("VMware: Connectivity check port. Port={Port} Role={Role} State={State} Ms={Ms}", port.Port, port.Role, port.State, port.Ms);
            }
            _logger.LogWarning(
                "VMware: Connectivity check TLS. Completed={TlsCompleted} Protocol={TlsProtocol} Ms={TlsMs} Error={TlsError} CertificateSubject={CertificateSubject} SelfSigned={SelfSigned} NotBeforeUtc={NotBeforeUtc} NotAfterUtc={NotAfterUtc} NameMatches={NameMatches}",
                probe.TlsCompleted, probe.TlsProtocol, probe.TlsMs, probe.TlsError, probe.Certificate?.Subject, probe.Certificate?.SelfSigned, probe.Certificate?.NotBeforeUtc, probe.Certificate?.NotAfterUtc, probe.Certificate?.NameMatches);
            foreach (VMwareHttpProbe probeResult in probe.Http)
            {
                _logger.LogWarning(
                    "VMware: Connectivity check HTTP. Route={Route} Path={Path} Status={Status} Server={Server} Kind={Kind} Product={Product} Version={Version} Ms={Ms} Error={Error}",
                    probeResult.Route, probeResult.Path, probeResult.Status, probeResult.Server, probeResult.Kind, probeResult.Product, probeResult.Version, probeResult.Ms, probeResult.Error);
            }
        }

        /// <summary>
        /// Returns without writing when no directory is given. The directory is created if it is
        /// missing, and the file is written as UTF-8 without a byte-order mark. Errors are logged
        /// by exception type and never passed to the caller.
        /// </summary>
        private async Task TryWriteConnectivitySummaryAsync(string? directoryPath, Uri endpoint, VMwareRoute route, VMwareEndpointProbe probe, string classification, string summary, int attempts, long elapsedMs, Exception? failure)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(directoryPath);
                var payload = new
                {
                    SchemaVersion = 1,
                    CreatedUtc = DateTime.UtcNow,
                    Host = endpoint.Host,
                    Port = endpoint.Port,
                    Classification = classification,
                    Summary = summary,
                    Attempts = attempts,
                    ElapsedMs = elapsedMs,
                    ExceptionChain = VMwarePreSignIn.FormatExceptionChain(failure, endpoint.Host),
                    Route = new
                    {
                        route.ViaProxy,
                        ProxyHost = VMwarePreSignIn.DescribeHost(route.Proxy?.Host),
                        ProxyPort = route.Proxy?.Port,
                        route.Bypassed,
                        route.Lookup,
                        route.LookupMs,
                    },
                    Probe = probe,
                    ManualUrl = VMwarePreSignIn.BrowserUrl(endpoint),
                };
                // CancellationToken.None means the summary is still written even after the
                // caller's token is cancelled.
                await File.WriteAllTextAsync(Path.Join(directoryPath, ConnectivitySummaryFileName), JsonSerializer.Serialize(payload, ConnectivityJsonOptions), new UTF8Encoding(false), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning("VMware: Connectivity summary could not be saved. ExceptionType={ExceptionType}", exception.GetType().Name);
            }
        }

        /// <summary>
        /// True when the limited or enhanced scan profile is active but no counter ids were found
        /// for it.
        /// </summary>
        internal bool ActivePerformanceProfileUnresolved =>
            (_limitedScanActive && _limitedCounterIds.Count == 0) ||
            (_enhancedScanActive && _enhancedCounterIds.Count == 0);

        /// <summary>
        /// Parses the XML response from a PerformanceManager QueryAvailablePerfMetric operation
        /// and builds a dictionary mapping the sampling interval (in seconds) of each PerfInterval
        /// element to the corresponding level.
        /// </summary>
        /// <param name="xmlString">The XML string obtained from the "QueryAvailablePerfMetric" operation. Expected to contain
        /// one or more "PerfInterval" elements.</param>
        /// <returns>A <see cref="ConcurrentDictionary{TKey, TValue}"/> where each key is the interval duration (as an integer) and the
        /// value is the corresponding level (as an integer).</returns>
        /// <remarks>This method expects the XML nodes to belong to the namespace "urn:vim25" without a prefix.
        /// PerfInterval elements without a parsable sampling period and level are ignored.</remarks>
        public ConcurrentDictionary<int, int> GetIntervalAndLevelPairs(string xmlString)
        {
            var outDict = new ConcurrentDictionary<int, int>();


            XDocument doc;
            try
            {
                // StripWsuHeaders runs before parsing; a parse failure logs the position and a
                // masked snippet, then throws VMwareParseException carrying that snippet.
                doc = XDocument.Parse(XmlHelper.StripWsuHeaders(xmlString));
            }
            catch (XmlException ex)
            {
                _logger.LogErrorSafe(ex, "VMware: XML parse error in GetIntervalAndLevelPairs at line {Line}, pos {Pos}", ex.LineNumber, ex.LinePosition);
                string sanitized = XmlHelper.MaskSensitiveXml(xmlString);
                // The masked text is cut to 600 characters plus "..." so logs and the exception
                // stay bounded.
                if (sanitized.Length > 600) sanitized = sanitized[..600] + "...";
                _logger.LogDebugSafe("VMware: Partial SOAP (sanitized): {Snippet}", sanitized);
                throw new VMwareParseException("Failed to parse XML response during GetIntervalAndLevelPairs.", ex, sanitized);
            }

            XNamespace vim = Namespace;
            foreach (var el in doc.Descendants(vim + "PerfInterval"))
            {
                // Without the "urn:vim25" namespace, the nodes are not found
                var samplingPeriodElem = el.Element(vim + "samplingPeriod");
                var levelElem = el.Element(vim + "level");

                if (samplingPeriodElem != null && levelElem != null &&
                    int.TryParse(samplingPeriodElem.Value, out var intervalValue) &&
                    int.TryParse(levelElem.Value, out var levelValue))
                {
                    // TryAdd keeps the first level for a repeated sampling period; for example,
                    // two intervals of 300 with levels 2 and 3 give 300 → 2.
                    outDict.TryAdd(intervalValue, levelValue);
                }
            }

            return outDict;
        }
    }
}
