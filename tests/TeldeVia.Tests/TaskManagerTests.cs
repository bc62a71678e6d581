using Microsoft.Extensions.Logging.Abstractions;
using TeldeVia.Core.Concurrency;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;

namespace TeldeVia.Tests;

/// <summary>The scans list the Task manager shows (IScanManager) and aborting a scan from it.</summary>
public class TaskManagerTests
{
    [Fact]
    public async Task AnAddedScanIsKeptSavedAndReloadedAsFailedInTheNextSession()
    {
        var scan = new ScanTask { Name = "task-manager-kept", Module = "VMware" };
        using (var first = await StartAsync())
        {
            await AddAndWaitForSaveAsync(first, scan);
            Assert.Contains(scan, first.Scans);
            Assert.Equal(1, first.OngoingScansCount);
        }

        using var second = await StartAsync();

        // A scan still running when the program closed comes back ended, as a failure.
        var reloaded = Assert.Single(second.Scans, s => s.Id == scan.Id);
        Assert.Equal(scan.Name, reloaded.Name);
        Assert.True(reloaded.Completed);
        Assert.Equal("Failed", reloaded.Status);
        Assert.Equal(0, second.OngoingScansCount);
    }

    [Fact]
    public async Task AnAbortRequestEndsTheScansTaskAsAborted()
    {
        using var manager = await StartAsync();
        var scan = new ScanTask { Name = "task-manager-abort", Module = "NetApp" };
        await AddAndWaitForSaveAsync(manager, scan);
        var work = Task.Delay(Timeout.Infinite, scan.CancellationTokenSource.Token);

        // What the Task manager row's abort command does.
        scan.RequestAbort();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => work);
        Assert.True(scan.Canceled);
        Assert.True(scan.Completed);
        Assert.Equal("Canceled", scan.Status);
        Assert.Equal(0, manager.OngoingScansCount);
    }

    private static async Task<ScanManager> StartAsync()
    {
        var manager = new ScanManager(NullLogger<ScanManager>.Instance, new NullUIDispatcher());
        await manager.Initialization;
        return manager;
    }

    /// <summary>Adding a scan saves the list, then counts the scan as ongoing.</summary>
    private static async Task AddAndWaitForSaveAsync(ScanManager manager, ScanTask scan)
    {
        var counted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.OngoingScansCountChanged += (_, _) => counted.TrySetResult();
        manager.AddScan(scan);
        await counted.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
