/*
 * Contract for an ECS collection run that takes EcsOptions, can report staged ScanProgress, and
 * returns a ScanResult.
 */
using TeldeVia.Core.Models.Storage;
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Models;

namespace TeldeVia.Core.Interfaces.Storage;

public interface IEcsCollector
{
    Task<TeldeVia.Core.Models.ScanResult> CollectAsync(
        EcsOptions options,
        IProgress<TeldeVia.Core.Models.ScanProgress>? scanProgress = null,
        CancellationToken ct = default);
}
