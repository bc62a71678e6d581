/*
 * Runs FileAssessment scans directly, sharing one ScanManager (with a dispatcher that has no UI)
 * and one concurrency gate across every test in the class. ScanAsync makes and disposes a
 * FileAssessment per scan, seeding the result with the collect folder. The local test scans one
 * tree twice into the same folder, moves the folder with FinalizeScanDirectoryAsync and reads the
 * DuckDB file through Query. The other two tests check the failure message for a missing folder
 * and for an SMB share outside Windows.
 */
using DuckDB.NET.Data;
using Microsoft.Extensions.Logging.Abstractions;
using TeldeVia.Core.Concurrency;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces;
using TeldeVia.Core.Models;
using TeldeVia.Core.Scanning;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.File;

namespace TeldeVia.Tests;

/// <summary>Local folder and SMB share file assessment, run as the two view models run them.</summary>
public class FileAssessmentTests
{

    /// <summary>
    /// Static, so every test in the class shares this manager and gate.
    /// </summary>
    private static readonly ScanManager Scans = new(NullLogger<ScanManager>.Instance, new NullUIDispatcher());
    private static readonly FileAssessmentConcurrencyGate Gate = new();

    private static async Task<ScanResult> ScanAsync(string hostname, string username, string collectPath, string drive)
    {
        using var assessment = new FileAssessment(Scans, collectPath, Gate);
        return await assessment.ScanDriveAsync(hostname, "443", username, "pw", collectPath, drive, 1, 1,
            true, true, true, new ScanResult { DirectoryPath = collectPath }, ScanMode.Balanced);
    }

    private static List<object?[]> Query(string dbPath, string sql)
    {
        // Opened read-only, only to read what the scans wrote.
        using var connection = new DuckDBConnection($"Data Source={dbPath};ACCESS_MODE=READ_ONLY");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                // Database nulls become null instead of DBNull.
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            rows.Add(row);
        }
        return rows;
    }

    [Fact]
    public async Task LocalFolderScanWritesEveryFileAndMovesToCollected()
    {
        var src = TestDataRoot.NewFolder("src");
        Directory.CreateDirectory(Path.Combine(src, "a", "b"));
        File.WriteAllBytes(Path.Combine(src, "a", "1.txt"), new byte[5]);
        File.WriteAllBytes(Path.Combine(src, "a", "b", "2.bin"), new byte[10]);
        // An empty file, so a size of 0 is also stored.
        File.WriteAllBytes(Path.Combine(src, "3.csv"), Array.Empty<byte>());

        var directories = new ScanDirectoryManager(NullLogger<ScanDirectoryManager>.Instance);
        var paths = directories.PrepareScanPaths(ApplicationPaths.CollectBasePath, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"),
            nameof(FileAssessment), "Lic", "Site", "Proj");

        var result = await ScanAsync("", "", paths.DataCollectionPath, src);
        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.Contains("Files processed successfully: 3", result.ScanMessage);
        // Two directories, a and a/b. The root is not counted here, though directory_stats below
        // has a row for it at depth 0.
        Assert.Contains("Directories traversed: 2", result.ScanMessage);

        // A second scan into the same folder reuses the database that is already there.
        var again = await ScanAsync("", "", paths.DataCollectionPath, src);
        Assert.True(again.IsSuccessful, again.ScanMessage);

        var finalPath = await FileAssessment.FinalizeScanDirectoryAsync(
            directories, paths.DataCollectionPath, paths.DataInsightsPath, isSuccessful: true);
        Assert.Equal(paths.DataInsightsPath, finalPath);
        Assert.StartsWith(Path.Combine(ApplicationPaths.CollectedPath, nameof(FileAssessment)), finalPath);
        Assert.False(Directory.Exists(paths.DataCollectionPath));
        Assert.NotEmpty(Directory.GetFiles(finalPath, "task*.log"));

        var db = Path.Combine(finalPath, "file_analysis.db");
        var scans = Query(db, "SELECT scan_id, total_files, total_directories, max_depth, is_successful FROM scan_info ORDER BY scan_start_time");
        // Two scans into one folder give two scan_info rows, ordered by start time.
        Assert.Equal(2, scans.Count);
        foreach (var scan in scans)
        {
            // scan[1..] skips scan_id. The row reads total_files 3, total_directories 2, max_depth
            // 2 and is_successful True, because bool formats as "True".
            Assert.Equal("3|2|2|True", string.Join('|', scan[1..]));
            var files = Query(db, $"SELECT file_name, file_extension, file_size FROM file_info WHERE scan_id = {scan[0]} ORDER BY file_name");
            // Names are stored without their extension, and extensions without the dot.
            Assert.Equal(new[] { "1|txt|5", "2|bin|10", "3|csv|0" }, files.Select(f => string.Join('|', f)));
            var depths = Query(db, $"SELECT depth FROM directory_stats WHERE scan_id = {scan[0]} ORDER BY depth");
            Assert.Equal(new[] { 0, 1, 2 }, depths.Select(d => Convert.ToInt32(d[0])));
        }
    }

    [Fact]
    public async Task MissingFolderFailsWithTheReason()
    {
        var missing = Path.Combine(TestDataRoot.NewFolder("gone"), "nothing-here");
        // The source folder's parent exists, but the folder itself does not.
        var result = await ScanAsync("", "", TestDataRoot.NewFolder("out"), missing);

        Assert.False(result.IsSuccessful);
        Assert.Contains($"{missing} could not be listed", result.ScanMessage);
    }

    [Fact]
    public async Task ShareScanOutsideWindowsFailsWithTheReason()
    {
        // On Windows this call would connect to the share; the rule under test is the other systems'.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // The hostname is the UNC share and the drive is "SMB", which selects the share scan.
        var result = await ScanAsync(@"\\srv\share", @"CORP\user", TestDataRoot.NewFolder("smb"), "SMB");

        Assert.False(result.IsSuccessful);
        Assert.Contains(@"Scanning the SMB share \\srv\share needs Windows", result.ScanMessage);
    }
}
