/*
 * Runs a NetApp cluster scan the way the view model does, through the program's registrations,
 * against an in-process ONTAP server. xUnit calls InitializeAsync before each test to start the
 * server and build the collector services, and calls DisposeAsync afterwards to tear both down.
 * ScanAsync prepares the scan paths, builds ScanResult and ScanConfig from the server's address
 * and credentials, and runs a NetAppCluster resolved from a new scope. The tests then read the
 * JSON files the scan wrote into the Collected folder, or check that a failed sign-in left nothing
 * there.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage;
using TeldeVia.DataCollection.Storage.Netapp;
using TeldeVia.StandIns;

namespace TeldeVia.Tests;

/// <summary>NetAppViewModel -> NetAppCluster -> ONTAP (the ONTAP stand-in).</summary>
public sealed class NetAppTests : IAsyncLifetime
{
    /// <summary>
    /// Supplies both the cluster data and the Username and Password the scans sign in with.
    /// </summary>
    private readonly OntapStandIn _ontap = new();
    /// <summary>
    /// Assigned in InitializeAsync, which runs before any test body, so null! is never seen in use.
    /// </summary>
    private WebApplication _app = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _app = await StandInHost.StartAsync(_ontap, 0);

        _services = CollectorServices.Build("NetApp", services =>
        {
            services.ConfigureNetAppHttpClients();
            services.AddSingleton<IAuthenticator, NetAppAuthenticator>();
            // Transient, so each scope created in ScanAsync gets its own cluster instance.
            services.AddTransient<NetAppCluster>();
        });
    }

    public async Task DisposeAsync()
    {
        // The services are disposed while the server is still running, and the server after them.
        await _services.DisposeAsync();
        await _app.DisposeAsync();
    }

    [Fact]
    public async Task ScanAsTheViewModelRunsItCollectsTheClusterIntoCollected()
    {
        var progress = new RecordingProgress();
        var (result, collectPath) = await ScanAsync("e2e", _ontap.Password, progress);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        // The page's dialog shows this message.
        Assert.Equal("Scan completed successfully", result.ScanMessage);
        Assert.Equal("NetApp", result.ScanType);
        Assert.Equal("9.14", result.DeviceVersion);
        // After a successful scan the working collect folder is gone, because its data was moved
        // under Collected/NetApp.
        Assert.False(Directory.Exists(collectPath));
        // The trailing separator makes a sibling folder such as NetAppOther fail the prefix check.
        Assert.StartsWith(Path.Combine(ApplicationPaths.CollectedPath, "NetApp") + Path.DirectorySeparatorChar, result.DirectoryPath);
        // The page clears its inputs on Scan, reported right after the sign-in.
        Assert.Contains(ScanStage.Scan, progress.Stages);
        Assert.Equal(ScanStage.Completed, progress.Stages.Last());
        var dir = result.DirectoryPath!;

        // The stand-in pages one record at a time, so the sweep's node pages hold one node each.
        Assert.Equal(["ontap-cl1-01", "ontap-cl1-02"],
            Names(dir, "api_cluster_nodes.json").Concat(Names(dir, "api_cluster_nodes_2.json")));
        // Two nodes at one per page give exactly two page files; a third file would mean paging
        // went past the last node.
        Assert.False(File.Exists(Path.Combine(dir, "api_cluster_nodes_3.json")));

        // The volume inventory, then the per-volume reads for each uuid it held.
        var volumePages = Directory.GetFiles(dir, "api_storage_volumes_pages.*.json");
        // Directory.GetFiles guarantees no order, so the names are sorted before they are
        // compared.
        Assert.Equal(["vol_data1", "vol_data2"], volumePages.SelectMany(p => Names(dir, Path.GetFileName(p))).Order());
        // The uuids of the two volumes the server holds; each one must have its own guarantee and
        // one-year metrics file.
        string vol1 = "d4e5f6a7-0001-11ee-9000-005056bb0201", vol2 = "d4e5f6a7-0002-11ee-9000-005056bb0202";
        foreach (var uuid in new[] { vol1, vol2 })
        {
            Assert.True(File.Exists(Path.Combine(dir, $"api_storage_volumes_guarantee_{uuid}.json")));
            Assert.True(File.Exists(Path.Combine(dir, $"api_storage_volumes_metrics_{uuid}_1y.json")));
        }
        // vol1 has two snapshots, and at one record per page they arrive as a first page plus a _2
        // page.
        Assert.Equal(["daily.0", "daily.1"],
            Names(dir, $"api_storage_volumes_snapshots_{vol1}.json").Concat(Names(dir, $"api_storage_volumes_snapshots_{vol1}_2.json")));
        Assert.True(File.Exists(Path.Combine(dir, "api_storage_aggregates.json")));
        Assert.True(File.Exists(Path.Combine(dir, "api_storage_luns_f0a1b2c3-0001-11ee-9000-005056bb0401.json")));

        // The stand-in's ZAPI servlet answers 404, so the run is REST-only.
        using var diagnosis = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "netapp_diagnosis.json")));
        var root = diagnosis.RootElement;
        Assert.Equal("Completed", root.GetProperty("ScanOutcome").GetString());
        Assert.Equal("Rest", root.GetProperty("ConfirmationOutcome").GetProperty("IdentitySurface").GetString());
        Assert.Equal("RestOnly", root.GetProperty("ConfirmationOutcome").GetProperty("CoverageSurface").GetString());
        // Matches the two nodes that were collected through REST above.
        Assert.Equal(2, root.GetProperty("Nodes").GetArrayLength());
        // The property is present but serialized as null, which marks a run with no fatal error.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("FatalError").ValueKind);
        // With ZAPI unavailable, no zapi_*.xml file may be written.
        Assert.Empty(Directory.GetFiles(dir, "zapi_*.xml"));

        // The view model then writes the result file beside the data.
        _services.GetRequiredService<ScanDirectoryManager>().WriteScanResultFile(result);
        // The result file's name carries a suffix, so it is matched with a wildcard.
        Assert.NotEmpty(Directory.GetFiles(dir, "scanResult*.json"));
    }

    [Fact]
    public async Task WrongPasswordEndsInTheCollectorsAuthenticationMessage()
    {
        var progress = new RecordingProgress();
        var (result, collectPath) = await ScanAsync("badpw", "not-the-password", progress);

        Assert.False(result.IsSuccessful);
        Assert.Equal("Authentication failed. Please check your username and password.", result.ScanMessage);
        Assert.Equal(ScanStage.Failed, progress.Stages.Last());
        // Maps the collect path into Collected through its path relative to CollectBasePath; after
        // a failed sign-in nothing may appear there.
        Assert.False(Directory.Exists(Path.Combine(ApplicationPaths.CollectedPath, Path.GetRelativePath(ApplicationPaths.CollectBasePath, collectPath))));
    }

    // The paths, ScanResult and ScanConfig as NetAppViewModel.PerformScanAsync builds them, with
    // the stand-in's address and port.
    private async Task<(ScanResult Result, string CollectPath)> ScanAsync(string site, string password, IProgress<ScanProgress> progress)
    {
        var scanDate = DateTimeOffset.UtcNow;
        // The stamp becomes part of the folder names and is also passed to ScanConfig, so both
        // refer to the same run.
        var timestamp = scanDate.ToString("yyyyMMdd_HHmmss");
        // PrepareScanPaths returns a working collect path and a final Collected path; the scan
        // name is the final folder's name.
        var paths = _services.GetRequiredService<ScanDirectoryManager>()
            .PrepareScanPaths(ApplicationPaths.CollectBasePath, timestamp, "NetApp", "TestLicense", site, "project");
        var scanResult = new ScanResult
        {
            ScanName = Path.GetFileName(paths.DataInsightsPath),
            Site = site,
            Project = "project",
            ScanDate = scanDate,
        };
        // Hostname and port come from the running server's base address, so the cluster connects
        // to it rather than a default port.
        var address = StandInHost.BaseAddress(_app);
        var config = new ScanConfig
        {
            Hostname = address.Host,
            RemotePort = address.Port.ToString(),
            Username = _ontap.Username,
            Password = password,
            DirectoryPath = paths.DataCollectionPath,
            Timestamp = timestamp,
        };

        // The scope, and with it the transient cluster, is disposed once the scan returns.
        using var scope = _services.CreateScope();
        var cluster = scope.ServiceProvider.GetRequiredService<NetAppCluster>();
        var result = await cluster.ScanNetAppAsync(scanResult, config, CancellationToken.None, progress);
        return (result, paths.DataCollectionPath);
    }

    private static IEnumerable<string> Names(string dir, string file)
    {
        using var page = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, file)));
        // ToList reads every name before the using disposes the JsonDocument; a lazy Select would
        // read it after disposal.
        return page.RootElement.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("name").GetString()!).ToList();
    }

    private sealed class RecordingProgress : IProgress<ScanProgress>
    {
        /// <summary>
        /// A concurrent queue, because Report may be called from threads other than the test's.
        /// </summary>
        private readonly ConcurrentQueue<ScanStage> _stages = new();
        /// <summary>
        /// Each access copies the queue into a new list, a snapshot in reporting order.
        /// </summary>
        public IReadOnlyList<ScanStage> Stages => _stages.ToList();
        public void Report(ScanProgress value) => _stages.Enqueue(value.Stage);
    }
}
