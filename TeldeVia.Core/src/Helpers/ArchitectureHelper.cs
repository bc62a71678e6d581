using System.Runtime.InteropServices;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Utility for determining the current system architecture
/// </summary>
public static class ArchitectureHelper
{
    /// <summary>
    /// Gets the current system architecture as a string
    /// </summary>
    /// <returns>Architecture string (x64 or arm64; other architectures report x64)</returns>
    public static string GetCurrentArchitecture()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Any process architecture other than Arm64, such as x86, is reported as "x64".
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                _ => "x64"
            };
        }
        
        // Both branches map the same way, so results do not depend on the OS.
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X64 => "x64",
            _ => "x64"
        };
    }
}
