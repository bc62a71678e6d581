using System.Buffers;
using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

/// <summary>
/// The cell kinds the writer can emit. IsoDate is written from an ISO date value.
/// </summary>
internal enum XlsxCellKind
{
    Number,
    SharedString,
    InlineString,
    FormulaString,
    Boolean,
    Error,
    IsoDate,
    /// <summary>A cell with no type attribute is read as a number, so a blank one is of no kind.</summary>
    None = Number
}

#pragma warning restore CA1852
