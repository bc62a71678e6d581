/*
 * Gathers Unisphere performance readings for one array into files under a performance folder, and
 * returns one tally per category read. CollectAsync walks the fixed categories in order. For each
 * it picks the metrics, asking the array's help endpoint in standard mode, and lists the objects
 * to read. ReadCategoryAsync then makes one paged metrics read per object and time chunk, writing
 * every answer to disk and to a tab-separated index. Read failures that the preflight filter
 * recognises become entries in the shared gaps list rather than exceptions. In standard mode a
 * checkpoint lets a rerun into the same folder skip finished reads.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;
using File = System.IO.File;

/// <summary>
/// Reads the performance metrics a scan may keep: the list of metrics every array's module
/// offers first, then the readings of every object the module knows of, chunk by chunk, run
/// at a dialled-down parallelism so Unisphere is not flooded on a busy array.
/// </summary>
/// <remarks>
/// A performance read is one POST per object per chunk: an array over a month is 30 reads, so
/// 300 storage groups 9,000 reads. Each read is a small JSON bag of samples, so the raw files
/// live under performance/ and are indexed rather than loaded eagerly.
/// </remarks>
internal sealed class PowerMaxLivePerformanceCollector(ILogger logger)
{
    /// <summary>
    /// The order matters: FEDirector must come before FEPort, because the port targets are built
    /// from the director names that CollectAsync keeps after reading FEDirector. Entries marked
    /// StandardOnly are dropped entirely outside standard mode.
    /// </summary>
    private static readonly Category[] Categories =
    [
        new("Array", PowerMaxLiveFieldGuesses.ArrayMetrics, StandardOnly: false),
        new("StorageGroup", PowerMaxLiveFieldGuesses.StorageGroupMetrics, StandardOnly: false),
        new("FEDirector", PowerMaxLiveFieldGuesses.FeDirectorMetrics, StandardOnly: false),
        new("FEPort", PowerMaxLiveFieldGuesses.FePortMetrics, StandardOnly: true),
        new("SRP", PowerMaxLiveFieldGuesses.SrpMetrics, StandardOnly: true),
    ];

    /// <summary>
    /// Available is how many objects were listed for the category. Requested is how many were
    /// actually read after any cap. Collected counts finished reads, including those satisfied by
    /// the checkpoint. Rows is the number of samples.
    /// </summary>
    internal sealed record CategorySummary(
        string Category,
        int Available,
        int Requested,
        int Collected,
        int Rows);

    /// <summary>
    /// The chunks list must not be empty, because its first and last entries are read for the
    /// opening log line. Summaries come back in category order, but only for the categories that
    /// ran.
    /// </summary>
    internal async Task<IReadOnlyList<CategorySummary>> CollectAsync(
        UnisphereClient client,
        string arrayDirectory,
        string symmetrixId,
        IReadOnlyList<(long Start, long End)> chunks,
        bool standard,
        List<PowerMaxLiveAccessPreflight.Gap> gaps,
        CancellationToken ct)
    {
        string performanceDirectory = Path.Join(arrayDirectory, "performance");
        // Only standard mode loads a checkpoint, so other runs neither skip earlier reads nor
        // record new ones.
        var checkpoint = standard ? PowerMaxLiveCheckpoint.Load(performanceDirectory) : null;
        // The property pattern also fails on null, so this line is logged only for a loaded,
        // non-empty checkpoint.
        if (checkpoint is { Count: > 0 })
        {
            logger.LogInformation(
                "PowerMax Live: array {SymmetrixId} resumes: the checkpoint holds {Finished} finished performance reads, which are not read again",
                symmetrixId, checkpoint.Count);
        }

        logger.LogInformation(
            "PowerMax Live: array {SymmetrixId} performance: {Chunks} time ranges from {WindowStart:u} to {WindowEnd:u}",
            symmetrixId, chunks.Count,
            DateTimeOffset.FromUnixTimeMilliseconds(chunks[0].Start),
            DateTimeOffset.FromUnixTimeMilliseconds(chunks[^1].End));

        var summaries = new List<CategorySummary>();
        // This stays empty until FEDirector has listed its targets. If that listing failed, FEPort
        // receives no directors and reports a not_read gap.
        IReadOnlyList<string> directors = [];
        foreach (var category in Categories.Where(c => standard || !c.StandardOnly))
        {
            // Outside standard mode the help endpoint is never asked, and the module's own metric
            // list is sent unchanged.
            var metrics = standard
                ? await DiscoverMetricsAsync(client, performanceDirectory, symmetrixId, category, gaps, ct)
                    .ConfigureAwait(false)
                : category.Metrics;

            var (targets, available) = await TargetsAsync(client, performanceDirectory, symmetrixId,
                category, directors, gaps, ct).ConfigureAwait(false);
            // The director names are kept before the metrics check. So FEPort can still list its
            // ports even when no FEDirector metric was usable.
            if (category.Name == "FEDirector" && targets is not null)
            {
                directors = targets.Select(t => t.Name).ToArray();
            }

            // A category with no usable metrics or no object list still gets a summary, showing
            // its Available count and zeros for everything else.
            if (metrics is null || targets is null)
            {
                summaries.Add(new CategorySummary(category.Name, available, 0, 0, 0));
                continue;
            }

            if (!standard)
            {
                // Outside standard mode only the first five objects are read, while Available
                // keeps the full count. For example, 300 listed storage groups give Available 300
                // and Requested 5.
                targets = targets.Take(5).ToArray();
            }

            summaries.Add(await ReadCategoryAsync(client, performanceDirectory, symmetrixId,
                    category.Name, metrics, targets, available, chunks, checkpoint, gaps, ct)
                .ConfigureAwait(false));
        }

        return summaries;
    }

    /// <summary>
    /// Unisphere answers a whole query wrong when it names a metric the array does not know.
    /// The metric help endpoint names what the array does know, so this asks it first; without
    /// it, the module's own metric bag is the safe fallback.
    /// </summary>
    private async Task<string[]?> DiscoverMetricsAsync(
        UnisphereClient client,
        string performanceDirectory,
        string symmetrixId,
        Category category,
        List<PowerMaxLiveAccessPreflight.Gap> gaps,
        CancellationToken ct)
    {
        // The array id is escaped because it becomes a path segment.
        string uri = $"/performance/Array/help/{Uri.EscapeDataString(symmetrixId)}/{category.Name}/metrics/All";
        UnisphereResponse help;
        try
        {
            help = await client.GetAsync(uri, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (PowerMaxLiveAccessPreflight.IsReadFailure(exception, ct))
        {
            logger.LogInformation(
                "PowerMax Live: array {SymmetrixId} metric help for {Category} got no answer ({ErrorType}); asking for the module's own {Count} metrics",
                symmetrixId, category.Name, exception.GetType().Name, category.Metrics.Length);
            // Only exceptions accepted by the read-failure filter fall back to the module's list;
            // any other exception propagates out of the scan.
            return category.Metrics;
        }

        // The help body is saved before its status is checked, so an unusable answer is still on
        // disk for inspection.
        await PowerMaxLiveRawFiles.WriteAsync(performanceDirectory, help.Body, ct, "help", category.Name + ".json")
            .ConfigureAwait(false);

        var document = UnisphereJson.Parse(help.Body);
        if (!help.IsSuccess || UnisphereJson.Property(document, "metricName") is not { ValueKind: JsonValueKind.Array })
        {
            logger.LogInformation(
                "PowerMax Live: array {SymmetrixId} metric help for {Category} was not usable (HTTP {Status}); asking for the module's own {Count} metrics",
                symmetrixId, category.Name, (int)help.Status, category.Metrics.Length);
            return category.Metrics;
        }

        // Matching ignores case, but the names in ours keep the module's own spelling, and that
        // spelling is what goes into the metrics query.
        var offered = new HashSet<string>(UnisphereJson.Strings(document, "metricName"), StringComparer.OrdinalIgnoreCase);
        string[] ours = category.Metrics.Where(offered.Contains).ToArray();
        string[] notOffered = category.Metrics.Where(metric => !offered.Contains(metric)).ToArray();
        logger.LogInformation(
            "PowerMax Live: array {SymmetrixId} {Category}: Unisphere offers {Offered} metrics; asking for {Asked} of ours; not offered: {NotOffered}",
            symmetrixId, category.Name, offered.Count, ours.Length, notOffered.Length == 0 ? "none" : string.Join(", ", notOffered));
        if (ours.Length > 0)
        {
            return ours;
        }

        // A null result makes CollectAsync skip the category and record it with zero reads.
        gaps.Add(new PowerMaxLiveAccessPreflight.Gap(symmetrixId, $"performance {category.Name}", "no_known_metrics",
            $"Array {symmetrixId} offers none of the {category.Name} metrics this module reads; the help answer is kept in the scan folder."));
        return null;
    }

    /// <summary>
    /// The objects a category is read for: the array itself, or the ids worth a read.
    /// </summary>
    private async Task<(IReadOnlyList<Target>? Targets, int Available)> TargetsAsync(
        UnisphereClient client,
        string performanceDirectory,
        string symmetrixId,
        Category category,
        IReadOnlyList<string> directors,
        List<PowerMaxLiveAccessPreflight.Gap> gaps,
        CancellationToken ct)
    {
        string area = $"performance {category.Name}";
        switch (category.Name)
        {
            case "Array":
                // The array is the only target here. Its Fields are empty, so ReadOneAsync's body
                // carries just the symmetrixId and the query keys.
                return ([new Target("array", new Dictionary<string, object?>())], 1);

            // This guarded case must stay ahead of the plain FEPort case. Otherwise an empty
            // director list would fall into the port loop and produce no gap.
            case "FEPort" when directors.Count == 0:
                gaps.Add(new PowerMaxLiveAccessPreflight.Gap(symmetrixId, area, "not_read",
                    "Front-end ports were not read because the front-end directors could not be listed."));
                return (null, 0);

            // In order, not concurrently.
            case "FEPort":
                List<Target> ports = [];
                List<PowerMaxLiveAccessPreflight.Gap> portGaps = [];
                // After five directors in a row without an answer, the rest are skipped.
                int unansweredInARow = 0;
                // This counts directors passed over once the unanswered limit was reached; no
                // request is made for them.
                int skipped = 0;
                foreach (string director in directors)
                {
                    if (unansweredInARow >= PowerMaxLiveConfigurationCollector.UnansweredLimit)
                    {
                        skipped++;
                        continue;
                    }

                    // Comparing the gap count before and after the call shows whether this
                    // director's key read failed. Only a no_answer or timeout reason extends the
                    // streak; any other outcome resets it to zero.
                    int before = portGaps.Count;
                    var keys = await KeysAsync(client, performanceDirectory, symmetrixId, category.Name,
                            $"{director}_keys.json",
                            new Dictionary<string, object?> { ["symmetrixId"] = symmetrixId, ["directorId"] = director },
                            "fePortInfo", "portId", area, portGaps, ct)
                        .ConfigureAwait(false);
                    bool unanswered = portGaps.Count > before
                                      && portGaps[^1].Reason is "no_answer" or "timeout";
                    unansweredInARow = unanswered ? unansweredInARow + 1 : 0;
                    // A director whose keys failed contributes no ports. The rest of the loop goes
                    // on regardless.
                    foreach (string port in keys ?? [])
                    {
                        // The target name joins director and port, so ports with the same id on
                        // different directors stay apart in identities, file names and the index.
                        ports.Add(new Target($"{director}:{port}", new Dictionary<string, object?>
                        {
                            ["directorId"] = director,
                            ["portId"] = port,
                        }));
                    }
                }

                if (portGaps.Count > 0)
                {
                    // Only the first port gap is reported, with a count in front of its fix. With
                    // eight directors and three failures the prefix is "Port keys failed for 3 of
                    // 8 directors."; with a single director there is no prefix.
                    string directorCount = directors.Count == 1 ? string.Empty : $"Port keys failed for {portGaps.Count} of {directors.Count} directors. ";
                    gaps.Add(portGaps[0] with { Fix = directorCount + portGaps[0].Fix });
                }

                if (skipped > 0)
                {
                    gaps.Add(new PowerMaxLiveAccessPreflight.Gap(symmetrixId, area, "stopped_answering",
                        $"Unisphere stopped answering; port keys for {skipped} directors were not read."));
                }

                // Available here is the number of ports found, not the number of directors.
                return (ports, ports.Count);
        }

        // The default arm serves SRP, the only other category that reaches this point.
        var (bodyField, idField, targetField) = category.Name switch
        {
            "StorageGroup" => ("storageGroupInfo", "storageGroupId", "storageGroupId"),
            "FEDirector" => ("feDirectorInfo", "directorId", "directorId"),
            _ => ("srpInfo", "srpId", "srpId"),
        };
        var ids = await KeysAsync(client, performanceDirectory, symmetrixId, category.Name, "keys.json",
                new Dictionary<string, object?> { ["symmetrixId"] = symmetrixId },
                bodyField, idField, area, gaps, ct)
            .ConfigureAwait(false);
        // Each target's Fields carry its id under the field name the metrics query expects;
        // ReadOneAsync copies it into the request body.
        var targets = ids?.Select(id => new Target(id, new Dictionary<string, object?> { [targetField] = id })).ToArray();
        // A failed key listing gives null targets and Available 0.
        return (targets, ids?.Count ?? 0);
    }

    /// <summary>
    /// Lists every performance object Unisphere knows of for a category; the answer is kept
    /// as a keys file.
    /// </summary>
    private async Task<IReadOnlyList<string>?> KeysAsync(
        UnisphereClient client,
        string performanceDirectory,
        string symmetrixId,
        string category,
        string file,
        Dictionary<string, object?> body,
        string infoField,
        string idField,
        string area,
        List<PowerMaxLiveAccessPreflight.Gap> gaps,
        CancellationToken ct)
    {
        UnisphereResponse keys;
        try
        {
            keys = await client.PostPerformanceQueryAsync($"/performance/{category}/keys", body, ct)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (PowerMaxLiveAccessPreflight.IsReadFailure(exception, ct))
        {
            gaps.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, exception));
            return null;
        }

        // The answer is kept, win or lose: it names exactly why a key set was empty.
        await PowerMaxLiveRawFiles.WriteAsync(performanceDirectory, keys.Body, ct, category, file)
            .ConfigureAwait(false);
        // An error status becomes a gap built from the response, after its body has been written
        // to disk.
        if (!keys.IsSuccess)
        {
            gaps.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, keys));
            return null;
        }

        var document = UnisphereJson.Parse(keys.Body);
        // A successful answer that lacks the expected array field is treated as unreadable rather
        // than as an empty list.
        if (UnisphereJson.Property(document, infoField) is not { ValueKind: JsonValueKind.Array })
        {
            gaps.Add(new PowerMaxLiveAccessPreflight.Gap(symmetrixId, area, "unreadable_answer",
                "Unisphere answered, but not with performance keys in the expected shape; the answer is kept in the scan folder."));
            return null;
        }

        // Blank ids are dropped and duplicates removed by exact, case-sensitive comparison. Ids
        // keep the order of their first appearance.
        return UnisphereJson.Objects(document, infoField)
            .Select(info => UnisphereJson.String(info, idField))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Reads every object of a category over every time chunk, two reads in flight at a time,
    /// and sums up what was collected.
    /// </summary>
    private async Task<CategorySummary> ReadCategoryAsync(
        UnisphereClient client,
        string performanceDirectory,
        string symmetrixId,
        string category,
        string[] metrics,
        IReadOnlyList<Target> targets,
        int available,
        IReadOnlyList<(long Start, long End)> chunks,
        PowerMaxLiveCheckpoint? checkpoint,
        List<PowerMaxLiveAccessPreflight.Gap> gaps,
        CancellationToken ct)
    {
        string folder = Path.Join(performanceDirectory, category);
        // Items run object by object, each across all chunks. Five targets over 30 chunks make 150
        // planned reads.
        var items = targets.SelectMany(target => chunks.Select(chunk => (target, chunk))).ToArray();
        int collected = 0;
        int fromCheckpoint = 0;
        int rows = 0;
        // The parallel reads share this one instance, and every read or write of its fields during
        // the loop happens under a lock on it.
        var failures = new Failures();
        using var progress = new PowerMaxLiveProgress(logger, symmetrixId, $"performance {category}", items.Length);

        // The counters captured here are updated with Interlocked, because two invocations of this
        // function run at the same time.
        async ValueTask Read((Target Target, (long Start, long End) Chunk) item, CancellationToken token)
        {
            var (target, chunk) = item;
            // Only the chunk start identifies a chunk, so two chunks that share a start but end
            // differently would count as the same read.
            string identity = $"{category}|{target.Name}|{chunk.Start}";
            // A checkpoint hit counts as collected and resets the unanswered streak, as a
            // successful read would.
            if (checkpoint?.Contains(identity) == true)
            {
                // A later scan into the same folder has the file, so there is nothing to
                // spend the requests on.
                Interlocked.Increment(ref fromCheckpoint);
                Interlocked.Increment(ref collected);
                progress.Step(false);
                lock (failures) failures.UnansweredInARow = 0;
                return;
            }

            bool stopped;
            lock (failures)
            {
                // Once the streak reaches the limit, every remaining item is counted as skipped
                // without a request. The progress step still runs, so the progress totals stay
                // whole.
                stopped = failures.UnansweredInARow >= PowerMaxLiveConfigurationCollector.UnansweredLimit;
                if (stopped)
                {
                    failures.Skipped++;
                }
            }

            if (stopped)
            {
                progress.Step(false);
                return;
            }

            var (sampleCount, failure) = await ReadOneAsync(client, folder, symmetrixId, category, metrics,
                    target, chunk, identity, token)
                .ConfigureAwait(false);
            // Samples are added even for failed reads, so pages read before a mid-paging failure
            // count toward Rows.
            Interlocked.Add(ref rows, sampleCount ?? 0);
            if (failure is null)
            {
                Interlocked.Increment(ref collected);
                // Only fully successful reads enter the checkpoint. Failed and partial reads are
                // made again on a rerun.
                checkpoint?.Record(identity, sampleCount ?? 0);
                lock (failures) failures.UnansweredInARow = 0;
            }
            else
            {
                if (failure.Reason is "no_answer" or "timeout")
                {
                    lock (failures)
                    {
                        // The counter stops at the limit, so the stopped-answering message is
                        // logged exactly once, on the read that reaches it.
                        if (failures.UnansweredInARow < PowerMaxLiveConfigurationCollector.UnansweredLimit)
                        {
                            failures.UnansweredInARow++;
                            if (failures.UnansweredInARow == PowerMaxLiveConfigurationCollector.UnansweredLimit)
                            {
                                logger.LogInformation(
                                    "PowerMax Live: array {SymmetrixId} performance {Category}: {Count} reads in a row got no answer ({Reason}); Unisphere has stopped answering, the rest of {Category} is skipped and the report keeps what is on disk",
                                    symmetrixId, category, failures.UnansweredInARow, failure.Reason, category);
                            }
                        }
                    }
                }

                lock (failures)
                {
                    // Count includes unanswered reads. First is whichever failure finished first,
                    // which need not be the earliest item.
                    failures.Count++;
                    failures.First ??= failure;
                }
            }

            progress.Step(failure is not null);
        }

        // Two at a time, not four or eight.
        await Parallel.ForEachAsync(items,
                new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct },
                Read)
            .ConfigureAwait(false);

        // After the loop, every read has finished, so the counters are read without locking.
        int planned = items.Length;
        if (failures.First is { } first)
        {
            // Only the first failure is reported, with its area set to this category and a tally
            // in front of its fix, such as "4 of 150 reads failed.". A single planned read gets no
            // tally.
            string manyFailed = planned == 1 ? string.Empty : $"{failures.Count} of {planned} reads failed. ";
            gaps.Add(first with
            {
                Area = $"performance {category}",
                Fix = manyFailed + first.Fix,
            });
        }

        // The rerun advice relies on the checkpoint, which exists only in standard mode.
        if (failures.Skipped > 0)
        {
            gaps.Add(new PowerMaxLiveAccessPreflight.Gap(symmetrixId, $"performance {category}", "stopped_answering",
                $"Unisphere stopped answering; {failures.Skipped} {category} reads were not made. Run the scan again into the same folder to resume."));
        }

        logger.LogInformation(
            "PowerMax Live: array {SymmetrixId} performance {Category}: {Objects} objects, {Planned} reads planned, {Done} done ({FromCheckpoint} from the checkpoint), {Failed} failed, {Skipped} skipped after Unisphere stopped answering, {Samples} samples, {Metrics} metrics, in {Seconds:F1}s",
            symmetrixId, category, targets.Count, planned, collected, fromCheckpoint, failures.Count, failures.Skipped, rows, metrics.Length,
            progress.Elapsed.TotalSeconds);
        // Requested is the number of targets read, which may be fewer than Available because of
        // the five-object cap.
        return new CategorySummary(category, available, targets.Count, collected, rows);
    }

    private sealed class Failures
    {
        public int Count;
        public PowerMaxLiveAccessPreflight.Gap? First;
        public int UnansweredInARow;
        public int Skipped;
    }

    /// <summary>
    /// Reads one object over one time chunk, following every further page Unisphere names.
    /// </summary>
    private async Task<(int? Rows, PowerMaxLiveAccessPreflight.Gap? Failure)> ReadOneAsync(
        UnisphereClient client,
        string folder,
        string symmetrixId,
        string category,
        string[] metrics,
        Target target,
        (long Start, long End) chunk,
        string identity,
        CancellationToken ct)
    {
        string area = $"performance {category}";
        // The target's own fields come first, and then the standard keys are set. If a target
        // carried one of those keys, the standard value would replace it.
        var body = new Dictionary<string, object?>(target.Fields)
        {
            ["symmetrixId"] = symmetrixId,
            ["startDate"] = chunk.Start,
            ["endDate"] = chunk.End,
            ["dataFormat"] = "Average",
            ["metrics"] = metrics,
        };
        // FromUnixTimeMilliseconds yields UTC times. For example, target SG1 with a start of 0 and
        // an end of 86,400,000 ms gives the stem SG1_19700101T0000-19700102T0000.
        string stem = $"{target.Name}_{DateTimeOffset.FromUnixTimeMilliseconds(chunk.Start):yyyyMMdd'T'HHmm}-{DateTimeOffset.FromUnixTimeMilliseconds(chunk.End):yyyyMMdd'T'HHmm}";
        UnisphereResponse first;
        try
        {
            first = await client.PostPerformanceQueryAsync($"/performance/{category}/metrics", body, ct)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (PowerMaxLiveAccessPreflight.IsReadFailure(exception, ct))
        {
            return (null, PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, exception));
        }

        string firstFile = PowerMaxLiveRawFiles.ObjectFileName(stem, identity);
        // The first answer is written and indexed as page 1 before its status is checked, so error
        // bodies are kept and findable as well.
        await PowerMaxLiveRawFiles.WriteAsync(folder, first.Body, ct, firstFile).ConfigureAwait(false);
        Index(folder, firstFile, target, chunk, 1);
        if (!first.IsSuccess)
        {
            return (null, PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, first));
        }

        // A body with no readable row count is reported as unreadable, and no samples are
        // credited.
        if (UnisphereIterator.RowCount(first) is not { } rows)
        {
            return (null, Unreadable(symmetrixId, area));
        }

        // Further pages are fetched in order with GET. Their file names and index entries are
        // numbered from 2, since page 1 is the first answer.
        var pages = UnisphereIterator.RemainingPagePaths(first);
        for (int page = 0; page < pages.Count; page++)
        {
            UnisphereResponse next;
            try
            {
                next = await client.GetAsync(pages[page], ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (PowerMaxLiveAccessPreflight.IsReadFailure(exception, ct))
            {
                // A failure partway through returns the rows gathered so far along with the gap,
                // so the read counts samples but is not checkpointed.
                return (rows, PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, exception));
            }

            string pageFile = PowerMaxLiveRawFiles.ObjectFileName($"{stem}_page{page + 2}", $"{identity}|page{page + 2}");
            await PowerMaxLiveRawFiles.WriteAsync(folder, next.Body, ct, pageFile).ConfigureAwait(false);
            Index(folder, pageFile, target, chunk, page + 2);
            if (!next.IsSuccess)
            {
                return (rows, PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, next));
            }

            if (UnisphereIterator.RowCount(next) is not { } pageRows)
            {
                return (rows, Unreadable(symmetrixId, area));
            }

            rows += pageRows;
        }

        // The count field of the first answer is compared with the rows gathered. A total of 2,000
        // against 1,000 rows read yields a partial_list gap, which also keeps the read out of the
        // checkpoint.
        if (UnisphereJson.Long(UnisphereJson.Parse(first.Body), "count") is { } total && rows < total)
        {
            return (rows, new PowerMaxLiveAccessPreflight.Gap(symmetrixId, area, "partial_list",
                $"Unisphere had {total} samples for a read; {rows} were read, the most this scan pages through."));
        }

        return (rows, null);
    }

    private static PowerMaxLiveAccessPreflight.Gap Unreadable(string symmetrixId, string area)
        => new(symmetrixId, area, "unreadable_answer",
            "Unisphere answered, but not with metrics in the expected shape; the answer is kept in the scan folder.");

    internal const string ReadsIndexFile = "reads.tsv";
    /// <summary>
    /// One lock covers both the cache and the file append. Two reads run at once, and they can
    /// write to the same category folder.
    /// </summary>
    private readonly Lock _indexGate = new();
    /// <summary>
    /// This maps each folder to the file names already listed in its index, comparing names without
    /// regard to case.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _indexed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records what a read was: the file, the array object, the window and the page (page 1 is
    /// the first). The file name carries none of this, so without the index there is no way to
    /// know which object and window a file holds.
    /// </summary>
    private void Index(string folder, string file, Target target, (long Start, long End) chunk, int page)
    {
        string index = Path.Join(folder, ReadsIndexFile);
        // The invariant culture keeps the numbers free of locale formatting. Each line holds five
        // tab-separated fields.
        string line = string.Create(CultureInfo.InvariantCulture,
            $"{file}\t{target.Name}\t{chunk.Start}\t{chunk.End}\t{page}\n");
        lock (_indexGate)
        {
            // On first use of a folder, the set is seeded from the first column of any existing
            // index. After that, this collector's in-memory set decides what gets appended.
            if (!_indexed.TryGetValue(folder, out var recorded))
            {
                // A later scan into the same folder must not list a file twice.
                recorded = File.Exists(index)
                    ? File.ReadLines(index).Select(l => l.Split('\t')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _indexed[folder] = recorded;
            }

            // Add returns false for a name already listed, so a file written again is not indexed
            // twice.
            if (recorded.Add(file))
            {
                File.AppendAllText(index, line);
            }
        }
    }

    /// <summary>
    /// Name goes into the checkpoint identity, the file stem and the index, while Fields are copied
    /// into the metrics request body.
    /// </summary>
    private sealed record Target(string Name, IReadOnlyDictionary<string, object?> Fields);

    /// <summary>
    /// Metrics is the module's own list, used when discovery is skipped or fails, and it is
    /// filtered by what the array offers otherwise.
    /// </summary>
    private sealed record Category(string Name, string[] Metrics, bool StandardOnly);
}
