/*
 * Starts the Azurite blob emulator once for the whole class, together with the upload-credential
 * host that signs for its container. Each test builds the upload services against that host's SAS
 * URL and uploads a scan folder made fresh under ReviewedPath. It then reads the result back from
 * Azurite, or from the file a fixed save dialog names, and checks the package's zip layout. Two
 * tests instead check failure kinds: one uses a malformed key, the other a credential host whose
 * storage endpoint has nothing listening.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Helpers.Azure;
using TeldeVia.Core.Models.Upload;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Options;
using TeldeVia.Core.Services;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Services.Upload;
using TeldeVia.StandIns;

namespace TeldeVia.Tests;

/// <summary>
/// Azurite (the storage emulator that .ci/run installs into .azurite/) on a free loopback port,
/// and the upload-credential stand-in signing for it.
/// </summary>
public sealed class AzuriteFixture : IAsyncLifetime
{
    /// <summary>
    /// Kept so DisposeAsync can end the emulator.
    /// </summary>
    private Process? _azurite;

    /// <summary>
    /// The OS picks a free port for a listener on port 0. The listener then stops, so Azurite can
    /// bind that port.
    /// </summary>
    public int Port { get; } = FreePort();

    public WebApplication Credentials { get; private set; } = null!;

    public UploadCredentialService Service { get; } = new();

    public async Task InitializeAsync()
    {
        string azurite = Path.Combine(TestDataRoot.Repository, ".azurite", "node_modules", ".bin", "azurite-blob");
        Assert.True(File.Exists(azurite), "Azurite is not installed: run .ci/run or see README.md");
        _azurite = Process.Start(new ProcessStartInfo(azurite,
            ["--blobHost", "127.0.0.1", "--blobPort", Port.ToString(), "--location", TestDataRoot.NewFolder("azurite"),
             "--skipApiVersionCheck", "--loose", "--silent"]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Polls every 100 ms until Azurite accepts a connection. Attempts 0 to 99 swallow the
        // SocketException. At attempt 100 the filter is false, so the exception escapes and
        // fixture setup fails after roughly ten seconds.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, Port);
                break;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }

        // Path-style address with Azurite's default account, devstoreaccount1. It is set before
        // the credential host starts, and Container builds its URI from it.
        Service.BlobEndpoint = new Uri($"http://127.0.0.1:{Port}/devstoreaccount1");
        Credentials = await StandInHost.StartAsync(Service, 0);
        // Runs only after the port answers, because creating the container needs Azurite up.
        await Container.CreateIfNotExistsAsync();
    }

    /// <summary>
    /// A new client on each access, for the same endpoint and container name the credential service
    /// signs for.
    /// </summary>
    public BlobContainerClient Container => new(new Uri($"{Service.BlobEndpoint}/{Service.ContainerName}"), Service.Account);

    public async Task DisposeAsync()
    {
        await Credentials.DisposeAsync();
        // Kills the whole tree, so processes started by the azurite-blob launcher end as well.
        _azurite?.Kill(entireProcessTree: true);
        _azurite?.Dispose();
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class DataUploadTests : IClassFixture<AzuriteFixture>
{
    /// <summary>
    /// The well-formed key every successful upload uses; the rejection test passes "NOT-A-KEY"
    /// instead.
    /// </summary>
    private const string Key = "A1B2C3-D4E5F6-G7H8I9-J0K1L2-M3N4O5-P6";
    private readonly AzuriteFixture _azurite;

    public DataUploadTests(AzuriteFixture azurite) => _azurite = azurite;

    /// <summary>
    /// Ignores the suggested name, extension and filter, and always answers with the given path.
    /// </summary>
    private sealed class SaveDialog(string path) : IFileDialogService
    {
        public ValueTask<string?> ShowSaveFileDialogAsync(string defaultFileName, string defaultExtension, string filter) =>
            ValueTask.FromResult<string?>(path);
    }

    /// <summary>The upload services as AddCoreApplicationServices registers them.</summary>
    private ServiceProvider Services(string sasTokenUrl, IFileDialogService? dialog = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            // The stand-in's self-signed certificate, through the existing per-client setting.
            ["Networking:BlobUploadControlPlane:AllowInsecure"] = "true",
        }).Build();
        // AddLogging supplies the ILogger instances the upload services ask for.
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton(Options.Create(new WoolAPIsOptions { SasTokenUrl = sasTokenUrl }));
        services.AddWoolNetworking();
        services.AddSingleton<UploadNameClock>();
        services.AddTransient<IUploadService, UploadService>();
        services.AddTransient<IBlobStorageService, BlobStorageService>();
        services.AddSingleton<BlobService>();
        // Only the local-mode test registers a file dialog.
        if (dialog is not null)
        {
            services.AddSingleton(dialog);
        }
        return services.BuildServiceProvider();
    }

    private string SasTokenUrl => $"{StandInHost.BaseAddress(_azurite.Credentials)}api/sas";

    private static string ReviewedScan(string module = "VMware")
    {
        // "20260101_" is 9 characters and the GUID adds 32 hex digits, so [..40] keeps only 31 of
        // those digits and cuts off the module and "_Lic". The module therefore appears only as
        // the parent folder's name.
        string folder = Path.Combine(ApplicationPaths.ReviewedPath, module, $"20260101_{Guid.NewGuid():N}_{module}_Lic"[..40]);
        Directory.CreateDirectory(Path.Combine(folder, "P"));
        File.WriteAllText(Path.Combine(folder, "hosts.json"), "{\"hosts\":[\"esx01\",\"esx02\"]}");
        // The P subfolder and the 5000-character file give the package a nested, non-trivial
        // entry.
        File.WriteAllText(Path.Combine(folder, "P", "perf.xml"), "<perf>" + new string('x', 5000) + "</perf>");
        return folder;
    }

    private static void AssertWoolPackage(Stream wool, string tenant)
    {
        using var archive = new ZipArchive(wool, ZipArchiveMode.Read);
        // Order() sorts the names, so the zip's entry order does not matter, but the set must be
        // exactly these four.
        Assert.Equal(["data.zip", "tenant.txt", "wool.bin", "wool.key"], archive.Entries.Select(e => e.FullName).Order());
        using (var reader = new StreamReader(archive.GetEntry("tenant.txt")!.Open()))
            Assert.Equal(tenant, reader.ReadToEnd());
        Assert.Equal(512, archive.GetEntry("wool.key")!.Length);
        Assert.Equal(16, archive.GetEntry("wool.bin")!.Length);
        long data = archive.GetEntry("data.zip")!.Length;
        // data.zip must be non-empty and a whole multiple of 16 bytes long.
        Assert.True(data > 0 && data % 16 == 0);
    }

    [Fact]
    public async Task UploadPutsTheEncryptedPackageIntoBlobStorage()
    {
        using var services = Services(SasTokenUrl);
        var result = await services.GetRequiredService<IUploadService>()
            .UploadAsync(ReviewedScan(), "Contoso", Key, "tenant-42", isLocal: false);

        Assert.True(result.Success, result.Message);
        // Blob name: 8 digits, underscore, 6 digits, then VMWR for a VMware scan, with the
        // customer name somewhere before .wool.
        Assert.Matches(@"^\d{8}_\d{6}_VMWR_.*Contoso.*\.wool$", result.BlobName);
        var blob = _azurite.Container.GetBlobClient(result.BlobName);
        using var content = new MemoryStream();
        await blob.DownloadToAsync(content);
        // DownloadToAsync leaves the position at the end, so the stream is rewound before the zip
        // reads it.
        content.Position = 0;
        AssertWoolPackage(content, "tenant-42");
    }

    [Fact]
    public async Task ANetworkFileAssessmentScanGetsItsOwnProductCode()
    {
        using var services = Services(SasTokenUrl);
        var result = await services.GetRequiredService<IUploadService>()
            .UploadAsync(ReviewedScan("NetworkFileAssessment"), "Contoso", Key, "tenant-42", isLocal: false);

        Assert.True(result.Success, result.Message);
        Assert.Matches(@"^\d{8}_\d{6}_SMBF_", result.BlobName);
    }

    [Fact]
    public async Task AMalformedKeyIsRejectedAndPutsNoBlob()
    {
        using var services = Services(SasTokenUrl);
        var result = await services.GetRequiredService<IUploadService>()
            .UploadAsync(ReviewedScan(), "Fabrikam", "NOT-A-KEY", "tenant-42", isLocal: false);

        Assert.False(result.Success);
        Assert.Equal(UploadFailureKind.LicenseRejected, result.FailureKind);
        // The container is shared with the other tests in this class. Only this test uses
        // "Fabrikam", so any blob name containing it could only have come from here.
        await foreach (var blob in _azurite.Container.GetBlobsAsync())
        {
            Assert.DoesNotContain("Fabrikam", blob.Name);
        }
    }

    [Fact]
    public async Task LocalModeWritesTheSamePackageWhereTheDialogSays()
    {
        string target = Path.Combine(TestDataRoot.NewFolder("local"), "saved.wool");
        using var services = Services(SasTokenUrl, new SaveDialog(target));
        var result = await services.GetRequiredService<IUploadService>()
            .UploadAsync(ReviewedScan(), "Contoso", Key, "tenant-7", isLocal: true);

        Assert.True(result.Success, result.Message);
        using var file = File.OpenRead(target);
        AssertWoolPackage(file, "tenant-7");
    }

    [Fact]
    public async Task StorageThatDoesNotAnswerEndsInTheNetworkFailure()
    {
        // A port from FreePort with nothing on it, so the storage endpoint this credential host
        // signs for refuses connections.
        var down = new UploadCredentialService { BlobEndpoint = new Uri($"http://127.0.0.1:{AzuriteFixture.FreePort()}/devstoreaccount1") };
        // A credential host of this test's own, disposed when the test ends; the fixture's host
        // stays untouched.
        await using var credentials = await StandInHost.StartAsync(down, 0);
        using var services = Services($"{StandInHost.BaseAddress(credentials)}api/sas");

        var result = await services.GetRequiredService<IUploadService>()
            .UploadAsync(ReviewedScan(), "Contoso", Key, "tenant-42", isLocal: false);

        Assert.False(result.Success);
        Assert.Equal(UploadFailureKind.RemotePathFailure, result.FailureKind);
    }
}
