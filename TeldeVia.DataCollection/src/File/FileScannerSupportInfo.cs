namespace TeldeVia.DataCollection.File;

/// <summary>How far file scanning is supported on this platform, and by which scanner.</summary>
public sealed record FileScannerSupportInfo(
    string PlatformName,
    string? ScannerName,
    FileScannerSupportLevel SupportLevel,
    string Message)
{
    public bool CanCreateScanner => ScannerName is not null && SupportLevel != FileScannerSupportLevel.Unsupported;
}
