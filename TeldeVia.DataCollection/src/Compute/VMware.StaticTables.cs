/*
 * Static lookup tables and one parsing helper for the VMware partial class: privilege and SOAP
 * operation names, a metricId tag pattern, entity ranks, file-name characters, JSON output options
 * and a request time margin.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TeldeVia.DataCollection.Compute;

public partial class VMware : IDisposable, IAsyncDisposable
{
    internal static readonly string[] AccountAccessPrivileges =
    [
        "System.Anonymous",
        "System.View",
        "System.Read",
        "Datastore.Browse",
        "StorageProfile.View",
        "Global.Diagnostics",
        "Authorization.ModifyPermissions",
    ];
    // SOAP operations treated as long inventory operations.
    private static readonly string[] LongInventoryOps = ["RetrievePropertiesEx", "RetrieveProperties", "QueryAvailablePerfMetric"];
    // metricId serialization lines (MetricId-based performance counter form).
    private static readonly Regex MetricIdRegex = new("<\\w*:?metricId>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Ranks four entity types case-insensitively, so "hostsystem" gets 1 like "HostSystem"; any
    /// other type has no entry.
    /// </summary>
    private static readonly Dictionary<string, int> _entityOrder = new(StringComparer.OrdinalIgnoreCase) { ["VirtualMachine"] = 0, ["HostSystem"] = 1, ["Datastore"] = 2, ["Datacenter"] = 3 };
    /// <summary>
    /// Held as a set so each character check is a hash lookup rather than an array scan.
    /// </summary>
    private static readonly HashSet<char> InvalidFileNameChars = [.. Path.GetInvalidFileNameChars()];
    private static readonly JsonSerializerOptions ConnectivityJsonOptions = new() { WriteIndented = true };
    private static readonly TimeSpan DatastoreBrowserRequestTimeoutMargin = TimeSpan.FromSeconds(5);

    // Returns the number n from a "Datastore_<n>.xml" metadata path; 0 when
    // the suffix is not a number.
    internal static int DatastoreBrowserNumericSuffix(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        // The stem must be at least ten characters or the slice throws; NumberStyles.None rejects
        // signs and spaces, so "Datastore_12.xml" gives 12 while "Datastore_-3", "Datastore_" or
        // an overflowing number gives 0.
        return int.TryParse(stem["Datastore_".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }
}
