/*
 * Creates SocketsHttpHandler instances that share connect-timeout, pooled-lifetime and
 * decompression settings and differ in how server certificates are checked. Build and
 * BuildWithScope both go through BuildInternal. It pulls an IBadSslPolicy and IConfiguration from
 * the service provider, then combines strictTls, the global and per-scope AllowInsecure flags and
 * the policy to pick a validation callback and a revocation mode. BuildInsecure uses neither the
 * service provider nor configuration.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Helpers.Networking;

namespace TeldeVia.Core.Networking;

internal static class HttpHandlerFactory
{
    /// <summary>
    /// Null arguments fall back to the SmartSockets defaults, so callers pass only the values they
    /// want to override.
    /// </summary>
    private static SocketsHttpHandler CreateBaseHandler(TimeSpan? connectTimeout, TimeSpan? poolLifetime)
    {
        return new SocketsHttpHandler
        {
            ConnectTimeout = connectTimeout ?? SmartSockets.DefaultConnectTimeout,
            PooledConnectionLifetime = poolLifetime ?? SmartSockets.DefaultPooledLifetime,
            AutomaticDecompression = DecompressionMethods.All
        };
    }

    private static SocketsHttpHandler CreateInsecureHandler(TimeSpan? connectTimeout = null, TimeSpan? poolLifetime = null)
    {
        var httpHandler = CreateBaseHandler(connectTimeout, poolLifetime);
        httpHandler.SslOptions = new SslClientAuthenticationOptions
        {
            // Accept all TLS certificates
            RemoteCertificateValidationCallback = (_, _, _, _) => true,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        };
        return httpHandler;
    }

    public static SocketsHttpHandler BuildWithScope(IServiceProvider sp, string policyScope, bool strictTls = false, TimeSpan? connectTimeout = null, TimeSpan? poolLifetime = null)
    {
        return BuildInternal(sp, strictTls, policyScope, connectTimeout, poolLifetime);
    }


    /// <summary>
    /// policy.AllowInsecure is read again on every handshake, but allowInsecureFromConfig is the
    /// value captured when the handler was built, so a configuration change only reaches handlers
    /// built afterwards.
    /// </summary>
    private static RemoteCertificateValidationCallback DynamicValidation(IBadSslPolicy policy, bool allowInsecureFromConfig)
        => (sender, cert, chain, errors) =>
            (policy.AllowInsecure || allowInsecureFromConfig)
                ? policy.PermissiveValidation(sender, cert, chain, errors)
                : policy.StrictValidation(sender, cert, chain, errors);

    public static SocketsHttpHandler Build(IServiceProvider sp, bool strictTls = false, TimeSpan? connectTimeout = null, TimeSpan? poolLifetime = null)
    {
        return BuildInternal(sp, strictTls, policyScope: null, connectTimeout, poolLifetime);
    }

    private static SocketsHttpHandler BuildInternal(IServiceProvider sp, bool strictTls,
        string? policyScope, TimeSpan? connectTimeout, TimeSpan? poolLifetime)
    {
        var httpHandler = CreateBaseHandler(connectTimeout, poolLifetime);
        var policy = sp.GetRequiredService<IBadSslPolicy>();
        var configuration = sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        // A null or blank scope skips the per-scope lookup; otherwise scope "Billing" reads
        // "Networking:Billing:AllowInsecure", and a missing key reads as false.
        var allowInsecureFromModuleConfig = !string.IsNullOrWhiteSpace(policyScope)
            && configuration.GetValue<bool>($"Networking:{policyScope}:AllowInsecure");
        var allowInsecureFromConfig = configuration.GetValue<bool>("Networking:AllowInsecure", false) || allowInsecureFromModuleConfig;

        // Revocation is checked online when strictTls is set, or when neither configuration nor
        // policy.AllowInsecure (read once, here) permits insecure use; for example, strictTls
        // false, config false and policy true gives NoCheck together with the permissive callback.
        httpHandler.SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = strictTls
                ? policy.StrictValidation
                : DynamicValidation(policy, allowInsecureFromConfig),
            CertificateRevocationCheckMode = (strictTls || (!allowInsecureFromConfig && !policy.AllowInsecure))
                ? X509RevocationMode.Online
                : X509RevocationMode.NoCheck
        };

        return httpHandler;
    }

    public static SocketsHttpHandler BuildInsecure(TimeSpan? connectTimeout = null, TimeSpan? poolLifetime = null)
    {
        return CreateInsecureHandler(connectTimeout, poolLifetime);
    }
}
