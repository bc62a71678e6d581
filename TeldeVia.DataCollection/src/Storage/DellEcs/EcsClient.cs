/*
 * Signs in to a Dell ECS management endpoint over HTTPS with one of three sign-in methods, keeps
 * the issued session token, and sends read requests that carry it in the X-SDS-AUTH-TOKEN header.
 * A read goes from ReadAsync to WithRetriesAsync to SendOnceAsync: transient statuses and
 * transport failures are retried after fixed waits, and a 401 or a redirect to a login page
 * triggers one gated re-login with the stored credentials, then a second round of attempts. Each
 * single send is recorded in the shared EcsRequestLog with status, time, size, attempt number and
 * port. LoginAsync must yield a token before GetAsync, QueryFluxAsync or ProbeAsync, which throw
 * without one; LogoutAsync clears the token and credentials.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Networking;
using System.Net.Http.Headers;
using Polly.Timeout;
using TeldeVia.Core.Utils;
using System.Text;
using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.DellEcs;

internal sealed class EcsClient : IDisposable
{
    /// <summary>
    /// Two waits, so one round makes at most three attempts: a failed attempt 0 waits 2 s, a failed
    /// attempt 1 waits 5 s, and the result of attempt 2 is returned or thrown.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];

    /// <summary>
    /// Path prefixes that IsSafePath rejects, compared case-insensitively with the part before '?',
    /// so reads cannot reach the sign-in, sign-out or listed secret-key paths.
    /// </summary>
    private static readonly string[] NeverSent =
    [
        "/object/user-secret-keys", "/object/secret-keys", "/object/vdcs/vdc/local/secretkey",
        "/object/user-cas/secret", "/login", "/logout", "/mgmt/login", "/mgmt/auth", "/mgmt/serviceLogin"
    ];

    private readonly HttpClient _http;
    private readonly EcsRequestLog _requestLog;
    /// <summary>
    /// Wait used between retries; replaceable through the constructor, Task.Delay otherwise.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogger? _logger;
    /// <summary>
    /// Lets only one task re-login at a time; tasks that waited see the renewed token and skip
    /// signing in.
    /// </summary>
    private readonly SemaphoreSlim _reLoginGate = new(1, 1);
    private Uri _baseUri;
    /// <summary>
    /// Read by concurrent reads while a re-login may replace it.
    /// </summary>
    private volatile string? _token;
    private EcsSignInMethod _method;
    /// <summary>
    /// Credentials from the last LoginAsync that left a token, reused by ReLoginAsync; Basic for
    /// the GET methods, JSON for MgmtAuthLogin.
    /// </summary>
    private AuthenticationHeaderValue? _basic;
    private string? _jsonSignIn;
    /// <summary>
    /// Set once a re-login is answered 401; from then on ReLoginAsync returns false without sending
    /// anything.
    /// </summary>
    private bool _reLoginRefused;

    /// <summary>
    /// Rounds whose last attempt failed in transport since the last received response; at
    /// EcsConstants.MaxReadsWithoutAnswer every later read throws EcsStoppedAnsweringException.
    /// </summary>
    private int _readsWithoutAnswer;
    /// <summary>
    /// Counts re-login attempts, failed ones included, against EcsConstants.MaxReLogins.
    /// </summary>
    private int _reLogins;

    public EcsClient(HttpClient http, string host, int port, EcsRequestLog requestLog,
        Func<TimeSpan, CancellationToken, Task>? delay = null, ILogger? logger = null)
    {
        _http = http;
        _requestLog = requestLog;
        _delay = delay ?? Task.Delay;
        _logger = logger;
        Host = host;
        _baseUri = new UriBuilder(Uri.UriSchemeHttps, host, port).Uri;
        Port = port;
    }

    public string Host { get; }
    public bool HasSession => _token is not null;

    public int Port { get; private set; }

    public int ReLogins => _reLogins;

    /// <summary>
    /// Text of a sign-in method for log messages; any other value reads as GET /login.
    /// </summary>
    internal static string Describe(EcsSignInMethod method) => method switch
    {
        EcsSignInMethod.MgmtLogin => "GET /mgmt/login",
        EcsSignInMethod.MgmtAuthLogin => "POST /mgmt/auth/login",
        _ => "GET /login"
    };

    public async Task<EcsResponse> LoginAsync(string username, string password, CancellationToken ct,
        int? port = null, EcsSignInMethod method = EcsSignInMethod.Login)
    {
        // A different port rebuilds the base URI before signing in and stays in effect even if the
        // sign-in fails.
        if (port is int p && p != Port)
        {
            _baseUri = new UriBuilder(Uri.UriSchemeHttps, Host, p).Uri;
            Port = p;
        }

        // MgmtAuthLogin posts JSON; the other methods send HTTP Basic with base64 of the UTF-8
        // "username:password".
        var basic = method == EcsSignInMethod.MgmtAuthLogin
            ? null
            : new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        var json = method == EcsSignInMethod.MgmtAuthLogin
            ? JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["username"] = username, ["password"] = password
            })
            : null;
        var answer = await SignInOnceAsync(method, basic, json, ct).ConfigureAwait(false);
        // Method and credentials are stored only when a token is present afterwards, so a first
        // sign-in that issued none leaves re-login with nothing to send.
        if (_token is not null)
        {
            _method = method;
            _basic = basic;
            _jsonSignIn = json;
        }

        // The response text of a sign-in is always empty (SendOnceAsync blanks it); callers judge
        // it by status.
        return answer;
    }

    public Task<EcsResponse> GetAsync(string path, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null)
        => ReadAsync(HttpMethod.Get, path, body: null, headers, EcsConstants.RequestTimeout, ct);

    public async Task<EcsResponse> QueryFluxAsync(string query, TimeSpan timeout, CancellationToken ct)
    {
        // Bounds the whole query, retries and re-login included, by timeout; each attempt is also
        // limited to timeout inside SendOnceAsync.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(timeout);
        return await ReadAsync(HttpMethod.Post, "/flux/api/external/v2/query",
                body: JsonSerializer.Serialize(new { query }), headers: null, timeout, budget.Token)
            .ConfigureAwait(false);
    }

    private async Task<EcsResponse> ReadAsync(HttpMethod method, string path, string? body,
        IReadOnlyDictionary<string, string>? headers, TimeSpan timeout, CancellationToken ct)
    {
        if (_token is null)
        {
            throw new InvalidOperationException("Dell ECS: sign in before reading.");
        }

        // POST is allowed only to the flux query path; any other method must pass IsSafePath.
        if (method == HttpMethod.Post ? path != "/flux/api/external/v2/query" : !IsSafePath(path))
        {
            throw new InvalidOperationException("Dell ECS: refused a request path that is not a plain management path.");
        }

        // Kept so ReLoginAsync can tell whether another task already replaced this token.
        var tokenUsed = _token;
        var answer = await WithRetriesAsync(method, path, body, headers, timeout, 1, ct).ConfigureAwait(false);
        // The first answer is returned unless the session ended and re-login produced a new token.
        if (!answer.SessionEnded || !await ReLoginAsync(tokenUsed, ct).ConfigureAwait(false))
        {
            return answer;
        }

        // Attempt numbers continue the first round: after 3 attempts the second round logs 4, 5,
        // 6, and the combined Attempts is 3 plus the second round's count.
        var second = await WithRetriesAsync(method, path, body, headers, timeout, answer.Attempts + 1, ct)
            .ConfigureAwait(false);
        return second with { Attempts = answer.Attempts + second.Attempts };
    }

    /// <summary>
    /// Single GET with the same token and path checks as reads, but no retries, re-login or
    /// stopped-answering counter.
    /// </summary>
    public Task<EcsResponse> ProbeAsync(string path, CancellationToken ct)
    {
        if (_token is null)
        {
            throw new InvalidOperationException("Dell ECS: sign in before reading.");
        }

        if (!IsSafePath(path))
        {
            throw new InvalidOperationException("Dell ECS: refused a request path that is not a plain management path.");
        }

        return SendOnceAsync(HttpMethod.Get, path, body: null, headers: null, EcsConstants.RequestTimeout, 1, ct);
    }

    private async Task<EcsResponse> WithRetriesAsync(HttpMethod method, string path, string? body,
        IReadOnlyDictionary<string, string>? headers, TimeSpan timeout, int firstAttempt, CancellationToken ct)
    {
        if (Volatile.Read(ref _readsWithoutAnswer) >= EcsConstants.MaxReadsWithoutAnswer)
        {
            throw new EcsStoppedAnsweringException();
        }

        for (var attempt = 0;; attempt++)
        {
            var canRetry = attempt < RetryDelays.Length;
            try
            {
                var response = await SendOnceAsync(method, path, body, headers, timeout, firstAttempt + attempt, ct)
                    .ConfigureAwait(false);
                // Any received response, a 5xx included, resets the stopped-answering count.
                Volatile.Write(ref _readsWithoutAnswer, 0);
                // 408, 429 and 5xx are retried while a wait remains; on the third attempt such a
                // status is returned with Attempts = 3.
                if (canRetry && IsTransient(response.Status))
                {
                    await _delay(RetryDelays[attempt], ct).ConfigureAwait(false);
                    continue;
                }

                return response with { Attempts = attempt + 1 };
            }
            catch (Exception ex) when (canRetry && IsTransport(ex) && !ct.IsCancellationRequested)
            {
                // Transport failure before the last attempt: wait and retry; cancellation of ct is
                // excluded by the filter and propagates.
                await _delay(RetryDelays[attempt], ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTransport(ex) && !ct.IsCancellationRequested)
            {
                // Transport failure on the last attempt counts toward the stopped-answering limit
                // and is rethrown; other exceptions pass through uncounted.
                Interlocked.Increment(ref _readsWithoutAnswer);
                throw;
            }
        }
    }

    private async Task<bool> ReLoginAsync(string tokenUsed, CancellationToken ct)
    {
        await using (await _reLoginGate.LeaseAsync(ct).ConfigureAwait(false))
        {
            // Another task renewed the token while this one waited at the gate, so the caller
            // retries without signing in again.
            if (_token is not null && !string.Equals(_token, tokenUsed, StringComparison.Ordinal))
            {
                return true;
            }

            if ((_basic is null && _jsonSignIn is null) || _reLoginRefused || _reLogins >= EcsConstants.MaxReLogins)
            {
                return false;
            }

            // Incremented before sending, so failed attempts also use up MaxReLogins.
            _reLogins++;
            try
            {
                var answer = await SignInOnceAsync(_method, _basic, _jsonSignIn, ct).ConfigureAwait(false);
                // Only 401 blocks later re-logins; other failures such as 500 leave them possible
                // on the next ended session.
                if (answer.Status == HttpStatusCode.Unauthorized)
                {
                    _reLoginRefused = true;
                }

                // Success needs a token different from the one that ended; a 200 without a new
                // token counts as not renewed.
                var renewed = answer.IsSuccess
                        && _token is not null && !string.Equals(_token, tokenUsed, StringComparison.Ordinal);
                if (renewed)
                {
                    _logger?.LogInformation(
                        "Dell ECS: the session ended during the scan; signed in again ({ReLogin} of {MaxReLogins}) with {SignInMethod} on port {Port}",
                        _reLogins, EcsConstants.MaxReLogins, Describe(_method), Port);
                }
                else
                {
                    _logger?.LogWarning(
                        "Dell ECS: the session ended during the scan; signing in again ({ReLogin} of {MaxReLogins}) was answered HTTP {Status}{NotRepeated}",
                        _reLogins, EcsConstants.MaxReLogins, (int)answer.Status,
                        _reLoginRefused ? "; it is not tried again, so the account is not locked" : string.Empty);
                }

                return renewed;
            }
            catch (Exception ex) when (IsTransport(ex) && !ct.IsCancellationRequested)
            {
                // The attempt stays counted and the caller gets the original session-ended answer.
                _logger?.LogWarning(
                    "Dell ECS: the session ended during the scan; signing in again ({ReLogin} of {MaxReLogins}) got no answer: {ErrorType}",
                    _reLogins, EcsConstants.MaxReLogins, ex.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>
    /// Only the gate is disposed; the HttpClient belongs to the caller.
    /// </summary>
    public void Dispose() => _reLoginGate.Dispose();

    public async Task LogoutAsync()
    {
        if (_token is null)
        {
            return;
        }

        // Own timeout, tied to no caller token; the outcome of the call is ignored.
        using var limit = new CancellationTokenSource(EcsConstants.LogoutTimeout);
        try
        {
            await SendOnceAsync(HttpMethod.Get, "/logout", body: null, headers: null,
                EcsConstants.LogoutTimeout, 1, limit.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransport(ex) || ex is OperationCanceledException)
        {
        }
        finally
        {
            // Cleared however the call ended, so HasSession turns false and re-login has no
            // credentials.
            _token = null;
            _basic = null;
            _jsonSignIn = null;
        }
    }

    /// <summary>
    /// Example: "/object/users?x=1" passes; "//h/x" fails the rooted check, "/a/../login" the
    /// segment check, "/object/secret-keys/1" the prefix list, "/a/PEA" the suffix check. The
    /// rooted, '#' and "://" checks use the whole path, the others only the part before '?'.
    /// </summary>
    internal static bool IsSafePath(string path)
    {
        var pathPart = path.Split('?', 2)[0];
        var rooted = path.StartsWith('/') && !path.StartsWith("//", StringComparison.Ordinal);
        var clean = !pathPart.Split('/').Any(segment => segment == ".." || segment == ".");
        var noFragment = !path.Contains('#', StringComparison.Ordinal);
        var noAbsolute = !path.Contains("://", StringComparison.Ordinal);
        var neverSent = !NeverSent.Any(never => pathPart.StartsWith(never, StringComparison.OrdinalIgnoreCase));
        var noPeaFile = !pathPart.EndsWith("/pea", StringComparison.OrdinalIgnoreCase);
        return rooted && clean && noFragment && noAbsolute && neverSent && noPeaFile;
    }

    /// <summary>
    /// 408, 429 and every status of 500 or more.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status) =>
        status == HttpStatusCode.RequestTimeout ||
        status == HttpStatusCode.TooManyRequests ||
        (int)status >= 500;

    /// <summary>
    /// OperationCanceledException is included, so callers check their own token to tell a
    /// per-attempt timeout from cancellation.
    /// </summary>
    internal static bool IsTransport(Exception ex) =>
        ex is HttpRequestException or TimeoutRejectedException or OperationCanceledException or
            TimeoutException;

    /// <summary>
    /// One attempt, no retries; passing signIn keeps the session token off the request.
    /// </summary>
    private Task<EcsResponse> SignInOnceAsync(EcsSignInMethod method, AuthenticationHeaderValue? basic, string? json,
        CancellationToken ct) =>
        method switch
        {
            EcsSignInMethod.MgmtLogin => SendOnceAsync(HttpMethod.Get, "/mgmt/login", null, null,
                EcsConstants.RequestTimeout, 1, ct, basic, method),
            EcsSignInMethod.MgmtAuthLogin => SendOnceAsync(HttpMethod.Post, "/mgmt/auth/login", json,
                null, EcsConstants.RequestTimeout, 1, ct, signIn: method),
            _ => SendOnceAsync(HttpMethod.Get, "/login", null, null,
                EcsConstants.RequestTimeout, 1, ct, basic, method)
        };

    private async Task<EcsResponse> SendOnceAsync(HttpMethod method, string path, string? body,
        IReadOnlyDictionary<string, string>? headers, TimeSpan timeout, int attempt, CancellationToken ct,
        AuthenticationHeaderValue? authorization = null, EcsSignInMethod? signIn = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, path));
        // Flag set on every request this class sends.
        request.Options.Set(ModuleHttpRegistrationExtensions.SendOnceRequestOption, true);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        // Basic sign-in sends Authorization; ordinary requests send the current token;
        // MgmtAuthLogin sends neither.
        if (authorization is not null)
        {
            request.Headers.Authorization = authorization;
        }
        else if (signIn is null && _token is { } token)
        {
            request.Headers.TryAddWithoutValidation("X-SDS-AUTH-TOKEN", token);
        }

        // Caller headers are added without validation after the auth headers.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        // When this per-attempt limit fires, the cancellation counts as a transport failure
        // because ct itself is not canceled.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var stopwatch = Stopwatch.StartNew();
        var verb = method.Method;
        try
        {
            // Reading headers first lets the token header be taken before the body is read under
            // the same limit.
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            // The GET sign-ins return the token in a header; an empty value leaves the previous
            // token in place.
            if (signIn is not null && signIn != EcsSignInMethod.MgmtAuthLogin && response.IsSuccessStatusCode &&
                response.Headers.TryGetValues("X-SDS-AUTH-TOKEN", out var issued))
            {
                var freshToken = issued.FirstOrDefault();
                if (freshToken is { Length: > 0 })
                {
                    _token = freshToken;
                }
            }

            byte[] content;
            try
            {
                content = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
            }
            catch (Exception readFailure) when (signIn is not null && !response.IsSuccessStatusCode &&
                                                IsTransport(readFailure) && !ct.IsCancellationRequested)
            {
                content = [];
            }

            var responseText = Decode(content, response.Content.Headers.ContentType?.CharSet);
            // MgmtAuthLogin returns the token in the access_token field of the JSON body.
            if (signIn == EcsSignInMethod.MgmtAuthLogin && response.IsSuccessStatusCode &&
                AccessToken(responseText) is { } issuedToken)
            {
                _token = issuedToken;
            }

            if (signIn is not null)
            {
                // Sign-in bodies are blanked before being logged or returned.
                responseText = string.Empty;
            }

            // Ordinary requests only: 401, or 302 to a login page, means the session ended.
            var sessionEnded = signIn is null &&
                               (response.StatusCode == HttpStatusCode.Unauthorized ||
                                (response.StatusCode == HttpStatusCode.Found &&
                                 IsLoginRedirect(response.Headers.Location)));
            // An error body is logged only for failed requests that are not sign-ins.
            _requestLog.Add(verb, path, ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture),
                stopwatch.Elapsed, content.Length, attempt,
                errorBody: response.IsSuccessStatusCode || signIn is not null ? null : responseText, port: Port);
            return new EcsResponse(verb, path, response.StatusCode, responseText)
            {
                Bytes = content.Length,
                SessionEnded = sessionEnded
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation is logged as "canceled"; per-attempt timeouts reach the next
            // catch and are logged by exception type.
            _requestLog.Add(verb, path, "canceled", stopwatch.Elapsed, errorBody: null,
                attempt: attempt, port: Port);
            throw;
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            _requestLog.Add(verb, path, ex.GetType().Name, stopwatch.Elapsed, errorBody: null,
                attempt: attempt, port: Port);
            throw;
        }
    }

    /// <summary>
    /// The non-empty access_token string, or null.
    /// </summary>
    private static string? AccessToken(string body) =>
        EcsJson.String(EcsJson.Parse(body), "access_token") is { Length: > 0 } token ? token : null;

    private static bool IsLoginRedirect(Uri? location) => location is null ||
        (location.IsAbsoluteUri ? location.AbsolutePath : location.OriginalString.Split('?', 2)[0])
            .TrimEnd('/').EndsWith("/login", StringComparison.OrdinalIgnoreCase);

    private static string Decode(byte[] content, string? charset)
    {
        var encoding = Encoding.UTF8;
        if (!string.IsNullOrWhiteSpace(charset))
        {
            try
            {
                // Quotes and spaces around the charset are trimmed; an unknown name keeps UTF-8.
                encoding = Encoding.GetEncoding(charset.Trim('"', ' '));
            }
            catch (ArgumentException)
            {
            }
        }

        var bytes = content.AsSpan();
        var preamble = encoding.Preamble;
        // A leading byte-order mark matching the encoding is removed so it does not appear in the
        // text.
        if (!preamble.IsEmpty && bytes.StartsWith(preamble))
        {
            bytes = bytes[preamble.Length..];
        }

        return encoding.GetString(bytes);
    }
}
