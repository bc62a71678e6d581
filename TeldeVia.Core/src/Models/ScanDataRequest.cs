using System;
using System.Reflection;

namespace TeldeVia.Core.Models;

/// <summary>
/// Represents a request to create or update scan data.
/// </summary>
public record ScanDataRequest(
    string DirectoryPath,
    string SiteName,
    string ProjectName,
    string ScanType,
    string ScanVersion,
    bool IsSuccessful,
    string Device,
    string ScanDetails,
    string LicenseKey
)
{
    /// <summary>
    /// Gets the site name, or an empty string when none is set.
    /// </summary>
    public string SafeSiteName
    {
        get
        {
            return SiteName ?? string.Empty;
        }
    }

    /// <summary>
    /// Gets the project name, or an empty string when none is set.
    /// </summary>
    public string SafeProjectName
    {
        get
        {
            return ProjectName ?? string.Empty;
        }
    }

    /// <summary>
    /// Gets the desktop application version.
    /// </summary>
    public string DesktopVersion
    {
        get
        {
            try
            {
                // The entry assembly carries the app's version; the fallback covers hosts such as
                // test runners where it can be null.
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                // Prefers the informational version, which may include suffixes, then the numeric
                // assembly version, then "Unknown".
                return informationalVersion ?? assembly.GetName().Version?.ToString() ?? "Unknown";
            }
            catch
            {
                // Any reflection failure maps to "Unknown" so reading this property never throws.
                return "Unknown";
            }
        }
    }
}
