using TeldeVia.Core.Scanning;

namespace TeldeVia.Core.Interfaces.File;

/// <summary>
/// Unified configuration options for file assessment operations
/// </summary>
public class FileAssessmentOptions
{
    /// <summary>
    /// Scanning mode determining assessment scope and detail level
    /// </summary>
    public ScanMode ScanMode { get; set; }

    /// <summary>
    /// Include detailed owner and group information
    /// </summary>
    public bool IncludeOwnerInfo { get; set; } = false;

    /// <summary>
    /// Enable database logging of assessment progress
    /// </summary>
    public bool EnableDatabaseLogging { get; set; } = true;

    /// <summary>
    /// Progress reporting interval (files processed between updates)
    /// </summary>
    public int ProgressInterval { get; set; } = 1000;

    /// <summary>
    /// Enable verbose logging for detailed operation tracking
    /// </summary>
    public bool Verbose { get; set; } = false;

    /// <summary>
    /// Maximum depth for recursive operations
    /// </summary>
    public int? MaxDepth { get; set; }

    /// <summary>
    /// File extensions to include (empty = all extensions)
    /// </summary>
    public string[]? IncludeExtensions { get; set; }

    /// <summary>
    /// File extensions to exclude from assessment
    /// </summary>
    public string[]? ExcludeExtensions { get; set; }
}
