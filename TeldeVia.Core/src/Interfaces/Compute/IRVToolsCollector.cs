using System.Threading.Tasks;
using System.Threading;
using TeldeVia.Core.Models.Compute;

namespace TeldeVia.Core.Interfaces.Compute;

/// <summary>
/// Contract for executing an RVTools collection job natively on Windows.
/// </summary>
public interface IRVToolsCollector
{
    /// <summary>
    /// Runs an RVTools collection with the provided options.
    /// </summary>
    /// <param name="options">RVTools execution options.</param>
    /// <param name="progress">Reports progress.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<TeldeVia.Core.Models.ScanResult> CollectAsync(
        RVToolsOptions options,
        IProgress<double>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Overload that surfaces staged progress so the UI can show meaningful status.
    /// </summary>
    Task<TeldeVia.Core.Models.ScanResult> CollectAsync(
        RVToolsOptions options,
        IProgress<TeldeVia.Core.Models.ScanProgress>? progress = null,
        IProgress<double>? simpleProgress = null,
        CancellationToken ct = default);
}
