namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>Values fixed for the PowerMax Live scan.</summary>
internal static class PowerMaxLiveConstants
{
    /// <summary>How long one attempt of one request may take.</summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);

    /// <summary>The performance a Quick check reads, ending at the newest sample.</summary>
    internal static readonly TimeSpan QuickCheckWindow = TimeSpan.FromHours(1);

    /// <summary>The most performance a Standard scan reads back from the newest sample.</summary>
    internal static readonly TimeSpan DiagnosticWindow = TimeSpan.FromDays(15);

    /// <summary>The length of one performance read.</summary>
    internal static readonly TimeSpan ChunkLength = TimeSpan.FromDays(1);

    /// <summary>Whether every request is also logged at Information, besides requests.log.</summary>
    internal static readonly bool VerboseSeqLogging = false;

    internal const string StandardDescription =
        "Standard scan: the assessment. Every array's configuration and capacity, all its storage resource pools, "
        + "and up to 15 days of performance for the array, storage groups, front-end directors and ports, and pools.";

    internal const string QuickCheckDescription =
        "Quick check: an access check and a sample, not an assessment. "
        + "Sign-in, the array list, the first pool and one hour of performance for the array and up to five storage groups and front-end directors; no configuration.";

    /// <summary>What a scan type collects, by its name.</summary>
    internal static string Describe(string scanType) => string.Equals(scanType, "Standard", StringComparison.Ordinal)
        ? StandardDescription
        : QuickCheckDescription;
}
