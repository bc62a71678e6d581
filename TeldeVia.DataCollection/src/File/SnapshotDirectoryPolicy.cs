namespace TeldeVia.DataCollection.File
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Decides which per-share snapshot directories a file scan skips, and
    /// reports what a skip covers.
    /// </summary>
    /// <remarks>
    /// A name starting with '@' is a snapshot only when it is a whole
    /// previous-versions token. The environment flag restores ingesting every
    /// snapshot on a host that deliberately publishes them inside tracked
    /// scan roots.
    /// </remarks>
    internal static class SnapshotDirectoryPolicy
    {
        /// <summary>
        /// Environment variable that opts the host into ingesting snapshot subtrees.
        /// </summary>
        internal const string IncludeSnapshotsEnvironmentVariable = "TELDEVIA_FILE_SCAN_INCLUDE_SNAPSHOTS";

        /// <summary>
        /// The reason an omission is recorded under; also the name of the
        /// snapshots child listed under a .zfs directory.
        /// </summary>
        internal const string OmissionReason = "snapshot";

        /// <summary>
        /// Directory names that carry per-object or legacy share snapshots.
        /// </summary>
        private static readonly string[] SnapshotDirectoryNames =
        {
            ".snapshot",
            "~snapshot",
            ".snapshots",
            ".zfs",
            ".ckpt",
            "#snapshot",
            "@Recently-Snapshot",
        };

        /// <summary>
        /// How many omissions a single pass keeps verbatim; the rest are counted.
        /// </summary>
        internal const int MaxRecordedPaths = 50;

        /// <summary>How many snapshots one listing counts before stopping.</summary>
        internal const int MaxListedSnapshots = 1000;

        /// <summary>
        /// How many entries a listing may even look at before stopping, so the
        /// skip's own listing never costs as much as walking the share.
        /// </summary>
        internal const int MaxExaminedEntries = 10000;

        /// <summary>Wall-clock budget a single snapshot listing may consume.</summary>
        internal const int MaxListingMilliseconds = 15000;

        /// <summary>
        /// How many names a listing keeps.
        /// </summary>
        internal const int MaxRecordedSnapshotNames = 20;

        /// <summary>
        /// How much of a name a record keeps before truncating.
        /// </summary>
        /// <remarks>
        /// Truncation bounds the record; control characters are replaced below.
        /// </remarks>
        internal const int MaxRecordedNameLength = 80;

        /// <summary>
        /// Whether a path's final component names a snapshot subtree.
        /// </summary>
        internal static bool IsSnapshotDirectoryName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            foreach (string entry in SnapshotDirectoryNames)
            {
                if (string.Equals(name, entry, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // A leaf starting with '@' must match the whole token, so a name such as "@home" is
            // scanned normally.
            return name[0] == '@' && PreviousVersionsTokenRx.IsMatch(name);
        }

        /// <summary>
        /// How a share names its point-in-time views. Anchored at both ends so
        /// a longer name is not taken for a token.
        /// </summary>
        private static readonly Regex PreviousVersionsTokenRx = new Regex(
            @"\A@GMT-[0-9]{4}\.[0-9]{2}\.[0-9]{2}-[0-9]{2}\.[0-9]{2}\.[0-9]{2}\z",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// What a skipped snapshot directory holds - the share's snapshots,
        /// named so the operator inspecting the omission sees the share's own
        /// vocabulary rather than an opaque count.
        /// </summary>
        internal static SnapshotListing ListSnapshots(
            string snapshotDirectoryPath,
            CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return SnapshotListing.Empty;
            }

            // For a path ending in a separator this yields an empty leaf, which then takes the
            // listing path below.
            string leaf = Path.GetFileName(snapshotDirectoryPath);

            // A '@GMT-...' leaf is already a snapshot view; it counts as one
            // without touching the disk.
            if (leaf.Length > 0 && leaf[0] == '@' && PreviousVersionsTokenRx.IsMatch(leaf))
            {
                // A single token leaf is one view; its contents are not listed.
                return new SnapshotListing(Count: 1, Truncated: false, Names: new[] { CleanNameForRecord(leaf) });
            }

            // Under .zfs the views sit in a child named like OmissionReason, so that child is
            // listed instead.
            string listingRoot = string.Equals(leaf, ".zfs", StringComparison.OrdinalIgnoreCase)
                ? Path.Join(snapshotDirectoryPath, OmissionReason)
                : snapshotDirectoryPath;

            try
            {
                // A .zfs snapshots child that is itself a link is not followed.
                if (!ReferenceEquals(listingRoot, snapshotDirectoryPath) &&
                    (File.GetAttributes(listingRoot) & FileAttributes.ReparsePoint) != 0)
                {
                    return SnapshotListing.Empty;
                }

                // Hidden and system entries are still counted, since AttributesToSkip is cleared.
                EnumerationOptions options = new EnumerationOptions
                {
                    AttributesToSkip = FileAttributes.None,
                    IgnoreInaccessible = true,
                    RecurseSubdirectories = false,
                };

                DirectoryInfo directoryInfo = new DirectoryInfo(listingRoot);
                List<string> names = new(capacity: MaxRecordedSnapshotNames);
                int count = 0;
                int examined = 0;

                // The budget is checked at each entry, after it has been read.
                long started = Environment.TickCount64;

                foreach (FileSystemInfo entry in directoryInfo.EnumerateFileSystemInfos("*", options))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return SnapshotListing.Empty;
                    }

                    // The limits are checked before the entry is counted, so a listing that stops
                    // early returns the count reached so far, marked truncated.
                    if (++examined > MaxExaminedEntries
                        || count == MaxListedSnapshots
                        || Environment.TickCount64 - started > MaxListingMilliseconds)
                    {
                        return new SnapshotListing(count, Truncated: true, Names: names);
                    }

                    // Only directories count as snapshots; files in the folder are passed over.
                    if ((entry.Attributes & FileAttributes.Directory) == 0)
                    {
                        continue;
                    }

                    ++count;
                    if (names.Count < MaxRecordedSnapshotNames)
                    {
                        names.Add(CleanNameForRecord(entry.Name));
                    }
                }

                return new SnapshotListing(count, Truncated: false, Names: names);
            }
            catch (Exception)
            {
                // Any failure, such as a missing or unreadable folder, yields an empty listing
                // rather than failing the scan.
                return SnapshotListing.Empty;
            }
        }

        /// <summary>
        /// Replaces control characters with '?' and truncates to
        /// <see cref="MaxRecordedNameLength"/> characters.
        /// </summary>
        internal static string CleanNameForRecord(string name)
        {
            // A name without control characters is returned unchanged.
            string escaped = name.Any(char.IsControl)
                ? string.Create(name.Length, name, static (span, source) =>
                {
                    for (int i = 0; i < span.Length; i++)
                    {
                        span[i] = char.IsControl(source[i]) ? '?' : source[i];
                    }
                })
                : name;

            // A kept name is at most 80 characters plus the ellipsis, so 81 in all.
            return escaped.Length > MaxRecordedNameLength
                ? escaped[..MaxRecordedNameLength] + "…"
                : escaped;
        }

        /// <summary>
        /// A share's snapshot subtree - how many it holds and what it is called.
        /// </summary>
        internal readonly record struct SnapshotListing(
            int Count,
            bool Truncated,
            IReadOnlyList<string> Names)
        {
            internal static SnapshotListing Empty { get; } =
                new SnapshotListing(0, false, Array.Empty<string>());
        }

        /// <summary>
        /// Whether the operator opted the host into ingesting snapshot
        /// subtrees.
        /// </summary>
        /// <remarks>
        /// 1 or true, ignoring case and surrounding white space.
        /// </remarks>
        internal static bool IncludeSnapshotsFromEnvironment()
        {
            string? value = Environment.GetEnvironmentVariable(IncludeSnapshotsEnvironmentVariable)?.Trim();
            // An unset variable yields null, which matches neither value, so snapshots stay
            // excluded.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
