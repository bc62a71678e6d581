namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// Names the scan asks Unisphere for without having read them from the server first: the REST
/// API versions it knows, newest first, and the metrics it reads per performance category.
/// A Standard scan checks the metrics against what the array offers before asking.
/// </summary>
internal static class PowerMaxLiveFieldGuesses
{
    /// <summary>Unisphere for PowerMax 10.3 down to 10.0, then 9.2 down to 9.0.</summary>
    internal static readonly string[] KnownApiVersions = ["103", "102", "101", "100", "92", "91", "90"];

    internal static readonly string[] ArrayMetrics =
        ["HostIOs", "HostMBs", "HostReads", "HostWrites", "ReadResponseTime", "WriteResponseTime", "PercentCacheWP"];

    internal static readonly string[] StorageGroupMetrics =
        ["HostIOs", "HostMBs", "HostReads", "HostWrites", "ResponseTime", "ReadResponseTime", "WriteResponseTime"];

    internal static readonly string[] FeDirectorMetrics =
        ["HostIOs", "HostMBs", "PercentBusy", "ReadResponseTime", "WriteResponseTime"];

    internal static readonly string[] FePortMetrics =
        ["IOs", "MBs", "PercentBusy", "ResponseTime"];

    internal static readonly string[] SrpMetrics =
        ["HostIOs", "HostMBs", "ResponseTime", "UsedCapacity", "TotalSRPCapacity"];
}
