namespace TeldeVia.Core.Services.ArtifactIntake;

using TeldeVia.Core.Models.ArtifactIntake;

/// <summary>
/// Describes which artifacts a scan type may accept through explicit intake.
/// </summary>
public interface IArtifactIntakeProfile
{
    /// <summary>Scan type owning the intake profile.</summary>
    ScanType ScanType { get; }

    /// <summary>File extensions accepted when selected directly.</summary>
    IReadOnlySet<string> AllowedDirectFileExtensions { get; }

    /// <summary>File extensions accepted when imported recursively from a folder.</summary>
    IReadOnlySet<string> AllowedFolderFileExtensions { get; }

    /// <summary>Maximum accepted size (bytes) of a single artifact file.</summary>
    long MaxFileSizeBytes { get; }

    /// <summary>Reserved file name that describes expected artifacts.</summary>
    string ManifestFileName { get; }

    /// <summary>Whether individual file selection is a valid user journey.</summary>
    bool AllowDirectFileSelection { get; }

    /// <summary>Whether staging from a folder tree is a valid user journey.</summary>
    bool AllowFolderImport { get; }

    /// <summary>Whether an extension is allowed to pass as an opaque archive.</summary>
    bool IsOpaqueArchiveExtension(string extension);
}
