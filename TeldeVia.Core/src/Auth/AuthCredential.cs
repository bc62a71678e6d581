namespace TeldeVia.Core.Auth;

/// <summary>
/// A password held for one sign-in. Disposing it clears the held characters, so the credential
/// can be dropped as soon as the sign-in is done.
/// </summary>
public sealed class AuthCredential : IDisposable
{
    private char[]? _secret;

    public AuthCredential(string secret) => _secret = (secret ?? string.Empty).ToCharArray();

    /// <summary>The password; throws once the credential is disposed.</summary>
    public string Secret => new(_secret ?? throw new ObjectDisposedException(nameof(AuthCredential)));

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _secret, null) is { } secret)
        {
            Array.Clear(secret);
        }
    }
}
