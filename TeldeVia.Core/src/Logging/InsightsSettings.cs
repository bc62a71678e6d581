using System.Text.Json.Serialization;

namespace TeldeVia.Core.Logging;

/// <summary>
/// Settings for whether to send logs to Seq.
/// Controls the actual Seq log transmission.
/// </summary>
public class InsightsSettings
{
    /// <summary>
    /// Enables or disables sending logs to Seq.
    /// </summary>
    public bool LogToSeq { get; set; }

    /// <summary>
    /// Controls whether log sharing is enabled on WPF startup.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Null values are left out when serialised, so saving settings does not write empty URL or key
    /// fields.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SeqUrl { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ApiKey { get; set; }          // Seq ingestion API key
}
