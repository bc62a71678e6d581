using System.ComponentModel.DataAnnotations;

namespace TeldeVia.Core.Options;

/// <summary>Settings section "WoolAPIs": the upload-credential service that signs blob upload URLs.</summary>
public class WoolAPIsOptions
{
    /// <summary>The service's address for a signed upload URL.</summary>
    [Required, Url]
    public string SasTokenUrl { get; set; } = string.Empty;
}
