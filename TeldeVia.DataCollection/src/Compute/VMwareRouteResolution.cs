using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Serilog;
using Serilog.Context;
using TeldeVia.Core.Networking;

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// How a single vCenter call is routed: whether it goes via a proxy, which proxy, whether the proxy was
/// bypassed, and how the route was looked up and how long that took.
/// </summary>
internal sealed record VMwareRoute(
    bool ViaProxy, Uri? Proxy, bool Bypassed, string Lookup, long LookupMs)
{
    /// <summary>
    /// Shared instance for calls that use no proxy and no lookup; being a record it cannot be
    /// changed, only copied with "with".
    /// </summary>
    internal static VMwareRoute Direct { get; } = new VMwareRoute(false, null, false, "none", 0L);
}

/// <summary>
/// Outcome of one port probe: the port, its role, the resulting state and the elapsed time, if any.
/// </summary>
internal sealed record VMwarePortProbe(
    int Port, string Role, string State, long? Ms);

/// <summary>
/// TLS certificate identity facts: subject, whether it is self-signed, its validity window and whether
/// the name matches.
/// </summary>
internal sealed record VMwareCertificateFacts(
    string Subject, bool SelfSigned, DateTime NotBeforeUtc, DateTime NotAfterUtc, bool NameMatches);
