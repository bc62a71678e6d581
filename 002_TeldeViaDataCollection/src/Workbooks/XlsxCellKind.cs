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
    IsoDate
}

#pragma warning restore CA1852
