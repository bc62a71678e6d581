using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Platform Invoke (P/Invoke) wrapper for POSIX system calls used by Unix file scanners.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class PosixInterop
{
    internal const int S_IFMT = 0xF000;
    internal const int S_IFSOCK = 0xC000;
    internal const int S_IFLNK = 0xA000;
    internal const int S_IFREG = 0x8000;
    internal const int S_IFBLK = 0x6000;
    internal const int S_IFDIR = 0x4000;
    internal const int S_IFCHR = 0x2000;
    internal const int S_IFIFO = 0x1000;

    // Error codes
    internal const int ENOENT = 2;      // No such file or directory
    /// <summary>
    /// GetErrorDescription compares errno against these constants, so a code missing from this list
    /// falls through to the generic message.
    /// </summary>
    internal const int EACCES = 13;     // Permission denied
    internal const int ELOOP = 40;      // Too many symbolic links
    internal const int ENAMETOOLONG = 36; // File name too long

    /// <summary>
    /// Stat structure for 64-bit Linux on x86-64 (glibc's struct stat, 144 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct StatStruct
    {
        /// <summary>
        /// Field order and widths define the marshalled layout. The struct is filled through out by
        /// stat and lstat, so reordering or resizing any field shifts where every later value is
        /// read from.
        /// </summary>
        internal ulong st_dev;     // Device
        internal ulong st_ino;     // Inode
        internal ulong st_nlink;   // Number of hard links
        internal uint st_mode;     // File mode (type + permissions)
        internal uint st_uid;      // User ID
        internal uint st_gid;      // Group ID
        internal int st_pad0;      // Padding
        internal ulong st_rdev;    // Device ID (for special files)
        internal long st_size;     // File size in bytes
        internal long st_blksize;  // Optimal I/O block size
        internal long st_blocks;   // Number of 512-byte blocks allocated
        internal long st_atime;    // Last access time (seconds since epoch)
        internal long st_atime_nsec;
        internal long st_mtime;    // Last modification time
        internal long st_mtime_nsec;
        internal long st_ctime;    // Last status change time
        internal long st_ctime_nsec;
        internal long st_reserved0;
        internal long st_reserved1;
        internal long st_reserved2;
    }

    /// <summary>
    /// Passwd structure from pwd.h.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Passwd
    {
        /// <summary>
        /// These pointers refer to C strings held by libc, and getpwuid may reuse that storage on
        /// its next call. Read the strings with Marshal before making another lookup.
        /// </summary>
        internal IntPtr pw_name;   // Username
        internal IntPtr pw_passwd; // Encrypted password
        internal uint pw_uid;      // User ID
        internal uint pw_gid;      // Group ID
        internal IntPtr pw_gecos;  // Real name
        internal IntPtr pw_dir;    // Home directory
        internal IntPtr pw_shell;  // Login shell
    }

    /// <summary>
    /// Group structure from grp.h.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Group
    {
        /// <summary>
        /// gr_mem points to a null-terminated array of member-name pointers, not to a single
        /// string.
        /// </summary>
        internal IntPtr gr_name;   // Group name
        internal IntPtr gr_passwd; // Encrypted password
        internal uint gr_gid;      // Group ID
        internal IntPtr gr_mem;    // Group members
    }

    /// <summary>
    /// Performs stat() system call to get file information.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern int stat(string pathname, out StatStruct statbuf);

    /// <summary>
    /// Performs lstat() system call to get file information without following symlinks.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern int lstat(string pathname, out StatStruct statbuf);

    /// <summary>
    /// Gets user information by UID using getpwuid().
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern IntPtr getpwuid(uint uid);

    /// <summary>
    /// Gets group information by GID using getgrgid().
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern IntPtr getgrgid(uint gid);

    /// <summary>
    /// Gets extended attribute value using getxattr() (Linux/macOS).
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern int getxattr(string path, string name, IntPtr value, int size);

    /// <summary>
    /// Lists all extended attributes using listxattr() (Linux/macOS).
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern int listxattr(string path, IntPtr list, int size);

    /// <summary>
    /// Performs statx() system call on Linux for extended file information.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    [SupportedOSPlatform("linux")]
    internal static extern int statx(int dirfd, string pathname, int flags, uint mask, IntPtr statxbuf);

    /// <summary>
    /// Gets file information using macOS-specific getattrlist() API.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    [SupportedOSPlatform("macos")]
    internal static extern int getattrlist(string path, IntPtr attrList, IntPtr attrBuf, int attrBufSize, uint options);

    /// <summary>
    /// Translates POSIX error codes to human-readable messages.
    /// </summary>
    internal static string GetErrorDescription(int errno)
    {
        // Only the four codes defined in this class get text. Any other errno yields a generic
        // message with the number, for example errno 5 gives "Unknown error (5)".
        return errno switch
        {
            ENOENT => "No such file or directory",
            EACCES => "Permission denied", 
            ELOOP => "Too many levels of symbolic links",
            ENAMETOOLONG => "File name too long",
            _ => $"Unknown error ({errno})"
        };
    }

    /// <summary>
    /// These nested classes are empty containers that group calls by platform. The attribute limits
    /// each group to one OS.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    internal static class Linux
    {
        internal static class Proc
        {
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    internal static class MacOS
    {
        internal static class Apfs
        {
        }

        internal static class Finder
        {
        }
    }
}
