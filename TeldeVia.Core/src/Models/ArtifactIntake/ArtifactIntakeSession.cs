namespace TeldeVia.Core.Models.ArtifactIntake;

public enum ArtifactSourceKind
{
    /// <summary>
    /// Records whether the user picked one file or a whole folder.
    /// </summary>
    File,
    Folder
}

public enum ImportedArtifactKind
{
    File,
    Archive,
    FolderFile
}

public enum ScanType
{
    /// <summary>
    /// A scan that targets Oracle Automated Workload Repository (AWR) HTML reports.
    /// </summary>
    OracleAwr
}
