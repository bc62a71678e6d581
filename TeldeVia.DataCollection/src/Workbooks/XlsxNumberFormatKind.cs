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
    Elapsed,
    /// <summary>A plain number format: no date or time rendering.</summary>
    None = Number
}
