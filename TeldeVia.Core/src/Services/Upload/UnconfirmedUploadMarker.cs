using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeldeVia.Core.Services.Upload
{
    /// <summary>Durable local evidence for the transfer-outcome-unknown terminal state.</summary>
    public sealed record UnconfirmedUploadRecord(string? BlobName, DateTimeOffset AttemptedAtUtc);

    /// <summary>
    /// Owns the local marker lifecycle. Readability of the prior scan must not be required: ownership
    /// is proven by the marker's adjacent path, so an unreadable scan can still be handed off.
    /// </summary>
    public static class UnconfirmedUploadMarker
    {
        public const string FileSuffix = ".upload-unconfirmed.json";
        private const int MaxMarkerBytes = 64 * 1024;

        public static string GetMarkerPath(string scanFolderPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(scanFolderPath);

            // The trailing separator is trimmed first; otherwise "C:\scans\a\" would yield the
            // folder itself as parent and an empty file name.
            var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(scanFolderPath));
            var parent = Path.GetDirectoryName(folder);
            if (string.IsNullOrEmpty(parent))
                throw new ArgumentException("A scan folder must have a parent folder.", nameof(scanFolderPath));

            // Example: scan folder C:\scans\a gives marker C:\scans\a.upload-unconfirmed.json,
            // beside the folder rather than inside it.
            return Path.Join(parent, Path.GetFileName(folder) + FileSuffix);
        }

        public static bool Exists(string scanFolderPath) => File.Exists(GetMarkerPath(scanFolderPath));

        /// <summary>
        /// Returns null only when there is no marker. Corruption is still positive evidence that an
        /// attempt may have reached the transfer phase, so unreadable content yields a record with no
        /// blob name. This deliberately favors preservation over automatic cleanup.
        /// </summary>
        public static UnconfirmedUploadRecord? TryRead(string scanFolderPath)
        {
            var markerPath = GetMarkerPath(scanFolderPath);
            if (!File.Exists(markerPath))
                return null;

            try
            {
                var info = new FileInfo(markerPath);
                // Empty or oversized files are not parsed but still count as a marker, dated by
                // their last write time.
                if (info.Length is <= 0 or > MaxMarkerBytes)
                    return new UnconfirmedUploadRecord(null, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));

                return JsonSerializer.Deserialize<UnconfirmedUploadRecord>(File.ReadAllText(markerPath), JsonOptions)
                    ?? new UnconfirmedUploadRecord(null, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // MinValue marks a marker whose age could not be read at all.
                return new UnconfirmedUploadRecord(null, DateTimeOffset.MinValue);
            }
        }

        public static void Write(string scanFolderPath, string blobName, DateTimeOffset attemptedAtUtc)
        {
            var markerPath = GetMarkerPath(scanFolderPath);
            // Writing to a temporary file and then moving it over the marker means a reader sees
            // either the old marker or the complete new one, never a partial file.
            var temporaryPath = markerPath + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(new UnconfirmedUploadRecord(blobName, attemptedAtUtc), JsonOptions));
            File.Move(temporaryPath, markerPath, overwrite: true);
        }

        public static bool Clear(string scanFolderPath)
        {
            var markerPath = GetMarkerPath(scanFolderPath);
            if (!File.Exists(markerPath))
                return false;

            // Returns true only when this call found a marker to delete; a missing marker is not
            // an error.
            File.Delete(markerPath);
            return true;
        }

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };
    }
}
