using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

using TeldeVia.Core.Models.Compute;
using TeldeVia.DataCollection.Workbooks;

namespace TeldeVia.DataCollection.Compute.RVTools;

/// <summary>
/// Streams an RVTools <c>.xlsx</c> export straight into the contract-v1 JSON document —
/// no XML merge file, no ZIP round trip.
/// </summary>
/// <remarks>
/// The sheet, row and column structure is reproduced as RVTools writes it: each sheet
/// with a header row becomes a property holding one object per data row, keyed by the
/// header texts, and every cell becomes its rendered text (empty when absent). Dates are
/// rendered through <see cref="RVToolsCellText"/> using the styles
/// <see cref="RVToolsNumberFormats"/> classifies as dates, and licence keys are masked
/// through <see cref="RVToolsLicenseMasking"/>.
/// </remarks>
internal static class RVToolsWorkbookParser {
    private const string VInfoSheet = "vInfo";
    private const string VHostSheet = "vHost";
    private const string VClusterSheet = "vCluster";

    private const string DeviceName = "VMware vCenter";
    private const string DeviceModel = "RVTools Export";
    private const string DeviceVersion = "RVTools";

    public static async Task<RVToolsMetadata> ParseAsync(
        string xlsxPath,
        Stream jsonOut,
        ILogger log,
        CancellationToken ct,
        IProgress<double>? progress = null,
        Stream? ledgerOut = null,
        XlsxReadLimits? limits = null,
        RVToolsJsonContract contract = RVToolsJsonContract.V1) {
        ArgumentNullException.ThrowIfNull(xlsxPath);
        ArgumentNullException.ThrowIfNull(jsonOut);
        ArgumentNullException.ThrowIfNull(log);
        if (contract != RVToolsJsonContract.V1) {
            throw new ArgumentOutOfRangeException(nameof(contract), contract, "Only the v1 RVTools JSON contract is implemented.");
        }

        limits ??= XlsxReadLimits.Default;

        string sourceFilename = Path.GetFileName(xlsxPath);
        InventoryCounts counts = new InventoryCounts();
        bool hasVirtualMachineInventoryTab = false;
        bool hasHostInventoryTab = false;
        bool hasClusterInventoryTab = false;

        await using XlsxJsonWriter jw = new XlsxJsonWriter(jsonOut, 65536);
        await using FileStream source = new FileStream(
            xlsxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 65536, FileOptions.SequentialScan);
        // Yields before the synchronous open and length check so the caller regains control before
        // any blocking file work.
        await Task.Yield();

        // Fail an oversized document before any conversion work.
        if (source.Length > limits.MaxArchiveBytes) {
            throw XlsxReadException.Limit("archive-bytes", "The workbook file is larger than the allowed size.");
        }

        // The ledger's source SHA-256 is taken over the same open stream before the
        // workbook is opened, then the stream is rewound.
        string? sourceSha256 = null;

        if (ledgerOut != null) {
            // Hashing reads to the end of the stream; without the rewind the workbook would open
            // at end of file.
            sourceSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(source, ct).ConfigureAwait(false));
            source.Position = 0;
        }

        using (XlsxWorkbook workbook = XlsxWorkbook.Open(source, limits, ct)) {
            // Checked before writing anything, so a workbook already flagged in its parts never
            // starts a JSON document.
            FailOnUnknownNamespace(workbook);
            // Indexed by style index; Render falls back to style 0 for an index outside this
            // array.
            bool[] legacyDateStyles = [.. workbook.Styles.Select(style => RVToolsNumberFormats.IsDateFormat(style.NumberFormatId, style.FormatCode))];
            RVToolsCellLedgerWriter? ledger = ledgerOut == null ? null : new RVToolsCellLedgerWriter(ledgerOut);
            int anomalyCount = 0;

            try {
                ledger?.WriteHeader(sourceFilename, sourceSha256, source.Length, workbook, legacyDateStyles);
                jw.WriteStartObject();

                int total = workbook.Sheets.Count;
                foreach (XlsxSheetInfo sheet in workbook.Sheets) {
                    ct.ThrowIfCancellationRequested();
                    hasVirtualMachineInventoryTab |= sheet.Name.Equals(VInfoSheet, StringComparison.OrdinalIgnoreCase);
                    hasHostInventoryTab |= sheet.Name.Equals(VHostSheet, StringComparison.OrdinalIgnoreCase);
                    hasClusterInventoryTab |= sheet.Name.Equals(VClusterSheet, StringComparison.OrdinalIgnoreCase);
                    ledger?.BeginSheet(sheet);
                    WriteSheet(jw, workbook, legacyDateStyles, sheet, ledger, counts, ct);
                    // Between sheets, not just in preflight: an unknown namespace met while
                    // reading a sheet stops the conversion before the document completes.
                    FailOnUnknownNamespace(workbook);
                    // Assumes sheet indexes run 0 to total-1, so the last sheet reports 100.
                    progress?.Report(((sheet.Index + 1) * 100.0) / total);
                }

                jw.WriteEndObject();
                await jw.FlushAsync(ct).ConfigureAwait(false);

                IReadOnlyList<XlsxAnomaly> anomalies = workbook.Anomalies;
                anomalyCount = anomalies.Sum(anomaly => anomaly.Count);
                if (anomalies.Count > 0) {
                    log.LogWarning("RVTools workbook read with {AnomalyKinds} kinds of lenient input: {Anomalies}", anomalies.Count, string.Join(", ", anomalies.Select(item => $"{item.Code} x{item.Count}")));
                }

                if (ledger != null) {
                    ledger.WriteAnomalies(anomalies);
                    await ledger.FlushAsync(ct).ConfigureAwait(false);
                }
            } finally {
                // The ledger is disposed even when conversion throws, so its stream is released;
                // the JSON writer is released by its own await using.
                if (ledger != null) {
                    await ledger.DisposeAsync().ConfigureAwait(false);
                }
            }

            List<string> details = [];
            if (counts.VirtualMachines > 0) {
                details.Add($"Virtual Machines: {counts.VirtualMachines}");
            }

            if (counts.Hosts > 0) {
                details.Add($"ESX Hosts: {counts.Hosts}");
            }

            if (counts.Clusters > 0) {
                details.Add($"Clusters: {counts.Clusters}");
            }

            details.Add("Source File: " + sourceFilename);

            return new RVToolsMetadata {
                VirtualMachineCount = counts.VirtualMachines,
                HostCount = counts.Hosts,
                ClusterCount = counts.Clusters,
                ReaderAnomalyCount = anomalyCount,
                HasVirtualMachineInventoryTab = hasVirtualMachineInventoryTab,
                HasHostInventoryTab = hasHostInventoryTab,
                HasClusterInventoryTab = hasClusterInventoryTab,
                SourceFilename = sourceFilename,
                Device = counts.VirtualMachines > 0 ? DeviceName : string.Empty,
                DeviceModel = counts.VirtualMachines > 0 ? DeviceModel : string.Empty,
                DeviceVersion = counts.VirtualMachines > 0 ? DeviceVersion : string.Empty,
                ScanDetails = string.Join(", ", details),
            };
        }
    }

    private static void WriteSheet(
        XlsxJsonWriter jw,
        XlsxWorkbook workbook,
        bool[] legacyDateStyles,
        XlsxSheetInfo sheet,
        RVToolsCellLedgerWriter? ledger,
        InventoryCounts counts,
        CancellationToken ct) {
        using IEnumerator<XlsxRow> enumerator = workbook.ReadRows(sheet, cancellationToken: ct).GetEnumerator();
        // No property is written, so a completely empty sheet is absent from the JSON rather than
        // an empty array.
        if (!enumerator.MoveNext()) {
            // A sheet with no rows at all writes nothing.
            return;
        }

        bool licenseSheet = RVToolsLicenseMasking.IsLicenseSheet(sheet.Name);

        // Header row: only when it really is row index 0 of a non-empty row.
        XlsxRow firstRow = enumerator.Current;
        // RowIndex is zero-based, so 0 is the sheet's first row; an empty first row also counts as
        // no header.
        if (firstRow.RowIndex != 0 || firstRow.Cells.Count == 0) {
            // A sheet whose rows start below row 1 has no header to find a Key column
            // by, so a licence sheet is withheld from the ledger; other sheets ledger
            // their rows without column masks. No JSON is written for such a sheet.
            RVToolsCellLedgerWriter? rowLedger = licenseSheet ? null : ledger;
            if (licenseSheet) {
                ledger?.WriteWithheld("license sheet without a row 1 header");
            }

            // A header-less host sheet still masks at key shape.
            RVToolsCellMask fallback = RVToolsLicenseMasking.IsHostSheet(sheet.Name) ? RVToolsCellMask.KeyShapedText : RVToolsCellMask.None;
            rowLedger?.WriteRow(firstRow, null, isHeader: false, withholdBeyondHeader: false, fallback);
            while (enumerator.MoveNext()) {
                ct.ThrowIfCancellationRequested();
                rowLedger?.WriteRow(enumerator.Current, null, isHeader: false, withholdBeyondHeader: false, fallback);
            }

            return;
        }

        IReadOnlyList<XlsxCell> cells = firstRow.Cells;
        // Width comes from the last header cell, so a data cell to the right of the last header is
        // never written to JSON.
        int width = cells[cells.Count - 1].ColumnIndex + 1;
        string[] columns = new string[width];
        bool[] headerRendersFormulaText = new bool[width];
        int cursor = 0;
        for (int col = 0; col < width; col++) {
            if (TryCell(cells, ref cursor, col, out XlsxCell cell)) {
                columns[col] = Render(cell, workbook, legacyDateStyles);
                headerRendersFormulaText[col] = RVToolsCellText.RendersFormulaText(cell);
            } else {
                // A gap in the header gets a positional name, for example "Column3", so every
                // column has a key.
                columns[col] = $"Column{col}";
            }
        }

        // License sheets mask their Key column, host sheets their Assigned License(s)
        // column; every other sheet gets no masks.
        RVToolsCellMask[]? masks = RVToolsLicenseMasking.ColumnMasks(sheet.Name, columns);

        bool hostSheet = RVToolsLicenseMasking.IsHostSheet(sheet.Name);

        // A host column masks its KEY-SHAPED strings wherever they sit in the value, so a
        // column HEADER bearing one is masked with the same rule; a header without a key
        // is unchanged.
        string[] keys = new string[width];
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int col = 0; col < width; col++) {
            // Host headers are masked because header text becomes JSON property names, which would
            // otherwise expose a key.
            string baseKey = hostSheet
                ? headerRendersFormulaText[col]
                    ? RVToolsLicenseMasking.ApplyToStoredText(RVToolsCellMask.KeyShapedText, columns[col])
                    : RVToolsLicenseMasking.MaskEmbeddedLicenseKeys(columns[col])
                : columns[col];
            string key = baseKey;

            // Keys are de-duplicated case-insensitively, and the counter must never land
            // on a key ALREADY PRESENT (a header row "h_1","h","h" would otherwise mint a
            // second "h_1"), so it increments until the candidate is genuinely unseen.
            int suffix = 1;
            while (!seen.Add(key)) {
                // Example: headers "h","h","h" give "h","h_1","h_2"; the suffix continues from
                // where it stopped rather than restarting.
                key = $"{baseKey}_{suffix++}";
            }

            keys[col] = key;
        }

        // A licence sheet whose header row names no Key column is withheld from the
        // ledger once, with its reason; its JSON is still written.
        RVToolsCellLedgerWriter? licenseLedger = ledger;
        // Also true for a non-licence sheet, which is harmless because the next check requires a
        // licence sheet.
        bool keylessLicenseSheet = masks == null || Array.IndexOf(masks, RVToolsCellMask.LicenseKey) < 0;
        if (licenseSheet && keylessLicenseSheet) {
            ledger?.WriteWithheld("license sheet without a Key column");
            licenseLedger = null;
        }

        // A host sheet ledgers its unmasked header columns at key shape and uses
        // key shape as the fallback mask.
        RVToolsCellMask fallbackSentinel = hostSheet ? RVToolsCellMask.KeyShapedText : RVToolsCellMask.None;
        RVToolsCellMask[]? ledgerMasks = hostSheet
            ? Array.ConvertAll(masks!, mask => mask == RVToolsCellMask.None ? RVToolsCellMask.KeyShapedText : mask)
            : masks;
        licenseLedger?.WriteRow(firstRow, ledgerMasks, isHeader: true, licenseSheet, fallbackSentinel);

        // The property name is the raw sheet name; sheet names are not masked.
        jw.WritePropertyName(sheet.Name);
        jw.WriteStartArray();

        while (enumerator.MoveNext()) {
            ct.ThrowIfCancellationRequested();
            XlsxRow row = enumerator.Current;

            // The ledger receives the raw row with column masks before the JSON rendering for the
            // same row.
            licenseLedger?.WriteRow(row, masks, isHeader: false, licenseSheet, fallbackSentinel);

            bool allEmpty = true;
            cursor = 0;

            jw.WriteStartObject();
            for (int col = 0; col < width; col++) {
                jw.WritePropertyName(keys[col]);
                bool rendersFormulaText = false;
                string? text = null;
                if (TryCell(row.Cells, ref cursor, col, out XlsxCell cell)) {
                    text = Render(cell, workbook, legacyDateStyles);
                    rendersFormulaText = RVToolsCellText.RendersFormulaText(cell);
                }

                // Empty or absent cells skip masking and are written as empty strings.
                if (masks != null && masks[col] != RVToolsCellMask.None && !string.IsNullOrEmpty(text)) {
                    // A cell that renders formula text is masked against its stored text;
                    // any other cell masks its rendered value.
                    text = rendersFormulaText
                        ? RVToolsLicenseMasking.ApplyToStoredText(masks[col], text)
                        : RVToolsLicenseMasking.Apply(masks[col], text);
                }

                if (!string.IsNullOrEmpty(text)) {
                    allEmpty = false;
                }

                jw.WriteString(text ?? string.Empty);
            }
            jw.WriteEndObject();

            // Rows with at least one non-empty cell count toward the inventory totals.
            if (!allEmpty) {
                // Case-sensitive, unlike the tab checks in ParseAsync, so a sheet named "VINFO"
                // sets the tab flag but adds no counts.
                switch (sheet.Name) {
                    case VInfoSheet:
                        counts.VirtualMachines++;
                        break;
                    case VHostSheet:
                        counts.Hosts++;
                        break;
                    case VClusterSheet:
                        counts.Clusters++;
                        break;
                }
            }
        }

        jw.WriteEndArray();
    }

    /// <summary>
    /// Refuses a workbook whose data sits in an XML namespace the reader does not
    /// support, so a partial inventory is never converted.
    /// </summary>
    private static void FailOnUnknownNamespace(XlsxWorkbook workbook) {
        // Matches by anomaly code, so any reader step that records this code stops the conversion.
        if (workbook.Anomalies.Any(anomaly => anomaly.Code == "xml:unknown-namespace")) {
            throw new XlsxReadException(
                "xml:unknown-namespace",
                "The workbook stores its data in an XML namespace this reader does not support, so it cannot be converted faithfully. Export it again from RVTools and try again.");
        }
    }

    private static string Render(in XlsxCell cell, XlsxWorkbook workbook, bool[] legacyDateStyles) {
        // An out-of-range or negative style index is rendered with style 0's date flag.
        int styleIndex = cell.StyleIndex >= 0 && cell.StyleIndex < legacyDateStyles.Length ? cell.StyleIndex : 0;
        return RVToolsCellText.Render(cell, legacyDateStyles[styleIndex], workbook.Date1904);
    }

    /// <summary>
    /// Finds the cell at <paramref name="column"/> in a row's ascending cell list,
    /// advancing a merge cursor. Returns false for a column the row does not populate —
    /// either a gap or past the end of the row — which the caller writes as empty.
    /// </summary>
    private static bool TryCell(IReadOnlyList<XlsxCell> cells, ref int cursor, int column, out XlsxCell cell) {
        // The cursor only moves forward, so calls for one row must ask for columns in ascending
        // order with the cursor reset per row.
        while (cursor < cells.Count && cells[cursor].ColumnIndex < column) {
            cursor++;
        }

        if (cursor < cells.Count && cells[cursor].ColumnIndex == column) {
            cell = cells[cursor];
            return true;
        }

        cell = default;
        return false;
    }

    /// <summary>
    /// A class rather than a struct so WriteSheet can increment the totals the caller reads
    /// afterwards.
    /// </summary>
    private sealed class InventoryCounts {
        public int VirtualMachines { get; set; }
        public int Hosts { get; set; }
        public int Clusters { get; set; }
    }
}
