/*
 * Holds shared fixed values for PowerScale collection: version numbers, buffer and parallelism
 * sizes, ports, paging and history settings, REST endpoint paths, the scan format version and
 * request timeouts.
 */
namespace TeldeVia.DataCollection.Storage.PowerScale;

public static class PowerScaleConstants
{
    public const int JwtSupportedApiVersion = 15;
    public const int DefaultFallbackApiVersion = 12;
    public const int DefaultBufferSize = 65536;
    public const int DefaultParallelism = 10;
    public const int MaxParallelism = 32;
    /// <summary>
    /// DefaultPort is used for the connection probe, and DefaultRemotePort holds the same number as
    /// a string for ScanConfig.RemotePort.
    /// </summary>
    public const int DefaultPort = 8080;
    public const string DefaultRemotePort = "8080";
    public const int MaxUriLength = 8190;
    public const int DefaultPageSize = 1000;
    public const int DefaultHistoryDays = 365;
    public const int DefaultHistoryIntervalSeconds = 3600;
    public const string SessionEndpoint = "/session/1/session";
    public const string LatestVersionEndpoint = "/platform/latest";
    public const string VersionsEndpoint = "/platform/versions";
    /// <summary>
    /// CurrentScanVersion is stamped on every ScanResult the collector creates.
    /// </summary>
    public const string CurrentScanVersion = "1.4.0";

    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(90);

    public static readonly TimeSpan SlowNodeInventoryTimeout = TimeSpan.FromMinutes(5);
}
