/*
 * Enums for the licensing model: heartbeat state, kinds of remote failure, key signing scheme,
 * license status and validation result codes. None has explicit values, so members number from
 * zero in declared order, and inserting a member renumbers every later one wherever integers are
 * stored. The SchemeCode member carries a JsonPropertyName equal to its own name.
 */
using System.Text.Json.Serialization;

namespace TeldeVia.Core.Models.Keygen;

/// <summary>Enumerated heartbeat status.</summary>
public enum HeartbeatStatusCode
{
    NotStarted,
    Alive,
    Dead,
    Resurrected
}

/// <summary>Classifies failures reaching the remote licensing service.</summary>
public enum LicenseRemoteFailureKind
{
    Offline,
    ServiceUnavailable,
    EndpointBlocked,
    UnknownRemoteFailure
}

/// <summary>License key signing scheme.</summary>
public enum SchemeCode
{
    [JsonPropertyName("ED25519_SIGN")]
    ED25519_SIGN
}

/// <summary>License status.</summary>
public enum StatusCode
{
    Valid,
    /// <summary>
    /// Not_Found keeps its mixed case and underscore, so its text differs from
    /// ValidationCode.NOT_FOUND.
    /// </summary>
    Not_Found,
    Suspended,
    Overdue,
    Expired
}

/// <summary>License validation result codes.</summary>
public enum ValidationCode
{
    /// <summary>
    /// VALID is 0 and the numbering counts upward, so NOT_FOUND is 1 and SERVICE_UNAVAILABLE, the
    /// last member, is 26.
    /// </summary>
    VALID,
    NOT_FOUND,
    SUSPENDED,
    EXPIRED,
    OVERDUE,
    NO_MACHINE,
    NO_MACHINES,
    TOO_MANY_MACHINES,
    TOO_MANY_CORES,
    TOO_MANY_PROCESSES,
    FINGERPRINT_SCOPE_REQUIRED,
    FINGERPRINT_SCOPE_MISMATCH,
    FINGERPRINT_SCOPE_EMPTY,
    HEARTBEAT_NOT_STARTED,
    HEARTBEAT_DEAD,
    PRODUCT_SCOPE_REQUIRED,
    PRODUCT_SCOPE_MISMATCH,
    POLICY_SCOPE_REQUIRED,
    POLICY_SCOPE_MISMATCH,
    MACHINE_SCOPE_REQUIRED,
    MACHINE_SCOPE_MISMATCH,
    ENTITLEMENTS_MISSING,
    ENTITLEMENTS_SCOPE_EMPTY,
    MACHINE_LIMIT_EXCEEDED,
    FAILED,
    NO_INTERNET,
    SERVICE_UNAVAILABLE
}
