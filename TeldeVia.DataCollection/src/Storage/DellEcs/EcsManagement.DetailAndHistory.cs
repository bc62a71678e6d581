using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TeldeVia.Core;

namespace TeldeVia.DataCollection.Storage.DellEcs;

internal sealed partial class EcsManagement
{
    /// <summary>
    /// This is the time source for the history window, which lets the window's end be fixed from
    /// outside.
    /// </summary>
    internal Func<DateTimeOffset> UtcNow { get; init; }

    // A failed or skipped area records a gap, annotated with its site. Held
    // behind the same lock as the coverage rows: a batch runs two at a time.
    private void AddGap(EcsManifest manifest, EcsAccessPreflight.Gap gap)
    {
        lock (_coverageGate)
        {
            // A with-expression copies the gap, so the caller's record is not altered. The site is
            // added only when one is set.
            manifest.Gaps.Add(_site is null ? gap : gap with { Area = $"{gap.Area} (site {_site})" });
        }
    }

    // Whether the S3 API's own ports answer. A TCP connect is all this
    // check does: no service is ever sent a request.
    private async Task ProbeS3Async(string host, EcsManifest manifest, CancellationToken ct)
    {
        // HTTPS 9021 is tried before HTTP 9020, and both are always recorded, reachable or not.
        foreach (var (scheme, port) in new (string, int)[] { ("https", EcsConstants.S3HttpsPort), ("http", EcsConstants.S3HttpPort) })
        {
            var reachable = await _s3Probe(host, port, ct).ConfigureAwait(false);
            manifest.S3Endpoints.Add(new EcsManifest.S3Endpoint(scheme, port, reachable));
        }
        _logger.Log(EcsConstants.VerboseLevel, "Dell ECS: S3 ports answering: {Reachable} of {Tested}",
            manifest.S3Endpoints.Count(static e => e.Reachable), manifest.S3Endpoints.Count);
    }

    private static async Task<bool> TcpAnswersAsync(string host, int port, CancellationToken ct)
    {
        // The timeout is linked to the caller's token, so either one ends the connect.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(EcsConstants.S3ProbeTimeout);
        using var tcp = new System.Net.Sockets.TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    // Per-node node, disk and pool detail, per-replication-link detail, and
    // per-pool capacity. Every GET, caps and wall clock shared with
    // the other detail reads
    private async Task ReadDetailAsync(EcsClient client, string directory,
        EcsManifest manifest, CancellationToken ct)
    {
        // When the scan folder is already full, no detail read is made at all.
        if (FolderFullFor(manifest, "node, pool and replication detail", "every per-node, per-pool and per-replication-group read"))
        {
            return;
        }
        // Node, pool, capacity and replication files all share this one folder; their prefixes
        // keep them apart.
        var detail = Path.Join(directory, "system", "detail");
        var clock = Stopwatch.StartNew();
        var reads = 0;
        foreach (var id in DashboardIds("nodes"))
        {
            ct.ThrowIfCancellationRequested();
            var safe = EcsRawFiles.SafeName(id);
            await ReadWithAsync(client, "node detail",
                "/dashboard/nodes/" + Uri.EscapeDataString(id),
                detail, $"node_{safe}.json", manifest, OptionalRead, ct).ConfigureAwait(false);
            await ReadWithAsync(client, "node disks",
                "/dashboard/nodes/" + Uri.EscapeDataString(id) + "/disks",
                detail, $"node_{safe}_disks.json", manifest, OptionalRead, ct).ConfigureAwait(false);
            // Both reads count whether or not they succeeded; the total is of requests made.
            reads += 2;
        }
        foreach (var id in DashboardIds("storagepools"))
        {
            ct.ThrowIfCancellationRequested();
            await ReadWithAsync(client, "storage pool detail",
                "/dashboard/storagepools/" + Uri.EscapeDataString(id),
                detail, $"storage_pool_{EcsRawFiles.SafeName(id)}.json", manifest, OptionalRead, ct).ConfigureAwait(false);
            reads++;
        }
        // Storage pool capacity: one read per pool.
        foreach (var pool in EcsJson.Objects(_storagePools, "varray"))
        {
            ct.ThrowIfCancellationRequested();
            // A pool without a non-empty id is skipped rather than requested.
            if (EcsJson.String(pool, "id") is not { Length: > 0 } poolId)
            {
                continue;
            }
            // EscapeDataString(): a pool's id is a URI, whose own
            // parameters would otherwise be read as this request's.
            await ReadWithAsync(client, "storage pool capacity",
                "/object/capacity/" + Uri.EscapeDataString(poolId), detail,
                $"capacity_{EcsRawFiles.SafeName(poolId)}.json", manifest, OptionalRead, ct).ConfigureAwait(false);
            reads++;
        }
        foreach (var id in DashboardIds("replicationgroups"))
        {
            ct.ThrowIfCancellationRequested();
            // Group identifiers are EscapeDataString()'d so that they reach
            // the request as their own text.
            await ReadWithAsync(client, "replication links",
                "/dashboard/replicationgroups/" + Uri.EscapeDataString(id) + "/rglinks",
                detail, $"replication_group_{EcsRawFiles.SafeName(id)}_links.json", manifest, OptionalRead, ct).ConfigureAwait(false);
            reads++;
        }
        _logger.LogInformation("Dell ECS: node, disk, pool and replication-link detail: {Reads} reads in {Milliseconds} ms",
            reads, clock.ElapsedMilliseconds);
    }

    private IEnumerable<string> DashboardIds(string view)
    {
        if (!_dashboardViews.TryGetValue(view, out var body))
        {
            return [];
        }
        // Rows without an id are dropped, and duplicate ids are read only once.
        return EcsJson.Objects(EcsJson.Property(body, "_embedded"), "_instances")
            .Select(static row => EcsJson.String(row, "id")).Where(static id => !string.IsNullOrEmpty(id))
            .Select(static id => id!).Distinct(StringComparer.Ordinal);
    }

    // The alert history, read newest first.
    private async Task ReadAlertsAsync(EcsClient client, string directory,
        EcsManifest manifest, CancellationToken ct)
    {
        var counts = await ReadHistoryAsync(client, directory, manifest, "alerts",
            "/vdc/alerts", "alert", core: true, ct).ConfigureAwait(false);
        // If nothing was readable, the manifest's alert counts stay as they were instead of being
        // set to zero.
        if (!counts.Read)
        {
            return;
        }
        manifest.AlertCount = counts.Items;
        manifest.AlertCountComplete = counts.Complete;
        manifest.UnacknowledgedAlertCount = counts.Unacknowledged;
    }

    private async Task ReadAuditEventsAsync(EcsClient client, string directory,
        EcsManifest manifest, CancellationToken ct)
    {
        if (FolderFullFor(manifest, "audit events", "the audit events"))
        {
            return;
        }
        var counts = await ReadHistoryAsync(client, directory, manifest, "audit events",
            "/vdc/events", "auditevent", core: false, ct).ConfigureAwait(false);
        if (!counts.Read)
        {
            return;
        }
        manifest.AuditEventCount = counts.Items;
        manifest.AuditEventCountComplete = counts.Complete;
    }

    // Generic history read over the newest HistoryDays days, newest first.
    // Returns the count read and whether any was readable; a read left
    // incomplete is declared.
    private async Task<HistoryResult> ReadHistoryAsync(EcsClient client, string directory,
        EcsManifest manifest, string area, string basePath, string listField,
        bool core, CancellationToken ct)
    {
        var folderRoot = Path.Join(directory, "system", area.Replace(' ', '_'));
        manifest.HistoryDays = Limits.HistoryDays;
        var clock = Stopwatch.StartNew();
        var end = UtcNow().ToUniversalTime();
        // Rounded down to a five-minute boundary.
        end = new DateTimeOffset(end.Year, end.Month, end.Day, end.Hour, end.Minute - end.Minute % 5, 0, TimeSpan.Zero);
        var options = new ReadOptions(Optional: !core, SuppressSchemeFallback: false);
        var totals = new HistoryTotals();
        // Quiet mode is turned on for the whole paged read and turned off in the finally block.
        // Without that, an exception would leave request logging silenced for every later read.
        EcsRequestLog.Quiet.Value = true;
        _quiet = true;
        HistoryResult? bounded;
        try
        {
            bounded = await ReadHistoryDaysAsync(client, area, basePath, end, folderRoot, manifest, listField,
                options, core, totals, ct).ConfigureAwait(false);
        }
        finally
        {
            _quiet = false;
            EcsRequestLog.Quiet.Value = false;
        }
        // The coverage row is recorded before either return path, so a bounded early result still
        // shows up in coverage.
        if (totals.Row is not null)
        {
            AddCoverage(totals.Row);
        }
        // A non-null result from ReadHistoryDaysAsync is returned as it stands: the page-cap gap and the
        // summary log below are skipped for it.
        if (bounded is not null)
        {
            return bounded;
        }
        // Only an incomplete read records a gap, naming HistoryPages and how many of the newest
        // items were kept.
        if (!totals.Complete)
        {
            LeaveOut(manifest, area, nameof(Limits.HistoryPages), Limits.HistoryPages.ToString(System.Globalization.CultureInfo.InvariantCulture), $"{area} older than the {totals.Items} newest within {Limits.HistoryDays} days");
        }
        _logger.LogInformation("Dell ECS: {Area}: {Items} read from {Pages} pages over up to {Days} days, newest first (complete: {Complete}), in {Milliseconds} ms",
            area, totals.Items, totals.Pages, Limits.HistoryDays, totals.Complete, clock.ElapsedMilliseconds);
        return new HistoryResult(totals.Items, totals.Unacknowledged, totals.Complete, totals.AnyRead);
    }

    /// <summary>
    /// Only the literal text "false", in any case, counts as unacknowledged. A missing or
    /// non-string field does not.
    /// </summary>
    private static bool Unacknowledged(JsonElement alert) =>
        string.Equals(EcsJson.String(alert, "acknowledged"), "false", StringComparison.OrdinalIgnoreCase);

    // Per-object detail: ACL, policy, versioning, object lock and info per
    // namespace-scoped bucket, info per object user
    private async Task ReadItemDetailAsync(EcsClient client, string directory,
        EcsManifest manifest, CancellationToken ct)
    {
        // This works like the history read: quiet is set for both batches and always cleared in
        // the finally block.
        EcsRequestLog.Quiet.Value = true;
        _quiet = true;
        try
        {
            manifest.BucketDetailRead = await ReadItemsAsync(manifest, "bucket detail",
                Limits.BucketDetail, nameof(Limits.BucketDetail),
                static entry => entry.BucketNames, "buckets",
                "their own settings (ACL, policy, versioning, object lock, info); their entries in the bucket list are read",
                async (entry, name, folder) =>
                {
                    // Bucket and namespace names are escaped alike.
                    var bucket = Uri.EscapeDataString(name);
                    var ns = Uri.EscapeDataString(entry.Name);
                    var clean = true;
                    foreach (var (area, suffix, file, everyBucketHasOne) in BucketReads)
                    {
                        var (result, row) = await ReadWithAsync(client, area,
                            $"/object/bucket/{bucket}{suffix}?namespace={ns}",
                            folder, file, manifest, new ReadOptions(Optional: true,
                                SuppressSchemeFallback: !everyBucketHasOne),
                            ct).ConfigureAwait(false);
                        // Every bucket read is still attempted after one fails; the bucket only
                        // counts as failed overall.
                        clean &= !Failed(row);
                        // The versioning status is counted as a bucket feature
                        if (suffix == "/versioning" &&
                            VersioningFeature(EcsJson.String(result, "Status")) is { } feature)
                        {
                            // A missing key starts at 0, so the first bucket with a feature stores
                            // 1.
                            manifest.BucketFeatures[feature] =
                                manifest.BucketFeatures.GetValueOrDefault(feature) + 1;
                        }
                    }
                    entry.BucketDetailRead++;
                    return clean;
                }, directory, ct).ConfigureAwait(false);
            manifest.ObjectUserDetailRead = await ReadItemsAsync(manifest, "object user detail",
                Limits.ObjectUserDetail, nameof(Limits.ObjectUserDetail),
                static entry => entry.ObjectUserIds, "object users",
                "their own info; their entries in the user list are read",
                async (entry, id, folder) =>
                {
                    var row = (await ReadWithAsync(client, "object user info",
                        "/object/users/" + Uri.EscapeDataString(id) + "/info?namespace=" + Uri.EscapeDataString(entry.Name),
                        folder, "info.json", manifest, new ReadOptions(Optional: true, SuppressSchemeFallback: false),
                        ct).ConfigureAwait(false)).Row;
                    entry.ObjectUserDetailRead++;
                    return !Failed(row);
                }, directory, ct).ConfigureAwait(false);
        }
        finally
        {
            _quiet = false;
            EcsRequestLog.Quiet.Value = false;
        }
    }

    // A per-object detail read: the manifest's ids (up to `limit`), read one
    // at a time within the area budget. Returns the count read; a cap that
    // stopped the read short is annotated gap metadata
    private async Task<int> ReadItemsAsync(EcsManifest manifest, string area, int limit,
        string setting, Func<EcsManifest.NamespaceEntry, List<string>> items, string folderName,
        string leftOutWhat, Func<EcsManifest.NamespaceEntry, string, string, Task<bool>> read,
        string directory, CancellationToken ct)
    {
        // When no namespace has any items, the method returns 0 without a folder check, gap or
        // log.
        var total = manifest.Namespaces.Sum(entry => items(entry).Count);
        if (total == 0)
        {
            return 0;
        }
        // If the scan folder is already full, the whole area is skipped before any read or folder
        // is made.
        if (FolderFullFor(manifest, area, $"{total} {folderName}' {leftOutWhat}"))
        {
            return 0;
        }
        var clock = Stopwatch.StartNew();
        var progressLog = new EcsProgressLog(_logger, ProgressInterval);
        var done = 0;
        var failed = 0;
        var namespaceIndex = 0;
        string? stoppedBy = null;
        foreach (var entry in manifest.Namespaces)
        {
            namespaceIndex++;
            // Used names are tracked per namespace and compared case-insensitively. The same name
            // in two namespaces already lands under different entry.Folder paths.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items(entry))
            {
                ct.ThrowIfCancellationRequested();
                // The count cap is checked before the time budget and the folder size. A limit of
                // 0 reads nothing and records the count cap as the reason.
                if (done >= limit)
                {
                    stoppedBy = setting;
                    break;
                }
                // The budget is checked only between items, so one slow read can overrun it.
                if (clock.Elapsed >= Limits.AreaBudget)
                {
                    stoppedBy = nameof(Limits.AreaBudget);
                    break;
                }
                // Re-read per item, not captured once for the batch.
                if (FolderFull)
                {
                    stoppedBy = nameof(Limits.ScanFolderBytes);
                    break;
                }
                // A folder for an item too (a bucket's own settings files, an
                // object user's one info file); names repeat across namespaces
                var folder = Path.Join(directory, "namespaces",
                    entry.Folder, folderName.Replace(' ', '_'), UniqueName(EcsRawFiles.SafeName(item), used));
                // The progress total is capped at limit, so with 500 items and a limit of 200 the
                // bar runs to 200.
                Progress?.Invoke("Reading " + area, done, Math.Min(total, limit));
                // Namespace-scoped: an error is annotated with its namespace,
                // and one read failing is not a problem with the rest
                if (!await ForNamespaceAsync(namespaceIndex, entry.Name, manifest, () => read(entry, item, folder))
                    .ConfigureAwait(false))
                {
                    failed++;
                }
                done++;
                // The count is copied into a local so the deferred log lambda reports this step's
                // value, not a later one.
                var current = done;
                progressLog.Step(current, Math.Min(total, limit), () =>
                    _logger.LogInformation("Dell ECS: {Area}: {Done} of {Total} read, {Failed} with a failed read, {Milliseconds} ms",
                        area, current, Math.Min(total, limit), failed, clock.ElapsedMilliseconds));
            }
            if (stoppedBy is not null)
            {
                break;
            }
        }
        // A cap reached exactly on the last item leaves nothing out, so no gap is recorded.
        if (stoppedBy is not null && done < total)
        {
            var cap = stoppedBy switch
            {
                nameof(Limits.AreaBudget) => $"{Limits.AreaBudget.TotalMinutes:0} minutes",
                nameof(Limits.ScanFolderBytes) => Gb(Limits.ScanFolderBytes),
                _ => limit.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            LeaveOut(manifest, area, stoppedBy, cap, $"{total - done} of {total} {folderName}' {leftOutWhat}");
        }
        _logger.LogInformation("Dell ECS: {Area}: {Done} of {Total} {Items} read ({Failed} with a failed read) in {Milliseconds} ms{Cap}",
            area, done, total, folderName, failed, clock.ElapsedMilliseconds,
            stoppedBy is null ? string.Empty : "; stopped by " + stoppedBy);
        return done;
    }

    // A bucket's versioning status as a feature: enabled, suspended, or
    // none when versioning was never turned on.
    private static string? VersioningFeature(string? status) =>
        string.Equals(status, "Enabled", StringComparison.OrdinalIgnoreCase) ? "versioning_enabled" :
        string.Equals(status, "Suspended", StringComparison.OrdinalIgnoreCase) ? "versioning_suspended" : null;

    /// <summary>
    /// A skipped read counts as a failure, the same as a failed one.
    /// </summary>
    private static bool Failed(EcsCoverage.Row row) =>
        row.Outcome is "failed" or "skipped";

    // A folder name that is not a reserved device name and not yet used
    // in its folder: repeats get a numeric suffix.
    private static string UniqueName(string safe, HashSet<string> used)
    {
        // A reserved device name gets a leading underscore so it can be used as a folder name.
        if (ReservedDeviceName().IsMatch(safe))
        {
            safe = "_" + safe;
        }
        var name = safe;
        // Add fails on a repeat, so the suffix counts up until the name is new: "a", "a", "a"
        // become "a", "a_2", "a_3". A name that already ends in "_2" is still kept unique by the
        // same check.
        for (var suffix = 2; !used.Add(name); suffix++)
        {
            name = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{safe}_{suffix}");
        }
        return name;
    }
}
