/*
 * Runs the PowerScale collector end to end against the OneFsStandIn host on
 * PowerScaleConstants.DefaultPort, and also checks two static PowerScaleCluster helpers directly.
 * RunAsync builds the program's registrations, prepares fresh scan folders and calls
 * PowerScaleCollector.CollectAsync with positional PowerScaleOptions, much as the view model does.
 * The tests then read the JSON the collector wrote through ReadJson, Items and History, and check
 * the stages reported and the task-manager row. For real-time runs, NoWaitPerformanceCollector
 * makes the waits between iterations return at once and can request an abort at a chosen wait. The
 * FixedPorts collection keeps these tests from running in parallel with other classes that use the
 * same ports.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage.PowerScale;
using TeldeVia.StandIns;

namespace TeldeVia.Tests;

/// <summary>DellPowerScaleViewModel -> PowerScaleCollector -> OneFS (the stand-in, on the port the code fixes).</summary>
[Collection("FixedPorts")]
public class PowerScaleTests
{
    /// <summary>
    /// Kept in ordinal order because the assertions compare it with Distinct().Order() of the keys
    /// read back, and "ifs.bytes..." sorts before "ifs.ops...".
    /// </summary>
    private static readonly string[] IfsKeys = ["ifs.bytes.in.rate", "ifs.ops.rate"];

    [Fact]
    public async Task StandardScanCollectsTheCatalogueTreeAndPerformanceAndMovesTheFolderToCollected()
    {
        // Await using disposes the host when the test ends, which frees the fixed port for the
        // next test in the collection.
        await using var oneFs = await StandInHost.StartAsync(new OneFsStandIn(), PowerScaleConstants.DefaultPort);
        var (result, paths, stages, _) = await RunAsync(realtime: false);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.StartsWith("PowerScale assessment completed", result.ScanMessage);
        // The message carries both the assessment part and the performance part, so a scan that
        // skipped performance would fail this check.
        Assert.EndsWith("Performance collection completed successfully.", result.ScanMessage);
        // On success the result points at the insights folder under Collected, and the collection
        // folder no longer exists, so the files were moved rather than copied.
        Assert.Equal(paths.DataInsightsPath, result.DirectoryPath);
        Assert.Contains(Path.Combine("Collected", "PowerScale"), result.DirectoryPath);
        Assert.False(Directory.Exists(paths.DataCollectionPath));
        // stages[^1] is the last stage reported, and SynchronousProgress records stages in the
        // order they were reported.
        Assert.Equal(ScanStage.Completed, stages[^1]);
        // The page clears its inputs on PreparingData, once the sign-in has succeeded.
        Assert.Contains(ScanStage.PreparingData, stages);
        // The null-forgiving operator is needed because DirectoryPath is nullable; the assertions
        // above have already shown that it is set.
        string folder = result.DirectoryPath!;

        // Lists come one item a page; the files hold every item across the pages.
        Assert.Equal(["/ifs/data", "/ifs/data/projects"], Items(folder, "v16_nfs_exports.json").Select(e => e.GetProperty("paths")[0].GetString()));
        // Items also asserts that "total" equals the number of items, so a page that was dropped
        // while merging would fail there as well as here.
        Assert.Equal(["home", "scratch"], Items(folder, "v16_smb_shares.json").Select(s => s.GetProperty("name").GetString()));
        Assert.Equal(2, Items(folder, "v16_quotas.json").Length);
        using (var identity = ReadJson(folder, "v16_cluster_identity.json"))
            Assert.Equal(OneFsStandIn.ClusterName, identity.RootElement.GetProperty("name").GetString());

        // The discovered tree: node drives per node from the catalogue's name, the rest as dyn_ files.
        Assert.All(new[] { 1, 2, 3 }, lnn => Assert.True(File.Exists(Path.Combine(folder, $"v16_node_{lnn}_drives.json"))));
        Assert.True(File.Exists(Path.Combine(folder, "dyn_zones.json")));
        Assert.True(File.Exists(Path.Combine(folder, "v16_dynamic_discovery_report.json")));
        Assert.True(File.Exists(Path.Combine(folder, "v16_fsa_1_directories.json")));
        Assert.True(File.Exists(Path.Combine(folder, "v16_fsa_histogram_1_log_size.json")));
        // The access report records which API version the session actually collected with; here it
        // is 16, the version the host offers.
        using (var report = ReadJson(folder, "api_version_access_report.json"))
            Assert.Equal(16, report.RootElement.GetProperty("session").GetProperty("effectiveCollectionVersion").GetInt32());

        // The performance pass: a day of history for the requested keys, all devices for node keys.
        Assert.Single(Directory.GetFiles(folder, "statistics_keys_*.json"));
        // The "2" right after the group name keeps files named with "_iter" out of the match, and
        // History asserts that exactly one file matches.
        var ifs = History(folder, "perf_history_ifs_2*.json");
        Assert.Equal(IfsKeys, ifs.Select(s => s.Key).Distinct().Order());
        // A day at 300-second steps is 86400 / 300 = 288 samples; 289 allows for a window whose
        // two ends are both included.
        Assert.All(ifs, s => Assert.InRange(s.Values.Length, 288, 289));
        // Node keys are read for every device, so node_load has one series for each of devid 1, 2
        // and 3.
        Assert.Equal([1, 2, 3], History(folder, "perf_history_node_load_2*.json").Select(s => s.Devid).Distinct().Order());
        Assert.Single(Directory.GetFiles(folder, "performance_rollup_*.json"));
        Assert.True(File.Exists(Path.Combine(folder, "crawl_manifest.json")));
    }

    [Fact]
    public async Task RealtimeScanCollectsTwentyMinuteWindowsEachIterationAndHourlyGroupsOnTheHour()
    {
        await using var oneFs = await StandInHost.StartAsync(new OneFsStandIn(), PowerScaleConstants.DefaultPort);
        // With realtime set, the collector runs iterations instead of the day of history, and
        // NoWaitPerformanceCollector removes the pauses between them.
        var (result, paths, _, _) = await RunAsync(realtime: true);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.EndsWith("Realtime performance collection completed.", result.ScanMessage);
        Assert.Equal(paths.DataInsightsPath, result.DirectoryPath);
        string folder = result.DirectoryPath!;

        // One hour at five-minute intervals is twelve iterations of twenty-minute windows.
        for (int iteration = 1; iteration <= 12; iteration++)
        {
            // D3 pads the iteration number, so iteration 1 matches
            // "perf_history_ifs_iter001_*.json" and iteration 12 matches "iter012".
            var window = History(folder, $"perf_history_ifs_iter{iteration:D3}_*.json");
            Assert.Equal(IfsKeys, window.Select(s => s.Key).Distinct().Order());
            // A twenty-minute window at five-minute steps holds 4 samples, or 5 when both ends
            // fall on a sample time.
            Assert.All(window, s => Assert.InRange(s.Values.Length, 4, 5));
        }
        // Hourly-only groups run on the twelfth iteration only.
        Assert.Single(Directory.GetFiles(folder, "perf_history_cluster_cpu_iter*.json"));
        // The single cluster_cpu file must be iteration 12's, the only one that falls on the hour.
        Assert.Single(Directory.GetFiles(folder, "perf_history_cluster_cpu_iter012_*.json"));
        Assert.True(File.Exists(Path.Combine(folder, "crawl_manifest.json")));

        // Abort on the scan's row in the task manager ends the scan after the third iteration.
        var (aborted, abortedPaths, _, row) = await RunAsync(realtime: true, abortAfterWaits: 3);
        Assert.False(aborted.IsSuccessful);
        Assert.Equal("The PowerScale scan was stopped before it finished.", aborted.ScanMessage);
        // The aborted scan is not moved to Collected, so its three iteration files are counted in
        // the collection folder.
        Assert.Equal(3, Directory.GetFiles(abortedPaths.DataCollectionPath, "perf_history_ifs_iter*.json").Length);
        // The row is both Canceled and Completed, with the status text "Canceled".
        Assert.Equal(("Canceled", true, true), (row.Status, row.Canceled, row.Completed));
    }

    [Fact]
    public async Task AWrongPasswordStopsWithTheRefusedSignIn()
    {
        await using var oneFs = await StandInHost.StartAsync(new OneFsStandIn(), PowerScaleConstants.DefaultPort);
        var (result, paths, stages, _) = await RunAsync(realtime: false, password: "wrong");

        Assert.False(result.IsSuccessful);
        Assert.Equal(
            "The PowerScale cluster refused the user name or password. Check the credentials and that the account may use the OneFS API, then scan again. "
            + "To check the connection, open https://127.0.0.1:8080 in a browser on this computer and see whether the PowerScale cluster answers.",
            result.ScanMessage);
        // A failed sign-in leaves the result on the collection folder and writes no JSON there.
        Assert.Equal(paths.DataCollectionPath, result.DirectoryPath);
        Assert.Empty(Directory.GetFiles(paths.DataCollectionPath, "*.json"));
        // PreparingData never appears, so the page keeps the entered credentials after the
        // refusal.
        Assert.DoesNotContain(ScanStage.PreparingData, stages);
        Assert.Equal(ScanStage.Failed, stages[^1]);
    }

    [Fact]
    public async Task NoClusterOnThePortEndsInTheConnectionMessage()
    {
        // No host is started, so nothing listens on the fixed port, and the collection keeps other
        // tests' hosts off it meanwhile.
        var (result, paths, _, _) = await RunAsync(realtime: false);

        Assert.False(result.IsSuccessful);
        Assert.StartsWith("The app could not connect to the PowerScale cluster. Check the address and port", result.ScanMessage);
        Assert.Equal(paths.DataCollectionPath, result.DirectoryPath);
    }

    [Fact]
    public async Task APortWithoutTlsStopsTheScanAtTheConnectionCheckWithItsEvidence()
    {
        // WithoutTls serves the same OneFS routes over plain HTTP, so the port answers but the TLS
        // handshake cannot succeed.
        await using var plain = await StandInHost.StartAsync(new WithoutTls(new OneFsStandIn()), PowerScaleConstants.DefaultPort);
        var (result, paths, _, _) = await RunAsync(realtime: false);

        Assert.False(result.IsSuccessful);
        Assert.StartsWith("The PowerScale cluster refused the TLS connection on port 8080.", result.ScanMessage);
        Assert.Equal(paths.DataCollectionPath, result.DirectoryPath);
        // The connection check writes its evidence file into the collection folder even though the
        // scan stops, and its Action records "stopped".
        using var evidence = ReadJson(paths.DataCollectionPath, "tls_check_powerscale.json");
        Assert.Equal("stopped", evidence.RootElement.GetProperty("Action").GetString());
    }

    [Fact]
    public void AnUntrustedRootIsClassifiedAsACertificateRejection()
    {
        // The unchecked cast is needed because the hexadecimal literal is larger than
        // int.MaxValue; the handshake error is nested inside an HttpRequestException the way the
        // classifier receives it.
        var handshake = new System.Security.Authentication.AuthenticationException("The SSL connection could not be established.",
            new System.ComponentModel.Win32Exception(unchecked((int)0x80090325)));
        var failure = PowerScaleCluster.TlsHandshakeRefusal(new HttpRequestException("An SSL error occurred.", handshake));
        // failure?.Kind yields null when the classifier returns null, which makes the equality
        // fail instead of throwing.
        Assert.Equal(TlsHandshakeFailureKind.CertificateRejected, failure?.Kind);
    }

    [Fact]
    public void ApiFourteenAndFifteenAreHeldAtThirteenUnlessAnOfferedVersionIsPinned()
    {
        // Versions 1 through 15 are offered, so 15 is the highest available in the first three
        // calls.
        int[] offered = Enumerable.Range(1, 15).ToArray();

        // With no pin (the last argument null), a top version of 15 is collected at 13, and the
        // result names that reason.
        var held = PowerScaleCluster.SelectDiscoveredApiVersion(15, offered, [], 12, null);
        Assert.Equal((13, "api-14-15-compatibility-baseline"), (held.CollectionVersion, held.Reason));

        // Pinning 15, which is among the offered versions, overrides the hold at 13.
        var pinned = PowerScaleCluster.SelectDiscoveredApiVersion(15, offered, [], 12, 15);
        Assert.Equal((15, "explicit-api-pin"), (pinned.CollectionVersion, pinned.Reason));

        // Version 16 is not held back and is collected as offered.
        Assert.Equal(16, PowerScaleCluster.SelectDiscoveredApiVersion(16, [.. offered, 16], [], 12, null).CollectionVersion);
        // A pin of 17, which is not offered, throws instead of falling back.
        Assert.Throws<InvalidOperationException>(() => PowerScaleCluster.SelectDiscoveredApiVersion(15, offered, [], 12, 17));
    }

    /// <summary>A scan as DellPowerScaleViewModel starts one (Standard, or Real-time for one hour), through the program's registrations.</summary>
    private static async Task<(ScanResult Result, ScanPathInfo Paths, List<ScanStage> Stages, ScanTask Row)> RunAsync(
        bool realtime, string password = OneFsStandIn.Password, int abortAfterWaits = 0)
    {
        // A GUID in "N" format, 32 hex digits with no dashes, gives each run its own folders, so
        // runs in one test do not share files.
        var paths = new ScanDirectoryManager(Microsoft.Extensions.Logging.Abstractions.NullLogger<ScanDirectoryManager>.Instance)
            .PrepareScanPaths(ApplicationPaths.CollectBasePath, Guid.NewGuid().ToString("N"), "PowerScale", null, "Site", "Project");
        // The provider is rebuilt for each run so the abort count is captured by that run's
        // performance collector.
        await using var services = Services(abortAfterWaits);
        var scanManager = services.GetRequiredService<IScanManager>();
        // Waits for the scan manager to finish initialising before the collector runs, since the
        // returned row is read from its Scans list.
        await scanManager.Initialization;
        using var scope = services.CreateScope();
        // The options are positional; realtime is the eighteenth argument, and the other values
        // stay the same in every test.
        var options = new PowerScaleOptions(
            "127.0.0.1", OneFsStandIn.Username, password, paths.DataCollectionPath, paths.DataInsightsPath, "Site", "Project",
            string.Empty, Path.GetFileName(paths.DataInsightsPath), true, true, null, false, true, true, true, true,
            realtime, 1, 5, true, true, 300, false, false, null);
        var stages = new List<ScanStage>();
        // Unlike Progress<T>, which posts to a captured context, this reports on the caller's
        // thread, so stages is complete when CollectAsync returns.
        var progress = new SynchronousProgress(p => stages.Add(p.Stage));
        var result = await ((PowerScaleCollector)scope.ServiceProvider.GetRequiredService<IPowerScaleCollector>())
            .CollectAsync(options, null, progress, CancellationToken.None);
        // Last picks the newest row for the module in this run's scan manager.
        return (result, paths, stages, scanManager.Scans.Last(row => row.Module == "Dell PowerScale"));
    }

    private static ServiceProvider Services(int abortAfterWaits) => CollectorServices.Build("PowerScale", services =>
    {
        services.ConfigurePowerScaleHttpClients();
        services.AddTransient<PowerScaleCluster>();
        services.AddPowerScaleCollector();
        // The real-time waits between iterations are the collector's own hook for replacing them.
        services.AddTransient<PowerScalePerformanceCollector>(provider => new NoWaitPerformanceCollector(
            provider.GetRequiredService<ILogger<PowerScalePerformanceCollector>>(), provider.GetRequiredService<PowerScaleCluster>(),
            provider.GetRequiredService<IModuleHttpClientResolver>(), provider.GetRequiredService<IScanManager>(), abortAfterWaits));
    });

    private static JsonDocument ReadJson(string folder, string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, file)));

    private static JsonElement[] Items(string folder, string file)
    {
        using var document = ReadJson(folder, file);
        // A merged file must have a "total" equal to its item count.
        Assert.Equal(document.RootElement.GetProperty("items").GetArrayLength(), document.RootElement.GetProperty("total").GetInt32());
        // Clone is needed because the elements would become unusable once the document is disposed
        // on return.
        return document.RootElement.GetProperty("items").EnumerateArray().Select(item => item.Clone()).ToArray();
    }

    /// <summary>The stats of the one history file matching the pattern: key, device and the times of its values.</summary>
    private static (string Key, int Devid, long[] Values)[] History(string folder, string pattern)
    {
        // Assert.Single fails unless exactly one file matches; GetFileName strips the folder
        // because ReadJson combines it again.
        using var document = ReadJson(folder, Path.GetFileName(Assert.Single(Directory.GetFiles(folder, pattern))));
        return document.RootElement.GetProperty("stats").EnumerateArray()
            .Select(stat => (stat.GetProperty("key").GetString()!, stat.GetProperty("devid").GetInt32(),
                stat.GetProperty("values").EnumerateArray().Select(v => v.GetProperty("time").GetInt64()).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Counts real-time waits and skips them all, so an hour-long real-time scan finishes at once.
    /// </summary>
    private sealed class NoWaitPerformanceCollector(
        ILogger<PowerScalePerformanceCollector> logger, PowerScaleCluster cluster, IModuleHttpClientResolver httpResolver,
        IScanManager scanManager, int abortAfterWaits)
        : PowerScalePerformanceCollector(logger, cluster, httpResolver)
    {
        private int _waits;

        /// <summary>
        /// Returns a completed task without delaying; the delay and the token are ignored.
        /// </summary>
        internal override Task DelayRealtimeAsync(TimeSpan delay, CancellationToken ct)
        {
            // The task manager's Abort on the scan's row, at the given wait.
            if (++_waits == abortAfterWaits)
            {
                scanManager.Scans.Last(row => row.Module == "Dell PowerScale").RequestAbort();
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>The same cluster answering plain HTTP on its HTTPS port.</summary>
    private sealed class WithoutTls(IStandIn standIn) : IStandIn
    {
        public string Name => standIn.Name;

        public int DefaultPort => standIn.DefaultPort;

        /// <summary>
        /// Only the scheme changes; the name, port and routes come from the wrapped OneFsStandIn.
        /// </summary>
        public bool UseHttps => false;

        public void Map(Microsoft.AspNetCore.Builder.WebApplication app) => standIn.Map(app);
    }

    private sealed class SynchronousProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
