/*
 * Runs opt-in diagnostic probes against a vCenter SOAP endpoint and turns QueryPerf and
 * counter-info replies into small summaries. The scan-start probes log the collector's time zone,
 * the server clock skew and the outcome of a RetrieveServiceContent request sent with and without
 * a WS-Security header. The vSAN window probe re-requests a multi-hour history for up to
 * MaximumVsanWindowProbeClusters DOM-client clusters and compares it with hourly files already on
 * disk, logging only sizes and counts. UpdatePerformanceDataJson adds one summary per reply to a
 * shared bag and counts replies in two Interlocked counters, which LogEmptyQueryPerfSummary reads
 * and resets. WritePerformanceDataToFile then merges the bag by entity type and interval, writes
 * PerformanceInterval.json and empties the bag.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Collections.Concurrent;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Exceptions;
using System.IO;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Logging;
using TeldeVia.DataCollection.Models.Compute;

#nullable enable

namespace TeldeVia.DataCollection.Compute
{
    using File = System.IO.File;
    public partial class VMware : IDisposable, IAsyncDisposable
    {
        // Reads a probe response with a hard cap while streaming (so a lying
        // Content-Length cannot balloon memory) and decodes with the declared
        // charset (or UTF-8) rather than assuming it. Over-cap bodies report
        // their total size without returning the body.
        private static async Task<(string? Text, long Total)> ReadBoundedProbeResponseAsync(
            HttpContent content, long maxBytes, CancellationToken cancellationToken)
        {
            // The caller keeps ownership of the HttpContent; only the stream opened from it is
            // disposed here.
            await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81_920];
            long total = 0;
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The running total is updated before the cap check, so the chunk that crosses the
                // cap is never buffered. Example: with maxBytes 100,000 and two full 81,920-byte
                // reads, the second read makes the total 163,840, and the method returns (null,
                // 163840) with only the first chunk buffered. The returned total is therefore the
                // count up to the crossing chunk, not the full body length.
                total += read;
                if (total > maxBytes)
                    return (null, total);
                buffer.Write(chunk, 0, read);
            }

            // A charset sent in quotes, such as "utf-8" with its quote marks, is trimmed before
            // lookup. A name that Encoding.GetEncoding rejects leaves UTF-8 in place.
            var encoding = Encoding.UTF8;
            try
            {
                string? declared = content.Headers.ContentType?.CharSet;
                if (!string.IsNullOrEmpty(declared))
                    encoding = Encoding.GetEncoding(declared.Trim('"'));
            }
            catch (ArgumentException)
            {
                // Unknown/invalid charset: fall back to UTF-8 (already assigned).
            }

            // The buffer is rewound because the writes left the position at the end. A byte-order
            // mark in the body takes precedence over the declared charset.
            buffer.Position = 0;
            using var reader = new StreamReader(buffer, encoding, detectEncodingFromByteOrderMarks: true);
            string text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            return (text, total);
        }

        // The unauthenticated SOAP used for clock and header-variant checks.
        internal static string CurrentTimeProbeRequest =>
            "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
            "<soapenv:Body><CurrentTime xmlns=\"urn:vim25\">" +
            "<_this type=\"ServiceInstance\">ServiceInstance</_this>" +
            "</CurrentTime></soapenv:Body></soapenv:Envelope>";

        /// <summary>
        /// Builds a RetrieveServiceContent envelope in one of two shapes, used as the two variants
        /// of the header-less canary. The plain form names urn:vim25 directly. The other form adds
        /// an empty Security header marked mustUnderstand and tags the Body with a wsu:Id, using
        /// the Namespace and WsuNamespaceUri members.
        /// </summary>
        internal static string ServiceContentProbeRequest(bool withSecurityHeader)
        {
            if (!withSecurityHeader)
            {
                return
                    "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                    "<s:Body><RetrieveServiceContent xmlns=\"urn:vim25\">" +
                    "<_this type=\"ServiceInstance\">ServiceInstance</_this>" +
                    "</RetrieveServiceContent></s:Body></s:Envelope>";
            }

            // A fresh GUID is drawn on each call, so two header-bearing requests never share a
            // body Id.
            string bodyId = "Id-" + Guid.NewGuid().ToString("D");
            return
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:wsu=\"" + WsuNamespaceUri + "\">" +
                "<s:Header><Security s:mustUnderstand=\"1\" " +
                "xmlns=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">" +
                "</Security></s:Header>" +
                "<s:Body wsu:Id=\"" + bodyId + "\"><RetrieveServiceContent xmlns=\"" + Namespace +
                "\"><_this type=\"ServiceInstance\">ServiceInstance</_this>" +
                "</RetrieveServiceContent></s:Body></s:Envelope>";
        }

        // Opt-in diagnostics run at scan start: the host clock and the
        // header-less canary. Bounded, best-effort, and off unless the operator
        // asks. They get their own budget rather than sharing the scan's.
        internal async Task RunScanStartDiagnosticProbesAsync(HttpClient client, SessionConfig sessionConfig, CancellationToken cancellationToken)
        {
            // Anything thrown here, including from SendDiagnosticProbeAsync or logging, is caught
            // below and logged at debug level, so the scan continues.
            try
            {
                if (!DiagnosticProbes.EnvironmentSnapshot && !DiagnosticProbes.HeaderlessCanary)
                    return;

                // Linked source: the probes stop when the scan is cancelled or when
                // DiagnosticProbeTimeout has passed since this point, whichever comes first. The
                // environment probe and both canary variants draw on this single budget.
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                budget.CancelAfter(DiagnosticProbeTimeout);

                if (DiagnosticProbes.EnvironmentSnapshot)
                    await ProbeEnvironmentAsync(client, sessionConfig.Url, cancellationToken, budget.Token).ConfigureAwait(false);

                // Both variants use a deliberately generic operation, so no
                // credential is sent.
                if (DiagnosticProbes.HeaderlessCanary)
                {
                    // The header-bearing variant runs first. Only cancellation of the scan token
                    // is checked between variants; an expired budget is left to the probe call,
                    // which receives both tokens.
                    foreach (bool withHeader in new[] { true, false })
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        VmwareProbeResult outcome = await SendDiagnosticProbeAsync(
                            client, sessionConfig.Url, ServiceContentProbeRequest(withHeader),
                            DiagnosticProbeTimeout, cancellationToken, budget.Token).ConfigureAwait(false);
                        // Only the variant label and the probe's outcome fields are logged; the
                        // response body is not.
                        _logger.LogInformationSafe(
                            "VMware: Header-less canary. Endpoint=sdk Operation=RetrieveServiceContent " +
                            "Variant={Variant} Outcome={Outcome} HttpStatus={HttpStatus} FaultType={FaultType} " +
                            "LatencyMs={LatencyMs:F0} ResponseBytes={ResponseBytes} ResponseContainsWsu={ResponseContainsWsu} " +
                            "ScanId={ScanId}",
                            withHeader ? "with-security-header" : "without-security-header",
                            outcome.Outcome, outcome.HttpStatus, outcome.FaultType,
                            outcome.ElapsedMs, outcome.ResponseBytes, outcome.ContainsWsu, _vmwareDiagnosticScanId);
                    }
                }
            }
            catch (Exception ex)
            {
                // The probes are diagnostics and must never affect collection,
                // including method-access failures raised before any probe body
                // can catch its own exception.
                _logger.LogDebug(
                    "VMware: Scan-start diagnostic probes skipped. ExceptionType={ExceptionType} ScanId={ScanId}",
                    ex.GetType().Name, _vmwareDiagnosticScanId);
            }
        }

        // The vCenter clock, read without authentication, reduced to a skew and
        // discarded on the spot.
        private async Task ProbeEnvironmentAsync(
            HttpClient client, string url, CancellationToken cancellationToken, CancellationToken budget)
        {
            // The time zone and UTC offset are captured from the local machine. The offset is
            // evaluated at the probe start, so a daylight-saving change during the probe does not
            // change the logged value.
            TimeZoneInfo zone = TimeZoneInfo.Local;
            DateTime roundTripStart = DateTime.UtcNow;
            // The round trip is timed around the probe call so the server time can be compared
            // with the midpoint below.
            VmwareProbeResult clock = await SendDiagnosticProbeAsync(
                client, url, CurrentTimeProbeRequest,
                DiagnosticProbeTimeout, cancellationToken, budget).ConfigureAwait(false);
            DateTime roundTripEnd = DateTime.UtcNow;

            // Stays null when the probe outcome is not "ok" or the reply carries no parseable
            // time. ServerTimeAvailable is then logged as false.
            double? serverSkew = null;
            // Never serialize the returned value or whole SOAP body.
            if (clock.Outcome == "ok" && TryReadCurrentTime(clock.Body, out DateTimeOffset serverTime))
            {
                // Midpoint of the round trip, so half the network latency does not
                // read as clock skew.
                DateTime midpoint = roundTripStart + (roundTripEnd - roundTripStart) / 2;
                // Positive means the server clock is ahead of the collector. Example: with a 200
                // ms round trip, the midpoint is 100 ms after the start; a server time 5.26 s
                // after that midpoint gives 5.26, rounded to one decimal as 5.3.
                serverSkew = Math.Round((serverTime.UtcDateTime - midpoint).TotalSeconds, 1);
            }

            _logger.LogInformationSafe(
                "VMware: Environment snapshot. CollectorTimeZoneId={CollectorTimeZoneId} " +
                "CollectorUtcOffsetMinutes={CollectorUtcOffsetMinutes} " +
                "CollectorIsDaylightSaving={CollectorIsDaylightSaving} " +
                "ServerTimeOutcome={ServerTimeOutcome} ServerTimeAvailable={ServerTimeAvailable} " +
                "ServerSkewSeconds={ServerSkewSeconds} " +
                "RoundTripMs={RoundTripMs:F0} ScanId={ScanId}",
                CollectorTimeZoneToken(zone.Id),
                (int)zone.GetUtcOffset(roundTripStart).TotalMinutes,
                zone.IsDaylightSavingTime(roundTripStart),
                clock.Outcome, serverSkew.HasValue, serverSkew,
                clock.ElapsedMs, _vmwareDiagnosticScanId);
        }

        // Replaces spaces and slashes in a time-zone identifier and bounds it
        // as a diagnostic token.
        internal static string CollectorTimeZoneToken(string? zoneId)
        {
            // Example: "America/New_York" becomes "America:New_York" before it is passed to
            // SafeVmwareDiagnosticToken with a length of 64. A null id stays null through the
            // null-conditional calls.
            return SafeVmwareDiagnosticToken(zoneId?.Replace(' ', '_').Replace('/', ':'), 64);
        }

        // Extracts the CurrentTime value, or returns false for a missing,
        // oversized (over 64 KiB) or non-datetime body. DTDs are prohibited
        // and no external resolver is used.
        internal static bool TryReadCurrentTime(string? soap, out DateTimeOffset value)
        {
            value = default;
            // The 65,536 limit is measured in characters, not bytes.
            if (string.IsNullOrEmpty(soap) || soap.Length > 65_536)
                return false;
            try
            {
                using var stringReader = new StringReader(soap);
                // DTDs are rejected with an XmlException, which the catch below turns into false.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using var xmlReader = XmlReader.Create(stringReader, settings);
                var document = XDocument.Load(xmlReader);
                // Takes the first element whose local name is returnval at any depth, whatever its
                // namespace. If none is found, null reaches TryParse, which returns false.
                string? returnValue = document.Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "returnval")?.Value;
                // A value without an offset is read as UTC, and any offset is converted to UTC, so
                // the skew arithmetic compares UTC with UTC.
                return DateTimeOffset.TryParse(
                    returnValue,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out value);
            }
            catch (XmlException)
            {
                return false;
            }
        }

        // Re-runs the bounded vSAN history window for at most two DOM-client
        // clusters and retains timings and shape metrics rather than the
        // retrieved samples.
        internal async Task RunVsanWindowProbesAsync(
            HttpClient client,
            SessionConfig vsanSessionConfig,
            ServerConfig serverConfig,
            IEnumerable<(string Id, string Name, bool DomClient)> clusters,
            string vsanDirectoryPath,
            DateTime windowEndUtc,
            CancellationToken cancellationToken)
        {
            // Returns before any I/O unless the VsanWindowProbe switch is on.
            if (!DiagnosticProbes.VsanWindowProbe)
                return;

            try
            {
                // Skipped once vSAN performance collection stopped after an
                // authentication failure.
                if (IsAuthenticationFailedBatchStopped(true))
                {
                    _logger.LogInformationSafe(
                        "VMware: vSAN window probe skipped. Endpoint=vSAN Reason=VsanPerformanceStoppedAfterAuthenticationFailure " +
                        "ScanId={ScanId}", _vmwareDiagnosticScanId);
                    return;
                }

                // The ordinal counts every DOM-client cluster seen, including those skipped for a
                // missing file. It is therefore the cluster's position among DOM-client clusters,
                // not among the clusters probed.
                int ordinal = 0;
                int probed = 0;
                foreach (var (clusterId, _, domClient) in clusters)
                {
                    if (!domClient)
                        continue;
                    ordinal++;
                    // The limit is checked before the file check, so only clusters that were
                    // actually probed count toward MaximumVsanWindowProbeClusters. Cancellation of
                    // the scan ends the whole loop.
                    if (probed >= MaximumVsanWindowProbeClusters || cancellationToken.IsCancellationRequested)
                        return;
                    // A cluster is probed only if its first hourly cluster-domclient file exists.
                    // That file is the evidence that normal collection reached this cluster.
                    if (!File.Exists(Path.Combine(vsanDirectoryPath, $"cluster-domclient_{clusterId}_1_1.xml")))
                        continue;
                    probed++;

                    // The cluster family first; the host family only when the
                    // cluster reply was small enough.
                    using var clusterBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // One timeout covers both families of a cluster. Time used by the cluster
                    // request reduces what is left for the host request, and the source is
                    // disposed at the end of each iteration.
                    clusterBudget.CancelAfter(VsanWindowProbeTimeout);
                    VmwareProbeResult cluster = await ProbeVsanWindowAsync(
                        client, vsanSessionConfig, serverConfig, clusterId, ordinal, "cluster-domclient",
                        vsanDirectoryPath, windowEndUtc, cancellationToken, clusterBudget.Token).ConfigureAwait(false);
                    // The host family runs only after an "ok" cluster reply no larger than
                    // VsanWindowProbeHostFamilyMaxBytes, and only when the first hourly
                    // host-domclient file exists.
                    if (cluster.Outcome == "ok"
                        && cluster.ResponseBytes <= VsanWindowProbeHostFamilyMaxBytes
                        && File.Exists(Path.Combine(vsanDirectoryPath, $"host-domclient_{clusterId}_1_1.xml")))
                    {
                        await ProbeVsanWindowAsync(
                            client, vsanSessionConfig, serverConfig, clusterId, ordinal, "host-domclient",
                            vsanDirectoryPath, windowEndUtc, cancellationToken, clusterBudget.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any cluster end the probe for all remaining clusters and are
                // logged at debug level only.
                _logger.LogDebug(
                    "VMware: vSAN window probe skipped. ExceptionType={ExceptionType} ScanId={ScanId}",
                    ex.GetType().Name, _vmwareDiagnosticScanId);
            }
        }

        // Returns only timings, statuses, sizes and shape counts. The response
        // body is deliberately not logged or persisted.
        private async Task<VmwareProbeResult> ProbeVsanWindowAsync(
            HttpClient client,
            SessionConfig vsanSessionConfig,
            ServerConfig serverConfig,
            string clusterId,
            int ordinal,
            string family,
            string vsanDirectoryPath,
            DateTime windowEndUtc,
            CancellationToken cancellationToken,
            CancellationToken clusterBudget)
        {
            // The window is VsanWindowProbeHours long and ends at windowEndUtc. Both bounds are
            // sent in the round-trip "o" format.
            DateTime startUtc = windowEndUtc.AddHours(-VsanWindowProbeHours);
            string request = returnXMLrequest(
                VMwareXMLRequests.requestVsanPerformanceEntity, vsanSessionConfig, serverConfig, string.Empty,
                0, null, clusterId, family,
                startUtc.ToString("o"), windowEndUtc.ToString("o"));
            // Sent with the scan token and the per-cluster budget, so either one can cut the
            // request short.
            VmwareProbeResult result = await SendDiagnosticProbeAsync(
                client, vsanSessionConfig.Url, request,
                VsanWindowProbeTimeout, cancellationToken, clusterBudget).ConfigureAwait(false);

            (int samples, int entities) = result.Outcome == "ok"
                ? CountVsanSamples(result.Body)
                : (0, 0);
            // The hourly responses already saved for this family and cluster,
            // counted the same way.
            int hourly = 0, hourlySamples = 0;
            // Sizes and samples are totalled across the hourly files. The shared set makes
            // HourlyEntities a count of distinct ids across all of them, not a sum per file.
            long hourlyBytes = 0;
            var hourlyEntities = new HashSet<string>(StringComparer.Ordinal);
            for (int window = 1; window <= VsanWindowProbeHours; window++)
            {
                // The hourly files are named family_clusterId_window_1.xml, with the window
                // running from 1 to VsanWindowProbeHours. Missing files and files over 32 MiB
                // (33,554,432 bytes) are skipped and left out of every hourly total.
                var file = new FileInfo(Path.Combine(vsanDirectoryPath, $"{family}_{clusterId}_{window}_1.xml"));
                if (!file.Exists || file.Length > 33_554_432)
                    continue;
                hourly++;
                hourlyBytes += file.Length;
                // The whole file is read into memory. The 32 MiB check above bounds how large that
                // read can be.
                string body = await File.ReadAllTextAsync(file.FullName, cancellationToken).ConfigureAwait(false);
                (int bandSamples, _) = CountVsanSamples(body, hourlyEntities);
                hourlySamples += bandSamples;
            }

            // Only counts, sizes, statuses and timings are logged. The cluster is identified by
            // its ordinal rather than its id.
            _logger.LogInformationSafe(
                "VMware: vSAN window probe. Endpoint=vSAN ClusterOrdinal={ClusterOrdinal} " +
                "EntityFamily={EntityFamily} WindowHours={WindowHours} WindowEndUtc={WindowEndUtc} Outcome={Outcome} " +
                "HttpStatus={HttpStatus} FaultType={FaultType} LatencyMs={LatencyMs:F0} ResponseBytes={ResponseBytes} " +
                "Samples={Samples} Entities={Entities} HourlyResponses={HourlyResponses} " +
                "HourlyBytes={HourlyBytes} HourlySamples={HourlySamples} HourlyEntities={HourlyEntities} " +
                "ScanId={ScanId}",
                ordinal, family,
                VsanWindowProbeHours, windowEndUtc.ToString("O", CultureInfo.InvariantCulture),
                result.Outcome, result.HttpStatus, result.FaultType, result.ElapsedMs, result.ResponseBytes,
                samples, entities, hourly, hourlyBytes, hourlySamples, hourlyEntities.Count,
                _vmwareDiagnosticScanId);

            // The body is discarded here; callers may keep only the metrics.
            return result with { Body = null };
        }

        // Counts shape only: sample values (comma-separated inside
        // <sampleInfo>) and the number of named entities — never their
        // identifiers, which must not reach a file.
        internal static (int Samples, int NewEntities) CountVsanSamples(string? soap, HashSet<string>? entities = null)
        {
            // When no set is passed, a new one is used, so NewEntities counts distinct ids within
            // this body alone. Passing a shared set counts only ids not seen before.
            entities ??= new HashSet<string>(StringComparer.Ordinal);
            int entitiesBefore = entities.Count;
            int samples = 0;
            // Empty or null input returns (0, 0) before any parsing.
            if (string.IsNullOrEmpty(soap))
                return (0, 0);
            try
            {
                // Local names make the namespace prefix irrelevant.
                using var stringReader = new StringReader(soap);
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using var reader = XmlReader.Create(stringReader, settings);
                // The loop advances either by reading a matched element's content or by Read, so
                // each step moves forward and the loop ends at EOF.
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    // Matching is by local name, so entityRefId and sampleInfo count under any
                    // namespace prefix.
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName is "entityRefId" or "sampleInfo")
                    {
                        bool entity = reader.LocalName == "entityRefId";
                        // Reading the content also moves the reader past the element. That is why
                        // the else branch alone calls Read.
                        string text = reader.ReadElementContentAsString().Trim();
                        // Ids longer than 256 characters are not added, so they are not counted as
                        // new entities.
                        if (entity)
                        {
                            // Bounded so a crafted response cannot balloon memory
                            // through this in-memory set; already-seen ids dedupe.
                            if (text.Length <= 256)
                                entities.Add(text);
                        }
                        else if (text.Length > 0)
                            samples += text.Count(c => c == ',') + 1;
                    }
                    else
                        reader.Read();
                }
            }
            catch (XmlException)
            {
                // A body that is not parseable counts as no samples.
            }
            // If parsing fails partway, the samples and entities counted before the failure are
            // still returned.
            return (samples, entities.Count - entitiesBefore);
        }

        /// <summary>
        /// Zeroes both reply counters. Each Exchange is atomic, but the two resets are separate
        /// steps.
        /// </summary>
        private void ResetEmptyQueryPerfCounts()
        {
            Interlocked.Exchange(ref _queryPerfReplies, 0);
            Interlocked.Exchange(ref _emptyQueryPerfReplies, 0);
        }

        internal void LogEmptyQueryPerfSummary()
        {
            // Exchange reads and zeroes each counter in one step, so each summary covers only
            // replies since the previous summary or reset.
            int replies = Interlocked.Exchange(ref _queryPerfReplies, 0);
            int empty = Interlocked.Exchange(ref _emptyQueryPerfReplies, 0);
            // No log line is written when no reply was empty.
            if (empty == 0)
                return;

            // Example: 5 empty out of 5 replies logs a warning; 2 empty out of 5 logs the
            // information line instead.
            if (empty == replies)
                _logger.LogWarning(
                    "VMware: All {EmptyReplies} QueryPerf replies had no samples. Check the requested window and the vCenter statistics level.",
                    empty);
            else
                _logger.LogInformation(
                    "VMware: {EmptyReplies} of {TotalReplies} QueryPerf replies had no samples.",
                    empty, replies);
        }

        /// <summary>
        /// True only when a QueryPerfResponse element exists and has no child elements. A reply
        /// without that element returns false, so it is not treated as empty.
        /// </summary>
        internal static bool IsEmptyQueryPerfResponse(XDocument xdoc, XNamespace ns)
        {
            var response = xdoc.Descendants(ns + "QueryPerfResponse").FirstOrDefault();
            return response is not null && !response.Elements().Any();
        }

        public void UpdatePerformanceDataJson(
            string xmlString,
            ConcurrentBag<Dictionary<string, object>> PerformanceDataBag,
            string? requestedEntityId = null,
            string? requestedInterval = null)
        {
            // Returns before the reply counter is incremented, so null or empty strings are not
            // counted as replies.
            if (string.IsNullOrEmpty(xmlString))
            {
                _logger.LogWarning("VMware: XML string is null or empty, cannot update performance data");
                return;
            }

            // The entity id and interval are extracted from the raw string before parsing, so they
            // can still label the warnings when the XML turns out to be incomplete.
            string entityId = XmlHelper.ExtractEntityId(xmlString);
            string interval = XmlHelper.ExtractInterval(xmlString);
            string context = $"Entity: {entityId}, Interval: {interval}";

            XDocument xdoc;
            try
            {
                // A parse failure logs at most 600 characters of the masked XML, plus "...", and
                // adds nothing to the bag. It is also not counted as a reply.
                xdoc = XDocument.Parse(xmlString);
            }
            catch (XmlException ex)
            {
                _logger.LogErrorSafe(ex, "VMware: XML parse error in UpdatePerformanceDataJson at line {Line}, pos {Pos}",
                    ex.LineNumber, ex.LinePosition);
                string snippet = XmlHelper.MaskSensitiveXml(xmlString);
                if (snippet.Length > 600)
                    snippet = snippet.Substring(0, 600) + "...";
                _logger.LogDebugSafe("VMware: Partial SOAP (sanitized): {Snippet}", snippet);
                return;
            }

            XNamespace ns = Namespace;
            var entityElement = xdoc.Descendants(ns + "entity").FirstOrDefault();
            var sampleInfoElements = xdoc.Descendants(ns + "sampleInfoCSV").ToList();
            var sampleInfoCSV = sampleInfoElements.FirstOrDefault();

            // Every reply that parses is counted here, whether or not it yields a summary.
            Interlocked.Increment(ref _queryPerfReplies);

            // A reply counts as empty only when both entity and sampleInfoCSV are absent and
            // QueryPerfResponse has no children. Any other shape with missing elements falls
            // through to the warning below.
            if (entityElement == null && sampleInfoCSV == null && IsEmptyQueryPerfResponse(xdoc, ns))
            {
                Interlocked.Increment(ref _emptyQueryPerfReplies);
                _logger.LogDebug(
                    "VMware: QueryPerf returned no samples. RequestedEntityId={RequestedEntityId} RequestedInterval={RequestedInterval}",
                    requestedEntityId ?? "n/a",
                    requestedInterval ?? "n/a");
                return;
            }

            if (entityElement == null || sampleInfoCSV == null || entityElement.Attribute("type") == null)
            {
                // The list names each piece that is missing. When entity is absent, the
                // type-attribute note is added as well, because the null-conditional check is also
                // null in that case.
                string missing = "";
                if (entityElement == null)
                    missing += "<entity> ";
                if (sampleInfoCSV == null)
                    missing += "<sampleInfoCSV> ";
                if (entityElement?.Attribute("type") == null)
                    missing += "'type' attribute in <entity>";

                _logger.LogWarning(
                    "VMware: Missing required elements. EntityId={EntityId} Interval={Interval} MissingElements={MissingElements}",
                    entityId, interval, missing.Trim());

                _logger.LogDebugSafe(
                    "VMware: Missing-elements reply (sanitized): {SanitizedXml}",
                    XmlHelper.MaskSensitiveXml(xmlString));
                return;
            }

            // Only the first sampleInfoCSV is used. The warning records how many were found, since
            // the rest are ignored.
            if (sampleInfoElements.Count > 1)
            {
                _logger.LogWarning($"VMware: Data Loss - Found {sampleInfoElements.Count} <sampleInfoCSV> elements for {context}, expected one");
            }

            string entityType = entityElement.Attribute("type")?.Value ?? "Unknown";
            // The CSV alternates interval and timestamp. values[0] supplies the interval and the
            // odd positions supply the timestamps.
            string[] values = sampleInfoCSV.Value.Split(',');

            if (values.Length < 2)
            {
                string sanitized = XmlHelper.MaskSensitiveXml(xmlString);
                _logger.LogWarning("VMware: Insufficient data in <sampleInfoCSV> for " + context +
                    ", expected at least two values\nSanitized XML:\n" + sanitized);
                return;
            }

            if (!int.TryParse(values[0], out int parsedInterval))
            {
                string sanitized = XmlHelper.MaskSensitiveXml(xmlString);
                _logger.LogWarning("VMware: Failed to parse interval from <sampleInfoCSV> for " + context + "\nSanitized XML:\n" + sanitized);
                return;
            }

            // Example: "20,T1,20,T2,20,T3" yields dates T1, T2 and T3, so sampleCount is 3 and the
            // interval is 20.
            string[] dates = values.Where((_, index) => index % 2 != 0).ToArray();
            if (dates.Length == 0)
            {
                string sanitized = XmlHelper.MaskSensitiveXml(xmlString);
                _logger.LogWarning("VMware: No date values found in <sampleInfoCSV> for " + context + "\nSanitized XML:\n" + sanitized);
                return;
            }

            // Min and Max compare the timestamp strings as text, not as parsed times. The chosen
            // strings are then parsed as UTC.
            if (!DateTime.TryParse(dates.Min(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime startTime) ||
                !DateTime.TryParse(dates.Max(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime endTime))
            {
                string sanitized = XmlHelper.MaskSensitiveXml(xmlString);
                _logger.LogWarning("VMware: Failed to parse date times from <sampleInfoCSV> for " + context + "\nSanitized XML:\n" + sanitized);
                return;
            }

            int sampleCount = dates.Length;

            // The times are written with a literal Z, which matches the UTC kind that
            // AdjustToUniversal produced.
            var performanceData = new Dictionary<string, object>
            {
                { "interval", parsedInterval },
                { "start_time", startTime.ToString("yyyy-MM-ddTHH\\:mm\\:ssZ") },
                { "end_time", endTime.ToString("yyyy-MM-ddTHH\\:mm\\:ssZ") },
                { "max_samples", sampleCount },
                { "entityType", entityType }
            };

            // ConcurrentBag allows parallel callers to add summaries without locking.
            PerformanceDataBag.Add(performanceData);
        }

        public async Task WritePerformanceDataToFile(string directoryPath, ConcurrentBag<Dictionary<string, object>> PerformanceDataBag)
        {
            // Groups summaries by entity type, then within each type keeps one merged entry per
            // interval.
            Dictionary<string, List<Dictionary<string, object>>> groupedData = new Dictionary<string, List<Dictionary<string, object>>>();

            foreach (Dictionary<string, object> item in PerformanceDataBag)
            {
                string entityType = item.TryGetValue("entityType", out object? entityTypeValue)
                    ? entityTypeValue?.ToString() ?? string.Empty
                    : string.Empty;

                // Summaries without a usable entityType are dropped from the file.
                if (string.IsNullOrEmpty(entityType))
                    continue;

                if (!groupedData.ContainsKey(entityType))
                    groupedData[entityType] = new List<Dictionary<string, object>>();

                // Matches on the interval converted to int. A summary without an interval is
                // matched as interval 0.
                var existingEntry = groupedData[entityType].FirstOrDefault(d =>
                    d.TryGetValue("interval", out object? intervalValue) &&
                    Convert.ToInt32(intervalValue) == Convert.ToInt32(item.TryGetValue("interval", out object? itemIntervalValue) ? itemIntervalValue : 0));

                if (existingEntry == null)
                {
                    existingEntry = new Dictionary<string, object>();
                    groupedData[entityType].Add(existingEntry);
                }

                existingEntry["interval"] = item.TryGetValue("interval", out object? interval) ? interval : 0;

                if (item.TryGetValue("start_time", out object? startTimeValue) &&
                    DateTime.TryParse(startTimeValue?.ToString(), out DateTime startTime))
                {
                    // Keeps the earliest start time. An entry with no start time yet takes the
                    // item's value. Existing and new values are parsed with DateTime.TryParse, and
                    // a new value that does not parse is ignored.
                    if (!existingEntry.TryGetValue("start_time", out object? existingStartValue) ||
                        (DateTime.TryParse(existingStartValue?.ToString(), out DateTime existingStart) &&
                         existingStart > startTime))
                    {
                        existingEntry["start_time"] = startTimeValue ?? DateTime.MinValue.ToString("o");
                    }
                }

                if (item.TryGetValue("end_time", out object? endTimeValue) &&
                    DateTime.TryParse(endTimeValue?.ToString(), out DateTime endTime))
                {
                    // Keeps the latest end time under the same rules as the start time.
                    if (!existingEntry.TryGetValue("end_time", out object? existingEndValue) ||
                        (DateTime.TryParse(existingEndValue?.ToString(), out DateTime existingEnd) &&
                         existingEnd < endTime))
                    {
                        existingEntry["end_time"] = endTimeValue ?? DateTime.MinValue.ToString("o");
                    }
                }

                // Example: two HostSystem summaries at interval 20 with max_samples 180 and 360
                // merge into one entry holding 360.
                if (item.TryGetValue("max_samples", out object? maxSamplesValue) &&
                    int.TryParse(maxSamplesValue?.ToString(), out int maxSamples))
                {
                    if (!existingEntry.TryGetValue("max_samples", out object? existingMaxValue) ||
                        (int.TryParse(existingMaxValue?.ToString(), out int existingMax) &&
                         existingMax < maxSamples))
                    {
                        existingEntry["max_samples"] = maxSamplesValue ?? 0;
                    }
                }
            }

            // The output is a JSON object keyed by entity type, each holding a list of
            // per-interval entries.
            string json = JsonSerializer.Serialize(groupedData, new JsonSerializerOptions { WriteIndented = true });

            string filePath = Path.Combine(directoryPath, "PerformanceInterval.json");
            _scanDirectoryManager.EnsureCollectionDirectoryExists(directoryPath);
            // The file is written as UTF-8 without a byte-order mark, and the directory is ensured
            // to exist first.
            await File.WriteAllTextAsync(filePath, json, new UTF8Encoding(false));

            // The bag is emptied only after the write has finished, so a failed write leaves the
            // collected summaries in place.
            while (PerformanceDataBag.TryTake(out _)) { }
        }

        /// <summary>
        /// Maps each performance counter key to its level from a counter-info reply. Unlike
        /// UpdatePerformanceDataJson, a parse failure here throws.
        /// </summary>
        public ConcurrentDictionary<int, int> ParseMetricsLevel(string xmlString)
        {
            var metricsLevelDictionary = new ConcurrentDictionary<int, int>();

            XDocument xdoc;
            try
            {
                // The reply passes through XmlHelper.StripWsuHeaders before parsing.
                xdoc = XDocument.Parse(TeldeVia.Core.Helpers.XmlHelper.StripWsuHeaders(xmlString));
            }
            catch (XmlException ex)
            {
                _logger.LogErrorSafe(ex, "VMware: XML parse error in ParseMetricsLevel at line {Line}, pos {Pos}",
                    ex.LineNumber, ex.LinePosition);
                string snippet = XmlHelper.MaskSensitiveXml(xmlString);
                if (snippet.Length > 600)
                    snippet = snippet.Substring(0, 600) + "...";
                _logger.LogDebugSafe("VMware: Partial SOAP (sanitized): {Snippet}", snippet);
                // The thrown VMwareParseException carries the masked snippet, cut to 600
                // characters plus "...".
                throw new VMwareParseException("Failed to parse XML response during ParseMetricsLevel.", ex, snippet);
            }

            XNamespace ns = Namespace;

            var perfCounterInfos = xdoc.Descendants(ns + "PerfCounterInfo");

            foreach (var perfCounterInfo in perfCounterInfos)
            {
                var keyElement = perfCounterInfo.Element(ns + "key");
                var levelElement = perfCounterInfo.Element(ns + "level");

                // Counters without a key or level element, or with values that are not integers,
                // are skipped.
                if (keyElement != null && levelElement != null)
                {
                    if (int.TryParse(keyElement.Value, out int key) && int.TryParse(levelElement.Value, out int level))
                    {
                        // With duplicate keys, TryAdd keeps the first level seen.
                        metricsLevelDictionary.TryAdd(key, level);
                    }
                }
            }

            return metricsLevelDictionary;
        }
    }
}
