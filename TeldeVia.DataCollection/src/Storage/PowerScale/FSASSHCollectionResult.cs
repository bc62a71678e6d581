namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Result of collecting FSA logs over SSH.
/// </summary>
internal class FSASSHCollectionResult
{
    /// <summary>
    /// Carries no message of its own; ErrorMessage describes a failure.
    /// </summary>
    public bool IsSuccessful { get; set; }
    public int FilesCollected { get; set; }
    /// <summary>
    /// Paired with FilesCollected, so a partial copy shows as fewer collected than total.
    /// </summary>
    public int TotalFiles { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Operator-facing notes that do not change <see cref="IsSuccessful"/>.
    /// </summary>
    public IReadOnlyList<string> UserWarnings { get; set; } = Array.Empty<string>();
}
