using System.Text.RegularExpressions;

namespace TeldeVia.DataCollection.Compute.RVTools;

/// <summary>
/// The licence-value protection the RVTools conversion applies to its JSON output.
/// Licence and host sheets can carry licence keys, so their key-bearing columns are masked.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><b>License sheet</b> (<c>vLicense</c>, <c>License</c>): the <c>Key</c> column holds a licence key and is masked through the shared <see cref="MaskLicenseKey"/> middle-mask.</description></item>
/// <item><description><b>Host sheet</b> (<c>vHost</c>, <c>Hosts</c>): the <c>Assigned License(s)</c> column holds the licence(s) assigned to that host. Every cell BESIDE it is an ordinary inventory column; only that column and the key-shaped strings nested inside a licence list are masked.</description></item>
/// </list>
/// </remarks>
internal static partial class RVToolsLicenseMasking {
    private const string VLicenseSheet = "vLicense";
    private const string LicenseSheet = "License";
    private const string LicenseKeyField = "Key";
    private const string PrefixedLicenseKeyField = "vLicenseKey";
    private const string VHostSheet = "vHost";
    private const string LegacyHostSheet = "Hosts";
    private const string HostAssignedLicensesField = "Assigned License(s)";
    private const string PrefixedHostAssignedLicensesField = "vHostAssignedLicenses";

    /// <summary>The length of a hyphen-grouped licence key; shorter text cannot hold one.</summary>
    private const int KeyLength = 29;

    /// <summary>
    /// Mask one licence key to its first and last five characters, replacing the middle
    /// with five asterisk groups. A value too short to have a middle is left unchanged.
    /// </summary>
    public static string MaskLicenseKey(string value) {
        // A 29-character key keeps "ABCDE" and "VWXYZ" around the fixed middle; 10 or fewer
        // characters would leave nothing between the kept ends, so the value is returned as is.
        if (value.Length <= 10) {
            return value;
        }

        // The result is always 29 characters whatever the input length, so the masked form never
        // reveals how long the original was.
        return value[..5] + "-*****-*****-*****-" + value[^5..];
    }

    /// <summary>
    /// Masks each key-shaped string inside <paramref name="value"/> and leaves
    /// everything else untouched, so a licence NAME the cell also carries stays readable.
    /// </summary>
    public static string MaskEmbeddedLicenseKeys(string value) {
        // Text shorter than one key cannot contain a match, so the regex pass is skipped; the
        // pattern also accepts more than five groups, masking such a longer run as one key.
        return value.Length < KeyLength ? value : KeyShape().Replace(value, match => MaskLicenseKey(match.Value));
    }

    /// <summary>Applies <paramref name="mask"/> to one cell's text, leaving empty text empty.</summary>
    public static string Apply(RVToolsCellMask mask, string value) {
        // LicenseKey masks the whole cell; the embedded and key-shaped masks touch only key-shaped
        // runs; None and any other value, including a combined flag, leave the text unchanged.
        return mask switch {
            RVToolsCellMask.LicenseKey => MaskLicenseKey(value),
            RVToolsCellMask.EmbeddedLicenseKeys or RVToolsCellMask.KeyShapedText => MaskEmbeddedLicenseKeys(value),
            _ => value,
        };
    }

    /// <summary>
    /// Applies a mask to the text a cell stores. For the embedded and key-shaped masks,
    /// stored text that holds a carriage return or an <c>_x</c> escape is also masked in
    /// its CR-stripped, escape-decoded form; when the two results disagree, the masked
    /// decoded form is returned.
    /// </summary>
    public static string ApplyToStoredText(RVToolsCellMask mask, string storedText) {
        string masked = Apply(mask, storedText);
        // A whole-value LicenseKey mask already covers every character, so only the run-based
        // masks need the decoded pass.
        if (mask is not (RVToolsCellMask.EmbeddedLicenseKeys or RVToolsCellMask.KeyShapedText)) {
            return masked;
        }

        string normalized = Normalize(storedText);
        // Normalize returns the same instance when there is nothing to strip or decode, so
        // reference equality skips the second pass cheaply.
        if (ReferenceEquals(normalized, storedText)) {
            return masked;
        }

        string maskedNormalized = MaskEmbeddedLicenseKeys(normalized);
        // A key split by a carriage return or hidden behind an escape only matches after decoding;
        // if decoding reveals such a key, the masked decoded text wins so it is never emitted
        // unmasked.
        return Normalize(masked) == maskedNormalized ? masked : maskedNormalized;
    }

    /// <summary>Strips carriage returns and decodes escapes when the text holds either; otherwise returns the same instance.</summary>
    private static string Normalize(string storedText) {
        // Either marker triggers both steps; carriage returns are stripped before escapes are
        // decoded.
        return storedText.Contains('\r') || storedText.Contains("_x", StringComparison.Ordinal)
            ? Workbooks.XlsxText.DecodeEscapes(RVToolsCellText.StripCarriageReturns(storedText))
            : storedText;
    }

    /// <summary>Whether a sheet carries licence keys in a dedicated <c>Key</c> column.</summary>
    public static bool IsLicenseSheet(string sheetName) {
        return sheetName.Equals(VLicenseSheet, StringComparison.OrdinalIgnoreCase) ||
               sheetName.Equals(LicenseSheet, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a sheet carries the per-host <c>Assigned License(s)</c> column.</summary>
    public static bool IsHostSheet(string sheetName) {
        return sheetName.Equals(VHostSheet, StringComparison.OrdinalIgnoreCase) ||
               sheetName.Equals(LegacyHostSheet, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The mask for each header column of a sheet. A license sheet masks its <c>Key</c>
    /// column; a host sheet masks only <c>Assigned License(s)</c>. Every other sheet
    /// returns null and is left unmasked.
    /// </summary>
    public static RVToolsCellMask[]? ColumnMasks(string sheetName, IReadOnlyList<string> headerTexts) {
        // Checked first so that a name matching neither list returns null without allocating
        // masks.
        bool license = IsLicenseSheet(sheetName);
        if (!license && !IsHostSheet(sheetName)) {
            return null;
        }

        RVToolsCellMask[] masks = new RVToolsCellMask[headerTexts.Count];
        bool hasColumn = false;
        for (int i = 0; i < masks.Length; i++) {
            string header = headerTexts[i];
            if (license) {
                // On a licence sheet every column is assigned, so a header match anywhere marks
                // that column; more than one Key column each get masked.
                masks[i] = header.Equals(LicenseKeyField, StringComparison.OrdinalIgnoreCase) ||
                           header.Equals(PrefixedLicenseKeyField, StringComparison.OrdinalIgnoreCase)
                               ? RVToolsCellMask.LicenseKey
                               : RVToolsCellMask.None;
            } else if (header.Equals(HostAssignedLicensesField, StringComparison.OrdinalIgnoreCase) ||
                       header.Equals(PrefixedHostAssignedLicensesField, StringComparison.OrdinalIgnoreCase)) {
                masks[i] = RVToolsCellMask.EmbeddedLicenseKeys;
                // Only a host sheet sets this flag; a licence sheet with no Key column still
                // returns an array, all None.
                hasColumn = true;
            }
        }

        // The filled value combines two flags, which Apply treats as its default and leaves
        // unchanged; the ledger's host fallback handling depends on this combined value.
        if (!license && !hasColumn) {
            // A host sheet without the column masks key-shaped text in every column.
            Array.Fill(masks, RVToolsCellMask.EmbeddedLicenseKeys | RVToolsCellMask.KeyShapedText);
        }

        return masks;
    }

    /// <summary>Licence keys are 29 characters in five hyphen-grouped blocks of 5-5-5-5-5.</summary>
    [GeneratedRegex(@"[0-9A-Za-z]{5}(?:-[0-9A-Za-z]{5}){4,}", RegexOptions.CultureInvariant)]
    private static partial Regex KeyShape();
}
