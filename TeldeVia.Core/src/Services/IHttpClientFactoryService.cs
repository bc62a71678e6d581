using TeldeVia.Core.Models.Keygen;
namespace TeldeVia.Core.Services;

/// <summary>Service interface for creating and managing HTTP client instances.</summary>
public interface IHttpClientFactoryService
{
    /// <param name="name">The client name to create.</param>
    /// <returns>A configured <see cref="HttpClient"/> instance.</returns>
    HttpClient CreateClient(string name);

    /// <param name="timeoutMs">Request timeout in milliseconds.</param>
    /// <param name="allowInvalidCerts">
    /// When <c>true</c>, outbound TLS validation is disabled for this client.
    /// </param>
    /// <returns>A new, uncached <see cref="HttpClient"/>.</returns>
    HttpClient CreateUniqueClient(int timeoutMs, bool allowInvalidCerts);
}
