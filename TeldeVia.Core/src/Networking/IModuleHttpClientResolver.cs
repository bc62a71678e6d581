using System.Net.Http;
using System.Security.Authentication;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Resolves module-specific HttpClient instances that honour configuration-driven SSL behaviour.
/// </summary>
public interface IModuleHttpClientResolver
{
    /// <summary>
    /// Returns the insecure or secure client depending on configuration.
    /// </summary>
    HttpClient Get(string moduleName);

    /// <summary>
    /// Returns a client configured to enforce strict certificate validation.
    /// </summary>
    HttpClient GetSecure(string moduleName);

    /// <summary>
    /// Returns a client configured for environments that require bypassing chain validation (legacy endpoints).
    /// </summary>
    HttpClient GetInsecure(string moduleName);

    /// <summary>
    /// Overrides the "direct route" for the given module for the duration of the returned scope.
    /// Returns null if the module has not opted into direct routing.
    /// </summary>
    System.IDisposable? UseDirectRoute(string moduleName) => null;

    /// <summary>
    /// Returns the TLS-version-pinned variant of the module's HttpClient (secure or insecure per
    /// effective config), or null if the module was not opted into TLS variants or the protocol is not
    /// one of the module variant registration protocols (TLS 1.2 / 1.3).
    /// </summary>
    HttpClient? GetForTlsVersion(string moduleName, SslProtocols protocol) => null;
}
