using System.Runtime.Versioning;

namespace TeldeVia.Core.Scanning;

/// <summary>
/// Preset profiles are shared static instances; derive variants with a with-expression, since
/// init-only properties cannot be changed after construction.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record SafeModeOptions
{
    // ──────────────────────────────────────────────────────────────────────
    // Presets  
    // ──────────────────────────────────────────────────────────────────────
    /// <summary>Default “Balanced” profile.</summary>
    public static readonly SafeModeOptions Balanced = new()
    {
        ReparsePointOptions = ReparsePointPresets.HybridMode
    };

    /// <summary>Conservative profile with smaller batches and no enumeration retries.</summary>
    public static readonly SafeModeOptions Robust = new()
    {
        Name = "Robust",
        MaxDirQueueCapacity = 250_000,
        MaxFileQueueCapacity = 500_000,
        BatchSize = 1000,
        MaxDirEnumerationRetries = 0,
        ReparsePointOptions = ReparsePointOptions.Conservative
    };

    /// <summary>Maximum throughput profile with more walkers and larger queues.</summary>
    public static readonly SafeModeOptions Turbo = new()
    {
        Name = "Turbo",
        DirWalkerCount = Math.Clamp(Environment.ProcessorCount * 2, 4, 32),
        MaxDirQueueCapacity = 4_000_000,
        MaxFileQueueCapacity = 4_000_000,
        BatchSize = 20_000,
        MaxDirEnumerationRetries = 1,
        ReparsePointOptions = ReparsePointOptions.Conservative
    };

    // ──────────────────────────────────────────────────────────────────────
    // Instance properties
    // ──────────────────────────────────────────────────────────────────────
    /// <summary>Friendly name of the preset.</summary>
    public string Name { get; init; } = "Balanced‑Safe";

    /// <summary>How many directory-walker workers to run.</summary>
    public int DirWalkerCount { get; init; } = 4;

    /// <summary>Bounded-queue size that caps memory footprint during deep trees.</summary>
    public int MaxDirQueueCapacity { get; init; } = 250000;

    /// <summary>Same, but for the file queue.</summary>
    public int MaxFileQueueCapacity { get; init; } = 500_000;

    /// <summary>How many ready paths to hand over in one atomic batch.</summary>
    public int BatchSize { get; init; } = 5000;

    /// <summary>Retry count for transient UNC / half-mounted volumes. 0 = never retry.</summary>
    public int MaxDirEnumerationRetries { get; init; } = 1;

    /// <summary>Whether owner information is collected for each file.</summary>
    public bool IncludeOwnerInfo { get; init; } = false;

    /// <summary>Fine-grained rules for NTFS reparse-point handling.</summary>
    public ReparsePointOptions ReparsePointOptions { get; init; }

    /// <summary>Perform additional reparse-point canonicalization.</summary>
    public bool EnableEnhancedReparseResolution { get; init; } = true;

    // ──────────────────────────────────────────────────────────────────────
    // Resolver helper
    // ──────────────────────────────────────────────────────────────────────
    public static SafeModeOptions Resolve(ScanMode mode) =>
        mode switch
        {
            ScanMode.Robust => Robust,
            ScanMode.Turbo  => Turbo,
            _               => Balanced
        };
}
