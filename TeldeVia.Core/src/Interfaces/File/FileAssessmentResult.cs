using System;
using System.Collections.Generic;

namespace TeldeVia.Core.Interfaces.File;

/// <summary>
/// Result of a file system assessment operation.
/// </summary>
public class FileAssessmentResult
{
    /// <summary>
    /// Gets or sets the scan ID (e.g., "FILE-SCAN-001").
    /// </summary>
    public string ScanId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the target path that was scanned.
    /// </summary>
    public string TargetPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the output directory path.
    /// </summary>
    public string OutputDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the start time of the operation.
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Gets or sets the end time of the operation.
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Gets the duration of the operation.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>
    /// Gets or sets the number of files processed.
    /// </summary>
    public long FileCount { get; set; }

    /// <summary>
    /// Gets or sets the number of directories processed.
    /// </summary>
    public long DirectoryCount { get; set; }

    /// <summary>
    /// Gets or sets the total size of files in bytes.
    /// </summary>
    public long TotalSizeBytes { get; set; }

    /// <summary>
    /// Gets the total size in gigabytes.
    /// </summary>
    public double TotalSizeGB => TotalSizeBytes / (1024.0 * 1024.0 * 1024.0);

    /// <summary>
    /// Gets the files per second processing rate.
    /// </summary>
    public double FilesPerSecond => Duration.TotalSeconds > 0 ? FileCount / Duration.TotalSeconds : 0;

    /// <summary>
    /// Gets the gigabytes per second processing rate.
    /// </summary>
    public double GigabytesPerSecond => Duration.TotalSeconds > 0 ? TotalSizeGB / Duration.TotalSeconds : 0;

    /// <summary>
    /// Gets or sets the number of errors encountered during processing.
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// Gets or sets whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets the failure message if the operation failed.
    /// </summary>
    public string? FailureMessage { get; set; }

    /// <summary>
    /// Gets or sets the path to the database file.
    /// </summary>
    public string? DatabasePath { get; set; }

    /// <summary>
    /// Gets or sets the path to the log file.
    /// </summary>
    public string? LogPath { get; set; }

    /// <summary>
    /// Gets or sets a list of warnings or notes from the operation.
    /// </summary>
    public IReadOnlyList<string> Notes { get; set; } = Array.Empty<string>();
}
