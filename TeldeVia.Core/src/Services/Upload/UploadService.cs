/*
 * Uploads scan folders either to cloud blob storage or as a local .wool file, and reports the
 * outcome in both the log file and the user-visible log. UploadAsync wraps UploadCoreAsync.
 * UploadCoreAsync names the blob from the name clock and the folder path, gets a SAS URL through
 * the retry helper for cloud uploads only, and then hands the work to
 * BlobService.UploadEncryptedZipAsync. Failures come back as UploadResult values with a
 * FailureKind rather than as exceptions. UploadMultipleAsync runs the same path for each folder in
 * turn and merges the per-folder progress into one MultiUploadProgress stream.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using TeldeVia.Core.Exceptions;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Azure;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models.Upload;
using TeldeVia.Core.Services.Upload;

namespace TeldeVia.Core.Services.Upload
{
    public class UploadService : IUploadService
    {
        private readonly ILogger<UploadService> _logger;
        private readonly IBlobStorageService _blobStorageService;
        private readonly BlobService _blobService;
        /// <summary>
        /// Supplies the timestamp for each upload's blob name. It is awaited with the caller's
        /// token before any other work.
        /// </summary>
        private readonly UploadNameClock _nameClock;
        /// <summary>
        /// Used only by UploadMultipleAsync, as the pause between consecutive folders.
        /// </summary>
        private const int UPLOAD_DELAY_MS = 1000; // Delay between uploads

        /// <summary>
        /// Keys here match only when the module folder equals them exactly, ignoring case. In the
        /// substring fallback they are also tried after every other key.
        /// </summary>
        private static readonly HashSet<string> ExactFolderKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DellECS"
            };

        /// <summary>
        /// Maps a product key found in the folder path to the four-letter code in the blob name. A
        /// path that matches no key gets "UNKN".
        /// </summary>
        private static readonly Dictionary<string, string> ProductCodes =
            new Dictionary<string, string>()
            {
                {"VMware", "VMWR" },
                {"HyperV", "HYPV" },
                { "RVTools", "RVTL" },
                {"Cohesity", "COHS" },
                { "DellECS", "DECS" },
                { "PowerScale", "ISLN" },
                { "DellPowerMax", "PMAX" },
                { "PowerMaxLive", "PMXL" },
                { "DellPowerProtect", "DPPT" },
                {"DellUnity", "UNTY" },
                { "DellVNX", "DVNX" },
                { "DellXtremIO", "XTIO" },
                { "NetApp", "NAPP" },
                { "Nimble", "NMBL" },
                { "Nutanix", "NTNX" },
                { "Commvault", "CMVT" },
                { "NetBackup", "NBKP" },
                { "OracleRMAN", "ORMN" },
                { "PowerProtect", "PPRT" },
                { "Veeam", "VEAM" },
                {"SQL", "SQLS" },
                {"OracleAWR", "OAWR" },
                {"NetworkFileAssessment", "SMBF" },
                {"FileAssessment", "FILE" },
                {"Compression", "COMP" }
            };

        // Helper class for consistent retry handling
        private readonly RetryHelper<UploadService> _retryHelper;

        public UploadService(
            ILogger<UploadService> logger,
            IBlobStorageService blobStorageService,
            BlobService blobService,
            UploadNameClock? nameClock = null)
        {
            _logger = logger;
            _blobStorageService = blobStorageService;
            _blobService = blobService;
            // Without an injected clock, each service instance gets its own UploadNameClock.
            _nameClock = nameClock ?? new UploadNameClock();
            // The retry helper shares this service's logger, so retry attempts appear under the
            // same category.
            _retryHelper = new RetryHelper<UploadService>(logger);
        }

        public async Task<UploadResult> UploadAsync(
            string folderPath,
            string? customerName,
            string licenseKey,
            string tenantId,
            bool local,
            IProgress<UploadProgress>? progress,
            CancellationToken cancellationToken)
        {
            // The scan value is passed to both user-visible entries, so the start and finish lines
            // refer to the same folder.
            var scan = UserVisibleLog.ForScanFolder(folderPath);
            UserVisibleLog.Write("outcome", "Upload started", local ? "Save to a local .wool file" : "Upload",
                scan: scan);

            var result = await UploadCoreAsync(
                folderPath, customerName, licenseKey, tenantId, local, progress, cancellationToken);

            // Technical detail stays in the log file (scan/file names masked, no phrasing contract).
            _logger.LogInformation(
                "Upload finished. ScanFolder={ScanFolder} BlobName={BlobName} Outcome={Outcome}",
                ScanFolderName(folderPath, licenseKey),
                LicenseKeyHelper.MaskEmbeddedKeys(result.BlobName, licenseKey),
                result.Success ? "Succeeded" : result.FailureKind.ToString());
            // CanceledByUser is checked before Success, so a canceled upload reads "Canceled"
            // rather than the enum name. Otherwise the outcome is "Completed" or the FailureKind
            // name, and the message is license-key masked.
            UserVisibleLog.Write(
                "outcome",
                "Upload finished",
                LicenseKeyHelper.MaskEmbeddedKeys(result.Message, licenseKey),
                scan: scan,
                outcome: result.FailureKind == UploadFailureKind.CanceledByUser ? "Canceled" :
                         result.Success ? "Completed" : result.FailureKind.ToString());

            return result;
        }

        private async Task<UploadResult> UploadCoreAsync(
            string folderPath,
            string? customerName,
            string licenseKey,
            string tenantId,
            bool local,
            IProgress<UploadProgress>? progress,
            CancellationToken cancellationToken)
        {
            // A null name is replaced by a placeholder, but BuildBlobName still runs the
            // placeholder through the sanitizer like any other name.
            if (customerName == null)
            {
                customerName = "UnknownCustomer";
                _logger.LogDebug("Customer name was null, defaulted to 'UnknownCustomer'");
            }

            var uploadProgress = new UploadProgress();
            // Stays null if the failure comes before BuildBlobName (for example, cancellation
            // inside the name clock), so the catch blocks can return a result without a name.
            string? blobName = null;

            try
            {
                HandleProgress(uploadProgress, "Initializing...", 0, progress);
                var nameTimestamp = await _nameClock.NextAsync(cancellationToken);
                blobName = BuildBlobName(nameTimestamp, customerName, licenseKey, folderPath);

                _logger.LogInformation(
                    "Upload starting. ScanFolder={ScanFolder} BlobName={BlobName} Destination={Destination}",
                    ScanFolderName(folderPath, licenseKey),
                    LicenseKeyHelper.MaskEmbeddedKeys(blobName, licenseKey),
                    local ? "Local" : "Cloud");

                // The existence check runs after the name is built, so even this failure result
                // carries the blob name.
                if (!Directory.Exists(folderPath))
                {
                    return new UploadResult
                    {
                        Success = false,
                        Message = "Source directory does not exist.",
                        BlobName = blobName,
                        FailureKind = UploadFailureKind.Unexpected
                    };
                }

                // Local saves skip the credential step, so an empty string is what reaches
                // UploadEncryptedZipAsync in that case.
                var sasUrl = string.Empty;

                if (!local)
                {
                    HandleProgress(uploadProgress, "Getting upload credentials...", 0, progress);

                    try
                    {
                        // Only NetworkConnectivityException escaping the retry helper is mapped to
                        // CredentialUnavailable here. Any other exception, cancellation included,
                        // falls through to the outer catch blocks.
                        sasUrl = await _retryHelper.ExecuteWithRetryAsync(
                            async () => await _blobStorageService.GetSaSTokenAsync(blobName, licenseKey),
                            "Get SAS Token",
                            cancellationToken);
                    }
                    catch (NetworkConnectivityException)
                    {
                        // The original exception is not kept; Error holds a new exception with a
                        // fixed message.
                        return new UploadResult
                        {
                            Success = false,
                            Message = UploadFailureMessageFactory.CreateFailureMessage(
                                UploadFailureKind.CredentialUnavailable, local),
                            BlobName = blobName,
                            FailureKind = UploadFailureKind.CredentialUnavailable,
                            Error = new NetworkConnectivityException(
                                "Failed to obtain SAS token after multiple retries")
                        };
                    }
                }

                var progressAdapter = new ProgressAdapter(progress, Path.GetFileName(folderPath));
                var result = await _blobService.UploadEncryptedZipAsync(
                    blobName,
                    folderPath,
                    tenantId,
                    local,
                    sasUrl,
                    licenseKey,
                    progressAdapter,
                    cancellationToken);

                // Keeps whatever name BlobService set and fills in the locally built name only
                // when it left the field null.
                result.BlobName ??= blobName;

                // A failed result is returned unchanged; the only difference from success is the
                // warning logged here.
                if (!result.Success)
                {
                    _logger.LogWarning(
                        "Upload did not complete successfully. FailureKind={FailureKind}",
                        result.FailureKind);
                    return result;
                }

                return result;
            }
            catch (NetworkConnectivityException netEx)
            {
                // The network catch comes before the general one, so these exceptions get the
                // network log message. Both catches still derive FailureKind through the
                // classifier.
                var failureKind = UploadFailureClassifier.Classify(netEx);
                _logger.LogError(netEx, "Network error during upload. FailureKind={FailureKind}", failureKind);
                return new UploadResult
                {
                    Success = false,
                    Message = UploadFailureMessageFactory.CreateFailureMessage(failureKind, local),
                    BlobName = blobName,
                    FailureKind = failureKind,
                    Error = netEx
                };
            }
            catch (OperationCanceledException)
            {
                // This also catches TaskCanceledException, which derives from
                // OperationCanceledException.
                _logger.LogInformation("Upload operation was cancelled by user");
                return new UploadResult
                {
                    Success = false,
                    Message = UploadFailureMessageFactory.CreateFailureMessage(UploadFailureKind.CanceledByUser, local),
                    BlobName = blobName,
                    FailureKind = UploadFailureKind.CanceledByUser
                };
            }
            catch (Exception ex)
            {
                var failureKind = UploadFailureClassifier.Classify(ex);
                _logger.LogError(ex, "Upload failed. FailureKind={FailureKind}", failureKind);
                return new UploadResult
                {
                    Success = false,
                    Message = UploadFailureMessageFactory.CreateFailureMessage(failureKind, local),
                    BlobName = blobName,
                    FailureKind = failureKind,
                    Error = ex
                };
            }
        }

        // The scan folder's own name (never a path or a tenant/customer id), license-key masked
        // for the on-disk log, which is not internal-only.
        private static string ScanFolderName(string folderPath, string licenseKey) =>
            LicenseKeyHelper.MaskEmbeddedKeys(
                Path.GetFileName(Path.TrimEndingDirectorySeparator(folderPath)), licenseKey);


        // Helper method for progress handling
        private void HandleProgress(UploadProgress uploadProgress, string operation, double percent, IProgress<UploadProgress>? progress)
        {
            uploadProgress.Progress = percent;
            // The phase is picked by substring tests on the lowered text, checked in order.
            // "Initializing..." gives Initializing and "Getting upload credentials..." gives
            // GettingCredentials. Text that matches nothing leaves the previous phase in place.
            var operationLower = operation.ToLower();

            // Set phase based on operation
            if (operationLower.Contains("compress") || operationLower.Contains("encrypt") || operationLower.Contains("transfer"))
            {
                uploadProgress.Phase = UploadPhase.Processing;
            }
            else if (operationLower.Contains("init"))
            {
                uploadProgress.Phase = UploadPhase.Initializing;
            }
            else if (operationLower.Contains("credential"))
            {
                uploadProgress.Phase = UploadPhase.GettingCredentials;
            }
            else if (operationLower.Contains("save"))
            {
                uploadProgress.Phase = UploadPhase.LocalSave;
            }

            uploadProgress.CurrentOperation = operation;
            // The same UploadProgress instance is changed and reported each time, so a receiver
            // holding an earlier report sees the later values.
            progress?.Report(uploadProgress);
        }

        public Task<string> GenerateBlobNameAsync(string customerName, string licenseKey, string folderPath)
        {
            // Uses DateTime.UtcNow directly, without the name clock that UploadCoreAsync awaits.
            return Task.FromResult(BuildBlobName(DateTime.UtcNow, customerName, licenseKey, folderPath));
        }

        /// <summary>
        /// The name has the form yyyyMMdd_HHmmss_CODE_key, followed by _customer when a usable name
        /// remains, and ends in .wool. The path is split only on Path.DirectorySeparatorChar, so
        /// other separator characters stay inside the parts.
        /// </summary>
        private static string BuildBlobName(DateTime timestampUtc, string customerName, string licenseKey, string folderPath)
        {
            // Extract the scan folder name (second to last part of the path)
            string[] pathParts = folderPath.Split(Path.DirectorySeparatorChar);

            // Second-to-last folder name is typically the module
            var moduleFolder = pathParts.Length >= 2 ? pathParts[pathParts.Length - 2] : null;

            // Match exact folder name first to avoid substring collisions
            var productCode = ProductCodes.FirstOrDefault(code =>
                ExactFolderKeys.Contains(code.Key) &&
                string.Equals(moduleFolder, code.Key, StringComparison.OrdinalIgnoreCase)).Key is not null
                ? ProductCodes.First(code => ExactFolderKeys.Contains(code.Key) &&
                                             string.Equals(moduleFolder, code.Key, StringComparison.OrdinalIgnoreCase)).Value
                : "UNKN";

            // Fallback: the first key contained in any path part wins. Ordering by ExactFolderKeys
            // membership puts the exact-only keys last. For example, with a module folder of
            // "VMware" (not exact-only), a part "VMware" contains the key and yields VMWR, unless
            // some earlier key is also contained in a part.
            if (productCode == "UNKN")
            {
                foreach (var code in ProductCodes.OrderBy(code => ExactFolderKeys.Contains(code.Key)))
                {
                    if (pathParts.Any(part => part.Contains(code.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        productCode = code.Value;
                        break;
                    }
                }
            }
            // The sanitized key is always part of the name, which is why log lines mask names with
            // MaskEmbeddedKeys.
            var licenseKeyPart = "_" + LicenseKeyHelper.Sanitize(licenseKey);

            // Append customer name when it's a recognizable client name.
            // Sanitize (whitelist) rather than filtering character-by-character so a customer name
            // containing a backslash/slash can't inject ".." or "\" into the blob path.
            string customerNamePart = string.Empty;
            if (!string.IsNullOrWhiteSpace(customerName))
            {
                // The name is capped at 20 characters by the sanitizer.
                var safe = StringSanitizer.SanitizeCustomerName(customerName, 20);
                // Any name the sanitizer turns into "Customer" leaves no customer part, even if
                // the input really was that word.
                if (safe != "Customer") // "Customer" is the sanitizer's I/O-safe fallback for garbage input
                    customerNamePart = $"_{safe}";
            }

            // Create the blob name
            return $"{timestampUtc:yyyyMMdd_HHmmss}_{productCode}{licenseKeyPart}{customerNamePart}.wool";
        }

        public async Task<List<UploadResult>> UploadMultipleAsync(
            List<string> sourcePaths,
            string customerName,
            string licenseKey,
            string tenantId,
            bool isLocal,
            IProgress<MultiUploadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Results are added in source order. Each path normally adds one entry, including
            // paths that are skipped.
            var results = new List<UploadResult>();
            // Keyed by source index and holds only uploads still counted in the average.
            // Progress<T> callbacks can run on another thread, which a concurrent dictionary
            // tolerates.
            var uploadProgresses = new ConcurrentDictionary<int, UploadProgress>();
            // The progress lambda captures this variable, so combined reports use the count as it
            // stands when they run, not when the lambda was created.
            int completedCount = 0;

            // Process uploads sequentially to maintain stability
            for (int i = 0; i < sourcePaths.Count; i++)
            {
                int currentFileIndex = i;

                // Check for existence before starting
                if (!Directory.Exists(sourcePaths[currentFileIndex]))
                {
                    // A missing folder adds a failure without a BlobName. Because of the continue,
                    // it adds no progress entry and no pause.
                    _logger.LogError($"Source directory does not exist: {sourcePaths[currentFileIndex]}");
                    results.Add(new UploadResult
                    {
                        Success = false,
                        Message = $"Source directory does not exist: {sourcePaths[currentFileIndex]}",
                        FailureKind = UploadFailureKind.Unexpected
                    });
                    continue; // Skip to the next file
                }

                uploadProgresses.TryAdd(currentFileIndex, new UploadProgress());

                try
                {
                    // Pass the shared customer name to each upload task
                    _logger.LogInformation($"Processing file {currentFileIndex + 1} of {sourcePaths.Count}: {sourcePaths[currentFileIndex]}");

                    var individualProgress = new Progress<UploadProgress>(p =>
                    {
                        // Replaces the stored entry with the instance HandleProgress reports. A
                        // callback running after a success removal adds the entry back.
                        uploadProgresses[currentFileIndex] = p;
                        ReportCombinedProgress(uploadProgresses, sourcePaths.Count, completedCount, currentFileIndex, progress);
                    });

                    // UploadAsync turns most failures into results itself. The surrounding catch
                    // handles whatever still escapes it.
                    var result = await UploadAsync(
                        sourcePaths[currentFileIndex],
                        customerName,
                        licenseKey,
                        tenantId,
                        isLocal,
                        individualProgress,
                        cancellationToken
                    );

                    results.Add(result);

                    if (result.Success)
                    {
                        completedCount++;
                        // Only successful uploads leave the average. A failed folder keeps its
                        // last progress in it. For example, with the first file done, the second
                        // failed at 40 and the third at 60, the average is 50.
                        uploadProgresses.TryRemove(currentFileIndex, out _);
                    }
                    else
                    {
                        // Surface WHY - the aggregate path reports only that
                        // the multi-upload failed, so log each file's concrete result.
                        _logger.LogError(
                            "Upload failed for {SourcePath}. FailureKind={FailureKind} Message={Message}",
                            sourcePaths[currentFileIndex], result.FailureKind, result.Message);
                    }

                    ReportCombinedProgress(uploadProgresses, sourcePaths.Count, completedCount, currentFileIndex, progress);

                    // The pause runs only between uploads, never after the last. It honors
                    // cancellation, which ends the pause early so the next upload reports it.
                    if (i < sourcePaths.Count - 1)
                    {
                        try
                        {
                            // A canceled pause is swallowed so the loop continues. The canceled
                            // token then reaches the next UploadAsync call.
                            await Task.Delay(UPLOAD_DELAY_MS, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message goes to this log line; the full exception is kept
                    // in the result's Error.
                    _logger.LogError($"Exception processing {sourcePaths[currentFileIndex]}: {ex.Message}");
                    results.Add(new UploadResult
                    {
                        Success = false,
                        Message = $"Exception during upload: {ex.Message}",
                        Error = ex,
                        FailureKind = UploadFailureClassifier.Classify(ex)
                    });
                }
            }

            return results;
        }

        private void ReportCombinedProgress(
            ConcurrentDictionary<int, UploadProgress> progresses,
            int totalFiles,
            int completedFiles,
            int currentFileIndex,
            IProgress<MultiUploadProgress>? progress)
        {
            // With no progress sink there is nothing to compute.
            if (progress == null) return;

            // DefaultIfEmpty makes an empty dictionary average to 0. For example, after the only
            // file succeeds and is removed, Progress reads 0 while CompletedFileCount reads 1.
            var average = progresses.Values.Select(p => p.Progress).DefaultIfEmpty(0).Average();

            // When the current index has already been removed, the text falls back to
            // "Processing...", for example "Processing... (2 of 3)".
            var operation = progresses.TryGetValue(currentFileIndex, out var currentInfo)
                ? currentInfo.CurrentOperation
                : "Processing...";

            // The phase is fixed at Processing whatever phase the current file reported.
            var combinedProgress = new MultiUploadProgress
            {
                Progress = average,
                TotalFiles = totalFiles,
                CompletedFileCount = completedFiles,
                CurrentFileIndex = currentFileIndex,
                CurrentOperation = $"{operation} ({currentFileIndex + 1} of {totalFiles})",
                Phase = UploadPhase.Processing
            };

            progress.Report(combinedProgress);
        }
    }
}
