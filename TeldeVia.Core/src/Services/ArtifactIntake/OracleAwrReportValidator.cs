namespace TeldeVia.Core.Services.ArtifactIntake;

using TeldeVia.Core.Models.ArtifactIntake;

/// <summary>
/// Accepts a file whose beginning reads as an AWR report: the report heading "WORKLOAD REPOSITORY
/// report" (text) or the "AWR Report for DB" title (HTML).
/// </summary>
public sealed class OracleAwrReportValidator : IArtifactValidator
{
    private const int HeadLength = 64 * 1024;

    private static readonly string[] Markers = ["WORKLOAD REPOSITORY report", "AWR Report for DB"];

    public bool CanValidate(ScanType scanType, string extension) =>
        scanType == ScanType.OracleAwr
        && (extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase));

    public async ValueTask<ArtifactValidationResult> ValidateAsync(string path, CancellationToken ct = default)
    {
        using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
        var buffer = new char[HeadLength];
        int read = await reader.ReadBlockAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
        var head = new string(buffer, 0, read);

        return Markers.Any(marker => head.Contains(marker, StringComparison.OrdinalIgnoreCase))
            ? ArtifactValidationResult.Valid
            : ArtifactValidationResult.Invalid("Not an Oracle AWR report.");
    }
}
