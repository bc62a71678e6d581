namespace TeldeVia.Core.Auth;

/// <summary>
/// Normalized input handed to <see cref="IAuthenticator.AuthenticateAsync"/>.
/// </summary>
public sealed record AuthInput(
    string Host,
    int? Port,
    string? Username,
    string? Password,
    IReadOnlyDictionary<string, object?>? Hints = null)
{
    /// <summary>
    /// Input whose password is read from <paramref name="credential"/>; the caller keeps and
    /// disposes the credential. No scopes are used by a password sign-in.
    /// </summary>
    public AuthInput(string host, int? port, string? username, AuthCredential credential,
        IReadOnlyList<string> scopes, IReadOnlyDictionary<string, object?>? hints)
        : this(host, port, username, credential.Secret, hints)
    {
    }
}
