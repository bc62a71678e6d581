using System.Security.Authentication;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Registration markers for modules that opt into a direct route and/or TLS-version variants.
/// <see cref="ModuleHttpClientResolver"/> reads them back to answer
/// <see cref="IModuleHttpClientResolver.UseDirectRoute"/> and <see cref="IModuleHttpClientResolver.GetForTlsVersion"/>.
/// </summary>
internal sealed record ModuleTlsVariantRegistration(string ModuleName)
{
    /// <summary>
    /// Only these two protocols get pinned variants. GetForTlsVersion returns null for any other,
    /// and AddModuleHttpHandlers configures exactly these.
    /// </summary>
    internal static readonly SslProtocols[] Protocols = { SslProtocols.Tls12, SslProtocols.Tls13 };
}

internal sealed record ModuleDirectRouteRegistration(string ModuleName);
