using System.Net;
using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.DellEcs;
using File = System.IO.File;

/// <summary>
/// The collection ledger. One row per enumerated endpoint, answered for a 4.4
/// version the endpoint does not exist on with <c>not_in_this_version</c>
/// rather than silence. Rows accumulate in the order the collector reaches
/// them; everything downstream can ask what each endpoint did.
/// </summary>
internal static class EcsCoverage
{
    internal const string Collected = "collected";
    internal const string NotInThisVersion = "not_in_this_version";
    internal const string NotPermitted = "not_permitted_for_this_role";
    internal const string Failed = "failed";
    internal const string Skipped = "skipped";
    internal const string NotConfigured = "not_configured";

    /// <summary>Every classification an endpoint can end in.</summary>
    internal static readonly string[] Classifications =
        ["collected", "not_in_this_version", "not_permitted_for_this_role",
            "not_configured", "failed", "skipped"];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// A 404 that says what is absent is an answer about this install, not
    /// proof the version lacks the endpoint.
    /// </summary>
    internal static string Classify(EcsResponse answer, bool readable)
    {
        // A 2xx whose body could not be read is still counted as failed, so a success status alone
        // never yields collected.
        if (answer.IsSuccess)
            return readable ? Collected : Failed;

        // Arm order matters: a 400 or 404 whose message says absent or unconfigured is caught
        // first, before the bare 404 falls through to not_in_this_version.
        return answer.Status switch
        {
            HttpStatusCode.BadRequest or HttpStatusCode.NotFound
                when SaysNotConfigured(answer.Body) => NotConfigured,
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                => NotInThisVersion,
            // Most of what a 4.4 CE build withholds comes back as a bare 400
            // whose body names the failure. Only the body can tell them apart:
            // classifying every refusal as an absence would report endpoints
            // as missing that the node merely refused.
            HttpStatusCode.BadRequest
                when SaysNotSupported(answer.Body) => NotInThisVersion,
            HttpStatusCode.Forbidden => NotPermitted,
            _ => Failed,
        };
    }

    /// <summary>Anything else that stopped the endpoint short of an answer.</summary>
    internal static string Classify(Exception ex) =>
        ex is EcsStoppedAnsweringException ? Skipped : Failed;

    /// <summary>
    /// ECS models absence with a message, on one endpoint as much as another:
    /// "The reporting service does not exist" is how the Atmos report
    /// endpoints answer on an install that has no Atmos.
    /// </summary>
    private static bool SaysNotConfigured(string body)
    {
        // A body with no error message is never read as not_configured, so it falls through to the
        // status-only arms.
        string? message = EcsJson.ErrorMessage(body);
        return message is not null && (message.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not configured", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A 400 does not always mean "unsupported" is spelled that way on this
    /// version; the body is the description ECS actually gave.
    /// </summary>
    private static bool SaysNotSupported(string body) =>
        new[] { "not supported", "unsupported", "no longer available", "not available" }
            .Any(words => body.Contains(words, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Combines pages without hiding a failure behind an earlier success, and
    /// without losing one: ECS pages its answers, so one failed page must not
    /// leave the millions of objects read before it looking like the whole.
    /// </summary>
    internal static Row Merge(Row soFar, Row page) => soFar with
    {
        Outcome = soFar.Outcome == Collected ? page.Outcome : soFar.Outcome,
        HttpStatus = soFar.Outcome == Collected ? page.HttpStatus : soFar.HttpStatus,
        ErrorBody = soFar.ErrorBody ?? page.ErrorBody,
        Attempts = soFar.Attempts + page.Attempts,
        TotalMs = soFar.TotalMs + page.TotalMs,
        ResponseBytes = soFar.ResponseBytes + page.ResponseBytes,
        Pages = soFar.Pages + page.Pages,
    };

    /// <summary>The counts the run is summarised by, whether or not anything failed.</summary>
    internal static Dictionary<string, int> Summary(IEnumerable<Row> rows)
    {
        // Seeding every classification with zero keeps all six keys in the summary even when
        // nothing reached them.
        Dictionary<string, int> counts =
            Classifications.ToDictionary(name => name, _ => 0, StringComparer.Ordinal);

        // An outcome outside Classifications still gets its own key rather than throwing, because
        // GetValueOrDefault starts it at zero.
        foreach (Row row in rows)
            counts[row.Outcome] = counts.GetValueOrDefault(row.Outcome) + 1;

        return counts;
    }

    internal static async Task WriteAsync(string directory, IReadOnlyList<Row> rows, CancellationToken ct)
    {
        // Written into the file so readers of endpoint_coverage.json can tell the row shape; bump
        // it when Row's fields change.
        const int LedgerSchemaVersion = 1;
        // SnakeCaseLower turns Row's properties into keys such as path_template and http_status,
        // so renaming a property renames a key in the written file.
        string json = JsonSerializer.Serialize(
            new { SchemaVersion = LedgerSchemaVersion, Rows = rows }, JsonOptions);
        // Overwrites any existing ledger in the directory rather than appending.
        await File.WriteAllTextAsync(Path.Join(directory, "endpoint_coverage.json"), json, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Outcome is expected to be one of the Classifications strings; Summary counts rows by it.
    /// </summary>
    internal sealed record Row(string Area, string Method, string PathTemplate,
        int? NamespaceIndex, string Outcome, int? HttpStatus, int Attempts,
        long TotalMs, long ResponseBytes, int Pages, string? ErrorBody,
        string? Site = null);
}
