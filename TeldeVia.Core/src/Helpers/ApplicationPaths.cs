using System;
using System.IO;
using System.Linq;

namespace TeldeVia.Core.Helpers;

/// <summary>
/// Centralized management of application paths and initialization.
/// Provides consistent path handling across the application and ensures required directories exist at startup.
/// 
/// Architecture Note:
/// Uses %TEMP%\TeldeVia for data storage by default.
/// The location can be overridden with the TELDEVIA_DATA_DIR environment variable.
/// </summary>
public static class ApplicationPaths
{
    /// <summary>
    /// Each pair maps a file under the legacy root to its place under the new root. Only
    /// Machine.json changes folder, so it is the only source path that ends up in the merge
    /// exclusion list.
    /// </summary>
    private static readonly (string SourceRelativePath, string DestinationRelativePath)[] CriticalFileMappings =
    [
        ("Logs\\licenseFileData.json", "Logs\\licenseFileData.json"),
        ("Logs\\Machine.json", "Private\\Machine.json"),
        ("Private\\licenseServiceConfiguration.json", "Private\\licenseServiceConfiguration.json")
    ];
    /// <summary>
    /// This holds only the sources whose destination differs. Without it the directory merge would
    /// also copy Logs\Machine.json into the new Logs folder, beside its remapped copy in Private.
    /// </summary>
    private static readonly string[] CriticalDirectoryMergeExclusions = CriticalFileMappings
        .Where(mapping => !string.Equals(mapping.SourceRelativePath, mapping.DestinationRelativePath, StringComparison.OrdinalIgnoreCase))
        .Select(mapping => NormalizeRelativePath(mapping.SourceRelativePath))
        .ToArray();
    /// <summary>
    /// Guards the one-time initialisation. The static constructor and outside callers may both
    /// reach EnsureRequiredDirectoriesExist.
    /// </summary>
    private static readonly object _initLock = new();
    private static volatile bool _initialised;

    // Single root for all persistent application data
    private static readonly string _rootPath = GetRootPath();

    /// <summary>
    /// This file is written under the new root after a migration. While it exists, later starts
    /// skip the migration entirely.
    /// </summary>
    private const string MigrationMarkerFile = ".migration_complete";

    /// <summary>
    /// Static constructor initializes all application paths when the class is first accessed.
    /// </summary>
    static ApplicationPaths()
    {
        // These assignments must come before EnsureRequiredDirectoriesExist. CreateDirectoryTree
        // reads these properties, and they would still be null if the call ran first.
        LogsPath     = Path.Combine(_rootPath, "Logs");
        CollectedPath = Path.Combine(_rootPath, "Collected");
        ReviewedPath = Path.Combine(_rootPath, "Reviewed");
        UploadedPath = Path.Combine(_rootPath, "Uploaded");
        AutoUpdaterPath = Path.Combine(_rootPath, "AutoUpdater");
        PrivatePath  = Path.Combine(_rootPath, "Private");
        CollectBasePath = Path.Combine(_rootPath, "Collect");
        
        EnsureRequiredDirectoriesExist();
    }
    
    /// <summary>
    /// When TELDEVIA_DATA_DIR is set, that value is used as the root exactly as given. Migration
    /// then never runs, because TryMigrateFromTemp checks the same variable.
    /// </summary>
    private static string GetRootPath()
    {
        // Allow override via environment variable (e.g., for portable installs or custom data directories)
        var customDataDir = Environment.GetEnvironmentVariable("TELDEVIA_DATA_DIR");
        // An empty variable is treated like an unset one and falls back to the temp location.
        if (!string.IsNullOrEmpty(customDataDir))
            return customDataDir;

        // Fall back to %TEMP%\TeldeVia
        return Path.Combine(Path.GetTempPath(), "TeldeVia");
    }

    // Core paths
    /// <summary>Root directory for all application data.</summary>
    public static string BaseDataPath => _rootPath;

    /// <summary>Deprecated alias for <see cref="BaseDataPath"/>. Kept for binary compatibility.</summary>
    [Obsolete("Use BaseDataPath instead.")] public static string BaseTempPath => _rootPath;

    // Directory paths
    /// <summary>Directory path for application logs and log files.</summary>
    public static string LogsPath { get; }
    
    /// <summary>Directory path for collected data files.</summary>
    public static string CollectedPath { get; }
    
    /// <summary>Directory path for reviewed/processed data.</summary>
    public static string ReviewedPath { get; }
    
    /// <summary>Directory path for uploaded data files.</summary>
    public static string UploadedPath { get; }

    /// <summary>Directory path for auto-updater staging and runtime files.</summary>
    public static string AutoUpdaterPath { get; }
    
    /// <summary>Directory path for private configuration and keys.</summary>
    public static string PrivatePath { get; }
    
    /// <summary>Base directory path for data collection operations.</summary>
    public static string CollectBasePath { get; }

    /// <summary>
    /// Ensures all required directories exist and initializes application path structure.
    /// This method is idempotent — safe to call multiple times; directory tree is only created once.
    /// </summary>
    /// <exception cref="IOException">Thrown if directories cannot be created</exception>
    public static void EnsureRequiredDirectoriesExist()
    {
        // The flag is checked inside the lock. A second caller therefore waits for the first to
        // finish rather than seeing a half-built tree.
        lock (_initLock)
        {
            if (_initialised)
                return;

            // Attempt one-time migration from legacy paths before creating new tree
            TryMigrateFromTemp();

            // This runs after the migration, so folders the migration already created are simply
            // reused. The flag is set only if creation succeeds, so a failure lets a later call
            // try again.
            CreateDirectoryTree();
            _initialised = true;
        }
    }

    private static void CreateDirectoryTree()
    {
        try
        {
            // Any failure here is rethrown as an IOException that names the root. Unlike the
            // migration, this step is not best-effort.
            Directory.CreateDirectory(_rootPath);
            Directory.CreateDirectory(LogsPath);
            Directory.CreateDirectory(CollectedPath);
            Directory.CreateDirectory(ReviewedPath);
            Directory.CreateDirectory(UploadedPath);
            Directory.CreateDirectory(AutoUpdaterPath);
            Directory.CreateDirectory(PrivatePath);
            Directory.CreateDirectory(CollectBasePath);
        }
        catch (Exception ex)
        {
            throw new IOException($"CRITICAL: Failed to initialize required application directories. " +
                $"Check permissions for '{_rootPath}'. Error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Attempts to migrate data from the legacy temp location (%TEMP%\TeldeVia) into the current root.
    /// 
    /// This migration runs once at startup (guarded by static _initLock) and is non-critical:
    /// failure does not prevent application startup, only logs a warning. Copies critical files first
    /// (before directory merge) using overwrite:false to avoid stale legacy data overwriting newer data.
    /// </summary>
    private static void TryMigrateFromTemp()
    {
        try
        {
            Console.WriteLine($"[ApplicationPaths] Attempting data migration from temp to {_rootPath}");

            // 1. Check for explicit custom data directory via environment variable
            var envOverride = Environment.GetEnvironmentVariable("TELDEVIA_DATA_DIR");
            // The migration source is always Path.GetTempPath()\TeldeVia, and the default root is
            // that same path. In practice this method only copies data when the override is set,
            // yet this check returns first in that case.
            if (!string.IsNullOrEmpty(envOverride))
            {
                Console.WriteLine($"[ApplicationPaths] Custom data directory set via TELDEVIA_DATA_DIR - skipping migration");
                return;
            }

            // 2. Legacy temp location
            var legacyRoot = Path.Combine(Path.GetTempPath(), "TeldeVia");
            if (!Directory.Exists(legacyRoot))
            {
                Console.WriteLine($"[ApplicationPaths] No legacy temp directory found - skipping migration");
                return;
            }

            // 3. Skip if the legacy location is the same as the target (no migration needed)
            if (string.Equals(legacyRoot, _rootPath, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[ApplicationPaths] Legacy and new paths are the same - skipping migration");
                return;
            }

            // The marker is checked only under the target root. Deleting it makes the migration
            // run again, and any files already present are kept rather than overwritten.
            var marker = Path.Combine(_rootPath, MigrationMarkerFile);
            if (Directory.Exists(_rootPath) && File.Exists(marker))
            {
                Console.WriteLine($"[ApplicationPaths] Migration already completed (marker file exists)");
                return;
            }

            // Critical files go first, so the directory merge cannot place an older copy at their
            // destination before their own mapping is applied.
            Directory.CreateDirectory(_rootPath);

            // 4. Copy critical files FIRST — explicit overwrite=false avoids stale legacy files overwriting later data.
            MigrateCriticalFiles(legacyRoot);

            // 5. Merge directory trees (directories are less critical; merge if missing)
            string[] subdirs = ["Collected", "Reviewed", "Uploaded", "Logs", "Collect", "Private", "AutoUpdater"];
            foreach (var sub in subdirs)
            {
                var srcSub = Path.Combine(legacyRoot, sub);
                var dstSub = Path.Combine(_rootPath, sub);
                if (Directory.Exists(srcSub))
                {
                    Directory.CreateDirectory(dstSub);
                    MergeDirectoryContents(srcSub, dstSub, legacyRoot);
                }
            }

            // If writing the marker fails, it is silently skipped. The migration will then run
            // again on the next start, which is harmless because every copy skips files that
            // already exist.
            Try(() =>
            {
                File.WriteAllText(marker, $"Migrated from {legacyRoot} on {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            });

            Console.WriteLine($"[ApplicationPaths] Successfully migrated data from {legacyRoot} to {_rootPath}");
            
            // Clean up old directories after successful migration (defensive)
            CleanupOldDirectories(legacyRoot, subdirs);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ApplicationPaths] WARNING: Data migration failed: {ex.Message}. Manual migration may be required.");
            // Do NOT throw — ensure app starts even with broken migration (directories will be recreated)
        }
    }

    private static void MigrateCriticalFiles(string legacyRoot)
    {
        foreach (var (sourceRelativePath, destinationRelativePath) in CriticalFileMappings)
        {
            // A mapping that is rooted is skipped with a warning instead of escaping the root
            // through Path.Join.
            if (!TryResolveCriticalFileMappingPaths(legacyRoot, _rootPath, sourceRelativePath, destinationRelativePath,
                    "migration", out var sourcePath, out var destPath))
            {
                continue;
            }

            if (!File.Exists(sourcePath))
            {
                continue;
            }

            string? destDir = Path.GetDirectoryName(destPath);
            if (destDir == null)
            {
                continue;
            }

            Directory.CreateDirectory(destDir);

            // An existing destination file always wins, even if the legacy copy is newer.
            if (File.Exists(destPath))
            {
                continue;
            }

            // A failed copy is swallowed here. CleanupOldDirectories later spots the missing
            // destination and keeps the legacy tree.
            Try(() =>
            {
                File.Copy(sourcePath, destPath, overwrite: false);
                Console.WriteLine($"[ApplicationPaths] Migrated critical file: {sourceRelativePath} -> {destinationRelativePath}");
            });
        }
    }

    private static void CleanupOldDirectories(string legacyRoot, string[] subdirs)
    {
        try
        {
            // Only delete if all critical files were successfully migrated
            foreach (var (sourceRelativePath, destinationRelativePath) in CriticalFileMappings)
            {
                if (!TryResolveCriticalFileMappingPaths(legacyRoot, _rootPath, sourceRelativePath, destinationRelativePath,
                        "cleanup verification", out var src, out var dst))
                {
                    continue;
                }

                // A source file whose destination is still missing stops all cleanup. A source
                // that is already gone does not.
                if (File.Exists(src) && !File.Exists(dst))
                {
                    Console.WriteLine($"[ApplicationPaths] Skipping cleanup - critical file not migrated: {sourceRelativePath} -> {destinationRelativePath}");
                    return; // Don't delete if critical files missing in destination
                }
            }

            // Try to delete empty legacy subdirectories first
            foreach (var sub in subdirs)
            {
                var oldSubDir = Path.Combine(legacyRoot, sub);
                // Directory.Delete without recursion only removes empty folders. Subdirectories
                // left in a legacy folder, even empty ones, keep it from being deleted.
                if (Directory.Exists(oldSubDir) && !Directory.EnumerateFileSystemEntries(oldSubDir).Any())
                {
                    Try(() => Directory.Delete(oldSubDir));
                }
            }
            
            // Try to delete the legacy root if empty
            if (Directory.Exists(legacyRoot) && !Directory.EnumerateFileSystemEntries(legacyRoot).Any())
            {
                Try(() =>
                {
                    Directory.Delete(legacyRoot);
                    Console.WriteLine($"[ApplicationPaths] Cleaned up empty legacy directory: {legacyRoot}");
                });
            }
        }
        catch
        {
            // Best effort cleanup - not critical if this fails
        }
    }

    /// <summary>
    /// Recursively merges artifacts from source directory to destination.
    /// Preserves directory structure but skips files that already exist at destination.
    /// </summary>
    /// <param name="source">Source directory to merge from</param>
    /// <param name="destination">Destination directory to merge into</param>
    /// <param name="sourceRoot">Source migration root used to normalize relative paths for critical-file filtering</param>
    private static void MergeDirectoryContents(string source, string destination, string sourceRoot)
    {
        try
        {
            foreach (var file in Directory.GetFiles(source))
            {
                // The path is taken relative to the legacy root, not the current subfolder, so it
                // can be compared with exclusion entries such as "Logs\Machine.json".
                var relativeFilePath = NormalizeRelativePath(Path.GetRelativePath(sourceRoot, file));
                if (ShouldExcludeFromDirectoryMerge(relativeFilePath))
                {
                    Console.WriteLine($"[ApplicationPaths] Skipping directory merge for remapped critical file: {relativeFilePath}");
                    continue;
                }

                var fileName = Path.GetFileName(file);
                var destFile = Path.Combine(destination, fileName);
                
                // Only copy if doesn't exist at destination (preserve user data)
                if (!File.Exists(destFile))
                {
                    // A file that appears between the exists check and the copy makes File.Copy
                    // throw. Try absorbs that, and the file is skipped.
                    Try(() => File.Copy(file, destFile, overwrite: false));
                }
            }
            
            // An exception partway through aborts the rest of this folder's listing, but not the
            // sibling folders handled by the caller.
            foreach (var dir in Directory.GetDirectories(source))
            {
                var dirName = Path.GetFileName(dir);
                var destDir = Path.Combine(destination, dirName);
                Directory.CreateDirectory(destDir);
                // Pass sourceRoot unchanged so GetRelativePath can reconstruct file-level remapped paths.
                MergeDirectoryContents(dir, destDir, sourceRoot);
            }
        }
        catch
        {
            // Best effort merge - continue with remaining items if one fails
        }
    }

    private static void Try(Action action)
    {
        try { action(); } catch { /* best-effort */ }
    }

    private static bool TryResolveCriticalFileMappingPaths(
        string sourceRoot,
        string destinationRoot,
        string sourceRelativePath,
        string destinationRelativePath,
        string operation,
        out string sourcePath,
        out string destinationPath)
    {
        sourcePath = string.Empty;
        destinationPath = string.Empty;

        if (Path.IsPathRooted(sourceRelativePath))
        {
            Console.WriteLine($"[ApplicationPaths] WARNING: Skipping invalid rooted source mapping during {operation}: {sourceRelativePath}");
            return false;
        }

        if (Path.IsPathRooted(destinationRelativePath))
        {
            Console.WriteLine($"[ApplicationPaths] WARNING: Skipping invalid rooted destination mapping during {operation}: {destinationRelativePath}");
            return false;
        }

        // Path.Join, unlike Path.Combine, does not discard the root when the second part is
        // rooted. The checks above reject rooted parts anyway.
        sourcePath = Path.Join(sourceRoot, sourceRelativePath);
        destinationPath = Path.Join(destinationRoot, destinationRelativePath);
        return true;
    }

    internal static bool ShouldExcludeFromDirectoryMerge(string relativePath)
    {
        // Blank input returns false here instead of reaching NormalizeRelativePath, which throws
        // on blank input.
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        var normalizedPath = NormalizeRelativePath(relativePath);
        return CriticalDirectoryMergeExclusions.Contains(normalizedPath, StringComparer.OrdinalIgnoreCase);
    }

    internal static string NormalizeRelativePath(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // Turns "Logs/Machine.json" into the platform separator form, so both spellings match one
        // exclusion entry. On Windows that form is "Logs\Machine.json".
        return relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
    }
}
