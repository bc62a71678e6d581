/*
 * Four IAuthSession implementations, one per AuthStyle: none, Basic, bearer token, and cookies
 * with an optional CSRF header. Each decorates the outgoing request in Apply. None of them reports
 * expiry or holds anything to release, so DisposeAsync completes at once. None overrides Advance,
 * so each gets the interface's empty default and ignores status feedback.
 */
using System.Net.Http.Headers;
using System.Text;

namespace TeldeVia.Core.Auth;

/// <summary>Session for modules that need no authentication.</summary>
public sealed class NoAuthSession : IAuthSession
{
    public AuthStyle Style => AuthStyle.None;

    public bool IsExpired => false;

    public void Apply(HttpRequestMessage request)
    {
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Session that sends HTTP Basic credentials.</summary>
public sealed class BasicAuthSession : IAuthSession
{
    private readonly string _b64;

    public BasicAuthSession(string base64UserColonPass)
    {
        _b64 = base64UserColonPass ?? throw new ArgumentNullException(nameof(base64UserColonPass));
    }

    /// <summary>
    /// Joins the two values with a colon and base64-encodes the ASCII bytes; for example "ab" and
    /// "cd" give "ab:cd" and then "YWI6Y2Q=". Characters outside ASCII become '?', and a colon
    /// inside the username is not escaped.
    /// </summary>
    public static BasicAuthSession FromPlain(string username, string password) =>
        new(Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password)));

    public AuthStyle Style => AuthStyle.Basic;

    public bool IsExpired => false;

    public void Apply(HttpRequestMessage request)
    {
        // Assigning Authorization replaces any Authorization header already set on the request;
        // the same holds for the bearer session.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", _b64);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Session that sends a bearer token.</summary>
public sealed class BearerTokenSession : IAuthSession
{
    private readonly string _token;

    public BearerTokenSession(string token)
    {
        _token = token ?? throw new ArgumentNullException(nameof(token));
    }

    public AuthStyle Style => AuthStyle.BearerJwt;

    public bool IsExpired => false;

    public void Apply(HttpRequestMessage request)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Session that sends cookies and an optional CSRF header.</summary>
public sealed class CookieAuthSession : IAuthSession
{
    private readonly IReadOnlyDictionary<string, string> _cookies;
    private readonly string? _csrfHeaderName;
    private readonly string? _csrfToken;

    public CookieAuthSession(
        IReadOnlyDictionary<string, string> cookies,
        string? csrfHeaderName = null,
        string? csrfToken = null)
    {
        _cookies = cookies ?? throw new ArgumentNullException(nameof(cookies));
        _csrfHeaderName = csrfHeaderName;
        _csrfToken = csrfToken;
    }

    public AuthStyle Style => AuthStyle.Cookie;

    public bool IsExpired => false;

    public void Apply(HttpRequestMessage request)
    {
        if (_cookies.Count > 0)
        {
            // Pairs are joined in dictionary order with no encoding; for example {a: 1, b: 2}
            // gives "a=1; b=2". An empty dictionary adds no Cookie header at all.
            var cookieHeader = string.Join("; ", _cookies.Select(kv => kv.Key + "=" + kv.Value));
            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
        }

        // The CSRF header is sent only when both the name and the token are non-blank; either one
        // alone sends nothing.
        if (!string.IsNullOrWhiteSpace(_csrfHeaderName) && !string.IsNullOrWhiteSpace(_csrfToken))
        {
            request.Headers.TryAddWithoutValidation(_csrfHeaderName, _csrfToken);
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
