using System.Runtime.InteropServices;
using System.Security;

namespace TeldeVia.Core.Helpers;

public static class SecureStringHelper
{
    /// <summary>The plain text of a SecureString; the unmanaged copy is zeroed before it is freed.</summary>
    public static string ConvertToString(SecureString value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            return Marshal.PtrToStringUni(pointer, value.Length);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }
}
