namespace TeldeVia.Core.Services.Orchestration;

using TeldeVia.Core.Models.DataReview;

/// <summary>
/// Scans folders for sensitive information.
/// </summary>
public interface IFolderScanOrchestrator
{ 
    /// <summary>
    /// Run folder scan and return the sensitive info results.
    /// </summary>
    /// <param name="root">Folder to scan.</param>
    /// <param name="options">Scan options used by orchestration.</param>
    /// <param name="ct">Cancellation token to stop the scan.</param>
    /// <returns>List of sensitive info results.</returns>
    Task<IReadOnlyList<SensitiveInfoResult>> ScanFolderAsync(string root, ScanOptions? options, CancellationToken ct = default);
}
