namespace TeldeVia.Core.Interfaces.Storage;

/// <summary>
/// PowerScale collection options for configuration
/// </summary>
public class PowerScaleCollectionOptions
{
    /// <summary>
    /// PowerScale cluster hostname or IP address
    /// </summary>
    public string Hostname { get; set; } = string.Empty;

    /// <summary>
    /// API port (default 8080 for OneFS REST API)
    /// </summary>
    public int Port { get; set; } = 8080;

    /// <summary>
    /// OneFS API username
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// OneFS API password
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Use HTTPS for API calls (default true)
    /// </summary>
    public bool UseHttps { get; set; } = true;

    /// <summary>
    /// API timeout for individual calls
    /// </summary>
    public TimeSpan ApiTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Enable database logging of collection runs
    /// </summary>
    public bool EnableDatabaseLogging { get; set; } = true;

    /// <summary>
    /// Include specific endpoint patterns (empty = all discovered)
    /// </summary>
    public string[]? IncludeEndpoints { get; set; }

    /// <summary>
    /// Exclude specific endpoint patterns
    /// </summary>
    public string[]? ExcludeEndpoints { get; set; }

    /// <summary>
    /// Ignore SSL certificate errors (for development/testing only - not recommended for production)
    /// </summary>
    public bool IgnoreSslErrors { get; set; } = false;

    /// <summary>
    /// Enable verbose API response logging (for debugging - not recommended for production)
    /// </summary>
    public bool Verbose { get; set; } = false;
}
