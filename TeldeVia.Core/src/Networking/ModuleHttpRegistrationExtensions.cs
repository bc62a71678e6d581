using System.Net.Http;

namespace TeldeVia.Core.Networking;

/// <summary>Per-request settings that module HTTP clients honour.</summary>
public static class ModuleHttpRegistrationExtensions
{
    /// <summary>
    /// Set to true on a request that must reach the server at most once (a sign-in or sign-out):
    /// the module pipeline's retry leaves it alone.
    /// </summary>
    public static readonly HttpRequestOptionsKey<bool> SendOnceRequestOption = new("SendOnce");

    /// <summary>How long a caller waits for the status line of a reply before giving up.</summary>
    public static readonly TimeSpan StatusWaitTimeout = TimeSpan.FromSeconds(60);

    internal static bool IsSendOnce(HttpRequestMessage? request) =>
        request is not null && request.Options.TryGetValue(SendOnceRequestOption, out var once) && once;
}
