/*
 * Holds the license service settings that are read from or written to JSON under snake_case names:
 * two API URLs, API version and prefix, account, product, license key, two tokens, public key,
 * user agent and logger. The properties are plain auto-properties, so although the class derives
 * from ObservableObject, setting them raises no change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace TeldeVia.Core.Models.Keygen;

public class LicenseServiceConfiguration : ObservableObject {

    [JsonPropertyName("keygen_api_url")]
    public string KeygenAPIURL { get; set; }

    [JsonPropertyName("keygen_api_url2")]
    public string KeygenAPIURL2 { get; set; }

    [JsonPropertyName("keygen_api_version")]
    public string KeygenAPIVersion { get; set; }

    [JsonPropertyName("keygen_api_prefix")]
    public string KeygenAPIPrefix { get; set; }

    [JsonPropertyName("keygen_account")]
    public string KeygenAccount { get; set; }

    [JsonPropertyName("keygen_product")]
    public string KeygenProduct { get; set; }

    [JsonPropertyName("keygen_license_key")]
    public string KeygenLicenseKey { get; set; }

    [JsonPropertyName("keygen_token")]
    public string KeygenToken { get; set; }
    
    [JsonPropertyName("keygen_token2")]
    public string KeygenToken2 { get; set; }
    
    [JsonPropertyName("keygen_public_key")]
    public string KeygenPublicKey { get; set; }

    [JsonPropertyName("keygen_user_agent")]
    public string KeygenUserAgent { get; set; }

    [JsonPropertyName("keygen_logger")]
    public string KeygenLogger { get; set; }
}
