/*
 * Contract for a PowerMaxLive collection run that takes PowerMaxLiveOptions, may report staged
 * ScanProgress, is cancellable, and returns a ScanResult.
 */
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;

namespace TeldeVia.Core.Interfaces.Storage;

public interface IPowerMaxLiveCollector
{
    Task<TeldeVia.Core.Models.ScanResult> CollectAsync(
        PowerMaxLiveOptions options,
        IProgress<TeldeVia.Core.Models.ScanProgress>? scanProgress = null,
        CancellationToken ct = default);
}
