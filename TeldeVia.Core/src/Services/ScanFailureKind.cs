namespace TeldeVia.Core.Services;

/// <summary>
/// Category of a scan failure.
/// </summary>
public enum ScanFailureKind
{
    /// <summary>
    /// None means no failure; Unknown covers anything not classified above.
    /// </summary>
    None = 0,
    NetworkUnreachable = 1,
    TlsError = 2,
    AuthInvalid = 3,
    PermissionDenied = 4,
    ServerError = 5,
    ApiIncompatible = 6,
    MaintenanceMode = 7,
    Unknown = 8,
}
