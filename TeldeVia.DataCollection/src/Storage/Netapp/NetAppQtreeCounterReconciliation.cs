/*
 * Builds a JSON artifact that matches ONTAP qtree counter rows to the qtree inventory, and writes
 * it next to the collected files. ReadSource turns each endpoint's page files, coverage receipt
 * and failed or partial markers into a Source with a status. CounterRow.From and
 * InventoryQtree.From parse the records, and Build joins rows to inventory qtrees through string
 * keys, giving each row an outcome before Resolve gives each qtree one from its attached rows.
 * Rows still undecided after that get a counter-value outcome. WriteAsync wraps Build and writes
 * either its result or a failed-status object.
 */
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeldeVia.DataCollection.Storage.Netapp;
using File = System.IO.File;

/// <summary>
/// Reconciles the ONTAP performance counter rows for qtrees
/// (api_cluster_counter_tables_qtree_rows.json) with the qtree inventory as a
/// separately keyed comparison. The counter rows carry the qtree identity but no
/// storage-object link, so the join runs through exact identifiers rather
/// than lookup metadata.
/// </summary>
/// <remarks>
/// Join rule, recorded in the artifact: the row's
/// <c>properties.uuid</c> ("&lt;svm uuid&gt;:&lt;instance token&gt;:&lt;qtree id&gt;") carries the SVM
/// UUID and the numeric qtree id; <c>properties.parent_volume.name</c> carries the
/// volume. The inventory likewise carries <c>svm.uuid</c>, <c>volume.name</c> and
/// <c>id</c>. SVM <em>name</em> is used only to reach an inventory record that has no
/// SVM UUID, and that is recorded on every resulting row (<c>join_basis</c>).
/// The qtree name in the row id must also agree with the inventory name.
/// </remarks>
internal static class NetAppQtreeCounterReconciliation
{
    internal const string FileName = "netapp_qtree_counter_reconciliation.json";

    /// <summary>
    /// Base names of the two endpoints. ReadSource derives the page files, the coverage receipt and
    /// the failed and partial marker names from them.
    /// </summary>
    private const string InventoryBase = "api_storage_qtrees";
    private const string CountersBase = "api_cluster_counter_tables_qtree_rows";

    /// <summary>
    /// Outcome strings shared by qtrees and counter rows. They also become the keys of the summary
    /// counts.
    /// </summary>
    private const string Measured = "measured";
    private const string FieldMissing = "counter_field_missing";
    private const string RowMissing = "row_missing";
    private const string Duplicate = "duplicate_row";
    private const string Unrecognised = "unrecognised_instance";
    private const string Ambiguous = "ambiguous_join";
    private const string Partial = "unavailable_or_partial";

    /// <summary>
    /// The only counters modelled. Rows keep just these values, AllFieldsPresent requires both, and
    /// the counter schema lookup reports only these names.
    /// </summary>
    private static readonly string[] Fields = ["cifs_ops", "nfs_ops"];

    /// <summary>
    /// Writes the artifact; when it cannot be built, a failed-status object is
    /// written in its place, so an earlier file can never be mistaken for the
    /// current evidence.
    /// </summary>
    internal static async Task WriteAsync(string directory, CancellationToken cancellationToken)
    {
        var finalPath = Path.Join(directory, FileName);
        // Output goes to a .tmp sibling first and is moved into place only after serialization
        // finishes, so a reader never sees a half-written final file.
        var stagingPath = finalPath + ".tmp";
        // A stale file is removed first so it is never left behind as if current.
        File.Delete(finalPath);
        // Held so the failed-status object can be written before the exception is rethrown.
        Exception? buildFailure = null;
        JsonObject document;
        try
        {
            // Cancellation is not caught by the filter below. A cancelled build therefore leaves
            // no artifact at all, because the old file was already deleted.
            document = Build(directory, DateTime.UtcNow);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            buildFailure = exception;
            // The failed object records only the exception type name, not its message.
            document = new JsonObject
            {
                ["schema_version"] = 1,
                ["artifact"] = "netapp_qtree_counter_reconciliation",
                ["status"] = "failed",
                ["reason"] = exception.GetType().Name,
                ["generated_at_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
        }

        try
        {
            await using (var stream = new FileStream(
                stagingPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            // overwrite: true lets the move succeed even if a file reappeared at the final path
            // after the earlier delete.
            File.Move(stagingPath, finalPath, overwrite: true);
        }
        finally
        {
            // Reached also when serialization or the move throws, including cancellation during
            // SerializeAsync. The leftover staging file is removed so it cannot linger.
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }
        }

        // Capture(...).Throw() rethrows with the original stack trace, and only after the failed
        // object is on disk.
        if (buildFailure is not null)
        {
            // The failed-status object is the artifact; the exception still propagates.
            ExceptionDispatchInfo.Capture(buildFailure).Throw();
        }
    }

    /// <summary>
    /// Reads both sources, then joins, resolves and summarises. generatedAtUtc is used only to
    /// stamp the document; every other value comes from the directory contents and the page files'
    /// modification times.
    /// </summary>
    internal static JsonObject Build(string directory, DateTime generatedAtUtc)
    {
        var inventory = ReadSource(directory, InventoryBase);
        var counters = ReadSource(directory, CountersBase);
        // Only an exact "completed" status counts. Partial, failed, unavailable or not_collected
        // make a later missing match report unavailable_or_partial instead of a definite absence.
        var inventoryComplete = inventory.Status == "completed";
        var countersComplete = counters.Status == "completed";

        var inventoryRows = inventory.Records
            .Select(r => InventoryQtree.From(r.Record, r.Page))
            .ToList();
        // Inventory records without a parseable id stay in the output and summary but cannot join,
        // so they never receive counter rows.
        var qtrees = inventoryRows.Where(q => q.Id is not null).ToList();
        // Both lookups use the same key shape with the SVM element swapped, and an unknown key
        // yields an empty sequence. Several inventory records sharing a key yield several matches,
        // which become ambiguous_join.
        var byUuid = qtrees.Where(q => q.SvmUuid is not null).ToLookup(q => Key(q.SvmUuid!, q.VolumeName, q.Id!.Value));
        var byName = qtrees.Where(q => q.SvmName is not null).ToLookup(q => Key(q.SvmName!, q.VolumeName, q.Id!.Value));

        // Each row is stamped with its page file's last write time as its observation time.
        var observed = counters.Pages.ToDictionary(p => p.Page, p => p.ObservedAt);
        var rows = counters.Records.Select(r =>
            CounterRow.From(r.Record, r.Page, observed.GetValueOrDefault(r.Page))).ToList();
        // Ids seen more than once under ordinal comparison. For example, two rows both with id "a"
        // mark both rows duplicate_row, not just the second.
        var duplicateIds = rows.Where(r => r.Id is not null)
            .GroupBy(r => r.Id!, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var row in rows)
        {
            // Reason is set before this point only by CounterRow.From, when the instance uuid or
            // its svm and volume properties could not be parsed. Such rows have no key and are not
            // joined.
            if (row.Reason is not null)
            {
                row.Outcome = Unrecognised;
                continue;
            }
            // The null-forgiving operators rely on From having set these whenever Reason is null.
            var matches = byUuid[Key(row.SvmUuid!, row.VolumeName!, row.QtreeId)].ToList();
            row.JoinBasis = "svm_uuid";
            if (matches.Count is 0)
            {
                // The name fallback only reaches inventory records that lack an SVM UUID, so a
                // record that has one can be reached only by that UUID. A row whose UUID misses
                // but whose SVM name matches a UUID-bearing record stays unmatched.
                matches = byName[Key(row.SvmName!, row.VolumeName!, row.QtreeId)].Where(q => q.SvmUuid is null).ToList();
                row.JoinBasis = matches.Count is 0 ? null : "svm_name";
            }
            // Duplicate marking happens whatever the match count, and the ??= assignments below
            // keep it from being replaced. Duplicates are still attached to their qtree so Resolve
            // can see the repeat.
            if (duplicateIds.Contains(row.Id!))
            {
                row.Outcome = Duplicate;
                row.Reason = "repeated_row_id";
            }
            if (matches.Count > 1)
            {
                // The row is attached to every candidate. A candidate left with only this row
                // copies the ambiguous outcome in Resolve.
                row.Outcome ??= Ambiguous;
                row.Reason ??= "multiple_inventory_matches";
                foreach (var match in matches)
                {
                    match.Rows.Add(row);
                }
                continue;
            }
            if (matches.Count == 1)
            {
                row.Match = matches[0];
                matches[0].Rows.Add(row);
                // These checks run only while no outcome is set. A duplicate therefore keeps
                // duplicate_row, and the first conflict found is the one reported.
                if (row.Outcome is null && !row.IdMatchesProperties)
                {
                    row.Outcome = Ambiguous;
                    row.Reason = "id_conflicts_with_properties";
                }
                // The id's qtree element and the inventory's own name must agree.
                if (row.Outcome is null && row.QtreeName is not null
                    && row.QtreeName != (matches[0].Name ?? ""))
                {
                    // An absent inventory name compares as an empty string, so an id with an empty
                    // qtree element still agrees with it. A row whose id did not fit the expected
                    // form leaves QtreeName null and is caught by the check above instead.
                    row.Outcome = Ambiguous;
                    row.Reason = "qtree_name_conflict";
                }
            }
            else
            {
                // Whether a miss is definite depends on inventory completeness. With a complete
                // inventory the row is unrecognised; otherwise the qtree may sit on a page that
                // was never read.
                row.Outcome ??= inventoryComplete ? Unrecognised : Partial;
                row.Reason ??= inventoryComplete ? "not_in_inventory" : "inventory_incomplete";
            }
        }

        // Must run after every row is attached, because Resolve counts each qtree's rows and marks
        // extra rows ambiguous.
        foreach (var qtree in inventoryRows)
        {
            Resolve(qtree, countersComplete);
        }

        // Rows that never received an outcome are still reported, so
        // the artifact accounts for every observation it was given.
        foreach (var row in rows.Where(r => r.Outcome is null))
        {
            // Rows reaching this loop passed every join check. A row whose qtree had several rows
            // was already decided by Resolve.
            if (row.AggregationIncomplete)
            {
                row.Outcome = Partial;
                row.Reason = "aggregation_incomplete";
            }
            else
            {
                // Same decision as Resolve's single-row case, so a row and its matched qtree
                // report the same counter outcome.
                row.Outcome = row.AllFieldsPresent ? Measured : FieldMissing;
                row.Reason = null;
            }
        }

        // Summary buckets split inventory outcomes by qtree id zero, other ids and unparsed ids.
        // The Outcome! operators rely on Resolve and the loop above having set an outcome on every
        // qtree and row.
        return new JsonObject
        {
            ["schema_version"] = 1,
            ["artifact"] = "netapp_qtree_counter_reconciliation",
            ["status"] = "completed",
            ["generated_at_utc"] = generatedAtUtc.ToString("o", CultureInfo.InvariantCulture),
            ["cluster"] = ReadCluster(directory),
            ["join_rule"] = "counter row properties.uuid " +
                "'<svm uuid>:<instance token>:<qtree id>' plus parent_volume.name, " +
                "joined to inventory svm.uuid + volume.name + id; svm.name is used only " +
                "when the inventory record has no svm.uuid. The qtree name in the row " +
                "id must match the inventory name.",
            ["value_semantics"] = "Raw counter values as returned (cumulative since " +
                "node boot); a rate needs two observations. Rows are never summed: " +
                "ONTAP's own aggregation is reported per row as returned.",
            ["inventory_complete"] = inventoryComplete,
            ["counters_complete"] = countersComplete,
            ["sources"] = new JsonObject
            {
                ["inventory"] = inventory.ToJson(),
                ["counters"] = counters.ToJson()
            },
            ["counter_schema"] = ReadCounterSchema(directory),
            ["summary"] = new JsonObject
            {
                ["inventory_qtrees"] = inventoryRows.Count,
                ["counter_rows"] = rows.Count,
                ["inventory_outcomes"] = new JsonObject
                {
                    ["qtree_id_zero"] = CountOutcomes(inventoryRows.Where(q => q.Id == 0).Select(q => q.Outcome!)),
                    ["named_qtrees"] = CountOutcomes(inventoryRows.Where(q => q.Id is not null and not 0).Select(q => q.Outcome!)),
                    ["id_unparsed"] = CountOutcomes(inventoryRows.Where(q => q.Id is null).Select(q => q.Outcome!))
                },
                ["counter_row_outcomes"] = CountOutcomes(rows.Select(r => r.Outcome!))
            },
            ["qtrees"] = new JsonArray(inventoryRows.Select(q => (JsonNode)q.ToJson()).ToArray()),
            ["counter_rows"] = new JsonArray(rows.Select(r => (JsonNode)r.ToJson()).ToArray())
        };
    }

    /// <summary>
    /// Decides one qtree's outcome from the rows Build attached to it. The checks run in order:
    /// unparsed id, no rows, several rows, then the single row's own outcome, its aggregation state
    /// and its field values.
    /// </summary>
    private static void Resolve(InventoryQtree qtree, bool countersComplete)
    {
        var rows = qtree.Rows;
        if (qtree.Id is null)
        {
            qtree.Outcome = Partial;
            qtree.Reason = "inventory_id_unparsed";
            return;
        }
        // No rows is a definite row_missing only when counter collection completed; otherwise the
        // row may be on an uncollected page.
        if (rows.Count is 0)
        {
            if (!countersComplete)
            {
                qtree.Outcome = Partial;
                qtree.Reason = "counter_collection_incomplete";
            }
            else
            {
                qtree.Outcome = RowMissing;
                qtree.Reason = null;
            }
            return;
        }
        // A qtree with several rows is never measured, because rows are never summed. For example,
        // ids "x","x" both marked duplicate give a duplicate qtree, while ids "x","y" fall to the
        // ambiguous branch.
        if (rows.Count > 1)
        {
            // Several rows that are all duplicates of one row id are a repeat,
            // never separate measurements.
            if (rows.All(r => r.Outcome == Duplicate) && rows.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() == 1)
            {
                qtree.Outcome = Duplicate;
                qtree.Reason = "repeated_row_id";
            }
            else
            {
                qtree.Outcome = Ambiguous;
                qtree.Reason = "multiple_instances";
                // Rows already carrying an outcome, such as duplicate_row, keep it. Only undecided
                // rows are marked here, so Build's final loop will not measure them.
                foreach (var r in rows.Where(r => r.Outcome is null))
                {
                    r.Outcome = Ambiguous;
                    r.Reason = "multiple_instances_for_qtree";
                }
            }
            return;
        }

        var row = rows[0];
        // An outcome already on the row, such as an ambiguous join or an id or name conflict, is
        // passed to the qtree unchanged.
        if (row.Outcome is not null)
        {
            qtree.Outcome = row.Outcome;
            qtree.Reason = row.Reason;
            return;
        }
        // Aggregation marked complete: false withholds the counter values from the qtree. The row
        // itself gets the same partial outcome in Build's final loop.
        if (row.AggregationIncomplete)
        {
            qtree.Outcome = Partial;
            qtree.Reason = "aggregation_incomplete";
            return;
        }
        // Counters is set only on this path, so a qtree's cifs_ops and nfs_ops appear in the
        // output only when it is measured or field_missing.
        qtree.Counters = row;
        qtree.Outcome = row.AllFieldsPresent ? Measured : FieldMissing;
        qtree.Reason = null;
    }

    private static string Key(string svm, string volume, long qtreeId) =>
        string.Create(CultureInfo.InvariantCulture, $"{svm}\u0001{volume}\u0001{qtreeId}");

    /// <summary>
    /// Counts each distinct outcome using ordinal grouping and key order. For example, measured,
    /// row_missing, measured gives {"measured":2,"row_missing":1}.
    /// </summary>
    private static JsonObject CountOutcomes(IEnumerable<string> outcomes)
    {
        var result = new JsonObject();
        foreach (var group in outcomes.GroupBy(o => o, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            result[group.Key] = group.Count();
        }
        return result;
    }

    /// <summary>
    /// Returns null when api_cluster.json is missing, unparseable or not an object. A present
    /// cluster with a non-string uuid or name yields null members.
    /// </summary>
    private static JsonObject? ReadCluster(string directory)
    {
        if (TryParse(Path.Join(directory, "api_cluster.json")) is not JsonObject cluster)
        {
            return null;
        }
        return new JsonObject
        {
            ["uuid"] = Str(cluster["uuid"]),
            ["name"] = Str(cluster["name"])
        };
    }

    /// <summary>
    /// Finds the qtree schema's declared type and unit for each modelled field
    /// in api_cluster_counter_tables.json and its numbered continuation files.
    /// Keeping the schema with the counter rows makes the artifact self-describing.
    /// </summary>
    private static JsonObject? ReadCounterSchema(string directory)
    {
        JsonObject? qtree = null;
        // Scans page 1, then api_cluster_counter_tables_2.json onward, until the qtree table is
        // found or a page number has no file. An unparseable page is skipped, not treated as the
        // end.
        for (var page = 1; qtree is null; page++)
        {
            var path = Path.Join(
                directory,
                page is 1 ? "api_cluster_counter_tables.json" : $"api_cluster_counter_tables_{page}.json");
            if (!File.Exists(path))
            {
                break;
            }
            if (TryParse(path) is not JsonObject document
                || document["records"] is not JsonArray records)
            {
                continue;
            }
            qtree = records.OfType<JsonObject>().FirstOrDefault(t => Str(t["name"]) == "qtree");
        }
        // Null when no qtree table was found or it has no schema array. An empty object means the
        // schemas exist but name neither modelled field.
        if (qtree?["counter_schemas"] is not JsonArray schemas)
        {
            return null;
        }
        var result = new JsonObject();
        foreach (var schema in schemas.OfType<JsonObject>())
        {
            var name = Str(schema["name"]);
            if (name is not null && Fields.Contains(name))
            {
                result[name] = new JsonObject
                {
                    ["type"] = schema["type"]?.DeepClone(),
                    ["unit"] = schema["unit"]?.DeepClone()
                };
            }
        }
        return result;
    }

    private static JsonNode? TryParse(string path) => TryParse(path, out _);

    /// <summary>
    /// Separates three cases: a missing file or malformed JSON returns null with unreadable false,
    /// while an I/O or permission error returns null with unreadable true.
    /// </summary>
    private static JsonNode? TryParse(string path, out bool unreadable)
    {
        unreadable = false;
        try
        {
            // A file deleted between the existence check and the read throws an IOException, so it
            // counts as unreadable.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A present but unreadable input is not absent data:
            // the caller records it so the artifact is not certified complete.
            unreadable = true;
            return null;
        }
    }

    /// <summary>
    /// Only JSON strings convert. Numbers, booleans, objects and null give null, so a numeric id or
    /// name reads as absent.
    /// </summary>
    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Builds the status from several signals in order: receipt status, then a failed marker, then
    /// a partial marker, then page-level problems. Failed is never replaced, and the page checks
    /// apply only while the status is still unset or completed.
    /// </summary>
    private static Source ReadSource(string directory, string baseName)
    {
        var source = new Source($"{baseName}.json");
        // The receipt name embeds the artifact with its .json extension, e.g.
        // netapp_endpoint_api_storage_qtrees.json.coverage.json.
        var receipt = TryParse(Path.Join(directory, "netapp_endpoint_" + source.Artifact + ".coverage.json"),
            out var receiptUnreadable);
        if (receiptUnreadable)
        {
            source.ReadFailures.Add(Path.GetFileName(
                Path.Join(directory, "netapp_endpoint_" + source.Artifact + ".coverage.json")));
        }
        int? receiptPages = null;
        if (receipt is JsonObject r)
        {
            source.Status = Str(r["status"]);
            source.Reason = Str(r["reason"]);
            // pages_collected must be a JSON integer. Any other form leaves receiptPages null,
            // which turns off both the extra-page cutoff and the missing-page check.
            receiptPages = (r["pages_collected"] as JsonValue)?.TryGetValue<int>(out var n) == true ? n : null;
            // With zero expected pages, every page file found is listed as ignored and none is
            // read.
            if (source.Status == "unavailable")
            {
                // A documented absence carries no pages.
                receiptPages = 0;
            }
        }
        if (File.Exists(Path.Join(directory, source.Artifact + "_failed.json")))
        {
            source.Status = "failed";
            // A reason from the receipt is kept in preference to the generic one.
            source.Reason = source.Reason ?? "endpoint_request_failed";
        }
        // A partial marker, readable or not, makes the collection partial
        // evidence rather than a complete inventory by virtue of parsed files alone.
        var partialPath = Path.Join(directory, source.Artifact + "_partial.json");
        var partial = TryParse(partialPath, out var partialUnreadable);
        if (partialUnreadable)
        {
            source.ReadFailures.Add(Path.GetFileName(partialPath));
        }
        // partial is null for an empty, malformed or unreadable marker, so the existence check is
        // what catches those.
        if (partial is not null || File.Exists(partialPath))
        {
            if (source.Status != "failed")
            {
                source.Status = "partial";
                // The reason prefers the receipt's, then the marker's own reason field.
                source.Reason = source.Reason ?? Str(partial?["reason"]) ?? "partial_marker";
            }
        }

        // Pages are discovered by file numbering; a continuation link on the
        // last page read with no following page is itself partial evidence.
        var nextLinkPending = false;
        for (var page = 1; ; page++)
        {
            // Page 1 is the bare artifact name and later pages are numbered, e.g.
            // api_storage_qtrees_2.json. The loop stops at the first gap, so a _4 file after a
            // missing _3 is never seen.
            var path = Path.Join(directory, page is 1 ? source.Artifact : $"{baseName}_{page}.json");
            if (!File.Exists(path))
            {
                break;
            }
            // Because this continues instead of breaking, every further consecutive page file is
            // also listed as ignored.
            if (receiptPages is not null && page > receiptPages)
            {
                // Pages beyond the receipt's count are not from the run the
                // receipt declares, so they are excluded rather than merged in.
                source.IgnoredPages.Add(page);
                continue;
            }
            // The page is recorded before parsing. An unparseable page therefore still appears in
            // Pages with its timestamp and counts toward the receipt comparison.
            source.Pages.Add((page, File.GetLastWriteTimeUtc(path)));
            var parsed = TryParse(path, out var pageUnreadable);
            if (pageUnreadable)
            {
                source.ReadFailures.Add(Path.GetFileName(path));
            }
            // An unreadable file also lands here, since TryParse returns null for it.
            if (parsed is not JsonObject json || json["records"] is not JsonArray records)
            {
                source.UnparseablePages.Add(page);
                // The pending-link flag reflects only the last page read. An unparseable last page
                // is reported as unparseable_page instead.
                nextLinkPending = false;
                continue;
            }
            source.Records.AddRange(records.OfType<JsonObject>().Select(r => (record: r, page)));
            // A record that is not an object is a consumer-visible truncation:
            // the evidence is not complete even though the page parsed.
            source.NonObjectRecords += records.Count(r => r is not JsonObject);
            // A non-empty next href on the last page read means the listing went on beyond the
            // files present.
            var next = Str(json["_links"]?["next"]?["href"]);
            nextLinkPending = next is { Length: > 0 };
        }
        // not_collected is used only when nothing was found: no pages and no status from the
        // receipt or the markers.
        if (source.Pages.Count is 0 && source.Status is null)
        {
            source.Status = "not_collected";
        }
        // Replaces any receipt or marker reason with file_unreadable.
        if (source.ReadFailures is { Count: > 0 } && source.Status != "failed")
        {
            // A receipt or page that exists but cannot be read leaves evidence
            // unexamined; that is never "completed".
            source.Status = "partial";
            source.Reason = "file_unreadable";
        }
        // Only the first applicable problem is reported, in this order. A receipt status such as
        // unavailable is left as it is.
        if (source.Status is null or "completed")
        {
            if (source.UnparseablePages.Count > 0)
            {
                source.Status = "partial";
                source.Reason = "unparseable_page";
            }
            else if (source.NonObjectRecords > 0)
            {
                source.Status = "partial";
                source.Reason = "non_object_records";
            }
            else if (nextLinkPending)
            {
                source.Status = "partial";
                source.Reason = "missing_continuation_page";
            }
            else if (source.Pages.Count < receiptPages)
            {
                // Comparing an int with an int? gives false when receiptPages is null, so this
                // check needs a receipt count. For example, a receipt of 3 pages with only 2 files
                // gives receipt_pages_missing.
                source.Status = "partial";
                source.Reason = "receipt_pages_missing";
            }
        }
        // A source that passed every check is completed, including one with no receipt at all.
        source.Status ??= "completed";
        return source;
    }

    /// <summary>One qtree record from the inventory endpoint.</summary>
    private sealed class InventoryQtree
    {
        internal string? SvmUuid { get; private init; }
        internal string? SvmName { get; private init; }
        internal string? VolumeUuid { get; private init; }
        internal string VolumeName { get; private init; } = "";
        internal long? Id { get; private init; }
        internal JsonNode? RawId { get; private init; }
        internal string? Name { get; private init; }
        internal int Page { get; private init; }
        /// <summary>
        /// Filled by Build with every counter row joined to this qtree, including rows joined
        /// ambiguously to several qtrees.
        /// </summary>
        internal List<CounterRow> Rows { get; } = [];

        internal CounterRow? Counters { get; set; }
        internal string? Outcome { get; set; }
        internal string? Reason { get; set; }

        internal static InventoryQtree From(JsonObject record, int page) => new()
        {
            SvmUuid = Str(record["svm"]?["uuid"]),
            SvmName = Str(record["svm"]?["name"]),
            VolumeUuid = Str(record["volume"]?["uuid"]),
            VolumeName = Str(record["volume"]?["name"]) ?? "",
            Id = ParseId(record["id"]),
            RawId = record["id"]?.DeepClone(),
            Name = Str(record["name"]),
            Page = page
        };

        /// <summary>
        /// Accepts a JSON integer or an all-digit string. For example, 7 and "7" give 7, while
        /// "-7", " 7" and 7.5 give null, because NumberStyles.None allows no sign, whitespace or
        /// decimals.
        /// </summary>
        private static long? ParseId(JsonNode? node)
        {
            if (node is JsonValue v)
            {
                if (v.TryGetValue<long>(out var n))
                {
                    return n;
                }
                if (Str(v) is { } s && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var p))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// qtree_id_raw keeps the original id node so an unparsed id can still be inspected.
        /// </summary>
        internal JsonObject ToJson() => new()
        {
            ["svm_uuid"] = SvmUuid,
            ["svm_name"] = SvmName,
            ["volume_uuid"] = VolumeUuid,
            ["volume_name"] = VolumeName,
            ["qtree_id"] = Id,
            ["qtree_id_raw"] = RawId?.DeepClone(),
            ["qtree_name"] = Name,
            ["is_qtree_id_zero"] = Id == 0,
            ["inventory_page"] = Page,
            ["outcome"] = Outcome,
            ["reason"] = Reason,
            ["counter_row_ids"] = new JsonArray(Rows.Select(r => (JsonNode)r.Id).ToArray()),
            ["cifs_ops"] = Counters?.FieldJson("cifs_ops"),
            ["nfs_ops"] = Counters?.FieldJson("nfs_ops")
        };
    }

    /// <summary>One counter row from api_cluster_counter_tables_qtree_rows.json.</summary>
    private sealed class CounterRow
    {
        internal string? Id { get; private init; }
        internal string? InstanceUuid { get; private init; }
        internal string? SvmUuid { get; private set; }
        internal string? InstanceToken { get; private set; }
        /// <summary>
        /// -1 marks a qtree id that was never parsed. ToJson hides it by emitting null while
        /// SvmUuid is unset.
        /// </summary>
        internal long QtreeId { get; private set; } = -1;
        internal string? QtreeName { get; private set; }
        internal string? SvmName { get; private init; }
        internal string? VolumeName { get; private init; }
        internal string? ConstituentName { get; private init; }
        internal string? NodeName { get; private init; }
        internal JsonNode? Aggregation { get; private init; }
        internal JsonNode? SourceTimestamp { get; private init; }
        internal int Page { get; private init; }
        internal DateTime ObservedUtc { get; private init; }
        private readonly Dictionary<string, JsonNode?> _fields = new(StringComparer.Ordinal);

        /// <summary>
        /// True only when aggregation.complete is the boolean false. A missing aggregation or a
        /// non-boolean flag counts as complete.
        /// </summary>
        internal bool AggregationIncomplete =>
            (Aggregation?["complete"] as JsonValue)?.TryGetValue<bool>(out var complete) == true && !complete;

        /// <summary>
        /// Both modelled fields must be present and be JSON numbers. A numeric string such as "12"
        /// does not count.
        /// </summary>
        internal bool AllFieldsPresent => Fields.All(f => _fields.GetValueOrDefault(f) is not null && IsNumber(_fields[f]));

        internal InventoryQtree? Match { get; set; }
        internal string? JoinBasis { get; set; }
        internal string? Outcome { get; set; }
        internal string? Reason { get; set; }
        /// <summary>
        /// Defaults to true, so rows rejected before the id check, which never reach joining, do
        /// not also report a conflict.
        /// </summary>
        internal bool IdMatchesProperties { get; private set; } = true;

        /// <summary>
        /// Parses in stages and returns early with Reason set when the instance uuid or its svm and
        /// volume properties are unusable. Only a fully parsed row gets SvmUuid, InstanceToken and
        /// QtreeId.
        /// </summary>
        internal static CounterRow From(JsonObject record, int page, DateTime observedUtc)
        {
            var properties = new Dictionary<string, string?>(StringComparer.Ordinal);
            if (record["properties"] is not JsonArray propsArray)
            {
                propsArray = new JsonArray();
            }
            foreach (var prop in propsArray.OfType<JsonObject>())
            {
                if (Str(prop["name"]) is { } n)
                {
                    // TryAdd keeps the first property of each name, so a repeated entry cannot
                    // replace it.
                    properties.TryAdd(n, Str(prop["value"]));
                }
            }
            var row = new CounterRow
            {
                Id = Str(record["id"]),
                InstanceUuid = properties.GetValueOrDefault("uuid"),
                SvmName = properties.GetValueOrDefault("svm.name"),
                VolumeName = properties.GetValueOrDefault("parent_volume.name"),
                ConstituentName = properties.GetValueOrDefault("parent_constituent_volume.name"),
                NodeName = properties.GetValueOrDefault("node.name"),
                Aggregation = record["aggregation"]?.DeepClone(),
                SourceTimestamp = record["timestamp"]?.DeepClone(),
                Page = page,
                ObservedUtc = observedUtc
            };
            if (record["counters"] is not JsonArray countersArray)
            {
                countersArray = new JsonArray();
            }
            foreach (var counter in countersArray.OfType<JsonObject>())
            {
                if (Str(counter["name"]) is { } n && Fields.Contains(n))
                {
                    // As with properties, the first occurrence of each modelled counter wins.
                    row._fields.TryAdd(n, counter["value"]?.DeepClone());
                }
            }

            var parts = row.InstanceUuid?.Split(':') ?? [];
            // Requires exactly three colon-separated parts with an all-digit last part. For
            // example, "abc:t1:5" gives SVM uuid abc, token t1 and qtree id 5, while a fourth
            // colon or a signed id rejects the row.
            if (parts.Length != 3 || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var qtreeId))
            {
                row.Reason = "instance_uuid_unparsed";
                return row; // Unrecognised; excluded from joining.
            }
            // The svm name is needed for the name-fallback key and the id check, and the volume
            // for every key, so rows lacking either are excluded from joining.
            if (row.SvmName is null || row.VolumeName is null)
            {
                row.Reason = "instance_properties_missing";
                return row;
            }
            row.SvmUuid = parts[0];
            row.InstanceToken = parts[1];
            row.QtreeId = qtreeId;
            // The id is expected as "<svm>:<volume>/<qtree>:<instance uuid>"; the
            // qtree element is what lies between the volume element and the
            // instance uuid. A mismatch means the id disagrees with the instance
            // properties: such a row is excluded from joining rather than
            // letting a differently-named volume be bound by UUID.
            var qualified = row.SvmName + ":" + row.VolumeName + "/";
            var tokenSuffix = ":" + row.InstanceUuid;
            // For example, svm vs1, volume vol1, instance uuid abc:t1:5 and id
            // "vs1:vol1/q1:abc:t1:5" give qtree name q1. The length check keeps the prefix and
            // suffix from overlapping into an invalid range.
            if (row.Id?.StartsWith(qualified, StringComparison.Ordinal) == true
                && row.Id.EndsWith(tokenSuffix, StringComparison.Ordinal)
                && row.Id.Length >= qualified.Length + tokenSuffix.Length)
            {
                row.QtreeName = row.Id[qualified.Length..^tokenSuffix.Length];
            }
            else
            {
                row.IdMatchesProperties = false;
            }
            return row;
        }

        /// <summary>
        /// Checks the JSON kind only, so a number stored as a string is treated as missing.
        /// </summary>
        private static bool IsNumber(JsonNode? node) =>
            node is JsonValue v && v.GetValueKind() == JsonValueKind.Number;

        /// <summary>
        /// value and raw_value never both hold data: value holds a numeric reading, raw_value a
        /// present non-numeric one. Both are null when the counter is absent or its value is JSON
        /// null.
        /// </summary>
        internal JsonObject FieldJson(string field)
        {
            var present = _fields.TryGetValue(field, out var node);
            return new JsonObject
            {
                ["outcome"] = IsNumber(node) ? Measured : FieldMissing,
                ["value"] = IsNumber(node) ? node?.DeepClone() : null,
                ["raw_value"] = present && !IsNumber(node) ? node?.DeepClone() : null
            };
        }

        /// <summary>
        /// qtree_id and is_qtree_id_zero depend on SvmUuid, so a row that never parsed shows null
        /// and false rather than the -1 placeholder.
        /// </summary>
        internal JsonObject ToJson() => new()
        {
            ["id"] = Id,
            ["page"] = Page,
            ["instance_uuid"] = InstanceUuid,
            ["svm_uuid"] = SvmUuid,
            ["svm_name"] = SvmName,
            ["volume_name"] = VolumeName,
            ["constituent_volume_name"] = ConstituentName,
            ["node_name"] = NodeName,
            ["instance_token"] = InstanceToken,
            ["qtree_id"] = SvmUuid is null ? null : QtreeId,
            ["qtree_name"] = QtreeName,
            ["is_qtree_id_zero"] = SvmUuid is not null && QtreeId == 0,
            ["aggregation"] = Aggregation?.DeepClone(),
            ["source_timestamp"] = SourceTimestamp?.DeepClone(),
            ["collector_observed_at_utc"] = ObservedUtc.ToString("o", CultureInfo.InvariantCulture),
            ["join_basis"] = JoinBasis,
            ["inventory_volume_uuid"] = Match?.VolumeUuid,
            ["outcome"] = Outcome,
            ["reason"] = Reason,
            ["cifs_ops"] = FieldJson("cifs_ops"),
            ["nfs_ops"] = FieldJson("nfs_ops"),
        };
    }

    /// <summary>
    /// Mutable status record for one endpoint, filled only by ReadSource and serialized under
    /// sources.
    /// </summary>
    private sealed class Source(string artifact)
    {
        internal string Artifact { get; } = artifact;
        internal string? Status { get; set; }
        internal string? Reason { get; set; }
        /// <summary>
        /// Holds every page read, parseable or not, but not ignored pages, which go to
        /// IgnoredPages.
        /// </summary>
        internal List<(int Page, DateTime ObservedAt)> Pages { get; } = [];
        internal List<int> UnparseablePages { get; } = [];
        internal List<int> IgnoredPages { get; } = [];
        internal List<string> ReadFailures { get; } = [];
        internal int NonObjectRecords { get; set; }
        /// <summary>
        /// Only object records, each tagged with its page number, which becomes the row's page and
        /// observation time.
        /// </summary>
        internal List<(JsonObject Record, int Page)> Records { get; } = [];

        /// <summary>
        /// records is the count of object records kept, not the raw array length; non-object
        /// records are counted separately.
        /// </summary>
        internal JsonObject ToJson() => new()
        {
            ["artifact"] = Artifact,
            ["status"] = Status,
            ["reason"] = Reason,
            ["records"] = Records.Count,
            ["pages"] = new JsonArray(Pages.Select(p => (JsonNode)new JsonObject
            {
                ["page"] = p.Page,
                ["collector_observed_at_utc"] = p.ObservedAt.ToString("o", CultureInfo.InvariantCulture)
            }).ToArray()),
            ["unparseable_pages"] = new JsonArray(UnparseablePages.Select(p => (JsonNode)p).ToArray()),
            ["ignored_pages"] = new JsonArray(IgnoredPages.Select(p => (JsonNode)p).ToArray()),
            ["unreadable_files"] = new JsonArray(ReadFailures.Select(f => (JsonNode)f).ToArray()),
            ["non_object_records"] = NonObjectRecords
        };
    }
}
