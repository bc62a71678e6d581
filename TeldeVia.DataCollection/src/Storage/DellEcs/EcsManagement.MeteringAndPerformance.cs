/*
 * Gathers a storage system's health, alert, metering and performance-history data into a scan
 * folder and a manifest. The health read fills the manifest's health entry and stores three
 * dashboard views in _dashboardViews, then alerts and metering are read in that order. Metering
 * walks every namespace, filling per-namespace figures and then summing them into manifest totals.
 * Performance history reads each Flux database day by day in parallel, merging each day into a
 * checkpoint list and adding coverage rows under _coverageGate. QueryAsync sends one Flux query
 * and returns both the response and a coverage row describing how it went.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.DellEcs;

internal sealed partial class EcsManagement
{
    private sealed partial record HistoryResult;

    /// <summary>
    /// The running totals of a paged history read.
    /// </summary>
    private sealed class HistoryTotals
    {
        /// <summary>
        /// The coverage row being built for the read; it must be assigned before use, since null!
        /// only silences the nullable check.
        /// </summary>
        public EcsCoverage.Row Row { get; set; } = null!;
        public int Pages { get; set; }
        public int Items { get; set; }
        public int Unacknowledged { get; set; }
        /// <summary>
        /// Starts true, so the read counts as complete unless something sets it false.
        /// </summary>
        public bool Complete { get; set; } = true;
        public bool AnyRead { get; set; }
    }

    /// <summary>
    /// One database's chunk of one day: its status, bytes and points, and through what time it is covered.
    /// </summary>
    internal sealed record PerformanceChunk(
        string Database,
        string Day,
        string Status,
        long Bytes,
        long Points,
        DateTimeOffset? CoveredUntil = null);

    // Health, alerts and metering: the local zone's health, the views the detail reads take
    // their node, pool and replication group ids from, the alert history, and each namespace's
    // metering.
    private async Task ReadHealthAndMeteringAsync(EcsClient client, string directory,
        EcsManifest manifest, CancellationToken ct)
    {
        Progress?.Invoke("Reading health and alerts", 0, 0);
        var health = Path.Join(directory, "system", "health");
        // The read is optional, so zone is null when the local zone answered nothing and the
        // health entry is then left unset.
        var (zone, _) = await ReadWithAsync(client, "health", "/dashboard/zones/localzone", health,
            "local_zone.json", manifest, OptionalRead, ct).ConfigureAwait(false);
        if (zone is not null)
        {
            // Every count is taken under the same inner field and cast to int?, while the two disk
            // space figures stay as doubles.
            manifest.Health = new EcsManifest.HealthEntry
            {
                Nodes = (int?)Dashboard(zone, EcsFields.DashboardNodes, EcsFields.DashboardCount),
                GoodNodes = (int?)Dashboard(zone, EcsFields.DashboardGoodNodes, EcsFields.DashboardCount),
                BadNodes = (int?)Dashboard(zone, EcsFields.DashboardBadNodes, EcsFields.DashboardCount),
                Disks = (int?)Dashboard(zone, EcsFields.DashboardDisks, EcsFields.DashboardCount),
                GoodDisks = (int?)Dashboard(zone, EcsFields.DashboardGoodDisks, EcsFields.DashboardCount),
                BadDisks = (int?)Dashboard(zone, EcsFields.DashboardBadDisks, EcsFields.DashboardCount),
                UnacknowledgedCriticalAlerts = (int?)Dashboard(zone, EcsFields.DashboardUnackCritical, EcsFields.DashboardCount),
                UnacknowledgedErrorAlerts = (int?)Dashboard(zone, EcsFields.DashboardUnackError, EcsFields.DashboardCount),
                UnacknowledgedWarningAlerts = (int?)Dashboard(zone, EcsFields.DashboardUnackWarning, EcsFields.DashboardCount),
                DiskSpaceTotalBytes = Dashboard(zone, EcsFields.DashboardSpaceTotal, EcsFields.DashboardSpace),
                DiskSpaceFreeBytes = Dashboard(zone, EcsFields.DashboardSpaceFree, EcsFields.DashboardSpace),
            };
        }

        foreach (var view in new[] { "nodes", "storagepools", "replicationgroups" })
        {
            ct.ThrowIfCancellationRequested();
            // The path and the file name both come from the view name, so "nodes" is read from
            // .../localzone/nodes into nodes.json.
            var (body, _) = await ReadWithAsync(client, view + " health", "/dashboard/zones/localzone/" + view, health,
                view + ".json", manifest, OptionalRead, ct).ConfigureAwait(false);
            // The body is stored even when it is null, replacing any earlier entry for that view.
            _dashboardViews[view] = body;
        }

        // Alerts are read before metering, so a full folder found by the alert read also stops
        // metering at the check below.
        await ReadAlertsAsync(client, directory, manifest, ct).ConfigureAwait(false);
        await ReadMeteringAsync(client, directory, manifest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A dashboard figure, given either as a number or as a list of samples holding it under
    /// <paramref name="inner"/>; null when absent, never zero.
    /// </summary>
    private static double? Dashboard(JsonElement? body, string field, string inner) =>
        EcsJson.Number(body, field) ?? EcsJson.Objects(body, field).Select(sample => EcsJson.Number(sample, inner))
            .FirstOrDefault(value => value.HasValue);

    // Each namespace's metering: its totals (paged by next_marker, the first page carries them)
    // and what changed over the metering window.
    private async Task ReadMeteringAsync(EcsClient client, string directory, EcsManifest manifest, CancellationToken ct)
    {
        // When the scan folder is already full, metering is not read, and neither the namespace
        // figures nor the totals are set.
        if (FolderFullFor(manifest, "metering", "the namespaces' metering"))
        {
            return;
        }

        // Metering is kept in quarter hours, so the window ends on one.
        var end = UtcNow().ToUniversalTime();
        // Rounds the minute down to a quarter hour and drops seconds, so 10:37:52 becomes 10:30;
        // the minute stays within 0 to 45.
        end = new DateTimeOffset(end.Year, end.Month, end.Day, end.Hour, end.Minute - end.Minute % 15, 0, TimeSpan.Zero);
        var to = end.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        // The window start is the rounded end minus the metering window, in the same
        // minute-precision format.
        var from = (end - EcsConstants.MeteringWindow).ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        // The cast truncates, so a window of 7.5 days is recorded as 7.
        manifest.MeteringWindowDays = (int)EcsConstants.MeteringWindow.TotalDays;
        var total = manifest.Namespaces.Count;
        var index = 0;
        var progressLog = new EcsProgressLog(_logger, ProgressInterval);
        foreach (var entry in manifest.Namespaces)
        {
            ct.ThrowIfCancellationRequested();
            // Post-increment: the progress report gets the count already done, and index is
            // 1-based for the rest of the iteration.
            Progress?.Invoke("Reading metering", index++, total);
            var namespaceClock = Stopwatch.StartNew();
            var folder = Path.Join(directory, "namespaces", entry.Folder);
            // The namespace name is escaped because it is placed inside the URL path.
            var escaped = Uri.EscapeDataString(entry.Name);
            JsonElement? first = null;
            // The ??= keeps only the first page handed to the callback, since the totals are
            // carried on the first page.
            await ForNamespaceAsync(index, entry.Name, manifest, () => ReadAllPagesAsync(client, "metering",
                "/object/billing/namespace/" + escaped + "/info?sizeunit=GB&include_bucket_detail=true",
                folder, "billing", manifest, ct, EcsFields.BillingBuckets, null, page => first ??= page,
                markerField: EcsFields.BillingNextMarker)).ConfigureAwait(false);
            // Both figures stay null when no page arrived.
            entry.MeteredSizeGb = EcsJson.Number(first, EcsFields.TotalSize);
            entry.MeteredObjects = (long?)EcsJson.Number(first, EcsFields.TotalObjects);

            var sample = await ForNamespaceAsync(index, entry.Name, manifest, () => ReadAsync(client, "metering history",
                $"/object/billing/namespace/{escaped}/sample?sizeunit=GB&start_time={from}&end_time={to}",
                folder, "billing_sample.json", manifest, null, ct, EcsJson.Numeric(EcsFields.BytesDelta))).ConfigureAwait(false);
            // All three window figures come from the one sample body and are null when it is
            // missing or lacks the field.
            entry.BytesDelta = EcsJson.Number(sample, EcsFields.BytesDelta);
            entry.IngressBytes = EcsJson.Number(sample, EcsFields.Ingress);
            entry.EgressBytes = EcsJson.Number(sample, EcsFields.Egress);

            // A copy taken for the logging lambda, so the message keeps this namespace's number
            // however late the lambda runs.
            var current = index;
            progressLog.Step(current, total, () => _logger.LogInformation(
                "Dell ECS: metering {Index} of {Total}: {MeteredSizeGb} GB in {MeteredObjects} objects, {IngressBytes} bytes in and {EgressBytes} bytes out over {Days} days, {Milliseconds} ms",
                current, total, entry.MeteredSizeGb, entry.MeteredObjects,
                entry.IngressBytes, entry.EgressBytes, manifest.MeteringWindowDays,
                namespaceClock.ElapsedMilliseconds));
        }

        // The totals are of the namespaces that answered; null when none did.
        var sized = manifest.Namespaces.Where(entry => entry.MeteredSizeGb.HasValue).ToArray();
        // Only answered namespaces are summed: sizes 2.5, null and 1.5 give 4.0, while three nulls
        // give null rather than 0.
        manifest.MeteredSizeGb = sized.Length == 0 ? null : sized.Sum(entry => entry.MeteredSizeGb);
        var counted = manifest.Namespaces.Where(entry => entry.MeteredObjects.HasValue).ToArray();
        manifest.MeteredObjects = counted.Length == 0 ? null : counted.Sum(entry => entry.MeteredObjects);
    }

    // The performance history of the active site: each Flux database a day at a time, newest
    // day first, back to the window's horizon or until a run of empty days; a day the
    // checkpoint holds is not asked for again.
    private async Task ReadPerformanceAsync(EcsClient client, string directory, EcsManifest manifest, CancellationToken ct)
    {
        // The entry is attached to the manifest before the folder check, so a skipped read still
        // records its window and left_out status.
        var performance = new EcsManifest.PerformanceEntry
        {
            Window = Limits.Performance.ToString(),
            DatabasesFrom = "the databases the collector knows",
        };
        manifest.Performance = performance;
        if (FolderFullFor(manifest, "performance history", "the performance history"))
        {
            performance.Status = "left_out";
            return;
        }

        var folder = Path.Join(directory, EcsConstants.PerformanceFolder);
        var checkpoint = await LoadCheckpointAsync(folder).ConfigureAwait(false);
        // The checkpoint's chunks seed the list that is saved at the end, so days not read in this
        // run are carried forward.
        var chunks = new List<PerformanceChunk>(checkpoint);
        var now = UtcNow().ToUniversalTime();
        // Midnight UTC of the current day; day offsets below count back from it.
        var today = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero);
        var days = Limits.Performance.Days ?? Limits.PerformanceMaxDays;
        // Keyed by database name, holding the outcome of each database's day-0 read; written under
        // _coverageGate.
        var newestDay = new Dictionary<string, string>(StringComparer.Ordinal);
        var clock = Stopwatch.StartNew();
        // Only names that pass SafeDatabaseName become databases to read.
        foreach (var name in EcsFields.FluxDatabases.Where(SafeDatabaseName))
        {
            performance.Databases.Add(new EcsManifest.PerformanceDatabase { Name = name });
        }

        // Databases are read side by side, up to PerformanceConcurrency at a time; each one's
        // days one after another, since a run of empty days ends it.
        await Parallel.ForEachAsync(performance.Databases.ToArray(),
            new ParallelOptions { MaxDegreeOfParallelism = Limits.PerformanceConcurrency, CancellationToken = ct },
            async (database, token) =>
            {
                var dbFolder = Path.Join(folder, database.Name);
                var empty = 0;
                // The loop stops at the day limit or as soon as any step sets EndedBecause.
                for (var day = 0; day < days && database.EndedBecause is null; day++)
                {
                    if (FolderFull)
                    {
                        database.EndedBecause = "the scan folder reached its size limit";
                        break;
                    }

                    // Day 0 is today, day 1 yesterday, and so on.
                    var (chunk, row) = await ReadPerformanceDayAsync(client, database.Name, today.AddDays(-day), now,
                        dbFolder, manifest, checkpoint, token).ConfigureAwait(false);
                    // chunks, _coverage and newestDay are shared by the parallel workers, so they
                    // change only under the lock; each database object belongs to one worker.
                    lock (_coverageGate)
                    {
                        if (row is not null)
                        {
                            _coverage.Add(row);
                        }
                        // Any earlier chunk for the same database and day, such as one from the
                        // checkpoint, is replaced rather than duplicated.
                        chunks.RemoveAll(c => c.Database == chunk.Database && c.Day == chunk.Day);
                        chunks.Add(chunk);
                        if (day == 0)
                        {
                            // A day read without a coverage row counts as collected.
                            newestDay[database.Name] = row?.Outcome ?? EcsCoverage.Collected;
                        }
                    }

                    // Failed days still add to DaysRead and to the byte and point totals.
                    database.DaysRead++;
                    database.Bytes += chunk.Bytes;
                    database.Points += chunk.Points;
                    if (chunk.Status == "failed")
                    {
                        database.FailedDays.Add($"{chunk.Day}: {row?.Outcome ?? "failed"}");
                        // A database whose newest day cannot be read is not asked for older ones.
                        if (day == 0)
                        {
                            database.EndedBecause = "its newest day could not be read (" + (row?.Outcome ?? "failed") + ")";
                        }
                        // A failed day neither resets nor extends the run of empty days.
                        continue;
                    }

                    // NewestDay is set once by the first day that did not fail, while OldestDay is
                    // overwritten each time and ends at the oldest such day.
                    database.NewestDay ??= chunk.Day;
                    database.OldestDay = chunk.Day;
                    // Any status other than done or failed counts as empty; with a stop limit of
                    // 3, days done, empty, empty, empty end the database after the fourth day
                    // read.
                    if (chunk.Status == "done")
                    {
                        database.DaysWithData++;
                        empty = 0;
                    }
                    else if (++empty >= Limits.PerformanceEmptyDaysToStop)
                    {
                        database.EndedBecause = $"no data for {empty} days in a row";
                    }
                }

                // Only reached without a reason when the loop ran through all the days.
                database.EndedBecause ??= $"the window ends at {days} days";
                _logger.LogInformation(
                    "Dell ECS: performance {Database}: {DaysRead} days read, {DaysWithData} with data, {FailedDays} failed, {Points} points, {Bytes} bytes; ended because {EndedBecause}",
                    database.Name, database.DaysRead, database.DaysWithData, database.FailedDays.Count, database.Points,
                    database.Bytes, database.EndedBecause);
            }).ConfigureAwait(false);

        // Saved once, after every worker has finished, so the checkpoint holds the merged list.
        await SaveCheckpointAsync(folder, chunks, manifest).ConfigureAwait(false);

        // No database answered its newest day: the history is not there for this account or
        // this system.
        var outcomes = newestDay.Values.ToArray();
        // With no databases at all, outcomes is empty and the status falls through to the else
        // branch as collected.
        if (outcomes.Length > 0 && outcomes.All(outcome => outcome != EcsCoverage.Collected))
        {
            // NotPermitted takes precedence: outcomes of not permitted and a timeout give
            // NotPermitted.
            performance.Status = outcomes.Contains(EcsCoverage.NotPermitted) ? EcsCoverage.NotPermitted : "not_available";
            // The reason is one database's outcome, the first the dictionary yields.
            performance.Reason = outcomes[0];
        }
        else
        {
            // Partial when any database has a failed day, even though some newest day was
            // collected.
            performance.Status = performance.Databases.Any(db => db.FailedDays.Count > 0) ? "partial" : "collected";
        }

        _logger.LogInformation("Dell ECS: performance history {Status}: {Days} days with data from {Databases} databases in {Milliseconds} ms",
            performance.Status, performance.Databases.Sum(db => db.DaysWithData), performance.Databases.Count, clock.ElapsedMilliseconds);
    }

    // One Flux query. The answer counts as collected only when it is a JSON object.
    private async Task<(EcsResponse? Response, EcsCoverage.Row Row)> QueryAsync(EcsClient client, string area,
        string query, TimeSpan timeout, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var response = await client.QueryFluxAsync(query, timeout, ct).ConfigureAwait(false);
            // Readable needs both a success status and a body that parses to a JSON object; an
            // array or bad JSON is not readable.
            var readable = response.IsSuccess && EcsJson.Parse(response.Body) is { ValueKind: JsonValueKind.Object };
            var classification = EcsCoverage.Classify(response, readable);
            _logger.LogDebug("Dell ECS: {Area} query: HTTP {Status} in {Milliseconds} ms, {Bytes} bytes; {Classification}",
                area, (int)response.Status, stopwatch.ElapsedMilliseconds, response.Bytes, classification);
            // A 2xx whose body is no JSON object is handed on as 422, so a caller that checks
            // IsSuccess treats it as failed; the row keeps the status ECS sent.
            return (!readable && response.IsSuccess ? response with { Status = HttpStatusCode.UnprocessableEntity } : response,
                new EcsCoverage.Row(area, "POST", EcsConstants.FluxQueryPath, null, classification, (int)response.Status,
                    response.Attempts, stopwatch.ElapsedMilliseconds, response.Bytes, 1,
                    classification == EcsCoverage.Collected ? null : EcsJson.TrimmedErrorBody(response.Body), _site));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug("Dell ECS: {Area} query got no answer after {Milliseconds} ms: {ErrorType}",
                area, stopwatch.ElapsedMilliseconds, ex.GetType().Name);
            // With no answer there is no response, no HTTP status and zero bytes, and the error
            // classification comes from the exception.
            return (null, new EcsCoverage.Row(area, "POST", EcsConstants.FluxQueryPath, null, EcsCoverage.Classify(ex), null,
                ex is EcsStoppedAnsweringException ? 0 : 3, stopwatch.ElapsedMilliseconds, 0, 1, null, _site));
        }
    }
}
