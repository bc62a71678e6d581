namespace TeldeVia.Core.Services.ArtifactIntake;

using TeldeVia.Core.Models.ArtifactIntake;

/// <summary>
/// Validates an artifact file before intake.
/// </summary>
public interface IArtifactValidator
{
    /// <summary>Whether this validator handles the given scan type and extension.</summary>
    bool CanValidate(ScanType scanType, string extension);

    /// <summary>Validates the file referenced by an absolute path.</summary>
    ValueTask<ArtifactValidationResult> ValidateAsync(string path, CancellationToken ct = default);
}
