/*
 * Defines the record kept for each scanned file or directory, including reparse-point and
 * link-chain details, and the scanner contract that returns a FileScanResult for a root path. It
 * also declares a Windows-only P/Invoke that maps a local drive name to its remote network name.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TeldeVia.DataCollection.File;

public enum FileScannerSupportLevel
{
    ProductionReady,
    Preview,
    Unsupported
}
#pragma warning disable IDE1006
/// <summary>
/// This is a mutable struct with public fields, so assignment copies it, but ChainPaths stays one
/// list shared by both copies.
/// </summary>
public struct ScannedFileInfo
{
    public string RootPath;
    public string RelativePath;
    public string FileName;
    public string FileExtension;
    public long? FileSize;
    public ushort? CreationDate;
    public ushort? LastAccessDate;
    public ushort? LastWriteDate;
    public FileAttributes? Attributes;
    public string? Owner;
    public bool ReadFailure;
    public int? ErrorCode;
    public bool IsDirectory;

    // Metadata ReparsePoints
    public bool IsReparsePoint;
    public string? LinkTarget;
    public string? FullPath;
    public uint? ReparseTag;
    public string? ReparseCategory;
    public bool? LinkIsLocal;
    public bool? WouldTriggerRecall;

    public string? ReparseTagName;
    public double? LinkResolutionMs;

    public int? LinkDepth;
    public List<string>? ChainPaths;
    public string? FinalTarget;
    public string? TargetServer;
    public string? TargetShare;
    public bool? IsDfsLink;
    public bool? IsCloudStub;
    public bool? IsNasJunction;
    public int? ReparseErrorCode;
    public string? ReparseErrorMsg;
}
#pragma warning restore IDE1006
/// <summary>
/// Implementations hold disposable resources, so callers should dispose the scanner once scanning
/// is done.
/// </summary>
public interface IFileScanner : IDisposable
{
    Task<FileScanResult> ScanDirectoryAsync(string rootPath);
}

/// <summary>
/// The attribute makes the platform analyzer warn on calls that are not guarded by a Windows check.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SafeNativeMethods
{
    /// <summary>
    /// The caller passes the buffer capacity in length; if it is too small, the call returns
    /// ERROR_MORE_DATA and writes the required size to length.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    internal static extern int WNetGetConnection(
        string localName,
        StringBuilder remoteName,
        ref int length);
}
