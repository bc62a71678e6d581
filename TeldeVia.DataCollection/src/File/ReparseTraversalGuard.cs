using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TeldeVia.DataCollection.File;

/// <summary>
/// Guards a recursive scan against re-walking spans that links have re-rooted under the scan root.
/// </summary>
/// <remarks>
/// A followed symlink or junction can lead back to or underneath the folder being scanned,
/// directly or through several hops, and two links can lead to the same directory. The guard
/// resolves each link's target to its filesystem identity and real (final) path, compares it
/// with the scan root and with the targets of links already followed, and records a mapping
/// between the link's walk path and its real path so that walk paths below followed links can
/// be translated back to real locations.
///
/// Answers from <see cref="TryAdmit"/> concern traversal linearity, never security policy — tag,
/// depth and scope policy stay the domain of <see cref="ReparsePointManager"/>.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class ReparseTraversalGuard
{
    private const uint FileShareAll = (uint)(NativeMethods.FileShare.Read | NativeMethods.FileShare.Write | NativeMethods.FileShare.Delete);

    /// <summary>
    /// 248 is the directory-path limit that CreateFile applies (MAX_PATH minus room for an 8.3 file
    /// name), so the prefix is added at that length rather than at 260.
    /// </summary>
    private const int LongPathThreshold = 248;

    // Filesystem identity plus the normalised path reported by GetFinalPathNameByHandle.
    private readonly record struct DirectoryIdentity(uint VolumeSerial, ulong FileIndex, string FinalPath);

    private readonly DirectoryIdentity? _root;

    /// <summary>False when the scan root could not be opened; links are then admitted unguarded.</summary>
    internal bool IsRootResolved => _root is not null;
    private readonly string _rootWalkPath;
    /// <summary>
    /// The span lookups let TryFindNearest probe parent prefixes as slices without allocating a
    /// string for each ancestor.
    /// </summary>
    private readonly ConcurrentDictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> _finalByWalkPathLookup;
    private readonly ConcurrentDictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> _walkByFinalPathLookup;
    /// <summary>
    /// This lock covers the checks and both map writes together, so two concurrent admissions
    /// cannot each pass the checks before either one records.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<(uint VolumeSerial, ulong FileIndex)> _followedIdentities;
    private readonly ConcurrentDictionary<string, string> _finalByWalkPath;
    private readonly ConcurrentDictionary<string, string> _walkByFinalPath;
    /// <summary>
    /// This holds the number of recorded walk paths and is published after every write. Readers use
    /// it as a cheap test for whether any mapping exists.
    /// </summary>
    private int _followedLinkCount;

    /// <summary>
    /// True once at least one link has been admitted and recorded.
    /// </summary>
    internal bool HasFollowedLinks => Volatile.Read(ref _followedLinkCount) > 0;

    /// <param name="rootPath">The scan root, exactly as the producer walks it.</param>
    internal ReparseTraversalGuard(string rootPath)
    {
        _finalByWalkPath = new(StringComparer.OrdinalIgnoreCase);
        _walkByFinalPath = new(StringComparer.OrdinalIgnoreCase);
        _finalByWalkPathLookup = _finalByWalkPath.GetAlternateLookup<ReadOnlySpan<char>>();
        _walkByFinalPathLookup = _walkByFinalPath.GetAlternateLookup<ReadOnlySpan<char>>();
        _followedIdentities = [];

        try
        {
            _rootWalkPath = NormalizeWalkPath(rootPath);
            // If the root cannot be opened as a directory, _root stays null and TryAdmit admits
            // every link.
            _root = TryResolveDirectory(rootPath, out var rootIdentity) ? rootIdentity : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A scan root that cannot be canonicalised cannot be guarded.
            _rootWalkPath = rootPath;
            _root = null;
        }
    }

    /// <summary>
    /// Asks whether a reparse point may be followed on traversal grounds, and records the answer
    /// when it may.
    /// </summary>
    /// <param name="linkPath">The link's walk path — the current walk path of the directory
    /// containing it plus the child name.</param>
    /// <param name="reason">Empty when admitted; otherwise why rejected.</param>
    /// <returns>True when the link may be followed.</returns>
    internal bool TryAdmit(string linkPath, out string reason)
    {
        reason = string.Empty;

        // No root identity or no resolvable directory target means the scan cannot be guarded — never block the user's scan.
        if (_root is not { } root || !TryResolveDirectory(linkPath, out var identity))
        {
            return true;
        }

        string linkWalkPath;
        try
        {
            linkWalkPath = NormalizeWalkPath(linkPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A link path that cannot be canonicalised is one no producer could have walked.
            return true;
        }

        lock (_gate)
        {
            // The target is exactly where the link's walk path already maps to: nothing is re-rooted.
            if (string.Equals(MapToRealPath(linkWalkPath, root.FinalPath), identity.FinalPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // FileIndex 0 is treated as unknown, so identity checks are skipped and only the path
            // comparisons below apply.
            if (identity.FileIndex != 0 && identity.VolumeSerial == root.VolumeSerial && identity.FileIndex == root.FileIndex)
            {
                reason = "link target is the scan root";
                return false;
            }

            // One span containing the other means re-rooting, compared as whole segments.
            if (ReparseTraversalGuard.IsSameOrUnder(identity.FinalPath, root.FinalPath) || ReparseTraversalGuard.IsSameOrUnder(root.FinalPath, identity.FinalPath))
            {
                reason = "link target overlaps the scan root";
                return false;
            }

            var linkDirectory = Path.GetDirectoryName(linkWalkPath);
            // The parent's real location is used, so a link whose target contains its own
            // directory is caught even beneath an earlier followed link.
            if (linkDirectory is not null && ReparseTraversalGuard.IsSameOrUnder(MapToRealPath(linkDirectory, root.FinalPath), identity.FinalPath))
            {
                reason = "link target is an ancestor of the link";
                return false;
            }

            // The target, or one of its ancestors, was already reached through another followed link.
            if (TryFindNearest(identity.FinalPath, includeSelf: true, _walkByFinalPathLookup, out _, out _))
            {
                reason = "link target is already walked through another link";
                return false;
            }

            // Identity is checked before recording: a directory reached through two links is walked once.
            if (identity.FileIndex != 0 &&
                !_followedIdentities.Add((identity.VolumeSerial, identity.FileIndex)))
            {
                reason = "link target is already walked through another link";
                return false;
            }

            // Publish cross-space mapping only after all checks passed.
            _finalByWalkPath[linkWalkPath] = identity.FinalPath;
            _walkByFinalPath[identity.FinalPath] = linkWalkPath;
            Volatile.Write(ref _followedLinkCount, _finalByWalkPath.Count);
        }

        return true;
    }

    /// <summary>
    /// Checks a directory's <em>walk</em> path with recorded mappings only: true when the
    /// directory lies below a followed link and its real location is the target of a different
    /// followed link.
    /// </summary>
    /// <remarks>
    /// The filesystem is not queried; only the candidate's own string and the recorded mappings
    /// are used.
    /// </remarks>
    internal bool IsWalkedThroughAnotherLink(string directoryPath)
    {
        if (!HasFollowedLinks)
        {
            return false;
        }
        // Strip only a trailing separator, never canonicalize, so this cannot throw on unusual paths.
        var walkPath = Path.TrimEndingDirectorySeparator(directoryPath.AsSpan());
        // includeSelf is false because a directory's own mapping names it as a followed link, not
        // as a path below one.
        if (!TryFindNearest(walkPath, includeSelf: false, _finalByWalkPathLookup, out var matchedLength, out var matchedBase))
        {
            // No walked base anywhere above: the directory proceeds like any other.
            return false;
        }
        // Splice the remainder onto the matched link's real path.
        var finalPath = Path.Join(matchedBase, walkPath.Slice(matchedLength).TrimStart(Path.DirectorySeparatorChar));
        // The real path belongs to a link other than the matched one.
        return _walkByFinalPath.TryGetValue(finalPath, out var mappedWalkPath) && !walkPath.Slice(0, matchedLength).Equals(mappedWalkPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the real location of a walk path by finding its nearest recorded ancestor (or the
    /// path itself) and splicing the remainder onto that entry's real path.
    /// </summary>
    private string MapToRealPath(string walkPath, string rootFinalPath)
    {
        if (TryFindNearest(walkPath, includeSelf: true, _finalByWalkPathLookup, out var matchedLength, out var realBase))
        {
            return JoinRemainder(realBase, walkPath, matchedLength);
        }

        // Nothing recorded covers the path: map it relative to the scan root when it lies below it.
        return IsSameOrUnder(walkPath, _rootWalkPath)
            ? JoinRemainder(rootFinalPath, walkPath, _rootWalkPath.Length)
            : walkPath;
    }

    private static string JoinRemainder(string realPrefix, string walkPath, int prefixLength)
    {
        var remainder = walkPath.AsSpan(prefixLength).TrimStart(Path.DirectorySeparatorChar);
        return remainder.IsEmpty ? realPrefix : Path.Join(realPrefix, remainder);
    }

    /// <summary>
    /// Finds the longest ancestor of <paramref name="path"/> recorded in the guard.
    /// </summary>
    private static bool TryFindNearest(
        ReadOnlySpan<char> path,
        bool includeSelf,
        ConcurrentDictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> lookup,
        out int matchedLength,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? value)
    {
        for (var candidate = includeSelf ? path : ParentOf(path); !candidate.IsEmpty; candidate = ParentOf(candidate))
        {
            if (lookup.TryGetValue(candidate, out var found))
            {
                matchedLength = candidate.Length;
                value = found;
                return true;
            }
        }

        matchedLength = 0;
        value = null;
        return false;
    }

    private static ReadOnlySpan<char> ParentOf(ReadOnlySpan<char> path)
    {
        // A trailing separator only appears on a root such as "C:\", and a root has no parent,
        // which ends the ancestor walk.
        if (path.IsEmpty || path[^1] == Path.DirectorySeparatorChar)
        {
            return default;
        }

        var lastSeparator = path.LastIndexOf(Path.DirectorySeparatorChar);
        if (lastSeparator < 0)
        {
            return default;
        }

        // A drive root keeps its separator: "C:" alone names the drive's current directory, not
        // its root.
        return lastSeparator == 2 && path[1] == ':' ? path[..3] : path[..lastSeparator];
    }

    /// <summary>
    /// Resolves the identity behind <paramref name="path"/>, which must name an existing
    /// directory, via a zero-access backup-semantics open that follows links. The identity is
    /// the volume and node the open reached, and the final path is its real location.
    /// </summary>
    private static bool TryResolveDirectory(string path, out DirectoryIdentity identity)
    {
        identity = default;
        try
        {
            // Unlike ReparsePointManager, this open does not use FILE_FLAG_OPEN_REPARSE_POINT. It
            // follows the link, so the identity belongs to the final target directory.
            using var handle = NativeMethods.CreateFile(
                ToNativePath(path),
                0,
                FileShareAll,
                IntPtr.Zero,
                NativeMethods.OPEN_EXISTING,
                NativeMethods.FILE_FLAG_BACKUP_SEMANTICS,
                IntPtr.Zero);

            if (handle.IsInvalid ||
                !NativeMethods.GetFileInformationByHandle(handle, out var information) ||
                ((FileAttributes)information.FileAttributes & FileAttributes.Directory) == 0)
            {
                return false;
            }

            var finalPath = GetFinalPath(handle);
            if (finalPath is null)
            {
                return false;
            }

            // Strip the extended-length prefix so final paths compare with walk paths.
            finalPath = NormalizeFinalPath(finalPath);

            identity = new DirectoryIdentity(
                information.VolumeSerialNumber,
                ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow,
                finalPath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the real path behind an open handle: "\\?\C:\…" for local volumes, "\\?\UNC\…" for
    /// network shares. Stack-backed buffer with a heap retry when the path exceeds it — this is
    /// a per-candidate hot path.
    /// </summary>
    private static unsafe string? GetFinalPath(SafeFileHandle handle)
    {
        // MAX_PATH (260) plus the extended-length prefix, with room to spare; longer paths take
        // the heap retry below.
        Span<char> buffer = stackalloc char[512];
        fixed (char* p = &buffer.GetPinnableReference())
        {
            var length = NativeMethods.GetFinalPathNameByHandle(handle, p, (uint)buffer.Length, 0);
            if (length == 0)
            {
                return null;
            }
            // A return smaller than the buffer is the copied length without the terminator. A
            // return at or above it is the size required instead.
            if (length < buffer.Length)
            {
                return new(p, 0, (int)length);
            }

            // Too small: the required size, terminator included, is the return value.
            var wide = new char[length + 1];
            fixed (char* pw = wide)
            {
                length = NativeMethods.GetFinalPathNameByHandle(handle, pw, (uint)wide.Length, 0);
                // Rejecting a second length that is still too big covers a path that grew between
                // the two calls.
                return length == 0 || length >= wide.Length ? null : new(pw, 0, (int)length);
            }
        }
    }

    /// <summary>
    /// Strips a resolved final path's extended-length prefix, expanding the UNC form back to
    /// "\\server\share", so the containment comparisons always run in ordinary form.
    /// </summary>
    internal static string NormalizeFinalPath(string path)
    {
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "\\?\UNC\srv\share\d" becomes "\\srv\share\d", while "\\?\C:\d" becomes
            // "C:\d".
            path = @"\\" + path[8..];
        }
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            path = path[4..];
        }
        // A root keeps its separator — "C:" is the volume's current directory, not its root.
        return Path.TrimEndingDirectorySeparator(path);
    }

    /// <summary>
    /// GetFullPath can throw on malformed input, which is why both callers catch the argument and
    /// path-length exceptions.
    /// </summary>
    private static string NormalizeWalkPath(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Long paths need the extended-length prefix to reach Win32.
    /// </summary>
    private static string ToNativePath(string path)
    {
        if (path.Length < LongPathThreshold || path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return path;
        }

        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
    }

    /// <summary>
    /// <paramref name="path"/> is <paramref name="ancestor"/> itself or a descendant of it,
    /// compared case-insensitively as whole path segments — "C:\dir2" is not under "C:\dir".
    /// </summary>
    internal static bool IsSameOrUnder(string path, string ancestor) =>
        path.Length >= ancestor.Length &&
        path.StartsWith(ancestor, StringComparison.OrdinalIgnoreCase) &&
        (path.Length == ancestor.Length ||
            ancestor.EndsWith(Path.DirectorySeparatorChar) ||
            path[ancestor.Length] == Path.DirectorySeparatorChar);
}
