namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Progress information for FSA log collection over SSH.
/// </summary>
internal class FSASSHProgress
{
    public string Phase { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Set by the reporter; nothing here bounds it to 0-100.
    /// </summary>
    public int Percentage { get; set; }
    public int FilesProcessed { get; set; }
    /// <summary>
    /// Can be zero before the file list is known, so guard any ratio.
    /// </summary>
    public int TotalFiles { get; set; }
}
