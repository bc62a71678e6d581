using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace TeldeVia.DataCollection.Networking;

/// <summary>
/// One handshake attempt against one stack for <c>check-tls</c>.
/// </summary>
internal sealed record TlsCheckAttempt(
    string Stack,
    string Route,
    string Offered,
    bool Completed,
    string Negotiated,
    string CipherSuite,
    int? HttpStatus,
    string Server,
    string Error,
    long ElapsedMs,
    string NativeCode = null,
    string Alert = null,
    string AlertLevel = null,
    string FirstReplyKind = null,
    string KeyExchangeGroup = null);

/// <summary>
/// What the first authenticated read after the handshake returned.
/// </summary>
internal sealed record TlsFirstReply(string Kind, string Detail);

/// <summary>
/// Compiled TLS settings for a stack, as <c>check-tls</c> reports them.
/// </summary>
internal sealed record TlsMachineSettings(
    string OsVersion,
    IReadOnlyDictionary<string, string> ClientProtocols,
    bool CipherPolicyPresent,
    IReadOnlyList<string> PolicyCipherSuites,
    IReadOnlyList<string> ConfiguredCipherSuites,
    bool? FipsMode,
    IReadOnlyList<string> PolicyEccCurves = null,
    IReadOnlyList<string> ConfiguredEccCurves = null);

/// <summary>
/// Route for check-tls — how the probe reaches its hosts.
/// </summary>
internal sealed record TlsCheckRoute(
    bool ViaProxy,
    string Proxy,
    bool Bypassed,
    string Lookup);

/// <summary>
/// The outcome of a TLS check against one host and port.
/// </summary>
internal sealed class TlsCheckReport
{
    /// <summary>
    /// Host, Port and Failure must be set in every object initializer; the compiler rejects a
    /// report that omits any of them.
    /// </summary>
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string Failure { get; init; }
    /// <summary>
    /// Set when the report is constructed, not when the check finishes, so ElapsedMs rather than
    /// this time measures the run.
    /// </summary>
    public DateTime CheckedUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Empty rather than null when no correlation id is supplied.
    /// </summary>
    public string CorrelationId { get; init; } = string.Empty;
    /// <summary>
    /// Starts as "not-run" with no proxy, so a report that never resolved a route still serialises
    /// a Route object rather than null.
    /// </summary>
    public TlsCheckRoute Route { get; set; } = new(false, null, false, "not-run");
    /// <summary>
    /// Get-only and created empty, so attempts are appended in place, and a report with no attempts
    /// serialises an empty list.
    /// </summary>
    public List<TlsCheckAttempt> Attempts { get; } = [];
    /// <summary>
    /// Defaults to "tls.refused", so a report whose Finding is never set reads as refused;
    /// PinnedProtocol is null for this value.
    /// </summary>
    public string Finding { get; set; } = "tls.refused";
    public TlsFirstReply FirstReply { get; set; }
    public TlsCertificateFacts Certificate { get; set; }
    public TlsMachineSettings Machine { get; set; }
    public string StoppedEarly { get; set; }
    public bool DirectRouteBlocked { get; set; }
    public string CheckError { get; set; }
    public string AcceptedWith { get; set; }
    public string Action { get; set; }
    public long ElapsedMs { get; set; }

    /// <summary>
    /// The protocol version named by a <c>tls.pinned-*</c> Finding, null otherwise.
    /// A property rather than a stored field, because it is fully determined by the
    /// finding's name and so can never disagree with it the way a copy could.
    /// </summary>
    [JsonIgnore]
    public SslProtocols? PinnedProtocol => Finding switch
    {
        "tls.pinned-tls13" => SslProtocols.Tls13,
        "tls.pinned-tls12" => SslProtocols.Tls12,
        _ => null,
    };
}
