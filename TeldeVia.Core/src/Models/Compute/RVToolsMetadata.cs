/*
 * Holds a summary of one inventory export: the source file name, device labels, counts of virtual
 * machines, hosts, clusters and reader anomalies, and flags for which inventory tabs were present.
 */
namespace TeldeVia.Core.Models.Compute;

public sealed class RVToolsMetadata
{
    public string SourceFilename { get; init; } = string.Empty;
    /// <summary>
    /// The device labels start as fixed text unless an initializer sets them; every property is
    /// init-only, so nothing changes after construction.
    /// </summary>
    public string Device { get; init; } = "VMware vCenter";
    public string DeviceModel { get; init; } = "RVTools Export";
    public string DeviceVersion { get; init; } = "RVTools";
    public string ScanDetails { get; init; } = string.Empty;
    public int VirtualMachineCount { get; init; }
    public int HostCount { get; init; }
    public int ClusterCount { get; init; }
    public int ReaderAnomalyCount { get; init; }
    public bool HasVirtualMachineInventoryTab { get; init; }
    public bool HasHostInventoryTab { get; init; }
    public bool HasClusterInventoryTab { get; init; }
}
