using System.IO;
using System.Text.Json;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Best-effort peek at InsightsSettings.json so the logging pipeline can learn
/// "the user opted out of Seq" without taking the SettingsStore/Keyring chain.
/// A failed read is a distinct state, never a silent opt-out.
/// </summary>
internal static class SeqSettingsFile
{
    /// <summary>True only when the file exists and parses.</summary>
    public static bool TryLoad(string logDirectory, out InsightsSettings? settings)
    {
        // Missing and Unreadable both give false. Callers that need the difference should use
        // Load.
        return Load(logDirectory, out settings) == SeqSettingsFileState.Loaded;
    }

    public static SeqSettingsFileState Load(string logDirectory, out InsightsSettings? settings)
    {
        settings = null;
        string path = Path.Combine(logDirectory, "InsightsSettings.json");

        try
        {
            string json = File.ReadAllText(path);
            // JSON "null" yields null settings and still counts as Loaded.
            settings = JsonSerializer.Deserialize<InsightsSettings>(json);
            return SeqSettingsFileState.Loaded;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file or folder counts as Missing.
            return SeqSettingsFileState.Missing;
        }
        catch
        {
            // Any other failure, such as bad JSON or denied access, is Unreadable, so it is never
            // taken as an opt-out.
            return SeqSettingsFileState.Unreadable;
        }
    }

    [Obsolete("Use TryLoad(string, out InsightsSettings?) overload")]
    public static bool TryLoad(string logDirectory, out bool enabled)
    {
        enabled = false;
        if (TryLoad(logDirectory, out InsightsSettings? settings))
        {
            // Either flag turns Seq on. Null settings give false with a true return.
            enabled = settings?.LogToSeq == true || (settings?.Enabled ?? false);
            return true;
        }
        return false;
    }
}
