using System.Text;

namespace TeldeVia.DataCollection.File;

/// <summary>Tells whether a path lies on a network share or a mapped network drive.</summary>
internal static class NetworkDriveDetector
{
    internal static bool IsNetworkDrive(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        if (NetworkShareInterop.IsUncPath(path))
        {
            return true;
        }

        try
        {
            // Elsewhere a mounted share (nfs, cifs) reports itself as a network drive.
            if (!OperatingSystem.IsWindows())
            {
                return new DriveInfo(path).DriveType == DriveType.Network;
            }

            // A drive letter mapped to a share has a remote name.
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
            {
                return false;
            }
            var remoteName = new StringBuilder(512);
            var length = remoteName.Capacity;
            return SafeNativeMethods.WNetGetConnection(root.TrimEnd('\\'), remoteName, ref length) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
