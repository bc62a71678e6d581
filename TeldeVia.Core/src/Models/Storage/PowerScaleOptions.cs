namespace TeldeVia.Core.Models.Storage;

/// <summary>
/// One PowerScale collection run as DellPowerScaleViewModel starts it, in the order it passes the
/// values.
/// </summary>
public sealed record PowerScaleOptions(
    string Hostname,
    string Username,
    string Password,
    string WorkingDir,
    string FinalDir,
    string Site,
    string Project,
    string LicenseKey,
    string ScanName,
    bool MoveOnSuccess,
    bool LatestApiOnly,
    int? PinnedApiVersion,
    bool OnlyPerformance,
    bool IncludePerformance,
    bool EnableFSASSH,
    bool IncludeNodeStats,
    bool IncludeTopClients,
    bool IsRealtime,
    int ScanDurationHours,
    int IntervalMinutes,
    bool IncludeProtocolStats,
    bool IncludeClientStats,
    int PerformanceTimeoutSeconds,
    bool IncludeDriveStats,
    bool IncludeHeatStats,
    string? SshTargetNode)
{
    /// <summary>Leaves the password and licence key out of logs.</summary>
    public override string ToString() =>
        $"PowerScaleOptions {{ Hostname = {Hostname}, Username = {Username}, OnlyPerformance = {OnlyPerformance}, IsRealtime = {IsRealtime} }}";
}
