/*
 * Collects per-volume storage analytics from a cluster's REST API and saves them as indented JSON
 * artifacts, each directory roll-up followed by a coverage marker file. The directory roll-up
 * fetches root histogram labels, then walks directory listings breadth-first from "/", turning
 * each child entry into a row with its full path and depth, and records why the walk stopped or
 * came out partial. Top-metrics collection goes through the kinds in order, recording each as
 * skipped once the budget expires or as failed when the call yields nothing. Both paths rely on
 * AnalyticsCallAsync, which checks the shared budget before each request and maps cancellation
 * other than scan cancellation to a null result.
 */
using System.Buffers;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models;
using static System.StringComparison;

namespace TeldeVia.DataCollection.Storage;
using File = System.IO.File;

public partial class NetAppCluster
{
    // Directory subtree capacity roll-up: a breadth-first walk of directory
    // listings per volume, bounded by depth, children per directory,
    // directories per volume and the analytics budget.
    private async Task CollectVolumeDirectoryRollupsAsync(
        HttpClient client, ScanConfig cfg, string origin, AnalyticsVolume volume,
        DirectoryAnalyticsLimits limits, AnalyticsBudget budget)
    {
        // rows gets one row per accepted child entry plus the root's own "." entry; truncated gets
        // the path of every listing whose response carried a next link.
        var rows = new JsonArray();
        var truncated = new JsonArray();
        // A queue gives breadth-first order, so when a budget or the directory cap ends the walk,
        // shallower levels have already been listed.
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue(("/", 0));
        int listed = 0, failed = 0, beyondDepth = 0;
        // If the budget is already spent, the root call is skipped and the loop breaks on its
        // first check, so the artifact is still written, with zero listings and status "partial".
        var stopReason = budget.ExpiredReason();

        JsonNode? histogramLabels = null;
        // The root is fetched separately, as the escaped path %2F, only to read the histogram
        // labels.
        var rootBody = stopReason is null
            ? await AnalyticsCallAsync(client, cfg,
                $"{origin}/api/storage/volumes/{volume.Uuid}/files/%2F?" +
                "fields=analytics&return_metadata=true&return_timeout=30",
                null, budget, $"files/{volume.Uuid} root metadata").ConfigureAwait(false)
            : null;
        if (rootBody is not null)
        {
            try
            {
                var root = JsonNode.Parse(rootBody, documentOptions: AnalyticsParseOptions);
                // Accepts either a records array whose first entry carries analytics or analytics
                // at the top level; if neither holds labels, the At chains yield null and both
                // keys are stored as null.
                var analytics = At(root, "records") is JsonArray { Count: > 0 } rootRecords
                    ? At(rootRecords[0], "analytics")
                    : At(root, "analytics");
                // DeepClone is needed because a JsonNode that already has a parent cannot be added
                // to another one.
                histogramLabels = new JsonObject
                {
                    ["by_modified_time"] =
                        At(analytics, "by_modified_time", "bytes_used", "labels")?.DeepClone(),
                    ["by_accessed_time"] =
                        At(analytics, "by_accessed_time", "bytes_used", "labels")?.DeepClone(),
                };
            }
            catch (JsonException)
            {
                // histogram labels are optional; the walk goes on without them
            }
        }

        while (pending.Count > 0)
        {
            _scanCancellation.ThrowIfCancellationRequested();
            stopReason = budget.ExpiredReason();
            if (stopReason is not null)
                break;
            // listed counts attempts, failed ones included, so the cap bounds requests: with a cap
            // of 2000, the loop stops with "directory_budget" before the 2001st request.
            if (listed >= limits.MaxDirectoriesPerVolume)
            {
                stopReason = "directory_budget";
                break;
            }

            var (path, depth) = pending.Dequeue();
            // The whole path is escaped as one segment, so "home/alice" becomes "home%2Falice";
            // ordering by bytes_used descending means max_records keeps the largest children.
            var url = $"{origin}/api/storage/volumes/{volume.Uuid}/files/{Uri.EscapeDataString(path)}?" +
                      $"type=directory&fields={Uri.EscapeDataString(DirectoryAnalyticsFields)}" +
                      $"&order_by=analytics.bytes_used%20desc&max_records={limits.MaxChildrenPerDirectory}" +
                      "&return_timeout=30";
            var body = await AnalyticsCallAsync(client, cfg, url, null, budget,
                $"files/{volume.Uuid} depth {depth}").ConfigureAwait(false);
            listed++;
            // A null body counts as a failed listing and enqueues no children; re-checking the
            // budget here ends the walk at once when the budget expired during the call.
            if (body is null)
            {
                failed++;
                stopReason = budget.ExpiredReason();
                if (stopReason is not null)
                    break;
                continue;
            }

            JsonNode? page;
            try
            {
                page = JsonNode.Parse(body, documentOptions: AnalyticsParseOptions);
            }
            catch (JsonException)
            {
                failed++;
                continue;
            }
            // A page must be an object with a records array; anything else counts as a failure and
            // adds no rows.
            if (page is not JsonObject pageObject || pageObject["records"] is not JsonArray records)
            {
                failed++;
                continue;
            }

            // A _links value that is not an object marks the page malformed but its records are
            // still used; a next link means children beyond max_records exist and are not fetched.
            var links = pageObject["_links"];
            var malformed = links is not null and not JsonObject;
            if (At(links, "next") is not null)
                truncated.Add(path);

            foreach (var record in records)
            {
                // An entry needs a string name and an analytics value that is absent, null or an
                // object; bad entries only set malformed, so one page adds at most one failure
                // however many entries are bad.
                if (record is not JsonObject entry ||
                    entry["name"] is not JsonValue nameValue ||
                    !nameValue.TryGetValue<string>(out var name) ||
                    entry["analytics"] is not (null or JsonObject))
                {
                    malformed = true;
                    continue;
                }
                if (name == "..")
                    continue;
                // "." is the listed directory itself; it is kept only at depth 0 to give the root
                // its row, since deeper directories already got a row from their parent's listing.
                if (name == ".")
                {
                    if (depth == 0)
                        rows.Add(RollupRow(entry, "/", 0));
                    continue;
                }
                // Root children carry no leading slash: "home" under "/" stays "home", and "alice"
                // under it becomes "home/alice".
                var fullPath = path == "/" ? name : path + "/" + name;
                rows.Add(RollupRow(entry, fullPath, depth + 1));
                // With MaxDepth 2, the root and its depth-1 children are listed; depth-2 entries
                // get rows but are not enqueued, and those with subdirectories are counted in
                // beyondDepth.
                if (depth + 1 < limits.MaxDepth)
                    pending.Enqueue((fullPath, depth + 1));
                else if (HasSubdirectories(entry))
                    beyondDepth++;
            }
            if (malformed)
                failed++;
        }

        var reasons = new List<string>();
        if (stopReason is not null)
            reasons.Add(stopReason);
        if (failed > 0)
            reasons.Add($"failed_listings: {failed}");
        if (truncated.Count > 0)
            reasons.Add($"truncated at {limits.MaxChildrenPerDirectory} children: {truncated.Count} directories");
        if (beyondDepth > 0)
            reasons.Add($"depth limit {limits.MaxDepth}: {beyondDepth} directories with subdirectories not listed");
        // "completed" only when the walk drained the queue with no failures, truncation or depth
        // cut.
        var status = reasons.Count == 0 ? "completed" : "partial";

        var file = Path.Join(cfg.DirectoryPath, $"api_storage_volumes_files_analytics_{volume.Uuid}.json");
        // directories_not_listed is what remained queued when the walk stopped, and 0 when it
        // finished.
        await WriteAnalyticsJsonAsync(file, new JsonObject
        {
            ["volume"] = new JsonObject
            {
                ["uuid"] = volume.Uuid,
                ["name"] = volume.Name,
                ["svm"] = volume.Svm,
            },
            ["status"] = status,
            ["stop_reason"] = stopReason,
            ["partial_reasons"] = new JsonArray(reasons.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
            ["directories_listed"] = listed,
            ["failed_listings"] = failed,
            ["directories_not_listed"] = pending.Count,
            ["directories_beyond_depth_limit"] = beyondDepth,
            ["children_truncated_at"] = truncated,
            ["elapsed_seconds"] = Math.Round(budget.VolumeElapsed.TotalSeconds, 1),
            ["limits"] = LimitsNode(limits),
            ["histogram_labels"] = histogramLabels,
            ["collected_utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["records"] = rows,
        }).ConfigureAwait(false);
        // The coverage marker reports the listing count as pages and the reasons joined with "; ",
        // or null when complete.
        await WriteEndpointCoverageAsync(file, status, listed,
            reasons.Count == 0 ? null : string.Join("; ", reasons)).ConfigureAwait(false);

        if (failed > 0)
            _logger.LogWarning(
                "Directory analytics for volume {VolumeUuid}: {Failed} of {Listed} listings failed; collected rows were retained.",
                volume.Uuid, failed, listed);
        if (stopReason is not null)
            _logger.LogInformation(
                "Directory analytics for volume {VolumeUuid} stopped at {StopReason} after {Listed} listings.",
                volume.Uuid, stopReason, listed);
    }

    /// <summary>
    /// An expired budget does not end the loop: every remaining kind is added to skipped with the
    /// reason, so each kind ends up either requested or recorded as skipped.
    /// </summary>
    private async Task CollectVolumeTopMetricsAsync(
        HttpClient client, ScanConfig cfg, string origin, AnalyticsVolume volume,
        AnalyticsBudget budget, JsonArray skipped, JsonArray failed)
    {
        foreach (var kind in TopMetricKinds)
        {
            _scanCancellation.ThrowIfCancellationRequested();
            var boundedBy = budget.ExpiredReason();
            if (boundedBy is not null)
            {
                skipped.Add(new JsonObject
                {
                    ["volume_uuid"] = volume.Uuid,
                    ["kind"] = kind,
                    ["reason"] = boundedBy,
                });
                continue;
            }
            // Each kind is requested with a cap of 25 records and passes a file name unique to the
            // kind and volume.
            var url = $"{origin}/api/storage/volumes/{volume.Uuid}/top-metrics/{kind}?" +
                      $"max_records=25&return_timeout=30";
            var topFile = Path.Join(cfg.DirectoryPath,
                $"api_storage_volumes_top_metrics_{kind}_{volume.Uuid}.json");
            var response = await AnalyticsCallAsync(client, cfg, url, topFile, budget,
                $"top-metrics/{kind} {volume.Uuid}").ConfigureAwait(false);
            if (response is null)
                failed.Add(new JsonObject { ["volume_uuid"] = volume.Uuid, ["kind"] = kind });
        }
    }

    /// <summary>
    /// One analytics call under a per-request timeout linked to the scan and
    /// per-volume budgets. An expired budget or a deadline returns null
    /// without raising.
    /// </summary>
    private async Task<string?> AnalyticsCallAsync(
        HttpClient client, ScanConfig cfg, string url, string? file,
        AnalyticsBudget budget, string logLabel)
    {
        if (budget.ExpiredReason() is not null) return null;
        // The timer runs on DirectoryAnalyticsClock; the linked source below cancels when either
        // this timeout or the budget token fires.
        using var requestTimeout = new CancellationTokenSource(
            budget.PerRequestTimeout, DirectoryAnalyticsClock);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(
            budget.Token, requestTimeout.Token);
        // The linked token is not passed as an argument; the call reaches it through
        // _requestDeadline.
        _requestDeadline.Value = request.Token;
        try
        {
            return await MakeApiCallWithRetryCoreAsync(
                    client, url, file, cfg, "GET", null, false, false, 1,
                    budget.PerRequestTimeout, false, file is null, null, null, logLabel)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!_scanCancellation.IsCancellationRequested)
        {
            return null;    // request deadline or an expired budget; scan cancellation propagates
        }
    }

    /// <summary>
    /// Any non-object along the path gives null, so At(x, "a", "b") on {"a": 5} returns null; an
    /// empty path returns the node itself.
    /// </summary>
    private static JsonNode? At(JsonNode? node, params ReadOnlySpan<string> path)
    {
        foreach (var name in path)
            node = node is JsonObject obj ? obj[name] : null;
        return node;
    }

    /// <summary>
    /// A missing subdir_count or one that is not an integer counts as no subdirectories.
    /// </summary>
    private static bool HasSubdirectories(JsonNode record) =>
        record["analytics"] is JsonObject a &&
        a["subdir_count"] is JsonValue v && v.TryGetValue<long>(out var n) && n > 0;

    /// <summary>
    /// The record's values are deep-cloned because they remain attached to the parsed page.
    /// </summary>
    private static JsonObject RollupRow(JsonNode record, string fullPath, int depth)
    {
        var row = new JsonObject
        {
            ["full_path"] = fullPath,   // provenance before the API-derived keys
            ["depth"] = depth,
        };
        foreach (var (name, value) in record.AsObject())
            if (name != "_links")   // HAL link blocks are not inventory rows
                row[name] = value?.DeepClone();
        return row;
    }

    /// <summary>
    /// Time spans become total seconds, so a three-minute budget is written as 180.
    /// </summary>
    private static JsonObject LimitsNode(DirectoryAnalyticsLimits l) => new()
    {
        ["max_depth"] = l.MaxDepth,
        ["max_children_per_directory"] = l.MaxChildrenPerDirectory,
        ["max_directories_per_volume"] = l.MaxDirectoriesPerVolume,
        ["per_volume_budget_seconds"] = l.PerVolumeBudget.TotalSeconds,
        ["stage_budget_seconds"] = l.StageBudget.TotalSeconds,
        ["per_request_timeout_seconds"] = l.PerRequestTimeout.TotalSeconds,
    };

    /// <summary>
    /// Writes the endpoint coverage marker beside the collected artifact.
    /// </summary>
    private async Task WriteEndpointCoverageAsync(
        string baseFilePath, string status, int pages, string? reason)
    {
        try
        {
            // For "dir/x.json" the marker is "dir/netapp_endpoint_x.json.coverage.json"; any write
            // failure is reported as incomplete collection and logged instead of propagating.
            var coveragePath = Path.Combine(Path.GetDirectoryName(baseFilePath)!,
                $"netapp_endpoint_{Path.GetFileName(baseFilePath)}.coverage.json");
            var coverage = new
            {
                schema_version = 1,
                artifact = Path.GetFileName(baseFilePath),
                status,
                pages,
                reason,
            };
            await File.WriteAllTextAsync(coveragePath, JsonSerializer.Serialize(coverage))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ReportIncompleteCollection(
                $"NetApp endpoint coverage could not be persisted for {Path.GetFileName(baseFilePath)}.");
            _logger.LogWarning(ex, "Failed to write endpoint coverage for {Artifact}",
                Path.GetFileName(baseFilePath));
        }
    }

    private async Task WriteAnalyticsJsonAsync(string path, JsonNode node)
    {
        var json = node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await WriteCollectionTextAsync(path, json).ConfigureAwait(false);
    }

    /// <summary>
    /// Fallback order is space.used, then space.size, then top-level size, then 0:
    /// {"space":"x","size":5} yields 5.
    /// </summary>
    private static long UsedBytes(JsonElement record)
    {
        if (record.TryGetProperty("space", out var space) && space.ValueKind == JsonValueKind.Object)
        {
            if (ReadInt64(space, "used") is { } used)
                return used;
            if (ReadInt64(space, "size") is { } size)
                return size;
        }
        return ReadInt64(record, "size") ?? 0;
    }

    /// <summary>
    /// Returns null when the property is missing, not a number, or not representable as a long,
    /// such as 1.5.
    /// </summary>
    private static long? ReadInt64(JsonElement record, string name) =>
        record.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var number)
            ? number
            : null;

    private static string? Str(JsonElement record, string name) =>
        record.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns null unless parent is an object holding name as a string.
    /// </summary>
    private static string? Nested(JsonElement record, string parent, string name) =>
        record.TryGetProperty(parent, out var value) && value.ValueKind == JsonValueKind.Object
            ? Str(value, name)
            : null;

    private static readonly SearchValues<char> InvalidFileNameChars =
        SearchValues.Create(Path.GetInvalidFileNameChars());

    private static readonly string[] LongIntervals = ["1d", "1w", "1m", "1y"];

    private static readonly string[] AllProtocols =
        ["nfs", "cifs", "iscsi", "fcp", "nvme", "s3"];
    private static readonly TimeSpan FastTimeout     = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan NormalTimeout   = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan HeavyTimeout    = TimeSpan.FromSeconds(240);
    private static readonly HttpRequestOptionsKey<int> StatusKey =
        new("__status");
    /// <summary>
    /// Static, so every instance shares the same two slots.
    /// </summary>
    private static readonly SemaphoreSlim _slowLane = new(2, 2);

    /// <summary>
    /// Both heavy profiles share HeavyTimeout and differ only in the second argument, 100 against
    /// 50.
    /// </summary>
    private static readonly EndpointOverrides Heavy =
        new(HeavyTimeout, 100, 120);
    private static readonly EndpointOverrides SuperHeavy =
        new(HeavyTimeout, 50, 120);
    private static readonly EndpointOverrides UnixGroups =
        new(null, null, null, UnixGroupFields);

    /// <summary>
    /// Defaults bound each volume to three minutes and the whole stage to fifteen, with up to 2000
    /// listing requests per volume.
    /// </summary>
    internal static readonly DirectoryAnalyticsLimits DefaultDirectoryAnalyticsLimits =
        new(MaxDepth: 2,
            MaxChildrenPerDirectory: 100,
            MaxDirectoriesPerVolume: 2000,
            PerVolumeBudget: TimeSpan.FromMinutes(3),
            StageBudget: TimeSpan.FromMinutes(15),
            PerRequestTimeout: TimeSpan.FromSeconds(60));

    /// <summary>Per-volume top-metrics kinds.</summary>
    internal static readonly string[] TopMetricKinds = ["directories", "files", "clients", "users"];
    private static readonly JsonDocumentOptions AnalyticsParseOptions =
        new() { AllowDuplicateProperties = false };

    /// <summary>
    /// A null haystack makes the comparison false, while an empty needle matches at index 0 and
    /// returns true.
    /// </summary>
    internal static bool ContainsIgnoreCase(string haystack, string needle) =>
        haystack?.IndexOf(needle, OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Track always returns true; LastStatus reads the int stored under StatusKey on the last
    /// tracked request, or null when none was tracked or the option is unset.
    /// </summary>
    private sealed class CifsCallScope
    {
        private HttpRequestMessage? _last;
        public bool Track(HttpRequestMessage request)
        {
            _last = request;
            return true;
        }

        public int? LastStatus =>
            _last is not null && _last.Options.TryGetValue(StatusKey, out var s) ? s : null;
    }

    private sealed record CifsSvmOutcome(string Uuid, string Name, string Status,
                                         int Pages, string FirstPage, string Reason);

    private sealed partial record CifsScratchResult(
        int Pages, string? FirstPage, string? PartialReason, string? Unavailable,
        bool RouteMissing, ExceptionDispatchInfo? Cancelled, int? LastStatus = null);
}
