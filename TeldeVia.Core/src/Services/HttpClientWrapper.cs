/*
 * Forwards GET, POST, PUT and DELETE to an HttpClient from the factory service, using the client
 * name from HttpClientWrapperOptions.
 */
using Microsoft.Extensions.Options;

namespace TeldeVia.Core.Services;

/// <summary>
/// Sends requests through the named client that <see cref="HttpClientWrapperOptions.ClientName"/>
/// picks; that client's handler applies the certificate policy.
/// </summary>
public class HttpClientWrapper(IHttpClientFactoryService httpClientFactoryService, IOptions<HttpClientWrapperOptions> options) : IHttpClientWrapper
{
    /// <summary>
    /// Every request asks the factory for a client by that name; no client is kept between calls.
    /// </summary>
    private HttpClient Client => httpClientFactoryService.CreateClient(options.Value.ClientName);

    public Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken ct = default) => Client.GetAsync(requestUri, ct);

    public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken ct = default) => Client.PostAsync(requestUri, content, ct);

    public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken ct = default) => Client.PutAsync(requestUri, content, ct);

    public Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken ct = default) => Client.DeleteAsync(requestUri, ct);
}
