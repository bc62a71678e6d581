/*
 * Produces a rewritten copy of a DuckDB database file and swaps it over the original, with one
 * rewrite per database at a time. CreateAsync picks a staging parent, takes an exclusive lease
 * file, creates a fresh staging directory and checkpoints any pending WAL. OpenSourceAsync
 * attaches the source read-only on an in-memory connection. AttachTargetWithSchemaAsync attaches
 * the rewritten file and copies the catalog, and CloseAsync checkpoints and detaches both
 * databases. PublishAsync then moves the rewritten file over the original, and Dispose deletes the
 * staging directory and releases the lease.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Temporary DuckDB catalog rewrite used by Review Apply. DuckDB cannot update table
/// constraints in place, so the source remains attached read-only while we copy its catalog and
/// rows into a sibling rewritten database. The caller commits only after all adapter checks pass.
/// </summary>
internal sealed partial class DuckDbReviewRewrite : IDisposable
{
    /// <summary>
    /// Alias for the attached source. GetStorageVersionAsync spells this name out literally in its
    /// query, so a rename must change both.
    /// </summary>
    internal const string SourceAlias = "review_source";
    internal const string TargetAlias = "review_rewrite";

    private readonly ILogger _logger;
    /// <summary>
    /// Held open with FileShare.None for this object's lifetime, so a second rewrite of the same
    /// database fails in AcquireLease.
    /// </summary>
    private readonly FileStream _lease;

    private DuckDbReviewRewrite(string stagingDirectory, string fileName, FileStream lease, ILogger logger)
    {
        StagingDirectory = stagingDirectory;
        // For example, a fileName of "data.duckdb" gives "<staging>/rewritten-data.duckdb".
        RewrittenPath = Path.Join(stagingDirectory, $"rewritten-{fileName}");
        _lease = lease;
        _logger = logger;
    }

    internal string StagingDirectory { get; }
    internal string RewrittenPath { get; }

    internal static async Task<DuckDbReviewRewrite> CreateAsync(
        string filePath,
        ILogger logger,
        CancellationToken ct)
    {
        var fullPath = Path.GetFullPath(filePath);
        var stagingParent = GetStagingParent(Path.GetDirectoryName(fullPath));
        var lease = AcquireLease(stagingParent, fullPath);
        var stagingDirectory = Path.Join(stagingParent, $".wool-review-{Guid.NewGuid():N}");
        // If the directory cannot be created, the lease is released here because no instance owns
        // it yet.
        try { Directory.CreateDirectory(stagingDirectory); }
        catch
        {
            lease.Dispose();
            throw;
        }

        var rewrite = new DuckDbReviewRewrite(
            stagingDirectory, Path.GetFileName(fullPath), lease, logger);
        try
        {
            // An in-memory attach does not automatically recover a pending WAL. Checkpoint
            // through a short-lived read-write handle before the validated snapshot is copied.
            if (File.Exists(fullPath + ".wal"))
            {
                // The using disposes this read-write handle before the method returns, so its file
                // lock is gone before the read-only attach.
                using var updater = new DuckDBConnection(
                    DuckDbConnectionStrings.Create(fullPath, readOnly: false));
                await updater.OpenAsync(ct).ConfigureAwait(false);
                await ExecuteAsync(updater, $"CHECKPOINT", ct).ConfigureAwait(false);
            }
            return rewrite;
        }
        catch
        {
            // Removes the staging directory and releases the lease before the failure propagates.
            rewrite.Dispose();
            throw;
        }
    }

    internal static async Task<DuckDBConnection> OpenSourceAsync(string filePath, CancellationToken ct)
    {
        var connection = new DuckDBConnection(DuckDbConnectionStrings.CreateInMemory());
        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            // Literal quote-escapes the path, so a path containing an apostrophe still forms valid
            // SQL.
            await ExecuteAsync(connection,
                $"ATTACH {Literal(Path.GetFullPath(filePath))} AS {SourceAlias} (READ_ONLY)", ct).ConfigureAwait(false);
            await ExecuteAsync(connection, $"USE {SourceAlias}", ct).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    internal async Task AttachTargetWithSchemaAsync(DuckDBConnection connection, CancellationToken ct)
    {
        // DuckDB may expose the storage version of an opened database as a build-stamped
        // value while the attach option expects the file format. Preserve only a strict
        // version atom; otherwise use the dialect's forward-compatible default rather than
        // replaying an invalid package stamp.
        var storageVersion = await GetStorageVersionAsync(connection, ct).ConfigureAwait(false);
        // A null version adds no option clause, so DuckDB picks its default format.
        var attachOptions = storageVersion is null
            ? string.Empty
            : $" (STORAGE_VERSION {Literal(storageVersion)})";
        // Spill files land inside the staging directory, so Dispose removes them with it.
        await ExecuteAsync(connection, $"SET temp_directory = {Literal(Path.Join(StagingDirectory, "spill"))}",
            ct).ConfigureAwait(false);
        await ExecuteAsync(connection,
            $"ATTACH {Literal(RewrittenPath)} AS {TargetAlias}{attachOptions}", ct).ConfigureAwait(false);
        // The (SCHEMA) option copies only the catalog definitions, not the table rows.
        await ExecuteAsync(connection,
            $"COPY FROM DATABASE {SourceAlias} TO {TargetAlias} (SCHEMA)", ct).ConfigureAwait(false);
    }

    internal static async Task CloseAsync(DuckDBConnection connection, CancellationToken ct)
    {
        // Flushes the target's contents into its main file before it is detached and published.
        await ExecuteAsync(connection, $"CHECKPOINT {TargetAlias}", ct).ConfigureAwait(false);
        // OpenSourceAsync made the source the default database, so the default is switched back to
        // the in-memory catalog before detaching.
        await ExecuteAsync(connection, "USE memory", ct).ConfigureAwait(false);
        await ExecuteAsync(connection, $"DETACH {TargetAlias}", ct).ConfigureAwait(false);
        await ExecuteAsync(connection, $"DETACH {SourceAlias}", ct).ConfigureAwait(false);
    }

    internal static Task PublishAsync(
        DuckDbReviewRewrite rewrite,
        string filePath,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The rewritten file takes the original's place and no backup is kept, so RewrittenPath no
        // longer exists after success.
        File.Replace(rewrite.RewrittenPath, Path.GetFullPath(filePath), destinationBackupFileName: null);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Cleanup failures are only logged, and the finally block still releases the lease.
        try { Directory.Delete(StagingDirectory, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("DuckDB review staging cleanup failed: {FailureType}", ex.GetType().Name);
        }
        finally { _lease.Dispose(); }
    }

    /// <summary>
    /// Keep COPY/spill/backup artifacts outside the data-driven Collected share when it is
    /// accessible. Otherwise prefer the temp directory on the same volume, then the parent of
    /// the database directory; the directory itself is used only when it has no parent.
    /// </summary>
    internal static string GetStagingParent(string? directory)
    {
        string? root = null;
        // The loop always runs to the filesystem root, so the outermost match wins. For
        // /data/Collected/site/Reviewed/x, "Reviewed" first sets /data/Collected/site, then
        // "Collected" overrides it with /data.
        for (var current = new DirectoryInfo(directory!); current is not null; current = current.Parent)
        {
            if (string.Equals(current.Name, "Collected", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(current.Name, "Reviewed", StringComparison.OrdinalIgnoreCase))
            {
                if (current.Parent is not null) root = current.Parent.FullName;
            }
        }
        if (root is not null) return root;

        var tempRoot = Path.GetTempPath();
        // When the path roots differ, for example temp on C:\ and the database in D:\db, the
        // result is D:\. A directory with no parent returns itself.
        return string.Equals(Path.GetPathRoot(tempRoot), Path.GetPathRoot(directory!), StringComparison.OrdinalIgnoreCase)
            ? tempRoot : Path.GetDirectoryName(directory!) ?? directory!;
    }

    private static FileStream AcquireLease(string stagingParent, string fullPath)
    {
        Directory.CreateDirectory(stagingParent);
        // Uppercasing maps case variants of one path to the same lease. The first 8 hash bytes
        // give a 16-character hex suffix.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant()));
        var path = Path.Join(stagingParent, ".wool-review-lease-" + Convert.ToHexString(hash, 0, 8));
        try
        {
            // DeleteOnClose removes the lease file when the stream is disposed, so no stale lock
            // remains after a normal exit.
            return new FileStream(
                path,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose);
        }
        catch (IOException ex)
        {
            throw new IOException(
                "Another review apply is already rewriting this database. Wait for it to finish, then apply again.", ex);
        }
    }

    private static async Task<string?> GetStorageVersionAsync(DuckDBConnection connection, CancellationToken ct)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT tags['storage_version'] FROM duckdb_databases() WHERE database_name = 'review_source'";
        // A trailing '+' is dropped, so "v1.2.0+" becomes "v1.2.0" and passes the pattern. A value
        // such as "v1.2.0-dev" fails and yields null.
        var raw = Convert.ToString(await command.ExecuteScalarAsync(ct).ConfigureAwait(false),
            CultureInfo.InvariantCulture)?.TrimEnd('+');
        return raw is not null && StorageVersionPattern().IsMatch(raw) ? raw : null;
    }

    private static async Task ExecuteAsync(DuckDBConnection connection, string sql, CancellationToken ct)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For example, O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Literal(string value) => $"'{value.Replace("'", "''", StringComparison.Ordinal)}'";

    /// <summary>
    /// Accepts only a lowercase v followed by three dot-separated numbers, such as v1.2.0.
    /// </summary>
    [GeneratedRegex("^v\\d+\\.\\d+\\.\\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex StorageVersionPattern();
}
