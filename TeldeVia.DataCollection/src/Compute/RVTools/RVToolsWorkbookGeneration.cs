/*
 * Declares the RVTools JSON contract version and the kinds of masked cell.
 */
namespace TeldeVia.DataCollection.Compute.RVTools;

internal enum RVToolsJsonContract
{
    V1 = 1
}

internal enum RVToolsCellMask : byte
{
    None = 0,
    LicenseKey = 1 << 0,
    EmbeddedLicenseKeys = 1 << 1,
    /// <summary>
    /// Equals LicenseKey | EmbeddedLicenseKeys, since 3 is 1 | 2.
    /// </summary>
    KeyShapedText = 3,
    LicenseLikeValue = 1 << 2
}
