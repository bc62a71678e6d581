using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Diagnostics;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.Core.Utilities;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

public partial class NetAppCluster : IDisposable
{
    internal const string CifsDomainCoreFields = "svm,preferred_dcs,trust_relationships,name_mapping";
    internal const string CifsDomainServerFields = "svm,discovered_servers";

    internal const int CifsLocalGroupMembersMaxGroups = 500;

    private const string CifsScratchDirectoryName = ".netapp_cifs_pending";
    private const string CifsLocalGroupMembersFileName = "api_protocols_cifs_local-groups_members.json";

    internal const string CertificateRejectedMessage =
        "SSL certificate validation failed. The NetApp cluster appears to be using a self-signed or invalid SSL certificate. You can enable 'Allow Invalid Certificates' in the application settings to bypass this validation.";

    internal const string SecureConnectionFailedMessage =
        "A secure connection to the NetApp cluster could not be set up. This is not a certificate problem: the cluster refused or closed the connection during setup, or it and this computer have no TLS version or cipher in common.";

    internal const string UnableToConnectMessage =
        "Unable to connect to the NetApp cluster. Check the host name or IP address, network connectivity, and firewall settings, then try again.";

    private const string ApiBasePath = "api";
    private const string StoragePath = "storage";
    private const string MetricsField = "metrics";
    private const string AllFields = "**";
    private const string SnapshotFieldsBase = "uuid,name,create_time,size,state,snapmirror_label,expiry_time,owners";
    private const string SnapshotFieldsWithReclaimableSpace = "uuid,name,create_time,size,state,snapmirror_label,expiry_time,owners,reclaimable_space";
    private const string FileNameFormat = "api_{0}_{1}.json";
    private const int MaxConsecutiveFailures = 20;
    private const int FailureWindowSeconds = 60;
    private const int UiProgressMinIntervalMsDefault = 300;
    private const int MaxRecordsPerPage = 250;
    private const int ReturnTimeoutSeconds = 15;
    // ONTAP's own upper bound on return_timeout, for the endpoints that cannot
    // be sized from a count they refuse to send. The ceiling is still the client's.
    internal const int OntapMaxReturnTimeoutSeconds = 120;
    private const int WarnAtPage = 50;
    private const int DefaultMaxConcurrentRest = 16;
    private const int DefaultMaxVolumesInFlight = 5;
    private const int DefaultMaxSvmsInFlight = 4;
    // Collecting 'storage/file' and 'storage/file/info'. These are large
    // per-file listings, kept off the released path until they are proven
    // against a real cluster.
    private const bool EnableFilesEndpoints = false;
    // Collecting protocol-activity counters ('metrics.iops.read' and
    // friends) from the volume readers.
    private const bool EnableProtocolMetrics = true;

    private readonly ILogger<NetAppCluster> _logger;
    private readonly IScanManager _scanManager;
    private readonly IUIDispatcher _dispatcher;
    private readonly ScanDirectoryManager _scanDirectoryManager;
    private readonly IModuleHttpClientResolver _httpResolver;
    private readonly IAuthenticatorResolver _authResolver;
    private IAuthSession? _authSession;
    private int _consecutiveFailures;
    private const bool EmitLegacyClusterAggregateNames = true;
    private bool _restBootstrapSucceeded;
    private int _incompletePagination;
    private int _incompleteStages;
    private NetAppScanState _scanState = new();

    // The scan configuration in force for the current scan, set and cleared
    // by ScanAsync around its run. Collection code that has to land a paged
    // read in several files reads its landing directory from here; everything
    // else that needs a source takes the configuration as a parameter.
    private ScanConfig? _activeScanConfig;

    internal const string AggregateSpaceSubresourceFamily = "storage/aggregates/{uuid}/space";
    internal const string AggregateStatisticsSubresourceFamily = "storage/aggregates/{uuid}/statistics";
    internal const string NodeStatisticsSubresourceFamily = "cluster/nodes/{uuid}/statistics";

    // The one ONTAPI failure that, in the context where it arrives, is the answer to a request that
    // cannot be answered: 'This operation is currently suspended; try the command
    // again later.' A constant, not a timeout — every repetition of the same request yields it.
    private const string OntapiSuspendedErrno = "61253";

    internal const string UnixGroupFields = "svm,name,id,users";

    private bool _disposed;

    internal const long AuditHistoryMaxBytes = 25L * 1024 * 1024;

    // Cancels every inflight call as soon as a storage failure is recorded,
    // surfacing it in the log as 'Cancelled in-flight request'.
    private CancellationTokenSource _storageCancellation = null!;

    // The first storage failure of the scan. Once set, no collector shall turn
    // the collection incomplete into reported success: collectors stop waiting,
    // stale scratch pages are removed, and the failure is propagated out of
    // 'ScanAsync' unchanged.
    private NetAppCollectionStorageException? _storageFailure;

    private const bool EnableDirectoryAnalytics = true;

    internal const string DirectoryAnalyticsFields = "name,path,type,analytics";

    private int _analyticsInventoryVolumes;

    private int _analyticsStateUnavailable;

    /// <summary>
    /// Collects everything about CIFS identity that has no first-class section: the
    /// per-SVM domain detail, the per-SVM discovered servers, and the local group
    /// members.
    /// </summary>
    private async Task CollectCifsIdentityAsync(
        HttpClient client,
        ScanConfig scanConfig)
    {
        // The per-SVM detail is the default-priority part; the member walk is a
        // bounded item of its own, scheduled after it so that where time runs out
        // it is the member collection that is recorded as unfinished.
        await GuardAsync(() => CollectCifsDomainsPerSvmAsync(client, scanConfig), "CIFS domain detail");
        await GuardAsync(() => CollectCifsLocalGroupMembersAsync(scanConfig, client),
            "CIFS local group members");
    }

    /// <summary>
    /// Completes the part of CIFS identity the one-request-per-SVM collapse dropped:
    /// <c>preferred_dcs</c> is not served on the collection endpoint at all, so it is
    /// read again per CIFS SVM under the request that serves it. Discovery comes from
    /// the saved services inventory, enumerated from the cluster if that has not been
    /// written yet.
    ///
    /// Every page is collected complete: a truncated per-SVM page that counted as the
    /// echoed page was shown to leave SVMs with no domain at all, so the first page
    /// missing stays as partial as the last one.
    ///
    /// Records land per SVM, each stamped with its owner: the fields belong to the
    /// SVM, the members already are the saved composite, so the two differ in shape
    /// and are answered at different paths. The held assumption is that a cluster
    /// wide read of these fields is unsound rather than expensive, and an SVM whose
    /// SMB service is stopped or broken either reports an authentication failure or
    /// never returns: its outcome is recorded as unavailable and the stage ends
    /// there.
    ///
    /// The members are not one of these reads. They are the same walk on a bounded
    /// item of their own, scheduled after the detail, so that where time runs out it
    /// is the expensive read that is recorded as unfinished — its listing only ever
    /// grows up to its group cap, where a per-SVM page grows with the SVM's own
    /// domain and cannot be told apart from a working response.
    /// </summary>
    private async Task CollectCifsDomainsPerSvmAsync(
        HttpClient client,
        ScanConfig scanConfig)
    {
        var directoryPath = scanConfig.DirectoryPath;
        var domainsFile = Path.Join(directoryPath, "api_protocols_cifs_domains.json");

        var discovery = await DiscoverCifsEnabledSvmsAsync(client, scanConfig);

        var servicesBaseFile = Path.Join(directoryPath, "api_protocols_cifs_services.json");
        var (services, servicesComplete) = ReadSavedInventory(servicesBaseFile);
        // SVM references that cannot be read from a saved record are dropped rather than failing
        // the collection.
        var fromServices = services.Select(TryGetSvmRef).OfType<(string Uuid, string? Name)>().ToList();
        // Anything stopped before the first page came back left no file either
        // way, and an inventory with no records is also what a cluster with no
        // CIFS configured looks like. Counting an unread inventory as one of
        // those is what let a cancelled scan upload an overview whose CIFS
        // section removed the file a completed scan had written.
        var servicesWritten = File.Exists(servicesBaseFile + "_partial.json")
            || File.Exists(servicesBaseFile + "_failed.json");
        // Complete listing of every object looks exactly like a beginning but was
        // proven against none; the detail over those SVMs is itself the proof.
        var servicesWholeWithoutFile = !servicesWritten
            && !File.Exists(servicesBaseFile)
            && discovery is { Discovered: true };
        var inventoryComplete = servicesComplete || servicesWholeWithoutFile;

        // Without live discovery, any saved SVM, or a complete saved inventory, there is nothing
        // to go on, so only a failed marker is written.
        if (discovery is null && fromServices.Count == 0 && !servicesComplete)
        {
            await WriteCifsDomainsFailedMarkerAsync(domainsFile, "CIFS SVM discovery failed");
            return;
        }

        // The listening SVM set and the saved services inventory are different
        // proofs answered from different evidence: a services file can be
        // hand-edited and an agent can predate services collection. The SVMs
        // actually collected from, not the URLs requested, is what identifies a
        // read one page short of exhaustion.
        var svms = fromServices
            .Concat(discovery?.Svms ?? [])
            .GroupBy(svm => svm.Uuid, StringComparer.OrdinalIgnoreCase)
            .Select(group => (group.First().Uuid,
                Name: group.Select(svm => svm.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))))
            .ToList();

        var core = new CifsPageStream(domainsFile) { InventoryComplete = inventoryComplete };
        if (svms.Count == 0)
        {
            // An empty result file is written only when the inventory proves that no CIFS SVM
            // exists. An incomplete inventory with no SVMs is recorded as a failure instead, so a
            // later upload does not treat the empty file as a real answer.
            if (inventoryComplete)
            {
                await File.WriteAllTextAsync(domainsFile, "{\"records\":[],\"num_records\":0}",
                    new UTF8Encoding(false), _scanCancellation);
                await WriteCifsStreamCoverageAsync(core, "completed", "no CIFS-enabled SVMs");
            }
            else
            {
                await WriteCifsStreamCoverageAsync(core, "failed",
                    "CIFS SVM discovery was incomplete and found no CIFS SVM");
                await WriteCifsDomainsFailedMarkerAsync(domainsFile, "CIFS SVM discovery was incomplete and found no CIFS SVM");
            }
            return;
        }

        // The core detail is what decides responsiveness, and its two fields are
        // tiny. The discovered servers are the whole domain's directory: for an
        // ADDS domain it is every DC, computer and trust in a forest, and in lab
        // measurement it answered with more records than the core request over
        // the same SVM. Asking for it on the per-SVM read is what turned an 817
        // byte response into the timed out one. It goes in an item of its own, in
        // the stage AFTER the core detail, on the weight the request says it is,
        // and a SVM that cannot answer it records that alone.
        var servers = new CifsPageStream(Path.Join(directoryPath, "api_protocols_cifs_domains_discovered_servers.json"))
            { InventoryComplete = inventoryComplete };

        var scratch = Path.Join(directoryPath, CifsScratchDirectoryName);

        var baseUrl = $"https://{scanConfig.Hostname}:{scanConfig.RemotePort}/api/protocols/cifs/domains";

        // The allowance between the core detail stage and the report is the time
        // it leaves over, not a fixed count of requests, which was only ever a
        // proxy for that and spent the annotations this SVM no longer needs.
        var serversClock = new Stopwatch();
        string? routeMissing = null;
        var cancelled = false;
        try
        {
            foreach (var (uuid, name) in svms)
            {
                // The UUID is escaped because it goes straight into the query string.
                var svmFilter = "svm.uuid=" + Uri.EscapeDataString(uuid);
                var svmLabel = name ?? uuid;

                // Once the core detail stage has learned the endpoint is not served, the rest of the
                // listing is recorded as unavailable without sending again.
                if (routeMissing is not null)
                {
                    core.Svms.Add(new CifsSvmOutcome(uuid, name, Coverage.Unavailable, 0, null, routeMissing));
                    servers.Svms.Add(new CifsSvmOutcome(uuid, name, Coverage.Unavailable, 0, null, routeMissing));
                    continue;
                }

                // The core detail gets two attempts at the normal timeout and return_timeout. The
                // discovered servers below get a single attempt.
                var (coreStatus, unserved) = await CollectCifsSvmPagesAsync(client, scanConfig,
                    core, scratch, uuid, name, svmFilter,
                    $"{baseUrl}?{svmFilter}&fields={Uri.EscapeDataString(CifsDomainCoreFields)}",
                    NormalTimeout, ReturnTimeoutSeconds, 2,
                    "CIFS domain detail for SVM " + svmLabel);
                if (coreStatus == Coverage.Unavailable)
                {
                    // A whole-route endpoint gone is proven here; discovered servers for the
                    // same SVM record the identical answer.
                    if (unserved)
                    {
                        // The reason is read from the outcome that CollectCifsSvmPagesAsync has
                        // just appended, so this line must stay right after that call.
                        routeMissing = core.Svms[^1].Reason;
                    }

                    servers.Svms.Add(new CifsSvmOutcome(uuid, name, Coverage.Unavailable,
                        0, null, core.Svms[^1].Reason));
                    continue;
                }

                // The stopwatch only runs while discovered-server requests are in flight, so the
                // budget counts their time alone. For example, if three SVMs took 40 s, 50 s and
                // 30 s against a 2-minute budget, the fourth SVM is skipped. An SVM whose request
                // starts just under the budget still runs to the end of its own request.
                if (serversClock.Elapsed >= CifsDiscoveredServersBudget)
                {
                    servers.Svms.Add(new CifsSvmOutcome(uuid, name, Coverage.Skipped,
                        0, null, "discovered-server time budget spent"));
                    continue;
                }

                // The discovered servers are the SVM's whole domain directory, and
                // the listing only discovers the request outlived this budget after
                // the server has already produced most of its records. A constant
                // count cannot bound what that costs; what can is that the next SVM
                // is not asked at all once the budget is gone, and that a stage
                // which loses time anyway stays cancellable: everything up to here
                // has been committed to files, and what is cancelled from here was
                // not there to be committed.
                serversClock.Start();
                await CollectCifsSvmPagesAsync(client, scanConfig, servers, scratch, uuid, name,
                    svmFilter,
                    $"{baseUrl}?{svmFilter}&fields={Uri.EscapeDataString(CifsDomainServerFields)}",
                    // ONTAP caps return_timeout at two minutes and only sinks it for very
                    // large requests, so a value above the 60 s default sends the two in the
                    // same span with nothing saved. The directory walk is its own measured
                    // stage, so it gets the larger ceiling; once the budget above is spent
                    // this is the last time it is asked.
                    HeavyTimeout, OntapMaxReturnTimeoutSeconds, 1,
                    "CIFS discovered domain servers for SVM " + svmLabel);
                serversClock.Stop();
            }
        }
        catch (OperationCanceledException)
        {
            // Everything left anywhere, not only in the page that happened to be
            // open: the policy replays the very error that was cancelled, and
            // counting every remaining request as retried is what turned a clean
            // time-budget stop into a report of collector failures.
            cancelled = true;
            throw;
        }
        finally
        {
            // Scratch is removed on every exit path, including cancellation, so no stale pages are
            // left for the next request or scan.
            TryDeleteScratch(scratch);

            // Every skipped SVM and every requested-but-unrecorded file is part
            // of the report or it never happened. A budget stop is not what the
            // scan's own cancellation does, and it is reported where the cause is
            // known, once. But an SVM whose collection the cancellation caught,
            // or whose requests it replayed into retried attempts, is reported
            // here: leaving either out is what read as an unexplained collector
            // failure while the collection the user asked for was stopped.
            if (cancelled)
            {
                foreach (var stream in new[] { core, servers })
                {
                    // UUIDs are compared exactly here. Any SVM with no outcome yet in a stream is
                    // recorded as cancelled, so each stream's report covers every SVM.
                    foreach (var (uuid, name) in svms.Where(
                                 svm => !stream.Svms.Any(s => s.Uuid == svm.Uuid)))
                    {
                        stream.Svms.Add(new CifsSvmOutcome(
                            uuid, name, Coverage.Cancelled, 0, null, "collection cancelled"));
                    }
                }

            }

            // Both coverage files are written even when cancellation is propagating, so the report
            // always describes what was and was not collected.
            await WriteCifsStreamCoverageAsync(core, null, null);
            await WriteCifsStreamCoverageAsync(servers, null, null);
        }

        var budgeted = servers.Svms.Count(s => s.Status == Coverage.Skipped);
        if (budgeted > 0)
        {
            // A skipped discovered-server cannot strand anything: trusts and
            // preferred DCs are read as part of the core detail and are
            // unaffected by it.
            _logger.LogInformation(
                "NetApp CIFS discovered-server requests used their {Budget} allowance; skipped {Skipped} of {Total} SVM(s). Trusts and preferred DCs are unaffected.",
                CifsDiscoveredServersBudget, budgeted, svms.Count);
        }

        // Here core holds one outcome per SVM, so this is true only when every SVM reported the
        // endpoint as unavailable.
        var routeUnavailable = core.Svms.All(s => s.Status == Coverage.Unavailable);
        if (routeUnavailable)
        {
            _logger.LogInformation(
                "NetApp protocols/cifs/domains is not served by this cluster "
                + "(it needs ONTAP 9.10 or later); recorded as unavailable.");
        }

        // If no SVM produced a page for a reason other than a missing route, a failed marker is
        // written so that the absent file is not read as "no data".
        if (core.Pages == 0 && !routeUnavailable)
        {
            await WriteCifsDomainsFailedMarkerAsync(domainsFile, "no SVM returned CIFS domain detail");
        }
    }

    /// <summary>
    /// Records one SVM's outcome and reports whether the listing stopped because
    /// the endpoint is not served for everyone. When the status says the endpoint
    /// is absent, the reason is the single shared text; every other unhappy
    /// outcome is recorded under the attempted request.
    /// </summary>
    private async Task<(string Status, bool Unserved)> CollectCifsSvmPagesAsync(
        HttpClient client,
        ScanConfig scanConfig,
        CifsPageStream stream,
        string scratch,
        string uuid,
        string? name,
        string svmFilter,
        string url,
        TimeSpan timeout,
        int returnTimeout,
        int attempts,
        string context)
    {
        var attempt = await CollectIntoStreamAsync(client, scanConfig, stream, scratch, url,
            callUrl => callUrl.Contains(svmFilter + "&", StringComparison.Ordinal)
                       || callUrl.EndsWith(svmFilter, StringComparison.Ordinal),
            timeout, maxRecords: 100, returnTimeout,
            attempts, context, null);
        var firstPage = attempt.FirstPage is null ? null : Path.GetFileName(attempt.FirstPage);
        // The order of checks matters. A cancellation with no pages wins first. Next, an
        // unavailable category counts as unavailable only when it is one of the expected ones. Any
        // other zero-page result is a failure. Once at least one page has landed, the result can
        // only be partial or completed.
        var outcome = attempt.Pages == 0 && attempt.Cancelled is not null ? new CifsSvmOutcome(
                uuid, name, Coverage.Cancelled, 0, null, "collection cancelled")
            : attempt.Pages == 0 && attempt.Unavailable is not null
                && NetAppVolumeCoverage.IsExpectedUnavailableCategory(attempt.Unavailable)
                ? new CifsSvmOutcome(uuid, name, Coverage.Unavailable, 0, null, attempt.Unavailable)
                : attempt.Pages == 0
                    ? new CifsSvmOutcome(uuid, name, Coverage.Failed, 0, null,
                        attempt.PartialReason ?? attempt.Unavailable ?? "no page returned")
                    : attempt.PartialReason is not null
                        ? new CifsSvmOutcome(uuid, name, Coverage.Partial, attempt.Pages, firstPage,
                            attempt.PartialReason)
                        : new CifsSvmOutcome(uuid, name, Coverage.Completed, attempt.Pages, firstPage, null);
        stream.Svms.Add(outcome);

        // A cancelled collection is recorded as cancelled, never as retried
        // attempts or a technical failure: the request was answered with a
        // typed cancellation for a reason the caller already decided on.
        attempt.Cancelled?.Throw();

        // The route is treated as missing for everyone only when this SVM is unavailable and the
        // paging callback also flagged the route as missing. An unavailable result without that
        // flag stops this SVM alone.
        return (outcome.Status, outcome.Status == Coverage.Unavailable && attempt.RouteMissing);
    }

    /// <summary>
    /// Collects one request's pages into empty scratch first, so a failure
    /// anywhere in its paging leaves nothing committed: only the pages the
    /// request actually received are renamed onto the stream, numbered
    /// sequentially, and a trailing partial marker follows its request's
    /// whole contribution.
    /// </summary>
    private async Task<CifsScratchResult> CollectIntoStreamAsync(
        HttpClient client,
        ScanConfig scanConfig,
        CifsPageStream stream,
        string scratch,
        string url,
        Func<string, bool> manifestUrlMatches,
        TimeSpan timeout,
        int? maxRecords,
        int? returnTimeout,
        int attempts,
        string context,
        Action<JsonObject>? stamp)
    {
        // Scratch starts empty for every request, so any pages counted afterwards can only belong
        // to this request.
        ResetScratch(scratch);
        var scratchBase = Path.Join(scratch, Path.GetFileName(stream.BaseFile));

        string? unavailable = null;
        var routeMissing = false;
        ExceptionDispatchInfo? cancelled = null;
        var callScope = new CifsCallScope();
        // The call scope is installed only for the duration of this request and cleared in
        // finally, so a later request never reports this one's last status.
        _cifsSendOnce.Value = callScope;
        try
        {
            await GuardAsync(() => WritePagedCollectionAsync(client, scanConfig, url,
                    scratchBase,
                    timeout,
                    maxRecords,
                    returnTimeout,
                    attempts,
                    (category, missing) =>
                    {
                        unavailable = category;
                        routeMissing = missing;
                    }),
                context);
        }
        catch (OperationCanceledException ex)
        {
            cancelled = ExceptionDispatchInfo.Capture(ex);
        }
        finally
        {
            _cifsSendOnce.Value = null!;
        }

        var pages = 0;
        string? firstPage = null;
        var stampFailed = false;
        // Scratch pages are numbered contiguously from 1, so the first gap ends the walk. Each
        // page is renamed onto the stream's next free number, so the pages from successive SVMs
        // never collide.
        while (File.Exists(NumberedPagePath(scratchBase, pages + 1)))
        {
            pages++;
            var scratchPage = NumberedPagePath(scratchBase, pages);
            if (stamp is not null && !StampRecords(scratchPage, stamp))
            {
                stampFailed = true;
            }

            var final = stream.NextPagePath();
            File.Move(scratchPage, final);
            firstPage ??= final;
            // Manifest entries follow each page to its new name, but only entries whose URL
            // belongs to this request are rewritten.
            RemapManifestFile(Path.GetFileName(scratchPage), Path.GetFileName(final), manifestUrlMatches);
        }

        // An interrupted request leaves its reason in the scratch marker; a
        // cancelled one usually left none, so one is written here:
        // the collected pages must never trade for the coverage verdict of
        // either cancellation cause.
        var scratchMarker = scratchBase + "_partial.json";
        // When a cancelled request left no marker of its own, a marker is written here. Without
        // it, the pages that did land would read as a completed contribution.
        if (cancelled is not null && !File.Exists(scratchMarker))
        {
            await RestPaging.WritePartialMarkerAsync(scratchBase, pages, url, "collection cancelled");
        }

        var partialReason = File.Exists(scratchMarker) ? ReadPartialReason(scratchMarker) : null;
        if (pages > 0 && partialReason is not null)
        {
            // The partial marker is renamed to follow the first page of this request's
            // contribution. It is only moved when at least one page landed; otherwise it stays in
            // scratch and is deleted with it.
            File.Move(scratchMarker, firstPage + "_partial.json", overwrite: true);
        }
        else if (pages > 0 && stampFailed)
        {
            partialReason = "record context could not be added";
            await RestPaging.WritePartialMarkerAsync(firstPage!, pages, url, partialReason);
        }

        return new CifsScratchResult(pages, firstPage, partialReason, unavailable,
            routeMissing, cancelled, callScope.LastStatus);
    }

    private void RemapManifestFile(string fromFile, string toFile, Func<string, bool> urlMatches)
    {
        if (!string.Equals(fromFile, toFile, StringComparison.Ordinal))
        {
            _currentManifest.Value?.RemapFile(fromFile, toFile, urlMatches);
        }
    }

    private static bool StampRecords(string pagePath, Action<JsonObject> stamp)
    {
        // The stamped page is written to a side file and then moved over the original. An
        // interrupted write therefore never leaves a half-written page under the real name.
        var staging = pagePath + ".stamped";
        try
        {
            var page = JsonNode.Parse(File.ReadAllText(pagePath)) as JsonObject;
            if (page?["records"] is not JsonArray records)
            {
                return false;
            }

            foreach (var record in records.OfType<JsonObject>())
            {
                stamp(record);
            }

            File.WriteAllText(staging, page.ToJsonString(), new UTF8Encoding(false));
            File.Move(staging, pagePath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Removing the side file is best effort. A cleanup failure is swallowed so it cannot
            // hide the stamping failure being reported.
            try { File.Delete(staging); }
            catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    private static CifsGroupOutcome DescribeCifsGroup(JsonElement group)
    {
        var svm = TryGetSvmRef(group);
        // Groups start out as denied with no pages. Callers replace this once a member read
        // succeeds.
        return new CifsGroupOutcome(
            svm?.Uuid, svm?.Name, NonEmptyString(group, "sid"), NonEmptyString(group, "name"), Coverage.Denied, 0, null, null);
    }

    /// <summary>
    /// A missing property, a non-string value and an empty string all read as null.
    /// </summary>
    private static string? NonEmptyString(JsonElement record, string property) =>
        record.ValueKind == JsonValueKind.Object
        && record.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
        && value.GetString() is { Length: > 0 } text
            ? text
            : null;

    private async Task WriteCifsLocalGroupMembersCoverageAsync(
        string directoryPath,
        CifsPageStream membersStream,
        List<CifsGroupOutcome> outcomes,
        bool listingComplete,
        bool cancelled)
    {
        var covered = new[] { "listed_with_members", "collected", "confirmed_empty" };
        // Cancellation or an incomplete group listing always makes the result partial. Otherwise
        // every group must fall in a covered state to count as completed, or all must be
        // unavailable to count as unavailable. An empty outcome list with a complete listing
        // counts as completed.
        var status = cancelled || !listingComplete
            ? Coverage.Partial
            : outcomes.All(o => covered.Contains(o.Status, StringComparer.Ordinal)) ? Coverage.Completed
            : outcomes.All(o => o.Status == Coverage.Unavailable) ? Coverage.Unavailable
            : Coverage.Partial;
        // The reason counts each uncovered state, for example "failed=2, skipped=3".
        var reason = cancelled ? "collection cancelled"
            : !listingComplete ? "local group listing incomplete"
            : status == Coverage.Completed ? null
            : string.Join(", ", outcomes
                .Where(o => !covered.Contains(o.Status, StringComparer.Ordinal))
                .GroupBy(o => o.Status)
                .Select(g => $"{g.Key}={g.Count()}"));

        var skipped = outcomes.Count(o => o.Status == Coverage.Skipped);
        if (skipped > 0)
        {
            _logger.LogInformation(
                "NetApp CIFS local group member requests reached their limit ({MaxGroups} groups or {Budget}); skipped {Skipped} group(s).",
                CifsLocalGroupMembersMaxGroups, CifsLocalGroupMembersBudget, skipped);
        }

        var denied = outcomes.Count(o => o.Status == Coverage.Denied);
        if (denied > 0)
        {
            _logger.LogInformation(
                "NetApp CIFS local group member requests were denied for {Denied} group(s); their members were not collected.",
                denied);
        }

        var evidence = new
        {
            format_version = 1,
            logical_file = CifsLocalGroupMembersFileName,
            status,
            reason,
            total_pages = membersStream.Pages,
            inventory_complete = listingComplete,
            requested_svms = outcomes.Count,
            groups_listed = outcomes.Count(o => o.Status == "listed_with_members"),
            groups_collected = outcomes.Count(o => o.Status == "collected"),
            confirmed_empty = outcomes.Count(o => o.Status == "confirmed_empty"),
            members_uncollected = outcomes.Count(o => o.Status == "unaddressable"),
            partial = outcomes.Count(o => o.Status == Coverage.Partial),
            failed = outcomes.Count(o => o.Status == Coverage.Failed),
            denied = outcomes.Count(o => o.Status == Coverage.Denied),
            unavailable = outcomes.Count(o => o.Status == Coverage.Unavailable),
            skipped = outcomes.Count(o => o.Status == Coverage.Skipped),
            cancelled = outcomes.Count(o => o.Status == Coverage.Cancelled),
            svms = outcomes.Select(o => new
            {
                svm_uuid = o.SvmUuid,
                svm_name = o.SvmName,
                sid = o.Sid,
                name = o.Name,
                status = o.Status,
                pages = o.Pages,
                first_page = o.FirstPage,
                reason = o.Reason
            })
        };

        try
        {
            // No cancellation token is passed, so the evidence is still written while a cancelled
            // scan is unwinding.
            await File.WriteAllTextAsync(
                Path.Join(directoryPath,
                    "netapp_endpoint_api_protocols_cifs_local-groups_members.json.coverage.json"),
                JsonSerializer.Serialize(evidence),
                CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Failed to write CIFS local group member coverage");
        }
    }

    private static (List<JsonElement> Records, bool Complete) ReadSavedInventory(string baseFile)
    {
        var records = ReadSavedRecords(baseFile, out var readAll);
        // Complete means every page parsed, the base file exists, and neither a partial nor a
        // failed marker is present.
        var complete = readAll
            && File.Exists(baseFile)
            && !File.Exists(baseFile + "_partial.json")
            && !File.Exists(baseFile + "_failed.json");
        return (records, complete);
    }

    private static List<JsonElement> ReadSavedRecords(string baseFile, out bool readAll)
    {
        readAll = true;
        var records = new List<JsonElement>();
        // Pages are read from 1 up to the first missing number.
        for (var page = 1; File.Exists(NumberedPagePath(baseFile, page)); page++)
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(NumberedPagePath(baseFile, page)));
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("records", out var pageRecords)
                    && pageRecords.ValueKind == JsonValueKind.Array)
                {
                    // Each element is cloned because the JsonDocument is disposed at the end of
                    // this iteration, and uncloned elements would point into released memory.
                    records.AddRange(pageRecords.EnumerateArray().Select(item => item.Clone()));
                }
                else if (!(root.ValueKind == JsonValueKind.Object
                           && root.TryGetProperty("num_records", out var count)
                           && count.ValueKind == JsonValueKind.Number
                           && count.TryGetInt32(out var number)
                           && number == 0))
                {
                    readAll = false;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // A page that does not parse or cannot be read stops the walk, since later pages
                // can no longer be shown to follow it.
                readAll = false;
                break;
            }
        }

        return records;
    }
}
