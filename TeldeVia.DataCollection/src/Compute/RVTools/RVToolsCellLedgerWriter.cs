/*
 * Writes a line-based UTF-8 text ledger of workbook cells. WriteHeader puts down '#' lines for
 * provenance and the number-format styles. BeginSheet starts each sheet with a '## sheet' line,
 * and WriteRow then adds one line per row holding tab-separated cell fields; WriteWithheld and
 * WriteAnomalies add further '#' lines. One StringBuilder is reused for every row. The caller's
 * stream stays open after disposal.
 */
using System.Globalization;
using System.Text;
using TeldeVia.DataCollection.Workbooks;

namespace TeldeVia.DataCollection.Compute.RVTools;

/// <summary>
/// Text ledger of the stored value of every worksheet cell, written sheet by sheet in workbook
/// order and attributable by row and column. Masked columns carry their masked text.
/// </summary>
/// <remarks>
/// <para>Versioned by the first header line. Escapes: tab ␉, LF ␊, CR ␍, and ␛ as the prefix for
/// literal U+2400–U+243F characters; ␟ separates a cell's value from its formula.</para>
/// </remarks>
internal sealed class RVToolsCellLedgerWriter : IAsyncDisposable
{
    public const string FormatName = "wool-rvtools-cell-ledger";
    public const int FormatVersion = 1;
    public const char FormulaSeparator = '\u241F';
    public const char EscapedTab = '\u2409';
    public const char EscapedLineFeed = '\u240A';
    public const char EscapedCarriageReturn = '\u240D';
    public const char EscapePrefix = '\u241B';

    private readonly StreamWriter _writer;
    /// <summary>
    /// Scratch buffer shared by all WriteRow calls; it is cleared at the start of each call.
    /// </summary>
    private readonly StringBuilder _line = new();

    public RVToolsCellLedgerWriter(Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // No BOM, so the ledger's first bytes are '# '. With leaveOpen, disposing this writer
        // flushes the StreamWriter but does not close the caller's stream.
        _writer = new StreamWriter(output, new UTF8Encoding(false), 64 * 1024, leaveOpen: true)
        {
            // LF makes the ledger identical on every platform.
            NewLine = "\n"
        };
    }

    public void WriteHeader(string sourceFileName, string? sourceSha256, long sourceBytes,
        XlsxWorkbook workbook, IReadOnlyList<bool> legacyDateStyles)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        ArgumentNullException.ThrowIfNull(legacyDateStyles);

        _writer.WriteLine("# " + FormatName + " " + FormatVersion.ToString(CultureInfo.InvariantCulture));
        // Provenance of the ledger itself.
        _writer.WriteLine("# source-file: " + Escape(sourceFileName));
        // A missing hash is written as the literal 'unknown'; a given hash is written without
        // escaping.
        _writer.WriteLine("# source-sha256: " + (sourceSha256 ?? "unknown"));
        _writer.WriteLine("# source-bytes: " + sourceBytes.ToString(CultureInfo.InvariantCulture));
        _writer.WriteLine("# date-system: " + (workbook.Date1904 ? "1904" : "1900"));
        _writer.WriteLine("# shared-strings: "
                          + workbook.SharedStringCount.ToString(CultureInfo.InvariantCulture));
        _writer.WriteLine("# field: kind[style]:raw   kinds: n number, s shared string, i inline string, f formula "
                          + "result, b boolean, e error, d iso date, x blank");
        _writer.WriteLine("# escapes: tab " + EscapedTab + " LF " + EscapedLineFeed + " CR "
                          + EscapedCarriageReturn + " formula " + FormulaSeparator + " literal U+2400-U+243F after "
                          + EscapePrefix + "   style lines: #style <index> <numFmtId> <date?> <formatCode>");
        // Emitted before any sheet. Styles with the general number format are skipped, except
        // index 0, which is always recorded.
        for (int i = 0; i < workbook.Styles.Count; i++)
        {
            XlsxCellStyle style = workbook.Styles[i];
            // A style at index 5 with format 0 is skipped, but index 0 is written even with format
            // 0.
            if (style.NumberFormatId == 0 && style.StyleIndex != 0)
            {
                continue;
            }
            _writer.WriteLine("#style " + style.StyleIndex.ToString(CultureInfo.InvariantCulture) + ' '
                              + style.NumberFormatId.ToString(CultureInfo.InvariantCulture) + (legacyDateStyles[style.StyleIndex]
                                  ? " date"
                                  : " number") + ' '
                              + Escape(style.FormatCode ?? string.Empty));
        }
    }

    public void BeginSheet(XlsxSheetInfo sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        string kind = sheet.IsWorksheet ? "worksheet" : "other";
        _writer.WriteLine("## sheet " + sheet.Index.ToString(CultureInfo.InvariantCulture) + ' ' + kind + ' '
                          + Escape(sheet.State) + ' ' + Escape(sheet.Name));
    }

    public void WriteWithheld(string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        _writer.WriteLine("# withheld: " + Escape(reason));
    }
    public void WriteRow(XlsxRow row)
    {
        WriteRow(row, null, false, false, RVToolsCellMask.None);
    }

    public void WriteRow(XlsxRow row, IReadOnlyList<RVToolsCellMask>? columnMasks,
        bool isHeader = false, bool withholdBeyondHeader = false,
        RVToolsCellMask unlistedColumns = RVToolsCellMask.None)
    {
        ArgumentNullException.ThrowIfNull(row);

        // RowIndex is zero-based, so the line for RowIndex 0 starts with '1'.
        _line.Clear().Append((row.RowIndex + 1).ToString(CultureInfo.InvariantCulture));
        // With no mask list, columnCount is 0 and every cell takes unlistedColumns.
        int columnCount = columnMasks?.Count ?? 0;
        int column = 0;
        foreach (XlsxCell cell in row.Cells)
        {
            // Cells are assumed to arrive in ascending column order, so the first cell past the
            // mask list ends the row. With no mask list, withholding drops every cell.
            if (withholdBeyondHeader && cell.ColumnIndex >= columnCount)
            {
                break;
            }

            // Pads skipped columns so that field position equals column. For cells at columns 0
            // and 3, the line is '1', tab, F0, three tabs, F3.
            while (column < cell.ColumnIndex)
            {
                _line.Append('\t');
                column++;
            }

            _line.Append('\t').Append(KindLetter(in cell));
            // Style 0 is implied by omission, so 'n:5' has style 0 and 'n12:5' has style 12.
            if (cell.StyleIndex != 0)
            {
                _line.Append(cell.StyleIndex.ToString(CultureInfo.InvariantCulture));
            }
            // Columns beyond the mask list fall back to unlistedColumns.
            RVToolsCellMask mask = cell.ColumnIndex < columnCount
                ? columnMasks![cell.ColumnIndex]
                : unlistedColumns;
            _line.Append(':');
            // A header cell in a license-key column keeps its raw text. Every other cell goes
            // through ApplyToStoredText with its column mask.
            AppendEscaped(_line, isHeader && mask is RVToolsCellMask.LicenseKey
                ? cell.RawValue
                : RVToolsLicenseMasking.ApplyToStoredText(mask, cell.RawValue));
            if (cell.Formula is not null)
            {
                _line.Append(FormulaSeparator);
                // In license columns the formula text is replaced wholly by '[masked]'. Key-shaped
                // formula text gets the same masking as the value, and all other formula text is
                // kept verbatim.
                AppendEscaped(_line, mask switch
                {
                    RVToolsCellMask.LicenseKey or RVToolsCellMask.LicenseLikeValue => "[masked]",
                    RVToolsCellMask.KeyShapedText => RVToolsLicenseMasking.ApplyToStoredText(
                        RVToolsCellMask.KeyShapedText, cell.Formula.Text),
                    _ => cell.Formula.Text
                });
            }

            // Moves past the cell just written so the next gap is counted from here.
            column++;
        }

        // NewLine is LF, so each row ends in a single LF.
        _writer.WriteLine(_line.ToString());
    }

    public void WriteAnomalies(IReadOnlyList<XlsxAnomaly> anomalies)
    {
        ArgumentNullException.ThrowIfNull(anomalies);
        foreach (XlsxAnomaly anomaly in anomalies)
        {
            // The code is written unescaped. A missing reference becomes '-' and a missing sheet
            // becomes an empty field.
            _writer.WriteLine("# anomaly: " + anomaly.Code + ' '
                + anomaly.Count.ToString(CultureInfo.InvariantCulture) + ' '
                + Escape(anomaly.FirstReference ?? "-") + ' '
                + Escape(anomaly.Sheet ?? string.Empty));
        }
    }

    /// <summary>
    /// Flushes without closing; DisposeAsync also flushes and releases the StreamWriter.
    /// </summary>
    public Task FlushAsync(CancellationToken cancellationToken) => _writer.FlushAsync(cancellationToken);

    public async ValueTask DisposeAsync() => await _writer.DisposeAsync().ConfigureAwait(false);

    private static char KindLetter(in XlsxCell cell)
    {
        // Blankness is tested before kind, so a valueless shared-string or ISO-date cell gets 'x'.
        // Kinds not listed below fall to 'n'.
        if (RVToolsCellText.IsBlank(cell))
        {
            return 'x';
        }
        return cell.Kind switch
        {
            XlsxCellKind.SharedString => 's',
            XlsxCellKind.InlineString => 'i',
            XlsxCellKind.FormulaString => 'f',
            XlsxCellKind.Boolean => 'b',
            XlsxCellKind.Error => 'e',
            XlsxCellKind.IsoDate => 'd',
            _ => 'n'
        };
    }

    /// <summary>
    /// Header and sheet fields use the same escaping as cell values, so a tab in a sheet name
    /// cannot split the line.
    /// </summary>
    private static string Escape(string value) => XlsxText.LedgerEscape(value);

    private static void AppendEscaped(StringBuilder builder, string value) => XlsxText.AppendLedgerEscaped(builder, value);
}
