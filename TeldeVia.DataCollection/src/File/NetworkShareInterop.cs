using System.Runtime.InteropServices;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Connects to and disconnects from SMB shares (mpr.dll). The int results are Win32 error codes,
/// 0 for success. Only IsUncPath runs on every system.
/// </summary>
internal static class NetworkShareInterop
{
    private const int RESOURCETYPE_DISK = 1;
    /// <summary>
    /// -1 lets NetUseEnum allocate as much as it needs to return all entries.
    /// </summary>
    private const int MAX_PREFERRED_LENGTH = -1;

    /// <summary>
    /// Field order and Unicode strings must match the Win32 structure passed to WNetAddConnection2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USE_INFO_0
    {
        public string? ui0_local;
        public string? ui0_remote;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string? password, string? username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, [MarshalAs(UnmanagedType.Bool)] bool force);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUseEnum(string? uncServerName, int level, out IntPtr buffer, int preferredMaximumSize,
        out int entriesRead, out int totalEntries, ref int resumeHandle);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>A plain string check for the "\\server\..." form.</summary>
    internal static bool IsUncPath(string? path) =>
        path is { Length: > 2 } && path.StartsWith(@"\\", StringComparison.Ordinal) && path[2] != '\\';

    /// <summary>Whether this computer already holds a connection to the path's share.</summary>
    internal static bool HasExistingConnection(string uncPath)
    {
        var share = ShareRoot(uncPath);
        int resume = 0;
        // Level 0 yields USE_INFO_0 entries. Any nonzero status counts as no existing connection.
        if (NetUseEnum(null, 0, out var buffer, MAX_PREFERRED_LENGTH, out var read, out _, ref resume) != 0)
        {
            return false;
        }
        try
        {
            var size = Marshal.SizeOf<USE_INFO_0>();
            for (int i = 0; i < read; i++)
            {
                // Entries sit back to back, so entry i starts at i times the struct size.
                var use = Marshal.PtrToStructure<USE_INFO_0>(buffer + i * size);
                // Remote names compare case-insensitively, with trailing backslashes trimmed to
                // match ShareRoot.
                if (string.Equals(use.ui0_remote?.TrimEnd('\\'), share, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        finally
        {
            // Runs even when a match returns early, so the buffer is always freed after a
            // successful enumeration.
            NetApiBufferFree(buffer);
        }
    }

    /// <summary>Null user and password connect with the current Windows sign-in.</summary>
    internal static int ConnectToUncPath(string uncPath, string? username, string? password)
    {
        var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = ShareRoot(uncPath) };
        // Flags 0: the connection is not saved to the user profile.
        return WNetAddConnection2(ref resource, password, username, 0);
    }

    internal static int ConnectToUncPathWithDomain(string uncPath, string domain, string username, string password) =>
        ConnectToUncPath(uncPath, $"{domain}\\{username}", password);

    /// <summary>
    /// Force is true, so the connection is cancelled even with files still open on it.
    /// </summary>
    internal static int DisconnectFromUncPath(string uncPath) =>
        WNetCancelConnection2(ShareRoot(uncPath), 0, true);

    // "\\server\share\folder" -> "\\server\share": connections are made to the share itself.
    private static string ShareRoot(string uncPath)
    {
        // With fewer than two parts, e.g. "\\server", the input is returned with trailing
        // backslashes trimmed.
        var parts = uncPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $@"\\{parts[0]}\{parts[1]}" : uncPath.TrimEnd('\\');
    }
}
