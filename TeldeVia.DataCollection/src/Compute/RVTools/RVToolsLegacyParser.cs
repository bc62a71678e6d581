using System.Text.Json;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Compute;
using TeldeVia.DataCollection.Workbooks;

namespace TeldeVia.DataCollection.Compute.RVTools;

/// <summary>
/// The parsing entry point of the RVTools collector: it delegates to
/// <see cref="RVToolsWorkbookParser"/> and applies the parsed metadata to a scan result.
/// </summary>
internal static class RVToolsLegacyParser
{
    /// <summary>
    /// Parses the workbook under the V1 JSON contract, writing the JSON and, when a stream is
    /// given, the cell ledger.
    /// </summary>
    public static Task<RVToolsMetadata> ParseAsync(string xlsxPath, Stream jsonOut,
        ILogger<RVToolsCollector> log, CancellationToken ct,
        IProgress<double>? progress = null, Stream? ledgerOut = null)
    {
        // The null argument and the V1 contract are fixed, so this entry point always produces the
        // V1 JSON layout.
        return RVToolsWorkbookParser.ParseAsync(xlsxPath, jsonOut, log, ct, progress, ledgerOut,
            null, RVToolsJsonContract.V1);
    }

    /// <summary>
    /// Copies the scan details and device fields of the parsed metadata onto the scan result and
    /// logs the inventory counts.
    /// </summary>
    public static void FillMetadata(RVToolsMetadata meta, ScanResult result, string filename,
        ILogger<RVToolsCollector> log, CancellationToken ct)
    {
        // Cancellation is checked only before the copy; once started, the fields are applied in
        // full.
        ct.ThrowIfCancellationRequested();
        try
        {
            result.ScanDetails = meta.ScanDetails;
            result.Device = meta.Device;
            result.DeviceModel = meta.DeviceModel;
            result.DeviceVersion = meta.DeviceVersion;
            log.LogInformation(
                $"Found {meta.VirtualMachineCount} virtual machines, {meta.HostCount} ESX hosts, {meta.ClusterCount} clusters");
            log.LogInformation("Metadata extraction completed for " + filename);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Failed to apply metadata to scan result");
        }
    }
}
