using TeldeVia.Core.Interfaces;

namespace TeldeVia.Core.Services.Scanning;

/// <summary>
/// Claims a review artifact by its header bytes — never its extension alone, which a user can rename —
/// so a DuckDB file is scanned by the engine that can read it and other files go to the text scanner.
/// A database's .wal sidecar is classified separately and claimed by neither engine.
/// </summary>
public static class ReviewArtifactClassifier
{
    /// <summary>
    /// Compared without regard to case, so .DB and .DuckDB also count.
    /// </summary>
    private static readonly string[] _databaseExtensions = [ ".db", ".duckdb" ];

    /// <summary>
    /// DuckDB files start with an 8-byte checksum, followed by the "DUCK" magic.
    /// </summary>
    private const int MagicOffset = 8;

    public static ReviewArtifactKind Classify(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        // The sidecar check comes first, because a name like data.duckdb.wal has extension .wal
        // and would otherwise fall through to Text.
        if (IsDatabaseSidecarPath(filePath))
        {
            return ReviewArtifactKind.DatabaseSidecar;
        }

        // Without a database extension a file is text even if it holds a DuckDB header. With one,
        // only the header decides between DuckDb and OtherDatabase.
        return !HasDatabaseExtension(filePath)
            ? ReviewArtifactKind.Text
            : HasDuckDbHeader(filePath)
                ? ReviewArtifactKind.DuckDb
                : ReviewArtifactKind.OtherDatabase;
    }

    /// <summary>
    /// True for files with a database extension and for the .wal sidecar of such a file.
    /// </summary>
    public static bool IsDatabasePath(string filePath) => HasDatabaseExtension(filePath) || IsDatabaseSidecarPath(filePath);

    public static Func<string, ISensitiveInfoScanner> CreateScannerFactory(
        ISensitiveInfoScanner text,
        ISensitiveInfoScanner duckDb)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(duckDb);

        // Every kind other than DuckDb goes to the text scanner, sidecars and OtherDatabase
        // included.
        return filePath => Classify(filePath) == ReviewArtifactKind.DuckDb ? duckDb : text;
    }

    private static bool HasDatabaseExtension(string filePath) =>
        _databaseExtensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A .wal file named after a database file (for example data.duckdb.wal).
    /// </summary>
    private static bool IsDatabaseSidecarPath(string filePath)
    {
        return string.Equals(Path.GetExtension(filePath), ".wal", StringComparison.OrdinalIgnoreCase)
               && HasDatabaseExtension(Path.GetFileNameWithoutExtension(filePath));
    }

    private static bool HasDuckDbHeader(string filePath)
    {
        try
        {
            // Sharing ReadWrite and Delete lets the header be read while another process holds the
            // database open.
            using var fileStream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1,
                options: FileOptions.None);
            // Twelve bytes are the 8-byte checksum plus the 4-byte magic. Any file shorter than
            // that is not DuckDB.
            Span<byte> buffer = stackalloc byte[12];
            if (fileStream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) < buffer.Length)
            {
                return false;
            }

            return buffer[MagicOffset..].SequenceEqual("DUCK"u8);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Keep an unreadable known-extension candidate on the DuckDB path; the engine
            // surfaces the access error instead of quietly skipping it.
            return true;
        }
    }
}
