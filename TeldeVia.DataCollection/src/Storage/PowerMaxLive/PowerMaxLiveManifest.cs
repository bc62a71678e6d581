using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;
using File = System.IO.File;

/// <summary>
/// The scan manifest, written as manifest.json: what was asked of which Unisphere, what it
/// answered, each array read and every gap.
/// </summary>
internal sealed class PowerMaxLiveManifest
{
    /// <summary>Snake-case keys, as in powermax_live_access_preflight.json.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true };

    public string ScanType { get; set; } = string.Empty;

    public string ScanDescription => PowerMaxLiveConstants.Describe(ScanType);

    public string Host { get; set; } = string.Empty;

    public int Port { get; set; }

    public string Username { get; set; } = string.Empty;

    public DateTimeOffset StartedUtc { get; set; }

    public DateTimeOffset? FinishedUtc { get; set; }

    public double? DurationSeconds => FinishedUtc is { } finished ? (finished - StartedUtc).TotalSeconds : null;

    public string? Outcome { get; set; }

    public string? UnisphereVersion { get; set; }

    public string? UnisphereRelease { get; set; }

    public IReadOnlyList<string> SupportedApiVersions { get; set; } = [];

    public string? ApiVersion { get; set; }

    public string? ApiVersionSource { get; set; }

    /// <summary>Each API version the array list was asked at, with its answer.</summary>
    public List<string> ApiVersionAttempts { get; set; } = [];

    public int RequestCount { get; set; }

    public int AnsweredAtLowerApiVersion { get; set; }

    /// <summary>The requests whose saved answer was redacted.</summary>
    public IReadOnlyList<string> RedactedAnswers { get; set; } = [];

    public List<ArrayEntry> Arrays { get; set; } = [];

    public List<PowerMaxLiveAccessPreflight.Gap> Gaps { get; set; } = [];

    internal Task WriteAsync(string directory, CancellationToken ct) =>
        File.WriteAllTextAsync(Path.Join(directory, "manifest.json"), JsonSerializer.Serialize(this, JsonOptions), ct);

    /// <summary>Whether any performance sample of the array was read.</summary>
    internal static bool HasPerformanceRows(ArrayEntry entry) => entry.Performance.Any(category => category.Rows > 0);

    /// <summary>Unisphere's epoch milliseconds as a time; null for none.</summary>
    internal static DateTimeOffset? FromEpochMs(long? milliseconds) =>
        milliseconds is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;

    internal sealed class ArrayEntry
    {
        public string SymmetrixId { get; set; } = string.Empty;

        public bool? Local { get; set; }

        public string? Model { get; set; }

        public string? Microcode { get; set; }

        public bool? RegisteredForDiagnostic { get; set; }

        public DateTimeOffset? FirstAvailableUtc { get; set; }

        public DateTimeOffset? LastAvailableUtc { get; set; }

        public DateTimeOffset? WindowStartUtc { get; set; }

        public DateTimeOffset? WindowEndUtc { get; set; }

        public IReadOnlyList<string> SrpIds { get; set; } = [];

        public IReadOnlyList<PowerMaxLiveConfigurationCollector.AreaSummary> Configuration { get; set; } = [];

        public IReadOnlyList<PowerMaxLivePerformanceCollector.CategorySummary> Performance { get; set; } = [];
    }
}
