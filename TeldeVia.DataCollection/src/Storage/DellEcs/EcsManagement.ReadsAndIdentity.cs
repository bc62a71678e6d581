/*
 * Reads Dell ECS management endpoints and turns each read into a saved raw file, a parsed JSON
 * body when usable, a coverage row and, where asked, a gap in the manifest. ReadOnceAsync makes a
 * single read: it requests, saves, parses against the required fields, logs and returns the body
 * with its row. ReadAllPagesAsync repeats ReadOnceAsync along a page marker, counting list entries
 * once per ID and merging the page rows into one coverage row.
 * CollectConfigurationAndIdentityAsync runs the fixed configuration and identity reads, then
 * per-namespace IAM actions, and logs how many were collected. The manifest, _coverage and the
 * _optionalFailed counter are shared across these reads; secret-removal counts are added under
 * _coverageGate and the counter is raised with Interlocked.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// Read-only evidence of Dell ECS configuration, identity and namespace access; never changes an ECS system.
/// </summary>
internal sealed partial class EcsManagement
{
    /// <summary>
    /// Reads one ECS endpoint, then saves and parses the answer.
    /// </summary>
    /// <returns>The JSON body, or none if the answer is not usable JSON.</returns>
    private async Task<(JsonElement? Body, EcsCoverage.Row Row)> ReadOnceAsync(
        EcsClient client, string area, string path, string root, string fileName,
        EcsManifest manifest, List<EcsAccessPreflight.Check>? checks, bool gaps, int? page, CancellationToken ct,
        EcsJson.Required[] requiredFields, ReadOptions options = default)
    {
        // The timer spans the request, save and parse, so the milliseconds logged and put in the
        // row cover the whole read.
        var clock = Stopwatch.StartNew();
        // Quiet mode logs every read at Debug; reads inside a namespace use the verbose level; all
        // others log at Information.
        var level = _quiet ? LogLevel.Debug : _inNamespace ? EcsConstants.VerboseLevel : LogLevel.Information;
        // The log lines and the coverage row carry this template from EcsRequestLog, not the path
        // passed in.
        var template = EcsRequestLog.Template(path);
        var pageNote = page is null ? string.Empty : $" page {page}";
        // Only non-optional reads with gaps on add gaps; optional reads count their failures in
        // _optionalFailed instead.
        var keepsGaps = gaps && !options.Optional;
        EcsResponse response;
        try
        {
            // With gaps on, a GET carrying the caller's headers is sent; otherwise ProbeAsync,
            // which takes no headers.
            response = await (gaps
                ? client.GetAsync(path, ct, options.Headers).ConfigureAwait(false)
                : client.ProbeAsync(path, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter rethrows only a cancellation asked for through ct; any other exception,
            // including an OperationCanceledException not caused by ct, ends here as an unanswered
            // read.
            var unanswered = EcsCoverage.Classify(ex);
            _logger.Log(level,
                "Dell ECS: {Area} read{Page} got no answer after {Milliseconds} ms: {ErrorType}; {PathTemplate} is {Classification}",
                area, pageNote, clock.ElapsedMilliseconds, ex.GetType().Name, template, unanswered);
            if (keepsGaps)
                AddGap(manifest, EcsAccessPreflight.GapFor(area, ex));
            if (options.Optional)
                Interlocked.Increment(ref _optionalFailed);
            // The row has no status, 0 bytes and one read; attempts are 0 when ECS stopped
            // answering and 3 for any other exception.
            return (null, new EcsCoverage.Row(area, "GET", template, _namespaceIndex, unanswered, null,
                ex is EcsStoppedAnsweringException ? 0 : 3, clock.ElapsedMilliseconds, 0, 1, null, _site));
        }
        // Quiet mode records no check; a null checks argument falls back to the shared _checks
        // list, and nothing is added if that is null too.
        if (!_quiet)
            (checks ?? _checks)?.Add(new EcsAccessPreflight.Check(
                area, response.Method, response.Path, EcsAccessPreflight.Status(response.Status)));
        var saveFailed = false;
        try
        {
            // The body is saved before any status or parse check, so refused and malformed answers
            // are kept too; the returned count of removed secret values goes into the manifest.
            var removed = await EcsRawFiles.WriteAsync(root, response.Body, ct, fileName).ConfigureAwait(false);
            // An ECS body may repeat the account's secret credentials; the scan folder must not.
            lock (_coverageGate)
                manifest.SecretValuesRemoved += removed;
            Written(response.Bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Dell ECS: the {Area} answer could not be saved: {ErrorType}",
                area, ex.GetType().Name);
            // A failed save does not end the read: the answer is still parsed, classified and
            // logged below.
            saveFailed = true;
            if (keepsGaps)
                AddGap(manifest, new EcsAccessPreflight.Gap(area, "file_save",
                    $"TeldeVia could not save the {area} answer in the scan folder. Check that the disk has free space and that no other program holds the folder open, then run the scan again."));
        }
        // Only a success status is parsed, and NotJson reads are never parsed, so their body stays
        // null.
        JsonElement? body = response.IsSuccess && !options.NotJson ? EcsJson.Parse(response.Body) : null;
        // NotJson endpoints (for example, text files) have no parsed shape to validate.
        var parsed = options.NotJson
            ? response.IsSuccess
            : body is { ValueKind: JsonValueKind.Object } && requiredFields.All(field => EcsJson.HasValue(body, field));
        // A read that could not be saved did not give the promised evidence, whatever the server's answer.
        if (saveFailed && options.Optional)
            parsed = false;
        // The classification depends on both the HTTP answer and whether the body passed the shape
        // check.
        var classification = EcsCoverage.Classify(response, parsed);
        // The body of a refused read often names the error; one trimmed line is logged.
        var errorText = response.IsSuccess ? null : EcsJson.LoggableError(response.Body);
        _logger.Log(level,
            "Dell ECS: {Area} read{Page}: HTTP {Status} in {Milliseconds} ms, {Bytes} bytes, {Attempts} tries; {PathTemplate} is {Classification}{ErrorText}",
            area, pageNote, (int)response.Status, clock.ElapsedMilliseconds, response.Bytes, response.Attempts,
            template, classification, errorText is null ? string.Empty : $"; ECS said: {errorText}");
        var row = new EcsCoverage.Row(area, "GET", template, _namespaceIndex, classification,
            (int)response.Status, response.Attempts, clock.ElapsedMilliseconds, response.Bytes, 1,
            // The saved body of an unusable answer explains it; a JSON 200 leaves nothing to report.
            classification == "collected" ? null : EcsJson.TrimmedErrorBody(response.Body),
            _site);
        // For a non-success status, an optional read raises the counter only when classified
        // "failed"; other classifications leave it unchanged.
        if (!response.IsSuccess)
        {
            if (keepsGaps)
                AddGap(manifest, EcsAccessPreflight.GapFor(area, response));
            if (options.Optional && classification == "failed")
                Interlocked.Increment(ref _optionalFailed);
            return (null, row);
        }
        // A success status whose body failed the shape check, or an optional read whose save
        // failed, counts as an optional failure and returns no body.
        if (!parsed)
        {
            if (options.Optional)
                Interlocked.Increment(ref _optionalFailed);
            if (keepsGaps)
                AddGap(manifest, new EcsAccessPreflight.Gap(area, "unreadable_answer",
                    $"ECS answered the {area} read, but not with JSON in the expected shape; the answer is kept in the scan folder."));
            return (null, row);
        }
        // NotJson reads return a null body even when they succeed; their result is read from the
        // row's outcome.
        return (options.NotJson ? null : body, row);
    }

    /// <summary>
    /// Counts the items of a paged endpoint across all answered pages, following the page marker.
    /// </summary>
    private async Task<(int? Items, bool Complete)> ReadAllPagesAsync(
        EcsClient client, string area, string basePath, string folder, string filePrefix,
        EcsManifest manifest, CancellationToken ct, string listField, string? idField,
        Action<JsonElement?>? onPage, string? startMarker = null, string markerField = "nextMarker")
    {
        // items counts accepted entries; seen holds IDs already counted; markers holds every
        // marker requested so far.
        var items = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var markers = new HashSet<string>(StringComparer.Ordinal);
        // Seeding the start marker makes a page that hands it back stop the loop.
        if (startMarker is not null)
            markers.Add(startMarker);
        // The marker joins with '&' if basePath already has a query, so "/x?limit=100" becomes
        // "/x?limit=100&marker=abc".
        var separator = basePath.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        var path = startMarker is null ? basePath : $"{basePath}{separator}marker={Uri.EscapeDataString(startMarker)}";
        EcsCoverage.Row? pageRollup = null;
        for (var page = 1; ; page++)
        {
            // Page 3 with prefix "buckets" is saved as "buckets_3.json"; gaps are on, no checks
            // list is passed, and the body must hold listField as a list.
            var (body, row) = await ReadOnceAsync(client, area, path, folder,
                string.Create(CultureInfo.InvariantCulture, $"{filePrefix}_{page}.json"),
                manifest, null, true, page, ct, [EcsJson.List(listField)]).ConfigureAwait(false);
            // Every exit path adds this single merged row to _coverage once.
            pageRollup = pageRollup is null ? row : EcsCoverage.Merge(pageRollup, row);
            if (body is null)
            {
                _coverage.Add(pageRollup);
                // A failure on page 1 returns null items because nothing was counted; a later
                // failure returns the partial count with Complete false.
                return (page == 1 ? null : items, false);
            }
            foreach (var entry in EcsJson.Objects(body, listField))
            {
                if (idField is not null)
                {
                    // Entries with no or empty ID are always counted, so dedup applies only to
                    // non-empty IDs.
                    var id = EcsJson.String(entry, idField);
                    // An ID repeated across pages (for example, if scans change the page boundaries) counts once.
                    if (id is { Length: > 0 } && !seen.Add(id))
                        continue;
                }
                items++;
            }
            // onPage receives each usable page body after its entries are counted.
            onPage?.Invoke(body);
            var marker = EcsJson.String(body, markerField);
            // A missing or empty marker marks the last page, the only path that returns Complete
            // true.
            if (string.IsNullOrEmpty(marker))
            {
                _coverage.Add(pageRollup);
                return (items, true);
            }
            // A repeated page marker, or a runaway page count, must not page forever.
            if (!markers.Add(marker) || page >= EcsConstants.MaxPages)
            {
                _coverage.Add(pageRollup);
                _logger.Log(EcsConstants.VerboseLevel,
                    "Dell ECS: cap: {Area} paging stopped after {Pages} pages ({Reason}); {Count} items read, the rest of the list was not read",
                    area, page, page >= EcsConstants.MaxPages
                        ? "at most 1000 pages are read" : "ECS repeated a page marker", items);
                manifest.Gaps.Add(new EcsAccessPreflight.Gap(area, "paging_stopped",
                    $"ECS kept offering more pages of {area}; the scan read {items} and stopped. Send the scan folder to ObroLix."));
                return (items, false);
            }
            // The next path is built from basePath each time, so markers never pile up in the
            // query.
            path = $"{basePath}{separator}marker={Uri.EscapeDataString(marker)}";
        }
    }

    /// <summary>
    /// Writes the ECS system, identity and IAM evidence the storage review reads from the scan folder.
    /// </summary>
    private async Task CollectConfigurationAndIdentityAsync(
        EcsClient client, string username, string directory, EcsManifest manifest, CancellationToken ct)
    {
        // When FolderFullFor returns true, none of these reads is made.
        if (FolderFullFor(manifest, "configuration and identity", "the configuration, identity and IAM reads"))
            return;
        var clock = Stopwatch.StartNew();
        var configuration = Path.Join(directory, "system", "config");
        var collected = 0;
        foreach (var (area, path, fileName) in ConfigurationReads)
        {
            ct.ThrowIfCancellationRequested();
            // Files ending in ".txt" are read as NotJson and judged by status alone; the rest use
            // OptionalRead unchanged.
            var options = fileName.EndsWith(".txt", StringComparison.Ordinal)
                ? OptionalRead with { NotJson = true }
                : OptionalRead;
            if ((await ReadWithAsync(client, area, path, configuration, fileName,
                    manifest, options, ct, []).ConfigureAwait(false)).Row.Outcome == "collected")
                collected++;
        }
        var identity = Path.Join(directory, "system", "identity");
        // The username is RFC 3986-escaped so '&', '#' or a percent in it cannot split or alter the URL.
        var identityReads = IdentityReads.ToList();
        identityReads.Add(("account session count",
            $"/vdc/users/{Uri.EscapeDataString(username)}/tokenCount", "account_token_count.json"));
        foreach (var (area, path, fileName) in identityReads)
        {
            ct.ThrowIfCancellationRequested();
            if ((await ReadWithAsync(client, area, path, identity, fileName,
                    manifest, OptionalRead, ct, []).ConfigureAwait(false)).Row.Outcome == "collected")
                collected++;
        }
        var collectedIam = 0;
        // namespaceIndex starts at 1 and follows manifest order; it goes to ForNamespaceAsync with
        // each IAM read.
        var namespaceIndex = 0;
        foreach (var ns in manifest.Namespaces)
        {
            ct.ThrowIfCancellationRequested();
            namespaceIndex++;
            var nsFolder = Path.Join(directory, "namespaces", ns.Folder);
            // IAM reads name their namespace in the x-emc-namespace header.
            var iamOptions = new ReadOptions(Optional: true, NotJson: true,
                Headers: new Dictionary<string, string> { ["x-emc-namespace"] = ns.Name });
            foreach (var action in IamActions)
            {
                // The action is sent with Limit set to EcsConstants.PageSize and saved under its
                // lowercased name, so an action "ListUsers" writes "iam_listusers.json".
                if ((await ForNamespaceAsync(namespaceIndex, ns.Name, manifest, () => ReadWithAsync(client,
                        $"IAM {action} in namespace {ns.Name}",
                        $"/?Action={action}&Limit={EcsConstants.PageSize:D}",
                        nsFolder, $"iam_{action.ToLowerInvariant()}.json", manifest, iamOptions, ct, [])).ConfigureAwait(false))
                    .Row.Outcome == "collected")
                    collectedIam++;
            }
        }
        // System reads total ConfigurationReads plus identityReads, including the added session
        // read; IAM reads total namespaces times actions, so 3 namespaces and 4 actions give 12.
        _logger.LogInformation(
            "Dell ECS: configuration and identity: {Collected} of {Reads} system reads collected, IAM {IamCollected} of {IamReads} reads collected over {NamespaceCount} namespaces, in {Milliseconds} ms",
            collected, ConfigurationReads.Length + identityReads.Count,
            collectedIam, manifest.Namespaces.Count * IamActions.Length,
            manifest.Namespaces.Count, clock.ElapsedMilliseconds);
    }
}
