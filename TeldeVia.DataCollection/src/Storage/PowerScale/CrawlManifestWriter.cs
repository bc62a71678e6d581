/*
 * Writes a JSON manifest listing every top-level file in a crawl working directory, or returns
 * null when there is nothing to list or the write fails. WriteAsync first builds one entry per
 * file through BuildEntries, which sets each file's phase and API version from its file name. It
 * then reads the cluster id, name and OneFS version from the newest identity and version JSON
 * files through FindLatestMatch and ReadStringPropertyAsync. The manifest goes to
 * crawl_manifest.json in the same directory, and BuildEntries leaves that file out so a rerun does
 * not list the previous manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TeldeVia.DataCollection.Storage.PowerScale;
using File = System.IO.File;

internal static class CrawlManifestWriter
{
    /// <summary>
    /// Stored as ClusterNameSource when the name came from the identity file; InferPhase also uses
    /// it as a file-name fragment.
    /// </summary>
    internal const string ClusterNameFromIdentity = "cluster_identity";
    /// <summary>
    /// Stored as ClusterNameSource when the name came from the caller's fallback rather than the
    /// identity file.
    /// </summary>
    internal const string ClusterNameFromOperatorEntry = "operator_entry";

    /// <summary>
    /// Returns only the manifest's file name, not its full path; callers get null for an empty
    /// directory or any of the caught failures.
    /// </summary>
    internal static async Task<string?> WriteAsync(
        string workingDir,
        string crawlId,
        CancellationToken ct,
        string? fallbackClusterName = null)
    {
        try
        {
            // Creates the directory if it is absent, so an empty or new directory yields null
            // instead of an enumeration error.
            Directory.CreateDirectory(workingDir);

            var files = BuildEntries(workingDir, ct);
            // When there are no files to list, no manifest is written, so a stale manifest from an
            // earlier run stays unchanged.
            if (files.Length == 0)
            {
                return null;
            }

            var metadata = await ReadScanMetadataAsync(workingDir, ct).ConfigureAwait(false);
            // The identity name wins over the fallback. A whitespace-only fallback is still stored
            // as the name, but ClusterNameSource stays null because only a non-blank fallback
            // counts as operator entry.
            var manifest = new CrawlManifest(
                DateTimeOffset.UtcNow,
                crawlId,
                metadata.ClusterId,
                metadata.ClusterName ?? fallbackClusterName,
                metadata.ClusterName is not null
                    ? ClusterNameFromIdentity
                    : string.IsNullOrWhiteSpace(fallbackClusterName)
                        ? null
                        : ClusterNameFromOperatorEntry,
                metadata.OneFsVersion,
                files
                    .GroupBy(file => file.Phase)
                    .OrderBy(group => group.Key)
                    .ToDictionary(
                        group => group.Key.ToString(),
                        group => group.Count()),
                files.Length,
                files.Sum(file => file.SizeBytes),
                files);

            // The target path comes from WritePathBuilder.SafeUnder, built from the working
            // directory and the fixed manifest name.
            var manifestPath = WritePathBuilder.SafeUnder(workingDir, "crawl_manifest.json");
            var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });
            await File.WriteAllTextAsync(manifestPath, json, ct).ConfigureAwait(false);
            return Path.GetFileName(manifestPath);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation from the caller's token is rethrown; the filter below only turns I/O,
            // access, argument and JSON errors into null, and other exception types propagate.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException ||
            exception is JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks run from the highest phase down and the first match wins, so the order of the blocks
    /// decides ties. Most checks test the start of the name, so "v3_quota_x.json" matches none of
    /// them and falls to the default, while the Contains checks still catch a prefixed name such as
    /// "v3_cluster_nodes.json", which returns 3.
    /// </summary>
    internal static int InferPhase(string fileName)
    {
        var normalized = Path.GetFileName(fileName);

        // The manifest name prefix maps to phase 10, but BuildEntries drops only the exact
        // crawl_manifest.json, so a name like crawl_manifest_old.json is listed with phase 10.
        if (normalized.StartsWith("crawl_manifest", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("performance_rollup_", StringComparison.OrdinalIgnoreCase))
        {
            return 10;
        }

        if (normalized.StartsWith("performance_persistence_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("fsa_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("metadataiq_", StringComparison.OrdinalIgnoreCase))
        {
            return 9;
        }

        if (normalized.StartsWith("perf_history_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("stats_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("cluster_protocols_snapshot_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("top_clients_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("client_snapshot_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("ssh_", StringComparison.OrdinalIgnoreCase))
        {
            return 8;
        }

        if (normalized.StartsWith("quota_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("snapshot_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("sync_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("job_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("jobs", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("event", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("dedupe_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("storage_pool_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("storagepool_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("storagepools", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("filepool_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("datamover_", StringComparison.OrdinalIgnoreCase))
        {
            return 7;
        }

        if (normalized.StartsWith("nfs_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("smb_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("s3_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("ftp_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("hdfs_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("ndmp_", StringComparison.OrdinalIgnoreCase))
        {
            return 6;
        }

        if (normalized.StartsWith("network_", StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        if (normalized.StartsWith("zones", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("auth_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("audit_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("antivirus_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("mfa_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("firewall_", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        if (normalized.Contains("cluster_nodes", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("node_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("hardwarestatus", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (normalized.Contains(ClusterNameFromIdentity, StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("cluster_version", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("cluster_statfs", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("licenses", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("cluster_time", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("cluster_timezone", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        // Phase 0 covers access reports, preflight results, statistics keys and discovery
        // summaries.
        if (normalized.StartsWith("api_version_access_report", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("powerscale_access_preflight", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("statistics_keys_", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("dynamic_discovery_summary", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // Any name matching no rule is placed in phase 8.
        return 8;
    }

    /// <summary>
    /// Reads the digits between a leading 'v' and the first underscore: "v12_stats.json" gives sep
    /// 3 and slice "12", so 12. "v_x" gives null because sep is 1, a name with no underscore gives
    /// null, and "vx_a" gives null because parsing fails.
    /// </summary>
    internal static int? TryInferApiVersion(string fileName)
    {
        var normalized = Path.GetFileName(fileName);
        if (!normalized.StartsWith('v'))
        {
            return null;
        }

        var sep = normalized.IndexOf('_');
        if (sep <= 1)
        {
            return null;
        }

        return int.TryParse(normalized[1..sep], out var version) ? version : null;
    }

    private static FileManifestEntry[] BuildEntries(string workingDir, CancellationToken ct)
    {
        // Only the top level is scanned. Sorting with ordinal case-insensitive comparison keeps
        // the entry order the same from run to run.
        var paths = Directory
            .EnumerateFiles(workingDir, "*", SearchOption.TopDirectoryOnly)
            .Where(path => !string.Equals(Path.GetFileName(path), "crawl_manifest.json", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var entries = new List<FileManifestEntry>(paths.Length);
        foreach (var path in paths)
        {
            // Cancellation is checked once per file, so a large directory can be stopped partway
            // through.
            ct.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // Because the scan is top-level only, the relative path equals the file name.
            var relative = Path.GetRelativePath(workingDir, path);
            entries.Add(new FileManifestEntry(
                relative,
                TryInferApiVersion(info.Name),
                info.Length,
                InferPhase(info.Name),
                info.LastWriteTimeUtc));
        }

        return entries.ToArray();
    }

    private static async Task<ScanMetadata> ReadScanMetadataAsync(string workingDir, CancellationToken ct)
    {
        // The wildcard also matches version-prefixed names such as v3_cluster_identity.json; when
        // several match, the most recently written one is used.
        var identityPath = FindLatestMatch(workingDir, "*cluster_identity.json");
        var versionPath = FindLatestMatch(workingDir, "*cluster_version.json");

        // Id and name both come from the same identity file, which is read and parsed once per
        // call. Candidate keys are tried in the order given.
        var clusterId = await ReadStringPropertyAsync(identityPath, ct, "id", "guid", "cluster_id", "cluster_guid").ConfigureAwait(false);
        var clusterName = await ReadStringPropertyAsync(identityPath, ct, "name", "cluster_name").ConfigureAwait(false);
        var oneFsVersion = await ReadStringPropertyAsync(versionPath, ct, "release", "onefs_version", "version").ConfigureAwait(false);

        return new ScanMetadata(clusterId, clusterName, oneFsVersion);
    }

    /// <summary>
    /// Returns null when no file matches, which ReadStringPropertyAsync then treats as no value.
    /// </summary>
    private static string? FindLatestMatch(string workingDir, string pattern) =>
        Directory.EnumerateFiles(workingDir, pattern, SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();

    /// <summary>
    /// Returns the first listed property whose value is a non-blank string, so {"id": 5, "guid":
    /// "abc"} yields "abc". Property matching is case-sensitive, and a missing file, a non-object
    /// root, or a caught read or parse error all give null.
    /// </summary>
    private static async Task<string?> ReadStringPropertyAsync(
        string? filePath,
        CancellationToken ct,
        params string[] propertyNames)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var propertyName in propertyNames)
            {
                if (document.RootElement.TryGetProperty(propertyName, out var value) &&
                    value.ValueKind == JsonValueKind.String)
                {
                    var raw = value.GetString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        return raw;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException ||
            exception is JsonException)
        {
            return null;
        }

        // Reached when the root is an object but none of the candidate properties holds a
        // non-blank string.
        return null;
    }

    /// <summary>
    /// Serialized with camelCase names, so GeneratedAtUtc is written as generatedAtUtc. TotalFiles
    /// and TotalSizeBytes are computed from the same array that is passed as Files.
    /// </summary>
    internal sealed record CrawlManifest(
        DateTimeOffset GeneratedAtUtc,
        string CrawlId,
        string? ClusterId,
        string? ClusterName,
        string? ClusterNameSource,
        string? OneFsVersion,
        IReadOnlyDictionary<string, int> FilesByPhase,
        int TotalFiles,
        long TotalSizeBytes,
        IReadOnlyList<FileManifestEntry> Files);

    /// <summary>
    /// Phase comes from InferPhase and ApiVersion from TryInferApiVersion; ApiVersion is null for
    /// names without a v-number prefix.
    /// </summary>
    internal sealed record FileManifestEntry(
        string RelativePath,
        int? ApiVersion,
        long SizeBytes,
        int Phase,
        DateTime FetchedAtUtc);

    /// <summary>
    /// The three values are kept only long enough to build the manifest; any of them is null when
    /// its file or property was not found.
    /// </summary>
    private readonly record struct ScanMetadata(
        string? ClusterId,
        string? ClusterName,
        string? OneFsVersion);
}
