using System.Net.Http;

namespace TeldeVia.Core.Networking;

/// <summary>What a request tells the module clients registered by AddModuleHttp.</summary>
public static class ModuleHttpRegistrationExtensions
{
    /// <summary>
    /// Set to true on a request whose sender does its own retries (or that must not be repeated,
    /// such as a sign-in): the module pipeline then sends it once.
    /// </summary>
    public static readonly HttpRequestOptionsKey<bool> SendOnceRequestOption = new("TeldeVia.SendOnce");
}
