/*
 * Runs the DellPowerMax scan against a symapi database text file and a chosen SYMCLI bin folder,
 * then checks where the results land and what was written for each array. ScanAsync prepares fresh
 * scan paths through ScanDirectoryManager, seeds a ScanResult named after the insights folder and
 * hands both paths to ExecuteScan. A successful scan ends under ApplicationPaths.CollectedPath. A
 * bin folder with no symcfg ends as a failure that stays under CollectBasePath.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TeldeVia.Core.Concurrency;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage;

namespace TeldeVia.Tests;

public class PowerMaxTests
{
    /// <summary>The folder the symcfg stand-in (stubs/symcli) is built into, beside this test build.</summary>
    private static string SymcliBinDir()
    {
        string testBin = AppContext.BaseDirectory;
        // AppContext.BaseDirectory is the framework folder, so its parent's name is the build
        // configuration. The helper build is then looked up under the same configuration.
        string configuration = new DirectoryInfo(testBin).Parent!.Name;
        return Path.Combine(TestDataRoot.Repository, "stubs", "symcli", "bin", configuration, "net10.0");
    }

    private static async Task<ScanResult> ScanAsync(string binDir, string dbFile)
    {
        var manager = new ScanDirectoryManager(NullLogger<ScanDirectoryManager>.Instance);
        var scans = new ScanManager(NullLogger<ScanManager>.Instance, new NullUIDispatcher());
        // A millisecond timestamp plus six random hex characters keeps the folder names of
        // separate calls apart.
        var paths = manager.PrepareScanPaths(ApplicationPaths.CollectBasePath, DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff"), "DellPowerMax", "Lic", "Site", Guid.NewGuid().ToString("N")[..6]);
        // The scan name is the last segment of the insights path, so it matches the folder the
        // scan writes into.
        var result = new ScanResult { ScanName = Path.GetFileName(paths.DataInsightsPath), DirectoryPath = paths.DataInsightsPath };
        return await new DellPowerMax(NullLogger<DellPowerMax>.Instance, scans, manager)
            .ExecuteScan(result, binDir, dbFile, paths.DataCollectionPath, paths.DataInsightsPath);
    }

    [Fact]
    public async Task ScanRunsSymcfgOfflineForEveryArrayInTheDatabase()
    {
        string dbFile = Path.Combine(TestDataRoot.NewFolder("symapi"), "symapi_db.bin");
        // Only the first array carries the extra 0A:1F and 0B:20 tokens; the cuimage file checked
        // below is named after the first pair.
        File.WriteAllText(dbFile, "000197900123 PowerMax_8000 5978.711 0A:1F 0B:20\n000197900456 PowerMax_2000 5978.669\n");

        var result = await ScanAsync(SymcliBinDir(), dbFile);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.Equal(["000197900123", "000197900456"], result.SymmetrixIds);
        // After success the result folder has moved from the collect area into CollectedPath.
        Assert.StartsWith(ApplicationPaths.CollectedPath, result.DirectoryPath);
        using var outcomes = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.DirectoryPath!, "000197900123", "symcli_command_outcomes.json")));
        Assert.Equal("000197900123", outcomes.RootElement.GetProperty("symmetrixId").GetString());
        // The first array ran three commands, and all of them succeeded.
        Assert.Equal(3, outcomes.RootElement.GetProperty("commandCount").GetInt32());
        Assert.Equal(3, outcomes.RootElement.GetProperty("succeededCount").GetInt32());
        Assert.Equal(4, File.ReadLines(Path.Combine(result.DirectoryPath!, "000197900123", "symcfg_show_cuimage_0A_ssid_num_1F_000197900123.txt"))
            .Count(line => line.Contains("Device UCB Address")));
    }

    [Fact]
    public async Task ABinFolderWithoutSymcfgFailsWithTheCodesMessage()
    {
        string dbFile = Path.Combine(TestDataRoot.NewFolder("symapi"), "symapi_db.bin");
        File.WriteAllText(dbFile, "000197900123 PowerMax_8000 5978.711\n");

        // The empty scratch folder has no symcfg in it, which is the failing case.
        var result = await ScanAsync(TestDataRoot.NewFolder("empty-bin"), dbFile);

        Assert.False(result.IsSuccessful);
        Assert.Equal("Error: symcfg was not found in the selected SYMCLI bin folder.", result.ScanMessage);
        // On failure the result stays in the collect area instead of being moved.
        Assert.StartsWith(ApplicationPaths.CollectBasePath, result.DirectoryPath);
    }
}
