/*
 * Immutable records holding VMware data: the service's root references and API type, a session's
 * key and user name, and one step entry with its request, outcome, optional HTTP status and fault
 * type.
 */
namespace TeldeVia.DataCollection.Compute;

internal sealed record VmwareServiceReferences(
    string RootFolderType,
    string RootFolder,
    string SessionManager,
    string AuthorizationManager,
    string PropertyCollector,
    string ApiType);

internal sealed record VmwareSessionIdentity(
    string Key,
    string UserName);

internal sealed record VmwareAccountAccessStep(
    string Step,
    string Request,
    string Outcome,
    int? HttpStatus,
    string? FaultType);
