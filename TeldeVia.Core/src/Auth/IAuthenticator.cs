namespace TeldeVia.Core.Auth;

/// <summary>
/// Per-module credential handler.
/// </summary>
public interface IAuthenticator
{
    /// <summary>
    /// This name is the resolver's key and is compared case-insensitively, so it must be unique per
    /// module apart from case.
    /// </summary>
    string Module { get; }

    Task<AuthOutcome> AuthenticateAsync(
        AuthInput input, CancellationToken ct = default);
}
