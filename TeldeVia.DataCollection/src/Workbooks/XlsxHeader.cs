/*
 * Finds the header row of a sheet that arrives one row at a time and assigns unique column names.
 * Observe buffers the first ten rows that contain any text, and Decide then picks the header among
 * them; after that, rows only update a count and the set of used columns. Complete must follow the
 * last row: it decides on a shorter buffer if needed and names each column that has a header or
 * data.
 */
namespace TeldeVia.DataCollection.Workbooks;

sealed record XlsxHeaderColumn(int ColumnIndex, string Column, string Name);

sealed record XlsxHeader(
    int HeaderRowIndex,
    IReadOnlyList<int> TitleRowIndexes,
    IReadOnlyList<XlsxHeaderColumn> Columns,
    int DataRowCount);

sealed class XlsxHeaderDetector
{
    public const int ProbeRows = 10;

    readonly List<(int RowIndex, Dictionary<int, string> Cells)> _probe = new();
    readonly SortedSet<int> _dataColumns = [];
    List<int> _titleRows = new();
    int _headerRowIndex = -1;
    Dictionary<int, string>? _headerTexts;
    int _dataRows;

    public void Observe(
        int rowIndex,
        IReadOnlyList<(int ColumnIndex, string Text)> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);

        Dictionary<int, string>? texts = null;
        foreach ((int column, string text) in cells)
        {
            // Only empty strings are skipped, so whitespace counts as content. Rows with no text
            // are ignored entirely and count as neither title nor data.
            if (text.Length <= 0)
            {
                continue;
            }
            texts ??= [];
            texts[column] = text;
        }

        if (texts is null)
        {
            return;
        }

        if (_headerTexts is not null)
        {
            CountDataRow(texts);
            return;
        }

        _probe.Add((rowIndex, texts));
        if (_probe.Count >= ProbeRows)
        {
            Decide();
        }
    }

    public XlsxHeader Complete()
    {
        if (_headerTexts is null)
        {
            Decide();
        }
        if (_headerTexts is null)
        {
            // No row had any text, so there is no header and there are no columns.
            return new(-1, [], [], 0);
        }

        SortedSet<int> columns = new(_dataColumns);
        columns.UnionWith(_headerTexts.Keys);
        HashSet<string> headers = new(
            [.. _headerTexts.Values],
            StringComparer.OrdinalIgnoreCase);
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> suffixes = new(StringComparer.OrdinalIgnoreCase);
        List<XlsxHeaderColumn> result = new(columns.Count);
        foreach (int columnIndex in columns)
        {
            string column = XlsxWorkbook.ColumnName(columnIndex);
            bool hasHeader = _headerTexts.TryGetValue(
                columnIndex,
                out string? headerName);
            string baseName = hasHeader ? headerName! : "Column_" + column;
            string name = baseName;
            // Names are unique regardless of case. A repeated header, or a generated Column_ name
            // that equals some header text, gets a suffix that skips existing header texts and
            // names already used: headers Id, id and Id_2 become Id, id_3 and Id_2.
            if (used.Contains(name) || (!hasHeader && headers.Contains(name)))
            {
                int suffix = suffixes.GetValueOrDefault(baseName, 2);
                do
                {
                    name = baseName + "_" + suffix++.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                } while (headers.Contains(name) || used.Contains(name));
                suffixes[baseName] = suffix;
            }
            used.Add(name);
            result.Add(new(columnIndex, column, name));
        }

        return new(
            _headerRowIndex,
            _titleRows,
            result,
            _dataRows);
    }

    void Decide()
    {
        if (_probe.Count == 0)
        {
            return;
        }

        int maxCells = _probe.Max(static row => row.Cells.Count);
        // The header is the first buffered row with at least half as many texts as the fullest
        // row, rounded up. With a widest row of 5 cells the threshold is 3, so a one-cell row
        // above it becomes a title row. The fullest row always qualifies, so a match exists.
        int threshold = Math.Max(1, (maxCells + 1) / 2);
        int header = _probe.FindIndex(
            row => row.Cells.Count >= threshold);
        _headerRowIndex = _probe[header].RowIndex;
        _headerTexts = _probe[header].Cells;
        // Rows before the header become title rows, and rows after it are counted as data.
        _titleRows = [.. _probe.Take(header).Select(static row => row.RowIndex)];
        foreach (var row in _probe.Skip(header + 1))
        {
            CountDataRow(row.Cells);
        }
        _probe.Clear();
    }

    void CountDataRow(Dictionary<int, string> texts)
    {
        _dataRows++;
        _dataColumns.UnionWith(texts.Keys);
    }
}
