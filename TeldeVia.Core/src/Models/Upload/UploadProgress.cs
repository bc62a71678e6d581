/*
 * Describes one upload's phase, percent, file and retry state and formats it as a status line,
 * taking phase names from enum Description attributes.
 */
using System.ComponentModel;

namespace TeldeVia.Core.Models.Upload;

public static class EnumExtensions
{
    public static string GetDescription(this UploadPhase phase)
    {
        var field = phase.GetType().GetField(phase.ToString());
        // A value with no matching enum field, such as an undefined numeric value, and a field
        // without a Description both fall back to the enum name.
        if (field == null) return phase.ToString();

        var attribute = Attribute.GetCustomAttribute(
            field,
            typeof(DescriptionAttribute)
        ) as DescriptionAttribute;

        return attribute?.Description ?? phase.ToString();
    }
}

public class UploadProgress : ICloneable
{
    public UploadPhase Phase { get; set; }
    public double Progress { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
    public int CurrentRetryAttempt { get; set; }
    public int MaxRetryAttempts { get; set; }
    public string CurrentOperation { get; set; } = string.Empty;

    public string GetDetailedStatus()
    {
        var phaseDescription = Phase.GetDescription();
        var progress = $"{Progress:F0}%";
        var file = !string.IsNullOrEmpty(CurrentFile) ? $" - {CurrentFile}" : "";
        var retry = CurrentRetryAttempt > 0 ? $" (Retry {CurrentRetryAttempt}/{MaxRetryAttempts})" : "";
        return $"{phaseDescription} {progress}{file}{retry}";
    }

    // Implementation of ICloneable
    public object Clone()
    {
        return MemberwiseClone();
    }
}
