namespace TeldeVia.DataCollection.Compute.Metrics;

/// <summary>One metric to query: a display label, an optional trend-chart group, and an
/// optional statistics rollup sent verbatim to the hypervisor.</summary>
public sealed record MetricSpec(string Label, string? Group = null, string? Rollup = null);

/// <summary>
/// The hypervisor-agnostic metric profile: the metrics to collect plus the sampling intervals
/// supported per machine type. Each hypervisor backend reads its own declarations from here.
/// </summary>
public sealed record MetricProfile {
    /// <summary>
    /// Keyed by machine type; each value lists the sampling intervals supported for that type.
    /// </summary>
    public Dictionary<string, int[]> IntervalsByEntity { get; init; } = [];
    public List<MetricSpec> Metrics { get; init; } = [];
}
