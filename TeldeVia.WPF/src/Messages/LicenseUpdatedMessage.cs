using TeldeVia.Core.Models.Keygen;

namespace TeldeVia.WPF.Messages;

/// <summary>
/// Message sent when the license has been updated and navigation entitlement needs refresh
/// </summary>
public class LicenseUpdatedMessage
{
    public LicenseFileData? LicenseFileData { get; }

    /// <summary>
    /// Null is allowed and is passed on as-is to entitlement checks.
    /// </summary>
    public LicenseUpdatedMessage(LicenseFileData? licenseFileData)
    {
        LicenseFileData = licenseFileData;
    }
}
