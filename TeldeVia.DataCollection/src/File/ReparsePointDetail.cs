namespace TeldeVia.DataCollection.File;

/// <summary>One row of <c>reparse_point_details</c>, in its column order.</summary>
internal sealed record ReparsePointDetail(
    int ScanId,
    string RootPath,
    string RelativePath,
    string FileName,
    string FileExtension,
    string? ReparseTagName,
    double? LinkResolutionMs,
    int? LinkDepth,
    string? ChainPaths,
    string? FinalTarget,
    string? TargetServer,
    string? TargetShare,
    bool? IsDfsLink,
    bool? IsCloudStub,
    bool? IsNasJunction,
    int? ReparseErrorCode,
    string? ReparseErrorMsg)
{
    /// <summary>The key columns are NOT NULL, so missing path parts are stored empty.</summary>
    internal static ReparsePointDetail FromScannedFileInfo(int scanId, ScannedFileInfo info) => new(
        scanId,
        info.RootPath ?? string.Empty,
        info.RelativePath ?? string.Empty,
        info.FileName ?? string.Empty,
        info.FileExtension ?? string.Empty,
        info.ReparseTagName,
        info.LinkResolutionMs,
        info.LinkDepth,
        info.ChainPaths is { Count: > 0 } chain ? string.Join(" -> ", chain) : null,
        info.FinalTarget,
        info.TargetServer,
        info.TargetShare,
        info.IsDfsLink,
        info.IsCloudStub,
        info.IsNasJunction,
        info.ReparseErrorCode,
        info.ReparseErrorMsg);
}
