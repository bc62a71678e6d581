namespace TeldeVia.Core.Interfaces.Storage;

/// <summary>
/// PowerScale collection result with comprehensive metrics
/// </summary>
public class PowerScaleCollectionResult
{
    /// <summary>
    /// Unique scan identifier
    /// </summary>
    public string ScanId { get; set; } = string.Empty;

    /// <summary>
    /// Target PowerScale hostname
    /// </summary>
    public string Hostname { get; set; } = string.Empty;

    /// <summary>
    /// Collection start time
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Collection end time
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Total collection duration
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>
    /// Number of API endpoints successfully collected
    /// </summary>
    public int EndpointsCollected { get; set; }

    /// <summary>
    /// Number of API endpoints that failed collection
    /// </summary>
    public int EndpointsFailed { get; set; }

    /// <summary>
    /// Total number of API calls made
    /// </summary>
    public int TotalApiCalls { get; set; }

    /// <summary>
    /// Total data collected in bytes
    /// </summary>
    public long TotalDataBytes { get; set; }

    /// <summary>
    /// Total data collected in MB
    /// </summary>
    public double TotalDataMB => TotalDataBytes / (1024.0 * 1024.0);

    /// <summary>
    /// Average response time per API call
    /// </summary>
    public TimeSpan AverageResponseTime { get; set; }

    /// <summary>
    /// Collection success status
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Output directory for collected data
    /// </summary>
    public string OutputDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Database file path
    /// </summary>
    public string? DatabasePath { get; set; }

    /// <summary>
    /// Log file path
    /// </summary>
    public string? LogPath { get; set; }

    /// <summary>
    /// List of successfully collected endpoints
    /// </summary>
    public List<EndpointCollectionDetail> CollectedEndpoints { get; set; } = new();

    /// <summary>
    /// List of collection errors
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Details of individual endpoint collection
/// </summary>
public class EndpointCollectionDetail
{
    /// <summary>
    /// API endpoint path
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// HTTP method used
    /// </summary>
    public string Method { get; set; } = "GET";

    /// <summary>
    /// Response time for this endpoint
    /// </summary>
    public TimeSpan ResponseTime { get; set; }

    /// <summary>
    /// HTTP status code received
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Response size in bytes
    /// </summary>
    public long ResponseSizeBytes { get; set; }

    /// <summary>
    /// Whether collection was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if collection failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
