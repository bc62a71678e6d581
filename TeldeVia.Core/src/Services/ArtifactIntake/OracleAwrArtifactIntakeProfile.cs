namespace TeldeVia.Core.Services.ArtifactIntake;

using TeldeVia.Core.Models.ArtifactIntake;

/// <summary>
/// Oracle AWR reports as the database writes them (HTML or text), picked one by one or found in a
/// folder; a zip of reports passes unopened when picked directly.
/// </summary>
public sealed class OracleAwrArtifactIntakeProfile : IArtifactIntakeProfile
{
    public ScanType ScanType => ScanType.OracleAwr;

    public IReadOnlySet<string> AllowedDirectFileExtensions { get; } =
        new HashSet<string>([".html", ".htm", ".txt", ".zip"], StringComparer.OrdinalIgnoreCase);

    public IReadOnlySet<string> AllowedFolderFileExtensions { get; } =
        new HashSet<string>([".html", ".htm", ".txt"], StringComparer.OrdinalIgnoreCase);

    public long MaxFileSizeBytes => 512L * 1024 * 1024;

    public string ManifestFileName => "import-manifest.json";

    public bool AllowDirectFileSelection => true;

    public bool AllowFolderImport => true;

    public bool IsOpaqueArchiveExtension(string extension) =>
        string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase);
}
