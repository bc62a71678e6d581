using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Security;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;
using File = System.IO.File;

/// <summary>
/// One line per request that left the process, written to requests.log in the given
/// folder, so a fast run and a slow one can be compared.
/// </summary>
internal sealed partial class PowerMaxLiveRequestLog(ILogger? logger = null)
{
    private readonly List<Entry> _entries = [];
    private readonly Lock _gate = new();

    // Error text is redacted and cut to this length before it is kept.
    internal const int MaxErrorLength = 500;

    // Path segments that belong to the REST API rather than to a site's objects; these are
    // logged in full.
    private static readonly HashSet<string> ApiWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "univmax", "restapi", "version", "common", "Iterator", "page", "performance", "keys", "metrics", "help", "All",
        "registrationdetails", "system", "symmetrix", "sloprovisioning", "replication", "srp", "storagegroup", "host",
        "hostgroup", "initiator", "maskingview", "portgroup", "volume", "director", "port", "rdf_group", "Array",
        "StorageGroup", "FEDirector", "FEPort", "SRP"
    };

    public IReadOnlyList<Entry> Entries
    {
        get
        {
            using var scope = _gate.EnterScope();
            // A copy is returned so callers can enumerate while other threads keep adding.
            return [.. _entries];
        }
    }

    public int FailedCount
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _entries.Count(entry => !entry.Succeeded);
        }
    }

    public void Add(string method, string path, string outcome, TimeSpan duration, long? bytes = null,
        int attempt = 1, string? error = null)
    {
        // Redaction runs outside the lock, so a slow regex pass never blocks other requests.
        var entry = new Entry(DateTimeOffset.UtcNow, method, path, outcome, duration, bytes, attempt, SafeError(error));
        using (_gate.EnterScope())
        {
            _entries.Add(entry);
        }

        if (PowerMaxLiveConstants.VerboseSeqLogging && logger != null)
        {
            logger.LogInformation(
                "PowerMax Live request: {Method} {RequestPath} {Outcome} in {DurationMs:F0}ms, {Bytes} bytes, try {Attempt}{ErrorText}",
                method, SeqPath(path), outcome, duration.TotalMilliseconds, bytes ?? 0, attempt,
                entry.Error is null ? string.Empty : ", error: " + entry.Error);
        }
    }

    /// <summary>
    /// Shortens every path segment that is neither an API word nor a number to its first
    /// four characters, so object names stay out of the Seq log; the query string is kept.
    /// </summary>
    internal static string SeqPath(string path)
    {
        var query = path.IndexOf('?', StringComparison.Ordinal);
        var subject = query < 0 ? path : path[..query];
        // Example:
        // "/univmax/restapi/100/sloprovisioning/symmetrix/000123/storagegroup/Production_SG" keeps
        // every part but the last, which becomes "Prod..". Segments of four characters or fewer
        // always pass through.
        var kept = string.Join('/', subject.Split('/')
            .Select(segment => segment.Length > 4 && !ApiWords.Contains(segment) && !segment.All(char.IsAsciiDigit)
                ? segment[..4] + ".." : segment));
        return query < 0 ? kept : kept + path[query..];
    }

    // A server's error response body can echo request headers back verbatim, and Unisphere
    // does, so error text is redacted before it is kept.
    internal static string? SafeError(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Redaction comes before line joining so header patterns that end at a line break still
        // see it.
        var redacted = Redact(text);
        var trimmed = string.Join(' ', redacted.Split(['\r', '\n', '\t'],
            StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Double quotes become single ones because requests.log wraps the error in double quotes.
        return StringUtilities.Truncate(trimmed.Replace('"', '\''), MaxErrorLength, "...");
    }

    // JSON text is redacted per string value: the general redactor's full-name pattern would
    // otherwise match across a quoted key, its colon and the quote that opens its value.
    internal static string Redact(string text) => IsJsonDocument(text)
        ? RedactJsonStrings(text)
        : RedactText(text);

    // Echoed request headers keep their own framing, so authorization and cookie values are
    // cleared after the general redactor has run.
    private static string RedactText(string text)
    {
        // The general redactor runs first; the JSON header pattern then clears what it left
        // between the quotes.
        var matched = JsonHeaderValue().Replace(SensitiveDataRedactor.Redact(text), "$1[REDACTED]$2");
        return PlainCookieHeader().Replace(matched, "$1[REDACTED]");
    }

    // A response made of nothing but a quoted scalar can deserialize as a string; the whole
    // document still goes through the general redactor then.
    internal static bool StartsLikeJson(string text)
    {
        // An empty or all-whitespace text is not JSON and goes to the plain redactor.
        foreach (var character in text)
        {
            if (!char.IsWhiteSpace(character))
            {
                return character is '[' or '{';
            }
        }
        return false;
    }

    private static bool IsJsonDocument(string text)
    {
        if (!StartsLikeJson(text))
        {
            return false;
        }
        try
        {
            // A full parse is required because RedactJsonStrings relies on the string-token regex
            // seeing well-formed literals.
            using var document = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string RedactJsonStrings(string json)
    {
        // Holds the most recent key; a value is judged by the key just before it, so strings
        // inside an array take the array's key.
        string? key = null;
        return JsonStringToken().Replace(json, match =>
        {
            string value;
            try
            {
                value = JsonSerializer.Deserialize<string>(match.Value) ?? string.Empty;
            }
            catch (JsonException)
            {
                // A literal that will not decode is left as it was rather than failing the whole
                // error text.
                return match.Value;
            }
            var after = match.Index + match.Length;
            while (after < json.Length && char.IsWhiteSpace(json[after]))
            {
                after++;
            }
            // A string is a key only when the next non-space character is a colon.
            var isKey = after < json.Length && json[after] == ':';
            if (isKey)
            {
                key = value;
            }
            var redacted = !isKey && key is not null && CredentialKey().IsMatch(key)
                ? "[REDACTED]"
                : Redact(value);
            // Unchanged values keep their original escaping; only changed ones are re-serialized.
            return string.Equals(redacted, value, StringComparison.Ordinal)
                ? match.Value
                : JsonSerializer.Serialize(redacted);
        });
    }

    // One JSON string literal, escapes included.
    [GeneratedRegex(@"""(?:[^""\\]|\\.)*""")]
    private static partial Regex JsonStringToken();

    // Exact key names whose string value is redacted whole.
    [GeneratedRegex(@"(?i)^(?:(?:proxy-)?authorization|(?:set-)?cookie|pass(?:word|wd)?|pwd|secret|client_?secret|api_?key|(?:access_|refresh_|auth_|csrf_)?token|session_?id|sessid)$")]
    private static partial Regex CredentialKey();

    // An authorization or cookie header inside JSON text keeps its key and quotes; only the
    // value between them is replaced.
    [GeneratedRegex(@"(?i)(""(?:proxy-)?authorization""\s*:\s*""|""(?:set-)?cookie""\s*:\s*"")(?:[^""\\]|\\.)*("")")]
    private static partial Regex JsonHeaderValue();

    // A plain echoed header line, value through its own line end.
    [GeneratedRegex(@"(?i)(\b(?:set-)?cookie\s*:\s*)(?:\\""[^""\r\n]*?\\""|(?<==)""[^""\r\n]*""|[^""\\\r\n]|\\(?!""))+")]
    private static partial Regex PlainCookieHeader();

    public async Task WriteAsync(string directory, CancellationToken ct)
    {
        var builder = new StringBuilder();
        // Entries takes a snapshot, so the file reflects requests made up to this point only.
        foreach (var (at, method, path, outcome, duration, bytes, attempt, error) in Entries)
        {
            builder.Append(CultureInfo.InvariantCulture, $"{at:yyyy-MM-ddTHH:mm:ss.fffZ} {method} {path} {outcome} {duration.TotalMilliseconds:F0}ms");
            if (bytes is { } size)
            {
                builder.Append(CultureInfo.InvariantCulture, $" {size}B");
            }
            builder.Append(CultureInfo.InvariantCulture, $" try {attempt}");
            if (error is not null)
            {
                builder.Append(CultureInfo.InvariantCulture, $" error \"{error}\"");
            }
            builder.Append('\n');
        }
        await File.WriteAllTextAsync(Path.Join(directory, "requests.log"), builder.ToString(), ct)
            .ConfigureAwait(false);
    }

    internal sealed record Entry(DateTimeOffset At, string Method, string Path, string Outcome, TimeSpan Duration,
        long? Bytes = null, int Attempt = 1, string? Error = null)
    {
        /// <summary>
        /// Only three-character outcomes of the form 2xx count as success; any text outcome, such
        /// as a timeout, counts as a failure.
        /// </summary>
        public bool Succeeded => Outcome.Length == 3 && Outcome[0] == '2' && char.IsAsciiDigit(Outcome[1]);
    }
}
