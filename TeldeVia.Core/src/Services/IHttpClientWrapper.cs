namespace TeldeVia.Core.Services;

/// <summary>
/// Provides a wrapper around <see cref="HttpClient"/> for easier testing and abstraction.
/// </summary>
public interface IHttpClientWrapper
{
    /// <summary>
    /// Sends an HTTP GET request to the specified URI and returns the response.
    /// </summary>
    /// <param name="requestUri">The URI to send the GET request to.</param>
    /// <param name="ct">The cancellation token to cancel the operation.</param>
    Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken ct = default);

    /// <summary>
    /// Sends an HTTP POST request to the specified URI with the given content and returns the response.
    /// </summary>
    /// <param name="requestUri">The URI to send the POST request to.</param>
    /// <param name="content">The content to include in the POST request.</param>
    /// <param name="ct">The cancellation token to cancel the operation.</param>
    Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken ct = default);

    /// <summary>
    /// Sends an HTTP PUT request to the specified URI with the given content and returns the response.
    /// </summary>
    /// <param name="requestUri">The URI to send the PUT request to.</param>
    /// <param name="content">The content to include in the PUT request.</param>
    /// <param name="ct">The cancellation token to cancel the operation.</param>
    Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken ct = default);

    /// <summary>
    /// Sends an HTTP DELETE request to the specified URI and returns the response.
    /// </summary>
    /// <param name="requestUri">The URI to send the DELETE request to.</param>
    /// <param name="ct">The cancellation token to cancel the operation.</param>
    Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken ct = default);
}
