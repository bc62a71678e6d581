using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace TeldeVia.Core.Networking;

internal sealed class ModuleHttpClientResolver : IModuleHttpClientResolver
{
    private readonly IHttpClientFactory _factory;
    private readonly IConfiguration _config;
    private readonly ILogger<ModuleHttpClientResolver> _log;
    private readonly HashSet<string> _directRouteModules;
    private readonly HashSet<string> _tlsVariantModules;
    /// <summary>
    /// Keys ignore case, matching the opt-in sets, so "Foo" and "foo" share one cached flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _useInsecureCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the modules already warned about, so the ForceSecureModules warning is logged once per
    /// module until the next reload.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _forceSecureWarned = new(StringComparer.OrdinalIgnoreCase);

    // Ambient, per-async-flow list of modules currently inside a direct route scope.
    private readonly AsyncLocal<string[]?> _ambientDirectRoute = new();

    public ModuleHttpClientResolver(
        IHttpClientFactory factory,
        IConfiguration config,
        ILogger<ModuleHttpClientResolver> log,
        IEnumerable<ModuleDirectRouteRegistration>? directRoutes = null,
        IEnumerable<ModuleTlsVariantRegistration>? tlsVariants = null)
    {
        // The comparer ignores case, so a registration for "Foo" answers lookups for "foo".
        // Duplicate registrations collapse into one entry.
        _tlsVariantModules = new HashSet<string>(
            (tlsVariants ?? Array.Empty<ModuleTlsVariantRegistration>()).Select(r => r.ModuleName),
            StringComparer.OrdinalIgnoreCase);
        _directRouteModules = new HashSet<string>(
            (directRoutes ?? Array.Empty<ModuleDirectRouteRegistration>()).Select(r => r.ModuleName),
            StringComparer.OrdinalIgnoreCase);
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log ?? throw new ArgumentNullException(nameof(log));

        // Invalidate the effective-insecure cache whenever configuration reloads; otherwise toggles
        // made after first use never apply.
        ChangeToken.OnChange(() => _config.GetReloadToken(), () =>
        {
            _useInsecureCache.Clear();
            // Clearing this too makes the warning appear again after a reload that keeps
            // ForceSecureModules on.
            _forceSecureWarned.Clear();
        });
    }

    public HttpClient Get(string moduleName)
    {
        return Resolve(moduleName, UseInsecure(moduleName));
    }

    private bool UseInsecure(string moduleName)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
            throw new ArgumentException("Module name must be specified", nameof(moduleName));

        // This global switch is read on every call and is never cached. It overrides any
        // per-module UseInsecure, so direct and TLS variants then use the secure base name.
        if (_config.GetValue("Networking:ForceSecureModules", false))
        {
            if (_forceSecureWarned.TryAdd(moduleName, 0))
                _log.LogWarning("ForceSecureModules=true, forcing SECURE client for module {Module}", moduleName);
            return false; // secure
        }

        // This key is used only for the debug log. The cached lookup below builds the same key
        // itself.
        var key = $"Modules:{moduleName}:UseInsecure";

        // GetValue tolerates stringified bools from environment variables ("true").
        var useInsecure = _useInsecureCache.GetOrAdd(moduleName,
            m => _config.GetValue($"Modules:{m}:UseInsecure", false));

        if (_log.IsEnabled(LogLevel.Debug))
            _log.LogDebug("Resolving {Mode} HttpClient for module {Module} (config {Key}={Flag})",
                useInsecure ? "insecure" : "secure", moduleName, key, useInsecure);

        return useInsecure;
    }

    private HttpClient Resolve(string moduleName, bool useInsecure)
    {
        // Inside a UseDirectRoute scope for this module, resolve the original named client
        // (insecure or secure, whichever the caller asked for) and then pick its ":Direct" sibling.
        var ambient = _ambientDirectRoute.Value;
        // Nested scopes append to the array, so a scope for this module at any depth routes to
        // ":Direct". Matching ignores case.
        if (ambient is not null && Array.Exists(ambient, m => string.Equals(m, moduleName, StringComparison.OrdinalIgnoreCase)))
        {
            var baseName = useInsecure ? ModuleHttpClientNames.InsecureName(moduleName) : ModuleHttpClientNames.SecureName(moduleName);
            // This call bypasses GetSecure/GetInsecure, so failures here are not logged or wrapped
            // with the registration hint.
            return _factory.CreateClient(ModuleHttpClientNames.DirectName(baseName));
        }

        return useInsecure ? GetInsecure(moduleName) : GetSecure(moduleName);
    }

    /// <summary>
    /// Returns the TLS-version-pinned variant of the module's HttpClient (secure or insecure per the
    /// module's effective UseInsecure config, matching <see cref="Get"/>), or null if the module was
    /// not opted into TLS variants or the protocol is not one of the registered ones.
    /// </summary>
    public HttpClient? GetForTlsVersion(string moduleName, SslProtocols protocol)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
            throw new ArgumentException("Module name must be specified", nameof(moduleName));
        // Checked before UseInsecure, so a module that has not opted in never fills the cache or
        // triggers the force-secure warning.
        if (!_tlsVariantModules.Contains(moduleName))
            return null;
        if (Array.IndexOf(ModuleTlsVariantRegistration.Protocols, protocol) < 0)
            return null;

        // Uses the same secure/insecure choice as Get, ForceSecureModules included, but ignores
        // any active direct-route scope.
        var baseName = UseInsecure(moduleName) ? ModuleHttpClientNames.InsecureName(moduleName) : ModuleHttpClientNames.SecureName(moduleName);
        return _factory.CreateClient(ModuleHttpClientNames.TlsName(baseName, protocol));
    }

    /// <summary>
    /// Overrides the "direct route" for <paramref name="moduleName"/> for the duration of the returned
    /// scope. While the scope is active, <see cref="Get"/> resolves the module's ":Direct" named client.
    /// Returns null if the module has not opted into direct routing.
    /// </summary>
    public IDisposable? UseDirectRoute(string moduleName)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
            throw new ArgumentException("Module name must be specified", nameof(moduleName));
        if (!_directRouteModules.Contains(moduleName))
            return null;

        // A new array is assigned and the old one is never changed, so flows that captured the
        // previous array keep seeing it.
        var previous = _ambientDirectRoute.Value;
        // AsyncLocal changes made inside an awaited async method do not flow back to its caller.
        // The scope therefore affects only this flow and the flows it starts.
        _ambientDirectRoute.Value = previous is null ? new[] { moduleName } : [.. previous, moduleName];
        // Disposing restores the captured previous array rather than removing moduleName. Scopes
        // must therefore be disposed in reverse order of creation.
        return new DirectRouteScope(this, previous);
    }

    public HttpClient GetSecure(string moduleName)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
            throw new ArgumentException("Module name must be specified", nameof(moduleName));

        var clientName = ModuleHttpClientNames.SecureName(moduleName);
        try
        {
            // Only an InvalidOperationException from CreateClient is caught. It is rethrown with a
            // registration hint and the original as the inner exception.
            return _factory.CreateClient(clientName);
        }
        catch (InvalidOperationException ex)
        {
            _log.LogError(
                ex,
                "Failed to resolve secure HttpClient '{ClientName}'. Ensure AddModuleHttp(\"{Module}\") or AddDefaultModuleHttpClients() was called during startup.",
                clientName,
                moduleName);
            throw new InvalidOperationException(
                $"HttpClient '{clientName}' not registered. Call AddModuleHttp(\"{moduleName}\") or AddDefaultModuleHttpClients() in startup.",
                ex);
        }
    }

    public HttpClient GetInsecure(string moduleName)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
            throw new ArgumentException("Module name must be specified", nameof(moduleName));

        var clientName = ModuleHttpClientNames.InsecureName(moduleName);
        try
        {
            return _factory.CreateClient(clientName);
        }
        catch (InvalidOperationException ex)
        {
            _log.LogError(
                ex,
                "Failed to resolve insecure HttpClient '{ClientName}'. Ensure AddModuleHttp(\"{Module}\") or AddDefaultModuleHttpClients() was called during startup.",
                clientName,
                moduleName);
            throw new InvalidOperationException(
                $"HttpClient '{clientName}' not registered. Call AddModuleHttp(\"{moduleName}\") or AddDefaultModuleHttpClients() in startup.",
                ex);
        }
    }

    /// <summary>
    /// Restores the previously-active direct-route state when disposed. Tracks its own "disposed" flag
    /// so a double dispose does not reset the ambient state again.
    /// </summary>
    private sealed class DirectRouteScope(ModuleHttpClientResolver resolver, string[]? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes a second or concurrent Dispose a no-op, so the ambient value is
            // restored at most once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            // Restoring previous also drops any scope opened later in this flow that has not yet
            // been disposed.
            resolver._ambientDirectRoute.Value = previous;
        }
    }
}
