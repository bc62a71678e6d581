/*
 * Mutable per-sheet summary whose scalar values can be set only from within this assembly and
 * whose lists start empty and are filled in place.
 */
namespace TeldeVia.DataCollection.Workbooks;

internal sealed class XlsxSheetDetails
{
    public string? Dimension { get; internal set; }
    public long CellCount { get; internal set; }
    public int RowCount { get; internal set; }
    /// <summary>
    /// Stays false until code in this assembly sets it.
    /// </summary>
    public bool IsComplete { get; internal set; }
    public List<XlsxColumnRange> HiddenColumns { get; } = [];
    public List<int> HiddenRows { get; } = [];
    public List<string> MergedRanges { get; } = [];
    public List<XlsxHyperlink> Hyperlinks { get; } = [];
    public List<XlsxDataValidation> DataValidations { get; } = [];
    public List<XlsxTable> Tables { get; } = [];
    public List<XlsxComment> Comments { get; } = [];
}
