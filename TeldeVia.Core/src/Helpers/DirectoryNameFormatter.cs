namespace TeldeVia.Core.Helpers;

public class DirectoryNameFormatter
{
    /// <summary>
    /// Formats a safe directory name with maximum length constraint.
    /// </summary>
    /// <param name="timestamp">Timestamp for scan ordering</param>
    /// <param name="scanType">Type of scan (e.g., Meld, DAP)</param>
    /// <param name="oppID">Opportunity ID</param>
    /// <param name="siteName">Site name</param>
    /// <param name="projectName">Project name</param>
    /// <param name="maxLength">Maximum allowed directory name length (default: 255)</param>
    /// <returns>Sanitized directory name</returns>
    public static string FormatDirectoryName(
        string timestamp,
        string scanType,
        string oppID,
        string siteName,
        string projectName,
        int maxLength = 255)
    {
        // The timestamp is used as given, without sanitising. Only the four text parts pass
        // through StringSanitizer.
        string sanitizedScanType = StringSanitizer.SanitizeForDirectory(scanType, "ScanType");
        string sanitizedOppID = StringSanitizer.SanitizeForDirectory(oppID, "OppID");
        string sanitizedSiteName = StringSanitizer.SanitizeForDirectory(siteName, "SiteName");
        string sanitizedProjectName = StringSanitizer.SanitizeForDirectory(projectName, "ProjectName");

        string directoryName = $"{timestamp}_{sanitizedScanType}_{sanitizedOppID}_{sanitizedSiteName}_{sanitizedProjectName}";
        
        if (directoryName.Length > maxLength)
        {
            // The cut counts UTF-16 characters, so it may trim the project or site name midway and
            // drop later parts entirely. For example, a 300-character name keeps only its first
            // 255 characters.
            directoryName = directoryName.Substring(0, maxLength);
        }
        
        return directoryName;
    }
}
