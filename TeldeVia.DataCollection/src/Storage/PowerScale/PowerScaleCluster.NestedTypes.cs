/*
 * Declares the nested data shapes the cluster client uses: an API version discovery decision,
 * discovered endpoint descriptions, discovery counters, sign-in results, session credentials, JSON
 * bodies for version queries, and per-version and per-family access probe outcomes. None of them
 * contains logic beyond default values.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Client for interacting with Isilon/PowerScale clusters and retrieving performance data.
/// </summary>
public partial class PowerScaleCluster
{
    /// <summary>
    /// ReportedLatest and CompatibilityBaseline may be null, but CollectionVersion always holds a
    /// value.
    /// </summary>
    internal sealed record ApiDiscoveryDecision(
        int? ReportedLatest,
        IReadOnlyList<int> OfferedVersions,
        IReadOnlyList<string> OneFsReleases,
        int? CompatibilityBaseline,
        int CollectionVersion,
        string Reason)
    {
        /// <summary>
        /// This property sits outside the positional parameters, so it is an empty list rather than
        /// null unless an initializer sets it.
        /// </summary>
        public IReadOnlyList<string> OneFsBuilds { get; init; } = [];
    }

    /// <summary>
    /// Only Path and Methods are required. Method defaults to GET regardless of what Methods holds,
    /// and DiscoveredAt stays DateTime's default unless it is passed.
    /// </summary>
    internal record DiscoveredEndpoint(
        string Path,
        List<string> Methods,
        string Method = "GET",
        bool IsPerformanceRelated = false,
        string? Description = null,
        DateTime DiscoveredAt = default,
        IReadOnlyList<string>? RequiredQueryArguments = null);

    private class DiscoveryMetrics
    {
        public string ApiVersion { get; set; } = "";
        public int TotalDiscovered { get; set; }
        public int PerformanceEndpoints { get; set; }
        public int ConfigurationEndpoints { get; set; }
        public TimeSpan DiscoveryDuration { get; set; }
        public bool UsedCache { get; set; }
        /// <summary>
        /// Set in UTC when the metrics instance is created, not when discovery finishes.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public List<string> NewEndpoints { get; set; } = [];
        public List<string> FailedEndpoints { get; set; } = [];
    }

    internal record AuthResult(SessionInfo Session, AuthStyle UsedStyle, PowerScaleSignInFailure? Failure = null);
    /// <summary>
    /// Represents a session with a cluster including the session ID and CSRF token
    /// </summary>
    public class SessionInfo(string sessionCookie, string csrfToken, AuthStyle authStyle = AuthStyle.Cookie)
    {
        public string SessionCookie { get; } = sessionCookie;
        public string CsrfToken { get; } = csrfToken;
        public AuthStyle AuthStyle { get; } = authStyle;
    }

    /// <summary>
    /// Version numbers arrive here as strings, unlike the int versions in the probe records.
    /// </summary>
    private record LatestVersionResponse(string latest);
    private record SupportedVersionsResponse(List<string> versions);

    internal sealed record ApiVersionAccessProbe(
        int Version,
        string Endpoint,
        int? StatusCode,
        bool Accessible,
        string? Detail);

    /// <summary>
    /// StatusCode is nullable, so a probe can record an outcome that has no HTTP status.
    /// </summary>
    internal sealed record FamilyAccessProbe(
        string Family,
        int Version,
        int MinVersion,
        string Endpoint,
        int? StatusCode,
        bool Accessible,
        string? Detail,
        bool SkippedByMinVersion);
}
