using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Serialization;
using TeldeVia.Core.Helpers;

namespace TeldeVia.Core.Models;

/// <summary>
/// Postback metadata for a single .SRS result file.
/// </summary>
public class ScanResult
{
    /// <summary>
    /// Gets or sets the unique identifier for this scan.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the name of the scan.
    /// </summary>
    [JsonPropertyName("scanName")]
    public string? ScanName { get; set; }

    /// <summary>
    /// Gets or sets the license key for the scan.
    /// </summary>
    [JsonPropertyName("licenseKey")]
    public string? LicenseKey { get; set; }

    /// <summary>
    /// Gets or sets the directory path for the scan.
    /// </summary>
    [JsonPropertyName("directoryPath")]
    public string? DirectoryPath { get; set; }

    /// <summary>
    /// Gets or sets the site information for the scan.
    /// </summary>
    [JsonPropertyName("site")]
    public string? Site { get; set; }

    /// <summary>
    /// Gets or sets the project.
    /// </summary>
    [JsonPropertyName("project")]
    public string? Project { get; set; }

    /// <summary>
    /// Gets or sets the desktop application version.
    /// </summary>
    [JsonPropertyName("desktopAppVersion")]
    public string? DesktopAppVersion { get; set; }

    /// <summary>
    /// Gets or sets the type of scan.
    /// </summary>
    [JsonPropertyName("scanType")]
    public string? ScanType { get; set; }

    /// <summary>
    /// Gets or sets the version of the scan.
    /// </summary>
    [JsonPropertyName("scanVersion")]
    public string? ScanVersion { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the scan was successful.
    /// </summary>
    [JsonPropertyName("isSuccessful")]
    public bool IsSuccessful { get; set; }

    /// <summary>
    /// Gets or sets the device information.
    /// </summary>
    [JsonPropertyName("device")]
    public string? Device { get; set; }

    /// <summary>
    /// Gets or sets the Symmetrix IDs associated with the scan.
    /// </summary>
    [JsonPropertyName("symmetrixIds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SymmetrixIds { get; set; }

    /// <summary>
    /// Gets or sets the device model.
    /// </summary>
    [JsonPropertyName("deviceModel")]
    public string? DeviceModel { get; set; }

    /// <summary>
    /// Gets or sets the device version.
    /// </summary>
    [JsonPropertyName("deviceVersion")]
    public string? DeviceVersion { get; set; }

    /// <summary>
    /// Gets or sets the scan details.
    /// </summary>
    [JsonPropertyName("scanDetails")]
    public string? ScanDetails { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the scan had non-fatal warnings.
    /// </summary>
    [JsonPropertyName("hasNonFatalWarnings")]
    public bool HasNonFatalWarnings { get; set; }

    /// <summary>
    /// Gets or sets the scan message.
    /// </summary>
    [JsonPropertyName("scanMessage")]
    public string? ScanMessage { get; set; }

    /// <summary>
    /// Gets or sets the scan date and time in UTC.
    /// </summary>
    [JsonPropertyName("scanDate")]
    public DateTimeOffset? ScanDate { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ScanResult"/> class.
    /// </summary>
    public ScanResult()
    {
        // Uses the executing assembly's numeric version, which can differ from
        // ScanDataRequest.DesktopVersion built from the entry assembly's informational version.
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // When the version is null the property stays null and is serialized as null, not
            // "Unknown".
            if (version != null)
            {
                DesktopAppVersion = version.ToString();
            }
        }
        catch
        {
            // Only an exception produces "Unknown", so constructing a result never fails because
            // of version lookup.
            DesktopAppVersion = "Unknown";
        }
    }
}
