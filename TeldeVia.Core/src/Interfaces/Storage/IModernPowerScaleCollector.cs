/*
 * Contract for a PowerScale collection that takes options, a scan id and an output directory, and
 * returns PowerScaleCollectionResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TeldeVia.Core.Interfaces.Storage;

public interface IModernPowerScaleCollector
{
    Task<PowerScaleCollectionResult> CollectAsync(
        PowerScaleCollectionOptions options,
        string scanId,
        string outputDirectory,
        CancellationToken cancellationToken = default);
}
