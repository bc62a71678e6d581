using System.Diagnostics;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using TeldeVia.Core.Networking;

namespace TeldeVia.DataCollection.Storage.Netapp;

/// <summary>
/// Extension methods for NetApp HTTP client registrations.
/// </summary>
public static class NetAppHttpExtensions
{
    /// <summary>
    /// Configures custom request options for NetApp API calls.
    /// </summary>
    public static class RequestOptions
    {
        /// <summary>
        /// Option key to disable per-request timeout override.
        /// </summary>
        public static readonly HttpRequestOptionsKey<bool> DisablePerRequestTimeout = new("DisablePerRequestTimeout");
        
        /// <summary>
        /// Option key for custom per-request timeout value.
        /// </summary>
        public static readonly HttpRequestOptionsKey<TimeSpan> PerRequestTimeout = new("PerRequestTimeout");
        
        /// <summary>
        /// Option key to indicate if this is a ZAPI call (uses XML instead of JSON)
        /// </summary>
        public static readonly HttpRequestOptionsKey<bool> IsZapiCall = new("IsZapiCall");
    }
    /// <summary>
    /// Adds policy handlers to the typed HttpClient configured for NetApp API calls.
    /// </summary>
    public static IServiceCollection ConfigureNetAppHttpClients(this IServiceCollection services)
    {
        // Handlers are passed in this order, with authentication first and the timeout handler
        // second.
        return services.AddModuleHttpHandlers(
            "NetApp",
            _ => new NetAppAuthenticationHandler(),
            _ => new NetAppPerRequestTimeoutHandler());
    }

    /// <summary>
    /// HTTP message handler that applies per-request timeout overrides for NetApp API calls.
    /// </summary>
    internal sealed class NetAppPerRequestTimeoutHandler : DelegatingHandler
    {
        /// <summary>
        /// Minimum allowed timeout in seconds for per-request overrides (10 seconds).
        /// </summary>
        private static readonly TimeSpan MinPerRequestTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Maximum allowed timeout in seconds for per-request overrides (5 minutes).
        /// </summary>
        private static readonly TimeSpan MaxPerRequestTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Default timeout in seconds to apply when no per-request timeout is specified (3 minutes).
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(180);

        /// <summary>
        /// Intercepts outgoing requests to apply per-request timeout overrides.
        /// </summary>
        /// <param name="request">The outgoing HTTP request message.</param>
        /// <param name="cancellationToken">The cancellation token for the request.</param>
        /// <returns>The HTTP response message from the next handler in the pipeline.</returns>
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Check if per-request timeout has been explicitly disabled
            if (request.Options.TryGetValue(RequestOptions.DisablePerRequestTimeout, out var disabled) && disabled)
            {
                // Disabling leaves the request with no timeout from this handler. Only the
                // caller's token or any client-level timeout still applies.
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            // This default also applies when the option is absent or is zero or negative, so every
            // request that reaches this point has a bound between 10 seconds and 5 minutes.
            var timeout = DefaultTimeout;

            if (request.Options.TryGetValue(RequestOptions.PerRequestTimeout, out var custom))
            {
                // Allow an infinite timeout to mark a request as unlimited.
                if (custom == Timeout.InfiniteTimeSpan)
                {
                    // An infinite value skips the linked token entirely, so only the caller's
                    // token can end the request.
                    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }

                // Treat zero or negative values as an explicit “use defaults”, and clamp any other
                // value to the supported range while recording clamp information
                // on the current telemetry span when available.
                timeout = custom <= TimeSpan.Zero
                    ? DefaultTimeout
                    : custom < MinPerRequestTimeout
                        ? ClampAndAnnotate(MinPerRequestTimeout, custom, "minimum")
                        : custom > MaxPerRequestTimeout
                            ? ClampAndAnnotate(MaxPerRequestTimeout, custom, "maximum")
                            : custom;
            }

            // The linked source cancels when either the caller's token fires or the timeout
            // elapses, so a caller can still abort early. Disposing it after the awaited send
            // releases the timer.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timer starts only here, so the budget covers this handler and everything after
            // it in the pipeline, including reading response headers. With no option set the
            // budget is 180 seconds.
            cts.CancelAfter(timeout);

            return await base.SendAsync(request, cts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the bound unchanged and only adds tags. Example: a requested 2 seconds yields
        /// 10000 ms used, 2000 ms requested and bound "minimum". With no current activity the tags
        /// are dropped and the clamp still applies.
        /// </summary>
        private static TimeSpan ClampAndAnnotate(TimeSpan clampedValue, TimeSpan requested, string boundType)
        {
            // Record clamp information as tags on the current activity so that tracing
            // can surface when per-request timeouts were adjusted to the allowed range.
            var activity = Activity.Current;
            activity?.SetTag("wool.netapp.timeout_clamped", true);
            activity?.SetTag("wool.netapp.timeout_requested_ms", requested.TotalMilliseconds);
            activity?.SetTag("wool.netapp.timeout_used_ms", clampedValue.TotalMilliseconds);
            activity?.SetTag("wool.netapp.timeout_bound", boundType);

            return clampedValue;
        }
    }

    /// <summary>
    /// HTTP message handler that ensures NetApp requests carry the appropriate headers.
    /// ZAPI POST requests with content are labelled as XML. Standard REST API calls
    /// default to a JSON Accept header unless a caller has already populated it.
    /// </summary>
    internal sealed class NetAppAuthenticationHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Check if this is explicitly a ZAPI call
            bool isZapiCall = request.Options.TryGetValue(RequestOptions.IsZapiCall, out var isZapi) && isZapi;

            if (isZapiCall)
            {
                // For ZAPI POST requests with content, explicitly set Content-Type to XML
                if (request.Content != null && request.Method == HttpMethod.Post)
                {
                    // This replaces any Content-Type the caller set, including a charset
                    // parameter. A POST with no content and any other method are left untouched.
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
                }
            }
            else
            {
                // Standard REST API calls - default to JSON unless a caller has set it explicitly
                if (!request.Headers.Accept.Any())
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                }
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
