/*
 * Runs the VMware collector against VCenterStandIn, which xUnit starts for each test through
 * IAsyncLifetime on a port the operating system picks. InitializeAsync builds the program's VMware
 * registrations, and ScanAsync prepares the scan folders and calls VMware.ScanCluster the way the
 * view model does, recording the reported stages. The tests check the written XML and JSON files,
 * the calls the host recorded, and the messages built by VMware.BuildCustomerScanMessage. Some
 * tests change host timing or settings on the VMware instance before the scan, and the last two
 * call static helpers without a scan.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;
using TeldeVia.DataCollection.Compute;
using TeldeVia.StandIns;

namespace TeldeVia.Tests;

/// <summary>VMwareViewModel -> VMware.ScanCluster -> vCenter (the stand-in).</summary>
public sealed class VMwareTests : IAsyncLifetime
{
    /// <summary>
    /// A new instance is made for each test, so its recorded Calls and SessionIdleTimeout start
    /// fresh every time.
    /// </summary>
    private readonly VCenterStandIn _vcenter = new();
    private WebApplication? _app;
    private ServiceProvider? _services;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port, which Port reads back from the
        // running app.
        _app = await StandInHost.StartAsync(_vcenter, 0);
        // The registrations the program makes for this job (003 ServicesExtensions).
        _services = CollectorServices.Build("Vmware", services =>
        {
            services.ConfigureVMwareHttpClients();
            services.AddSingleton<IAuthenticator, VMwareAuthenticator>();
            services.AddTransient<VMware>();
        });
    }

    /// <summary>
    /// The services are disposed before the app, and each is checked for null in case
    /// InitializeAsync failed partway.
    /// </summary>
    public async Task DisposeAsync()
    {
        if (_services is not null)
        {
            await _services.DisposeAsync();
        }
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }

    private string Port => StandInHost.BaseAddress(_app!).Port.ToString();

    /// <summary>Runs a scan the way VMwareViewModel.PerformScan does.</summary>
    private async Task<(ScanResult Result, ScanPathInfo Paths, List<ScanStage> Stages)> ScanAsync(string site, int scanIndex, string password = VCenterStandIn.Password,
        int hours = 0, Action<VMware>? configure = null)
    {
        var manager = _services!.GetRequiredService<ScanDirectoryManager>();
        var scanDate = DateTimeOffset.UtcNow;
        // The same timestamp names the scan folders and is passed to ScanCluster, so the two
        // agree.
        var timestamp = scanDate.ToString("yyyyMMdd_HHmmss");
        var paths = manager.PrepareScanPaths(ApplicationPaths.CollectBasePath, timestamp, "VMware", null!, site, "Project");
        // The result starts with the scan name taken from the insights folder and an empty
        // DirectoryPath for ScanCluster to fill in.
        var result = new ScanResult { ScanName = Path.GetFileName(paths.DataInsightsPath), DirectoryPath = string.Empty, Site = site, Project = "Project", ScanDate = scanDate };
        var stages = new List<ScanStage>();
        using var scope = _services.CreateScope();
        var vmware = scope.ServiceProvider.GetRequiredService<VMware>();
        // Runs before ScanCluster, so settings such as RealTimePassInterval are already in place
        // when the scan starts.
        configure?.Invoke(vmware);
        result = await vmware.ScanCluster(result, "127.0.0.1", Port, VCenterStandIn.UserName, password, paths.DataCollectionPath, timestamp,
            new RecordingProgress(stages), scanIndex: scanIndex, scanDurationHours: hours, scanThreads: 0);
        return (result, paths, stages);
    }

    [Fact]
    public async Task BasicScanCollectsTheInventoryAndPerformanceIntoCollected()
    {
        var (result, paths, stages) = await ScanAsync("Basic", scanIndex: 1);

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.Equal(paths.DataInsightsPath, result.DirectoryPath);
        Assert.StartsWith(Path.Combine(ApplicationPaths.CollectedPath, "VMware"), result.DirectoryPath);
        Assert.False(Directory.Exists(paths.DataCollectionPath));
        Assert.Contains(ScanStage.Authenticated, stages);
        Assert.Equal(VMware.CustomerScanCompleteMessage, VMware.BuildCustomerScanMessage(result));
        // Applies the helper's own checks to the finished Collected folder.
        ScanPathHelper.ValidateVmwarePayload(result.DirectoryPath!);

        var directory = result.DirectoryPath!;
        var hostList = File.ReadAllText(Path.Combine(directory, "HostList.xml"));
        Assert.All(VCenterStandIn.HostNames, host => Assert.Contains(host, hostList));
        // Three machines come back two to a page: the second page is followed and saved.
        var vmList = File.ReadAllText(Path.Combine(directory, "VMList.xml")) + File.ReadAllText(Path.Combine(directory, "VMList_2.xml"));
        Assert.All(VCenterStandIn.VmNames, vm => Assert.Contains(vm, vmList));

        var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
        // No file in any subfolder may hold either license key in full; License.xml keeps only the
        // last group of the key visible.
        Assert.All(files, file => Assert.DoesNotContain(VCenterStandIn.LicenseKeys[0], File.ReadAllText(file)));
        Assert.All(files, file => Assert.DoesNotContain(VCenterStandIn.LicenseKeys[1], File.ReadAllText(file)));
        Assert.Contains("*****-*****-*****-*****-LM12N", File.ReadAllText(Path.Combine(directory, "License.xml")));

        // Performance files are named by object type, object id and interval in seconds, such as
        // 300 or 86400.
        Assert.True(File.Exists(Path.Combine(directory, "P", "HostSystem_host-9_300.xml")));
        Assert.True(File.Exists(Path.Combine(directory, "P", "Datastore_datastore-11_86400.xml")));
        Assert.True(File.Exists(Path.Combine(directory, VMware.InventoryFilename)));
        Assert.True(File.Exists(Path.Combine(directory, "PerformanceInterval.json")));
        // A successful scan ends its session with Logout as the last call the host sees.
        Assert.Equal("Logout", _vcenter.Calls.Last());
    }

    [Fact]
    public async Task RealTimeScanRepeatsTheTwentySecondPassWithEssentialCountersOnly()
    {
        // A one-hour real-time scan with 200 ms between passes gives repeat passes without waiting
        // for real time.
        var (result, _, _) = await ScanAsync("RealTime", scanIndex: 2, hours: 1,
            configure: vmware => vmware.RealTimePassInterval = TimeSpan.FromMilliseconds(200));

        Assert.True(result.IsSuccessful, result.ScanMessage);
        var performance = Path.Combine(result.DirectoryPath!, "P");
        var first = File.ReadAllText(Path.Combine(performance, "HostSystem_host-9_20.xml"));
        // The "_i1" suffix marks the first repeat pass of the 20-second interval.
        var repeat = File.ReadAllText(Path.Combine(performance, "VirtualMachine_vm-21_20_i1.xml"));
        // At 20 seconds only the essential counters are read (cpu.usage, key 2; not mem.usage, key 24);
        // the historical intervals keep every counter their level stores.
        Assert.Contains("<counterId>2</counterId>", first);
        Assert.DoesNotContain("<counterId>24</counterId>", first);
        Assert.DoesNotContain("<counterId>24</counterId>", repeat);
        Assert.Contains("<counterId>24</counterId>", File.ReadAllText(Path.Combine(performance, "HostSystem_host-9_300.xml")));
        // Historical intervals are read once; only the 20-second pass is repeated.
        Assert.False(File.Exists(Path.Combine(performance, "HostSystem_host-9_300_i1.xml")));

        using var intervals = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.DirectoryPath!, "PerformanceInterval.json")));
        var realTime = intervals.RootElement.GetProperty("HostSystem").EnumerateArray().Single(entry => entry.GetProperty("interval").GetInt32() == 20);
        // 180 samples of 20 seconds cover 3600 seconds, one hour.
        Assert.Equal(180, realTime.GetProperty("max_samples").GetInt32());
    }

    [Fact]
    public async Task AnExpiredSessionIsRenewedOnceAndTheScanCarriesOn()
    {
        // The session idles out while the Real-Time scan waits for its second pass.
        _vcenter.SessionIdleTimeout = TimeSpan.FromSeconds(2);
        // A 2.5-second pass interval exceeds the 2-second idle timeout, so the session has expired
        // by the second pass.
        var (result, _, _) = await ScanAsync("Renewed", scanIndex: 2, hours: 1,
            configure: vmware => vmware.RealTimePassInterval = TimeSpan.FromSeconds(2.5));

        Assert.True(result.IsSuccessful, result.ScanMessage);
        Assert.Equal(VMware.CustomerScanCompleteMessage, VMware.BuildCustomerScanMessage(result));
        // Exactly two logins show that the session was renewed once.
        Assert.Equal(2, _vcenter.Calls.Count(call => call == "Login"));
        Assert.True(File.Exists(Path.Combine(result.DirectoryPath!, "P", "HostSystem_host-9_20_i1.xml")));
    }

    [Fact]
    public async Task WrongPasswordEndsInTheSignInRefusalBeforeAnyFolderExists()
    {
        // The refusal is thrown as VMwareSignInException, not returned as an unsuccessful
        // ScanResult.
        var error = await Assert.ThrowsAsync<VMwareSignInException>(() => ScanAsync("WrongPassword", scanIndex: 1, password: "not-the-password"));

        Assert.StartsWith("vCenter refused the user name or password.", error.Message);
        Assert.True(error.ClearPassword);
        Assert.Equal("sign_in_rejected", error.Code);
        var collect = Path.Combine(ApplicationPaths.CollectBasePath, "VMware");
        // The guard gives an empty array when the VMware collect folder was never created.
        Assert.Empty(Directory.Exists(collect) ? Directory.GetDirectories(collect, "*WrongPassword*") : []);
        // No Logout is sent, since no session was ever opened.
        Assert.DoesNotContain("Logout", _vcenter.Calls);
    }

    [Fact]
    public async Task NoAnswerAtTheAddressEndsInTheConnectionMessageAndEvidence()
    {
        // The port is read while the app is running, because Port asks the running app for its
        // address.
        var port = Port;
        await _app!.StopAsync();
        var manager = _services!.GetRequiredService<ScanDirectoryManager>();
        var paths = manager.PrepareScanPaths(ApplicationPaths.CollectBasePath, DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss"), "VMware", null!, "Unreachable", "Project");
        using var scope = _services.CreateScope();
        var vmware = scope.ServiceProvider.GetRequiredService<VMware>();
        // Caps the connectivity check at two seconds so the test does not wait out the normal
        // budget.
        vmware.ConnectivityCheckBudgetForTesting = TimeSpan.FromSeconds(2);

        var result = await vmware.ScanCluster(new ScanResult(), "127.0.0.1", port, VCenterStandIn.UserName, VCenterStandIn.Password,
            paths.DataCollectionPath, "20240101_000000", new RecordingProgress([]), scanIndex: 0);

        Assert.False(result.IsSuccessful);
        Assert.StartsWith("Could not connect to 127.0.0.1 on port " + port, result.ScanMessage);
        // For a failed scan, the customer message is the scan message unchanged.
        Assert.Equal(result.ScanMessage, VMware.BuildCustomerScanMessage(result));
        Assert.True(File.Exists(Path.Combine(paths.DataCollectionPath, VMware.ConnectivitySummaryFileName)));
    }

    [Fact]
    public void CustomerMessageNamesAnExpiredSessionAndPassesFailuresThrough()
    {
        var expired = new ScanResult { IsSuccessful = true, ScanMessage = "VMware scan completed with partial results; see collection warning. VMware vSphere collection stopped after authentication expired; the data read before then was saved." };
        // A successful scan whose message reports expired authentication gets the session-expired
        // note after the complete message.
        Assert.Equal(VMware.CustomerScanCompleteMessage + " " + VMware.CustomerSessionExpiredNote, VMware.BuildCustomerScanMessage(expired));

        var failed = new ScanResult { IsSuccessful = false, ScanMessage = "VMware scan failed. No VMware data was collected; see scan details for more information." };
        Assert.Equal(failed.ScanMessage, VMware.BuildCustomerScanMessage(failed));
    }

    [Fact]
    public void AnUndeclaredWsuHeaderIsStrippedBeforeTheEnvelopeIsRead()
    {
        // The wsu prefix is never declared, so XDocument.Parse would reject this envelope unless
        // the header is removed first.
        var soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header>"
            + "<wsu:Timestamp>2026-12-17T00:00:00Z</wsu:Timestamp></soapenv:Header><soapenv:Body><Found/></soapenv:Body></soapenv:Envelope>";
        var envelope = System.Xml.Linq.XDocument.Parse(XmlHelper.StripWsuHeaders(soap));
        Assert.DoesNotContain("Timestamp", envelope.ToString());
        Assert.Contains("Found", envelope.ToString());
    }

    private sealed class RecordingProgress(List<ScanStage> stages) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value)
        {
            // The lock stops concurrent Report calls from corrupting the list.
            lock (stages)
                stages.Add(value.Stage);
        }
    }
}
