/*
 * Decides which discovered REST endpoints of a storage cluster get read or skipped, classifies
 * sign-in and TLS failures, and holds the static catalogs a scan draws on. The skip-rule helpers
 * are pure functions of a request path and discovery data, and return a reason string or null,
 * where null means read. Sign-in and TLS helpers log with the shared TlsCorrelationId and store
 * the exception they build in SignInStop or TlsStop before returning it. The catalogs map each
 * path to an output file name, with a minimum platform number and an optional collection key, and
 * also list blacklisted fragments, preferred versions and statistics sample depths.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Security;
using TeldeVia.Core.UI;
using TeldeVia.Core.Models;
using TeldeVia.Core;
using TeldeVia.Core.Helpers;
using TeldeVia.DataCollection.Networking;

namespace TeldeVia.DataCollection.Storage.PowerScale;

    public partial class PowerScaleCluster
    {
        /// <summary>
        /// Returns whichever client UseClient last installed; the resolver is switched to that same
        /// client in the same call.
        /// </summary>
        internal HttpClient Http => _http;

        /// <summary>
        /// Null until Stop runs; it then holds the exception Stop built, carrying the finding, the
        /// user-facing message and the correlation id.
        /// </summary>
        internal PowerScaleTlsHandshakeException TlsStop { get; private set; }

        /// <summary>
        /// Assigned by NotOneFsOnProbe when the version probe gets an answer that is not the
        /// expected API.
        /// </summary>
        internal PowerScaleSignInException SignInStop { get; private set; }

        /// <summary>Called once a scan has signed in, before it reads any data.</summary>
        internal Action? SignedIn { get; set; }

        /// <summary>
        /// Collects the required GET query argument names from an endpoint description, accepting
        /// both a "required" array and per-property "required": true flags under GET_args. For
        /// example,
        /// {"GET_args":{"required":["lnn"],"properties":{"lnn":{"required":true},"zone":{"required":false}}}}
        /// yields ["lnn"] once, because both forms name it and the set removes the duplicate.
        /// </summary>
        internal static IReadOnlyList<string> ReadRequiredGetArguments(JsonElement description)
        {
            // Ordinal comparison keeps names that differ only by case as separate entries.
            var names = new HashSet<string>(StringComparer.Ordinal);
            if (description.ValueKind != JsonValueKind.Object ||
                !description.TryGetProperty("GET_args", out var args) ||
                args.ValueKind != JsonValueKind.Object)
            {
                // A description that is not an object, or that lacks an object-valued GET_args,
                // means nothing is required.
                return [];
            }

            // Both spellings on purpose: which the vendor describes required arguments in changed between releases.
            if (args.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
            {
                // Entries that are not strings, and empty strings, are ignored, so a malformed
                // entry cannot add a blank argument name.
                foreach (var item in required.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } name)
                    {
                        names.Add(name);
                    }
                }
            }

            // Only a literal JSON true counts, so "required": "true" or "required": 1 leaves the
            // property optional.
            if (args.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in properties.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Object &&
                        property.Value.TryGetProperty("required", out var isRequired) &&
                        isRequired.ValueKind is JsonValueKind.True)
                    {
                        names.Add(property.Name);
                    }
                }
            }

            // Sorting ordinally makes the result the same whatever order the two forms listed the
            // names in.
            return names.OrderBy(static n => n, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Returns a reason to skip a node-level read, or null to read it. For example,
        /// "/platform/12/cluster/nodes/3?x=1" with nodeSubresourcesDiscovered true gives
        /// "composite-covered-by-node-subresources", and with it false gives null.
        /// </summary>
        internal static string GetNodeReadSkipReason(string requestPath, bool nodeSubresourcesDiscovered)
        {
            // Split with a count of 2 keeps everything before the first '?', so the query never
            // affects the suffix or regex tests below.
            var path = requestPath.Split('?', 2)[0];
            // Both conditions are needed: the servicelight suffix alone would also match paths
            // outside the node tree.
            if (path.EndsWith("/state/servicelight", StringComparison.Ordinal) &&
                path.Contains("/cluster/nodes/", StringComparison.Ordinal))
            {
                return "low-value-slow-resource";
            }

            // The composite node path is skipped only when its per-node subresources were found;
            // otherwise it stays the sole source of that node data.
            if (nodeSubresourcesDiscovered && CompositeNodePath.IsMatch(path))
            {
                return "composite-covered-by-node-subresources";
            }

            return null;
        }

        /// <summary>
        /// True when at least one discovered endpoint is the per-node hardware template (with the
        /// literal &lt;LNN&gt; placeholder), advertises GET in any letter case, and is not rejected
        /// by IsBlacklistedPath.
        /// </summary>
        internal static bool HasReadableNodeHardware(IEnumerable<DiscoveredEndpoint> discovered)
        {
            return discovered.Any(e => e.Path.EndsWith("/cluster/nodes/<LNN>/hardware", StringComparison.Ordinal)
                && e.Methods.Contains("GET", StringComparer.OrdinalIgnoreCase) && !IsBlacklistedPath(e.Path));
        }

        /// <summary>
        /// Matches the node list itself rather than a single node; see AggregateNodeInventoryPath
        /// for examples.
        /// </summary>
        internal static bool IsAggregateNodeInventory(string endpoint)
        {
            return AggregateNodeInventoryPath.IsMatch(endpoint);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first that fails gives the reason: GET must be
        /// advertised, every required query argument must be supplied, and an unkeyed
        /// statistics/current read is skipped.
        /// </summary>
        internal static string GetDynamicReadSkipReason(DiscoveredEndpoint endpoint, string requestPath)
        {
            if (!endpoint.Methods.Contains("GET", StringComparer.OrdinalIgnoreCase))
            {
                return "GET-not-advertised";
            }

            // Only arguments with '=' and a non-empty value count as supplied, and their names are
            // URL-unescaped. For example, "?lnn=1&zone=&x" supplies only "lnn", because "zone" has
            // an empty value and "x" has no '='.
            var parts = requestPath.Split('?', 2);
            var query = parts.Length == 2 ? parts[1].Split('&') : [];
            var supplied = new HashSet<string>(
                query.Where(static a => a.Contains('=') && a[(a.IndexOf('=') + 1)..].Length > 0).Select(static a => Uri.UnescapeDataString(a[..a.IndexOf('=')])),
                StringComparer.Ordinal);
            // A null RequiredQueryArguments compares as not true, so an endpoint without a
            // required list passes this check.
            if (endpoint.RequiredQueryArguments?.Any(name => !supplied.Contains(name)) == true)
            {
                // Such a GET is rejected without its required arguments.
                return "required-query-arguments-unresolved";
            }

            // Supplying either "keys" or "key" lets the read through; the test uses the path
            // without its query.
            if (parts[0].EndsWith("/statistics/current", StringComparison.Ordinal) &&
                !supplied.Contains("keys") && !supplied.Contains("key"))
            {
                // Covered by the keyed statistics collection.
                return "covered-by-keyed-statistics-collection";
            }

            // Null means none of the rules applies and the endpoint should be read.
            return null;
        }

        // ----- Authentication -----
        /// <summary>The connection stage's browser check message, or null while no browser URL is known.</summary>
        internal string ConnectionStageBrowserCheck()
        {
            // While _browserUrl is unset there is nothing for a browser check to point at, so null
            // is returned.
            return _browserUrl == null ? null : TlsHandshakeMessages.BrowserCheck(_browserUrl, DeviceName);
        }

        /// <summary>
        /// Returns the classifier's result only when it describes a real handshake failure, so a
        /// non-null result always means the TLS handshake itself was refused. An unclassified
        /// exception and the NotHandshake kind both give null.
        /// </summary>
        internal static TlsHandshakeFailure TlsHandshakeRefusal(Exception exception)
        {
            var failure = TlsHandshakeClassifier.Classify(exception);
            if (failure is null || failure.Kind == TlsHandshakeFailureKind.NotHandshake)
            {
                return null;
            }

            return failure;
        }

        /// <summary>
        /// Sets the client field and the resolver together; assigning _http alone would leave the
        /// resolver sending requests through the previous client.
        /// </summary>
        private void UseClient(HttpClient client)
        {
            _http = client;
            _resolver.UseClient(client);
        }

        /// <summary>
        /// Sets report.Action before Record, so both the log entry and the evidence file carry the
        /// action taken. It then builds the handshake exception from the finding, device name,
        /// port, accepted protocol and browser URL, stores it in TlsStop, and returns it for the
        /// caller to throw.
        /// </summary>
        private PowerScaleTlsHandshakeException Stop(ScanConfig scanConfig, TlsCheckReport report, string action, Exception cause)
        {
            report.Action = action;
            Record(scanConfig, report);
            TlsStop = new PowerScaleTlsHandshakeException(
                report.Finding,
                TlsHandshakeMessages.For(report.Finding, DeviceName, report.Port, report.AcceptedWith, _browserUrl),
                cause)
            {
                CorrelationId = TlsCorrelationId
            };
            return TlsStop;
        }

        /// <summary>
        /// Logs the report first, then tries to write it as evidence into the scan's directory.
        /// </summary>
        private void Record(ScanConfig scanConfig, TlsCheckReport report)
        {
            TlsConnectionCheck.Log(_logger, "PowerScale", report);
            TlsConnectionCheck.TryWriteEvidence(_logger, "PowerScale", scanConfig.DirectoryPath, report);
        }

        /// <summary>
        /// Reports the version probe's answer as the wrong product, using failure code
        /// not_expected_product against the VersionProbe method. The message falls back to
        /// PowerScaleConstants.DefaultPort when no port was given, and includes the browser check
        /// text when a browser URL is known.
        /// </summary>
        private PowerScaleSignInException NotOneFsOnProbe(string host, int? port, int status)
        {
            var failure = new PowerScaleSignInFailure("not_expected_product", VersionProbe, status);
            _logger.LogWarning(
                "PowerScale: Version probe answer is not the OneFS API. CorrelationId={CorrelationId} Host={Host} HttpStatus={HttpStatus}",
                TlsCorrelationId, HostLogText.Describe(host), status);
            SignInStop = new PowerScaleSignInException(failure, PowerScaleSignInMessages.For(failure, port ?? PowerScaleConstants.DefaultPort, ConnectionStageBrowserCheck()))
            {
                CorrelationId = TlsCorrelationId
            };
            return SignInStop;
        }

        /// <summary>
        /// Only a 401 from a method other than "jwt" yields a sign_in_rejected failure; every other
        /// status, and a 401 from jwt, gives null. For example, ("session", 401) fails, while
        /// ("jwt", 401) and ("basic", 403) give null.
        /// </summary>
        internal static PowerScaleSignInFailure StopsSignIn(string method, int? status)
        {
            if (status != 401 || method == "jwt")
            {
                return null;
            }

            return new PowerScaleSignInFailure("sign_in_rejected", method, status);
        }

        /// <summary>
        /// Picks one failure when no sign-in method succeeded, by priority: any 403, then any 429
        /// or 503, then any timeout, then whether the answers looked like the expected API. Each
        /// pass checks jwt, then session, then basic, and jwt is left out when null; session and
        /// basic must not be null. For example, session 503 with basic 403 gives access_denied on
        /// basic, because the 403 pass runs first.
        /// </summary>
        internal static PowerScaleSignInFailure NoSignInAnswer(SignInStep jwt, SignInStep session, SignInStep basic)
        {
            (string Method, SignInStep Step)[] steps = jwt is null
                ? new (string, SignInStep)[] { ("session", session), ("basic", basic) }
                : new (string, SignInStep)[] { ("jwt", jwt), ("session", session), ("basic", basic) };

            foreach (var (method, step) in steps)
            {
                if (step.Status == 403)
                {
                    return new PowerScaleSignInFailure("access_denied", method, 403);
                }
            }

            foreach (var (method, step) in steps)
            {
                if (step.Status is 429 or 503)
                {
                    return new PowerScaleSignInFailure("server_busy", method, step.Status);
                }
            }

            foreach (var (method, step) in steps)
            {
                if (step.TimedOut)
                {
                    // A timed-out step has no HTTP status, so the failure carries null.
                    return new PowerScaleSignInFailure("request_timed_out", method, null);
                }
            }

            // When neither session nor basic answered like the expected API, the endpoint is
            // treated as the wrong product and reported against basic.
            if (!session.AnsweredAsOneFs && !basic.AnsweredAsOneFs)
            {
                return new PowerScaleSignInFailure("not_expected_product", "basic", basic.Status);
            }

            // When session answered like the API but basic did not, the unexpected response is
            // reported against session with session's status.
            if (!basic.AnsweredAsOneFs)
            {
                return new PowerScaleSignInFailure("unexpected_response", "session", session.Status);
            }

            // When basic answered like the API and no earlier rule matched, the response is
            // reported against basic.
            return new PowerScaleSignInFailure("unexpected_response", "basic", basic.Status);
        }

        /// <summary>
        /// Logs the failure code, method and status under the correlation id, then returns an
        /// AuthResult with a null first argument, Cookie style and the failure.
        /// </summary>
        private AuthResult SignInFailed(PowerScaleSignInFailure failure, string host)
        {
            _logger.LogWarning(
                "PowerScale: Sign-in failed. CorrelationId={CorrelationId} Host={Host} SignInFailure={SignInFailure} SignInMethod={SignInMethod} HttpStatus={HttpStatus}",
                TlsCorrelationId, HostLogText.Describe(host), failure.Code, failure.Method, failure.HttpStatus);
            return new AuthResult(null, AuthStyle.Cookie, failure);
        }

        /// <summary>
        /// Lowercase words that name state-changing operations, such as reboot, delete and update.
        /// </summary>
        private static readonly string[] SafetyKeywords = ["reboot", "shutdown", "format", "add", "delete", "reset", "remove", "abort", "cancel", "stopfail", "smartfail", "rekey", "apply", "disable", "pause", "update"];

        /// <summary>
        /// Path fragments for action, maintenance and slow endpoints, with a note beside each
        /// group; IsBlacklistedPath is what HasReadableNodeHardware checks against.
        /// </summary>
        private static readonly string[] BlacklistedPathFragments =
            ["/purpose",                        // join/setup driver
             "/suspend",                        // power/thermal suspend
             "/firmware",                       // firmware writes (never GET either)
             "/catalog/clean", "/catalog/export", "/catalog/import",
             "/catalog/readme", "/catalog/repair", "/catalog/verify",
                                                // best-practices catalog files (not needed here)
             "/cluster/diagnostics/gather/start", "/cluster/diagnostics/gather/stop",
             "/cluster/diagnostics/netlogger/start", "/cluster/diagnostics/netlogger/stop",
             "/connectivity/data", "/connectivity/license", "/connectivity/payload",
                                                // ESRS "send now" actions
             "/event/events",                   // POST posts events
             "/id-resolution/domains", "/id-resolution/lins",
                                                // POST resolution actions (GET is id->name lookups)
             "/keymanager/kmip/server/verify",  // KMIP server connection check
             "/network/dnscache/flush",
             "/network/sc-rebalance-all",
             "/protocols/nfs/netgroup/check", "/protocols/nfs/reload",
                                                // NFS export maintenance actions
             "/statistics/history",             // GET is history query (timeout-prone)
             "/statistics/summary/cloud", "/statistics/summary/heat",
             "/upgrade/cluster/commit", "/upgrade/cluster/resume",
             "/upgrade/cluster/retry_last_action", "/upgrade/cluster/rollback",
             "/upgrade/cluster/upgrade"];

        /// <summary>
        /// Ordered newest first and not contiguous: versions such as 8, 7, 5, 3 and 2 do not
        /// appear.
        /// </summary>
        private static readonly int[] PreferredVersions = [23, 22, 21, 20, 19, 18, 17, 16, 15, 14, 13, 12, 11, 10, 9, 6, 4, 1];

        /// <summary>
        /// Protocol listing paths; all five also appear in EndpointCatalog.
        /// </summary>
        private static readonly string[] ZoneScopedProtocolEndpoints =
            ["/protocols/nfs/exports", "/protocols/nfs/exports-summary",
             "/protocols/smb/shares", "/protocols/smb/shares-summary",
             "/protocols/s3/buckets"];

        /// <summary>
        /// Fifteen seconds per discovery request.
        /// </summary>
        private static readonly TimeSpan DiscoveryRequestTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Samples to request per statistics bucket. Worked spans: 288 five-minute samples cover 24
        /// hours, 168 hourly samples cover 7 days, 30 daily samples cover 30 days, and 52 weekly
        /// samples cover 52 weeks.
        /// </summary>
        private static readonly Dictionary<string, int> BucketSampleDepthLimited = new()
        {
            ["now"] = 240, ["5m"] = 288, ["1h"] = 168, ["1d"] = 30, ["1w"] = 52
        };

        // -1 requests every retained sample for the bucket.
        private static readonly Dictionary<string, int> BucketSampleDepthUnlimited = new()
        {
            ["now"] = -1, ["5m"] = 10000, ["1h"] = 10000, ["1d"] = 10000, ["1w"] = 10000
        };

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive property matching when
        /// reading.
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

        // platform -> (path, fileName, collectionKey)
        private static readonly (int MinPlatform, string Path, string FileName, string CollectionKey)[] EndpointCatalog =
        [
            (1,  "/cluster/identity",         "cluster_identity.json",  null),
            (1,  "/cluster/nodes",            "cluster_nodes.json",     null),
            (1,  "/cluster/config",           "cluster_config.json",    null),
            (3,  "/cluster/version",          "cluster_version.json",   null),
            (1,  "/cluster/statfs",           "cluster_statfs.json",    null),
            (1,  "/cluster/time",             "cluster_time.json",      null),
            (1,  "/cluster/timezone",         "cluster_timezone.json",  null),

            // Statistics summaries
            (4,  "/statistics/summary/system",   "stats_system.json",  null),
            (4,  "/statistics/summary/client",   "stats_client.json",  null),
            (4,  "/statistics/summary/node",     "stats_node.json",    null),
            (5,  "/statistics/summary/workload", "stats_workload.json", null),

            // Current stats keyed
            (4,  "/statistics/current?keys=cluster.cpu.sys.avg,cluster.cpu.user.avg,cluster.cpu.idle.avg,cluster.net.ext.bytes.in.rate,cluster.net.ext.bytes.out.rate,cluster.health",
                 "stats_current_key_sample.json", null),

            (6,  "/statistics/summary/drive",     "statistics_summary_drive.json", null),
            (6,  "/statistics/summary/protocol",  "statistics_summary_protocol.json", null),
            (4,  "/statistics/keys",              "statistics_keys.json", null),
            (6,  "/statistics/summary/cache",     "statistics_summary_cache.json", null),

            // Protocols (read-first enumeration)
            (1,  "/protocols/nfs/exports",         "nfs_exports.json", "exports"),
            (1,  "/protocols/nfs/exports-summary", "nfs_exports_summary.json", null),
            (1,  "/protocols/smb/shares",          "smb_shares.json", "shares"),
            (1,  "/protocols/smb/shares-summary", "smb_shares_summary.json", null),
            (10, "/protocols/s3/buckets",          "s3_buckets.json", "buckets"),
            (1,  "/protocols/nfs/settings/global", "nfs_settings_global.json", null),
            (1,  "/protocols/smb/settings/global", "smb_settings_global.json", null),
            (1,  "/smb/settings",                  "smb_settings.json", null),
            (1,  "/protocols/ftp/settings",        "ftp_settings.json", null),
            (1,  "/protocols/hdfs/settings",       "hdfs_settings.json", null),
            (1,  "/protocols/ndmp/settings",       "ndmp_settings.json", null),

            // Quotas
            (1,  "/quota/quotas",                  "quotas.json",  "quotas"),
            (9,  "/quota/settings",                "quota_settings.json", null),

            // Snapshots
            (1,  "/snapshot/snapshots",            "snapshots.json", "snapshots"),
            (1,  "/snapshot/snapshots-summary",    "snapshot_snapshots_summary.json", null),
            (9,  "/snapshot/settings",            "snapshot_settings.json", null),

            // Data reduction
            (1,  "/dedupe/dedupe-summary",        "dedupe_summary.json", null),
            (11, "/dedupe/reports",               "dedupe_reports.json", null),
            (11, "/dedupe/settings",              "dedupe_settings.json", null),
            (11, "/dedupe/stats",                 "dedupe_stats.json", null),

            // Performance
            (4,  "/statistics/operations",         "stats_operations.json",  null),
            (4,  "/statistics/protocols",          "stats_protocols.json",   null),
            (1,  "/quota/reports",                 "quota_reports.json", "reports"),

            // Cloud / CloudPools / file pool policies
            (7,  "/cloud/pools",                   "cloud_pools.json", null),
            (7,  "/cloud/accounts",                "cloud_accounts.json", null),
            (3,  "/cloud/settings",                "cloud_settings.json", null),
            (3,  "/cloud/jobs",                    "cloud_jobs.json", null),
            (3,  "/filepool/policies",             "filepool_policies.json", null),
            (3,  "/filepool/default-policy",       "filepool_default_policy.json", null),
            // DataMover jobs, read-only
            (15, "/datamover/jobs",                "datamover_jobs.json",     null),

            // Storage pools / node pools and file pool tiers (read-first enumeration)
            (1,  "/storagepool/status",            "storage_pool_status.json", null),
            (1,  "/storagepool/nodepools",         "storage_pool_nodepools.json", null),
            (1,  "/storagepool/tiers",             "storage_pool_tiers.json", null),
            (1,  "/storagepool/unprovisioned",     "storage_pool_unprovisioned.json", null),
            (3,  "/storagepool/storagepools",          "storagepools.json", null),
            (3,  "/storagepool/settings",              "storagepool_settings.json", null),

            // Networking
            (1,  "/network/groupnets",             "network_groupnets.json", null),
            (1,  "/network/pools",                 "network_pools.json", null),
            (1,  "/network/interfaces",            "network_interfaces.json", null),
            (1,  "/network/dnscache",             "network_dnscache.json", null),
            (1,  "/network/external",             "network_external.json", null),
            (1,  "/network/rules",                "network_rules.json", null),
            // Jobs and sync
            (9,  "/sync/policies",                 "sync_policies.json", null),
            (9,  "/sync/reports",                 "sync_reports.json", "reports"),
            (9,  "/sync/settings",                "sync_settings.json", null),
            (9,  "/sync/jobs",                    "sync_jobs.json", null),
            // Antivirus
            (11, "/antivirus/settings",            "antivirus_settings.json", null),
            (11, "/antivirus/policies",            "antivirus_policies.json", null),

            // Access and compliance
            (21, "/security/mfa/providers",        "mfa_providers.json", null),
            (21, "/firewall/policies",             "firewall_policies.json", null),
            (11, "/auth/log",                      "auth_log.json", null),
            (1,  "/job/types",                     "job_types.json", null),
            (6,  "/job/jobs",                      "jobs.json", "jobs"),
            (6,  "/job/statistics",                "job_statistics.json", null),
            (6,  "/event/eventlists",              "eventlists.json", "eventlists"),
            (6,  "/event/settings",                "event_settings.json", null),

            // Upgrade and platform health
            (11, "/upgrade/cluster",                "upgrade_cluster.json",  null),
            (11, "/cluster/firmware/status",        "firmware_status.json",   null),
            (11, "/cluster/firmware/progress",      "firmware_progress.json", null),

            // Diagnostics and OneFS health
            // Status is read; gather actions are blacklisted.
            (1,  "/cluster/diagnostics/gather/status", "diagnostics_status.json", null),
            // Health items.
            (1,  "/healthcheck/items",             "healthcheck_items.json", null),
            // Drives
            (5,  "/cluster/nodes/{lnn}/drives",    "node_${lnn}_drives.json", null),
            (1,  "/hardwarestatus",               "hardwarestatus.json", null),
            // Licensing
            (5,  "/license/licenses",             "licenses.json", null),

            // Audit, SNMP, and file-system settings
            (1,  "/audit/settings",               "audit_settings.json", null),
            (1,  "/audit/topics",                 "audit_topics.json", null),
            (1,  "/snmp/settings",                "snmp_settings.json", null),
            (1,  "/fsa/settings",                 "fsa_settings.json", null),
            (1,  "/filesystem/settings/access-time", "access_time.json", null),

            // MetadataIQ settings and indexes
            (21, "/metadataiq/settings",         "metadataiq_settings.json", null),
            (21, "/metadataiq/indexes",        "metadataiq_indexes.json", null),

            // S3 status and settings, file-to-object sync policies and reports
            (22, "/protocols/s3/status",        "s3_cluster_status.json", null),
            (22, "/protocols/s3/global-settings", "s3_global_settings.json", null),
            (22, "/sync/file-to-object/policies", "sync_file_to_object_policies.json", null),
            (22, "/sync/file-to-object/reports",  "sync_file_to_object_reports.json", null)
        ];

        /// <summary>
        /// Where a probe path also appears in EndpointCatalog, the third argument equals that
        /// entry's MinPlatform, as with /statistics/keys at 4 and /sync/policies at 9; /zones,
        /// /auth/users and /performance/datasets are not in EndpointCatalog.
        /// </summary>
        private static readonly FamilyProbeDefinition[] FamilyProbeCatalog =
        [
            new("cluster", "/cluster/identity", 1),
            new("statistics", "/statistics/keys", 4),
            new("license", "/license/licenses", 5),
            new("quota", "/quota/quotas", 1),
            new("zones", "/zones", 1),
            new("nfs", "/protocols/nfs/exports", 1),
            new("smb", "/protocols/smb/shares", 1),
            new("snapshot", "/snapshot/snapshots", 1),
            new("sync", "/sync/policies", 9),
            new("job", "/job/jobs", 6),
            new("network", "/network/groupnets", 1),
            new("auth", "/auth/users", 1),
            new("performance", "/performance/datasets", 7)
        ];

        /// <summary>
        /// Requires a numeric /platform/N prefix and a numeric node number. For example,
        /// "/platform/12/cluster/nodes/3" and "/platform/12/cluster/nodes/3/state" match, while
        /// "/cluster/nodes/3" and "/platform/12/cluster/nodes/3/drives" do not.
        /// </summary>
        private static readonly Regex CompositeNodePath = new("^/platform/\\d+/cluster/nodes/\\d+(/state)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The platform prefix and the query are optional. For example, "/cluster/nodes" and
        /// "/platform/16/cluster/nodes?timeout=5" match, while "/cluster/nodes/1" does not.
        /// </summary>
        private static readonly Regex AggregateNodeInventoryPath = new("^(/platform/\\d+)?/cluster/nodes(\\?.*)?$", RegexOptions.CultureInvariant);
    }
