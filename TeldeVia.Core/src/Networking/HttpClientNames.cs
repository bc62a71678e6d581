namespace TeldeVia.Core.Networking;

/// <summary>
/// Named client constants used across the IHttpClientFactory registrations.
/// Callers that need a pre-configured HttpClient can request it by name via
/// IHttpClientFactory.CreateClient(name) and will receive a pooled, lifetime-managed instance.
/// </summary>
public static class HttpClientNames
{
    /// <summary>Standard default client.</summary>
    public const string Default = "Default";

    /// <summary>Resilient client for connection-critical remote calls.</summary>
    public const string RemoteResilient = "RemoteResilient";

    /// <summary>Blob upload control-plane client.</summary>
    public const string BlobUploadControlPlane = "BlobUploadControlPlane";

    /// <summary>Blob upload data-plane client.</summary>
    public const string BlobUploadDataPlane = "BlobUploadDataPlane";

    /// <summary>Primary license validation client.</summary>
    public const string LicenseValidationPrimary = "LicenseValidationPrimary";

    /// <summary>Fallback license validation client.</summary>
    public const string LicenseValidationFallback = "LicenseValidationFallback";

    /// <summary>Local collector client.</summary>
    public const string LocalCollector = "LocalCollector";
}
