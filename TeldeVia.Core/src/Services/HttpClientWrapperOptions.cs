namespace TeldeVia.Core.Services;

/// <summary>
///     Options that control how the HttpClientWrapper behaves when making requests, including certificate handling and
///     client selection for different resilience strategies.
/// </summary>
/// <param name="AllowInvalidCertificates">
///     Whether to allow and ignore SSL certificate validation errors for this request. Use
///     sparingly!
/// </param>
/// <param name="ClientName">Specifies the name of the injected Http Client to use
/// <list type="bullet">
///     <item>
///         <term>RemoteResilient</term>
///         <description>
///             This client should be used for external requests where we do not have control over the
///             target (ie rate limit, possible downtime etc)
///             Exponential backoff is used.
///         </description>
///     </item>
///     <item>
///         <term>LocalCollector</term>
///         <description>
///             Minimal (or no resilience) included. This client should only be used to collect data from local network
///             devices
///             where we can control the device and drain thresholds.
///             It is assumed backoff and retries are handled by the caller.
///             NOTE: Timeouts should be kept <b>very short</b>.
///         </description>
///     </item>
/// </list>
/// </param>
public sealed record HttpClientWrapperOptions(
    bool AllowInvalidCertificates = false,
    string ClientName = "Default");
