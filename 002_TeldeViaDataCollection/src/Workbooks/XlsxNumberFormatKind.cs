using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

#pragma warning disable CA1852 // seal internal types

/// <summary>
/// How a cell's number format is read. Elapsed stands apart from Time for durations.
/// </summary>
internal enum XlsxNumberFormatKind
{
    Number,
    Date,
    DateTime,
    Time,
    Elapsed
}
