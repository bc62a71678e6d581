using TeldeVia.Core.Models.DataReview;

namespace TeldeVia.Core.Interfaces;

/// <summary>
/// Scans a file for sensitive information.
/// </summary>
public interface ISensitiveInfoScanner
{
    /// <summary>
    /// Returns every finding for one file; the options decide what is looked for.
    /// </summary>
    Task<IReadOnlyList<SensitiveInfoResult>> ScanFileAsync(
        string filePath,
        ScanOptions options,
        CancellationToken ct = default);
}
