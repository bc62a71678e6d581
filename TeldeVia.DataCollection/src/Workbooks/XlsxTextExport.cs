/*
 * Turns an XLSX workbook stream into a JSON document and, when a ledger output is given, a
 * tab-delimited line ledger, writing both during one walk over the sheets. ExportFileAsync opens
 * the input, creates the output files, runs Export on a worker thread and commits the outputs only
 * after Export returns. Export hashes the whole input and rewinds it. It then writes the source
 * and workbook sections and, for each sheet, streams rows from ReadRows. Each cell's display text
 * is formatted once and shared by the JSON writer, the ledger writer and the header detector.
 * Sheet metadata and the detected header follow each sheet's rows, and workbook anomalies close
 * both outputs.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TeldeVia.DataCollection.Workbooks;

/// <summary>
/// Converts an XLSX workbook into self-describing JSON and, optionally, a compact line ledger in
/// one bounded, streaming pass. The ledger is a tagged record stream: per sheet, one line per
/// physical row holding only the non-empty cells, tab-delimited in fixed column order (columns
/// match by index, so an empty middle stays empty). A cell is <c>kind[style][:raw][␞display][␟formula]</c> --
/// kind letter (n s i f b e d), the cell style id, then optionally the raw value and
/// only where it differs the displayed text, then optionally the formula. Values are stored
/// verbatim. Control characters are written as Control Pictures symbols so records stay
/// line-oriented.
/// </summary>
internal static class XlsxTextExport
{
    /// <summary>
    /// Identifiers written into the JSON "format" and "version" properties; FormatVersion also
    /// appears on the ledger's first header line.
    /// </summary>
    public const string JsonFormatName = "wool-xlsx-text";
    public const string LedgerFormatName = "wool-xlsx-ledger";
    public const int FormatVersion = 1;

    /// <summary>
    /// XLSX/XLSM to JSON text, path form. A failure -- structural to the workbook or
    /// exceeding a read limit -- leaves no output.
    /// </summary>
    public static async Task<XlsxTextExportSummary> ExportFileAsync(
        string inputPath,
        string jsonPath,
        string? ledgerPath,
        XlsxReadLimits? limits = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(inputPath);
        ArgumentException.ThrowIfNullOrEmpty(jsonPath);

        // FileShare.ReadWrite lets the file be opened even while another process holds it open for
        // writing. SequentialScan with a 64 KiB buffer suits the front-to-back reads done by
        // hashing and unzipping.
        await using FileStream input = new(
            inputPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            64 * 1024,
            FileOptions.SequentialScan);
        await using XlsxAtomicFile json = XlsxAtomicFile.Create(jsonPath);
        // The ledger is optional. With no ledger path, no second file is created and Export gets a
        // null ledger stream.
        await using XlsxAtomicFile? ledger = ledgerPath is null ? null : XlsxAtomicFile.Create(ledgerPath);

        // Export is synchronous, so Task.Run keeps it off the calling thread. Passing the token
        // also means a cancellation raised before the task starts skips the export entirely.
        XlsxTextExportSummary summary = await Task.Run(
                () => Export(input, Path.GetFileName(inputPath), json.Stream, ledger?.Stream, limits, progress, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);

        // This line is reached only when Export did not throw. The JSON file and, if present, the
        // ledger are handed over in one call.
        XlsxAtomicFile.CommitTogether(ledger is null ? [json] : [json, ledger]);
        return summary;
    }

    /// <summary>
    /// Stream form: hashes the input once, then writes the JSON and, when a ledger stream is given,
    /// the ledger. Progress is reported as a percentage after each sheet. The caller owns and commits
    /// the streams; on cancel or a bounds failure they are left partially written.
    /// </summary>
    public static XlsxTextExportSummary Export(
        Stream input,
        string sourceFileName,
        Stream jsonOut,
        Stream? ledgerOut,
        XlsxReadLimits? limits = null,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(jsonOut);

        limits ??= XlsxReadLimits.Default;
        // The size check applies only to seekable streams, because Length is available only there.
        // A non-seekable input reaches the archive reader with no up-front size bound.
        if (input.CanSeek && input.Length > limits.MaxArchiveBytes)
            throw XlsxReadException.Limit("archive-bytes", "The workbook file is larger than the allowed size.");

        // Hash the input once, then rewind it for reading the workbook.
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(input));
        // Hashing reads the stream to its end, so the position must return to zero before
        // XlsxWorkbook.Open can read the archive.
        input.Position = 0;

        using XlsxWorkbook workbook = XlsxWorkbook.Open(input, limits, cancellationToken);
        using XlsxJsonWriter json = new(jsonOut, 64 * 1024);
        using LedgerWriter? ledger = ledgerOut is null ? null : new LedgerWriter(ledgerOut);

        // The JSON object is written in a fixed order: format, version, source, workbook, sheets,
        // anomalies, complete.
        json.WriteStartObject();
        json.WriteString("format", JsonFormatName);
        json.WriteNumber("version", FormatVersion);
        json.WritePropertyName("source");
        json.WriteStartObject();
        json.WriteString("fileName", sourceFileName);
        json.WriteNumber("bytes", input.Length);
        json.WriteString("sha256", sha256);
        json.WriteEndObject();
        WriteWorkbook(json, workbook);
        // The ledger header is written after the JSON workbook section, but both describe the same
        // workbook values (date system, shared strings, properties, names, styles, parts).
        ledger?.WriteHeader(sourceFileName, sha256, input.Length, workbook);

        // Running totals across all sheets, accumulated from each sheet's details after its rows
        // have been enumerated.
        long rows = 0, cells = 0;
        json.WritePropertyName("sheets");
        json.WriteStartArray();
        foreach (XlsxSheetInfo sheet in workbook.Sheets)
        {
            // Cancellation is checked between sheets here. WriteSheet also passes the token into
            // ReadRows for checks within a sheet.
            cancellationToken.ThrowIfCancellationRequested();
            // Every value that follows is a sheet object -- break before it.
            json.BreakLineBeforeNextValue();
            XlsxSheetDetails details = WriteSheet(json, ledger, workbook, sheet, cancellationToken);
            rows += details.RowCount;
            cells += details.CellCount;
            // With zero-based sheet indexes, a three-sheet workbook reports 33.33, 66.67, then 100
            // after the last sheet. A workbook with no sheets reports nothing.
            progress?.Report((sheet.Index + 1) * 100d / workbook.Sheets.Count);
        }
        json.WriteEndArray();

        // Anomalies are read only after every sheet has been enumerated. The same list goes to the
        // JSON, the ledger footer and the returned summary.
        IReadOnlyList<XlsxAnomaly> anomalies = workbook.Anomalies;
        json.WritePropertyName("anomalies");
        json.WriteStartArray();
        foreach (XlsxAnomaly anomaly in anomalies)
        {
            json.WriteStartObject();
            json.WriteString("code", anomaly.Code);
            json.WriteString("sheet", anomaly.Sheet);
            json.WriteString("firstRef", anomaly.FirstReference);
            json.WriteNumber("count", anomaly.Count);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        // This flag is written only after every sheet and anomaly, so JSON cut short by a throw
        // never contains it.
        json.WriteBoolean("complete", true);
        json.WriteEndObject();
        json.Flush();
        // The JSON is flushed before the ledger footer is written, so each output is finished in
        // turn.
        ledger?.WriteFooter(anomalies);
        ledger?.Flush();
        return new XlsxTextExportSummary(workbook.Sheets.Count, rows, cells, anomalies, sha256);
    }

    /// <summary>
    /// Returns a single column name when First equals Last. Otherwise it returns the two names
    /// joined by a colon, for example First 2 and Last 4 become the names of those columns
    /// separated by ':'.
    /// </summary>
    private static string ColumnRange(XlsxColumnRange range)
        => range.First == range.Last ? XlsxWorkbook.ColumnName(range.First) : XlsxWorkbook.ColumnName(range.First) + ":" + XlsxWorkbook.ColumnName(range.Last);

    private static void WriteWorkbook(XlsxJsonWriter json, XlsxWorkbook workbook)
    {
        json.WritePropertyName("workbook");
        json.WriteStartObject();
        // The date system is written as the year number, 1904 when the workbook uses it and 1900
        // otherwise.
        json.WriteNumber("dateSystem", workbook.Date1904 ? 1904 : 1900);
        json.WriteNumber("sharedStrings", workbook.SharedStringCount);

        json.WritePropertyName("properties");
        json.WriteStartArray();
        foreach (XlsxDocumentProperty property in workbook.Properties)
        {
            json.WriteStartObject();
            json.WriteString("set", property.Set);
            json.WriteString("name", property.Name);
            json.WriteString("value", property.Value);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WritePropertyName("definedNames");
        json.WriteStartArray();
        foreach (XlsxDefinedName name in workbook.DefinedNames)
        {
            json.WriteStartObject();
            json.WriteString("name", name.Name);
            json.WriteString("scope", ScopeOf(workbook, name));
            json.WriteBoolean("hidden", name.Hidden);
            json.WriteString("value", name.Value);
            json.WriteOptionalString("comment", name.Comment);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WritePropertyName("styles");
        json.WriteStartArray();
        foreach (XlsxCellStyle style in workbook.Styles)
        {
            json.WriteStartObject();
            json.WriteNumber("s", style.StyleIndex);
            json.WriteNumber("numFmtId", style.NumberFormatId);
            json.WriteString("formatCode", style.FormatCode);
            json.WriteString("kind", FormatKindName(style.FormatKind));
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WritePropertyName("parts");
        json.WriteStartArray();
        foreach (XlsxPartCount part in workbook.PartInventory)
        {
            json.WriteStartObject();
            json.WriteString("type", part.Type);
            json.WriteNumber("count", part.Count);
            json.WriteNumber("bytes", part.Bytes);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }

    /// <summary>
    /// Returns a sheet name only when the defined name carries a SheetIndex inside the sheet list.
    /// A missing or out-of-range index yields null, which the JSON writes as is and the ledger
    /// writes as an empty field.
    /// </summary>
    private static string? ScopeOf(XlsxWorkbook workbook, XlsxDefinedName name)
        => name.SheetIndex is { } index && index >= 0 && index < workbook.Sheets.Count
            ? workbook.Sheets[index].Name
            : null;

    /// <summary>
    /// Writes one sheet object and streams its rows. The details object is passed into ReadRows and
    /// read only after the loop ends, so the counts, dimension and metadata written after the rows
    /// come from it.
    /// </summary>
    private static XlsxSheetDetails WriteSheet(
        XlsxJsonWriter json,
        LedgerWriter? ledger,
        XlsxWorkbook workbook,
        XlsxSheetInfo sheet,
        CancellationToken cancellationToken)
    {
        json.WriteStartObject();
        json.WriteNumber("index", sheet.Index);
        json.WriteString("name", sheet.Name);
        json.WriteString("state", sheet.State);
        json.WriteString("kind", SheetKindName(sheet.Kind));
        json.WriteString("part", sheet.PartName);

        XlsxSheetDetails details = new();
        XlsxHeaderDetector headers = new();
        // Reused for every row and cleared at its start. Entry i holds the display for
        // row.Cells[i], and LedgerWriter.WriteRow depends on that alignment.
        List<(int ColumnIndex, string Display)> displays = [];
        ledger?.BeginSheet(sheet);

        json.WritePropertyName("rows");
        json.WriteStartArray();
        foreach (XlsxRow row in workbook.ReadRows(sheet, details, cancellationToken))
        {
            displays.Clear();
            json.BreakLineBeforeNextValue();
            json.WriteStartObject();
            // Row indexes are zero-based internally and written one-based, so RowIndex 0 becomes r
            // 1. The 1L makes the sum long.
            json.WriteNumber("r", row.RowIndex + 1L);
            if (row.Hidden)
                json.WriteBoolean("hidden", true);
            json.WritePropertyName("cells");
            json.WriteStartArray();
            foreach (XlsxCell cell in row.Cells)
            {
                XlsxCellStyle style = workbook.GetStyle(cell.StyleIndex);
                // The display is computed once per cell from its style and the workbook's date
                // system, then reused by WriteCell, the ledger and the header detector.
                string display = XlsxCellFormatter.Display(in cell, style, workbook.Date1904);
                displays.Add((cell.ColumnIndex, display));
                WriteCell(json, in cell, display);
            }
            json.WriteEndArray();
            json.WriteEndObject();
            ledger?.WriteRow(row, displays);
            // The detector sees each row after it has been written. Its result is only available
            // through Complete once the sheet's rows are exhausted.
            headers.Observe(row.RowIndex, displays);
        }
        json.WriteEndArray();

        XlsxHeader header = headers.Complete();
        json.WriteNumber("rowCount", details.RowCount);
        json.WriteNumber("cellCount", details.CellCount);
        json.WriteString("dimension", details.Dimension);
        // Hidden rows are converted to one-based text numbers here, matching r in the row objects.
        WriteStrings(json, "hiddenRows", details.HiddenRows.Select(row => (row + 1).ToString(CultureInfo.InvariantCulture)));
        WriteStrings(json, "hiddenColumns", details.HiddenColumns.Select(ColumnRange));
        WriteStrings(json, "mergedRanges", details.MergedRanges);
        WriteMetadata(json, details);
        WriteHeader(json, header);
        json.WriteEndObject();

        ledger?.EndSheet(details, header);
        return details;
    }

    /// <summary>
    /// Always writes the property, so an empty sequence produces an empty array rather than
    /// omitting the name.
    /// </summary>
    private static void WriteStrings(XlsxJsonWriter json, string name, IEnumerable<string> values)
    {
        json.WritePropertyName(name);
        json.WriteStartArray();
        foreach (string value in values)
            json.WriteString(value);
        json.WriteEndArray();
    }

    /// <summary>
    /// Column letters come from the index. Style 0 is left out to keep cells short. A cell without
    /// a value writes no v and no text.
    /// </summary>
    private static void WriteCell(XlsxJsonWriter json, in XlsxCell cell, string display)
    {
        json.WriteStartObject();
        json.WriteString("c", XlsxWorkbook.ColumnName(cell.ColumnIndex));
        json.WriteString("t", KindName(cell.Kind));
        if (cell.StyleIndex != 0)
            json.WriteNumber("s", cell.StyleIndex);
        if (cell.HasValue)
        {
            json.WriteString("v", cell.RawValue!);
            // An ordinal comparison means text appears only when the formatted display differs
            // from the raw value in any character. When the two are identical, readers take v as
            // the display.
            if (!string.Equals(display, cell.RawValue, StringComparison.Ordinal))
                json.WriteString("text", display);
        }

        // The formula text is always written. Type, reference and shared index are each written
        // only when present.
        if (cell.Formula is { } formula)
        {
            json.WritePropertyName("f");
            json.WriteStartObject();
            json.WriteString("text", formula.Text);
            json.WriteOptionalString("type", formula.Type);
            json.WriteOptionalString("ref", formula.Reference);
            json.WriteOptionalString("si", formula.SharedIndex);
            json.WriteEndObject();
        }

        json.WriteEndObject();
    }

    /// <summary>
    /// Each list is always written as an array, even when the sheet has no hyperlinks, validations,
    /// tables or comments.
    /// </summary>
    private static void WriteMetadata(XlsxJsonWriter json, XlsxSheetDetails details)
    {
        json.WritePropertyName("hyperlinks");
        json.WriteStartArray();
        foreach (XlsxHyperlink link in details.Hyperlinks)
        {
            json.WriteStartObject();
            json.WriteString("ref", link.Reference);
            json.WriteOptionalString("target", link.Target);
            json.WriteOptionalString("location", link.Location);
            json.WriteOptionalString("display", link.Display);
            json.WriteOptionalString("tooltip", link.Tooltip);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WritePropertyName("dataValidations");
        json.WriteStartArray();
        foreach (XlsxDataValidation validation in details.DataValidations)
        {
            json.WriteStartObject();
            json.WriteString("ref", validation.Reference);
            json.WriteString("type", validation.Type);
            json.WriteOptionalString("operator", validation.Operator);
            json.WriteOptionalString("formula1", validation.Formula1);
            json.WriteOptionalString("formula2", validation.Formula2);
            // The list property appears only when ListItems is non-null. That lets readers tell
            // "no list" apart from an empty list.
            if (validation.ListItems is not null)
                WriteStrings(json, "list", validation.ListItems);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WritePropertyName("tables");
        json.WriteStartArray();
        foreach (XlsxTable table in details.Tables)
        {
            json.WriteStartObject();
            json.WriteString("name", table.Name);
            json.WriteString("displayName", table.DisplayName);
            json.WriteString("ref", table.Reference);
            json.WriteNumber("headerRowCount", table.HeaderRowCount);
            json.WriteNumber("totalsRowCount", table.TotalsRowCount);
            WriteStrings(json, "columns", table.Columns);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WritePropertyName("comments");
        json.WriteStartArray();
        foreach (XlsxComment comment in details.Comments)
        {
            json.WriteStartObject();
            json.WriteString("ref", comment.Reference);
            json.WriteString("author", comment.Author);
            json.WriteString("text", comment.Text);
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    private static void WriteHeader(XlsxJsonWriter json, XlsxHeader header)
    {
        json.WritePropertyName("header");
        // A negative HeaderRowIndex means the detector found no header, and the property is
        // written as null instead of an object.
        if (header.HeaderRowIndex < 0)
        {
            json.WriteNull();
            return;
        }

        json.WriteStartObject();
        json.WriteNumber("row", header.HeaderRowIndex + 1L);
        json.WritePropertyName("titleRows");
        json.WriteStartArray();
        // Title row indexes are written one-based, like the header row itself.
        foreach (int row in header.TitleRowIndexes)
            json.WriteNumber(row + 1L);
        json.WriteEndArray();
        json.WriteNumber("dataRows", header.DataRowCount);
        json.WritePropertyName("columns");
        json.WriteStartArray();
        foreach (XlsxHeaderColumn column in header.Columns)
        {
            json.WriteStartObject();
            json.WriteString("c", column.Column);
            json.WriteString("name", column.Name);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }

    /// <summary>
    /// Maps cell kinds to the type codes used in the JSON. Any kind not listed, including plain
    /// numbers, falls to "n".
    /// </summary>
    internal static string KindName(XlsxCellKind kind) => kind switch
    {
        XlsxCellKind.SharedString => "s",
        XlsxCellKind.InlineString => "inlineStr",
        XlsxCellKind.FormulaString => "str",
        XlsxCellKind.Boolean => "b",
        XlsxCellKind.Error => "e",
        XlsxCellKind.IsoDate => "d",
        _ => "n"
    };

    /// <summary>
    /// Any format kind not listed falls back to "number".
    /// </summary>
    internal static string FormatKindName(XlsxNumberFormatKind kind) => kind switch
    {
        XlsxNumberFormatKind.Date => "date",
        XlsxNumberFormatKind.DateTime => "datetime",
        XlsxNumberFormatKind.Time => "time",
        XlsxNumberFormatKind.Elapsed => "elapsed",
        _ => "number"
    };

    /// <summary>
    /// Any sheet kind not listed is written as "other".
    /// </summary>
    internal static string SheetKindName(XlsxSheetKind kind) => kind switch
    {
        XlsxSheetKind.Worksheet => "worksheet",
        XlsxSheetKind.Chartsheet => "chartsheet",
        XlsxSheetKind.Dialogsheet => "dialogsheet",
        XlsxSheetKind.Macrosheet => "macrosheet",
        _ => "other"
    };

    /// <summary>
    /// Buffered writer for the line ledger. Output is UTF-8 without byte-order mark,
    /// and its logical records always end with LF.
    /// </summary>
    private sealed class LedgerWriter : IDisposable
    {
        private readonly StreamWriter _writer;
        private readonly StringBuilder _line = new();

        public LedgerWriter(Stream output)
        {
            // leaveOpen keeps the caller's stream alive when this writer is disposed. Setting
            // NewLine to "\n" makes every WriteLine end with LF regardless of platform.
            _writer = new StreamWriter(output, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 64 * 1024, leaveOpen: true)
            {
                NewLine = "\n"
            };
        }

        public void WriteHeader(string sourceFileName, string sha256, long bytes, XlsxWorkbook workbook)
        {
            // Header lines start with "# ". Lines starting "#property", "#defined-name", "#style"
            // and "#part" carry workbook tables, and per-sheet markers start with "## ".
            _writer.WriteLine("# wool-xlsx-ledger " + FormatVersion.ToString(CultureInfo.InvariantCulture));
            _writer.WriteLine("# source-file: " + XlsxText.LedgerEscape(sourceFileName));
            _writer.WriteLine("# source-sha256: " + sha256);
            _writer.WriteLine("# source-bytes: " + bytes.ToString(CultureInfo.InvariantCulture));
            _writer.WriteLine("# date-system: " + (workbook.Date1904 ? "1904" : "1900"));
            _writer.WriteLine("# shared-strings: " + workbook.SharedStringCount.ToString(CultureInfo.InvariantCulture));
            // These two lines describe the cell field layout and the character escaping, so the
            // ledger can be read without this code.
            _writer.WriteLine("# field: kind[style][:raw][␞display][␟formula]   kinds: n number, s shared string, i inline string, f formula string, b boolean, e error, d iso date; no ':' = no value");
            _writer.WriteLine($"# escapes: tab {(char)0x2409} LF {(char)0x240A} CR {(char)0x240D}, other controls as {(char)0x241B}xHH, literal U+2400-U+243F after {(char)0x241B}");
            foreach (XlsxDocumentProperty property in workbook.Properties)
                _writer.WriteLine($"#property {property.Set} {XlsxText.LedgerEscape(property.Name)}\t{XlsxText.LedgerEscape(property.Value)}");
            foreach (XlsxDefinedName name in workbook.DefinedNames)
                _writer.WriteLine($"#defined-name {XlsxText.LedgerEscape(name.Name)}\t{XlsxText.LedgerEscape(ScopeOf(workbook, name) ?? string.Empty)}\t{(name.Hidden ? "hidden" : "visible")}\t{XlsxText.LedgerEscape(name.Value)}");
            foreach (XlsxCellStyle style in workbook.Styles)
            {
                // Only style 0 and styles with a nonzero number format id are listed here. Other
                // styles still appear in the JSON styles array.
                if (style.NumberFormatId != 0 || style.StyleIndex == 0)
                    _writer.WriteLine($"#style {style.StyleIndex.ToString(CultureInfo.InvariantCulture)} {style.NumberFormatId.ToString(CultureInfo.InvariantCulture)} {FormatKindName(style.FormatKind)} {XlsxText.LedgerEscape(style.FormatCode ?? string.Empty)}");
            }

            foreach (XlsxPartCount part in workbook.PartInventory)
                _writer.WriteLine($"#part {part.Type} {part.Count.ToString(CultureInfo.InvariantCulture)} {part.Bytes.ToString(CultureInfo.InvariantCulture)}");
        }

        public void BeginSheet(XlsxSheetInfo sheet)
        {
            _writer.WriteLine($"## sheet {sheet.Index.ToString(CultureInfo.InvariantCulture)} {XlsxTextExport.SheetKindName(sheet.Kind)} {XlsxText.LedgerEscape(sheet.State)} {XlsxText.LedgerEscape(sheet.Name)}");
        }

        /// <summary>
        /// Writes the one-based row number, then one tab-separated field per column from column 0
        /// up to the last non-empty cell. Cells are expected in ascending column order.
        /// </summary>
        public void WriteRow(XlsxRow row, IReadOnlyList<(int ColumnIndex, string Display)> displays)
        {
            _line.Clear().Append((row.RowIndex + 1).ToString(CultureInfo.InvariantCulture));
            int assigned = 0;
            for (int i = 0; i < row.Cells.Count; i++)
            {
                XlsxCell cell = row.Cells[i];
                // Pads skipped columns with empty fields. For cells at columns 0 and 3, the first
                // gets no padding and assigned becomes 1. Before the second, two tabs are added,
                // so it lands in the fourth field after the row number: "5\tA\t\t\tB".
                while (assigned < cell.ColumnIndex)
                {
                    _line.Append('\t');
                    assigned++;
                }

                _line.Append('\t').Append(KindLetter(cell.Kind));
                // The style id follows the kind letter directly, with no separator, and is left
                // out for style 0.
                if (cell.StyleIndex != 0)
                    _line.Append(cell.StyleIndex.ToString(CultureInfo.InvariantCulture));
                if (cell.HasValue)
                {
                    // The colon marks that a value follows, so a field without a colon has no
                    // value even if a formula follows.
                    _line.Append(':');
                    XlsxText.AppendLedgerEscaped(_line, cell.RawValue!);
                    string display = displays[i].Display;
                    // As in the JSON, the display is appended only when it differs ordinally from
                    // the raw value.
                    if (!string.Equals(display, cell.RawValue, StringComparison.Ordinal))
                    {
                        _line.Append('␞');
                        XlsxText.AppendLedgerEscaped(_line, display);
                    }
                }

                if (cell.Formula is not null)
                {
                    // The formula comes after any value and display, and only its text is written.
                    // Type, reference and shared index stay JSON-only.
                    _line.Append('␟');
                    XlsxText.AppendLedgerEscaped(_line, cell.Formula!.Text);
                }

                // Counts the field just written, so the next cell's padding starts after this
                // column.
                assigned++;
            }

            _writer.WriteLine(_line.ToString());
        }

        public void EndSheet(XlsxSheetDetails details, XlsxHeader header)
        {
            // The dimension line appears only when the sheet reported one, and the header line
            // only when a header row was detected.
            if (details.Dimension is not null)
                _writer.WriteLine("# dimension: " + XlsxText.LedgerEscape(details.Dimension));
            if (header.HeaderRowIndex >= 0)
            {
                // Each header column is written as column=name, tab-separated, after the one-based
                // header row number.
                string columns = string.Join("\t", header.Columns.Select(column => column.Column + "=" + XlsxText.LedgerEscape(column.Name)));
                _writer.WriteLine("# header: row " + (header.HeaderRowIndex + 1).ToString(CultureInfo.InvariantCulture) + "\t" + columns);
            }

            WriteList("hidden-rows", details.HiddenRows.Select(row => (row + 1).ToString(CultureInfo.InvariantCulture)));
            WriteList("hidden-columns", details.HiddenColumns.Select(ColumnRange));
            WriteList("merged", details.MergedRanges);
            // Each record is one line of tab-separated escaped fields. The hyperlink tooltip and
            // the validation operator and list are not part of these lines.
            foreach (XlsxHyperlink link in details.Hyperlinks)
                _writer.WriteLine("# hyperlink: " + Join(link.Reference, link.Target, link.Location, link.Display));
            foreach (XlsxDataValidation validation in details.DataValidations)
                _writer.WriteLine("# validation: " + Join(validation.Reference, validation.Type, validation.Formula1, validation.Formula2));
            foreach (XlsxTable table in details.Tables)
                _writer.WriteLine("# table: " + Join(table.Name, table.DisplayName, table.Reference, string.Join(",", table.Columns)));
            foreach (XlsxComment comment in details.Comments)
                _writer.WriteLine("# comment: " + Join(comment.Reference, comment.Author, comment.Text));
        }

        /// <summary>
        /// Anomalies are written after the last sheet, and "# end" is always the final line.
        /// </summary>
        public void WriteFooter(IReadOnlyList<XlsxAnomaly> anomalies)
        {
            foreach (XlsxAnomaly anomaly in anomalies)
                _writer.WriteLine("# anomaly: " + Join(anomaly.Code, anomaly.Sheet, anomaly.FirstReference, anomaly.Count.ToString(CultureInfo.InvariantCulture)));
            _writer.WriteLine("# end");
        }

        public void Flush() => _writer.Flush();
        public void Dispose() => _writer.Dispose();

        /// <summary>
        /// Values are escaped and space-separated. When the sequence is empty, the joined text is
        /// empty and no line is written at all.
        /// </summary>
        private void WriteList(string name, IEnumerable<string> values)
        {
            string joined = string.Join(" ", values.Select(XlsxText.LedgerEscape));
            if (joined.Length != 0)
                _writer.WriteLine("# " + name + ": " + joined);
        }

        /// <summary>
        /// Null fields become empty strings before escaping, so each record keeps its field count.
        /// </summary>
        private static string Join(params string?[] fields) => string.Join("\t", fields.Select(field => XlsxText.LedgerEscape(field ?? string.Empty)));

        /// <summary>
        /// Single-letter kind codes for the ledger, matching the legend written by WriteHeader.
        /// Unlisted kinds fall back to 'n'.
        /// </summary>
        private static char KindLetter(XlsxCellKind kind) => kind switch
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
}
