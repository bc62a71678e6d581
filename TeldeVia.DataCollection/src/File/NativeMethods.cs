using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TeldeVia.DataCollection.File;

/// <summary>Windows calls of the file scanners (kernel32, netapi32).</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class NativeMethods
{
    /// <summary>
    /// These bits are passed as dwShareMode to CreateFile and combine with |.
    /// </summary>
    [Flags]
    internal enum FileShare : uint
    {
        Read = 0x1,
        Write = 0x2,
        Delete = 0x4
    }

    internal const uint OPEN_EXISTING = 3;
    /// <summary>
    /// CreateFile needs this flag to return a handle to a directory.
    /// </summary>
    internal const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    /// <summary>
    /// Opens the reparse point itself instead of its target, so its tag can be read without
    /// following the link.
    /// </summary>
    internal const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    internal const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
    internal const int ERROR_ACCESS_DENIED = 5;

    /// <summary>
    /// Field order and sizes must match the Win32 struct filled by GetFileInformationByHandle. The
    /// size is (FileSizeHigh &lt;&lt; 32) | FileSizeLow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BY_HANDLE_FILE_INFORMATION
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>The fixed header of a reparse data buffer; only the tag is read.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct REPARSE_DATA_BUFFER
    {
        public uint ReparseTag;
        public ushort ReparseDataLength;
        public ushort Reserved;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

    /// <summary>
    /// Returns the needed length in characters when cchFilePath is too small, and 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern unsafe uint GetFinalPathNameByHandle(SafeFileHandle hFile, char* lpszFilePath, uint cchFilePath, uint dwFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
        IntPtr lpOutBuffer, int nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable,
        out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

    /// <summary>
    /// A buffer returned here must be released with NetApiBufferFree.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int NetGetDCName(string serverName, string domainName, out IntPtr buffer);

    [DllImport("netapi32.dll")]
    internal static extern int NetApiBufferFree(IntPtr buffer);
}
