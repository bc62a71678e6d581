/*
 * Turns failed vSAN performance queries into bounded, de-duplicated and redacted diagnostic
 * records. Parse reads the SOAP request and response, and Observe merges repeats of the same key,
 * counting any beyond the 256-record cap as omitted. Failures that match a known family-and-fault
 * pattern can be tracked separately as expected gaps by cluster and family, unless a window of
 * that family was already saved. Health findings and coverage rows are stored in capped lists. All
 * mutable state is guarded by the single _gate lock, and Reset empties it for a new pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Security;

namespace TeldeVia.DataCollection.Compute;

internal sealed record VmwareVsanCoverage(string Cluster, string PerfServiceHealth, int? VsanHosts, int? HostDomclientEntities, int HostDomclientWindows, int Findings);

/// <summary>Thread-safe bounded diagnostics for SOAP faults returned by vSAN Query Service.</summary>
internal sealed class VmwareVsanDiagnostics
{
    /// <summary>
    /// Matches five dash-separated groups of six hex characters followed by "-V" and digits, in any
    /// case.
    /// </summary>
    private static readonly Regex LicenseKeyPattern = new(@"\b[A-F0-9]{6}(?:-[A-F0-9]{6}){4}-V[0-9]+\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches license key, session id or session key assignments up to the next whitespace,
    /// semicolon, comma or ampersand, so the whole assignment is replaced.
    /// </summary>
    private static readonly Regex SecretFieldPattern = new(@"\b(?:license[_-]?key|session[_-]?id|session[_-]?key)\s*=\s*[^\s;,&]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Maps each entity family to the fault name, without a "Fault" suffix, that IsExpectedGap
    /// accepts for it.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> ExpectedGapFamilies =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["clom-disk"] = "InvalidArgument",
            ["clom-host"] = "InvalidArgument",
            ["cmmds-workload"] = "InvalidArgument",
            ["ddh-disk"] = "InvalidArgument",
            ["heap-memory"] = "InvalidArgument",
            ["slab-memory"] = "InvalidArgument",
            ["computeCluster-remotedomclient"] = "InvalidArgument",
            ["host-pmem"] = "NotSupported",
            ["cluster-pmem"] = "NotSupported"
        };

    private readonly object _gate = new();
    /// <summary>
    /// The key includes the discriminator and HTTP status, so one entity failing in two different
    /// ways yields two records.
    /// </summary>
    private readonly Dictionary<(string Cluster, string Entity, string FaultType, string Discriminator, int Status), VmwareVsanFailure> _failures = new();
    private readonly List<VmwareVsanHealthFinding> _healthFindings = new();
    private readonly List<VmwareVsanCoverage> _coverage = new();
    private readonly Dictionary<(string Cluster, string Family), VmwareVsanExpectedGap> _expectedGaps = new();
    private readonly HashSet<(string Cluster, string Family)> _savedFamilies = new();
    private int _omitted;
    /// <summary>
    /// Set once a new pair cannot be stored past the 4096 limit. From then on no expected gap is
    /// recorded, because a saved window for that family could no longer be ruled out.
    /// </summary>
    private bool _savedFamiliesOverflowed;

    internal const int MaximumRecords = 256;
    internal const string PmemNotMonitoredText = "no PMem storage is monitored by vSAN in this cluster";

    internal void Reset()
    {
        lock (_gate)
        {
            _failures.Clear();
            _omitted = 0;
            _expectedGaps.Clear();
            _savedFamilies.Clear();
            _savedFamiliesOverflowed = false;
            _healthFindings.Clear();
            _coverage.Clear();
        }
    }

    internal void RecordHealthFinding(VmwareVsanHealthFinding finding)
    {
        lock (_gate)
            if (_healthFindings.Count < MaximumRecords) _healthFindings.Add(finding);
    }

    internal void RecordCoverage(VmwareVsanCoverage coverage)
    {
        lock (_gate)
            if (_coverage.Count < MaximumRecords) _coverage.Add(coverage);
    }

    internal VmwareVsanHealthFinding[] HealthFindings()
    {
        lock (_gate) return _healthFindings.ToArray();
    }

    internal VmwareVsanCoverage[] Coverage()
    {
        lock (_gate) return _coverage.ToArray();
    }

    /// <summary>Returns true only for a documented response that affects one endpoint and the rest of its bundle.</summary>
    internal static bool IsExpectedGap(VmwareVsanFailure failure, out string family)
    {
        family = "";
        // Only wildcard entity references (ending in ":*") returned with HTTP 500 by
        // VsanPerfQueryPerf can qualify.
        if (failure.Operation != "VsanPerfQueryPerf" || failure.HttpStatus != 500 ||
            !failure.Entity.EndsWith(":*", StringComparison.Ordinal)) return false;
        var entityFamily = failure.Entity[..^2];
        if (!ExpectedGapFamilies.TryGetValue(entityFamily, out var expectedFault)) return false;
        // For example, "InvalidArgumentFault" on "clom-disk:*" is trimmed to "InvalidArgument" and
        // matches the table. It still needs RejectsTheEntity to hold, while the pmem NotSupported
        // case needs the not-monitored text.
        var faultType = failure.FaultType.EndsWith("Fault", StringComparison.Ordinal)
            ? failure.FaultType[..^5] : failure.FaultType;
        if (!string.Equals(faultType, expectedFault, StringComparison.Ordinal)) return false;
        if (expectedFault == "NotSupported" && !failure.PmemNotMonitored) return false;
        if (expectedFault == "InvalidArgument" && !RejectsTheEntity(failure, entityFamily)) return false;
        family = entityFamily;
        return true;
    }

    // vSAN rejects the endpoint either as a wildcard reference ("<family>:*")
    // or by naming the wildcard reference property itself.
    private static bool RejectsTheEntity(VmwareVsanFailure failure, string family) =>
        failure.Discriminator == "entityRefId"
        || failure.InvalidProperty == "entityRefId"
        || string.Equals(failure.InvalidProperty, family + ":*", StringComparison.Ordinal);

    // A real observation of the family supersedes any suppressed occurrence.
    internal void RecordWindowSaved(string cluster, string family)
    {
        lock (_gate)
        {
            // Pairs already present are still found by Contains after the limit, so only unseen
            // ones set the overflow flag.
            if (_savedFamilies.Count < 4096) _savedFamilies.Add((cluster, family));
            else if (!_savedFamilies.Contains((cluster, family))) _savedFamiliesOverflowed = true;
        }
    }

    internal bool TryRecordExpectedGap(VmwareVsanFailure failure, out VmwareVsanExpectedGap? gap)
    {
        gap = null;
        if (!IsExpectedGap(failure, out var family)) return false;
        lock (_gate)
        {
            var key = (failure.Cluster, family);
            // A family that has saved a window, or any family after overflow, is treated as a real
            // failure rather than a gap.
            if (_savedFamiliesOverflowed || _savedFamilies.Contains(key)) return false;
            if (_expectedGaps.TryGetValue(key, out var current))
            {
                // Existing gaps keep counting attempts even when the record cap is full; only new
                // keys are refused.
                _expectedGaps[key] = gap = current with { Attempts = current.Attempts + 1 };
                return true;
            }

            if (_expectedGaps.Count >= MaximumRecords) return false;
            _expectedGaps.Add(key, gap = new VmwareVsanExpectedGap(
                failure.Cluster, family, VmwareVsanSafeTelemetry.FaultType(failure.FaultType),
                failure.Discriminator, failure.HttpStatus,
                failure.FirstStartTime, failure.FirstEndTime, 1, 0));
        }
        return true;
    }

    /// <summary>
    /// The entity argument is the family without the ":*" suffix, matching the expected-gap key. It
    /// adds the remaining count to SkippedWindows and returns false when no gap was recorded.
    /// </summary>
    internal bool SkipRemainingExpectedGapWindows(string cluster, string entity, int remaining)
    {
        lock (_gate)
        {
            if (!_expectedGaps.TryGetValue((cluster, entity), out var current)) return false;
            _expectedGaps[(cluster, entity)] = current with { SkippedWindows = current.SkippedWindows + remaining };
            return true;
        }
    }

    internal VmwareVsanExpectedGap[] ExpectedGaps()
    {
        lock (_gate)
            return _expectedGaps.Values.OrderBy(x => x.Cluster, StringComparer.Ordinal)
                .ThenBy(x => x.Family, StringComparer.Ordinal).ToArray();
    }

    internal (VmwareVsanFailure[] Failures, int Omitted) Snapshot()
    {
        lock (_gate)
            return (_failures.Values.OrderBy(x => x.Cluster).ThenBy(x => x.Entity).ThenBy(x => x.FaultType).ToArray(), _omitted);
    }

    /// <summary>Records a vSAN SOAP fault without failing the whole performance request.</summary>
    internal VmwareVsanFailure? Observe(string request, string soapAction, HttpStatusCode status, string response)
    {
        // Parse returns null for well-formed successful responses and for requests that are not
        // vSAN performance operations, so nothing is recorded for them.
        var failure = Parse(request, soapAction, status, response);
        if (failure is null) return null;
        var key = (failure.Cluster, failure.Entity, failure.FaultType, failure.Discriminator, failure.HttpStatus);
        lock (_gate)
        {
            if (_failures.TryGetValue(key, out var previous))
            {
                // A repeat keeps the first window times and attempt history, takes the latest
                // window, message and fault XML, and keeps PmemNotMonitored once any occurrence
                // set it.
                failure = previous with
                {
                    Attempts = previous.Attempts + 1, LastStartTime = failure.FirstStartTime,
                    LastEndTime = failure.FirstEndTime, Message = failure.Message,
                    SanitizedFaultXml = failure.SanitizedFaultXml,
                    PmemNotMonitored = previous.PmemNotMonitored || failure.PmemNotMonitored
                };
                _failures[key] = failure;
            }
            else if (_failures.Count < MaximumRecords)
            {
                _failures.Add(key, failure);
            }
            else
            {
                // Over the cap the failure is still returned to the caller but only counted, not
                // stored.
                _omitted++;
            }
        }
        return failure;
    }

    /// <summary>
    /// Updates the first pmem-not-monitored failure for this cluster and entity, appending ":*" to
    /// the entity. It returns right after the write, so enumeration does not continue past the
    /// change.
    /// </summary>
    internal bool SkipRemainingPmemWindows(string cluster, string entity, int remaining)
    {
        lock (_gate)
        {
            foreach (var pair in _failures)
            {
                if (pair.Value.Cluster != cluster || pair.Value.Entity != entity + ":*" || !pair.Value.PmemNotMonitored) continue;
                _failures[pair.Key] = pair.Value with { SkippedWindows = pair.Value.SkippedWindows + remaining };
                return true;
            }
        }
        return false;
    }

    internal static VmwareVsanFailure? Parse(string request, string soapAction, HttpStatusCode status, string response)
    {
        try
        {
            XDocument requestXml = XDocument.Parse(request);
            // The operation is the first element in the urn:vsan namespace whose name starts with
            // VsanPerf; without one the request is not tracked.
            XElement? operation = requestXml.Descendants().FirstOrDefault(x =>
                x.Name.NamespaceName == "urn:vsan" && x.Name.LocalName.StartsWith("VsanPerf", StringComparison.Ordinal));
            if (operation is null) return null;

            XElement? fault = null;
            bool protocol = false;
            try
            {
                var envelope = XDocument.Parse(response).Root;
                if (envelope?.Name.LocalName == "Envelope" &&
                    envelope.Name.NamespaceName is "http://schemas.xmlsoap.org/soap/envelope/" or "http://www.w3.org/2003/05/soap-envelope")
                {
                    XElement[] body = envelope.Element(envelope.Name.Namespace + "Body")?.Elements().ToArray() ?? [];
                    // A SOAP 1.1 or 1.2 envelope with exactly one body child counts as a protocol
                    // response; malformed response XML is swallowed and leaves this false.
                    protocol = body.Length == 1;
                    if (protocol && body[0].Name == envelope.Name.Namespace + "Fault") fault = body[0];
                }
            }
            catch (XmlException) { }
            if (fault is null && protocol && (int)status is >= 200 and < 300) return null;

            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XElement? detail = fault?.Elements().FirstOrDefault(x => x.Name.LocalName is "detail" or "Detail");
            string Value(string name) => Bound(operation.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value ?? "Unknown", 256);
            XElement? concreteFault = detail?.Elements().FirstOrDefault();
            // The fault type comes from the first detail child's xsi:type, then that child's name.
            // Otherwise it falls back to SOAPFault for a fault without detail, HttpError for a
            // non-2xx protocol response, or InvalidSoapResponse when the body was not a
            // single-child SOAP envelope.
            string faultType = (string?)concreteFault?.Attribute(xsi + "type") ?? concreteFault?.Name.LocalName ?? (fault is not null ? "SOAPFault" : protocol ? "HttpError" : "InvalidSoapResponse");
            // Drops any namespace prefix, e.g. "vim25:NotSupported" becomes "NotSupported".
            faultType = faultType.Split(':').Last();
            string faultMessage = ReadFaultMessage(fault);
            string entity = Value("entityRefId");
            // Checked against the unredacted fault so that redaction cannot hide the marker text.
            bool pmemNotMonitored = operation.Name.LocalName == "VsanPerfQueryPerf"
                && entity is "host-pmem:*" or "cluster-pmem:*"
                && faultType is "NotSupported" or "NotSupportedFault"
                && (IsPmemNotMonitoredText(faultMessage) || ReadDetailFaultMessages(fault).Any(IsPmemNotMonitoredText));

            string sanitized = "";
            if (fault is not null)
            {
                XElement data = XElement.Parse(XmlHelper.MaskSensitiveXml(fault.ToString()));
                foreach (XAttribute attribute in data.DescendantsAndSelf().Attributes().ToArray())
                {
                    // Attribute names are compared after removing dashes and underscores and
                    // lowercasing, so "Session-Id" and "session_id" both become "sessionid" and
                    // are masked.
                    if (attribute.Name.LocalName.Replace("-", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal).ToLowerInvariant() is
                        "username" or "password" or "pwd" or "key" or "apikey" or "cookie" or "secret" or "token"
                        or "authtoken" or "sessionid" or "accesstoken" or "sessionkey" or "licensekey" or "authorization")
                        attribute.Value = "***";
                }
                foreach (XText node in data.DescendantNodes().OfType<XText>())
                    node.Value = RedactText(node.Value);
                // The message is re-read from the redacted copy so the stored message carries no
                // unmasked text.
                faultMessage = ReadFaultMessage(data);
                sanitized = Truncate(data.ToString(), 16_384);
            }
            string start = Value("startTime");
            string end = Value("endTime");
            return new VmwareVsanFailure(
                Value("cluster"), entity,
                operation.Name.LocalName, Bound(faultType, 128),
                fault is null ? "none" : VmwareVsanSafeTelemetry.FaultDiscriminator(fault),
                (int)status, Bound(faultMessage, 2048),
                Bound(soapAction, 256), Bound(operation.Descendants().FirstOrDefault(x => x.Name.LocalName == "_this")?.Attribute("versionId")?.Value ?? "", 128),
                start, end, start, end, sanitized, pmemNotMonitored, 1, 0)
            {
                // Values taken from request or response text go through Bound, which redacts
                // before truncating.
                InvalidProperty = Bound(fault?.Descendants().FirstOrDefault(x => x.Name.LocalName == "invalidProperty")?.Value.Trim() ?? "", 256)
            };
        }
        catch (XmlException) { return null; }
    }

    internal static string Bound(string value, int limit) => Truncate(RedactText(value), limit);

    /// <summary>
    /// Uses the SOAP 1.1 faultstring, then the SOAP 1.2 Reason/Text, then a fixed placeholder.
    /// </summary>
    private static string ReadFaultMessage(XElement? fault) =>
        fault?.Elements().FirstOrDefault(x => x.Name.LocalName == "faultstring")?.Value
        ?? fault?.Elements().FirstOrDefault(x => x.Name.LocalName == "Reason")?.Elements().FirstOrDefault(x => x.Name.LocalName == "Text")?.Value
        ?? "No structured SOAP fault was available.";

    private static bool IsPmemNotMonitoredText(string text) =>
        text.Contains(PmemNotMonitoredText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Collects message children of faultMessage elements anywhere under detail; yields nothing
    /// when the fault is null.
    /// </summary>
    internal static IEnumerable<string> ReadDetailFaultMessages(XElement? fault) =>
        fault?.Elements().Where(x => x.Name.LocalName is "detail" or "Detail").Descendants()
            .Where(x => x.Name.LocalName == "faultMessage").Elements().Where(x => x.Name.LocalName == "message")
            .Select(x => x.Value) ?? [];

    private static string RedactText(string value) =>
        LicenseKeyPattern.Replace(SecretFieldPattern.Replace(SensitiveDataRedactor.Redact(value), "[redacted]"), "[redacted]");

    /// <summary>
    /// Longer values keep their first limit characters plus a marker, e.g. 200 characters at limit
    /// 128 become 128 plus " [truncated]".
    /// </summary>
    private static string Truncate(string value, int limit) =>
        value.Length <= limit ? value : string.Concat(value.AsSpan(0, limit), " [truncated]");
}
