using System.Text;
using System.Text.Json;

namespace TeldeVia.Core.Diagnostics;

/// <summary>
/// Records every endpoint a collector hit, in order, with URL, HTTP status,
/// response size, elapsed milliseconds, and an error reason if the
/// call failed. Written as a JSON sidecar to <c>&lt;dir&gt;/rest_&lt;ResourceType&gt;_&lt;ResourceId&gt;.manifest.json</c>.
/// </summary>
public sealed record ManifestEntry
{
    public string utc { get; init; } = DateTime.UtcNow.ToString("o");
    public string method { get; init; } = "GET";
    public string url { get; init; } = "";
    public string? file { get; init; }
    public int attempts { get; init; }
    public long elapsed_ms { get; init; }
    public int? status { get; init; }
    public bool success { get; init; }
    public bool benign { get; init; }
    public long? bytes { get; init; }
    public string? error { get; init; }
    public string? category { get; init; }
    public string? error_code { get; init; }
    public string? error_target { get; init; }
    public string? error_message { get; init; }
    public int? timeout_ms { get; init; }
    public long? gate_queue_ms { get; init; }
}

public sealed class RestManifest
{
    /// <summary>
    /// Concurrent queue so collectors on parallel tasks can Add while keeping arrival order.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<ManifestEntry> _entries = new();

    // (fromFile, toFile, urlMatches): rewrites an entry's recorded output file name
    // when the entry was persisted under a different name than the one it was recorded under.
    private readonly System.Collections.Concurrent.ConcurrentQueue<(string FromFile, string ToFile, Func<string, bool> UrlMatches)> _fileRemaps = new();

    public string ResourceType { get; }
    public string ResourceId { get; }
    public string? ResourceName { get; }
    public string DirectoryPath { get; }
    public DateTime StartedUtc { get; } = DateTime.UtcNow;

    public RestManifest(string directoryPath, string resourceType, string resourceId, string? resourceName = null)
    {
        DirectoryPath = directoryPath;
        ResourceType = resourceType;
        ResourceId = resourceId;
        ResourceName = resourceName;
    }

    public void Add(ManifestEntry entry) => _entries.Enqueue(entry);

    /// <summary>
    /// Registers a rule that rewrites any recorded entry whose File equals
    /// <paramref name="fromFile"/> and whose URL satisfies <paramref name="urlMatches"/>
    /// to instead record File = <paramref name="toFile"/>. Flush applies the first
    /// matching registered rule to each entry of a snapshot of the entries.
    /// </summary>
    public void RemapFile(string fromFile, string toFile, Func<string, bool> urlMatches)
    {
        _fileRemaps.Enqueue((fromFile, toFile, urlMatches));
    }

    private ManifestEntry ApplyFileRemap(ManifestEntry entry)
    {
        // Rules are tried in registration order and only the first match applies, so register
        // narrower URL predicates first.
        foreach (var (fromFile, toFile, urlMatches) in _fileRemaps)
        {
            if (string.Equals(entry.file, fromFile, StringComparison.Ordinal) && urlMatches(entry.url))
            {
                return entry with { file = toFile };
            }
        }
        return entry;
    }

    public async Task FlushAsync()
    {
        // Remaps are applied to a snapshot at flush time, so a rule registered after an entry was
        // added still rewrites it; stored entries are left unchanged.
        var entryArray = _entries.Select(ApplyFileRemap).ToArray();
        var payload = new
        {
            resource_type = ResourceType,
            resource_id = ResourceId,
            resource_name = ResourceName,
            started_utc = StartedUtc.ToString("o"),
            finished_utc = DateTime.UtcNow.ToString("o"),
            call_count = entryArray.Length,
            entries = entryArray
        };

        Directory.CreateDirectory(DirectoryPath);
        // ResourceId may hold path separators or other characters invalid in file names;
        // ResourceType is used unsanitized.
        var safe = Sanitize(ResourceId);
        var path = Path.Combine(DirectoryPath, $"rest_{ResourceType}_{safe}.manifest.json");
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(path, json, new UTF8Encoding(false));
    }

    /// <summary>
    /// Example: "a/b:c" becomes "a_b_c" on platforms where '/' and ':' are invalid file-name
    /// characters.
    /// </summary>
    private static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s);
        foreach (var c in invalid)
        {
            sb.Replace(c, '_');
        }
        return sb.ToString();
    }
}
