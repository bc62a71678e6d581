/*
 * Runs PowerMax live scans through the program's registrations against an in-process Unisphere
 * server and checks the folders, manifest and per-category reads.tsv files they leave behind.
 * RunAsync builds a new service provider and scope for each run, passes PowerMaxLiveOptions with
 * the server's port and either new or given scan paths, and returns the ScanResult with those
 * paths. Reads parses a category's reads.tsv and keeps only the rows whose fifth field is 1, and
 * MetricsQueries picks the POST lines for metrics endpoints out of requests.log. The tests cover
 * the quick check, the standard scan, a second run that resumes from the first run's folder, and a
 * refused sign-in.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage.PowerMaxLive;
using TeldeVia.StandIns;

namespace TeldeVia.Tests;

/// <summary>DellPowerMaxLiveViewModel -> IPowerMaxLiveCollector -> Unisphere (the stand-in).</summary>
public class PowerMaxLiveTests
{
    private const string ArrayId = UnisphereStandIn.ArrayId;

    [Fact]
    public async Task QuickCheckReadsTheArrayAndOneHourAndMovesTheFolderToCollected()
    {
        await using var unisphere = await StandInHost.StartAsync(new UnisphereStandIn(), 0);
        var (result, paths) = await RunAsync(unisphere, PowerMaxLiveScanType.QuickCheck);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.False(result.HasNonFatalWarnings, result.ScanMessage);
        Assert.StartsWith("Quick check:", result.ScanMessage);
        // The server lists a single array, and the quick check reads one hour of performance for
        // it.
        Assert.Contains("lists 1 array(s); 1 read with one hour of performance", result.ScanMessage);
        Assert.Equal([ArrayId], result.SymmetrixIds);
        Assert.Equal(paths.DataInsightsPath, result.DirectoryPath);
        // With moveOnSuccess true, the collect folder is moved to the Collected path, so it no
        // longer exists.
        Assert.False(Directory.Exists(paths.DataCollectionPath));

        using var manifest = ReadJson(result.DirectoryPath, "manifest.json");
        Assert.Equal("completed", manifest.RootElement.GetProperty("outcome").GetString());
        Assert.Equal("101", manifest.RootElement.GetProperty("api_version").GetString());
        var array = Assert.Single(manifest.RootElement.GetProperty("arrays").EnumerateArray());
        Assert.Equal(ArrayId, array.GetProperty("symmetrix_id").GetString());
        Assert.True(array.GetProperty("local").GetBoolean());
        Assert.Equal(["SRP_1"], array.GetProperty("srp_ids").EnumerateArray().Select(id => id.GetString()));

        // One window of an hour ending at the newest sample, for the array and both storage groups.
        long last = LastAvailable(result.DirectoryPath);
        string performance = Path.Combine(result.DirectoryPath, "arrays", ArrayId, "performance");
        var arrayRead = Assert.Single(Reads(performance, "Array"));
        // The quick check makes a single array read covering exactly the hour up to that newest
        // sample.
        Assert.Equal((last - 3_600_000, last), (arrayRead.From, arrayRead.To));
        using var samples = ReadJson(Path.Combine(performance, "Array"), arrayRead.File);
        var timestamps = samples.RootElement.GetProperty("resultList").GetProperty("result").EnumerateArray()
            .Select(row => row.GetProperty("timestamp").GetInt64()).ToArray();
        Assert.NotEmpty(timestamps);
        // Every returned sample falls inside the requested window, endpoints included.
        Assert.All(timestamps, at => Assert.InRange(at, last - 3_600_000, last));
        // The server has two storage groups and two front-end directors, so each category gets one
        // read per object.
        Assert.Equal(2, Reads(performance, "StorageGroup").Length);
        Assert.Equal(2, Reads(performance, "FEDirector").Length);
        // The Quick check leaves out the ports, the pools' performance and the configuration.
        Assert.False(Directory.Exists(Path.Combine(performance, "FEPort")));
        // No config folder means no configuration was read at all.
        Assert.False(Directory.Exists(Path.Combine(result.DirectoryPath, "arrays", ArrayId, "config")));
    }

    [Fact]
    public async Task StandardScanReadsTheConfigurationAndEveryDayOfTheDiagnosticWindow()
    {
        await using var unisphere = await StandInHost.StartAsync(new UnisphereStandIn(), 0);
        var (result, _) = await RunAsync(unisphere, PowerMaxLiveScanType.Standard);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.False(result.HasNonFatalWarnings, result.ScanMessage);
        Assert.StartsWith("Standard scan", result.ScanMessage);
        Assert.Contains("Configuration and capacity read for 1 array(s).", result.ScanMessage);

        using var manifest = ReadJson(result.DirectoryPath, "manifest.json");
        Assert.Equal("completed", manifest.RootElement.GetProperty("outcome").GetString());
        var areas = Assert.Single(manifest.RootElement.GetProperty("arrays").EnumerateArray()).GetProperty("configuration")
            .EnumerateArray().ToDictionary(area => area.GetProperty("area").GetString()!, area => area.GetProperty("listed").GetInt32());
        // The three volumes come in two iterator pages.
        Assert.Equal(3, areas["volumes"]);
        // A second page file shows that the volume iterator was followed past its first page.
        Assert.True(File.Exists(Path.Combine(result.DirectoryPath, "arrays", ArrayId, "config", "volumes", "list_page2.json")));
        // Two directors with two ports each.
        Assert.Equal(4, areas["director ports"]);

        // Day-long reads, back to back, from the first sample the array holds to the newest.
        using var keys = ReadJson(Path.Combine(result.DirectoryPath, "unisphere"), "performance_array_keys.json");
        long first = keys.RootElement.GetProperty("arrayInfo")[0].GetProperty("firstAvailableDate").GetInt64();
        long last = keys.RootElement.GetProperty("arrayInfo")[0].GetProperty("lastAvailableDate").GetInt64();
        string performance = Path.Combine(result.DirectoryPath, "arrays", ArrayId, "performance");
        // Sorted by start, because reads.tsv order is not relied on.
        var days = Reads(performance, "Array").OrderBy(read => read.From).ToArray();
        Assert.Equal(first, days[0].From);
        Assert.Equal(last, days[^1].To);
        // Each window ends where the next one starts, so the reads leave no gaps and do not
        // overlap.
        Assert.All(days.Zip(days.Skip(1)), pair => Assert.Equal(pair.First.To, pair.Second.From));
        // Every window covers at least 1 ms and at most 86_400_000 ms, one day; a span of 2.5 days
        // therefore needs at least three reads.
        Assert.All(days, day => Assert.InRange(day.To - day.From, 1, 86_400_000));
        // Two directors with two ports each, and the one pool.
        Assert.Equal(4 * days.Length, Reads(performance, "FEPort").Length);
        Assert.Equal(days.Length, Reads(performance, "SRP").Length);
    }

    [Fact]
    public async Task ASecondRunIntoTheSameFolderSkipsWhatTheCheckpointHolds()
    {
        await using var unisphere = await StandInHost.StartAsync(new UnisphereStandIn(), 0);
        // Both runs share these paths, so the second run finds the first run's folder and its
        // checkpoint.
        var paths = NewScanPaths();
        // moveOnSuccess false leaves the data in the collect folder, where the second run can
        // resume from it.
        var (first, _) = await RunAsync(unisphere, PowerMaxLiveScanType.Standard, paths: paths, moveOnSuccess: false);
        Assert.True(first.IsSuccessful, first.ScanMessage);
        Assert.Equal(paths.DataCollectionPath, first.DirectoryPath);
        // The first run really did post metrics queries, so their absence in the second run is
        // meaningful.
        Assert.Contains(MetricsQueries(first.DirectoryPath), query => query.Contains("/performance/Array/metrics"));

        // This run keeps the default moveOnSuccess true, so it ends in the Collected path.
        var (second, _) = await RunAsync(unisphere, PowerMaxLiveScanType.Standard, paths: paths);

        Assert.True(second.IsSuccessful, second.ScanMessage);
        Assert.Equal(paths.DataInsightsPath, second.DirectoryPath);
        Assert.Empty(MetricsQueries(second.DirectoryPath));
        // Every object of every category counts as read for every day, all from the checkpoint.
        int days = Reads(Path.Combine(second.DirectoryPath, "arrays", ArrayId, "performance"), "Array").Length;
        using var manifest = ReadJson(second.DirectoryPath, "manifest.json");
        // For every category, collected equals requested objects times days, which is only
        // possible if the checkpoint supplied every read.
        Assert.All(manifest.RootElement.GetProperty("arrays")[0].GetProperty("performance").EnumerateArray(), category =>
            Assert.Equal(category.GetProperty("requested").GetInt32() * days, category.GetProperty("collected").GetInt32()));
    }

    [Fact]
    public async Task AWrongPasswordStopsWithTheRefusedSignIn()
    {
        await using var unisphere = await StandInHost.StartAsync(new UnisphereStandIn(), 0);
        var (result, paths) = await RunAsync(unisphere, PowerMaxLiveScanType.QuickCheck, password: "wrong");

        Assert.False(result.IsSuccessful);
        Assert.StartsWith("Unisphere refused the user name or password.", result.ScanMessage);
        // A failed run is not moved, so DirectoryPath stays the collect folder.
        Assert.Equal(paths.DataCollectionPath, result.DirectoryPath);
        using var manifest = ReadJson(result.DirectoryPath, "manifest.json");
        // The manifest is still written and records the refused sign-in with no arrays listed.
        Assert.Equal("stopped_wrongcredentials", manifest.RootElement.GetProperty("outcome").GetString());
        Assert.Empty(manifest.RootElement.GetProperty("arrays").EnumerateArray());
    }

    /// <summary>A scan as DellPowerMaxLiveViewModel starts one, through the program's own registrations.</summary>
    private static async Task<(ScanResult Result, ScanPathInfo Paths)> RunAsync(
        WebApplication unisphere, PowerMaxLiveScanType scanType, string password = "smc",
        ScanPathInfo? paths = null, bool moveOnSuccess = true)
    {
        // A new set of scan paths unless the caller passes some to reuse.
        paths ??= NewScanPaths();
        // Every run builds and disposes its own provider, so a second run can resume only from
        // what is on disk, not from in-memory state.
        await using var services = Services();
        using var scope = services.CreateScope();
        var collector = scope.ServiceProvider.GetRequiredService<IPowerMaxLiveCollector>();
        var options = new PowerMaxLiveOptions(
            "127.0.0.1", "smc", password, paths.DataCollectionPath, paths.DataInsightsPath, "Site", "Project",
            StandInHost.BaseAddress(unisphere).Port, scanType, string.Empty, Path.GetFileName(paths.DataInsightsPath),
            moveOnSuccess, false);
        return (await collector.CollectAsync(options, null, CancellationToken.None), paths);
    }

    /// <summary>
    /// A GUID in "N" form (32 hex digits) takes the timestamp's place, so each run gets a separate
    /// folder; no licence is passed.
    /// </summary>
    private static ScanPathInfo NewScanPaths() => new ScanDirectoryManager(Microsoft.Extensions.Logging.Abstractions.NullLogger<ScanDirectoryManager>.Instance)
        .PrepareScanPaths(ApplicationPaths.CollectBasePath, Guid.NewGuid().ToString("N"), "PowerMaxLive", null, "Site", "Project");

    private static ServiceProvider Services() => CollectorServices.Build("PowerMaxLive", services =>
    {
        services.ConfigurePowerMaxLiveHttpClients();
        services.AddSingleton<IAuthenticator, PowerMaxLiveAuthenticator>();
        services.AddPowerMaxLiveCollector();
    });

    /// <summary>
    /// The caller owns the returned document and disposes it.
    /// </summary>
    private static JsonDocument ReadJson(string folder, string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, file)));

    private static long LastAvailable(string scanFolder)
    {
        using var keys = ReadJson(Path.Combine(scanFolder, "unisphere"), "performance_array_keys.json");
        return keys.RootElement.GetProperty("arrayInfo")[0].GetProperty("lastAvailableDate").GetInt64();
    }

    /// <summary>The first pages listed in a category's reads.tsv: file, object, window start and end.</summary>
    private static (string File, string Target, long From, long To)[] Reads(string performanceFolder, string category) =>
        File.ReadAllLines(Path.Combine(performanceFolder, category, "reads.tsv"))
            .Select(line => line.Split('\t'))
            .Where(fields => fields[4] == "1")
            .Select(fields => (fields[0], fields[1], long.Parse(fields[2]), long.Parse(fields[3])))
            .ToArray();

    /// <summary>
    /// The space after /metrics requires the path to end there, so only the metrics POST lines
    /// themselves match.
    /// </summary>
    private static string[] MetricsQueries(string scanFolder) =>
        File.ReadAllLines(Path.Combine(scanFolder, "requests.log")).Where(line => line.Contains(" POST ") && line.Contains("/metrics ")).ToArray();
}
