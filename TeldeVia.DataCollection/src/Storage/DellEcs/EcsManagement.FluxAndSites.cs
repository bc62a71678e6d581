/*
 * Saves Flux performance answers from a Dell ECS cluster to disk after screening them for secret
 * names, and counts their data points and measurement labels from the JSON Series, Columns and
 * Values layout. Three small helpers, SeriesOf, ColumnIndex and FluxColumn, walk that layout for
 * both the secret check and the counting. The code also loads and saves a performance checkpoint
 * list as JSON. From the stored VDC list it finds the other VDCs of a federation, then either only
 * notes them in the manifest with scan advice or reads each through ReadSiteAsync into its own
 * folder under "sites". The manifest's removed-secret counter and the checkpoint snapshot are both
 * touched under the shared coverage gate.
 */
namespace TeldeVia.DataCollection.Storage.DellEcs;
using File = System.IO.File;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

internal sealed partial class EcsManagement
{
    /// <summary>
    /// How one read is made: <see cref="Optional"/> means an answer that is
    /// missing leaves the sample bare; <see cref="NotJson"/> keeps the answer
    /// raw and unparsed; <see cref="Headers"/> carries extra request headers; <see cref="Quiet"/>,
    /// <see cref="GapLevel"/> and <see cref="SuppressSchemeFallback"/> say how loudly a refusal is
    /// told.
    /// </summary>
    internal readonly record struct ReadOptions(bool Optional = false, bool NotJson = false, IReadOnlyDictionary<string, string>? Headers = null,
        bool Quiet = false, LogLevel GapLevel = LogLevel.Warning, bool SuppressSchemeFallback = false);

    private sealed partial record HistoryResult(int Items, int Unacknowledged, bool Complete, bool Read);

    /// <summary>
    /// Returns the point count, the labels and whether the file was written; Written is false only
    /// when saving failed, so callers can tell a lost file from an answer that was saved but
    /// carries nothing to count.
    /// </summary>
    private async Task<(long Points, IReadOnlyCollection<string> Labels, bool Written)> WriteFluxAsync(string folder, string file, EcsResponse answer, EcsManifest manifest, CancellationToken ct)
    {
        var body = answer.Body;
        var removed = 0;
        if (body.Contains("\\u", StringComparison.OrdinalIgnoreCase)
            // An answer that does not parse at all is withheld whole; one that
            // parses has its secret values removed. Look for every name a
            // column could carry a secret under.
            || EcsFields.SecretNames.Concat(EcsFields.SecretNameParts).Any(name => body.Contains(name, StringComparison.OrdinalIgnoreCase)))
        {
            // The whole body is withheld when parsing fails or when a column header or a _field
            // value is a secret name; otherwise only secret values are cut out and their number
            // lands in removed.
            if (FluxNamesSecret(body))
            {
                body = "[withheld by TeldeVia: the answer was not valid JSON and named a secret field]";
                // A withheld body counts as one removed value.
                removed = 1;
            }
            else
            {
                body = EcsJson.WithoutSecrets(body, out removed);
            }
        }

        // Points and labels are counted from answer.Body as received, not from the screened body
        // written to the file.
        long points;
        IReadOnlyCollection<string> labels;
        try
        {
            Directory.CreateDirectory(folder);
            // The file gets the screened body, not answer.Body.
            await File.WriteAllTextAsync(Path.Join(folder, file), body, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // What failed is one Flux endpoint: every other endpoint of the
            // cluster is worth reading.
            this._logger.LogWarning("Dell ECS: a performance answer could not be saved: {ErrorType}", e.GetType().Name);
            // Nothing is counted and the manifest's removed count is not raised for this answer.
            return (0, [], false);
        }

        // Byte accounting uses the size of the answer as received, not the length of the screened
        // body.
        this.Written(answer.Bytes);
        // Held so this update does not interleave with other holders of the same gate, which also
        // guards checkpoint serialization.
        using (this._coverageGate.EnterScope())
        {
            manifest.SecretValuesRemoved += removed;
        }

        // Failed or withheld answers are still saved but yield no points or labels; the test
        // relies on the exact placeholder text set above.
        if (!answer.IsSuccess || body == "[withheld by TeldeVia: the answer was not valid JSON and named a secret field]")
        {
            return (0, [], true);
        }

        (points, labels) = FluxPoints(answer.Body);
        return (points, labels, true);
    }

    // A Flux answer names a secret when one of its columns, or a value of its
    // _field column, is named like one.
    internal static bool FluxNamesSecret(string body)
    {
        try
        {
            // A parse failure is the only error caught here, and it returns true.
            using var document = JsonDocument.Parse(body);
            foreach (var series in SeriesOf(document.RootElement))
            {
                if (EcsJson.Property(series, "Columns") is { ValueKind: JsonValueKind.Array } columns
                    && columns.EnumerateArray().Any(column => column.ValueKind == JsonValueKind.String && EcsJson.IsSecretName(column.GetString())))
                {
                    return true;
                }
            }

            // Second pass: a secret can also sit in the rows, as a value of the _field column,
            // even when every column header is harmless.
            return FluxColumn(document.RootElement.Clone(), "_field").Any(EcsJson.IsSecretName);
        }
        catch (JsonException)
        {
            // An answer that does not parse keeps its annotations: the column a
            // field's name hides is then unknown, so it is withheld whole.
            return true;
        }
    }

    /// <summary>
    /// Counts every row of every series' Values array as one point, and collects distinct non-empty
    /// strings from the _measurement column. Example: Columns ["_time","_measurement","_value"]
    /// with rows [t,"cpu",1], [t,"cpu",2] and [t,"disk",3] gives 3 points and the labels cpu and
    /// disk.
    /// </summary>
    internal static (long Points, IReadOnlyCollection<string> Labels) FluxPoints(string body)
    {
        long points = 0;
        var labels = new HashSet<string>(StringComparer.Ordinal);
        // A body that fails to parse gives 0 points and no labels, since the parse throws before
        // any row is read.
        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var series in SeriesOf(document.RootElement))
            {
                var measurement = ColumnIndex(series, "_measurement");
                if (EcsJson.Property(series, "Values") is { ValueKind: JsonValueKind.Array } values)
                {
                    foreach (var row in values.EnumerateArray())
                    {
                        points++;
                        // A row that is not an array, is too short, or holds a non-string at that
                        // position still counts as a point but adds no label.
                        if (measurement >= 0 && row.ValueKind == JsonValueKind.Array && measurement < row.GetArrayLength() && row[measurement].ValueKind == JsonValueKind.String)
                        {
                            if (row[measurement].GetString() is { Length: > 0 } label)
                            {
                                labels.Add(label);
                            }
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // An answer that does not even parse keeps its raw content in the
            // file; only the counters and the labels are lost.
        }

        return (points, labels);
    }

    // The values under one named column of a Flux answer, across every series.
    private static IEnumerable<string> FluxColumn(JsonElement? root, string columnName)
    {
        // A null root yields nothing.
        if (root is not { } document)
        {
            yield break;
        }

        foreach (var series in SeriesOf(document))
        {
            var column = ColumnIndex(series, columnName);
            if (column < 0)
            {
                continue;
            }

            if (EcsJson.Property(series, "Values") is not { ValueKind: JsonValueKind.Array } values)
            {
                continue;
            }

            foreach (var row in values.EnumerateArray())
            {
                // Rows that are not arrays or are too short, and cells that are not strings or are
                // empty, are skipped silently.
                if (row.ValueKind == JsonValueKind.Array && column < row.GetArrayLength() && row[column].ValueKind == JsonValueKind.String
                    && row[column].GetString() is { Length: > 0 } name)
                {
                    yield return name;
                }
            }
        }
    }

    /// <summary>
    /// Only object items of a top-level Series array count; a missing or non-array Series gives no
    /// series, so callers see an empty answer rather than an error.
    /// </summary>
    private static IEnumerable<JsonElement> SeriesOf(JsonElement root) =>
        EcsJson.Property(root, "Series") is { ValueKind: JsonValueKind.Array } series
            ? series.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
            : [];

    /// <summary>
    /// Returns the position of the first column equal to name, compared case-sensitively;
    /// non-string columns still take a position. Example: Columns ["_time", 5, "_field"] gives 2
    /// for "_field", and -1 comes back when Columns is missing or nothing matches.
    /// </summary>
    private static int ColumnIndex(JsonElement series, string name)
    {
        if (EcsJson.Property(series, "Columns") is not { ValueKind: JsonValueKind.Array } columns)
        {
            return -1;
        }

        var index = 0;
        foreach (var column in columns.EnumerateArray())
        {
            if (column.ValueKind == JsonValueKind.String && string.Equals(column.GetString(), name, StringComparison.Ordinal))
            {
                return index;
            }

            index++;
        }

        return -1;
    }

    /// <summary>
    /// Accepts only ASCII letters, digits, '-', '.' and '_'; an empty name passes, because All over
    /// no characters is true.
    /// </summary>
    private static bool SafeDatabaseName(string name) => name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// A missing file, a null deserialization result and a read or parse error all give an empty
    /// list, so the caller starts over instead of failing.
    /// </summary>
    private static async Task<List<PerformanceChunk>> LoadCheckpointAsync(string folder)
    {
        var file = Path.Join(folder, CheckpointFile);
        if (!File.Exists(file))
        {
            return [];
        }

        try
        {
            await using var stream = File.OpenRead(file);
            return await JsonSerializer.DeserializeAsync<List<PerformanceChunk>>(stream, CheckpointJson).ConfigureAwait(false) ?? [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable checkpoint is no checkpoint: the performance
            // answers before it are the loss, not the run.
            return [];
        }
    }

    private async Task SaveCheckpointAsync(string folder, List<PerformanceChunk> checkpoint, EcsManifest manifest)
    {
        string json;
        // The list is turned into a string under the coverage gate; the file write runs later,
        // outside the gate, on that string, so changes to the list after this point do not reach
        // this save.
        using (this._coverageGate.EnterScope())
        {
            json = JsonSerializer.Serialize(checkpoint, CheckpointJson);
        }

        // The write goes through SaveEvidenceAsync, which gets a label, the work as a delegate,
        // and the manifest.
        await this.SaveEvidenceAsync(
                "performance checkpoint",
                () =>
                {
                    Directory.CreateDirectory(folder);
                    return File.WriteAllTextAsync(Path.Join(folder, CheckpointFile), json);
                },
                manifest)
            .ConfigureAwait(false);
    }

    // The other sites of the federation, from the VDC list.
    private IReadOnlyList<EcsManifest.SiteEntry> OtherSitesFound()
    {
        // A VDC is skipped as local when its "local" field is "true" in any case, or when its
        // vdcId equals the local VDC's id; with no local id only the flag decides.
        var localId = EcsJson.String(this._localVdc, "vdcId");
        var sites = new List<EcsManifest.SiteEntry>();
        foreach (var vdc in EcsJson.Objects(this._vdcs, "vdc"))
        {
            var vdcId = EcsJson.String(vdc, "vdcId");
            if (string.Equals(EcsJson.String(vdc, "local"), "true", StringComparison.OrdinalIgnoreCase)
                || (localId is not null && string.Equals(vdcId, localId, StringComparison.Ordinal)))
            {
                continue;
            }

            // "managementEndPoints" is a comma list: entries are trimmed, empties dropped and
            // case-insensitive duplicates removed, keeping the first seen. Example: "a, b,,A"
            // gives a and b.
            var endpoints = (EcsJson.String(vdc, "managementEndPoints") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Name falls back from vdcName to name to vdcId, then to "unnamed".
            sites.Add(new EcsManifest.SiteEntry
            {
                Name = EcsJson.String(vdc, "vdcName") ?? EcsJson.String(vdc, "name") ?? vdcId ?? "unnamed",
                VdcId = vdcId,
                ManagementEndpoints = endpoints,
            });
        }

        return sites;
    }

    // A member that is not to be read is still a finding: the operator is
    // told where it sits and how it can be scanned.
    private void NoteSites(EcsManifest manifest, string reason)
    {
        // Unlike ReadSitesAsync, this adds each other site with its reason and scan advice but
        // records no gap.
        foreach (var site in this.OtherSitesFound())
        {
            site.Reason = reason;
            // The port is SignIn.Port when set, else the manifest port.
            site.HowToScan = HowToScan(site, manifest.SignIn.Port ?? manifest.Port);
            manifest.Sites.Add(site);
            this._logger.LogInformation("Dell ECS: site {Site} of the federation was found and not read: {Reason}", site.Name, reason);
        }
    }

    private async Task ReadSitesAsync(string directory, EcsManifest manifest, string username, string password, CancellationToken ct)
    {
        var sites = this.OtherSitesFound();
        if (sites.Count == 0)
        {
            return;
        }

        // The configured management port to talk to them with — the
        // same one this one is read with.
        var port = manifest.SignIn.Port ?? manifest.Port;
        this._logger.LogInformation("Dell ECS: federation: {SiteCount} other sites found: {Sites}", sites.Count, string.Join(", ", sites.Select(site => site.Name)));
        // Folder names already taken, passed to UniqueName with each site's safe name; entries
        // compare ignoring case.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var site in sites)
        {
            ct.ThrowIfCancellationRequested();
            // The site is added and given scan advice before any skip, so skipped sites still
            // appear and AddSiteGap has HowToScan to quote.
            manifest.Sites.Add(site);
            site.HowToScan = HowToScan(site, port);
            // The first two skips leave Status as the entry had it; only missing endpoints set
            // "not_collected" here.
            if (!this.OtherSites || this.SiteClient is null)
            {
                site.Reason = "other sites are not read on this computer (TELDEVIA_ECS_OTHER_SITES is off)";
                this.AddSiteGap(manifest, site);
                continue;
            }

            if (this.FolderFullFor(manifest, "other sites", "site " + site.Name))
            {
                site.Reason = "the scan folder reached its size limit";
                this.AddSiteGap(manifest, site);
                continue;
            }

            if (site.ManagementEndpoints.Count == 0)
            {
                site.Status = "not_collected";
                site.Reason = "the VDC list gives no management address for it";
                this.AddSiteGap(manifest, site);
                continue;
            }

            // Each site that is read gets its own folder under directory/sites.
            site.Folder = UniqueName(EcsRawFiles.SafeName(site.Name), used);
            await this.ReadSiteAsync(Path.Join(directory, "sites", site.Folder), site, port, username, password, manifest, ct).ConfigureAwait(false);
            this._logger.LogInformation(
                "Dell ECS: site {Site}: {Status} at {Tried}{Reason}",
                site.Name,
                site.Status,
                site.Tried ?? "no address",
                site.Reason is null ? string.Empty : ": " + site.Reason);
            // A site passed to ReadSiteAsync becomes a gap only when it ended as not_collected.
            if (site.Status == "not_collected")
            {
                this.AddSiteGap(manifest, site);
            }
        }
    }

    /// <summary>
    /// The advice names the first listed endpoint and the port; with no endpoint the operator is
    /// only told to point at one of that site's nodes.
    /// </summary>
    private static string HowToScan(EcsManifest.SiteEntry site, int port) =>
        site.ManagementEndpoints.Count == 0
            ? $"Scan site {site.Name} on its own: point TeldeVia at one of its ECS nodes, with a management user of that site."
            : $"Scan site {site.Name} on its own: point TeldeVia at {site.ManagementEndpoints[0]}, port {port}, from a computer that can reach it, with a management user of that site.";

    /// <summary>
    /// The message quotes site.Reason and site.HowToScan, so both must be set before this call.
    /// </summary>
    private void AddSiteGap(EcsManifest manifest, EcsManifest.SiteEntry site) =>
        this.AddGap(manifest, new EcsAccessPreflight.Gap("site " + site.Name, "site_not_collected", $"Site {site.Name} was not collected: {site.Reason}. {site.HowToScan}", null, null));
}
