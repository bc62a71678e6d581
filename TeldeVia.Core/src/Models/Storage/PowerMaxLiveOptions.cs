/*
 * Immutable record holding host, login, directories, site, project and scan settings; port
 * defaults to 8443, and it has no Quiet flag.
 */
namespace TeldeVia.Core.Models.Storage;

public sealed record PowerMaxLiveOptions(
    string Hostname,
    string Username,
    string Password,
    string WorkingDir,
    string FinalDir,
    string Site,
    string Project,
    int Port = 8443,
    PowerMaxLiveScanType ScanType = PowerMaxLiveScanType.QuickCheck,
    string? LicenseKey = null,
    string? ScanName = null,
    bool MoveOnSuccess = true,
    bool ValidateCertificates = true)
{
    /// <summary>
    /// Replaces the generated record ToString, which would list every property including Password
    /// and LicenseKey, with just four fields.
    /// </summary>
    public override string ToString() =>
        $"PowerMaxLiveOptions {{ Hostname = {Hostname}, Port = {Port}, Username = {Username}, ScanType = {ScanType} }}";
}
