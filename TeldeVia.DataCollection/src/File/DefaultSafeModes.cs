/*
 * Defines four named SafeModeOptions presets that trade scan speed against detail. Each preset
 * sets walker count, queue capacities, batch size, enumeration retries, owner-info collection and
 * reparse-point handling. Every property read builds a new SafeModeOptions object, so a caller can
 * adjust the one it gets without changing what later reads return. OneTimeAssessment,
 * DfsEnvironment and CountOnly have an explicit base of 4 walkers, 100_000 directory queue,
 * 500_000 file queue and 10_000 batch, or a multiple of it.
 */
using System.Collections.Frozen;
using TeldeVia.Core.Scanning;

namespace TeldeVia.DataCollection.File;

public static class DefaultSafeModes
{
    /// <summary>
    /// Never retries directory enumeration and skips owner info. It lets through only the two
    /// listed reparse tags and follows links one level deep.
    /// </summary>
    public static SafeModeOptions OneTimeAssessment => new()
    {
        Name = "OneTimeAssessment",
        DirWalkerCount = 4,
        MaxDirQueueCapacity = 100_000,
        MaxFileQueueCapacity = 500_000,
        BatchSize = 10_000,
        MaxDirEnumerationRetries = 0,
        IncludeOwnerInfo = false,
        ReparsePointOptions = new ReparsePointOptions
        {
            Scope = ReparseScope.DfsOnly,
            AllowedTags = new[]
                {
                    0xA000000Cu,    // Symbolic Link
                    0xA0000003u     // Mount Point / NTFS Junction
                }
                .ToFrozenSet(),
            MaxLinkDepth = 1,
            ResolveLinks = true
        }
    };

    /// <summary>
    /// Halves the walkers, queues and batch of OneTimeAssessment, allows three retries and collects
    /// owner info. It admits every tag in ReparseTags.AllKnownTags with link depth 3.
    /// </summary>
    public static SafeModeOptions DeepAnalysisWithRecall => new()
    {
        Name = "DeepAnalysisWithRecall",
        DirWalkerCount = 2,
        MaxDirQueueCapacity = 50_000,
        MaxFileQueueCapacity = 250_000,
        BatchSize = 5_000,
        MaxDirEnumerationRetries = 3,
        IncludeOwnerInfo = true,
        ReparsePointOptions = new ReparsePointOptions
        {
            Scope = ReparseScope.All,
            AllowedTags = ReparseTags.AllKnownTags,
            MaxLinkDepth = 3,
            ResolveLinks = true
        }
    };

    /// <summary>
    /// Keeps the OneTimeAssessment sizes, but allows one retry and link depth 2, and adds two more
    /// allowed tags.
    /// </summary>
    public static SafeModeOptions DfsEnvironment => new()
    {
        Name = "DfsEnvironment",
        DirWalkerCount = 4,
        MaxDirQueueCapacity = 100_000,
        MaxFileQueueCapacity = 500_000,
        BatchSize = 10_000,
        MaxDirEnumerationRetries = 1,
        IncludeOwnerInfo = false,
        ReparsePointOptions = new ReparsePointOptions
        {
            Scope = ReparseScope.DfsOnly,
            AllowedTags = new[]
                {
                    0xA000000Cu,    // Symbolic Link
                    0xA0000003u,    // Mount Point / NTFS Junction
                    0x8000000Au,    // DFS
                    0x400000FFu
                }
                .ToFrozenSet(),
            MaxLinkDepth = 2,
            ResolveLinks = true
        }
    };

    /// <summary>
    /// Doubles every OneTimeAssessment size, for example 8 walkers and a batch of 20_000, and takes
    /// its reparse handling from ReparsePointOptions.Conservative.
    /// </summary>
    public static SafeModeOptions CountOnly => new()
    {
        Name = "CountOnly",
        DirWalkerCount = 8,
        MaxDirQueueCapacity = 200_000,
        MaxFileQueueCapacity = 1_000_000,
        BatchSize = 20_000,
        MaxDirEnumerationRetries = 0,
        IncludeOwnerInfo = false,
        ReparsePointOptions = ReparsePointOptions.Conservative
    };
}
