using System.Security.Authentication;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Provides well-known HttpClient registration names for module-specific clients.
/// </summary>
public static class ModuleHttpClientNames
{
    /// <summary>
    /// Names compose by appending: SecureName("Foo") is "Foo:Secure", DirectName of that is
    /// "Foo:Secure:Direct", and TlsName with Tls13 gives "Foo:Secure:Tls13".
    /// </summary>
    public const string SecureSuffix = ":Secure";
    public const string InsecureSuffix = ":Insecure";
    /// <summary>
    /// The resolver and pipeline code apply Direct and TLS suffixes to an already suffixed secure
    /// or insecure name, not to the bare module name.
    /// </summary>
    public const string DirectSuffix = ":Direct";

    /// <summary>
    /// Returns the canonical named client for the secure variant of the supplied module.
    /// </summary>
    public static string SecureName(string moduleName) => moduleName + SecureSuffix;

    /// <summary>
    /// Returns the canonical named client for the insecure variant of the supplied module.
    /// </summary>
    public static string InsecureName(string moduleName) => moduleName + InsecureSuffix;

    /// <summary>
    /// Appends the canonical suffix for direct routing (IP-restricted vendors).
    /// </summary>
    public static string DirectName(string clientName) => clientName + DirectSuffix;

    /// <summary>
    /// Appends the canonical suffix pinning the negotiated TLS protocol (e.g. ":Tls13").
    /// </summary>
    public static string TlsName(string clientName, SslProtocols protocol) => $"{clientName}:{protocol}";
}
