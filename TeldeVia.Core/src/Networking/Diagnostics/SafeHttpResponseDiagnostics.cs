/*
 * Builds a small record of selected HTTP response headers for logging failed requests. Capture
 * reads the Server, Via, Retry-After, authentication-challenge and content headers, joins
 * multi-valued headers with commas and passes the text through length limits. It then derives a
 * hint about whether a proxy or gateway answered. Each helper returns null when its header is
 * absent or blank, so missing headers stay null in the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using TeldeVia.Core.Helpers;

namespace TeldeVia.Core.Networking.Diagnostics;

/// <summary>
/// Small, privacy-aware HTTP response metadata for diagnosing 4xx/5xx logs.
/// </summary>
internal sealed record SafeHttpResponseDiagnostics(
    string? Server,
    string? Via,
    string? RetryAfter,
    string? WwwAuthenticate,
    string? ProxyAuthenticate,
    string? ResponseContentType,
    long? ResponseContentLength,
    string? IntermediaryHint)
{
    public static SafeHttpResponseDiagnostics Capture(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);

        var headers = response.Headers;
        // Content may be null, and then the content type and length are left null.
        var contentHeaders = response.Content?.Headers;
        var server = JoinAndTruncate(headers.Server.Select(product => product.ToString()));
        // Via and Proxy-Authenticate are read by name with TryGetValues, which yields false rather
        // than throwing when the header is absent.
        var via = GetHeaderValue(headers, "Via");
        var retryAfter = FormatRetryAfter(headers.RetryAfter);
        var wwwAuthenticate = JoinAndTruncate(headers.WwwAuthenticate.Select(challenge => challenge.ToString()));
        var proxyAuthenticate = GetHeaderValue(headers, "Proxy-Authenticate");

        var responseContentType = StringUtilities.Truncate(contentHeaders?.ContentType?.ToString(), 120, "...");
        var responseContentLength = contentHeaders?.ContentLength;

        return new SafeHttpResponseDiagnostics(
            server,
            via,
            retryAfter,
            wwwAuthenticate,
            proxyAuthenticate,
            responseContentType,
            responseContentLength,
            InferIntermediaryHint(via, proxyAuthenticate, server));
    }

    private static string? GetHeaderValue(HttpResponseHeaders headers, string headerName)
    {
        if (!headers.TryGetValues(headerName, out var values))
        {
            return null;
        }

        return JoinAndTruncate(values);
    }

    /// <summary>
    /// Blank entries are dropped before joining; if nothing remains the result is null, otherwise
    /// the joined text goes to Truncate with a 160 limit and "..." suffix.
    /// </summary>
    private static string? JoinAndTruncate(IEnumerable<string>? values)
    {
        if (values == null)
        {
            return null;
        }

        var joined = string.Join(", ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(joined)
            ? null
            : StringUtilities.Truncate(joined, 160, "...");
    }

    private static string? FormatRetryAfter(RetryConditionHeaderValue? retryAfter)
    {
        if (retryAfter == null)
        {
            return null;
        }

        // A delta takes priority over a date; a 90-second delta becomes "90", with any fraction
        // rounded.
        if (retryAfter.Delta.HasValue)
        {
            return retryAfter.Delta.Value.TotalSeconds.ToString("0");
        }

        if (retryAfter.Date.HasValue)
        {
            // Dates are converted to UTC and written in round-trip "O" format.
            return retryAfter.Date.Value.ToUniversalTime().ToString("O");
        }

        return null;
    }

    private static string? InferIntermediaryHint(string? via, string? proxyAuthenticate, string? server)
    {
        // Checks run in priority order: Via, then Proxy-Authenticate, then Server substrings.
        if (!string.IsNullOrWhiteSpace(via))
        {
            return "ViaHeaderPresent";
        }

        if (!string.IsNullOrWhiteSpace(proxyAuthenticate))
        {
            return "ProxyAuthenticatePresent";
        }

        if (string.IsNullOrWhiteSpace(server))
        {
            return null;
        }

        // Lowercasing makes the match case-insensitive, so "Varnish/6" matches "varnish".
        var normalized = server.ToLowerInvariant();
        return normalized.Contains("proxy", StringComparison.Ordinal)
               || normalized.Contains("gateway", StringComparison.Ordinal)
               || normalized.Contains("envoy", StringComparison.Ordinal)
               || normalized.Contains("cloudfront", StringComparison.Ordinal)
               || normalized.Contains("varnish", StringComparison.Ordinal)
            ? "ServerHeaderSuggestsIntermediary"
            : null;
    }
}
