using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;

namespace TeldeVia.Core.Services
{
    /// <summary>
    /// Moves scan folders between the collected, reviewed and uploaded roots, and writes each
    /// scan's result files next to its data.
    /// </summary>
    public class ScanDirectoryManager : IScanDirectoryManager
    {
        private readonly ILogger<ScanDirectoryManager> _logger;
        /// <summary>
        /// Holds the last captured snapshot until a review move takes it.
        /// </summary>
        private ReviewSnapshot? _pendingReviewSnapshot;

        public ScanDirectoryManager(ILogger<ScanDirectoryManager> logger)
        {
            _logger = logger;
        }

        // Paths shown to the user resolve to the shared application folders.
        public string CollectedBasePath => ApplicationPaths.CollectedPath;
        public string ReviewedBasePath => ApplicationPaths.ReviewedPath;
        public string UploadedBasePath => ApplicationPaths.UploadedPath;

        /// <summary>
        /// Moves scans one at a time, so a locked scan is skipped while the others still move. The
        /// layout is container/type/scan.
        /// </summary>
        public async Task<bool> MoveDirectoryContentsAsync(string sourceContainerPath, string destinationContainerPath)
        {
            // Run move asynchronously on background thread
            return await Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(sourceContainerPath))
                    {
                        _logger.LogWarning("Source does not exist: {Path}", sourceContainerPath);
                        return false;
                    }

                    // Create destination container if it doesn't exist
                    Directory.CreateDirectory(destinationContainerPath);

                    // Move contents of each scan type folder (level 1)
                    foreach (var scanTypeDir in Directory.GetDirectories(sourceContainerPath))
                    {
                        var scanTypeName = Path.GetFileName(scanTypeDir);
                        var destScanTypeDir = Path.Combine(destinationContainerPath, scanTypeName);

                        _logger.LogInformation("Processing {Type} scans", scanTypeName);

                        // Create destination scan type directory if it doesn't exist
                        Directory.CreateDirectory(destScanTypeDir);

                        // Move individual scan directories (level 2)
                        foreach (var scanResultDir in Directory.GetDirectories(scanTypeDir))
                        {
                            var scanResultName = Path.GetFileName(scanResultDir);
                            var destScanResultDir = Path.Combine(destScanTypeDir, scanResultName);

                            try
                            {
                                // Move the individual scan directory as a single unit
                                Directory.Move(scanResultDir, destScanResultDir);
                                _logger.LogInformation("Moved scan: {ScanName}", scanResultName);
                            }
                            catch (Exception moveEx)
                            {
                                _logger.LogWarning(moveEx, "Could not move {ScanName}, skipping", scanResultName);
                            }
                        }

                        // Delete now-empty scan type directory
                        if (!Directory.EnumerateFileSystemEntries(scanTypeDir).Any())
                        {
                            Directory.Delete(scanTypeDir);
                        }
                    }

                    // Move any root-level files
                    foreach (var rootFile in Directory.GetFiles(sourceContainerPath))
                    {
                        try
                        {
                            var fileName = Path.GetFileName(rootFile);
                            var destFile = Path.Combine(destinationContainerPath, fileName);
                            // Root-level files overwrite any file of the same name at the
                            // destination.
                            File.Move(rootFile, destFile, overwrite: true);
                        }
                        catch (Exception moveEx)
                        {
                            _logger.LogWarning(moveEx, "Could not move root file {FileName}, skipping", Path.GetFileName(rootFile));
                        }
                    }

                    _logger.LogInformation("Successfully moved all scan folders");
                    // Returns true even if some scans or files were skipped; only the logged
                    // warnings show which.
                    return true;
                }
                catch (UnauthorizedAccessException uaEx)
                {
                    _logger.LogError(uaEx, "Access denied during move");
                    throw;
                }
                catch (IOException ioEx)
                {
                    _logger.LogError(ioEx, "I/O error during move");
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error during move");
                    return false;
                }
            });
        }

        /// <summary>
        /// Captures a review snapshot of the collected folder. The snapshot is stashed in
        /// _pendingReviewSnapshot as the fallback for MoveReviewedScansAsync.
        /// </summary>
        public ReviewSnapshot CaptureReviewSnapshot(string collectedPath)
        {
            var snapshot = ReviewApprovalMover.Capture(collectedPath);
            // Replaces any earlier stash, so only the most recent capture can act as the fallback.
            Interlocked.Exchange(ref _pendingReviewSnapshot, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Moves the reviewed scans from the collected folder to the reviewed folder.
        /// Runs on a background task.
        /// </summary>
        /// <param name="snapshot">
        /// Snapshot captured at review completion; when null, the snapshot
        /// CaptureReviewSnapshot stashed is used instead. The stash is consumed either way.
        /// </param>
        /// <param name="unredactedFiles">
        /// Passed on to the approval move.
        /// </param>
        public async Task<ReviewMoveResult> MoveReviewedScansAsync(string collectedPath, string reviewedPath, ReviewSnapshot? snapshot, CancellationToken cancellationToken = default, IReadOnlyCollection<string>? unredactedFiles = null)
        {
            // Takes the stash out even when an explicit snapshot is given, so a stale snapshot
            // can't be applied to a later move.
            var pending = Interlocked.Exchange(ref _pendingReviewSnapshot, null);
            var reviewed = snapshot ?? pending;
            return await Task.Run(
                () => new ReviewApprovalMover(_logger).MoveAsync(collectedPath, reviewedPath, reviewed, cancellationToken, unredactedFiles),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The verifyMoves and overwriteFiles arguments are not used.
        /// </summary>
        public async Task<bool> MoveDirectoryContentsAsync(string sourceContainerPath, string destinationContainerPath, bool verifyMoves, bool overwriteFiles)
        {
            // Simplified implementation - call existing method
            return await MoveDirectoryContentsAsync(sourceContainerPath, destinationContainerPath);
        }

        public void MoveDirectory(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                _logger.LogWarning("Source directory does not exist: {Path}", sourceDir);
                return;
            }

            // Create target parent if needed
            var targetParent = Path.GetDirectoryName(targetDir);
            if (!string.IsNullOrEmpty(targetParent))
            {
                Directory.CreateDirectory(targetParent);
            }

            // Throws if the source disappears after the check, or if the target already exists.
            Directory.Move(sourceDir, targetDir);
            _logger.LogInformation("Moved {Source} to {Target}", Path.GetFileName(sourceDir), Path.GetFileName(targetDir));
        }

        public async Task DeleteDirectoryRecursiveAsync(string path, int maxRetries = 5, int delayMs = 500, CancellationToken cancellationToken = default)
        {
            await ScanPathHelper.DeleteDirectoryRecursiveAsync(path, maxRetries, delayMs, cancellationToken);
        }

        public async Task<string> FinalizeScanDirectoryAsync(string dataCollectionPath, string dataInsightsPath, bool isSuccessful = true, bool moveOnSuccess = true)
        {
            return await ScanPathHelper.MoveToCollectedAsync(dataCollectionPath, dataInsightsPath, isSuccessful, moveOnSuccess);
        }

        public void WriteScanResultFile(string directory, string fileName, string content)
        {
            ScanPathHelper.WriteScanResultFile(directory, fileName, content);
        }

        /// <summary>
        /// Persists a scan's result next to its data. <c>scanResult.json</c> is the
        /// serialized <see cref="ScanResult"/>; <c>scanInfo.json</c> is a copy of
        /// the same content.
        /// </summary>
        /// <param name="scanResult">
        /// A failed result whose <see cref="ScanResult.DirectoryPath"/> is under the
        /// Collected root is not written there. The result is skipped and a warning logged.
        /// </param>
        public void WriteScanResultFile(ScanResult scanResult)
        {
            // Here null covers both a null result and a null directory path; neither one is
            // logged.
            if (scanResult?.DirectoryPath == null)
            {
                // A result with no target directory cannot be persisted; silently drop it.
                return;
            }

            var directoryPath = scanResult.DirectoryPath;
            // Matches on a plain prefix, ignoring case. A sibling folder whose name starts with
            // the collected path also counts as inside it.
            var isInCollected = !string.IsNullOrEmpty(directoryPath)
                && directoryPath.StartsWith(Helpers.ApplicationPaths.CollectedPath, StringComparison.OrdinalIgnoreCase);

            if (!scanResult.IsSuccessful && isInCollected)
            {
                _logger.LogWarning("WriteScanResultFile: refusing to create insights directory for a failed scan: {Path}", directoryPath);
                return;
            }

            // A failed scan whose collection directory was never created (a failure that
            // occurs before any data was written) has nothing to persist, so write no
            // result file at all.
            if (!scanResult.IsSuccessful && (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath)))
            {
                _logger.LogInformation("WriteScanResultFile: skipping write for pre-auth failure (no collection directory): {Path}", directoryPath);
                return;
            }

            if (!Directory.Exists(directoryPath))
            {
                _logger.LogWarning($"Skipping WriteScanResultFile - directory does not exist: {directoryPath}");
                return;
            }

            // Serialized once; both files get the same bytes.
            var json = JsonSerializer.Serialize(scanResult, new JsonSerializerOptions { WriteIndented = true });
            ScanPathHelper.WriteScanResultFile(directoryPath, "scanResult.json", json);
            ScanPathHelper.WriteScanResultFile(directoryPath, "scanInfo.json", json);
        }

        public void EnsureCollectionDirectoryExists(string path)
        {
            ScanPathHelper.EnsureCollectionDirectoryExists(path);
        }

        public ScanPathInfo PrepareScanPaths(string baseStoragePath, string timestamp, string scanType, string licenseName, string site, string project)
        {
            return ScanPathHelper.PrepareScanPaths(baseStoragePath, timestamp, scanType, licenseName, site, project);
        }

        public async Task WriteJsonToScanFoldersAsync(string containerPath, string filename, string jsonData, CancellationToken cancellationToken = default)
        {
            await ScanPathHelper.WriteJsonToScanFoldersAsync(containerPath, filename, jsonData, cancellationToken);
        }
    }
}
