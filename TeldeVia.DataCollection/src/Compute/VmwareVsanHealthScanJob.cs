/*
 * Declares three immutable positional records with value-based equality that carry scan results
 * (failures, health findings and expected gaps), each keyed by a cluster name; they hold no
 * behaviour and share no state.
 */
namespace TeldeVia.DataCollection.Compute;

internal sealed record VmwareVsanFailure(
    string Cluster,
    string Entity,
    string Operation,
    string FaultType,
    string Discriminator,
    int HttpStatus,
    string Message,
    string SoapAction,
    string VsanVersion,
    string FirstStartTime,
    string FirstEndTime,
    string LastStartTime,
    string LastEndTime,
    string SanitizedFaultXml,
    bool PmemNotMonitored,
    int Attempts,
    int SkippedWindows)
{
    /// <summary>
    /// This property sits outside the positional parameters, so constructors and deconstruction
    /// skip it; it defaults to empty, is set through an object initializer or a with-expression,
    /// and still takes part in equality.
    /// </summary>
    internal string InvalidProperty { get; init; } = "";
}

internal sealed record VmwareVsanHealthFinding(
    string Cluster,
    string GroupId,
    string GroupHealth,
    string TestId,
    string Health,
    int ListedHosts);

internal sealed record VmwareVsanExpectedGap(
    string Cluster,
    string Family,
    string FaultType,
    string Discriminator,
    int HttpStatus,
    string FirstStartTime,
    string FirstEndTime,
    int Attempts,
    int SkippedWindows);
