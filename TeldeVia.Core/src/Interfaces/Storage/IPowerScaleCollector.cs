/*
 * Contract for a PowerScale collection that reports progress as a plain double rather than as
 * staged ScanProgress.
 */
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Models.Storage;

namespace TeldeVia.Core.Interfaces.Storage;

public interface IPowerScaleCollector
{
    Task<TeldeVia.Core.Models.ScanResult> CollectAsync(
        PowerScaleOptions options,
        IProgress<double>? progress = null,
        CancellationToken ct = default);
}
