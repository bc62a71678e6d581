namespace TeldeVia.Core.Models.ArtifactIntake;

/// <summary>One file or folder the user picked for intake.</summary>
public sealed record ArtifactSource(ArtifactSourceKind Kind, string Path);

public sealed record ArtifactIntakeRequest(ScanType ScanType, string WorkingDirectory, IReadOnlyList<ArtifactSource> Sources);

/// <summary>A file accepted and copied into the working directory.</summary>
public sealed record ImportedArtifact(ImportedArtifactKind Kind, string SourcePath, string StagedPath);

/// <summary>A file left out of the intake, with the reason shown to the user.</summary>
public sealed record SkippedArtifact(string SourcePath, string? RelativeSourcePath, string Reason);

public sealed record ArtifactIntakeResult(
    IReadOnlyList<ImportedArtifact> ImportedArtifacts,
    IReadOnlyList<SkippedArtifact> SkippedArtifacts,
    string? ManifestPath)
{
    public bool HasWarnings => SkippedArtifacts.Count > 0;
}

/// <summary>Whether a file is an artifact of the scan type; Reason says why it is not.</summary>
public sealed record ArtifactValidationResult(bool IsValid, string? Reason = null)
{
    public static ArtifactValidationResult Valid { get; } = new(true);

    public static ArtifactValidationResult Invalid(string reason) => new(false, reason);
}
