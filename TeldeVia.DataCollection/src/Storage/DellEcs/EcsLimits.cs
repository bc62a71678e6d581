namespace TeldeVia.DataCollection.Storage.DellEcs;
/// <summary>
/// Chunking and area budgets with their defaults. Kept in their own
/// module so a deliberate fan-out is a one-line, config-driven change
/// instead of edits scattered through the collector.
/// </summary>
internal sealed record EcsLimits
{
    /// <summary>
    /// Counts of buckets read in detail; a collector that reads past this many would need the value
    /// raised here rather than in its own loop.
    /// </summary>
    public int BucketDetail { get; init; } = 5000;

    public int ObjectUserDetail { get; init; } = 5000;

    public TimeSpan AreaBudget { get; init; } = TimeSpan.FromMinutes(30);

    public int HistoryPages { get; init; } = 20;

    public int HistoryDays { get; init; } = 30;

    /// <summary>
    /// 20 GiB: 20 × 1024 × 1024 × 1024 = 21,474,836,480 bytes; the L suffix keeps the product in
    /// long, which would overflow as int.
    /// </summary>
    public long ScanFolderBytes { get; init; } = 20L * 1024 * 1024 * 1024;

    public EcsPerformanceWindow Performance { get; init; } = EcsPerformanceWindow.Everything;

    public int PerformanceConcurrency { get; init; } = 2;

    public TimeSpan PerformanceChunkTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public int PerformanceEmptyDaysToStop { get; init; } = 3;

    /// <summary>
    /// 3 × 365 = 1095 days, ignoring leap days.
    /// </summary>
    public int PerformanceMaxDays { get; init; } = 3 * 365;

    internal static readonly EcsLimits Default = new();
}
