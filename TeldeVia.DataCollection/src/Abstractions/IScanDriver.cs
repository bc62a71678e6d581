/*
 * Declares the contract for a scan driver: start from untyped options, report progress, observe
 * cancellation.
 */
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Abstractions;

public interface IScanDriver
{
    Task<ScanResult> StartAsync(object options, IProgress<ScanProgress> scanProgress, CancellationToken ct);
}
