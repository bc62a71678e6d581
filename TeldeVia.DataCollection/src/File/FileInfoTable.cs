using DuckDB.NET.Data;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Appends scanned entries to the <c>file_info</c> table, in its column order, for every scanner.
/// </summary>
internal static class FileInfoTable
{
    /// <summary>
    /// <paramref name="clean"/>, when given, cleans each text value (value, column name) before
    /// it is stored.
    /// </summary>
    internal static void AppendRows(DuckDBConnection connection, int scanId, ReadOnlySpan<ScannedFileInfo> rows,
        Func<string?, string, string?>? clean = null)
    {
        clean ??= static (value, _) => value;
        using var appender = connection.CreateAppender("file_info");
        foreach (ref readonly var row in rows)
        {
            appender.CreateRow()
                .AppendValue(scanId)
                .AppendValue(clean(row.RootPath, "root_path"))
                .AppendValue(clean(row.RelativePath, "relative_path"))
                .AppendValue(clean(row.FileName, "file_name"))
                .AppendValue(clean(row.FileExtension, "file_extension"))
                .AppendValue(row.FileSize)
                .AppendValue(row.CreationDate)
                .AppendValue(row.LastAccessDate)
                .AppendValue(row.LastWriteDate)
                .AppendValue((int?)row.Attributes)
                .AppendValue(clean(row.Owner, "owner"))
                .AppendValue(row.ReadFailure)
                // error_code holds the low 16 bits of the HRESULT, the Win32 code (0x80070005 -> 5).
                .AppendValue((ushort?)(row.ErrorCode & 0xFFFF))
                .AppendValue(row.IsReparsePoint)
                .AppendValue(clean(row.LinkTarget, "link_target"))
                .AppendValue(row.ReparseTag)
                .AppendValue(row.ReparseCategory)
                .AppendValue(row.LinkIsLocal)
                .AppendValue(row.WouldTriggerRecall)
                .EndRow();
        }

        appender.Close();
    }
}
