namespace TeldeVia.Core.Networking;

/// <summary>Request options read by the module HTTP pipelines.</summary>
public static class ModuleHttpRegistrationExtensions
{
    /// <summary>Set to true on a request that must be sent once: the pipeline's retry leaves it alone.</summary>
    public static readonly HttpRequestOptionsKey<bool> SendOnceRequestOption = new("TeldeVia.SendOnce");
}
