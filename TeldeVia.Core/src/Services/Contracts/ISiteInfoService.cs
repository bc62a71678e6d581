namespace TeldeVia.Core.Services.Contracts;

using TeldeVia.Core.Models;

/// <summary>
/// Provides persistence operations for optional site metadata.
/// </summary>
public interface ISiteInfoService
{
    /// <summary>
    /// Loads the site configuration.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The loaded configuration.</returns>
    Task<SiteConfiguration> LoadConfigurationAsync(CancellationToken ct = default);

    /// <summary>
    /// Persists the provided site configuration.
    /// </summary>
    /// <param name="config">Configuration to persist.</param>
    /// <param name="ct">Cancellation token.</param>
    Task SaveConfigurationAsync(SiteConfiguration config, CancellationToken ct = default);

    /// <summary>
    /// Writes the scan result summary.
    /// </summary>
    /// <param name="scanResult">Scan result summary to write.</param>
    /// <param name="ct">Cancellation token.</param>
    Task SaveScanResultAsync(ScanResult scanResult, CancellationToken ct = default);

    /// <summary>
    /// Writes scan data for the given request.
    /// </summary>
    /// <param name="request">Scan data write request.</param>
    /// <param name="ct">Cancellation token.</param>
    Task SaveScanDataAsync(ScanDataRequest request, CancellationToken ct = default);
}
