using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeldeVia.Core.Auth;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>A Unisphere answer: the request method and path, the status, and the body as received.</summary>
internal sealed record UnisphereResponse(string Method, string Path, HttpStatusCode Status, string Body, bool Redacted = false)
{
    /// <summary>HTTP 2xx.</summary>
    public bool IsSuccess => (int)Status is >= 200 and < 300;
}

/// <summary>Every HTTP call the PowerMax connector makes, sent over HTTPS to the Unisphere host.
/// A GET that the configured API version answers with 400 or 404 is repeated at lower API versions,
/// within a fixed budget of such reads. Transient failures are retried, and a second 401 in a row
/// stops the run.</summary>
internal sealed class UnisphereClient
{
    private readonly HttpClient _http;
    private readonly IAuthSession _session;
    private string? _apiVersion;
    private IReadOnlyList<string> _lowerApiVersions = [];
    /// <summary>
    /// The budget is shared by every path and every caller for the life of the client, so once 60
    /// lower-version reads are spent no later path falls back.
    /// </summary>
    private int _lowerVersionReadsLeft = MaxLowerVersionReads;
    private int _answeredAtLowerVersion;
    private readonly List<string> _redactedAnswers = [];
    private readonly PowerMaxLiveRequestLog? _requestLog;
    private readonly Uri _baseUri;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _attemptTimeout;

    public UnisphereClient(HttpClient http, string host, int port, IAuthSession session,
        PowerMaxLiveRequestLog? requestLog, Func<TimeSpan,CancellationToken,Task>? delay = null,
        TimeSpan? attemptTimeout = null)
    {
        _http = http;
        _session = session;
        _requestLog = requestLog;
        _delay = delay ?? Task.Delay;
        _attemptTimeout = attemptTimeout ?? PowerMaxLiveConstants.RequestTimeout;
        _baseUri = new UriBuilder(Uri.UriSchemeHttps, host, port).Uri;
    }

    /// <summary>Lower API versions a path was answered at during this run.</summary>
    internal int AnsweredAtLowerVersion => Volatile.Read(ref _answeredAtLowerVersion);

    /// <summary>Redacted answers collected during this run.</summary>
    internal IReadOnlyList<string> RedactedAnswers { get { lock (_redactedAnswers) return [.. _redactedAnswers]; } }

    /// <summary>The body to save: the body itself when the answer succeeded and looks like JSON,
    /// otherwise its redacted form.</summary>
    internal static string SavedBody(bool success, string body, out bool redacted)
    {
        // A successful answer that looks like JSON is saved byte for byte. Errors and non-JSON
        // bodies could echo request details, so they go through Redact.
        if (success && PowerMaxLiveRequestLog.StartsLikeJson(body))
        {
            redacted = false;
            return body;
        }

        var redactedBody = PowerMaxLiveRequestLog.Redact(body);
        // The answer is flagged as redacted only when Redact actually changed the text.
        redacted = !string.Equals(redactedBody, body, StringComparison.Ordinal);
        return redactedBody;
    }

    /// <summary>Adopts an API version together with the lower versions to fall back to.</summary>
    internal void UseApiVersions(string apiVersion, IReadOnlyList<string> lowerApiVersions)
    {
        _apiVersion = apiVersion;
        _lowerApiVersions = lowerApiVersions;
    }

    /// <summary>Waits between attempts after a timeout, a connection failure, 408, 429 or 5xx.</summary>
    private static readonly TimeSpan[] RetryDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];

    /// <summary>Consecutive 401 answers; any other status resets the tally.</summary>
    private int _refusalsInARow;
    private int _signInRefused; // 0/1 latch, set when sign-in is refused.

    internal const int MaxLowerVersionReads = 60;

    /// <summary>GETs a path. When the API version in use answers 400 or 404, the path is asked again at
    /// each lower API version until one succeeds, another status arrives or the budget of lower-version
    /// reads is spent.</summary>
    public async Task<UnisphereResponse> GetAsync(string path, CancellationToken ct)
    {
        var response = await SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        // Only paths that carry the version in use can be rewritten. A path outside that prefix,
        // or a call made before UseApiVersions, is returned as received.
        var prefix = "/" + _apiVersion + "/";
        if (_apiVersion == null
            || response.Status is not (HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
            || !path.StartsWith(prefix, StringComparison.Ordinal))
        {
            return response;
        }

        foreach (var apiVersion in _lowerApiVersions)
        {
            // Decrementing before sending keeps concurrent callers within the budget; the counter
            // can go below zero, and that is harmless because only the sign is tested.
            if (Interlocked.Decrement(ref _lowerVersionReadsLeft) < 0)
            {
                break;
            }

            // The part after the prefix is kept as it is. For example "/100/sloprovisioning/x"
            // becomes "/92/sloprovisioning/x" when the lower version is "92".
            response = await SendAsync(HttpMethod.Get, "/" + apiVersion + "/" + path[prefix.Length..], null, ct)
                .ConfigureAwait(false);
            if (response.IsSuccess)
            {
                Interlocked.Increment(ref _answeredAtLowerVersion);
                return response;
            }
            // A status other than 400 or 404 from a lower version is taken as that path's real
            // answer, so no older version is tried.
            if (response.Status is not (HttpStatusCode.BadRequest or HttpStatusCode.NotFound))
            {
                return response;
            }
        }

        // When the loop runs out or the budget is spent, the last 400 or 404 is returned. That is
        // the lowest version tried, or the original answer if none were tried.
        return response;
    }

    /// <summary>POSTs one performance query with the body serialized as JSON; any other path is refused.</summary>
    public Task<UnisphereResponse> PostPerformanceQueryAsync(string path, object body, CancellationToken ct)
    {
        if (!IsPerformanceQuery(path))
        {
            throw new InvalidOperationException("PowerMax Live only POSTs performance queries; refused " + path + ".");
        }
        return SendAsync(HttpMethod.Post, path, JsonSerializer.Serialize(body), ct);
    }

    /// <summary>Only the performance keys and metrics queries may be POSTed.</summary>
    internal static bool IsPerformanceQuery(string path) =>
        path.StartsWith("/performance/", StringComparison.Ordinal)
        && (path.EndsWith("/keys", StringComparison.Ordinal) || path.EndsWith("/metrics", StringComparison.Ordinal))
        && !path.Contains("..", StringComparison.Ordinal);

    /// <summary>
    /// Any status of 500 or above counts as transient, including codes above 599.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>Counts one consecutive refusal and, at the second, latches the refusal and stops the
    /// run with PowerMaxLiveSignInRefusedException.</summary>
    private void CountRefusal(HttpStatusCode status)
    {
        if (status != HttpStatusCode.Unauthorized)
        {
            Interlocked.Exchange(ref _refusalsInARow, 0);
            return;
        }

        // The tally is shared across concurrent requests, so two 401 answers from different paths
        // in a row also stop the run.
        var refusals = Interlocked.Increment(ref _refusalsInARow);
        if (refusals < 2)
        {
            return;
        }

        // The latch is set before the throw, so it records the refusal even if a caller catches
        // the exception.
        Interlocked.Exchange(ref _signInRefused, 1);
        throw new PowerMaxLiveSignInRefusedException(refusals);
    }

    private async Task<UnisphereResponse> SendAsync(HttpMethod method, string path, string? body, CancellationToken ct)
    {
        // Six attempts in all, so five waits: 2 s, then 5 s for every later wait, at most 22 s
        // before the last attempt.
        const int maxAttempts = 6;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Each attempt gets its own timeout, linked to the caller's token, so one slow
                // attempt does not use up the time of the attempts after it.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(_attemptTimeout);
                using var request = new HttpRequestMessage(method, new Uri(_baseUri, "/univmax/restapi" + path));
                _session.Apply(request);
                request.Content = body == null
                    ? null
                    : new StringContent(
                        body,
                        System.Text.Encoding.UTF8,
                        "application/json");
                var started = Stopwatch.StartNew();
                var sentAt = DateTimeOffset.UtcNow;
                HttpResponseMessage message;
                try
                {
                    message = await _http.SendAsync(request, linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
                {
                    var timeout = new HttpRequestException(
                        "PowerMax Live attempt timed out after " + started.ElapsedMilliseconds.ToString()
                        + " ms while requesting " + path + ".",
                        exception);
                    _requestLog?.AppendFailure(
                        method.Method,
                        path,
                        attempt,
                        started,
                        sentAt,
                        DateTimeOffset.UtcNow,
                        timeout.Message,
                        exception);
                    throw timeout;
                }
                catch (HttpRequestException exception)
                {
                    _requestLog?.AppendFailure(
                        method.Method,
                        path,
                        attempt,
                        started,
                        sentAt,
                        DateTimeOffset.UtcNow,
                        exception.Message,
                        exception);
                    throw;
                }
                var receivedAt = DateTimeOffset.UtcNow;
                using (message)
                {
                    // The body is read under the same per-attempt timeout. A timeout here surfaces
                    // as TaskCanceledException and is retried by the outer handler.
                    var text = await message.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
                    _requestLog?.Append(method.Method, path, attempt, message.StatusCode, started, sentAt, receivedAt, text);
                    if (message.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // The session is told about every 401 before CountRefusal, because the
                        // second 401 in a row throws and would skip this step.
                        _session.Advance(HttpStatusCode.Unauthorized);
                    }
                    CountRefusal(message.StatusCode);
                    // Once the array list has answered, a 401 is retried like a transient status, so
                    // the session gets a chance to sign in again before the second refusal stops the
                    // run. Before that it is the answer to the sign-in itself and is returned.
                    if (attempt >= maxAttempts
                        || !(IsTransient(message.StatusCode) || (message.StatusCode == HttpStatusCode.Unauthorized && _apiVersion != null)))
                    {
                        var saved = SavedBody(message.IsSuccessStatusCode, text, out var redacted);
                        if (redacted)
                        {
                            lock (_redactedAnswers)
                            {
                                _redactedAnswers.Add(method.Method + " " + path);
                            }
                        }
                        return new UnisphereResponse(method.Method, path, message.StatusCode, saved, redacted);
                    }
                    _requestLog?.AppendRetry(message.StatusCode, attempt);
                }
            }
            catch (TaskCanceledException exception) when (!ct.IsCancellationRequested && attempt < maxAttempts)
            {
                _requestLog?.AppendRetry(null, attempt, exception);
            }
            catch (HttpRequestException exception) when (attempt < maxAttempts)
            {
                _requestLog?.AppendRetry(null, attempt, exception);
            }

            // The wait honours the caller's token, so a cancellation during a backoff ends the
            // loop.
            await _delay.Invoke(RetryDelays[Math.Min(attempt - 1, RetryDelays.Length - 1)], ct).ConfigureAwait(false);
        }
    }
}
