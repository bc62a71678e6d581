using System.Collections.Frozen;

namespace TeldeVia.Core.Scanning
{
    /// <summary>
    /// Result of reparse point link resolution decision.
    /// </summary>
    public class ReparsePointDecision
    {
        /// <summary>
        /// Whether to follow the directory link.
        /// </summary>
        public bool ShouldFollow { get; set; }

        /// <summary>
        /// Resolved link target path if link should be followed, null otherwise.
        /// </summary>
        public string? LinkTarget { get; set; }

        /// <summary>
        /// Reason for the decision.
        /// </summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Creates a decision to skip the link (conservative mode).
        /// </summary>
        public static ReparsePointDecision Skip(string reason, uint tag) => new()
        {
            ShouldFollow = false,
            LinkTarget = null,
            Reason = reason
        };

        /// <summary>
        /// Creates a decision to follow the link.
        /// </summary>
        public static ReparsePointDecision Follow(string linkTarget, string reason) => new()
        {
            ShouldFollow = true,
            LinkTarget = linkTarget,
            Reason = reason
        };
    }

    /// <summary>
    /// Enhanced reparse point decision with security tag classification.
    /// </summary>
    public class EnhancedReparsePointDecision : ReparsePointDecision
    {
        /// <summary>
        /// The actual reparse tag found.
        /// </summary>
        public uint Tag { get; set; }

        /// <summary>
        /// Human-readable tag name.
        /// </summary>
        public string TagName { get; set; } = string.Empty;

        /// <summary>
        /// Security category for the tag.
        /// </summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// Whether following this reparse point would potentially trigger cloud recall.
        /// </summary>
        public bool WouldTriggerRecall { get; set; }

        /// <summary>
        /// For network tags, whether the target is local or remote.
        /// </summary>
        public bool IsLocal { get; set; }

        /// <summary>
        /// For network tags, the target server (if determinable).
        /// </summary>
        public string? TargetServer { get; set; }

        /// <summary>
        /// For network tags, the target share (if determinable).
        /// </summary>
        public string? TargetShare { get; set; }

        /// <summary>
        /// Link resolution time in milliseconds.
        /// </summary>
        public double ResolutionTimeMs { get; set; }

        /// <summary>
        /// Chain of reparse points if this resolves through multiple hops.
        /// </summary>
        public List<string>? Chain { get; set; }

        /// <summary>
        /// Depth of the reparse point chain.
        /// </summary>
        public int Depth => Chain?.Count ?? 0;

        /// <summary>
        /// Creates an enhanced decision to skip with classification.
        /// </summary>
        public static new EnhancedReparsePointDecision Skip(string reason, uint tag = 0) => new()
        {
            ShouldFollow = false,
            LinkTarget = null,
            Reason = reason,
            Tag = tag,
            TagName = ReparseTags.GetTagName(tag),
            Category = ReparseTags.GetSecurityCategory(tag),
            WouldTriggerRecall = ReparseTags.CloudTieringTags.Contains(tag)
        };
    }

    /// <summary>
    /// Options for controlling reparse point handling behavior during scanning.
    /// </summary>
    public sealed record ReparsePointOptions
    {
        /// <summary>
        /// Controls which reparse points are eligible for traversal.
        /// </summary>
        public ReparseScope Scope { get; init; } = ReparseScope.Local;

        /// <summary>
        /// High-performance set of reparse tags that are allowed for link resolution.
        /// This enables O(1) tag checking during scans.
        /// </summary>
        public FrozenSet<uint> AllowedTags { get; init; } = new HashSet<uint>()
        {
            ReparseTags.Symlink, // SYMLINK - Safe filesystem symlinks
            ReparseTags.MountPoint  // MOUNT_POINT - Safe volume mount points
        }.ToFrozenSet();

        /// <summary>
        /// Maximum depth for link chain resolution.
        /// Default of 1 provides one-hop resolution.
        /// 0 disables all link resolution.
        /// Range: 0-100. Lower values provide better security and performance characteristics.
        /// </summary>
        public int MaxLinkDepth
        {
            // Validation lives in the init accessor, so an out-of-range value in an object
            // initializer or a 'with' expression throws at construction time.
            get => _maxLinkDepth;
            init
            {
                // 0 is allowed and means no link resolution at all. The Conservative and stub
                // presets rely on this value.
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value), value,
                        "MaxLinkDepth must be non-negative.");
                if (value > 100)
                    throw new ArgumentOutOfRangeException(nameof(value), value,
                        "MaxLinkDepth cannot exceed 100 for safety.");

                // The backing field starts at 1, so an instance that never sets this property gets
                // one-hop resolution without going through this check.
                _maxLinkDepth = value;
            }
        }
        private int _maxLinkDepth = 1;

        /// <summary>
        /// Size threshold for the chain resolution cache.
        /// Range: 1-1,000,000 entries.
        /// </summary>
        public int MaxChainCacheSize
        {
            get => _maxChainCacheSize;
            init
            {
                // 0 is rejected here, unlike MaxLinkDepth. There is no setting that turns off the
                // cache size limit.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(value), value,
                        "MaxChainCacheSize must be positive.");
                if (value > 1_000_000)
                    throw new ArgumentOutOfRangeException(nameof(value), value,
                        "MaxChainCacheSize cannot exceed 1,000,000 entries.");

                // The default of 10000 is in the backing field below and lies inside the accepted
                // range.
                _maxChainCacheSize = value;
            }
        }
        private int _maxChainCacheSize = 10000;

        /// <summary>
        /// Whether to resolve and potentially follow link targets.
        /// </summary>
        public bool ResolveLinks { get; init; } = true;

        /// <summary>
        /// Cache expiration time for resolved chain information.
        /// </summary>
        public TimeSpan TagCacheSlidingExpiration { get; init; } = TimeSpan.FromMinutes(30);

        // Preset configurations for common enterprise scenarios
        
        /// <summary>
        /// Preset for capacity audits.
        /// Safe mode that follows filesystem symlinks but skips network access.
        /// </summary>
        public static readonly ReparsePointOptions CapacityAudit = new()
        {
            Scope = ReparseScope.Local,
            AllowedTags = ReparseTags.SafeFilesystemTags,
            MaxLinkDepth = 1,
            ResolveLinks = true
        };

        /// <summary>
        /// Preset for security sweeps.
        /// Follows filesystem and network links up to three hops.
        /// </summary>
        public static readonly ReparsePointOptions SecuritySweep = new()
        {
            Scope = ReparseScope.All,
            AllowedTags = ReparseTags.SafeFilesystemTags.Union(ReparseTags.NetworkTags).ToFrozenSet(),
            MaxLinkDepth = 3,
            ResolveLinks = true
        };

        /// <summary>
        /// Preset for cloud storage analysis.
        /// Focuses on cloud tiering tags without following links.
        /// </summary>
        public static readonly ReparsePointOptions StubCountOnly = new()
        {
            Scope = ReparseScope.None,
            AllowedTags = ReparseTags.CloudTieringTags,
            MaxLinkDepth = 0,
            ResolveLinks = false
        };

        /// <summary>
        /// Preset for maximum security (no reparse point following).
        /// </summary>
        public static readonly ReparsePointOptions Conservative = new()
        {
            Scope = ReparseScope.None,
            AllowedTags = FrozenSet<uint>.Empty,
            MaxLinkDepth = 0,
            ResolveLinks = false
        };
    }

    /// <summary>
    /// Predefined reparse point handling configurations for common scenarios.
    /// </summary>
    public static class ReparsePointPresets
    {
        /// <summary>
        /// NetApp filer analysis preset.
        /// Follows safe filesystem symlinks but avoids network and cloud access.
        /// </summary>
        public static ReparsePointOptions NetAppCapacityAudit => new()
        {
            Scope = ReparseScope.Local,
            AllowedTags = new HashSet<uint>
            {
                ReparseTags.Symlink, // SYMLINK
                ReparseTags.MountPoint  // MOUNT_POINT
            }.ToFrozenSet(),
            MaxLinkDepth = 1,
            ResolveLinks = true
        };

        /// <summary>
        /// PowerScale OneFS analysis preset.
        /// Similar to NetApp but follows symlinks only.
        /// </summary>
        public static ReparsePointOptions PowerScaleCapacityAudit => new()
        {
            Scope = ReparseScope.Local,
            AllowedTags = new HashSet<uint>
            {
                ReparseTags.Symlink  // SYMLINK
            }.ToFrozenSet(),
            MaxLinkDepth = 1,
            ResolveLinks = true
        };

        /// <summary>
        /// Security sweep preset for threat detection.
        /// Comprehensive link resolution including potential security risks.
        ///
        /// **Security Note**: This configuration can access remote network resources.
        /// Only use in contexts where this behavior is explicitly authorized and monitored.
        ///
        /// The preset is disabled by default and requires explicit opt-in via the
        /// TELDEVIA_ALLOW_SECURITY_SWEEP=true environment variable; otherwise
        /// the hybrid preset is returned.
        /// </summary>
        public static ReparsePointOptions SecuritySweep
        {
            // Both the environment variable and the logger are read on every access, so the result
            // can change between calls within one process.
            get
            {
                // Explicit opt-in required for security audit mode
                var logger = Serilog.Log.ForContext(typeof(ReparsePointPresets));
                // The comparison is ordinal and case-sensitive. "True", "TRUE" or "1" leave the
                // preset disabled.
                var enableSecurityAudit = Environment.GetEnvironmentVariable("TELDEVIA_ALLOW_SECURITY_SWEEP") == "true";
                if (!enableSecurityAudit)
                {
                    // A Warning is logged on each unauthorized request. Callers receive
                    // HybridMode, not null, so they cannot tell from the return value that the
                    // request was refused.
                    logger.Warning("SecuritySweep preset requested but not authorized. Set TELDEVIA_ALLOW_SECURITY_SWEEP=true to enable.");
                    // The fallback is a fresh HybridMode instance: Local scope, safe filesystem
                    // tags only, two hops.
                    return HybridMode;
                }

                // Log security audit mode activation for SIEM monitoring
                logger.Warning("SECURITY AUDIT: SecuritySweep mode ENABLED. This mode can traverse trust boundaries and access remote systems. User: {User}, Machine: {Machine}",
                    Environment.UserName, Environment.MachineName);

                // This set holds SYMLINK, MOUNT_POINT and DFS only. It leaves out the DFS-copy and
                // NFS tags that ReparsePointOptions.SecuritySweep gets from NetworkTags.
                return new()
                {
                    Scope = ReparseScope.All,
                    AllowedTags = new HashSet<uint>
                    {
                        ReparseTags.Symlink, // SYMLINK
                        ReparseTags.MountPoint, // MOUNT_POINT
                        ReparseTags.Dfs  // DFS
                    }.ToFrozenSet(),
                    MaxLinkDepth = 3,
                    ResolveLinks = true
                };
            }
        }

        /// <summary>
        /// Cloud storage stub analysis preset.
        /// Specifically configured to analyze cloud tiering without following links.
        /// </summary>
        public static ReparsePointOptions CloudStubAnalysis => new()
        {
            Scope = ReparseScope.None,
            AllowedTags = ReparseTags.CloudTieringTags,
            MaxLinkDepth = 0,
            ResolveLinks = false
        };

        /// <summary>
        /// Conservative mode preset.
        /// Maximum security with no reparse point following.
        /// </summary>
        public static ReparsePointOptions ConservativeMode => new()
        {
            Scope = ReparseScope.None,
            AllowedTags = FrozenSet<uint>.Empty,
            MaxLinkDepth = 0,
            ResolveLinks = false
        };

        /// <summary>
        /// Hybrid mode preset.
        /// Balanced approach following safe filesystem links up to two hops.
        /// </summary>
        public static ReparsePointOptions HybridMode => new()
        {
            Scope = ReparseScope.Local,
            AllowedTags = ReparseTags.SafeFilesystemTags,
            MaxLinkDepth = 2,
            ResolveLinks = true
        };

        /// <summary>
        /// Gets a preset by name from command line arguments.
        /// </summary>
        public static ReparsePointOptions? GetPresetByName(string name)
        {
            // The match ignores case. A null name throws on ToLowerInvariant rather than returning
            // null. Unknown names return null. The "security" aliases go through the
            // environment-variable check above.
            return name.ToLowerInvariant() switch
            {
                "netapp" or "netapp-capacity" => NetAppCapacityAudit,
                "isilon" or "powerscale" => PowerScaleCapacityAudit,
                "security" or "security-sweep" => SecuritySweep,
                "cloud" or "cloud-stubs" => CloudStubAnalysis,
                "conservative" or "safe" => ConservativeMode,
                "hybrid" or "balanced" => HybridMode,
                _ => null
            };
        }

        /// <summary>
        /// Gets all available preset names.
        /// </summary>
        public static IEnumerable<string> GetPresetNames()
        {
            // Only one alias per preset is listed. Aliases such as "isilon", "safe" or "balanced"
            // are accepted by GetPresetByName but are not returned here.
            return new[]
            {
                "netapp", "powerscale", "security", "cloud", "conservative", "hybrid"
            };
        }
    }

    /// <summary>
    /// Known reparse point tags (including all cloud tiering variants).
    /// </summary>
    public static class ReparseTags
    {
        // Standard Microsoft reparse point tags
        public const uint Symlink = 0xA000000C;
        public const uint MountPoint = 0xA0000003;
        public const uint Dfs = 0x8000000A;
        public const uint DfsCopy = 0x400000FF;

        // Microsoft OneDrive cloud tiering tags
        public const uint Cloud = 0x9000001A; // Base cloud tag
        /// <summary>
        /// Covers bits 12-15, the nibble that varies between Cloud Files variants.
        /// </summary>
        public const uint CloudMask = 0x0000F000; // Mask for cloud variants

        // Specific OneDrive/SharePoint tags
        public const uint OneDrive = 0x80000021;
        public const uint StorageSync = 0x8000001E; // StorSync prefix
        public const uint StorageSyncFolder = 0x90000027; // StorSync directory
        public const uint Hsm = 0xC0000004; // HSM tier 1
        public const uint Hsm2 = 0x80000006; // HSM tier 2

        // Additional reparse tags
        public const uint Wof = 0x80000017; // Windows Overlay Filter (WOF)
        public const uint Wim = 0x80000008; // WIM mount
        public const uint Csv = 0x80000009; // CSVFS
        public const uint Nfs = 0x80000014; // NFS client
        public const uint Dedup = 0x80000013; // Data deduplication
        public const uint AppxStream = 0xC0000014; // APP_EXECUTION_ALIAS

        /// <summary>
        /// Checks if a tag is a Microsoft Cloud Files tag.
        /// </summary>
        public static bool IsCloudFilesTag(uint tag)
        {
            // Clears the variant nibble before comparing. Example: 0x9000301A & ~0xF000 gives
            // 0x9000001A, so the result is true.
            return (tag & ~CloudMask) == Cloud;
        }

        /// <summary>
        /// Checks if a tag is a known OneDrive/StorageSync tag.
        /// </summary>
        public static bool IsCloudTieringTag(uint tag)
        {
            return CloudTieringTags.Contains(tag);
        }

        /// <summary>
        /// Gets a human-readable name for a reparse tag.
        /// </summary>
        public static string GetTagName(uint tag)
        {
            if (IsCloudFilesTag(tag))
            {
                // Example: 0x9000301A gives (0x3000) >> 12 = 3, so the name is "CLOUD_3". The base
                // tag with nibble 0 is named plain "CLOUD".
                var cloudVariant = (tag & CloudMask) >> 12;
                return cloudVariant > 0 ? $"CLOUD_{cloudVariant:X}" : "CLOUD";
            }

            // The cloud check runs first, so any tag with the Cloud base never reaches this
            // switch. Unlisted tags get a name padded to eight hex digits.
            return tag switch
            {
                Symlink => "SYMLINK",
                MountPoint => "MOUNT_POINT",
                Dfs => "DFS",
                DfsCopy => "DFS_COPY",
                OneDrive => "ONEDRIVE",
                StorageSync => "STORAGE_SYNC",
                StorageSyncFolder => "STORAGE_SYNC_FOLDER",
                Hsm => "HSM",
                Hsm2 => "HSM2",
                Wof => "WOF_COMPRESSED",
                Wim => "WIM_MOUNT",
                Csv => "CSV",
                Nfs => "NFS",
                Dedup => "DEDUP",
                AppxStream => "APPX_STREAM",
                _ => $"UNKNOWN_0x{tag:X8}"
            };
        }

        /// <summary>
        /// Gets a security assessment for a tag.
        /// </summary>
        public static string GetSecurityCategory(uint tag)
        {
            // The first matching set wins, so the order of these checks decides the category of
            // any tag that appears in more than one set.
            if (SafeFilesystemTags.Contains(tag))
                return "SAFE_FILESYSTEM";
            if (IsCloudTieringTag(tag))
                return "CLOUD_TIERING";
            if (SystemTags.Contains(tag))
                return "SYSTEM";
            if (NetworkTags.Contains(tag))
                return "NETWORK_SECURITY_RISK";
            return "UNKNOWN";
        }

        /// <summary>
        /// Collection of reparse tags considered safe for link following.
        /// These tags represent local filesystem links that are safe for enterprise scanning.
        /// </summary>
        public static readonly FrozenSet<uint> SafeFilesystemTags = new HashSet<uint>
        {
            Symlink, // IO_REPARSE_TAG_SYMLINK - safe filesystem symlinks
            MountPoint  // IO_REPARSE_TAG_MOUNT_POINT - safe volume mount points
        }.ToFrozenSet();

        // Build the full cloud tag set with the per-instance suffix nibble
        // (bits 12-15) varied across the full 0x0-0xF range.
        private static FrozenSet<uint> BuildCloudTieringTags()
        {
            // The fixed entries plus the 16 cloud variants make 21 tags.
            var set = new HashSet<uint>
            {
                // OneDrive / StorageSync — fixed variants
                OneDrive,
                StorageSync,
                StorageSyncFolder,

                // HSM variants (IO_REPARSE_TAG_HSM tier1 + tier2)
                Hsm,
                Hsm2,
            };

            // Cloud Files API tiering tags — bits 12-15 encode the tier
            // index (0x0-0xF per MS-FSCC).
            for (uint tierIndex = 0u; tierIndex <= 0xFu; ++tierIndex)
            {
                // This yields 0x9000001A through 0x9000F01A, which is exactly the range
                // IsCloudFilesTag accepts.
                set.Add(Cloud | (tierIndex << 12));
            }

            // The loop adds Cloud itself when the nibble is 0, so the base tag is in the set too.
            return set.ToFrozenSet();
        }

        /// <summary>
        /// Collection of known cloud storage tiering reparse tags.
        /// These tags indicate cloud-based storage that may trigger recall if accessed.
        /// </summary>
        public static readonly FrozenSet<uint> CloudTieringTags = BuildCloudTieringTags();

        /// <summary>
        /// System filesystem tags.
        /// </summary>
        public static readonly FrozenSet<uint> SystemTags = new HashSet<uint>
        {
            Wof, // IO_REPARSE_TAG_WOF - Windows Overlay Filter
            Wim, // IO_REPARSE_TAG_WIM - WIM mount
            Csv, // IO_REPARSE_TAG_CSV - CSVFS
            Dedup, // IO_REPARSE_TAG_DEDUP - Data deduplication
            AppxStream  // IO_REPARSE_TAG_APPX_STREAM - Appx streaming
        }.ToFrozenSet();

        /// <summary>
        /// Collection of network and remote access tags.
        /// These tags represent network resources that should be handled with appropriate caution
        /// in enterprise environments due to potential security and performance implications.
        /// </summary>
        public static readonly FrozenSet<uint> NetworkTags = new HashSet<uint>
        {
            Dfs, // IO_REPARSE_TAG_DFS - DFS root or leaf
            DfsCopy, // DFS copy
            Nfs  // IO_REPARSE_TAG_NFS - NFS client
        }.ToFrozenSet();

        /// <summary>
        /// Static readonly fields are initialized in textual order, so this must stay below the
        /// four sets it reads. If it moved above them, it would read null fields and the type
        /// initializer would throw. ToFrozenSet removes any duplicates.
        /// </summary>
        public static readonly FrozenSet<uint> AllKnownTags = SafeFilesystemTags
            .Concat(CloudTieringTags)
            .Concat(SystemTags)
            .Concat(NetworkTags)
            .ToFrozenSet();
    }

}
