using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Interfaces.Storage;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Storage;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Storage.DellEcs;
using TeldeVia.StandIns;

namespace TeldeVia.Tests;

/// <summary>The Dell ECS collection as DellEcsViewModel runs it, against the ECS stand-in.</summary>
public sealed class DellEcsTests : IAsyncLifetime
{
    private WebApplication _standIn = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        // A free port: the collector takes the port from its options.
        _standIn = await StandInHost.StartAsync(new EcsStandIn(), 0);

        // Joined as 003's ServicesExtensions joins them, with a headless dispatcher; the page
        // takes certificate checking from IBadSslPolicy, which reads Networking:AllowInsecure.
        _services = CollectorServices.Build(null, services =>
        {
            services.ConfigureEcsHttpClients();
            services.AddEcsCollector();
        }, allowInsecure: true);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _standIn.DisposeAsync();
    }

    [Fact]
    public async Task QuickCheckReadsTheSystemAndMovesTheFolderToCollected()
    {
        var (result, paths, stages) = await ScanAsync(EcsScanType.Quick, EcsStandIn.Password, "quick");

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.False(result.HasNonFatalWarnings, result.ScanMessage);
        Assert.StartsWith("Quick check", result.ScanMessage);
        Assert.Contains($"ECS {EcsStandIn.Version}: 3 nodes, 1 storage pool, 2 namespaces", result.ScanMessage);
        // The page releases its form on this stage.
        Assert.Contains(ScanStage.CollectingData, stages);
        // On success the folder moves to the insights path, and the collection path no longer
        // exists.
        Assert.Equal(paths.DataInsightsPath, result.DirectoryPath);
        Assert.False(Directory.Exists(paths.DataCollectionPath));

        var folder = result.DirectoryPath!;
        using var manifest = Read(folder, "manifest.json");
        var root = manifest.RootElement;
        Assert.Equal("completed", root.GetProperty("outcome").GetString());
        Assert.Equal("GET /login", root.GetProperty("sign_in").GetProperty("method").GetString());
        Assert.Equal(3, root.GetProperty("node_count").GetInt32());
        Assert.Equal(1, root.GetProperty("vdc_count").GetInt32());
        Assert.Equal(2, root.GetProperty("namespace_count").GetInt32());
        Assert.Contains(EcsStandIn.VdcId, File.ReadAllText(Path.Combine(folder, "system", "vdc_local.json")));
        Assert.Contains("ecs-node-3", File.ReadAllText(Path.Combine(folder, "system", "nodes.json")));
        Assert.Contains("research", File.ReadAllText(Path.Combine(folder, "system", "namespaces.json")));
        AssertEveryEndpointCollected(folder);
        using var account = Read(folder, "account_access_summary.json");
        Assert.Equal("completed", account.RootElement.GetProperty("outcome").GetString());
        Assert.Equal("system", account.RootElement.GetProperty("scope").GetString());
    }

    [Fact]
    public async Task StandardScanReadsNamespacesHealthMeteringAndPerformance()
    {
        var (result, paths, _) = await ScanAsync(EcsScanType.Standard, EcsStandIn.Password, "standard");

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.False(result.HasNonFatalWarnings, result.ScanMessage);
        Assert.StartsWith("Standard scan", result.ScanMessage);
        Assert.Equal(paths.DataInsightsPath, result.DirectoryPath);

        var folder = result.DirectoryPath!;
        using var manifest = Read(folder, "manifest.json");
        var root = manifest.RootElement;
        Assert.Equal("completed", root.GetProperty("outcome").GetString());
        Assert.Equal(3, root.GetProperty("node_count").GetInt32());
        // Buckets and users come in pages of two, followed by their markers.
        Assert.Equal(4, root.GetProperty("bucket_count").GetInt32());
        Assert.True(root.GetProperty("bucket_count_complete").GetBoolean());
        Assert.Equal(3, root.GetProperty("object_user_count").GetInt32());
        Assert.Equal(1, root.GetProperty("replication_group_count").GetInt32());
        // The detail was read for each of the 4 buckets.
        Assert.Equal(4, root.GetProperty("bucket_detail_read").GetInt32());
        // Alerts and events within the 30 days asked for, a day at a time.
        Assert.Equal(3, root.GetProperty("alert_count").GetInt32());
        Assert.Equal(2, root.GetProperty("unacknowledged_alert_count").GetInt32());
        Assert.Equal(2, root.GetProperty("audit_event_count").GetInt32());
        Assert.Equal(3, root.GetProperty("health").GetProperty("nodes").GetInt32());
        // metered_size_gb is read as a double and compared with 6.
        Assert.Equal(6, root.GetProperty("metered_size_gb").GetDouble());
        Assert.Equal(4000, root.GetProperty("metered_objects").GetInt64());
        var performance = root.GetProperty("performance");
        Assert.Equal("collected", performance.GetProperty("status").GetString());
        // Single throws unless exactly one database is named monitoring_main.
        var main = performance.GetProperty("databases").EnumerateArray().Single(db => db.GetProperty("name").GetString() == "monitoring_main");
        Assert.True(main.GetProperty("days_with_data").GetInt32() >= 1);
        Assert.Contains("cpu", main.GetProperty("measurements").EnumerateArray().Select(m => m.GetString()));
        Assert.True(File.Exists(Path.Combine(folder, "namespaces", "finance", "buckets_2.json")));
        Assert.True(File.Exists(Path.Combine(folder, "system", "config", "keystore.txt")));
        AssertEveryEndpointCollected(folder);
    }

    [Fact]
    public async Task WrongPasswordEndsInTheSignInRefusal()
    {
        var (result, paths, _) = await ScanAsync(EcsScanType.Quick, "not-the-password", "refused");

        Assert.False(result.IsSuccessful);
        // Only the start of the message is fixed; more text may follow.
        Assert.StartsWith("ECS refused the user name or password.", result.ScanMessage);
        // A failed scan stays where it was collected.
        Assert.Equal(paths.DataCollectionPath, result.DirectoryPath);
        using var manifest = Read(result.DirectoryPath!, "manifest.json");
        Assert.Equal("stopped_wrongcredentials", manifest.RootElement.GetProperty("outcome").GetString());
        // A refused password is not tried on the fallback ports.
        Assert.Single(manifest.RootElement.GetProperty("sign_in").GetProperty("attempts").EnumerateArray());
    }

    private async Task<(ScanResult Result, ScanPathInfo Paths, List<ScanStage> Stages)> ScanAsync(EcsScanType scanType, string password, string site)
    {
        var address = StandInHost.BaseAddress(_standIn);
        // The timestamp is taken to the second, and each test passes its own site name.
        var paths = _services.GetRequiredService<ScanDirectoryManager>().PrepareScanPaths(
            ApplicationPaths.CollectBasePath, DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss"), "DellECS", "Test licence", site, "Project");
        var options = new EcsOptions(address.Host, EcsStandIn.Username, password, paths.DataCollectionPath, paths.DataInsightsPath,
            site, "Project", address.Port, scanType, "KEY", Path.GetFileName(paths.DataInsightsPath), Quiet: true,
            ValidateCertificates: !_services.GetRequiredService<IBadSslPolicy>().AllowInsecure);
        var stages = new List<ScanStage>();
        // The collector comes from a scope disposed after the scan, so any scoped services it uses
        // end with it.
        using var scope = _services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IEcsCollector>()
            .CollectAsync(options, new Recorder(progress => stages.Add(progress.Stage)), CancellationToken.None);
        return (result, paths, stages);
    }

    private static JsonDocument Read(string folder, string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, file)));

    /// <summary>
    /// Fails on the first row whose outcome is not "collected", naming that row's area, path
    /// template and outcome. An empty table fails too.
    /// </summary>
    private static void AssertEveryEndpointCollected(string folder)
    {
        using var coverage = Read(folder, "endpoint_coverage.json");
        var rows = coverage.RootElement.GetProperty("rows").EnumerateArray().ToArray();
        Assert.NotEmpty(rows);
        Assert.All(rows, row => Assert.True(row.GetProperty("outcome").GetString() == "collected",
            row.GetProperty("area").GetString() + " " + row.GetProperty("path_template").GetString() + ": " + row.GetProperty("outcome").GetString()));
    }

    private sealed class Recorder(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
