using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TeldeVia.Core.Networking;
namespace TeldeVia.DataCollection.Compute
{
    /// <summary>
    /// Extension methods for configuring VMware HTTP clients.
    /// </summary>
    public static class VMwareHttpExtensions
    {
        /// <summary>
        /// Registers the SOAPAction and per-request timeout handlers on the Vmware module's HTTP pipeline.
        /// </summary>
        public static IServiceCollection ConfigureVMwareHttpClients(this IServiceCollection services)
        {
            // The SOAPAction handler is passed before the timeout handler, so the header is added
            // whether or not the timeout path is later bypassed.
            return services.AddModuleHttpHandlers("Vmware", _ => new VMwareSoapActionHandler(), _ => new VMwarePerRequestTimeoutHandler());
        }

        /// <summary>
        /// Well-known HttpRequestOptions keys consumed by the VMware handlers.
        /// </summary>
        public static class RequestOptions
        {
            /// <summary>
            /// When true, the request bypasses the <see cref="VMwarePerRequestTimeoutHandler"/> entirely.
            /// </summary>
            public static readonly HttpRequestOptionsKey<bool> DisablePerRequestTimeout =
                new HttpRequestOptionsKey<bool>("DisablePerRequestTimeout");

            /// <summary>
            /// Per-request timeout override. Values outside the handler's minimum/maximum bounds are clamped;
            /// zero or negative values fall back to the default; an infinite value disables the timeout.
            /// </summary>
            public static readonly HttpRequestOptionsKey<TimeSpan> PerRequestTimeout =
                new HttpRequestOptionsKey<TimeSpan>("PerRequestTimeout");

            /// <summary>
            /// SOAPAction header value (without surrounding quotes) to inject via the
            /// <see cref="VMwareSoapActionHandler"/>.
            /// </summary>
            public static readonly HttpRequestOptionsKey<string> SoapAction =
                new HttpRequestOptionsKey<string>("SoapAction");
        }

        /// <summary>
        /// Applies a per-request timeout budget by scoping a linked cancellation token to the inner send.
        /// Defaults to <see cref="DefaultTimeout"/> (690 s) when the request omits
        /// <see cref="RequestOptions.PerRequestTimeout"/>; per-call overrides are clamped to the bounds below.
        /// </summary>
        internal sealed class VMwarePerRequestTimeoutHandler : DelegatingHandler
        {
            /// <summary>
            /// Override bounds: 10 s up to 12 min. The 690 s default sits inside them, so the
            /// default itself is never clamped.
            /// </summary>
            private static readonly TimeSpan MinPerRequestTimeout = TimeSpan.FromSeconds(10);
            private static readonly TimeSpan MaxPerRequestTimeout = TimeSpan.FromMinutes(12);
            // Default per-request budget. Per-call overrides via RequestOptions.PerRequestTimeout are clamped to the
            // minimum/maximum bounds above.
            private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(690);

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                ArgumentNullException.ThrowIfNull(request);
                // An opt-out skips the whole budget, so only the caller's own token or an outer
                // client timeout can end the call.
                if (request.Options.TryGetValue(RequestOptions.DisablePerRequestTimeout, out var disabled) && disabled)
                {
                    return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                TimeSpan timeout = DefaultTimeout;
                if (request.Options.TryGetValue(RequestOptions.PerRequestTimeout, out var perRequestTimeout))
                {
                    // Infinite is checked before the range tests because it is a negative TimeSpan
                    // and would otherwise fall into the zero/negative branch and become the
                    // default.
                    if (perRequestTimeout == Timeout.InfiniteTimeSpan)
                    {
                        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    }

                    if (perRequestTimeout <= TimeSpan.Zero)
                    {
                        // Treat zero/negative as defaults rather than failing the request.
                        timeout = DefaultTimeout;
                    }
                    else if (perRequestTimeout < MinPerRequestTimeout)
                    {
                        // Example: a 2 s override is raised to 10 s and the activity records the
                        // 2000 ms requested against the 10000 ms used.
                        timeout = ClampAndAnnotate(MinPerRequestTimeout, perRequestTimeout, "minimum");
                    }
                    else if (perRequestTimeout > MaxPerRequestTimeout)
                    {
                        // Example: a 20 min override is lowered to 12 min (720000 ms used).
                        timeout = ClampAndAnnotate(MaxPerRequestTimeout, perRequestTimeout, "maximum");
                    }
                    else
                    {
                        timeout = perRequestTimeout;
                    }
                }
                // Linking keeps the caller's cancellation working while adding the budget;
                // disposing the source when the send finishes releases its timer.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeout);
                // The budget covers only the inner send as awaited here; reading a streamed body
                // after this returns is outside it.
                return await base.SendAsync(request, cts.Token).ConfigureAwait(false);
            }

            /// <summary>
            /// Annotates the current Activity (if any) whenever we clamp a caller-supplied per-request
            /// timeout so the bound that was actually used is visible in traces.
            /// No-op when no Activity is in flight.
            /// </summary>
            private static TimeSpan ClampAndAnnotate(TimeSpan clampedValue, TimeSpan requested, string boundType)
            {
                // Tags go on whatever activity is current, which may belong to the caller rather
                // than this request.
                var activity = Activity.Current;
                activity?.SetTag("wool.vmware.timeout_clamped", true);
                activity?.SetTag("wool.vmware.timeout_requested_ms", requested.TotalMilliseconds);
                activity?.SetTag("wool.vmware.timeout_used_ms", clampedValue.TotalMilliseconds);
                activity?.SetTag("wool.vmware.timeout_bound", boundType);
                return clampedValue;
            }
        }

        /// <summary>
        /// Injects the SOAP 1.1 SOAPAction header when a request opts in via
        /// <see cref="RequestOptions.SoapAction"/>. No-op when the option is absent or empty.
        /// </summary>
        internal sealed class VMwareSoapActionHandler : DelegatingHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                ArgumentNullException.ThrowIfNull(request);
                if (request.Options.TryGetValue(RequestOptions.SoapAction, out var soapAction)
                    && !string.IsNullOrEmpty(soapAction))
                {
                    // The value is wrapped in double quotes as SOAP 1.1 expects; callers pass it
                    // bare. Adding without validation lets that quoted form through unchanged.
                    request.Headers.TryAddWithoutValidation(
                        "SOAPAction",
                        '"' + soapAction + '"');
                }
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
