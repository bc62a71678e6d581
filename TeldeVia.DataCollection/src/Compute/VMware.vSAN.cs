using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Compute;

public partial class VMware
{
    /// <summary>
    /// Case-insensitive set of vSAN performance entity-type prefixes; it is not read by any code in
    /// this file.
    /// </summary>
    internal static readonly HashSet<string> ValidVsanEntityPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "host-domclient",
        "host-domowner",
        "cluster-domclient",
        "cluster-domowner",
        "cluster-domcompmgr",
        "vsan-host-net",
        "vsan-vnic-net",
        "vsan-pnic-net",
        "vsan-disk-group",
        "cache-disk",
        "capacity-disk",
        "virtual-disk",
        "vsan-iscsi-target",
        "vsan-iscsi-lun",
    };
    /// <summary>
    /// Test ids outside this shape become "other", so arbitrary capture text never reaches a
    /// finding or log field; the 1..64 suffix bounds the length.
    /// </summary>
    private static readonly Regex VsanHealthTestIdPattern = new(@"^com\.vmware\.vsan\.health\.test\.[A-Za-z0-9_.-]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures only the trailing host-&lt;digits&gt; of a HostSystem reference; values with
    /// anything after the id do not match and are not counted.
    /// </summary>
    private static readonly Regex HostMoRefValuePattern = new(@"HostSystem:(host-[0-9]{1,12})$", RegexOptions.CultureInvariant);

    // Internal run diagnostics only: records the per-run vSAN captures
    // (perf-service health + host-domclient files) as findings and coverage,
    // never scores them and never changes the scan outcome. Runs only under
    // DiagnosticProbes.VsanCoverage.
    internal void ObserveVsanHealthAndCoverage(
        string directoryPath,
        string vsanDirectoryPath,
        IEnumerable<(string ClusterId, string ClusterDisplay, bool HasVsan)> clusters,
        CancellationToken cancellationToken)
    {
        // Returns before enumerating clusters, so with the probe off nothing is read and no
        // ordinal is assigned.
        if (!DiagnosticProbes.VsanCoverage) return;
        var clusterOrdinal = 0;
        foreach (var (clusterId, _, hasVsan) in clusters)
        {
            // Cancellation ends the whole observation, not just this cluster; clusters already
            // recorded stay recorded.
            if (cancellationToken.IsCancellationRequested) return;
            // Non-vSAN clusters get no ordinal, so ordinals stay contiguous across vSAN clusters
            // only, e.g. vSAN, plain, vSAN gives 1 and 2.
            if (!hasVsan) continue;
            // Internal 1-based ordinal in the enumeration order of the vSAN
            // clusters; correlates multiple findings within a run.
            var clusterOrdinalInRun = ++clusterOrdinal;
            // A throw while recording or logging skips the rest of this cluster only; the loop
            // continues with the next one.
            try
            {
                // Per-run capture named by the cluster MoRef with _1.
                var healthFile = Path.Combine(directoryPath, $"VsanVcClusterHealthSystem_{clusterId}_1.xml");
                // Null when the file is missing, too large or unreadable; coverage is still
                // recorded with group health "unavailable".
                var health = ReadVsanPerfServiceHealth(healthFile);
                var (hostsWithData, cachedHosts) = CountDistinctHostDomclientEntities(vsanDirectoryPath, clusterId, cancellationToken);
                // Checked again because the host file scan stops early on cancellation and its
                // partial counts must not be recorded.
                if (cancellationToken.IsCancellationRequested) return;
                var groupHealth = health?.GroupHealth ?? "unavailable";
                // With no health capture the loop runs zero times, so only the coverage row is
                // written.
                foreach (var (testId, testHealth, listedHosts) in health?.NonGreenTests ?? [])
                {
                    // One warning per non-green test with bounded fields only:
                    // ordinal, group health, test id, health and listed host
                    // count; never paths, hostnames, detail or failed entities.
                    VsanDiagnostics.RecordHealthFinding(
                        new VmwareVsanHealthFinding(clusterId, VsanPerfServiceHealthGroup, groupHealth, testId, testHealth, listedHosts));
                    _logger.LogWarningSafe(
                        "VMware: vSAN performance service health finding (internal; does not change the scan outcome). " +
                        "Endpoint=vSAN ClusterOrdinal={ClusterOrdinal} GroupHealth={GroupHealth} TestId={TestId} Health={Health} ListedHosts={ListedHosts} VsanHosts={VsanHosts} ScanId={ScanId}",
                        clusterOrdinalInRun, groupHealth, testId, testHealth, listedHosts, health?.TrackedHosts, _vmwareDiagnosticScanId);
                }
                // Per-cluster coverage from the per-run host-domclient files
                // already on disk: distinct host-domclient entity references and
                // the number of files read, plus the perf-service health tally.
                // One internal row per vSAN cluster.
                VsanDiagnostics.RecordCoverage(
                    new VmwareVsanCoverage(
                        clusterId,
                        groupHealth,
                        health?.TrackedHosts,
                        hostsWithData,
                        cachedHosts,
                        health?.NonGreenTests.Count ?? 0));
                // Findings repeats the count stored in the coverage row, so the log and the record
                // agree.
                _logger.LogInformationSafe(
                    "VMware: vSAN coverage. Endpoint=vSAN ClusterOrdinal={ClusterOrdinal} PerfServiceHealth={PerfServiceHealth} VsanHosts={VsanHosts} HostDomclientEntities={HostDomclientEntities} HostDomclientWindows={HostDomclientWindows} Findings={Findings} ScanId={ScanId}",
                    clusterOrdinalInRun, groupHealth, health?.TrackedHosts, hostsWithData, cachedHosts, health?.NonGreenTests.Count ?? 0, _vmwareDiagnosticScanId);
            }
            catch (Exception ex)
            {
                // Diagnostics are optional: an unreadable capture never
                // changes the run outcome or conclusion.
                _logger.LogDebug("VMware: vSAN coverage observation skipped. ExceptionType={ExceptionType} ScanId={ScanId}", ex.GetType().Name, _vmwareDiagnosticScanId);
            }
        }
    }

    // Reads the vSAN VC cluster health system capture and keeps only:
    // - the number of tracked hosts (clusterStatus/trackedHostsStatus),
    // - the perf-service group's health and its non-green tests.
    // Test ids that are not valid names bucket as "other". Failed-entity
    // detail values are never returned; only the distinct HostSystem host ids
    // per test are counted. An oversized, DTD-bearing or unreadable file
    // returns null.
    internal static VmwareVsanPerfServiceHealth? ReadVsanPerfServiceHealth(string path)
    {
        try
        {
            // The 64 MiB cap is checked before parsing so an oversized capture is never loaded
            // into memory.
            if (new FileInfo(path) is not { Exists: true } file || file.Length > MaximumVsanHealthFileBytes) return null;
            // Prohibiting DTDs makes a DTD-bearing file throw XmlException, which is caught below
            // and returns null; no external resolver is used.
            using var reader = XmlReader.Create(file.FullName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var doc = XDocument.Load(reader);
            // Matching by local name only makes the lookup independent of the SOAP namespace
            // prefixes.
            if (doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "returnval") is not { } returnval) return null;

            // Only the first group whose groupId equals the perf-service group is used; later
            // duplicate groups are ignored.
            var perfService = returnval.Elements().FirstOrDefault(x => x.Name.LocalName == "groups"
                && x.Elements().Any(child => child.Name.LocalName == "groupId" && child.Value.Trim() == VsanPerfServiceHealthGroup));
            if (perfService is null) return null;

            // Take(1) reads only the first clusterStatus; the result counts its trackedHostsStatus
            // children.
            var clusterStatus = returnval.Elements().Where(x => x.Name.LocalName == "clusterStatus").Take(1).Elements().Count(x => x.Name.LocalName == "trackedHostsStatus");
            // The group's non-green tests. Only testId and testHealth are
            // read; each test's failed entities are reduced to the count of
            // distinct HostSystem host ids.
            var nonGreenTests = new List<(string TestId, string TestHealth, int ListedHosts)>();
            foreach (var test in perfService.Elements().Where(x => x.Name.LocalName == "groupTests"))
            {
                // Closed vocabulary only (never the raw value into a report).
                var testHealth = SafeVsanHealth(test.Elements().FirstOrDefault(x => x.Name.LocalName == "testHealth")?.Value);
                // A missing or empty testHealth maps to "unknown", so such tests are kept as
                // non-green.
                if (testHealth == "green") continue;
                var testId = test.Elements().FirstOrDefault(x => x.Name.LocalName == "testId")?.Value.Trim();
                // A missing or malformed id still produces an entry, so the non-green count is not
                // understated.
                var testIdKey = testId is not null && VsanHealthTestIdPattern.IsMatch(testId) ? testId : "other";
                // Distinct HostSystem host ids among this test's failed
                // entities, reduced to a count only.
                var listedHosts = test.Elements()
                    .Where(x => x.Name.LocalName == "testDetails")
                    .Descendants()
                    .Where(x => x.Name.LocalName == "values")
                    .Select(value => HostMoRefValuePattern.Match(value.Value.Trim()))
                    .Where(match => match.Success)
                    .Select(match => match.Groups[1].Value)
                    .Distinct(StringComparer.Ordinal)
                    .Count();
                // Several invalid ids can each add an "other" entry; entries are not merged.
                nonGreenTests.Add((testIdKey, testHealth, listedHosts));
            }
            var groupHealth = perfService.Elements().FirstOrDefault(x => x.Name.LocalName == "groupHealth")?.Value;
            // Zero tracked hosts is reported as null, meaning "not known" rather than "none".
            int? trackedHosts = clusterStatus > 0 ? clusterStatus : null;
            return new VmwareVsanPerfServiceHealth(SafeVsanHealth(groupHealth), trackedHosts, nonGreenTests);
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Maps any input to a fixed set of words, e.g. " RED " becomes "red" and "purple" becomes
    /// "other"; null or blank becomes "unknown".
    /// </summary>
    private static string SafeVsanHealth(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "green" => "green",
            "yellow" => "yellow",
            "red" => "red",
            "info" => "info",
            "skipped" => "skipped",
            "unknown" => "unknown",
            "" or null => "unknown",
            _ => "other",
        };

    // Internal coverage counters from the per-run per-cluster host-domclient
    // files (host-domclient_<clusterId>_<n>_1.xml, n = 1..168):
    // - distinct entityRefId values with the host-domclient: prefix, so
    //   repeated samples for the same entity do not double-count;
    // - the number of files read.
    // The distinct count is null when no file could be read or when the
    // files together exceed 64 MiB.
    internal static (int? HostsWithData, int CachedHostsCount) CountDistinctHostDomclientEntities(string vsanDirectoryPath, string clusterId, CancellationToken cancellationToken = default)
    {
        // Ordinal comparison: refs differing only in case count separately.
        var distinctEntityRefIds = new HashSet<string>(StringComparer.Ordinal);
        var hostFilesWithEntityRef = 0;
        long aggregateBytes = 0;
        // Upper bound of the per-run host file indexes.
        const int MaxHostWindowIndex = 168;
        // Indexes are probed one by one and gaps are skipped, so missing windows do not stop the
        // scan.
        for (var hostRefIndex = 1; hostRefIndex <= MaxHostWindowIndex; hostRefIndex++)
        {
            if (cancellationToken.IsCancellationRequested) break;
            var path = Path.Combine(vsanDirectoryPath, $"host-domclient_{clusterId}_{hostRefIndex}_1.xml");
            var file = new FileInfo(path);
            if (!file.Exists) continue;
            // Size is added before parsing, so a file counts toward the 64 MiB total even if it
            // later fails to parse.
            aggregateBytes += file.Length;
            // Returning here drops the distinct count but keeps the number of files already read,
            // e.g. (null, 40).
            if (aggregateBytes > MaximumVsanCoverageBytesPerCluster) return (null, hostFilesWithEntityRef); // never-OOM ceiling respected
            try
            {
                using var reader = XmlReader.Create(file.FullName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    // Read advances on non-matches; ReadElementContentAsString advances past the
                    // element itself, so each branch moves forward and the loop ends.
                    if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "entityRefId") { reader.Read(); continue; }
                    var entityRef = reader.ReadElementContentAsString().Trim();
                    // Accept only the per-run host-domclient
                    // entity prefix; ignore unexpected prefixes and empty values.
                    if (entityRef.StartsWith("host-domclient:", StringComparison.Ordinal) && entityRef.Length <= 256)
                        distinctEntityRefIds.Add(entityRef);
                }
                // Counted only after the whole file parsed; a file that throws midway is not
                // counted, though refs it already added stay in the set.
                hostFilesWithEntityRef++;
            }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException) { /* skip this file; never fails the dump */ }
        }
        var distinctCount = distinctEntityRefIds.Count;
        // Null when no file was read; 0 means files were read but held no accepted refs.
        int? hostsWithData = hostFilesWithEntityRef > 0 ? distinctCount : null;
        return (hostsWithData, hostFilesWithEntityRef);
    }

    internal sealed record FinalizedScanReport(string Status, string Message, ScanProgress Progress);

    private sealed record Failure(string Code, string? Detail)
    {
        internal static Failure From(Exception ex) => new(ex.GetType().Name, ex.Message);
        /// <summary>
        /// Detail carries the exception message as is; Truncate bounds the combined text.
        /// </summary>
        internal string Full => Truncate(Detail is null ? Code : Code + ": " + Detail);
    }

    internal sealed record DatastoreBrowserResponseStatus(string State, bool HasFault, bool PermissionDenied, string? FaultText, string? FaultType, long FileEntries, bool? Cancelable = null);

    private sealed partial record DatastoreBrowserTarget(string DatastoreId, string DatastoreName, string BrowserId);
}
