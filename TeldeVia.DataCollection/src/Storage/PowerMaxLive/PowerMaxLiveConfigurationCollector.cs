using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// Reads how an array is configured through Unisphere's lists: the array's own
/// answer, the storage groups, hosts, host groups, initiators, masking views,
/// port groups, volumes, the directors, the director ports and the SRDF groups.
/// Areas marked for it have each object of their list read on its own as well;
/// the initiators and volumes are kept as lists only. Every answer is saved in
/// the scan folder.
/// </summary>
internal sealed class PowerMaxLiveConfigurationCollector(ILogger logger)
{
    /// <summary>
    /// Order matters: the ports are read right after "directors", from the identifiers that area
    /// returns. A null IdField means the list holds plain identifiers under ListKey; otherwise each
    /// object's IdField is taken.
    /// </summary>
    private static readonly Area[] Areas =
    [
        new("storage groups", "storage_groups",
            "/sloprovisioning/symmetrix/{id}/storagegroup", "storageGroupId", null,
            ReadEach: true),
        new("hosts", "hosts",
            "/sloprovisioning/symmetrix/{id}/host", "hostId", null,
            ReadEach: true),
        new("host groups", "host_groups",
            "/sloprovisioning/symmetrix/{id}/hostgroup", "hostGroupId", null,
            ReadEach: true),
        new("initiators", "initiators",
            "/sloprovisioning/symmetrix/{id}/initiator", "initiatorId", null,
            ReadEach: false),
        new("masking views", "masking_views",
            "/sloprovisioning/symmetrix/{id}/maskingview", "maskingViewId", null,
            ReadEach: true),
        new("port groups", "port_groups",
            "/sloprovisioning/symmetrix/{id}/portgroup", "portGroupId", null,
            ReadEach: true),
        new("volumes", "volumes",
            "/sloprovisioning/symmetrix/{id}/volume", "volumeId", "volumeId",
            ReadEach: false),
        new("directors", "directors",
            "/system/symmetrix/{id}/director", "directorId", null,
            ReadEach: true),
        new("SRDF groups", "srdf_groups",
            "/replication/symmetrix/{id}/rdf_group", "rdfGroupID", "rdfgNumber",
            ReadEach: true)
    ];

    /// <summary>
    /// How many requests may go unanswered in a row before the rest are given
    /// up on. A closed Unisphere connection refuses every request, and without
    /// this every remaining request would lose its full retry window before
    /// being recorded.
    /// </summary>
    internal const int UnansweredLimit = 5;

    internal async Task<IReadOnlyList<AreaSummary>> CollectAsync(
        UnisphereClient client, string api, string arrayDirectory, string symmetrixId,
        List<PowerMaxLiveAccessPreflight.Gap> gaps, CancellationToken ct)
    {
        var configDirectory = Path.Join(arrayDirectory, "config");
        var escaped = Uri.EscapeDataString(symmetrixId);
        var summaries = new List<AreaSummary>();

        // The array's own answer, saved and counted as its capacity.
        var capacity = await TryGetAsync(client,
            $"/{api}/sloprovisioning/symmetrix/{escaped}", symmetrixId,
            "capacity", gaps, ct).ConfigureAwait(false);
        // Null means no answer at all, and TryGetAsync has already recorded the gap; no capacity
        // summary is added then.
        if (capacity != null)
        {
            await PowerMaxLiveRawFiles.WriteAsync(configDirectory, capacity.Body,
                ct, "capacity.json").ConfigureAwait(false);
            // Listed is 1 for any successful status, but Read is 1 only when the body is a JSON
            // object. A success that does not parse counts as listed but not read.
            var answered = capacity.IsSuccess && IsJsonObject(capacity.Body);
            summaries.Add(new AreaSummary("capacity", capacity.IsSuccess ? 1 : 0, answered ? 1 : 0));
            if (!capacity.IsSuccess)
            {
                gaps.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, "capacity", capacity));
            }
            else if (!answered)
            {
                gaps.Add(UnreadableObject(symmetrixId, "capacity"));
            }
        }

        // The capacity summary is the only entry at this point when present; it is logged with a
        // zero duration.
        if (summaries.Count > 0)
        {
            LogArea(symmetrixId, summaries[0], null, TimeSpan.Zero);
        }

        foreach (var area in Areas)
        {
            var clock = Stopwatch.StartNew();
            // The identifiers are used only when the area is the directors, to list their ports.
            var (summary, ids) = await CollectAreaAsync(
                client, api, configDirectory, symmetrixId, area, gaps, ct).ConfigureAwait(false);
            summaries.Add(summary);
            LogArea(symmetrixId, summary, area, clock.Elapsed);

            // The ports of every director are listed underneath the directors
            // themselves, so they follow right after the directors.
            if (area.Folder == "directors")
            {
                clock.Restart();
                var ports = await CollectDirectorPortsAsync(
                    client, api, configDirectory, symmetrixId, ids, gaps, ct).ConfigureAwait(false);
                summaries.Add(ports);
                LogArea(symmetrixId, ports, null, clock.Elapsed);
            }
        }

        return summaries;
    }

    /// <summary>
    /// One line per configuration area as each finishes: what it listed, how
    /// many objects were read on their own, and how long that took. The scan
    /// otherwise stays silent between the phase header and the summary, which
    /// on a large array is long enough to look stuck.
    /// </summary>
    private void LogArea(string symmetrixId, AreaSummary summary, Area? area, TimeSpan took)
    {
        logger.LogInformation(
            "PowerMax Live: array {SymmetrixId} configuration {Area}: {Listed} listed, {Read} read{ListOnly}, in {Seconds:F1}s",
            symmetrixId, summary.Area,
            summary.Listed, summary.Read,
            area is { ReadEach: false } ? " (list only; objects are not read one by one)" : string.Empty,
            took.TotalSeconds);
    }

    /// <summary>
    /// One configured area of one array: its list, extended through any pages,
    /// then, when the area asks for it, every object of the list on its own.
    /// The identifiers come back too, so the ports below can be taken off the
    /// directors the list names.
    /// </summary>
    private async Task<(AreaSummary Summary, IReadOnlyList<string> Ids)> CollectAreaAsync(
        UnisphereClient client, string api, string configDirectory, string symmetrixId, Area area,
        List<PowerMaxLiveAccessPreflight.Gap> gaps, CancellationToken ct)
    {
        // Only the {id} placeholder is replaced, with the array identifier escaped for use in a
        // URL.
        var listPath = $"/{api}{area.ListPath.Replace("{id}", Uri.EscapeDataString(symmetrixId), StringComparison.Ordinal)}";
        var list = await TryGetAsync(client, listPath, symmetrixId, area.Name, gaps, ct).ConfigureAwait(false);
        if (list == null)
        {
            // No answer; the gap is already recorded by TryGetAsync.
            return (new AreaSummary(area.Name, 0, 0), []);
        }

        var folder = Path.Join(configDirectory, area.Folder);
        // The body is saved even for an error status, so the raw answer stays available for the
        // report.
        await PowerMaxLiveRawFiles.WriteAsync(folder, list.Body, ct, "list.json").ConfigureAwait(false);
        if (!list.IsSuccess)
        {
            gaps.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area.Name, list));
            return (new AreaSummary(area.Name, 0, 0), []);
        }

        var firstIds = Ids(list.Body, area);
        if (firstIds == null)
        {
            gaps.Add(Unreadable(symmetrixId, area.Name));
            return (new AreaSummary(area.Name, 0, 0), []);
        }

        // Copied into a new list because later pages are appended to it.
        List<string> ids = [.. firstIds];
        // The pages are walked one by one, so the scan can tell whether it
        // stopped at the pages Unisphere reported or at the first failure:
        // the comparison with the list's own count below must only hold for
        // a list that really was read in full.
        var pages = UnisphereIterator.RemainingPagePaths(list);
        var pagesComplete = true;
        for (var page = 0; page < pages.Count; page++)
        {
            // The first list answer is page 1, so the remaining pages are named and saved from
            // page 2 upward.
            var answer = await TryGetAsync(client, pages[page], symmetrixId,
                $"{area.Name} page {page + 2}", gaps, ct).ConfigureAwait(false);
            // Cleared before each page and set again only once that page's identifiers are added,
            // so any break leaves it false and the count check below is skipped for a list that
            // stopped early.
            pagesComplete = false;
            if (answer == null)
            {
                break;
            }

            await PowerMaxLiveRawFiles.WriteAsync(folder, answer.Body, ct,
                $"list_page{page + 2}.json").ConfigureAwait(false);
            if (!answer.IsSuccess)
            {
                gaps.Add(PowerMaxLiveAccessPreflight.GapFor(
                    symmetrixId, $"{area.Name} page {page + 2}", answer));
                break;
            }

            var moreIds = Ids(answer.Body, area);
            if (moreIds == null)
            {
                gaps.Add(Unreadable(symmetrixId, $"{area.Name} page {page + 2}"));
                break;
            }

            ids.AddRange(moreIds);
            pagesComplete = true;
        }
        // The count check runs only when every reported page was read. For example, count 1200
        // with 1000 identifiers gathered records a partial_list gap. Blank identifiers dropped in
        // Ids also lower ids.Count, so they can set off this gap too.
        if (pagesComplete && UnisphereJson.Long(UnisphereJson.Parse(list.Body), "count") is { } total
            && ids.Count < total)
        {
            gaps.Add(new PowerMaxLiveAccessPreflight.Gap(
                symmetrixId, area.Name, "partial_list",
                $"Unisphere has {total} {area.Name} on array {symmetrixId}; {ids.Count} were listed, the most this scan reads."));
        }

        var read = 0;
        if (area.ReadEach)
        {
            // Each object is fetched at the list path plus its escaped identifier. The identifier
            // also names its saved file.
            read = await ReadEachAsync(client, ids,
                id => $"{listPath}/{Uri.EscapeDataString(id)}",
                id => id, Path.Join(folder, "objects"), symmetrixId,
                area.Name, gaps, ct).ConfigureAwait(false);
        }

        return (new AreaSummary(area.Name, ids.Count, read), ids);
    }

    /// <summary>
    /// The ports of every director: each director's port list is read first,
    /// then every port it names is read on its own.
    /// </summary>
    private async Task<AreaSummary> CollectDirectorPortsAsync(
        UnisphereClient client, string api, string configDirectory, string symmetrixId,
        IReadOnlyList<string> directors, List<PowerMaxLiveAccessPreflight.Gap> gaps,
        CancellationToken ct)
    {
        var folder = Path.Join(configDirectory, "director_ports");
        var directorsPath = $"/{api}/system/symmetrix/{Uri.EscapeDataString(symmetrixId)}/director";
        var ports = new List<(string Director, string Port)>();

        // A closed Unisphere connection refuses every request alike, and every
        // remaining director would then spend its whole retry window on that.
        // After a run of refusals the rest are skipped; the report names the
        // gap, and the scan says plainly to run again when Unisphere answers.
        var unansweredInARow = 0;
        var skipped = 0;
        foreach (var director in directors)
        {
            // Once UnansweredLimit directors in a row get no answer, every remaining director is
            // counted as skipped and reported in one stopped_answering gap.
            if (unansweredInARow >= UnansweredLimit)
            {
                skipped++;
                continue;
            }

            var list = await TryGetAsync(client,
                $"{directorsPath}/{Uri.EscapeDataString(director)}/port", symmetrixId,
                $"director ports {director}", gaps, ct).ConfigureAwait(false);
            if (list == null)
            {
                // TryGetAsync has already recorded the gap for this director.
                unansweredInARow++;
                continue;
            }

            // Any answer, including an error status, resets the run. Only requests that got no
            // answer at all count toward the limit.
            unansweredInARow = 0;
            await PowerMaxLiveRawFiles.WriteAsync(folder, list.Body, ct,
                $"{director}_list.json").ConfigureAwait(false);
            if (!list.IsSuccess)
            {
                gaps.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, $"director ports {director}", list));
                continue;
            }

            var answer = UnisphereJson.Parse(list.Body);
            // A port list without a symmetrixPortKey array is recorded as unreadable. Items
            // without a portId are skipped without a gap.
            if (UnisphereJson.Property(answer, "symmetrixPortKey") is not { ValueKind: JsonValueKind.Array })
            {
                gaps.Add(Unreadable(symmetrixId, $"director ports {director}"));
                continue;
            }

            foreach (var item in UnisphereJson.Objects(answer, "symmetrixPortKey"))
            {
                if (UnisphereJson.String(item, "portId") is { } port)
                {
                    ports.Add((director, port));
                }
            }
        }

        if (skipped > 0)
        {
            gaps.Add(new PowerMaxLiveAccessPreflight.Gap(
                symmetrixId, "director ports", "stopped_answering",
                $"Unisphere stopped answering; the ports of {skipped} directors were not listed. Run the scan again when Unisphere is responsive."));
        }

        // Tuples compare by value, so a port listed twice under the same director is read only
        // once.
        var distinct = ports.Distinct().ToArray();
        var read = await ReadEachAsync(client, distinct,
            p => $"{directorsPath}/{Uri.EscapeDataString(p.Director)}/port/{Uri.EscapeDataString(p.Port)}",
            p => $"{p.Director}_{p.Port}", Path.Join(folder, "objects"), symmetrixId,
            "director ports", gaps, ct).ConfigureAwait(false);
        return new AreaSummary("director ports", distinct.Length, read);
    }

    private async Task<int> ReadEachAsync<T>(
        UnisphereClient client, IReadOnlyList<T> items, Func<T, string> pathFor, Func<T, string> nameFor,
        string folder, string symmetrixId, string area,
        List<PowerMaxLiveAccessPreflight.Gap> gaps, CancellationToken ct)
    {
        var read = 0;
        var unansweredInARow = 0;
        var skipped = 0;
        using var progress = new PowerMaxLiveProgress(logger, symmetrixId, $"configuration {area}", items.Count);
        // At most two objects are requested at a time.
        var options = new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct };
        await Parallel.ForEachAsync(items, options, async (item, token) =>
        {
            // A closed connection refuses every request, and without this each
            // remaining object would lose its full retry window before being
            // recorded; the same bound above applies here within one area.
            if (Volatile.Read(ref unansweredInARow) >= UnansweredLimit)
            {
                Interlocked.Increment(ref skipped);
                return;
            }

            var name = nameFor(item);
            // Each item collects its gaps locally and merges them under the lock in one step,
            // because the shared gaps list is written by two workers at once.
            var local = new List<PowerMaxLiveAccessPreflight.Gap>();
            var answer = await TryGetAsync(client, pathFor(item), symmetrixId,
                $"{area} {name}", local, token).ConfigureAwait(false);
            if (answer == null)
            {
                Interlocked.Increment(ref unansweredInARow);
            }
            else
            {
                Volatile.Write(ref unansweredInARow, 0);
                try
                {
                    await PowerMaxLiveRawFiles.WriteAsync(folder, answer.Body, token,
                        PowerMaxLiveRawFiles.ObjectFileName(name)).ConfigureAwait(false);
                    if (!answer.IsSuccess)
                    {
                        local.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, $"{area} {name}", answer));
                    }
                    else if (!IsJsonObject(answer.Body))
                    {
                        local.Add(UnreadableObject(symmetrixId, $"{area} {name}"));
                    }
                    else
                    {
                        Interlocked.Increment(ref read);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning(
                        "PowerMax Live: could not save the {Area} answer for {Name}: {ErrorType}",
                        area, name, exception.GetType().Name);
                    local.Add(new PowerMaxLiveAccessPreflight.Gap(symmetrixId, $"{area} {name}", "not_saved",
                        "The answer could not be saved in the scan folder; check free disk space and that the folder is not locked."));
                }
            }
            // Runs even when local is empty. The progress step below is then told whether this
            // item added any gap.
            lock (gaps)
            {
                gaps.AddRange(local);
            }
            progress.Step(local.Count > 0);
        }).ConfigureAwait(false);

        // One gap sums up all objects skipped after the unanswered limit, instead of one gap per
        // object.
        if (skipped > 0)
        {
            gaps.Add(new PowerMaxLiveAccessPreflight.Gap(symmetrixId, area, "stopped_answering",
                $"Unisphere stopped answering; {skipped} {area} were not read. Run the scan again when Unisphere is responsive."));
        }

        return read;
    }

    /// <summary>
    /// The identifiers of a list answer. Lists of plain identifiers carry them
    /// as an array under the area's key; lists of objects nest the objects
    /// under resultList, named after the key or as result, and each object's
    /// identifier field is taken.
    /// </summary>
    private static IReadOnlyList<string>? Ids(string body, Area area)
    {
        var answer = UnisphereJson.Parse(body);
        // A list of plain identifiers: the array under the key is the list.
        if (area.IdField == null)
        {
            // A null IdField marks a list of plain identifiers. Null is returned when the key is
            // not an array, so callers can tell an unreadable list from an empty one.
            return UnisphereJson.Property(answer, area.ListKey) is { ValueKind: JsonValueKind.Array } ? UnisphereJson.Strings(answer, area.ListKey) : null!;
        }

        var list = UnisphereJson.Property(answer, "resultList") ?? answer;
        // Falls back to "result" when the area's own key is absent under resultList, or under the
        // answer itself when there is no resultList.
        var key = UnisphereJson.Property(list, area.ListKey) != null ? area.ListKey : "result";
        if (UnisphereJson.Property(list, key) is not { ValueKind: JsonValueKind.Array })
        {
            // An empty list carries the count without any sub-object: valid, none.
            return UnisphereJson.Long(answer, "count") == 0 ? Array.Empty<string>() : null!;
        }

        // Objects without a non-blank identifier field are dropped rather than failing the whole
        // list.
        return [.. UnisphereJson.Objects(list, key).Select(item => UnisphereJson.String(item, area.IdField))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)];
    }

    private static bool IsJsonObject(string body)
        => UnisphereJson.Parse(body) is { ValueKind: JsonValueKind.Object };

    /// <summary>
    /// Used for single objects; Unreadable below is worded for whole lists.
    /// </summary>
    private static PowerMaxLiveAccessPreflight.Gap UnreadableObject(string symmetrixId, string area) => new(
            symmetrixId, area, "unreadable_answer",
            $"Unisphere answered, but not with JSON in the expected shape; the answer is kept in the scan folder.");

    private static PowerMaxLiveAccessPreflight.Gap Unreadable(string symmetrixId, string area) => new(
            symmetrixId, area, "unreadable_answer",
            $"Unisphere answered, but not with a {area} list in the expected shape; the answer is kept in the scan folder.");

    private async Task<UnisphereResponse?> TryGetAsync(
        UnisphereClient client, string path, string symmetrixId, string area,
        List<PowerMaxLiveAccessPreflight.Gap> gaps, CancellationToken ct)
    {
        try
        {
            return await client.GetAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (PowerMaxLiveAccessPreflight.IsReadFailure(exception, ct))
        {
            // The exception type is logged, not its message.
            logger.LogInformation(
                "PowerMax Live: GET {Path} got no answer after its retries ({ErrorType}); recorded as a gap",
                path, exception.GetType().Name);
            // Locked because this method is also called from the parallel object reads.
            lock (gaps)
            {
                gaps.Add(PowerMaxLiveAccessPreflight.GapFor(symmetrixId, area, exception));
            }
            return null;
        }
    }

    /// <summary>
    /// Listed is how many identifiers or ports were gathered; Read is how many of them answered
    /// with a JSON object on their own.
    /// </summary>
    internal sealed record AreaSummary(string Area, int Listed, int Read);

    private sealed record Area(string Name, string Folder, string ListPath,
        string ListKey, string? IdField, bool ReadEach);
}
