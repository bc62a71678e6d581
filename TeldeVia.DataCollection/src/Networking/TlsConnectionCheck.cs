using System.Text.Json;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Networking;

namespace TeldeVia.DataCollection.Networking;
using File = System.IO.File;

/// <summary>
/// The TLS connection check a collector runs before it signs in: its default limits, its log line
/// and the evidence file it leaves in the scan folder.
/// </summary>
internal static class TlsConnectionCheck
{
    private static readonly JsonSerializerOptions EvidenceJson = new() { WriteIndented = true };

    /// <summary>Ten seconds for each step and thirty for the whole check, against the given path.</summary>
    internal static TlsCheckOptions DefaultOptions(string probePath) =>
        new(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), probePath);

    internal static void Log(ILogger logger, string module, TlsCheckReport report) =>
        logger.LogWarning(
            "{Module}: TLS connection check. Host={Host} Port={Port} Finding={Finding} Failure={Failure} Action={Action} CorrelationId={CorrelationId} ElapsedMs={ElapsedMs}",
            module, HostLogText.Describe(report.Host), report.Port, report.Finding, report.Failure, report.Action,
            report.CorrelationId, report.ElapsedMs);

    /// <summary>Writes the report as tls_check_&lt;module&gt;.json; a failure to write is only logged.</summary>
    internal static void TryWriteEvidence(ILogger logger, string module, string directory, TlsCheckReport report)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, $"tls_check_{module.ToLowerInvariant()}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(report, EvidenceJson));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            logger.LogWarning("{Module}: Could not write the TLS check evidence: {Failure}", module, ex.GetType().Name);
        }
    }
}
