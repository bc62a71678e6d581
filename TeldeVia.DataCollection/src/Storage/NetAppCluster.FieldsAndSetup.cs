/*
 * Holds the per-scan state and the setup and error-reporting helpers for collecting data from a
 * NetApp ONTAP cluster over both REST and XML/ZAPI. Many fields are AsyncLocal, so each async flow
 * carries its own manifest, concurrency gate, coverage, audit budget and request deadline, while
 * locks and a concurrent dictionary protect the state that is shared. The constructor rejects null
 * dependencies. The helpers write coverage sidecars and failure markers, turn connection and
 * sign-in failures into categorized exceptions and user-facing messages, and merge outcomes in
 * CollectApiFamiliesAsync, which runs REST first, then ZAPI, and then decides whether to throw,
 * mark ZAPI coverage skipped or add a warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.XPath;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Diagnostics;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage.Netapp;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage
{
    public partial class NetAppCluster : System.IDisposable
    {
        /// <summary>
        /// AsyncLocal, so a value set in one async flow is seen by the awaits and child tasks of
        /// that flow but not by other scans running at the same time.
        /// </summary>
        private readonly System.Threading.AsyncLocal<CifsCallScope> _cifsSendOnce = new System.Threading.AsyncLocal<CifsCallScope>();

        /// <summary>
        /// Default time allowance of 15 minutes; the internal setter lets it be changed without a
        /// constructor argument.
        /// </summary>
        internal System.TimeSpan CifsDiscoveredServersBudget { get; set; } = System.TimeSpan.FromMinutes(15);

        internal System.TimeSpan CifsLocalGroupMembersBudget { get; set; } = System.TimeSpan.FromMinutes(5);

        /// <summary>
        /// Per-flow coverage record, isolated the same way as the other AsyncLocal fields.
        /// </summary>
        private readonly System.Threading.AsyncLocal<TeldeVia.DataCollection.Storage.Netapp.NetAppVolumeCoverage> _volumeCoverage =
            new System.Threading.AsyncLocal<TeldeVia.DataCollection.Storage.Netapp.NetAppVolumeCoverage>();

        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real UTC timestamp.
        /// </summary>
        private System.DateTime _lastFailureAtUtc = System.DateTime.MinValue;

        /// <summary>
        /// Defaults to CancellationToken.None, so writes that pass it, such as the CIFS domains
        /// failed marker, cannot be cancelled until a real token is stored here.
        /// </summary>
        private System.Threading.CancellationToken _scanCancellation = System.Threading.CancellationToken.None;

        /// <summary>
        /// Each pair gives a time window and its sampling step, so ("24h", "1h") gives up to 24
        /// points and ("7d", "1d") gives 7.
        /// </summary>
        private readonly (string Range, string Interval)[] HistoricalTimeRanges =
        {
            ("24h", "1h"),
            ("7d", "1d"),
            ("30d", "1d")
        };

        /// <summary>
        /// Starts with all four capability flags false.
        /// </summary>
        private ClusterCapabilities _caps = new ClusterCapabilities(false, false, false, false);

        /// <summary>
        /// Lock object for _unsupportedSubresourceFamilies, because HashSet is not safe for
        /// concurrent writers.
        /// </summary>
        private readonly object _unsupportedSubresourceGate = new object();

        /// <summary>
        /// Ordinal comparison, so family names that differ only in letter case count as separate
        /// entries.
        /// </summary>
        private readonly HashSet<string> _unsupportedSubresourceFamilies = new HashSet<string>(StringComparer.Ordinal);

        private readonly System.Threading.AsyncLocal<TeldeVia.Core.Diagnostics.RestManifest> _currentManifest =
            new System.Threading.AsyncLocal<TeldeVia.Core.Diagnostics.RestManifest>();

        /// <summary>
        /// Each async flow can hold its own semaphore, so the limit on parallel API calls applies
        /// per flow rather than to the whole instance.
        /// </summary>
        private readonly System.Threading.AsyncLocal<System.Threading.SemaphoreSlim> _apiConcurrencyGate =
            new System.Threading.AsyncLocal<System.Threading.SemaphoreSlim>();

        /// <summary>
        /// Count of 1 with a maximum of 1, so only one holder can be inside at a time.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _scanLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Keys are compared ignoring case, so "CIFS" and "cifs" read and write the same cached SVM
        /// list of (uuid, name) pairs.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<(string Uuid, string Name)>> _svmCacheByProtocol =
            new System.Collections.Concurrent.ConcurrentDictionary<string, List<(string Uuid, string Name)>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// (0, 0) is the starting version value.
        /// </summary>
        private (int Major, int Minor) _clusterVersion = (0, 0);

        /// <summary>
        /// Each entry pairs an underscore-style call name with the XML request body sent for it.
        /// The iterator calls ask for at most 1000 records per request, and the flexgroup entry
        /// adds a query that filters on volume-style-extended.
        /// </summary>
        private readonly List<(string Name, string Request)> ZapiCalls = new List<(string Name, string Request)>
        {
            ("system_get_version", "<system-get-version/>"),
            ("cluster_identity_get", "<cluster-identity-get/>"),
            ("license_v2_list_info", "<license-v2-list-info/>"),
            ("system_get_ontapi_version", "<system-get-ontapi-version/>"),
            ("system_node_get_iter", "<system-node-get-iter><max-records>1000</max-records></system-node-get-iter>"),
            ("system_health_get_iter", "<system-health-get-iter><max-records>1000</max-records></system-health-get-iter>"),
            ("metrocluster_get", "<metrocluster-get/>"),
            ("cluster_ha_get", "<cluster-ha-get/>"),
            ("cli_options_flexscale_enable", "<cli-options><option-name>flexscale.enable</option-name></cli-options>"),
            ("volume_get_iter", "<volume-get-iter><max-records>1000</max-records></volume-get-iter>"),
            ("volume_get_iter_flexgroup", "<volume-get-iter><query><volume-attributes><volume-style-extended>flexgroup</volume-style-extended></volume-attributes></query><max-records>1000</max-records></volume-get-iter>"),
            ("volume_space_get_iter", "<volume-space-get-iter><max-records>1000</max-records></volume-space-get-iter>"),
            ("volume_move_get_iter", "<volume-move-get-iter><max-records>1000</max-records></volume-move-get-iter>"),
            ("aggr_get_iter", "<aggr-get-iter><max-records>1000</max-records></aggr-get-iter>"),
            ("aggr_space_get_iter", "<aggr-space-get-iter><max-records>1000</max-records></aggr-space-get-iter>"),
            ("aggr_spare_get_iter", "<aggr-spare-get-iter><max-records>1000</max-records></aggr-spare-get-iter>"),
            ("aggr_status_get_iter", "<aggr-status-get-iter><max-records>1000</max-records></aggr-status-get-iter>"),
            ("aggr_efficiency_get_iter", "<aggr-efficiency-get-iter><max-records>1000</max-records></aggr-efficiency-get-iter>"),
            ("aggr_get_plex_iter", "<aggr-get-plex-iter><max-records>1000</max-records></aggr-get-plex-iter>"),
            ("lun_get_iter", "<lun-get-iter><max-records>1000</max-records></lun-get-iter>"),
            ("lun_map_get_iter", "<lun-map-get-iter><max-records>1000</max-records></lun-map-get-iter>"),
            ("igroup_get_iter", "<igroup-get-iter><max-records>1000</max-records></igroup-get-iter>"),
            ("qtree_list_iter", "<qtree-list-iter><max-records>1000</max-records></qtree-list-iter>"),
            ("quota_report_iter", "<quota-report-iter><max-records>1000</max-records></quota-report-iter>"),
            ("storage_disk_get_iter", "<storage-disk-get-iter><max-records>1000</max-records></storage-disk-get-iter>"),
            ("storage_shelf_get_iter", "<storage-shelf-get-iter><max-records>1000</max-records></storage-shelf-get-iter>"),
            ("storage_switch_get_iter", "<storage-switch-get-iter><max-records>1000</max-records></storage-switch-get-iter>"),
            ("storage_bridge_get_iter", "<storage-bridge-get-iter><max-records>1000</max-records></storage-bridge-get-iter>"),
            ("storage_adapter_get_adapter_list", "<storage-adapter-get-adapter-list/>"),
            ("storage_battery_get", "<storage-battery-get/>"),
            ("disk_list_info", "<disk-list-info/>"),
            ("snapshot_get_iter", "<snapshot-get-iter><max-records>1000</max-records></snapshot-get-iter>"),
            ("snapshot_policy_get_iter", "<snapshot-policy-get-iter><max-records>1000</max-records></snapshot-policy-get-iter>"),
            ("snapmirror_get_iter", "<snapmirror-get-iter><max-records>1000</max-records></snapmirror-get-iter>"),
            ("nfs_service_get_iter", "<nfs-service-get-iter><max-records>1000</max-records></nfs-service-get-iter>"),
            ("export_policy_get_iter", "<export-policy-get-iter><max-records>1000</max-records></export-policy-get-iter>"),
            ("export_rule_get_iter", "<export-rule-get-iter><max-records>1000</max-records></export-rule-get-iter>"),
            ("cifs_server_get_iter", "<cifs-server-get-iter><max-records>1000</max-records></cifs-server-get-iter>"),
            ("cifs_share_get_iter", "<cifs-share-get-iter><max-records>1000</max-records></cifs-share-get-iter>"),
            ("cifs_options_get_iter", "<cifs-options-get-iter><max-records>1000</max-records></cifs-options-get-iter>"),
            ("cifs_domain_trusts_get_iter", "<cifs-domain-trusts-get-iter><max-records>1000</max-records></cifs-domain-trusts-get-iter>"),
            ("cifs_domain_preferred_dc_get_iter", "<cifs-domain-preferred-dc-get-iter><max-records>1000</max-records></cifs-domain-preferred-dc-get-iter>"),
            ("cifs_local_user_get_iter", "<cifs-local-user-get-iter><max-records>1000</max-records></cifs-local-user-get-iter>"),
            ("cifs_local_group_get_iter", "<cifs-local-group-get-iter><max-records>1000</max-records></cifs-local-group-get-iter>"),
            ("cifs_local_group_members_get_iter", "<cifs-local-group-members-get-iter><max-records>1000</max-records></cifs-local-group-members-get-iter>"),
            ("cifs_privilege_get_iter", "<cifs-privilege-get-iter><max-records>1000</max-records></cifs-privilege-get-iter>"),
            ("name_mapping_unix_user_get_iter", "<name-mapping-unix-user-get-iter><max-records>1000</max-records></name-mapping-unix-user-get-iter>"),
            ("name_mapping_unix_group_get_iter", "<name-mapping-unix-group-get-iter><max-records>1000</max-records></name-mapping-unix-group-get-iter>"),
            ("fcp_adapter_get_iter", "<fcp-adapter-get-iter><max-records>1000</max-records></fcp-adapter-get-iter>"),
            ("fcp_topology_get_iter", "<fcp-topology-get-iter><max-records>1000</max-records></fcp-topology-get-iter>"),
            ("iscsi_service_get_iter", "<iscsi-service-get-iter><max-records>1000</max-records></iscsi-service-get-iter>"),
            ("net_port_get_iter", "<net-port-get-iter><max-records>1000</max-records></net-port-get-iter>"),
            ("net_interface_get_iter", "<net-interface-get-iter><max-records>1000</max-records></net-interface-get-iter>"),
            ("net_vlan_get_iter", "<net-vlan-get-iter><max-records>1000</max-records></net-vlan-get-iter>"),
            ("net_routes_get_iter", "<net-routes-get-iter><max-records>1000</max-records></net-routes-get-iter>"),
            ("vserver_get_iter", "<vserver-get-iter><max-records>1000</max-records></vserver-get-iter>"),
            ("vserver_peer_get_iter", "<vserver-peer-get-iter><max-records>1000</max-records></vserver-peer-get-iter>"),
            ("cluster_peer_get_iter", "<cluster-peer-get-iter><max-records>1000</max-records></cluster-peer-get-iter>"),
            ("security_login_get_iter", "<security-login-get-iter><max-records>1000</max-records></security-login-get-iter>"),
            ("sis_get_iter", "<sis-get-iter><max-records>1000</max-records></sis-get-iter>"),
            ("sis_policy_get_iter", "<sis-policy-get-iter><max-records>1000</max-records></sis-policy-get-iter>"),
            ("qos_policy_group_get_iter", "<qos-policy-group-get-iter><max-records>1000</max-records></qos-policy-group-get-iter>")
        };

        internal TeldeVia.DataCollection.Storage.Netapp.CollectionFileWriter CollectionWriter { get; set; } =
            new TeldeVia.DataCollection.Storage.Netapp.CollectionFileWriter(null);

        /// <summary>
        /// Per-flow audit budget, kept apart from concurrent scans like the other AsyncLocal
        /// fields.
        /// </summary>
        private readonly System.Threading.AsyncLocal<AuditBudget> _auditBudget = new System.Threading.AsyncLocal<AuditBudget>();

        /// <summary>
        /// Starts from DefaultDirectoryAnalyticsLimits; the internal setter allows other limits to
        /// be assigned.
        /// </summary>
        internal DirectoryAnalyticsLimits DirectoryAnalytics { get; set; } = DefaultDirectoryAnalyticsLimits;

        /// <summary>
        /// TimeProvider lets the clock be replaced instead of reading system time directly.
        /// </summary>
        internal System.TimeProvider DirectoryAnalyticsClock { get; set; } = System.TimeProvider.System;

        /// <summary>
        /// A System.Threading.Lock guarding _analyticsVolumes, which is a plain List and not safe
        /// for concurrent access.
        /// </summary>
        private readonly System.Threading.Lock _analyticsVolumesGate = new System.Threading.Lock();

        private readonly List<AnalyticsVolume> _analyticsVolumes = new List<AnalyticsVolume>();

        /// <summary>
        /// Nullable so that null can mean no deadline is set for this flow, which is different from
        /// a token that never cancels.
        /// </summary>
        private readonly System.Threading.AsyncLocal<System.Threading.CancellationToken?> _requestDeadline =
            new System.Threading.AsyncLocal<System.Threading.CancellationToken?>();

        /// <summary>
        /// Every dependency is null-checked here, and the ArgumentNullException carries the
        /// parameter name, so later methods can use the fields without checking them again.
        /// </summary>
        public NetAppCluster(
            Microsoft.Extensions.Logging.ILogger<NetAppCluster> logger,
            TeldeVia.Core.Services.IScanManager scanManager,
            TeldeVia.Core.Interfaces.IUIDispatcher dispatcher,
            TeldeVia.Core.Services.ScanDirectoryManager scanDirectoryManager,
            TeldeVia.Core.Networking.IModuleHttpClientResolver httpResolver,
            TeldeVia.Core.Auth.IAuthenticatorResolver authResolver)
        {
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            _scanManager = scanManager ?? throw new System.ArgumentNullException(nameof(scanManager));
            _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
            _scanDirectoryManager = scanDirectoryManager ?? throw new System.ArgumentNullException(nameof(scanDirectoryManager));
            _httpResolver = httpResolver ?? throw new System.ArgumentNullException(nameof(httpResolver));
            _authResolver = authResolver ?? throw new System.ArgumentNullException(nameof(authResolver));
        }

        // Reads the owning SVM reference (uuid and optional name) from a REST record.
        private static (string Uuid, string Name)? TryGetSvmRef(System.Text.Json.JsonElement record)
        {
            // Returns null when the record is not an object, has no "svm" object, or the uuid is
            // missing, not a string, or blank.
            if (record.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !record.TryGetProperty("svm", out var svm) ||
                svm.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !svm.TryGetProperty("uuid", out var uuid) ||
                uuid.ValueKind != System.Text.Json.JsonValueKind.String ||
                string.IsNullOrWhiteSpace(uuid.GetString()))
            {
                return null;
            }

            // The name is optional. {"svm":{"uuid":"u1"}} yields ("u1", null), while a non-string
            // name is also treated as absent.
            var name = svm.TryGetProperty("name", out var nameElement) &&
                       nameElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? nameElement.GetString()
                : null;
            return (uuid.GetString(), name);
        }

        // Page 1 keeps the base file name; later pages get a "_<page>" suffix before the extension.
        private static string NumberedPagePath(string baseFilePath, int page)
        {
            // Only page 1 is special-cased; any other number, including 0, gets a suffix.
            if (page == 1)
            {
                return baseFilePath;
            }

            // Example: "/out/volumes.json" with page 3 becomes "/out/volumes_3.json", joined back
            // onto the original directory.
            return System.IO.Path.Join(
                System.IO.Path.GetDirectoryName(baseFilePath),
                $"{System.IO.Path.GetFileNameWithoutExtension(baseFilePath)}_{page}{System.IO.Path.GetExtension(baseFilePath)}");
        }

        /// <summary>
        /// A marker that is unreadable, not valid JSON, or lacks a string "reason" all fall
        /// back to "partial".
        /// </summary>
        private static string ReadPartialReason(string markerPath)
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(markerPath));
                if (!document.RootElement.TryGetProperty("reason", out var reason) ||
                    reason.ValueKind != System.Text.Json.JsonValueKind.String)
                {
                    return "partial";
                }
                return reason.GetString() ?? "partial";
            }
            catch (System.Exception ex) when (ex is System.Text.Json.JsonException || ex is System.IO.IOException)
            {
                // FileNotFoundException derives from IOException, so a missing marker also yields
                // "partial"; exceptions outside these two types, such as
                // UnauthorizedAccessException, propagate to the caller.
                return "partial";
            }
        }

        private static void ResetScratch(string scratch)
        {
            // TryDeleteScratch swallows IO and access errors, and CreateDirectory does not throw
            // when the directory already exists, so the scratch directory can still hold earlier
            // content after this returns.
            TryDeleteScratch(scratch);
            System.IO.Directory.CreateDirectory(scratch);
        }

        private static void TryDeleteScratch(string scratch)
        {
            try
            {
                if (System.IO.Directory.Exists(scratch))
                {
                    // Recursive delete removes the files and subdirectories as well as the
                    // directory itself.
                    System.IO.Directory.Delete(scratch, true);
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                // Best-effort cleanup.
            }
        }

        // Produce the CIFS coverage sidecar for one detail artifact.
        private async Task WriteCifsStreamCoverageAsync(
            CifsPageStream stream, string status = null, string reason = null)
        {
            // The checks run in order, and the first match wins. An empty SVM list makes the first
            // All true, so it yields "unavailable". For completed, unavailable and skipped the
            // result is "partial". For SVMs that all failed, the result is "failed" when no pages
            // were written and "partial" otherwise. A status passed in by the caller skips this
            // derivation.
            status ??= stream.Svms.All(s => s.Status == "unavailable") ? "unavailable"
                : stream.Svms.All(s => s.Status is "completed" or "unavailable") ? "completed"
                : stream.Svms.Any(s => s.Status is "skipped" or "cancelled") ? "partial"
                : stream.Pages == 0 ? "failed" : "partial";
            // Counts every SVM that did not complete, grouped by its status; for example, one
            // skipped and two failed give "skipped=1, failed=2". A reason passed in by the caller
            // is kept.
            reason ??= status == "completed" ? null
                : string.Join(", ", stream.Svms.Where(s => s.Status != "completed")
                    .GroupBy(s => s.Status).Select(g => $"{g.Key}={g.Count()}"));
            // Even when every SVM completed, an incomplete SVM inventory downgrades the result to
            // "partial" and appends the cause to any reason already present.
            if (!stream.InventoryComplete && status == "completed")
            {
                status = "partial";
                reason = string.IsNullOrEmpty(reason) ? "SVM inventory incomplete" : reason + ", SVM inventory incomplete";
            }
            // The sidecar is written next to the artifact; for "/out/cifs_shares.json" it is
            // "/out/netapp_endpoint_cifs_shares.json.coverage.json".
            var artifact = System.IO.Path.GetFileName(stream.BaseFile);
            try
            {
                // The top-level keys are lowercase, but the per-SVM objects are serialized from
                // anonymous members, so their keys come out as Uuid, Name, Status and so on.
                // CancellationToken.None lets the sidecar be written even after the scan token is
                // cancelled.
                await System.IO.File.WriteAllTextAsync(
                    System.IO.Path.Join(System.IO.Path.GetDirectoryName(stream.BaseFile),
                        "netapp_endpoint_" + artifact + ".coverage.json"),
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        version = 1,
                        artifact,
                        status,
                        pages = stream.Pages,
                        reason,
                        inventoryComplete = stream.InventoryComplete,
                        svms = stream.Svms.Select(s => new { s.Uuid, s.Name, s.Status, s.Pages, s.FirstPage, s.Reason })
                    }), System.Threading.CancellationToken.None);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                // On an IO or access error, the sidecar is not written and the failure is only
                // logged; the method does not throw.
                _logger.LogWarning(ex, "Failed to write endpoint coverage for {Artifact}", artifact);
            }
        }

        // CIFS is enabled but the domain configuration could not be read: write a failed marker.
        private async Task WriteCifsDomainsFailedMarkerAsync(string domainsFile, string error)
        {
            try
            {
                // The suffix is appended to the full name, so "domains.json" becomes
                // "domains.json_failed.json", written as indented UTF-8 JSON. apiFamilyUnavailable
                // is always written as true.
                await System.IO.File.WriteAllTextAsync(domainsFile + "_failed.json",
                    System.Text.Json.JsonSerializer.Serialize(
                        new { error, apiFamilyUnavailable = true },
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                    System.Text.Encoding.UTF8, _scanCancellation);
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation is rethrown before the catch-all below, so a cancelled scan is not
                // hidden behind a best-effort write.
                throw;
            }
            catch
            {
                // Best-effort marker; the current scan keeps its failed state.
            }
        }

        // Protocol-scoped SVM discovery for the CIFS detail artifact, bounded by GuardAsync;
        // a failed or guarded discovery returns null rather than an empty server list.
        private async Task<(IReadOnlyList<(string Uuid, string Name)> Svms, bool Discovered)?>
            DiscoverCifsEnabledSvmsAsync(System.Net.Http.HttpClient client, TeldeVia.Core.Models.ScanConfig scanConfig)
        {
            // Discovery is scoped to the "cifs" protocol.
            var discovered = await GuardAsync(
                () => GetSvmsEnabledForAsync(client, scanConfig, "cifs"),
                "CIFS SVM discovery for domain detail");
            // Wrapping the list with Discovered = true keeps an empty but successful discovery
            // distinct from a null failure.
            return discovered == null ? null : (discovered, true);
        }

        /// <summary>
        /// Appended by CustomerMessage to unreachable failures that are not certificate rejections.
        /// </summary>
        internal static string BrowserCheck(string url) =>
            "To check, open ONTAP System Manager in a browser on this computer at " + url + ". " +
            "If it does not open, check the address, port, proxy and firewall. " +
            "If it opens but the scan still cannot connect, this computer's Windows TLS settings are the likely cause.";

        // Naming the address being probed lets the user confirm it is the cluster management address.
        internal static string AddressCheck(string url) =>
            "To confirm this is the cluster management address, open ONTAP System Manager in a browser on this computer at "
            + url + ".";

        // Walk the whole inner chain rather than reading only the immediate InnerException.
        internal static bool IsCertificateRejection(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                // Matches only an AuthenticationException whose message contains "remote
                // certificate", ignoring case, at any depth. For example, an HttpRequestException
                // wrapping "The remote certificate is invalid..." returns true.
                if (current is AuthenticationException && current.Message.Contains(
                    "remote certificate", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Transport security failed during setup.
        internal static bool IsSecureConnectionFailure(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                // This test is broader than the certificate check: any AuthenticationException, or
                // an HttpRequestException flagged SecureConnectionError, anywhere in the chain.
                if (current is AuthenticationException ||
                    (current is HttpRequestException primary &&
                     primary.HttpRequestError == HttpRequestError.SecureConnectionError))
                {
                    return true;
                }
            }
            return false;
        }

        private static string UnreachableMessage(Exception ex)
        {
            // The certificate check must run first, because every certificate rejection also
            // satisfies IsSecureConnectionFailure and would otherwise get the generic
            // secure-connection message.
            if (IsCertificateRejection(ex))
                return CertificateRejectedMessage;
            if (IsSecureConnectionFailure(ex))
                return SecureConnectionFailedMessage;
            return UnableToConnectMessage;
        }

        // Builds the customer-facing message, adding a browser or address check while the target
        // has not yet been identified as ONTAP.
        internal string CustomerMessage(
            Exception ex,
            TeldeVia.DataCollection.Storage.Netapp.NetAppErrorCategory category)
        {
            // Starts from the category's standard message, and only appends a check to it.
            string message = GetCustomerFacingErrorMessage(ex, category);
            var config = _activeScanConfig;
            // Without a hostname there is no URL to show. Once ONTAP has been identified,
            // connection and address advice no longer applies, so the plain message is returned.
            if (string.IsNullOrWhiteSpace(config?.Hostname) || (_scanState?.OntapIdentified ?? false))
            {
                return message;
            }

            var url = BrowserUrl(config.Hostname, ScanPort(config));
            // The first matching arm wins. Unreachable with a certificate rejection falls through
            // to the plain message.
            return category switch
            {
                // A certificate rejection keeps its own message; other unreachable failures get the browser check
                TeldeVia.DataCollection.Storage.Netapp.NetAppErrorCategory.Unreachable
                    when !IsCertificateRejection(ex) => message + " " + BrowserCheck(url),
                // Something answered at the address, so naming the address lets the user confirm it
                { } cat when cat is
                        TeldeVia.DataCollection.Storage.Netapp.NetAppErrorCategory.NotOntap or
                        TeldeVia.DataCollection.Storage.Netapp.NetAppErrorCategory.ApiFamilyUnavailable
                    => message + " " + AddressCheck(url),
                _ => message
            };
        }

        internal static string BrowserUrl(string host, int port)
        {
            var display = host.Contains(':', StringComparison.Ordinal) && !host.StartsWith('[')
                ? "[" + host + "]" : host;
            return port == 443
                ? "https://" + display
                : "https://" + display + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null, empty or non-numeric RemotePort falls back to 443; "8443" parses to 8443.
        /// </summary>
        private static int ScanPort(TeldeVia.Core.Models.ScanConfig config) =>
            int.TryParse(config.RemotePort, out var parsed) ? parsed : 443;

        private void ThrowIfSignInRefused(System.Net.HttpStatusCode status, string apiUrl, bool isCanaryCall)
        {
            // Whether the URL is a ZAPI URL decides how an HTTP 403 is read.
            var zapi = IsZapiUrl(apiUrl);
            // HTTP 401 is always a credential failure. HTTP 403 on ZAPI is treated as one only
            // while REST bootstrap has not succeeded.
            if (status == System.Net.HttpStatusCode.Unauthorized ||
                (status == System.Net.HttpStatusCode.Forbidden && zapi && !_restBootstrapSucceeded))
            {
                throw new System.Security.Authentication.AuthenticationException(
                    "Authentication failed. Please check your username and password.");
            }

            // A REST 403 becomes PermissionDenied only for the canary call before REST bootstrap
            // succeeded. Every other status, including a 403 after bootstrap, returns without
            // throwing.
            if (status == System.Net.HttpStatusCode.Forbidden && !zapi && isCanaryCall && !_restBootstrapSucceeded)
            {
                throw new TeldeVia.DataCollection.Storage.NetAppCluster.NetAppCategorizedException(
                    TeldeVia.DataCollection.Storage.Netapp.NetAppErrorCategory.PermissionDenied,
                    "The REST API accepted the sign-in but refused the account (HTTP 403) on the " +
                    "cluster node request.");
            }
        }

        private async Task InitializeScanAsync(TeldeVia.Core.Models.ScanResult scanResult,
            TeldeVia.Core.Models.ScanConfig scanConfig,
            TeldeVia.Core.Models.ScanTask scanStatus)
        {
            // Populate port status on the scan result
            scanResult = await TeldeVia.Core.Networking.NetworkTools.CheckPortsAsync(
                scanResult, scanConfig.Hostname, ScanPort(scanConfig), [80, 22], TimeSpan.FromSeconds(5));

            // Any non-empty ScanMessage stops the scan, whatever the other port results were.
            if (!string.IsNullOrEmpty(scanResult.ScanMessage))
            {
                _logger.LogWarning($"NetApp: {scanResult.ScanMessage}");
                // Connection was refused (or failed) — this is a hard failure, do not continue.
                // Throw a concrete exception so ScanClusterAsync's outer catch can log it properly
                throw CreateConnectivityFailure(scanResult.ScanMessage);
            }

            // Reached only when the port check left no message.
            _logger.LogInformation(
                "NetApp ScanCluster started");
        }

        // Runs the REST and the XML/ZAPI collection and merges their outcomes into one result.
        internal async Task CollectApiFamiliesAsync(
            System.Func<System.Threading.Tasks.Task<bool>> collectRest,
            System.Func<System.Threading.Tasks.Task<bool>> collectZapi,
            TeldeVia.Core.Models.ScanResult scanResult, string hostname)
        {
            // REST runs first. Its exception is held rather than thrown so that ZAPI still runs,
            // but cancellation is rethrown at once.
            bool restCompleted = false;
            System.Exception restFailure = null;
            try
            {
                restCompleted = await collectRest().ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception ex) { restFailure = ex; }

            // ZAPI runs even when REST completed, so both families can contribute data.
            bool zapiCompleted = false;
            try
            {
                zapiCompleted = await collectZapi().ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception ex)
            {
                // With no REST success to fall back on, SelectApiFamilyFailure picks which of the
                // two failures to report. ExceptionDispatchInfo rethrows it with its original
                // stack trace.
                if (!restCompleted)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                        SelectApiFamilyFailure(restFailure, ex)).Throw();
                }
                // REST already completed, so a ZAPI coverage gap is downgraded rather than aborting the scan
                if (!TryDowngradeZapiCoverageGapAfterRestSuccess(scanResult, hostname, ex, true))
                {
                    // If the ZAPI failure cannot be downgraded, the original ZAPI exception
                    // propagates even though REST completed.
                    throw;
                }
            }

            // Covers both families returning false, or REST throwing while ZAPI returned false
            // without throwing. There is no ZAPI exception in this case, so only the REST failure,
            // possibly null, is passed on.
            if (!restCompleted && !zapiCompleted)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                    SelectApiFamilyFailure(restFailure, zapiFailure: null)).Throw();
            }

            // REST completed and ZAPI either returned false or had its failure downgraded.
            if (restCompleted && !zapiCompleted)
            {
                // REST owns this scan's data: ZAPI coverage is marked as skipped
                EnsureScanState().MarkZapiCoverageSkipped();
            }

            // A REST failure is examined only when ZAPI completed. REST returning false without
            // throwing leaves restFailure null and adds no warning.
            if (zapiCompleted && restFailure != null)
            {
                // The REST failure is classified so the downgrade rule and the warning can use its
                // category.
                var restCategory = ClassifyErrorCategory(restFailure, restFailure.Message);
                // The warning is added only when the downgrade rule returns false for this
                // category; it is marked DisplayToUser = false and also logged.
                if (!ShouldDowngradeZapiFailureAfterRestSuccess(true, restCategory))
                {
                    // REST failed after ZAPI succeeded — warning-only diagnostic
                    EnsureScanState().AddWarning(new TeldeVia.DataCollection.Storage.Netapp.NetAppCollectorWarning
                    {
                        Category = restCategory,
                        Message = "XML/ZAPI collection completed, but REST encountered a collection error. " +
                                  "See the scan logs.",
                        DisplayToUser = false
                    });
                    _logger.LogWarning(restFailure,
                        "REST collection failed while XML/ZAPI completed for {Host}", hostname);
                }
            }

            // Set from the scan state after every branch above has run, so the warnings added here
            // and in the downgrade paths are all taken into account.
            scanResult.HasNonFatalWarnings = EnsureScanState().HasUserVisibleWarnings;
        }
    }
}
