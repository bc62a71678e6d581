using System.ComponentModel.DataAnnotations;

namespace TeldeVia.Core.Options;

/// <summary>Settings section "Keygen": where and how the licence service is reached.</summary>
public class KeygenOptions
{
    /// <summary>Scheme, host and port only: the request path replaces any path given here.</summary>
    [Required] public string APIURL { get; set; } = string.Empty;
    [Required] public string APIURL2 { get; set; } = string.Empty;
    [Required] public string APIVersion { get; set; } = string.Empty;
    [Required] public string Account { get; set; } = string.Empty;
    [Required] public string Product { get; set; } = string.Empty;
    [Required] public string UserAgent { get; set; } = string.Empty;
    [Required] public string Logger { get; set; } = string.Empty;
}
