namespace TeldeVia.Core.Models;

/// <summary>
/// Limits for File System Analytics collection in a scan.
/// </summary>
public class FsaScanOptions
{
    /// <summary>Collect more than the newest published FSA job.</summary>
    public bool AllowFsaBeyondLatest { get; set; }

    /// <summary>Most result pages and histograms collected per job; null for no limit.</summary>
    public int? MaxStatsPerJob { get; set; }

    /// <summary>Most jobs collected when more than the newest is allowed; null for the module's default.</summary>
    public int? MaxJobsPerCollection { get; set; }
}
