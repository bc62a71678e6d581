namespace TeldeVia.DataCollection.Models.FileAnalysis
{
    public class FileMetadata
    {
        public string Extension { get; set; } = string.Empty;
        /// <summary>
        /// Stored as an int flag rather than a bool.
        /// </summary>
        public int ReadFailure { get; set; }
        public int ReparsePoint { get; set; }
        public string ReparseType { get; set; } = string.Empty;
        /// <summary>
        /// Raw bitmask; individual attribute bits must be tested with masks, not compared for
        /// equality.
        /// </summary>
        public int FileAttributes { get; set; }                 // Bitmask of file attributes 
        public int SystemFile { get; set; }                     
        /// <summary>
        /// Seconds or finer units depend on the producer; all three Unix timestamp fields should
        /// share the same unit.
        /// </summary>
        public long UnixCreationTime { get; set; }              // Time converted to Unix epoch
        public long UnixLastAccessTime { get; set; }            // Time converted to Unix epoch
        public long UnixLastWriteTime { get; set; }             // Time converted to Unix epoch
        public int VolumeSerialNumber { get; set; }             // Network level ID- Each share/export gets a unique serial number but ntfs can clash
        /// <summary>
        /// Signed long, so sizes above the int range stay intact.
        /// </summary>
        public long FileSizeBytes { get; set; }                 // Total size on disk in bytes
        public int NumberOfLinks { get; set; }                  // Hardlink status- over 0 = shared with other paths on the volume
        public int FileIndex { get; set; }                      // unique index for file on disk. Used with NumberOfLinks for a UID. can clash/repeat over time
    }
}
