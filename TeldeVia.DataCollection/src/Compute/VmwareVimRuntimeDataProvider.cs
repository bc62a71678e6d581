using System.Security.Cryptography;
using System.Text;
using TeldeVia.Core.Auth;

namespace TeldeVia.DataCollection.Compute;

/// <summary>Where a vSphere sign-in goes: the SOAP endpoint of the host and the account.</summary>
internal static class VmwareVimRuntimeDataProvider
{
    internal const int DefaultPort = 443;

    /// <summary>The /sdk URL of the host, the endpoint kind, the account, and the port used.</summary>
    internal static (string BaseUrl, string Mode, (string Username, string Password) Credentials, int Port) ResolveVcenterTarget(AuthInput input)
    {
        var port = input.Port ?? DefaultPort;
        var baseUrl = new UriBuilder(Uri.UriSchemeHttps, input.Host.Trim(), port, "sdk").Uri.ToString();
        return (baseUrl, "sdk", (input.Username ?? string.Empty, input.Password ?? string.Empty), port);
    }
}

internal static class VmwareFingerprintExtensions
{
    /// <summary>A short stable hash of a value, so log lines can be matched without the value.</summary>
    internal static string GetFingerprint(this string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)))[..12].ToLowerInvariant();
}
