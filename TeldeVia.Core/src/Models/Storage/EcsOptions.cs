/*
 * Immutable record holding the host, login, directories, site, project and scan settings, with
 * defaults for port, scan type and the flags.
 */
namespace TeldeVia.Core.Models.Storage;

public sealed record EcsOptions(
    string Hostname,
    string Username,
    string Password,
    string WorkingDir,
    string FinalDir,
    string Site,
    string Project,
    int Port = 4443,
    EcsScanType ScanType = EcsScanType.Quick,
    string? LicenseKey = null,
    string? ScanName = null,
    bool MoveOnSuccess = true,
    bool ValidateCertificates = true,
    bool Quiet = false)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, Password and
    /// LicenseKey included; only four are shown.
    /// </summary>
    public override string ToString() =>
        $"EcsOptions {{ Hostname = {Hostname}, Port = {Port}, Username = {Username}, ScanType = {ScanType} }}";
}
