using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;
using Serilog;
using TeldeVia.Core.Scanning;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Manages reparse point resolution during file system scanning.
/// </summary>
/// <remarks>
/// This class handles the safe resolution of various types of reparse points including
/// symbolic links, junction points, and cloud storage placeholders. It implements
/// caching to avoid repeated resolution of the same links and provides configurable
/// security policies for which types of links to follow.
/// </remarks>
[SupportedOSPlatform("windows")]
public class ReparsePointManager : IDisposable
{
    private readonly ILogger _logger;
    private readonly ReparsePointOptions _options;
    private readonly string _rootPath;
    private readonly IMemoryCache _reparseTagCache;

    private const int MaxLinkTargetLength = 1000;
    private const int MaxLinkTargetDbLength = 950;
    private const int MaxReparseDataBufferSize = 16384;

    // Cache statistics for performance monitoring (low-contention Interlocked pattern)
    private long _cacheHits;
    private long _cacheMisses;

    // Recursion Protection: Maximum depth for reparse point resolution chains
    // Prevents infinite recursion in case of circular references or deeply nested symlinks
    private const int MaxRecursionDepth = 50;

    /// <summary>
    /// Recall-on-open file attributes that indicate a cloud stub.
    /// </summary>
    /// <remarks>
    /// Together with FILE_ATTRIBUTE_OFFLINE these bits mark files whose data would be
    /// recalled from the cloud when opened or read.
    /// </remarks>
    private const FileAttributes FileAttributeRecallOnOpen = (FileAttributes)0x00040000;
    private const FileAttributes FileAttributeRecallOnDataAccess = (FileAttributes)0x00400000;

    /// <summary>
    /// Optional hook invoked with the path about to be opened for tag/target
    /// queries. Allows tests to assert zero-recall behavior.
    /// </summary>
    internal static Action<string>? NativeOpenProbe { get; set; }

    private bool _disposed;

    /// <summary>
    /// Determines whether the attributes mark an offline or recall-on-access cloud stub,
    /// which must not be opened for tag queries.
    /// </summary>
    internal static bool HasRecallRiskAttributes(FileAttributes attributes) =>
        (attributes & (FileAttributes.Offline |
                       FileAttributeRecallOnOpen | FileAttributeRecallOnDataAccess)) != 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReparsePointManager"/> class.
    /// </summary>
    /// <param name="logger">Logger for recording operations and diagnostics.</param>
    /// <param name="options">Configuration options for reparse point handling.</param>
    /// <param name="rootPath">The root path of the current scan operation.</param>
    /// <exception cref="ArgumentNullException">Thrown when logger or options is null.</exception>
    public ReparsePointManager(ILogger logger, ReparsePointOptions options, string rootPath)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("Root path cannot be null or empty", nameof(rootPath));
        }
        _rootPath = rootPath;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.Debug("ReparsePointManager created on non-Windows platform. Reparse point operations will return default values.");
        }

        // Each cached tag is given size 1 by CacheReparseTag, so SizeLimit counts entries, not
        // bytes. When the limit is reached, compaction drops a quarter of the entries, and
        // Normal-priority zero tags go before High-priority real tags.
        _reparseTagCache = new MemoryCache(new MemoryCacheOptions
        {
            SizeLimit = options.MaxChainCacheSize,
            CompactionPercentage = 0.25,
            ExpirationScanFrequency = TimeSpan.FromMinutes(5),
            TrackStatistics = true
        });
    }

    /// <summary>
    /// Determines whether a reparse point should be followed based on configuration and security policies.
    /// </summary>
    /// <param name="fullPath">The full path to the potential reparse point</param>
    /// <param name="linkTarget">The resolved target path if the link should be followed (null if not)</param>
    /// <param name="chain">Optional chain of previously visited paths to track recursion depth and circular references</param>
    /// <returns>The decision whether the reparse point should be followed.</returns>
    public ReparsePointDecision ShouldFollowReparsePoint(string fullPath, out string? linkTarget, List<string>? chain = null)
    {
        // The out value is cleared first, so every early Skip leaves linkTarget null. Callers can
        // rely on it only after an approval.
        linkTarget = null;

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.Debug("Reparse resolution skipped on non-Windows platform");
            return ReparsePointDecision.Skip("Non-Windows platform", 0);
        }

        // Recursion Protection: Initialize chain if not provided
        var currentChain = chain is null ? [] : new List<string>(chain);

        // Recursion Protection: Check for circular references
        if (currentChain.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
        {
            return EnhancedReparsePointDecision.Skip("Circular reference detected");
        }

        // Recursion Protection: Add current path to chain
        currentChain.Add(fullPath);

        // Recursion Protection: Check for max recursion depth
        if (currentChain.Count > MaxRecursionDepth)
        {
            return EnhancedReparsePointDecision.Skip($"Maximum recursion depth ({MaxRecursionDepth}) exceeded");
        }

        try
        {
            if (!_options.ResolveLinks)
            {
                return EnhancedReparsePointDecision.Skip("Reparse point resolution disabled");
            }

            var sw = Stopwatch.StartNew();

            // Get tag once for quick checks
            var tag = GetReparseTag(fullPath);
            // A tag of 0 covers several cases: not a reparse point, a cloud stub skipped by the
            // recall guard, or a failed query. All of them end in the same Skip.
            if (tag == 0) return EnhancedReparsePointDecision.Skip("Could not determine reparse tag");

            if (!_options.AllowedTags.Contains(tag))
            {
                var tagName = ReparseTags.GetTagName(tag);
                _logger.Debug("Blocked disallowed reparse tag {TagName} (0x{Tag:X8}) at '{Path}'", tagName, tag, fullPath);
                return EnhancedReparsePointDecision.Skip($"Tag {tagName} not allowed", tag);
            }

            // For non-symlink reparse points, LinkTarget will be null and resolution will fail
            linkTarget = GetLinkTarget(fullPath);

            if (string.IsNullOrEmpty(linkTarget))
                return EnhancedReparsePointDecision.Skip("Could not resolve link target", tag);

            // This runs after the target is resolved, so MaxLinkDepth applies to the chain length
            // including the current link. A MaxLinkDepth of 1 therefore allows only a single,
            // unchained link.
            if (currentChain.Count > _options.MaxLinkDepth)
                return EnhancedReparsePointDecision.Skip($"Max depth {_options.MaxLinkDepth} exceeded", tag);

            // The target is classified even when the scope setting permits remote targets, because
            // IsLocal is reported in the approved decision.
            var isLocal = IsWithinScope(linkTarget);
            if (!isLocal && _options.Scope == ReparseScope.Local)
                return EnhancedReparsePointDecision.Skip("Target is not local", tag);

            var resolvedTarget = linkTarget;
            // The target is queried only when it exists. A dangling link falls through and is
            // approved with its unresolved target.
            if (System.IO.File.Exists(linkTarget) || Directory.Exists(linkTarget))
            {
                var targetAttributes = System.IO.File.GetAttributes(linkTarget);
                if (targetAttributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    // Recursion Protection: Recursively resolve chained links and return the
                    // decision for the final link in the chain.
                    return ShouldFollowReparsePoint(linkTarget, out _, currentChain);
                }
            }

            sw.Stop();
            return new EnhancedReparsePointDecision
            {
                ShouldFollow = true,
                LinkTarget = resolvedTarget,
                Tag = tag,
                TagName = ReparseTags.GetTagName(tag),
                Category = ReparseTags.GetSecurityCategory(tag),
                WouldTriggerRecall = ReparseTags.CloudTieringTags.Contains(tag),
                IsLocal = isLocal,
                ResolutionTimeMs = sw.Elapsed.TotalMilliseconds,
                Chain = [.. currentChain], // Recursion Protection: Include chain for tracing
                Reason = "Link approved for following"
            };
        }
        catch (Exception ex)
        {
            // Any failure, including one from a recursive call, is turned into a Skip, so
            // evaluation never throws to the scan.
            _logger.TaskLogOnly().Warning(ex, "Error evaluating reparse point '{Path}'", fullPath);
            return EnhancedReparsePointDecision.Skip($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the reparse tag for a given path.
    /// </summary>
    /// <param name="path">The path to check for reparse tag</param>
    /// <returns>The reparse tag value, or 0 if no reparse tag exists or an error occurs</returns>
    public uint GetReparseTag(string path)
        => GetReparseTag(path, null);

    /// <summary>
    /// Gets the reparse tag for a given path, reusing already-fetched attributes for that
    /// exact path to skip the attribute re-query. Pass null to have the attributes fetched
    /// internally; the scan pipeline passes the item's already-prefetched attributes.
    /// </summary>
    /// <param name="path">The path to check for reparse tag</param>
    /// <param name="attributes">Attributes already fetched for <paramref name="path"/>, or null</param>
    /// <returns>The reparse tag value, or 0 if no reparse tag exists or an error occurs</returns>
    internal uint GetReparseTag(string path, FileAttributes? attributes)
    {
        _logger.Debug("ReparsePointManager.GetReparseTag called for: {Path}", path);

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.Debug("Reparse tag resolution not supported on non-Windows platform");
            return 0;
        }

        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentNullException(nameof(path));

        // Check cache first (includes negative caching)
        if (_reparseTagCache.TryGetValue(path, out uint cachedTag))
        {
            Interlocked.Increment(ref _cacheHits);
            _logger.Debug("Reparse tag cache hit for '{Path}': 0x{Tag:X8}", path, cachedTag);
            return cachedTag;
        }

        Interlocked.Increment(ref _cacheMisses);

        try
        {
            // Passed-in attributes must belong to this same path. Attributes from another path
            // would let a cloud stub slip past the recall guard below.
            var fileAttributes = attributes ?? System.IO.File.GetAttributes(path);
            if (!fileAttributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // Cache negative results to avoid repeated checks for non-reparse points
                CacheReparseTag(path, 0);
                return 0;
            }

            // Cloud-stub guard: opening a placeholder would recall its data, so skip it
            // without opening it and without caching the result.
            if (HasRecallRiskAttributes(fileAttributes))
            {
                return 0;
            }

            // Open the reparse point itself without read or write access; directories also
            // need backup semantics to be opened.
            const uint desiredAccess = 0;
            const uint shareMode = (uint)(NativeMethods.FileShare.Read | NativeMethods.FileShare.Write | NativeMethods.FileShare.Delete);
            const uint openReparsePoint = NativeMethods.FILE_FLAG_OPEN_REPARSE_POINT;
            var currentDesiredAccess = desiredAccess;
            var flagsUsed = openReparsePoint;
            if (fileAttributes.HasFlag(FileAttributes.Directory))
            {
                flagsUsed |= NativeMethods.FILE_FLAG_BACKUP_SEMANTICS;
            }

            // The probe fires once, before the attempt loop, so tests see one call per native open
            // sequence even if a retry happens.
            NativeOpenProbe?.Invoke(path);

            for (int attempt = 0; attempt < 2; attempt++)
            {
                using SafeFileHandle? safeHandle = NativeMethods.CreateFile(
                    path,
                    currentDesiredAccess,
                    shareMode,
                    IntPtr.Zero,
                    NativeMethods.OPEN_EXISTING,
                    flagsUsed,
                    IntPtr.Zero);

                if (safeHandle is null || safeHandle.IsInvalid)
                {
                    var err = Marshal.GetLastWin32Error();

                    // On access denied with read flag, retry without read access (better for system objects)
                    if (err == NativeMethods.ERROR_ACCESS_DENIED &&
                        currentDesiredAccess != 0 &&
                        attempt == 0)
                    {
                        currentDesiredAccess = 0;
                        continue;
                    }

                    _logger.Debug("Failed to open reparse point '{Path}': {Error}", path, err);
                    // Don't cache failures - retry next time in case of transient issues
                    return 0;
                }

                IntPtr mem = IntPtr.Zero;
                try
                {
                    // 16384 bytes covers the largest reparse data buffer that
                    // FSCTL_GET_REPARSE_POINT can return, so the call should not fail for lack of
                    // space.
                    mem = Marshal.AllocCoTaskMem(MaxReparseDataBufferSize);
                    bool result = NativeMethods.DeviceIoControl(
                        safeHandle,
                        NativeMethods.FSCTL_GET_REPARSE_POINT,
                        IntPtr.Zero,
                        0,
                        mem,
                        MaxReparseDataBufferSize,
                        out uint bytesReturned,
                        IntPtr.Zero);

                    if (!result)
                    {
                        _logger.Debug("Failed to get reparse point data for '{Path}': {Error}", path, Marshal.GetLastWin32Error());
                        return 0;
                    }

                    // Ensure we have at least enough bytes for the fixed-size header
                    if (bytesReturned < (uint)Marshal.SizeOf<NativeMethods.REPARSE_DATA_BUFFER>())
                    {
                        _logger.Debug("Insufficient reparse data for '{Path}': got {Bytes} bytes", path, bytesReturned);
                        return 0;
                    }

                    var rdb = Marshal.PtrToStructure<NativeMethods.REPARSE_DATA_BUFFER>(mem);
                    // Only the tag field is used, and only the tag is cached. Target data is
                    // resolved separately through the .NET link APIs.
                    uint tag = rdb.ReparseTag;

                    CacheReparseTag(path, tag);

                    return tag;
                }
                finally
                {
                    if (mem != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(mem);
                    }
                }
            }

            _logger.Debug("Failed to open reparse point '{Path}' after all attempts", path);
            return 0;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Error getting reparse tag for '{Path}'", path);
            return 0;
        }
    }
    /// <summary>
    /// Caches reparse tag with absolute expiration to ensure staleness doesn't occur indefinitely.
    /// </summary>
    /// <param name="path">The path to cache the tag for.</param>
    /// <param name="tag">The reparse tag value to cache.</param>
    private void CacheReparseTag(string path, uint tag)
    {
        var cacheEntryOptions = new MemoryCacheEntryOptions()
            .SetSize(1)
            .SetSlidingExpiration(_options.TagCacheSlidingExpiration)
            .SetAbsoluteExpiration(TimeSpan.FromHours(2))
            .SetPriority(tag is 0 ? CacheItemPriority.Normal : CacheItemPriority.High);

        _reparseTagCache.Set(path, tag, cacheEntryOptions);
    }

    /// <summary>
    /// Resolves the target path of a reparse point using the .NET 10 FileInfo.LinkTarget property.
    /// </summary>
    /// <param name="path">The path to the reparse point</param>
    /// <returns>The resolved target path, or null if the target cannot be resolved</returns>
    private string? GetLinkTarget(string path)
    {
        try
        {
            // Validate input path
            if (string.IsNullOrWhiteSpace(path))
            {
                _logger.Debug("GetLinkTarget called with null/empty path");
                return null;
            }

            // Handle potentially long paths by adding prefix if needed
            if (path.Length > 260 && !path.StartsWith(@"\\?\"))
            {
                _logger.Debug("Path exceeds MAX_PATH limit: {Length}", path.Length);
                path = @"\\?\" + path;
            }

            // This probe covers the second native open made during link evaluation, the first
            // being the tag query.
            NativeOpenProbe?.Invoke(path);

            // .NET 10 approach: Use FileInfo.LinkTarget as recommended
            var fileInfo = new FileInfo(path);
            var resolvedTarget = fileInfo.LinkTarget;
            if (resolvedTarget is not null && !System.IO.Path.IsPathFullyQualified(resolvedTarget))
            {
                resolvedTarget = System.IO.Path.GetFullPath(resolvedTarget, fileInfo.DirectoryName!);
            }

            // Fall back to resolving the final link target when LinkTarget is not available
            resolvedTarget ??= System.IO.File.ResolveLinkTarget(path, true)?.FullName;
            return resolvedTarget;
        }
        catch (UnauthorizedAccessException uaEx)
        {
            _logger.Debug(uaEx, "Access denied resolving link target for '{Path}'", path);
            return null;
        }
        catch (DirectoryNotFoundException dnfEx)
        {
            _logger.Debug(dnfEx, "Directory not found for link target '{Path}'", path);
            return null;
        }
        catch (FileNotFoundException fnfEx)
        {
            _logger.Debug(fnfEx, "File not found for link target '{Path}'", path);
            return null;
        }
        catch (IOException ioEx)
        {
            _logger.Debug(ioEx, "I/O error for link target '{Path}'", path);
            return null;
        }
        catch (Exception ex)
        {
            _logger.TaskLogOnly().Warning(ex, "Unexpected error resolving link target for '{Path}'", path);
            return null;
        }
    }

    /// <summary>
    /// Checks if the target path is within the configured scope.
    /// </summary>
    /// <param name="targetPath">The target path to check</param>
    /// <returns>True if the target is within scope; otherwise, false.</returns>
    private bool IsWithinScope(string targetPath)
    {
        if (string.IsNullOrEmpty(targetPath))
            return false;

        // For local volume scope, check if target is on the same volume as the root path
        // Handle UNC paths
        if (targetPath.StartsWith("\\\\"))
        {
            // UNC path - check if same server/share
            var targetUncParts = targetPath.TrimStart('\\').Split('\\')[0];
            if (_rootPath.StartsWith("\\\\"))
            {
                var rootUncParts = _rootPath.TrimStart('\\').Split('\\')[0];
                return string.Equals(targetUncParts, rootUncParts, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        // For local paths, check if same root as our scan operation
        var targetRoot = System.IO.Path.GetPathRoot(targetPath);
        var scanRoot = System.IO.Path.GetPathRoot(this._rootPath);

        return string.Equals(targetRoot, scanRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets cache statistics for performance monitoring and debugging.
    /// </summary>
    /// <returns>Tuple of (Hits, Misses, HitRatio) where HitRatio is between 0.0 and 1.0.</returns>
    public (long Hits, long Misses, double HitRatio) CacheStatistics
    {
        get
        {
            var hits = Interlocked.Read(in _cacheHits);
            var misses = Interlocked.Read(in _cacheMisses);
            var total = hits + misses;
            // With no lookups yet, the ratio is reported as 0.0 rather than dividing by zero.
            var hitRatio = total > 0 ? (double)hits / total : 0.0;
            return (hits, misses, hitRatio);
        }
    }

    /// <summary>
    /// Releases the unmanaged resources used and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // Dispose managed resources.
            if (disposing)
            {
                // Log cache statistics before cleanup for performance monitoring
                var (hits, misses, hitRatio) = CacheStatistics;
                _logger.Information("ReparseTag cache statistics: Hits={Hits:N0}, Misses={Misses:N0}, HitRate={HitRate:P1}",
                    hits, misses, hitRatio);

                // This runs only on the disposing path. The finalizer must not touch the managed
                // cache or the logger, which may already be finalised.
                _reparseTagCache?.Dispose();
            }

            // No unmanaged resources in this class currently.

            _disposed = true;
        }
    }

    /// <summary>
    /// Destructor to ensure resources are released if Dispose is not called.
    /// </summary>
    ~ReparsePointManager() => Dispose(false);

    /// <summary>
    /// Releases all resources used by the <see cref="ReparsePointManager"/>.
    /// </summary>
    public void Dispose()
    {
        // Do not change this code. Put cleanup code in Dispose(bool disposing).
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Data structure containing reparse point analysis results.
/// </summary>
/// <remarks>
/// This class encapsulates the categorized data gathered during reparse point processing,
/// providing a clean interface for passing analysis results to telemetry systems.
/// </remarks>
public class ReparseSummaryData
{
    /// <summary>
    /// Total Reparse Points
    /// </summary>
    public int TotalReparsePoints { get; set; }

    /// <summary>
    /// Symlinks that point to files or folders on the same machine
    /// </summary>
    public int SymlinksLocal { get; set; }

    /// <summary>
    /// Symlinks pointing to remote locations
    /// </summary>
    public int SymlinksRemote { get; set; }

    /// <summary>
    /// Junctions that point to files or folders on the same machine
    /// </summary>
    public int JunctionsLocal { get; set; }

    /// <summary>
    /// Junctions pointing to remote locations
    /// </summary>
    public int JunctionsRemote { get; set; }

    /// <summary>
    /// Distributed File System Reparse Points
    /// </summary>
    public int DfsLinks { get; set; }

    /// <summary>
    /// OneDrive Cloud Stubs
    /// </summary>
    public int CloudStubsOneDrive { get; set; }

    /// <summary>
    /// Azure Cloud Stubs
    /// </summary>
    public int CloudStubsAzure { get; set; }

    /// <summary>
    /// Other Cloud Stubs
    /// </summary>
    public int CloudStubsOther { get; set; }

    /// <summary>
    /// Total Cloud Stubs
    /// </summary>
    public int CloudStubsTotal => CloudStubsOneDrive + CloudStubsAzure + CloudStubsOther;

    /// <summary>
    /// Reparse points which are broken/cannot be resolved
    /// </summary>
    public int BrokenLinks { get; set; }

    /// <summary>
    /// Number of reparse points that would trigger data recall if accessed
    /// </summary>
    public int RecallRiskCount { get; set; }

    /// <summary>
    /// Total bytes at risk of recall (where available)
    /// </summary>
    public long RecallRiskBytes { get; set; }

    /// <summary>
    /// Average resolution time in milliseconds
    /// </summary>
    public double AvgResolutionMs { get; set; }

    /// <summary>
    /// Maximum resolution time in milliseconds
    /// </summary>
    public double MaxResolutionMs { get; set; }
}
