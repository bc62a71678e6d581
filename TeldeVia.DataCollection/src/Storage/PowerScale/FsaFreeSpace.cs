/*
 * Decides whether a drive has room for an FSA download and words the message shown when files are
 * skipped for lack of space. The required free space is the download size scaled by SizeMultiplier
 * plus ReserveBytes. The Fits check and the skipped-files message both use that same figure, so
 * the two stay in agreement.
 */
namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Free space on the drive the working directory lives on.
/// </summary>
internal sealed record FsaFreeSpace(long AvailableBytes, string Location, long TotalBytes);

internal static class FsaFreeSpaceRule
{
    internal const double SizeMultiplier = 2.5;

    /// <summary>Headroom beyond the projected collection size.</summary>
    internal const long ReserveBytes = 2L * 1024 * 1024 * 1024;

    internal static long RequiredFreeBytes(long downloadBytes)
    {
        // Negative sizes count as zero, so the minimum requirement is ReserveBytes alone. For a 1
        // GiB download, 2.5 GiB is rounded up to a whole byte and 2 GiB is added, giving 4.5 GiB.
        return (long)Math.Ceiling(Math.Max(0L, downloadBytes) * SizeMultiplier) + ReserveBytes;
    }

    internal static bool Fits(long downloadBytes, FsaFreeSpace drive)
    {
        // Exactly enough free space counts as fitting.
        return RequiredFreeBytes(downloadBytes) <= drive.AvailableBytes;
    }

    internal static double PercentOf(long freeBytes, long driveTotalBytes)
    {
        // A zero or negative drive total returns 0 instead of dividing by it.
        return driveTotalBytes <= 0 ? 0.0 : freeBytes * 100.0 / driveTotalBytes;
    }

    internal static string DescribeSkippedForSpace(int skippedFiles, long skippedBytes, long totalDownloadBytes,
        FsaFreeSpace drive)
    {
        // The file count picks singular or plural wording, and the required figure is computed
        // from the full download size, not the skipped part.
        return $"{skippedFiles} FSA file{(skippedFiles == 1 ? "" : "s")} ({FormatSize(skippedBytes)}) {(skippedFiles == 1 ? "was" : "were")} skipped for lack of disk space on {drive.Location}: " +
               $"collecting all FSA files needs {FormatSize(RequiredFreeBytes(totalDownloadBytes))} free and only {FormatSize(drive.AvailableBytes)} is free, " +
               "so free space on that drive or set TELDEVIA_DATA_DIR to a folder on a drive with more free space, then run the scan again.";
    }

    internal static string FormatSize(long bytes)
    {
        // Sizes from 1 GiB up print in GB, smaller ones in MB, with one decimal and invariant
        // culture. For example, 1536 MiB gives "1.5 GB" and 512 MiB gives "512.0 MB".
        return bytes >= 1024.0 * 1024 * 1024
            ? (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
            : (bytes / (1024.0 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }
}
