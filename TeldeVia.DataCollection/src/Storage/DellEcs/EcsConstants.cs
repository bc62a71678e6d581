using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// Values fixed by the Dell ECS REST API and by the layout of the scan folder. Anything a
/// person chooses is an <see cref="EcsOptions"/> property, not a constant here.
/// </summary>
internal static class EcsConstants
{
    /// <summary>What this module writes as scan_type.</summary>
    internal const string ScanType = "DellECS";

    internal const string DisplayName = "Dell ECS";

    /// <summary>Scan version of the layout written here.</summary>
    internal const string CurrentScanVersion = "1";

    /// <summary>The ECS management API port, over HTTPS.</summary>
    internal const int DefaultPort = 4443;

    /// <summary>How many times one request may sign in again.</summary>
    internal const int MaxReLogins = 3;

    /// <summary>How long one request may take.</summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);

    /// <summary>The cap on the logout request.</summary>
    internal static readonly TimeSpan LogoutTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How far back the standard scan reads metering.</summary>
    internal static readonly TimeSpan MeteringWindow = TimeSpan.FromDays(30);

    /// <summary>The ports tried when the one configured does not answer.</summary>
    internal static readonly int[] FallbackPorts = [443, 9011];

    /// <summary>The S3 port serving clients over HTTPS, tried first.</summary>
    internal const int S3HttpsPort = 9021;

    /// <summary>The S3 port serving clients over HTTP.</summary>
    internal const int S3HttpPort = 9020;

    /// <summary>How long each S3 port probe may take.</summary>
    internal static readonly TimeSpan S3ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The session token from sign-in is sent back in this header on every request.
    /// </summary>
    internal const string TokenHeader = "X-SDS-AUTH-TOKEN";

    /// <summary>
    /// How many reads may go without a usable answer before the appliance is taken to be gone
    /// rather than the endpoints empty.
    /// </summary>
    internal const int MaxReadsWithoutAnswer = 3;

    /// <summary>A badly paginating API must not be able to spin a scan indefinitely.</summary>
    internal const int PageSize = 1000;

    internal const int MaxPages = 1000;
    /// <summary>
    /// Tied to PageSize, so alerts are read as a single page.
    /// </summary>
    internal const int AlertLimit = PageSize;

    /// <summary>The names of the files written to the scan folder.</summary>
    internal const string ManifestFile = "manifest.json";

    internal const string PreflightFile = "ecs_access_preflight.json";
    internal const string RequestLogFile = "requests.log";

    /// <summary>Lists the wider reads that gave no usable answer.</summary>
    internal const string CoverageFile = "endpoint_coverage.json";

    internal const string AccountAccessFile = "account_access_summary.json";

    internal const string SystemFolder = "system";

    internal const string PerformanceFolder = "performance";

    /// <summary>Where what is read from the other sites of a federation is written.</summary>
    internal const string SitesFolder = "sites";

    /// <summary>The appliance's Flux query endpoint.</summary>
    internal const string FluxQueryPath = "/flux/api/external/v2/query";

    /// <summary>Whether verbose diagnostics are logged at Information rather than Debug.</summary>
    internal static readonly bool VerboseSeqLogging = true;

    /// <summary>
    /// VerboseSeqLogging is always true, so verbose diagnostics go out at Information.
    /// </summary>
    internal static LogLevel VerboseLevel => VerboseSeqLogging ? LogLevel.Information : LogLevel.Debug;

    /// <summary>How long the scan waits between progress messages when nothing has changed.</summary>
    internal static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(60);

    /// <summary>What each scan type collects, written to the log when a scan starts.</summary>
    internal const string StandardDescription =
        "Standard scan: the assessment. Every namespace's configuration, quota, buckets and object users with their settings, "
        + "the replication groups, management users and identity configuration, node, disk, pool and replication-link health, "
        + "recent alerts and audit events, 30 days of metering, the performance history the system holds, and the other sites of a federation.";

    internal const string QuickCheckDescription =
        "Quick check: an access check and a sample, not an assessment. "
        + "Sign-in, roles, licence, capacity, nodes, storage pools and the first page of namespaces; no buckets, users or metering.";

    /// <summary>The description of a scan type, by its name.</summary>
    internal static string Describe(string scanType) => string.Equals(scanType, "Standard", StringComparison.Ordinal)
        ? StandardDescription
        : QuickCheckDescription;

    /// <summary>Whether <c>TELDEVIA_ECS_OTHER_SITES</c> allows a standard scan to read the system's other sites; on by default.</summary>
    internal static bool OtherSitesFromEnvironment()
    {
        // Only the listed off values turn this off, in any case and with surrounding spaces;
        // unset, empty or any other text leaves it on.
        var value = Environment.GetEnvironmentVariable(OtherSitesVariable)?.Trim().ToLowerInvariant();
        return value is not ("0" or "false" or "off" or "no");
    }

    internal const string OtherSitesVariable = "TELDEVIA_ECS_OTHER_SITES";
}
