namespace TeldeVia.Core.Services.ArtifactIntake;

using TeldeVia.Core.Models.ArtifactIntake;

/// <summary>
/// Validates and stages already archived ingestion artifacts before upload.
/// </summary>
public interface IArtifactIntakeService
{
    /// <summary>
    /// Classifies, validates and stages explicitly selected artifacts or scan folders.
    /// </summary>
    Task<ArtifactIntakeResult> StageArtifactsAsync(ArtifactIntakeRequest request,
                                                   CancellationToken ct = default);
}
