/*
 * Runs the REST side of a NetApp ONTAP scan and sorts out how REST and legacy ZAPI collection
 * together covered the cluster. TryRestApiScanAsync reads the cluster nodes endpoint first. It
 * records the nodes in the shared scan state and sets _restBootstrapSucceeded, and
 * DetermineCoverageSurface later reads both. MakeRestApiCalls then walks a fixed endpoint list and
 * writes each response to its own JSON file, and per-resource fetchers add node, aggregate and
 * volume subresources. A subresource family that answers 404 "API not found" is recorded once in a
 * lock-guarded set, so later resources skip it. The authentication session is cached after the
 * first success, and finalization moves the scan directory under the collected path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Diagnostics;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.Core.Utils;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage
{
    using File = System.IO.File;
    /// <summary>
    /// Collects information from a NetApp cluster (ONTAP) using the syntax used for API calling, XML etc
    ///
    /// </summary>
    public partial class NetAppCluster : IDisposable
    {
        /// <summary>
        /// Creates the shared scan state lazily on first use. Nodes, warnings, the ZAPI-skipped
        /// flag and unsupported subresources recorded through this method all go into the same
        /// instance.
        /// </summary>
        private NetAppScanState EnsureScanState() => _scanState ??= new NetAppScanState();

        /// <summary>
        /// The order of the checks decides the answer. A successful REST bootstrap always wins over
        /// node sources: RestOnly if ZAPI coverage was also skipped, otherwise Hybrid. Without a
        /// REST bootstrap, a single node sourced from "Zapi" yields ZapiOnly even if "Rest" nodes
        /// are also present, because that check comes first.
        /// </summary>
        private string DetermineCoverageSurface(NetAppScanState detail)
        {
            if (_restBootstrapSucceeded && detail.ZapiCoverageSkipped)
                return "RestOnly";

            if (_restBootstrapSucceeded)
                return "Hybrid";

            if (detail.Nodes.Any(node => string.Equals(node.Source, "Zapi", StringComparison.OrdinalIgnoreCase)))
                return "ZapiOnly";

            if (detail.Nodes.Any(node => string.Equals(node.Source, "Rest", StringComparison.OrdinalIgnoreCase)))
                return "RestOnly";

            return "Unknown";
        }

        /// <summary>
        /// Gives RestFirst only when coverage is RestOnly and the identity surface equals "Rest",
        /// ignoring case. A RestOnly coverage with any other identity falls through to Auto, and so
        /// does Unknown coverage. Hybrid and ZapiOnly pass through whatever the identity is.
        /// </summary>
        private static string DetermineCollectionMode(string identitySurface, string coverageSurface)
        {
            return (coverageSurface, identitySurface) switch
            {
                ("RestOnly", var surface) when string.Equals(surface, "Rest", StringComparison.OrdinalIgnoreCase) => "RestFirst",
                ("Hybrid", _) => "Hybrid",
                ("ZapiOnly", _) => "ZapiOnly",
                _ => "Auto"
            };
        }

        /// <summary>
        /// The endpoint wins when both flags are true, so the legacy field is chosen only when the
        /// endpoint is unavailable and the field is available. With neither flag set, the result is
        /// None.
        /// </summary>
        internal static VolumeSnapshotsFetchMode DetermineVolumeSnapshotsFetchMode(bool snapshotsEndpoint, bool snapshotsField)
        {
            if (snapshotsEndpoint)
                return VolumeSnapshotsFetchMode.Endpoint;

            return snapshotsField ? VolumeSnapshotsFetchMode.LegacyField : VolumeSnapshotsFetchMode.None;
        }

        /// <summary>
        /// True only when the REST cluster identity was confirmed and the category is one of the
        /// six listed. For example, LoginRejected with no confirmed REST identity returns false, so
        /// that ZAPI failure is not downgraded.
        /// </summary>
        internal static bool ShouldDowngradeZapiFailureAfterRestSuccess(bool restClusterIdentityConfirmed, NetAppErrorCategory category)
        {
            return restClusterIdentityConfirmed
                && category is NetAppErrorCategory.LoginRejected
                    or NetAppErrorCategory.PermissionDenied
                    or NetAppErrorCategory.NoClusterNodes
                    or NetAppErrorCategory.NotOntap
                    or NetAppErrorCategory.LegacyInterfaceSuspended
                    or NetAppErrorCategory.LegacyInterfaceUnavailable;
        }

        /// <summary>
        /// The notice says REST data was collected only when the bootstrap flag is set. Otherwise
        /// it reports just that the legacy endpoint did not respond successfully.
        /// </summary>
        internal static string BuildZapiCanarySkipNotice(bool restBootstrapSucceeded)
        {
            return restBootstrapSucceeded
                ? "Connected to ONTAP and collected REST data. Legacy XML/ZAPI collection was skipped because ZAPI was unavailable or not permitted for this system/account."
                : "Legacy XML/ZAPI collection was skipped because the endpoint was unavailable or did not respond successfully.";
        }

        /// <summary>
        /// Classifies the exception, then either returns false without touching any state, leaving
        /// the caller to handle the failure, or turns the ZAPI failure into a recorded warning. In
        /// the second case it marks ZAPI coverage as skipped and refreshes the scan result's
        /// warning flag and message. Once ZAPI coverage is skipped and the REST bootstrap has
        /// succeeded, DetermineCoverageSurface reports RestOnly.
        /// </summary>
        private bool TryDowngradeZapiCoverageGapAfterRestSuccess(ScanResult scanResult, string hostname, Exception ex, bool restClusterIdentityConfirmed)
        {
            var category = ClassifyErrorCategory(ex, ex.Message);
            if (!ShouldDowngradeZapiFailureAfterRestSuccess(restClusterIdentityConfirmed, category))
                return false;

            var detail = EnsureScanState();
            // Each category allowed by the guard above gets its own explanatory text. The
            // LegacyInterfaceSuspended text also tells the user what to ask their storage
            // administrator.
            var message = category switch
            {
                NetAppErrorCategory.LoginRejected =>
                    "Legacy XML/ZAPI collection was skipped because this account is not authorized for ZAPI. REST data collection completed successfully.",
                NetAppErrorCategory.PermissionDenied =>
                    "Legacy XML/ZAPI collection was skipped because this account lacks ZAPI permissions. REST data collection completed successfully.",
                NetAppErrorCategory.NoClusterNodes =>
                    "Connected to ONTAP and collected REST data. Legacy XML/ZAPI node discovery returned no cluster node data, so ZAPI-only collection was skipped.",
                NetAppErrorCategory.NotOntap =>
                    "Connected to ONTAP and collected REST data. A later ZAPI check returned contradictory identity data, so ZAPI-only collection was skipped.",
                NetAppErrorCategory.LegacyInterfaceSuspended =>
                    "Connected to the NetApp cluster and collected REST data. Legacy ONTAPI/ZAPI is suspended on this system (ONTAP errno 61253, a deprecated interface), so ZAPI-only collection was skipped. If legacy collection is required, ask your storage administrator whether ONTAPI can be enabled for this ONTAP version.",
                NetAppErrorCategory.LegacyInterfaceUnavailable =>
                    "Connected to the NetApp cluster and collected REST data. The legacy XML/ZAPI version endpoint is unavailable or not permitted for this account, so ZAPI-only collection was skipped.",
                _ => ex.Message
            };

            // The warning is stored with DisplayToUser false. The result's HasNonFatalWarnings is
            // then taken from the state's HasUserVisibleWarnings rather than being set to true
            // outright.
            detail.AddWarning(new NetAppCollectorWarning
            {
                Category = category,
                Message = message,
                DisplayToUser = false
            });
            // Must run before the result is updated, so the rendered scan message reflects the
            // skipped ZAPI coverage.
            detail.MarkZapiCoverageSkipped();
            scanResult.HasNonFatalWarnings = detail.HasUserVisibleWarnings;
            // RenderScanMessage can return null, in which case the existing scan message is kept
            // unchanged.
            scanResult.ScanMessage = detail.RenderScanMessage(scanResult.ScanMessage) ?? scanResult.ScanMessage;

            _logger.LogInformation(
                "REST collection completed for {Host}; legacy XML/ZAPI is unavailable. Category={Category}",
                hostname,
                category);

            return true;
        }

        /// <summary>
        /// Mirrors the scan directory under CollectedPath. A path beneath CollectBasePath keeps its
        /// relative part, while any other path keeps only its last folder name. For example,
        /// CollectBasePath/x/y maps to CollectedPath/x/y, and /elsewhere/y maps to CollectedPath/y.
        /// On any exception it logs, leaves DirectoryPath pointing at the original folder and
        /// returns false.
        /// </summary>
        private async Task<bool> FinalizeScanDirectoryAsync(ScanResult scanResult, ScanConfig scanConfig)
        {
            try
            {
                var currentDirectoryPath = scanConfig.DirectoryPath;
                // The base-path test is a case-insensitive string prefix match, not a path-aware
                // comparison.
                var relativePath = currentDirectoryPath.StartsWith(ApplicationPaths.CollectBasePath, StringComparison.OrdinalIgnoreCase)
                    ? Path.GetRelativePath(ApplicationPaths.CollectBasePath, currentDirectoryPath)
                    : Path.GetFileName(currentDirectoryPath);

                var collectedPath = Path.Combine(ApplicationPaths.CollectedPath, relativePath);

                _logger.LogInformation($"NetApp: Finalizing scan directory from '{currentDirectoryPath}' to '{collectedPath}'");

                // The scan's success flag goes along with moveOnSuccess, and the manager returns
                // the path the directory ended up at. That path replaces DirectoryPath on the
                // result.
                var finalizedPath = await _scanDirectoryManager.FinalizeScanDirectoryAsync(
                    currentDirectoryPath,
                    collectedPath,
                    isSuccessful: scanResult.IsSuccessful,
                    moveOnSuccess: true);

                scanResult.DirectoryPath = finalizedPath;

                _logger.LogInformation("NetApp: Directory finalization completed. Final path: '" + finalizedPath + "'");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "NetApp: Failed to finalize scan directory for " + scanConfig.Hostname);
                scanResult.DirectoryPath = scanConfig.DirectoryPath;
                return false;
            }
        }

        /// <summary>
        /// The client comes only from the resolver entry keyed "NetApp"; the scan config passed in
        /// does not affect which client is returned.
        /// </summary>
        private HttpClient CreateHttpClient(ScanConfig scanConfig)
        {
            return _httpResolver.Get("NetApp");
        }

        /// <summary>
        /// Authenticates at most once per instance: while _authSession is set, later calls return
        /// immediately. A failed outcome throws before _authSession is assigned, so the next call
        /// tries again. Null credentials are replaced with empty strings on both the fallback path
        /// and the authenticator path.
        /// </summary>
        private async Task EnsureAuthenticatedAsync(ScanConfig cfg, ScanTask status, CancellationToken ct)
        {
            if (_authSession is not null) return;

            var authenticator = _authResolver.Get("NetApp");
            if (authenticator is null)
            {
                // Without a registered authenticator, a basic session is built from the plain
                // username and password, and no network call is made here.
                _logger.LogWarning("No IAuthenticator registered for NetApp; falling back to BasicAuthSession.");
                _authSession = BasicAuthSession.FromPlain(cfg.Username ?? string.Empty, cfg.Password ?? string.Empty);
                return;
            }

            var input = new AuthInput(
                Host: cfg.Hostname ?? string.Empty,
                Port: ScanPort(cfg),
                Username: cfg.Username ?? string.Empty,
                Password: cfg.Password ?? string.Empty
            );

            var outcome = await authenticator.AuthenticateAsync(input, ct);
            // A reported success that carries no session is treated as a failure too. The
            // outcome's message is used when present, otherwise a generic text.
            if (!outcome.Success || outcome.Session is null)
                throw new AuthenticationException(outcome.Message ?? "NetApp authentication failed.");

            _authSession = outcome.Session;
            _logger.LogInformation("NetApp: authentication established (style: {Style})", outcome.Style);
        }


        /// <summary>
        /// Returns false in the tuple when the nodes call yields no JSON, when records is null, or
        /// when there are no records. In those cases _restBootstrapSucceeded is not set. For each
        /// node it collects metrics when the version allows, fetches statistics, tracks the highest
        /// version seen and appends the node to nodeInfoList. The scanResult instance passed in is
        /// returned unchanged apart from DeviceVersion.
        /// </summary>
        private async Task<(ScanResult, bool)> TryRestApiScanAsync(ScanResult scanResult, ScanConfig scanConfig, HttpClient client, List<(string Name, string Uuid)> nodeInfoList)
        {
            // Falls outside the per-endpoint REST collection, so scope it to a manifest.
            await using var manifest = BeginManifest(scanConfig.DirectoryPath, "general", "rest-bootstrap");

            var apiUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/cluster/nodes?fields={AllFields}";
            var filePath = Path.Combine(scanConfig.DirectoryPath, "api_cluster_nodes.json");

            var json = await MakeApiCallWithRetryAsync(client, apiUrl, filePath, scanConfig, "GET", null, true, false, 3, null, false, true);

            if (json == null)
            {
                return (scanResult, false);
            }
            else 
            {
                _logger.LogInformation("Successful API call to /api/cluster/nodes?fields=**");

                // The directory is ensured only after a successful response, before the per-node
                // metrics and statistics files are written into it.
                _scanDirectoryManager.EnsureCollectionDirectoryExists(scanConfig.DirectoryPath);
                var doc = JsonSerializer.Deserialize<Root>(json)!;
           
                var nodes = new List<NetAppNodeInfo>();

                if (doc?.records != null)
                {
                    foreach (var record in doc.records)
                    {
                        // Overwritten for every record, so the result carries the last node's
                        // version. For example, nodes at 9.8 then 9.12 leave "9.12". A missing
                        // version renders as ".".
                        scanResult.DeviceVersion = $"{record.version?.generation}.{record.version?.major}";
                        
                        // Metrics are fetched for generation 9 with major 8 or above, or for any
                        // generation 10 or later. For example, 9.7 is skipped while 9.8 and 10.0
                        // are fetched. A null version makes both comparisons false, so that node
                        // is skipped.
                        if ((record.version?.generation == 9 && record.version?.major >= 8) || record.version?.generation >= 10 )
                        {
                            await CollectNodeMetrics(scanConfig, client, record.uuid);
                        }

                        // Statistics are requested for every node regardless of version. After the
                        // first 404 "API not found", the once-gate makes the remaining nodes skip
                        // the request.
                        await FetchNodeStatistics(client, scanConfig, record.uuid);

                        try
                        {
                            var gen = record.version?.generation ?? 0;
                            var major = record.version?.major ?? 0;

                            // Keeps the highest version seen, comparing generation first and major
                            // second. For example, from (9,8), a 9.10 record moves it to (9,10),
                            // while 9.7 and 8.3 leave it unchanged. A missing version counts as
                            // 0.0.
                            if (gen > _clusterVersion.Major || (gen == _clusterVersion.Major && major > _clusterVersion.Minor))
                            {
                                _clusterVersion = (gen, major);
                            }
                        }
                        catch { }
                            // The caller's list is filled in place, so the node names and UUIDs
                            // stay available even though only the scan result and a flag are
                            // returned.
                            nodeInfoList.Add((record.name, record.uuid));
                        nodes.Add(new NetAppNodeInfo
                        {
                            Name = record.name,
                            Uuid = record.uuid,
                            SerialNumber = record.serial_number,
                            Version = $"{record.version?.generation}.{record.version?.major}",
                            Source = "Rest"
                        });
                    }

                    // Guards an empty records array: it returns false before any nodes are
                    // recorded or the bootstrap flag is set.
                    if (nodes.Count == 0)
                        return (scanResult, false);

                    // This is the only place in this part where _restBootstrapSucceeded becomes
                    // true, and it happens only after the nodes are stored in the shared scan
                    // state.
                    EnsureScanState().RecordClusterNodes(nodes);
                    _restBootstrapSucceeded = true;
                }
                else
                {
                    return (scanResult, false);
                }


                return (scanResult, true);
            }
            
        }
        /// <summary>
        /// Makes one call and writes one file per entry in LongIntervals. The file name embeds both
        /// the node UUID and the interval, so neither nodes nor intervals overwrite each other's
        /// output.
        /// </summary>
        private async Task CollectNodeMetrics(ScanConfig scanConfig, HttpClient client, string uuid)
        {
            foreach (var interval in LongIntervals)
            {
                var metricsUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/cluster/nodes/{uuid}/metrics?fields=**&interval={interval}";
            var metricsFileName = $"api_cluster_nodes_metrics_{uuid}_{interval}.json";
            var metricsFilePath = Path.Combine(scanConfig.DirectoryPath, metricsFileName);
           
            await MakeApiCallWithRetryAsync(client, metricsUrl, metricsFilePath, scanConfig);
            }
        }
        /// <summary>
        /// Optional node performance detail (CPU busy, network/FC/disk throughput). Old ONTAP builds may omit
        /// this REST subtree; the sizing facts it carries are already captured by the api/cluster/nodes?fields=**
        /// capture, so a miss here is recorded once as an unsupported subresource.
        /// </summary>
        private async Task FetchNodeStatistics(HttpClient client, ScanConfig scanConfig, string uuid)
        {
            // Goes through the family once-gate, so a node-statistics 404 "API not found" on one
            // node stops the request for every later node in the scan.
            var url = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/cluster/nodes/{uuid}/statistics";
            var file = Path.Combine(scanConfig.DirectoryPath, "api_cluster_node_statistics_" + uuid + ".json");
            await FetchOptionalSubresourceOnceAsync(
                client,
                scanConfig,
                NodeStatisticsSubresourceFamily,
                url,
                file,
                "Node statistics remain available from the api/cluster/nodes?fields=** records.").ConfigureAwait(false);
        }

        /// <summary>
        /// Per-volume capacity analytics (physical_used_percent, compaction / dedupe / compression / SnapLock
        /// breakdown, file/dir percentages, growth-rate trend), fetched with the normal REST timeout.
        /// </summary>
        private async Task FetchVolumeCapacityAnalytics(HttpClient client, ScanConfig cfg, string uuid)
        {
            // Writes one file per volume, named by its UUID, and goes straight to the retrying
            // call without the once-gate.
            var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes/{uuid}/capacity-analytics";
            var file = Path.Combine(cfg.DirectoryPath, "api_storage_volume_capacity_analytics_" + uuid + ".json");
            await MakeApiCallWithRetryAsync(client, url, file, cfg, perRequestTimeout: NormalTimeout);
        }

        /// <summary>
        /// Streams the snapshots subresource of one volume page by page. When the pagination does not complete and
        /// no failure was recorded for the volume meanwhile, the volume coverage records an incomplete pagination.
        /// </summary>
        /// <remarks>
        /// <paramref name="omitReclaimableSpace"/>: when set, reclaimable_space is dropped from the requested fields.
        /// </remarks>
        private async Task FetchVolumeSnapshotsPaged(HttpClient client, ScanConfig cfg, string uuid, bool omitReclaimableSpace)
        {
            // When omitReclaimableSpace is set, the base field list is requested; otherwise the
            // list that includes reclaimable_space is used.
            var fields = omitReclaimableSpace
                ? SnapshotFieldsBase
                : SnapshotFieldsWithReclaimableSpace;

            var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes/{uuid}/snapshots?fields={fields}";
            var file = Path.Combine(cfg.DirectoryPath, "api_storage_volumes_snapshots_" + uuid + ".json");

            // Takes a snapshot of the volume coverage failure count before paging. If paging does
            // not finish and the count is unchanged, nothing else recorded the failure, so a
            // generic reason is recorded and a single failure is not counted twice. When no volume
            // coverage is set, nothing is recorded.
            var failedCallsBefore = _volumeCoverage.Value?.FailedCalls ?? 0;
            var wrote = await WritePagedCollectionAsync(client, cfg, url, file);
            if (!wrote && _volumeCoverage.Value is { } coverage && coverage.FailedCalls == failedCallsBefore)
                coverage.RecordFailure("snapshot_pagination_incomplete");
        }

        /// <summary>
        /// Fetches the legacy volume.snapshots field for a single, already-known volume uuid, for ONTAP deployments
        /// that predate the snapshots endpoint, so every snapshot record is attributed to its volume. Uses the
        /// normal REST timeout and is a best-effort fetch only.
        /// </summary>
        private async Task FetchVolumeSnapshotsLegacyField(HttpClient client, ScanConfig cfg, string uuid)
        {
            // Only the last path segment of the UUID is used, in both the URL and the file name.
            // For example, "a/b" becomes "b".
            var resolvedUuid = Path.GetFileName(uuid);
            var url = $"https://{cfg.Hostname}:{cfg.RemotePort}/api/storage/volumes/{resolvedUuid}?fields=snapshots";
            var file = Path.Combine(cfg.DirectoryPath, "api_storage_volumes_snapshots_legacy_" + resolvedUuid + ".json");
            await MakeApiCallWithRetryAsync(client, url, file, cfg, perRequestTimeout: NormalTimeout);
        }


        /// <summary>
        /// Deduplicates a fixed endpoint list and fetches each endpoint page by page into its own
        /// file while reporting progress. A failing endpoint is logged, counted and written out as
        /// a _failed.json marker, and the loop moves on. Cancellation is rethrown and stops the
        /// whole loop. After the loop, the qtree reconciliation and CIFS identity collection run on
        /// top of the files written.
        /// </summary>
        private async Task MakeRestApiCalls(HttpClient client, ScanConfig scanConfig, ScanTask scanStatus, ThrottledScanStatus ui)
        {
            var endpoints = new List<string>
{   "api/application/applications",
    "api/application/consistency-groups",
    "api/application/templates",
    "api/application/templates?protocol=san",
    "api/cloud/targets",
    "api/cluster",
    "api/cluster/chassis",
    "api/cluster/counter/tables",
    "api/cluster/counter/tables/qtree/rows",
    "api/cluster/firmware/history",
    "api/cluster/jobs",
    "api/cluster/metrics",
    "api/cluster/licensing/capacity-pools",
    "api/cluster/licensing/license-managers",
    "api/cluster/licensing/licenses",
    "api/cluster/mediators",
    "api/cluster/metrocluster",
    "api/cluster/metrocluster/dr-groups",
    "api/cluster/metrocluster/nodes",
    "api/cluster/metrocluster/operations",
    "api/cluster/metrocluster/svms",
    "api/cluster/nodes",
    "api/cluster/ntp/keys",
    "api/cluster/ntp/servers",
    "api/cluster/peers",
    "api/cluster/schedules",
    "api/cluster/sensors",
    "api/cluster/web",
    // Optional bulk files for name-service identity validation.
    "api/name-services/cache/group-membership/settings",
    "api/name-services/cache/host/settings",
    "api/name-services/cache/netgroup/settings",
    "api/name-services/cache/setting",
    "api/name-services/cache/unix-group/settings",
    "api/name-services/cache/unix-user/settings",
    "api/name-services/dns",
    "api/name-services/ldap",
    "api/name-services/ldap-schemas",
    "api/name-services/local-hosts",
    "api/name-services/name-mappings",
    "api/name-services/nis",
    "api/name-services/unix-groups",
    "api/name-services/unix-users",

    "api/network/ethernet/broadcast-domains",
    "api/network/ethernet/ports",
    "api/network/ethernet/switch/ports",
    "api/network/ethernet/switches",
    "api/network/fc/fabrics",
    "api/network/fc/interfaces",
    "api/network/fc/logins",
    "api/network/fc/ports",
    "api/network/fc/wwpn-aliases",
    "api/network/http-proxy",
    "api/network/ip/bgp/peer-groups",
    "api/network/ip/interfaces",
    "api/network/ip/routes",
    "api/network/ip/service-policies",
    "api/network/ip/subnets",
    "api/network/ipspaces",
    "api/protocols/active-directory",
    "api/protocols/audit",
    "api/protocols/cifs/group-policies",
    "api/protocols/cifs/home-directory/search-paths",
    "api/protocols/cifs/local-groups",
    "api/protocols/cifs/local-users",
    "api/protocols/cifs/netbios",
    "api/protocols/cifs/services",
    "api/protocols/cifs/sessions",
    "api/protocols/cifs/shadow-copies",
    "api/protocols/cifs/shadowcopy-sets",
    "api/protocols/cifs/shares",
    "api/protocols/cifs/unix-symlink-mapping",
    "api/protocols/cifs/users-and-groups/privileges",
    "api/protocols/fpolicy",
    "api/protocols/locks",
    "api/protocols/ndmp",
    "api/protocols/ndmp/sessions",
    "api/protocols/ndmp/svms",
    "api/protocols/nfs/connected-client-maps",
    "api/protocols/nfs/connected-client-settings",
    "api/protocols/nfs/connected-clients",
    "api/protocols/nfs/export-policies",
    "api/protocols/nfs/kerberos/interfaces",
    "api/protocols/nfs/kerberos/realms",
    "api/protocols/nfs/services",
    "api/protocols/nfs/tls/interfaces",
    "api/protocols/nvme/interfaces",
    "api/protocols/nvme/services",
    "api/protocols/nvme/subsystem-controllers",
    "api/protocols/nvme/subsystem-maps",
    "api/protocols/nvme/subsystems",
    "api/protocols/s3/buckets",
    "api/protocols/san/fcp/services",
    "api/protocols/san/igroups",
    "api/protocols/san/iscsi/credentials",
    "api/protocols/san/iscsi/services",
    "api/protocols/san/iscsi/sessions",
    "api/protocols/san/lun-maps",
    "api/protocols/san/portsets",
    "api/protocols/san/vvol-bindings",
    "api/protocols/vscan",
    "api/protocols/vscan/server-status",
    "api/security",
    "api/security/accounts",
    "api/security/anti-ransomware/suspects",
    "api/security/audit",
    "api/security/audit/destinations",
    "api/security/audit/messages",
    "api/security/authentication/cluster/oauth2",
    "api/security/authentication/duo/groups",
    "api/security/authentication/duo/profiles",
    "api/security/authentication/publickeys",
    "api/security/aws-kms",
    "api/security/azure-key-vaults",
    "api/security/certificates",
    "api/security/gcp-kms",
    "api/security/ipsec",
    "api/security/ipsec/ca-certificates",
    "api/security/ipsec/policies",
    "api/security/ipsec/security-associations",
    "api/security/key-manager-configs",
    "api/security/key-managers",
    "api/security/key-stores",
    "api/security/login/messages",
    "api/security/login/totps",
    "api/security/multi-admin-verify",
    "api/security/multi-admin-verify/approval-groups",
    "api/security/multi-admin-verify/requests",
    "api/security/multi-admin-verify/rules",
    "api/security/roles",
    "api/security/ssh",
    "api/security/ssh/svms",
    "api/snapmirror/policies",
    "api/snapmirror/relationships",
    "api/storage/aggregates",
    "api/storage/bridges",
    "api/storage/cluster",
    "api/storage/disks",
    "api/storage/file/clone/split-loads",
    "api/storage/flexcache/flexcaches",
    "api/storage/luns",
    "api/storage/namespaces",
    "api/storage/pools",
    "api/storage/ports",
    "api/storage/qos/policies",
    "api/storage/qos/qos-options",
    "api/storage/qos/workloads",
    "api/storage/qtrees",
    "api/storage/quota/reports",
    "api/storage/quota/rules",
    "api/storage/shelves",
    "api/storage/snaplock/audit-logs",
    "api/storage/snaplock/compliance-clocks",
    "api/storage/snapshot-policies",
    "api/storage/switches",
    "api/storage/tape-devices",
    "api/storage/volume-efficiency-policies",
    "api/support/auto-update",
    "api/support/auto-update/configurations",
    "api/support/auto-update/updates",
    "api/support/autosupport",
    "api/support/autosupport/messages",
    "api/support/configuration-backup",
    "api/support/configuration-backup/backups",
    "api/support/coredump/coredumps",
    "api/support/ems",
    "api/support/ems/destinations",
    "api/support/ems/events",
    "api/support/ems/filters",
    "api/support/ems/messages",
    "api/support/ems/role-configs",
    "api/support/snmp",
    "api/support/snmp/traphosts",
    "api/support/snmp/users",
    "api/svm/migrations",
    "api/svm/peer-permissions",
    "api/svm/peers",
    "api/svm/svms"
     
};

            // Removes duplicate entries so none is fetched twice and total counts unique
            // endpoints. The zero check protects the division in the progress calculation.
            endpoints = endpoints.Distinct().ToList();
            var total = endpoints.Count;
            if (total == 0) return;

            int processed = 0;

            foreach (var endpoint in endpoints)
            {
                try
                {
                    var fileName = PathHelpers.GenerateFileNameFromEndpoint(endpoint);
                    var overrides = GetEndpointOverrides(endpoint);
                    // Override fields are URL-escaped before use, while AllFields is appended as
                    // it stands.
                    var fields = overrides?.Fields is null ? AllFields : Uri.EscapeDataString(overrides.Fields);

                    var apiUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/{endpoint}";
                    // An endpoint that already has a query string gets "&fields=" instead of a
                    // second "?". For example, api/application/templates?protocol=san becomes
                    // ...?protocol=san&fields=....
                    apiUrl = apiUrl.Contains('?') ? apiUrl + "&fields=" + fields : apiUrl + "?fields=" + fields;

                    var filePath = Path.Combine(scanConfig.DirectoryPath, fileName);

                    // Every endpoint is collected page by page, whether it has overrides or falls back to the
                    // normal REST timeout.
                    await WritePagedCollectionAsync(
                        client,
                        scanConfig,
                        apiUrl,
                        filePath,
                        perPageTimeout: overrides?.PerPageTimeout ?? NormalTimeout,
                        maxRecordsOverride: overrides?.MaxRecords,
                        returnTimeoutOverride: overrides?.ReturnTimeout);

                    processed++;
                    // The percentage starts at 16 and adds up to 13 points
                    // over the endpoint list, then is clamped to no more than 29. For example,
                    // with a base of 16, 80 of 160 endpoints gives 16 + floor(80 * 13 / 160) = 22.
                    var percent = 16 + (int)Math.Floor((processed * 13.0) / total);
                    // The clamp keeps the figure inside the band even when the base
                    // pushes the sum past 29, and it keeps the number from dropping below the
                    // base.
                    percent = Math.Max(16, Math.Min(29, percent));
                    ui.Message($"{percent}% - REST endpoints {processed}/{total}");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed endpoint {Endpoint}; continuing scan", endpoint);
                    // Counted before the marker file is written, so the failure is counted even if
                    // writing that file fails.
                    IncrementFailures();
                    try
                    {
                        var errPath = Path.Combine(
                            scanConfig.DirectoryPath,
                            PathHelpers.GenerateFileNameFromEndpoint(endpoint) + "_failed.json");

                        // Any error writing the marker file is swallowed, so a disk problem here
                        // cannot abort the remaining endpoints. The write still honours the scan's
                        // cancellation token.
                        await File.WriteAllTextAsync(
                            errPath,
                            JsonSerializer.Serialize(new { failed_error = ex.Message, failed = true }, new JsonSerializerOptions { WriteIndented = true }),
                            Encoding.UTF8,
                            _scanCancellation);
                    }
                    catch { }
                }
            }

            // Build the per-qtree summary joining REST /qtrees/{vol}/{qt} size with /counter/tables/qtree/rows
            // IOPS/throughput. No REST endpoint exposes both per qtree, so neither file is the whole story alone.
            await WriteQtreeCounterReconciliationAsync(scanConfig.DirectoryPath);
            await CollectCifsIdentityAsync(client, scanConfig);

        } // end MakeRestApiCalls
        /// <summary>
        /// Asks for one aggregate's space with fields=* through the once-gate. After a first 404
        /// "API not found", the remaining aggregates skip the request.
        /// </summary>
        private async Task FetchAggregateSpace(HttpClient client, ScanConfig scanConfig, string uuid)
        {
            var spaceUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/storage/aggregates/{uuid}/space?fields=*";
            var spaceFile = Path.Combine(scanConfig.DirectoryPath, $"api_storage_aggregates_space_{uuid}.json");
            await FetchOptionalSubresourceOnceAsync(
                client,
                scanConfig,
                AggregateSpaceSubresourceFamily,
                spaceUrl,
                spaceFile,
                "Aggregate space remains available from the api_storage_aggregates_{uuid}.json fields=** record.").ConfigureAwait(false);
        }

        /// <summary>
        /// Optional bulk space, capacity-analytics and node statistics for old ONTAP versions may return
        /// 404 API not found. Record that unsupported capability once so the remaining aggregates/volumes do not
        /// pointlessly repeat a known-unsupported URL.
        /// </summary>
        private async Task FetchOptionalSubresourceOnceAsync(HttpClient client, ScanConfig scanConfig, string family, string apiUrl, string filePath, string fallbackNote)
        {
            // The membership test runs under the same lock as the later Add. A family already
            // known to be unsupported returns without any network call.
            lock (_unsupportedSubresourceGate)
            {
                if (_unsupportedSubresourceFamilies.Contains(family)) return;
            }

            // Filled by the callback passed below, when the shared call reports a benign API error
            // instead of throwing.
            BenignApiException? benign = null;

            // Route the response through the shared helper: a REST 404 "API not found" here is the expected
            // version-gated case, so it is captured as benign instead of thrown.
            await MakeApiCallWithRetryCoreAsync(
                client, apiUrl, filePath, scanConfig, "GET", null, false, false, 3, null, false, false,
                null, ex => benign = ex, null).ConfigureAwait(false);

            // Only a benign 404 whose ONTAP message contains "API not found" marks the family. A
            // success or any other benign error returns here, so the family is tried again for the
            // next resource.
            if (benign == null || !IsApiNotFoundResponse(benign.StatusCode, benign.ErrorMessage)) return;

            lock (_unsupportedSubresourceGate)
            {
                // Two concurrent callers (e.g. parallel aggregate/volume fetches) can both observe this same
                // first 404 before either gets here — re-check now that we're the single writer, or double-record
                // the family and emit duplicate capability notices/coverage manifests.
                if (!_unsupportedSubresourceFamilies.Add(family)) return;

                EnsureScanState().RecordUnsupportedSubresource(
                    family,
                    $"NetApp {family} is not served by this ONTAP version; it was skipped for the remaining resources. {fallbackNote}");
            }

            // Runs outside the lock, and only for the caller whose Add succeeded. The log entry
            // and the coverage file are therefore produced once per family.
            _logger.LogInformation(
                "NetApp {Family} is not served by this ONTAP version (404 API not found at {Url}); skipping it for the remaining resources. {Fallback}",
                family,
                apiUrl,
                fallbackNote);

            await WriteSubresourceCoverageAsync(scanConfig.DirectoryPath, family, apiUrl, benign, fallbackNote).ConfigureAwait(false);
        }

        // NetApp returns REST failures as an ONTAP envelope. A 404 with "API not found" means the endpoint
        // has no handler on this version — version-gated, not a client/auth error.
        internal static bool IsApiNotFoundResponse(System.Net.HttpStatusCode statusCode, string? ontapMessage) =>
            statusCode == HttpStatusCode.NotFound &&
            (ontapMessage?.Contains("API not found", StringComparison.OrdinalIgnoreCase) ?? false);

        /// <summary>
        /// Builds the coverage file name from the family. Each "/{uuid}/" becomes an underscore,
        /// and so does every remaining slash. For example, the family "a/{uuid}/b" gives
        /// netapp_subresource_a_b.coverage.json in the scan directory.
        /// </summary>
        internal static string GetSubresourceCoveragePath(string directoryPath, string family)
        {
            var stem = family.Replace("/{uuid}/", "_", StringComparison.Ordinal).Replace('/', '_');
            return Path.Join(directoryPath, $"netapp_subresource_{stem}.coverage.json");
        }
    }
}
