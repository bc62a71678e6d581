/*
 * Accumulates directory latency measurements for one depth level as an immutable value. Update
 * folds one DirectoryLatencyInfo into a new instance, and Merge combines two accumulated
 * instances. Totals are summed, peaks keep the maximum, and averages are computed on read by
 * dividing a total by Count. Neither method changes the receiver, so callers must keep the
 * returned instance.
 */
using System;
using TeldeVia.DataCollection.File;

/// <summary>
/// Statistics for a single depth level.
/// </summary>
public class DepthStatistics {
    public int Count { get; }
    public int TotalEntries { get; }
    public double TotalTimeToFirstEntry { get; }
    public double PeakTimeToFirstEntry { get; }
    /// <summary>
    /// Largest EnumerationTime plus ProcessingTime of a single directory, which can be smaller than
    /// the sum of the two separate peaks.
    /// </summary>
    public double PeakTotalAccessTime { get; }
    public int PeakEntries { get; }
    public double TotalEnumerationTime { get; }
    public double TotalProcessingTime { get; }
    public int TotalFiles { get; }
    public int TotalSubdirs { get; }
    public long TotalSize { get; }

    /// <summary>
    /// Each average returns 0 when Count is 0 instead of dividing by zero; AverageLatency and
    /// AverageTimeToFirstEntry compute the same value.
    /// </summary>
    public double AverageLatency => Count > 0 ? TotalTimeToFirstEntry / Count : 0;
    public double AverageEntriesPerDirectory => Count > 0 ? (double)TotalEntries / Count : 0;
    public double AverageEnumerationTime => Count > 0 ? TotalEnumerationTime / Count : 0;
    public double AverageProcessingTime => Count > 0 ? TotalProcessingTime / Count : 0;
    public double AverageTimeToFirstEntry => Count > 0 ? TotalTimeToFirstEntry / Count : 0;

    /// <summary>
    /// Example: an average first-entry time of 2 and an average enumeration time of 8 give 0.25; it
    /// is 0 when no enumeration time was recorded.
    /// </summary>
    public double FirstEntryToEnumerationRatio => AverageEnumerationTime > 0
        ? AverageTimeToFirstEntry / AverageEnumerationTime
        : 0;

    public DepthStatistics() { }

    private DepthStatistics(int count, int totalEntries, double totalTimeToFirstEntry,
                            double peakTimeToFirstEntry, double peakTotalAccessTime, int peakEntries,
                            double totalEnumerationTime, double totalProcessingTime,
                            int totalFiles, int totalSubdirs, long totalSize) {
        Count = count;
        TotalEntries = totalEntries;
        TotalTimeToFirstEntry = totalTimeToFirstEntry;
        PeakTimeToFirstEntry = peakTimeToFirstEntry;
        PeakTotalAccessTime = peakTotalAccessTime;
        PeakEntries = peakEntries;
        TotalEnumerationTime = totalEnumerationTime;
        TotalProcessingTime = totalProcessingTime;
        TotalFiles = totalFiles;
        TotalSubdirs = totalSubdirs;
        TotalSize = totalSize;
    }

    public DepthStatistics Update(DirectoryLatencyInfo info) {
        // A null input returns this same instance, so Count does not grow.
        if (info == null) return this;
        return new DepthStatistics(
            Count + 1,
            TotalEntries + info.EntryCount,
            TotalTimeToFirstEntry + info.TimeToFirstEntry,
            Math.Max(PeakTimeToFirstEntry, info.TimeToFirstEntry),
            Math.Max(PeakTotalAccessTime, info.EnumerationTime + info.ProcessingTime),
            Math.Max(PeakEntries, info.EntryCount),
            TotalEnumerationTime + info.EnumerationTime,
            TotalProcessingTime + info.ProcessingTime,
            TotalFiles + info.FileCount,
            TotalSubdirs + info.SubdirCount,
            TotalSize + info.TotalSize);
    }

    /// <summary>
    /// Merging instances built from separate sets of updates gives the same counts, sums and peaks
    /// as applying every update to one instance, up to floating-point rounding in the double
    /// totals.
    /// </summary>
    public DepthStatistics Merge(DepthStatistics other) {
        if (other == null) return this;
        return new DepthStatistics(
            Count + other.Count,
            TotalEntries + other.TotalEntries,
            TotalTimeToFirstEntry + other.TotalTimeToFirstEntry,
            Math.Max(PeakTimeToFirstEntry, other.PeakTimeToFirstEntry),
            Math.Max(PeakTotalAccessTime, other.PeakTotalAccessTime),
            Math.Max(PeakEntries, other.PeakEntries),
            TotalEnumerationTime + other.TotalEnumerationTime,
            TotalProcessingTime + other.TotalProcessingTime,
            TotalFiles + other.TotalFiles,
            TotalSubdirs + other.TotalSubdirs,
            TotalSize + other.TotalSize);
    }

    /// <summary>
    /// Creates a new all-zero instance on each access, usable as the starting value for Update or
    /// Merge.
    /// </summary>
    public static DepthStatistics Empty => new DepthStatistics();
}
