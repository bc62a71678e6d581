using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Timeout;
using TeldeVia.Core.Networking;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Handlers run in registration order, so the timeout clamp wraps the Referer handler and the inner
/// pipeline.
/// </summary>
public static class PowerScaleHttpExtensions
{
    /// <summary>
    /// Configures the PowerScale HTTP pipeline: the per-request timeout clamp and the forged Referer.
    /// </summary>
    public static IServiceCollection ConfigurePowerScaleHttpClients(this IServiceCollection services) =>
        services.AddModuleHttpHandlers(
            "PowerScale",
            new Func<IServiceProvider, DelegatingHandler>[]
            {
                // The per-request timeout clamp is registered first, the Referer handler second.
                _ => new PerRequestTimeoutHandler(),
                _ => new RefererHandler(),
            });

    /// <summary>Typed HttpRequestOptions keys for PowerScale requests.</summary>
    public static class RequestOptions
    {
        /// <summary>
        /// Flips the per-request timeout clamp off for a single request.
        /// </summary>
        public static readonly HttpRequestOptionsKey<bool> DisablePerRequestTimeout =
            new("DisablePerRequestTimeout");

        /// <summary>
        /// Caller-supplied limit; out-of-range values are clamped, zero or negative uses the
        /// default, infinite disables the limit.
        /// </summary>
        public static readonly HttpRequestOptionsKey<TimeSpan> PerRequestTimeout =
            new("PerRequestTimeout");
    }

    /// <summary>
    /// Per-request timeout clamp. A caller-set timeout is kept within sane bounds; an infinite
    /// timeout or <see cref="RequestOptions.DisablePerRequestTimeout"/> leaves the request unclamped.
    /// </summary>
    internal sealed class PerRequestTimeoutHandler : DelegatingHandler
    {
        // Sanity bounds for caller-supplied per-request timeouts.
        private static readonly TimeSpan MinPerRequestTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Example: a requested 2 seconds becomes 5 seconds and a requested 10 minutes becomes 5
        /// minutes, each tagged on the current Activity.
        /// </summary>
        private static readonly TimeSpan MaxPerRequestTimeout = TimeSpan.FromMinutes(5);

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);

            // The key must be present and true; a stored false falls through to normal resolution.
            if (request.Options.TryGetValue(RequestOptions.DisablePerRequestTimeout, out var disabled) && disabled)
            {
                // Caller wants no clamp for this request.
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            // Resolution order:
            //   1. DisablePerRequestTimeout=true wins outright (handled above).
            //   2. Caller-set PerRequestTimeout (sanity-clamped).
            //   3. Fall through to PowerScaleConstants.DefaultRequestTimeout.
            var resolvedTimeout = PowerScaleConstants.DefaultRequestTimeout;
            if (request.Options.TryGetValue(RequestOptions.PerRequestTimeout, out var perRequest))
            {
                // Checked before the non-positive test, because InfiniteTimeSpan is negative one
                // millisecond and would otherwise fall to the default.
                if (perRequest == Timeout.InfiniteTimeSpan)
                {
                    // Caller explicitly asked for no per-request timeout. Skip the linked token entirely
                    // so the caller's cancellationToken remains the only bound.
                    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }

                if (perRequest <= TimeSpan.Zero)
                {
                    // Zero / negative -> fall through to default.
                    resolvedTimeout = PowerScaleConstants.DefaultRequestTimeout;
                }
                else if (perRequest < MinPerRequestTimeout)
                {
                    // Values between zero and five seconds are raised rather than rejected.
                    resolvedTimeout = ClampAndAnnotate(MinPerRequestTimeout, perRequest, "minimum");
                }
                else if (perRequest > MaxPerRequestTimeout)
                {
                    resolvedTimeout = ClampAndAnnotate(MaxPerRequestTimeout, perRequest, "maximum");
                }
                else
                {
                    resolvedTimeout = perRequest;
                }
            }

            // Linked so that either the caller's token or the timer cancels the send; disposed
            // when this method returns.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(resolvedTimeout);

            // The filter tells a timeout from caller cancellation, so a caller cancel still
            // surfaces as OperationCanceledException.
            try
            {
                return await base.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // The linked token fired (timeout) but the outer token was never cancelled:
                // surface it as the canonical Polly timeout exception.
                throw new TimeoutRejectedException(
                    $"The operation didn't complete within the allowed timeout of '{resolvedTimeout}'.",
                    ex);
            }
        }

        /// <summary>
        /// Stamps <c>wool.ps.timeout_clamped</c>/<c>_requested_ms</c>/<c>_used_ms</c>/<c>_bound</c> on
        /// <see cref="Activity.Current"/> when the per-request resolver clamps an out-of-range value.
        /// <c>wool.ps.timeout_bound</c> records <c>"minimum"</c> or <c>"maximum"</c>.
        /// No-ops cleanly when no Activity is current.
        /// </summary>
        private static TimeSpan ClampAndAnnotate(TimeSpan clampedValue, TimeSpan requested, string boundType)
        {
            // Every tag call is null-conditional, so nothing is recorded when no Activity is
            // current.
            var activity = Activity.Current;
            activity?.SetTag("wool.ps.timeout_clamped", true);
            activity?.SetTag("wool.ps.timeout_requested_ms", requested.TotalMilliseconds);
            activity?.SetTag("wool.ps.timeout_used_ms", clampedValue.TotalMilliseconds);
            activity?.SetTag("wool.ps.timeout_bound", boundType);
            return clampedValue;
        }
    }

    /// <summary>
    /// Forged-Referer handler. When the request carries no Referer, sets one to the request URI's
    /// scheme and host (plus a non-default port) with no path. A caller-set Referer takes precedence.
    /// </summary>
    internal sealed class RefererHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Only a missing header is filled, so an explicit Referer is never overwritten.
            if (request.Headers.Referrer is null)
            {
                var uri = request.RequestUri;
                if (uri is not null && uri.IsAbsoluteUri
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    var port = uri.IsDefaultPort ? -1 : uri.Port;
                    var forged = new UriBuilder(uri.Scheme, uri.Host, port).Uri;
                    request.Headers.Referrer = forged;
                }
                // Relative or non-HTTP URI: leave the header untouched.
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
