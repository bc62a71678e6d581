namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Kind of artifact found in a review set.
/// </summary>
public enum ReviewArtifactKind
{
    /// <summary>
    /// Numeric values are explicit, so keep them stable if they are persisted.
    /// </summary>
    Text = 0,
    DuckDb = 1,
    OtherDatabase = 2,
    DatabaseSidecar = 3,
}
