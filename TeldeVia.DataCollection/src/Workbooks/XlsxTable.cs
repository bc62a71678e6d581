/*
 * Describes a table by name, display name, reference, header and totals row counts, and read-only
 * column names.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace TeldeVia.DataCollection.Workbooks;

internal sealed record XlsxTable(
    string Name,
    string DisplayName,
    string Reference,
    int HeaderRowCount,
    int TotalsRowCount,
    IReadOnlyList<string> Columns);
