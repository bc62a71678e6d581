/*
 * None is zero, so a default-initialised value reads as no failure at all.
 */
namespace TeldeVia.Core.Models.Upload;

/// <summary>Classifies why an upload failed.</summary>
public enum UploadFailureKind
{
    None,
    CanceledByUser,
    CredentialUnavailable,
    RemotePathFailure,
    ServiceUnavailable,
    Unexpected,
    InvalidPayload,
    LicenseRejected,
    TransferOutcomeUnknown
}
