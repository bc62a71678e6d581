using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace TeldeVia.DataCollection.Workbooks;

/// <summary>A formula attached to a cell, as written by the source system.</summary>
internal sealed record XlsxFormula(string Text, string? Type, string? Reference, string? SharedIndex);

/// <summary>
/// A single worksheet cell.
/// </summary>
internal readonly record struct XlsxCell(
    int ColumnIndex,
    XlsxCellKind Kind,
    string? RawValue,
    bool HasValue,
    int StyleIndex,
    XlsxFormula? Formula);

/// <summary>A single worksheet row.</summary>
internal sealed class XlsxRow(int rowIndex, IReadOnlyList<XlsxCell> cells, bool hidden)
{
    public int RowIndex { get; } = rowIndex;

    public IReadOnlyList<XlsxCell> Cells { get; } = cells;

    public bool Hidden { get; } = hidden;
}

/// <summary>Workbook catalogue entry for one sheet.</summary>
internal sealed record XlsxSheetInfo(
    int Index,
    string Name,
    string PartName,
    XlsxSheetKind Kind,
    string State)
{
    public bool IsWorksheet => Kind is XlsxSheetKind.Worksheet;
}

/// <summary>Per-style number format resolved from the workbook styles part.</summary>
internal sealed record XlsxCellStyle(
    int StyleIndex,
    int NumberFormatId,
    string? FormatCode,
    bool IsCustomFormat,
    XlsxNumberFormatKind FormatKind);

/// <summary>
/// A workbook defined name.
/// </summary>
internal sealed record XlsxDefinedName(
    string Name,
    int? SheetIndex,
    bool Hidden,
    string Value,
    string? Comment);
