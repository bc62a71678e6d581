namespace TeldeVia.Core.Auth;

/// <summary>Resolves the IAuthenticator for a module name. Null means "no auth needed".</summary>
public interface IAuthenticatorResolver
{
    /// <summary>
    /// Null means no authenticator is registered for the name, which includes blank names.
    /// </summary>
    IAuthenticator? Get(string? moduleName);
}
