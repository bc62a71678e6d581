/*
 * Builds a case-insensitive map from each authenticator's Module name. When several share a name
 * in any casing, only the first one enumerated is kept. A null sequence gives an empty map. Get
 * returns null for blank names and for unknown modules.
 */
namespace TeldeVia.Core.Auth;

/// <summary>Resolves authenticators by module name, case-insensitively.</summary>
public sealed class DefaultAuthenticatorResolver : IAuthenticatorResolver
{
    private readonly IReadOnlyDictionary<string, IAuthenticator> _map;

    public DefaultAuthenticatorResolver(IEnumerable<IAuthenticator> authenticators)
    {
        _map = (authenticators ?? Array.Empty<IAuthenticator>())
            .GroupBy(a => a.Module, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    public IAuthenticator? Get(string? moduleName)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
        {
            return null;
        }

        return _map.TryGetValue(moduleName, out var authenticator) ? authenticator : null;
    }
}
