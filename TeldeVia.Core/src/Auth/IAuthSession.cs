using System.Net;

namespace TeldeVia.Core.Auth;

/// <summary>Authentication scheme applied by a session.</summary>
public enum AuthStyle
{
    None,
    Basic,
    BearerJwt,
    Cookie,
    ModuleSession,
    Vmware,
}

/// <summary>An authenticated session that decorates outgoing requests.</summary>
public interface IAuthSession : IAsyncDisposable
{
    /// <summary>
    /// Reports which scheme Apply adds to a request, so callers can tell sessions apart without
    /// casting.
    /// </summary>
    AuthStyle Style { get; }

    bool IsExpired { get; }

    /// <summary>
    /// Adds this session's credentials to one outgoing request; it is called once for each request.
    /// </summary>
    void Apply(HttpRequestMessage request);

    /// <summary>
    /// Tells the session how the server answered a request it decorated (e.g. 401), so a session
    /// that can sign in again does so before the next Apply; one that can't ignores it.
    /// </summary>
    void Advance(HttpStatusCode status) { }
}
