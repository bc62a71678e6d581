namespace TeldeVia.Core.Models;

/// <summary>
/// Represents scan progress information with the current module, target, and stage.
/// </summary>
/// <param name="Module">The name of the scan module (e.g., "Isilon", "PowerPath", "TimeFinder").</param>
/// <param name="Target">The target being processed (e.g., host, device ID, or file path).</param>
/// <param name="Stage">The current stage of the scan for this target.</param>
/// <param name="Message">Optional descriptive message about the current progress.</param>
public sealed record ScanProgress(
    string Module,
    string Target,
    ScanStage Stage,
    string? Message = null);
