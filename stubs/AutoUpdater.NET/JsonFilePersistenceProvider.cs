// Stand-in for the AutoUpdater.NET package (AutoUpdaterDotNET), written from the calls of
// TeldeVia's WPF program, because the package is not served here.
using System.IO;
using System.Text.Json;

namespace AutoUpdaterDotNET;

/// <summary>Keeps the skipped version and the remind-later time in a JSON file.</summary>
public class JsonFilePersistenceProvider : IPersistenceProvider
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public JsonFilePersistenceProvider(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = filePath;
    }

    public Version? GetSkippedVersion() =>
        Version.TryParse(Read().SkippedVersion, out var version) ? version : null;

    public DateTime? GetRemindLater() => Read().RemindLaterAt;

    public void SetSkippedVersion(Version? version) => Write(Read() with { SkippedVersion = version?.ToString() });

    public void SetRemindLater(DateTime? remindLaterAt) => Write(Read() with { RemindLaterAt = remindLaterAt });

    private Settings Read()
    {
        if (!File.Exists(_filePath))
        {
            return new Settings(null, null);
        }

        return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_filePath)) ?? new Settings(null, null);
    }

    private void Write(Settings settings)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    private sealed record Settings(string? SkippedVersion, DateTime? RemindLaterAt);
}
