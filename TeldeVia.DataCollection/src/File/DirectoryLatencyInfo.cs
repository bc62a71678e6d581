/*
 * Mutable holder for one directory's entry, file and subdirectory counts, total size and three
 * timings, all starting at zero.
 */
using System.Text.Json;

namespace TeldeVia.DataCollection.File
{
    public class DirectoryLatencyInfo
    {
        public int EntryCount { get; set; } = 0;
        public double EnumerationTime { get; set; } = 0; // nanoseconds
        public double ProcessingTime { get; set; } = 0; // nanoseconds
        public double TimeToFirstEntry { get; set; } = 0; // nanoseconds
        public int FileCount { get; set; } = 0;
        public int SubdirCount { get; set; } = 0;
        public long TotalSize { get; set; } = 0; // bytes
    }
}
