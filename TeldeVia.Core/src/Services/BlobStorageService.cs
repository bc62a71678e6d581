/*
 * Gets a signed upload URL for one file by posting the file name and licence key to the configured
 * service. The request goes through the named blob-upload client and carries a product/version
 * user agent and a brand header. The response body is always read. A failure status is checked for
 * a licence error code; a success is parsed for the sasUrl property.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TeldeVia.Core.Exceptions;
using TeldeVia.Core.Helpers.Keygen;
using TeldeVia.Core.Networking;
using TeldeVia.Core.Options;

namespace TeldeVia.Core.Services;

/// <summary>
/// Asks the upload-credential service (settings section "WoolAPIs") for the blob's upload URL:
/// the full blob URL with its SAS query. A refused licence key ends in LicenseKeyRejectedException
/// with the service's error code; a failed exchange in HttpRequestException, which the caller's
/// retry turns into a network failure.
/// </summary>
public class BlobStorageService : IBlobStorageService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly WoolAPIsOptions _options;
    private readonly WoolApiClientIdentity _identity;
    private readonly ILogger<BlobStorageService> _logger;

    public BlobStorageService(
        IHttpClientFactory httpClientFactory,
        IOptions<WoolAPIsOptions> options,
        WoolApiClientIdentity identity,
        ILogger<BlobStorageService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _identity = identity;
        _logger = logger;
    }

    public async Task<string> GetSaSTokenAsync(string filename, string licenseKey)
    {
        var client = _httpClientFactory.CreateClient(HttpClientNames.BlobUploadControlPlane);
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.SasTokenUrl)
        {
            Content = JsonContent.Create(new { fileName = filename, licenseKey }),
        };
        request.Headers.UserAgent.ParseAdd($"{WoolApiClientIdentity.ProductName}/{_identity.Version}");
        request.Headers.Add("X-Client-Brand", _identity.Brand);

        using var response = await client.SendAsync(request).ConfigureAwait(false);
        // The body is read before the status check so a refusal can be searched for the service's
        // licence error code.
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only a body carrying a licence error code becomes LicenseKeyRejectedException, and
            // the key is masked before it is logged.
            if (LicenseKeyRejectedException.TryGetLicenseErrorCode(body) is { } errorCode)
            {
                _logger.LogWarning("Upload credentials refused for key {LicenseKey}: {ErrorCode}", LicenseKeyHelper.MaskForLogging(licenseKey), errorCode);
                throw new LicenseKeyRejectedException(errorCode);
            }

            // Any other failure status is kept on the exception as its StatusCode.
            throw new HttpRequestException($"The upload-credential service answered {(int)response.StatusCode}.", null, response.StatusCode);
        }

        using var document = JsonDocument.Parse(body);
        // A missing, null or blank sasUrl leads to the same HttpRequestException, here without a
        // status code.
        string? sasUrl = document.RootElement.TryGetProperty("sasUrl", out var url) ? url.GetString() : null;
        if (string.IsNullOrWhiteSpace(sasUrl))
        {
            throw new HttpRequestException("The upload-credential service answered without an upload URL.");
        }
        return sasUrl;
    }
}
