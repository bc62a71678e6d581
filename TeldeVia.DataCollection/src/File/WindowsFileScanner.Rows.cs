using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using DuckDB.NET.Data;

namespace TeldeVia.DataCollection.File;

public partial class WindowsFileScanner
{
    /// <summary>Appends one batch to <c>file_info</c>, text values cleaned of invalid Unicode.</summary>
    private void InsertBatch(DuckDBConnection connection, ReadOnlySpan<ScannedFileInfo> batch) =>
        FileInfoTable.AppendRows(connection, _scanId, batch, (value, field) => SanitizeUnicode(value, field));

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupAccountSid(string? systemName, byte[] sid, StringBuilder? name, ref uint nameLength,
        StringBuilder? domainName, ref uint domainNameLength, out int use);

    /// <summary>
    /// Resolves a SID through LookupAccountSid on <paramref name="systemName"/> (null: this
    /// computer); "DOMAIN\name", or the name alone when there is no domain. Throws on failure.
    /// </summary>
    private static string? LookupAccountSidManaged(string? systemName, SecurityIdentifier sid)
    {
        var binary = new byte[sid.BinaryLength];
        sid.GetBinaryForm(binary, 0);
        uint nameLength = 256, domainLength = 256;
        var name = new StringBuilder((int)nameLength);
        var domain = new StringBuilder((int)domainLength);
        if (!LookupAccountSid(systemName, binary, name, ref nameLength, domain, ref domainLength, out _))
        {
            // ERROR_INSUFFICIENT_BUFFER: the lengths now hold the sizes needed.
            if (Marshal.GetLastWin32Error() != 122)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            name = new StringBuilder((int)nameLength);
            domain = new StringBuilder((int)domainLength);
            if (!LookupAccountSid(systemName, binary, name, ref nameLength, domain, ref domainLength, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        return domain.Length > 0 ? $"{domain}\\{name}" : name.ToString();
    }
}
