/*
 * Turns environment variables into on/off switches for VMware diagnostic probes, with a record for
 * one probe's measured result. A master variable set to an off word disables every probe.
 * Otherwise each probe stays on unless its own variable reads as off, so unset variables leave
 * probes enabled.
 */
namespace TeldeVia.DataCollection.Compute;

internal sealed record VmwareDiagnosticProbeOptions(
    bool EnvironmentSnapshot,
    bool WsSecurityObservation,
    bool HeaderlessCanary,
    bool VsanWindowProbe,
    bool VsanCoverage,
    bool AccountAccess = false)
{
    internal const string AllEnvironmentVariable = "TELDEVIA_VMWARE_DIAGNOSTIC_PROBES";
    internal const string EnvironmentSnapshotVariable = "TELDEVIA_VMWARE_PROBE_ENVIRONMENT";
    internal const string WsSecurityObservationVariable = "TELDEVIA_VMWARE_PROBE_WSU";
    internal const string HeaderlessCanaryVariable = "TELDEVIA_VMWARE_PROBE_HEADERLESS_CANARY";
    internal const string VsanWindowProbeVariable = "TELDEVIA_VMWARE_PROBE_VSAN_WINDOW";
    internal const string VsanCoverageVariable = "TELDEVIA_VMWARE_PROBE_VSAN_COVERAGE";
    internal const string AccountAccessVariable = "TELDEVIA_VMWARE_PROBE_ACCOUNT_ACCESS";

    /// <summary>
    /// Returned when the master variable is off or when reading any variable throws.
    /// </summary>
    internal static VmwareDiagnosticProbeOptions Disabled { get; } = new(
        false,
        false,
        false,
        false,
        false,
        false);

    internal static VmwareDiagnosticProbeOptions FromEnvironment(Func<string, string?>? read = null)
    {
        // Callers may pass their own lookup in place of the process environment.
        read ??= Environment.GetEnvironmentVariable;

        try
        {
            // The master check runs first, so per-probe variables are never read once it is off.
            if (IsOff(read(AllEnvironmentVariable)))
            {
                return Disabled;
            }

            return new VmwareDiagnosticProbeOptions(
                !IsOff(read(EnvironmentSnapshotVariable)),
                !IsOff(read(WsSecurityObservationVariable)),
                !IsOff(read(HeaderlessCanaryVariable)),
                !IsOff(read(VsanWindowProbeVariable)),
                !IsOff(read(VsanCoverageVariable)),
                !IsOff(read(AccountAccessVariable)));
        }
        catch
        {
            // Any exception during lookup turns every probe off rather than propagating.
            return Disabled;
        }
    }

    /// <summary>
    /// Only "0", "false", "off" and "no" count, after trimming and ignoring case, so " OFF " is off
    /// while null, "" or "1" are not.
    /// </summary>
    private static bool IsOff(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "0" or "false" or "off" or "no";
    }
}

internal sealed record VmwareProbeResult(
    string Outcome,
    int? HttpStatus,
    string FaultType,
    double ElapsedMs,
    long ResponseBytes,
    bool ContainsWsu,
    string Body);
