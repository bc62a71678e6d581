/*
 * Counts the files, directories and total bytes under a path, reporting progress through callbacks
 * supplied by the caller. PerformAssessmentAsync checks the path, then walks it on a pool thread
 * in two Parallel.ForEach passes, directories first and then files filtered by extension. Counters
 * shared through Interlocked feed the result. A failure on one item is counted and logged; any
 * other failure, including cancellation, is logged and rethrown, so no result is returned. Two
 * helpers name a timestamped output folder and build the database connection string inside it.
 */
using System.IO;
using System.Linq;
using TeldeVia.Core;
using TeldeVia.Core.Interfaces.File;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.File;

internal static class FileAssessmentCore
{
    public static async Task<FileAssessmentResult> PerformAssessmentAsync(
        string drive, 
        FileAssessmentOptions options,
        Action<string> logInfo,
        Action<string, Exception> logError,
        Action<int, double, double> logProgress,
        CancellationToken cancellationToken = default)
    {
        // A zero interval would make the modulo at the progress check throw DivideByZeroException.
        // The replacement 1000 is written into the caller's options object, so it remains after
        // this call.
        if (options.ProgressInterval <= 0)
        {
            var originalInterval = options.ProgressInterval;
            options.ProgressInterval = 1000;
            logInfo($"Progress interval was {originalInterval}, defaulting to 1000");
        }

        // StartTime is UTC because the speed calculation subtracts it from DateTime.UtcNow.
        var result = new FileAssessmentResult
        {
            TargetPath = drive,
            StartTime = DateTime.UtcNow,
            Success = false
        };

        try
        {
            logInfo("Starting file assessment on path: " + drive);

            // Verify path exists
            if (!Directory.Exists(drive) && !System.IO.File.Exists(drive))
            {
                // Either an existing directory or an existing file passes this check; otherwise
                // the outer catch logs and rethrows.
                throw new DirectoryNotFoundException($"Path not found: {drive}");
            }

            // Configure options
            var enumerationOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                ReturnSpecialDirectories = false
            };

            // Limits the recursion depth that both passes below share, since they use the same
            // enumerationOptions.
            if (options.MaxDepth.HasValue)
            {
                enumerationOptions.MaxRecursionDepth = options.MaxDepth.Value;
            }

            logInfo($"Enumerating files and directories with options: Verbose={options.Verbose}, MaxDepth={options.MaxDepth}");

            // Enumerate and count files in parallel
            long fileCount = 0;
            long directoryCount = 0;
            long totalSizeBytes = 0;
            int errorCount = 0;

            // The blocking enumeration runs on the thread pool. The token also reaches
            // Parallel.ForEach, which throws OperationCanceledException when cancelled.
            await Task.Run(() =>
            {
                try
                {
                    var parallelOptions = new ParallelOptions 
                    { 
                        MaxDegreeOfParallelism = Environment.ProcessorCount,
                        CancellationToken = cancellationToken
                    };

                    // First, count the directories
                    var directories = Directory.EnumerateDirectories(drive, "*", enumerationOptions);
                    // In this pass no file has been counted yet, so each progress call reports 0
                    // files, 0 GB and speed 0, once every 100 directories.
                    Parallel.ForEach(directories, parallelOptions, directory =>
                    {
                        try
                        {
                            var dirInfo = new DirectoryInfo(directory);
                            Interlocked.Increment(ref directoryCount);
                            
                            // Update progress periodically
                            if (directoryCount % 100 == 0)
                            {
                                logProgress((int)fileCount, totalSizeBytes / (1024.0 * 1024.0 * 1024.0), 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref errorCount);
                            logError($"Error processing directory {directory}", ex);
                        }
                    });

                    // Then enumerate files
                    var files = Directory.EnumerateFiles(drive, "*", enumerationOptions);
                    // Counts included files only, because it is incremented after the filter; it
                    // drives the progress cadence.
                    int fileCounter = 0;
                    
                    Parallel.ForEach(files, parallelOptions, file =>
                    {
                        try
                        {
                            var fileInfo = new FileInfo(file);
                            
                            // Apply filters
                            if (!ShouldIncludeFile(fileInfo, options))
                            {
                                return;
                            }

                            Interlocked.Increment(ref fileCount);
                            // Reading Length can throw if the file vanished after enumeration; the
                            // catch counts that as an error.
                            Interlocked.Add(ref totalSizeBytes, fileInfo.Length);

                            // Update progress periodically
                            if (Interlocked.Increment(ref fileCounter) % options.ProgressInterval == 0)
                            {
                                var elapsed = DateTime.UtcNow - result.StartTime;
                                var sizeGB = totalSizeBytes / (1024.0 * 1024.0 * 1024.0);
                                var speed = elapsed.TotalSeconds > 0 ? sizeGB / elapsed.TotalSeconds : 0;
                                logProgress((int)fileCount, sizeGB, speed);
                            }
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref errorCount);
                            logError($"Error processing file {file}", ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Failures outside a single item, such as cancellation or the root enumeration
                    // failing, end both passes here.
                    logError("Fatal error during file enumeration", ex);
                    throw;
                }
            }, cancellationToken);

            // Populate results
            result.FileCount = fileCount;
            result.DirectoryCount = directoryCount;
            result.TotalSizeBytes = totalSizeBytes;
            result.ErrorCount = errorCount;
            result.EndTime = DateTime.UtcNow;
            // Only reached when both passes finish; per-item errors still count as success and are
            // reported through ErrorCount.
            result.Success = true;

            logInfo("Assessment completed successfully:");
            logInfo($"  - Files: {result.FileCount:N0}");
            logInfo($"  - Directories: {result.DirectoryCount:N0}");
            logInfo($"  - Total Size: {result.TotalSizeGB:F2} GB");
            logInfo($"  - Duration: {result.Duration:g}");
            logInfo($"  - Speed: {result.FilesPerSecond:F0} files/sec, {result.GigabytesPerSecond:F2} GB/sec");
            logInfo($"  - Errors: {result.ErrorCount}");

            return result;
        }
        catch (Exception ex)
        {
            // The result is not returned on failure; callers receive the rethrown exception.
            result.EndTime = DateTime.UtcNow;
            result.Success = false;
            logError("File assessment failed", ex);
            throw;
        }
    }

    /// <summary>
    /// The extension keeps its dot and is lowercased, so "Report.PDF" is compared as ".pdf", and a
    /// file with no extension as "". Exclusion wins over inclusion, and an empty or null include
    /// list admits everything not excluded.
    /// </summary>
    private static bool ShouldIncludeFile(FileInfo fileInfo, FileAssessmentOptions options)
    {
        var extension = fileInfo.Extension.ToLowerInvariant();

        // Check exclude list first
        if (options.ExcludeExtensions?.Contains(extension) == true)
        {
            return false;
        }

        // If include list is specified, file must match one of them
        if (options.IncludeExtensions?.Length > 0)
        {
            // Array Contains compares exactly, so include entries must already be lowercase and
            // dotted.
            return options.IncludeExtensions.Contains(extension);
        }

        return true;
    }

    public static string CreateOutputDirectory(string baseOutputDirectory, string scanId)
    {
        // The name uses scanId and the local time to the second, so two calls with the same id in
        // the same second share one folder; CreateDirectory accepts a folder that already exists.
        var scanDirectory = Path.Combine(baseOutputDirectory, $"FileAssessment_{scanId}_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(scanDirectory);
        return scanDirectory;
    }

    public static string GetDuckDbConnectionString(string outputDirectory)
    {
        // Same file name that FileAssessmentAdapter looks for after a scan.
        var duckDbPath = Path.Combine(outputDirectory, "file_analysis.db");
        return $"DataSource={duckDbPath}";
    }
}
