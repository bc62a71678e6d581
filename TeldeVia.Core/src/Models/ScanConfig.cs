using System.Collections.Generic;

namespace TeldeVia.Core.Models;

/// <summary>
/// Configuration for a vendor scan.
/// </summary>
public class ScanConfig
{
    /// <summary>
    /// Parameter controlling whether supported modules collect bounded FSA histogram sections.
    /// </summary>
    public const string EnableFsaHistogramsKey = "EnableFSAHistograms";

    /// <summary>
    /// Optional local development override for FSA histogram row limits.
    /// </summary>
    public const string FsaHistogramLimitKey = "FSAHistogramLimit";

    /// <summary>
    /// Gets or sets the hostname or IP address of the isilon host.
    /// </summary>
    public string? Hostname { get; set; }

    /// <summary>
    /// Gets or sets the remote port number to use when connecting to the isilon host.
    /// </summary>
    public string RemotePort { get; set; }

    /// <summary>
    /// Gets or sets the username for the isilon host.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Gets or sets the password for the isilon host.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Gets or sets the directory path where SRS files should be saved.
    /// </summary>
    public string DirectoryPath { get; set; }

    /// <summary>
    /// Gets or sets the timestamp.
    /// </summary>
    public string Timestamp { get; set; }

    /// <summary>
    /// Gets or sets the scan index.
    /// </summary>
    public int ScanIndex { get; set; }

    /// <summary>
    /// Gets or sets the scan duration.
    /// </summary>
    public int ScanDuration { get; set; }

    /// <summary>
    /// Gets or sets the port number of the service (javaport or restport).
    /// </summary>
    public int? Port { get; set; }

    /// <summary>
    /// Gets or sets additional scan-specific parameters.
    /// </summary>
    public Dictionary<string, object> AdditionalParameters { get; set; }

    /// <summary>
    /// Gets whether supported modules should collect FSA histogram diagnostics.
    /// </summary>
    public bool CollectFsaHistograms
        => GetParameter(EnableFsaHistogramsKey, defaultValue: true);

    /// <summary>
    /// Gets the optional local development limit for FSA histogram rows.
    /// </summary>
    public int? FsaHistogramLimit
        => GetParameter<int?>(FsaHistogramLimitKey);

    /// <summary>
    /// Initializes a new instance of the <see cref="ScanConfig"/> class.
    /// </summary>
    public ScanConfig()
    {
        // Starts empty so GetParameter and AddParameter never see a null dictionary after default
        // construction.
        AdditionalParameters = new Dictionary<string, object>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ScanConfig"/> class with parameters.
    /// </summary>
    /// <param name="hostname">The hostname or IP address of the isilon host.</param>
    /// <param name="remotePort">The remote port number.</param>
    /// <param name="username">The username for the isilon host.</param>
    /// <param name="password">The password for the isilon host.</param>
    /// <param name="directoryPath">The directory path where SRS files should be saved.</param>
    /// <param name="timestamp">The timestamp.</param>
    public ScanConfig(string hostname, string remotePort, string username, string password, string directoryPath, string timestamp)
    {
        Hostname = hostname;
        RemotePort = remotePort;
        Username = username;
        Password = password;
        DirectoryPath = directoryPath;
        Timestamp = timestamp;
        // Index and duration start at 1 here, while the parameterless constructor leaves both at
        // 0.
        ScanIndex = 1;
        ScanDuration = 1;
        AdditionalParameters = new Dictionary<string, object>();
    }

    /// <summary>
    /// Adds a parameter to the configuration.
    /// </summary>
    /// <param name="key">Parameter key.</param>
    /// <param name="value">Parameter value.</param>
    public void AddParameter(string key, object value)
    {
        // Indexer assignment overwrites an existing key instead of throwing on duplicates.
        AdditionalParameters[key] = value;
    }

    /// <summary>
    /// Gets a typed parameter from the configuration.
    /// </summary>
    /// <typeparam name="T">Parameter type.</typeparam>
    /// <param name="key">Parameter key.</param>
    /// <param name="defaultValue">Default value if parameter not found or wrong type.</param>
    /// <returns>Parameter value or default.</returns>
    public T? GetParameter<T>(string key, T? defaultValue = default)
    {
        // The match is by exact runtime type, so a stored long or string "5" does not satisfy int?
        // and the default is returned instead.
        if (AdditionalParameters.TryGetValue(key, out var value) && value is T typedValue)
        {
            return typedValue;
        }
        // Covers both a missing key and a value of another type; for CollectFsaHistograms this
        // means histograms stay enabled unless a bool false is stored.
        return defaultValue;
    }

    /// <summary>
    /// Whether supported modules collect File System Analytics results; null leaves it to the module.
    /// </summary>
    public bool? IncludeFSA { get; set; }

    /// <summary>
    /// Limits for File System Analytics collection.
    /// </summary>
    public FsaScanOptions Fsa { get; set; } = new();
}
