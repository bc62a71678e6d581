using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;

namespace TeldeVia.Core.Services;

/// <summary>
/// A service to manage with TeldeVia scan data directories.
/// </summary>
public interface IScanDirectoryManager
{
    /// <summary>
    /// Base container for collected scan artifacts before review.
    /// </summary>
    string CollectedBasePath { get; }

    /// <summary>
    /// Base container for reviewed scan artifacts before upload.
    /// </summary>
    string ReviewedBasePath { get; }

    /// <summary>
    /// Base container for uploaded scan artifacts.
    /// </summary>
    string UploadedBasePath { get; }

    /// <summary>
    /// Moves all contents from one directory to another.
    /// </summary>
    /// <param name="sourceContainerPath">The source container directory path from which the contents (files and subdirectories)
    /// will be moved.</param>
    /// <param name="destinationContainerPath">The destination container directory path to which the contents will be moved.</param>
    /// <returns>True if the contents are moved successfully; otherwise, false.</returns>
    Task<bool> MoveDirectoryContentsAsync(string sourceContainerPath, string destinationContainerPath);

    /// <summary>
    /// Captures the review set for a scan.
    /// </summary>
    /// <param name="collectedPath">Collected scan directory.</param>
    /// <returns>The recognized review baseline.</returns>
    ReviewSnapshot CaptureReviewSnapshot(string collectedPath);

    /// <summary>
    /// Moves the reviewed scan contents from collected to reviewed.
    /// </summary>
    /// <param name="collectedPath">Collected scan directory.</param>
    /// <param name="reviewedPath">Reviewed scan directory.</param>
    /// <param name="snapshot">Review snapshot captured before review.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="unredactedFiles">Optional explicit set of reviewed file paths that were not redacted.</param>
    /// <returns>Move result.</returns>
    Task<ReviewMoveResult> MoveReviewedScansAsync(
        string collectedPath,
        string reviewedPath,
        ReviewSnapshot snapshot,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? unredactedFiles = null);

    /// <summary>
    /// Moves a whole directory from sourceDir to targetDir, unlike the content moves that keep the
    /// source container itself.
    /// </summary>
    void MoveDirectory(string sourceDir, string targetDir);

    /// <summary>
    /// Moves all contents from one directory to another with verification and overwrite options.
    /// </summary>
    /// <param name="sourceContainerPath">The source directory path to move contents from.</param>
    /// <param name="destinationContainerPath">The destination directory path to move contents to.</param>
    /// <param name="verifyMoves">If true, verifies each file move.</param>
    /// <param name="overwriteFiles">If true, overwrites existing files in destination.</param>
    /// <returns>True if the move completed successfully; otherwise, false.</returns>
    Task<bool> MoveDirectoryContentsAsync(
        string sourceContainerPath,
        string destinationContainerPath,
        bool verifyMoves,
        bool overwriteFiles);
    /// <summary>
    /// Deletes a directory tree, retrying up to maxRetries times with delayMs between attempts so
    /// that briefly locked files do not fail the delete on the first try.
    /// </summary>
    Task DeleteDirectoryRecursiveAsync(
        string path, 
        int maxRetries = 5, 
        int delayMs = 500,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes out a scan folder; isSuccessful and moveOnSuccess decide together whether the
    /// collected data is moved, and the returned string is the resulting path.
    /// </summary>
    Task<string> FinalizeScanDirectoryAsync(
        string dataCollectionPath,
        string dataInsightsPath,
        bool isSuccessful,
        bool moveOnSuccess);

    /// <summary>
    /// Writes a scan results file with the given content to the specified directory.
    /// </summary>
    /// <param name="directory">Target directory.</param>
    /// <param name="fileName">Target file name.</param>
    /// <param name="content">File content.</param>
    void WriteScanResultFile(string directory, string fileName, string content);

    /// <summary>
    /// Writes the scan results file.
    /// </summary>
    /// <param name="scanResult">Scan result object.</param>
    void WriteScanResultFile(ScanResult scanResult);

    /// <summary>
    /// Creates the collection directory when it is absent so later writes can assume the path
    /// exists.
    /// </summary>
    void EnsureCollectionDirectoryExists(string path);

    /// <summary>
    /// Builds the set of scan paths from a base storage path plus the timestamp, scan type, licence
    /// name, site and project segments.
    /// </summary>
    ScanPathInfo PrepareScanPaths(string baseStoragePath, string timestamp, string scanType, string licenseName, string site, string project);


    /// <summary>
    /// Writes the given JSON data to the appropriate scan folders within a container.
    /// </summary>
    /// <param name="containerPath">Base container path.</param>
    /// <param name="filename">Target file name.</param>
    /// <param name="jsonData">JSON payload to write.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when the write has finished.</returns>
    Task WriteJsonToScanFoldersAsync(string containerPath, string filename, string jsonData, CancellationToken cancellationToken = default);
}
