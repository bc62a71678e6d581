using System.Diagnostics.CodeAnalysis;
using TeldeVia.Core.Models;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// Sign-in endpoints to try, in order of how often they are used.
/// </summary>
internal enum EcsSignInMethod
{
    /// <summary>
    /// Most common: Basic header to /login returns X-SDS-AUTH-TOKEN.
    /// </summary>
    Login,

    /// <summary>
    /// EMC legacy management API. Same wire shape as Login.
    /// </summary>
    MgmtLogin,

    /// <summary>
    /// EMC legacy management API, alternative path.
    /// </summary>
    MgmtAuthLogin
}

/// <summary>
/// Reasons a live ECS collection stops before gathering data.
/// </summary>
internal enum EcsStop
{
    Unreachable,
    Certificate,
    Timeout,
    NotEcs,
    WrongCredentials,
    SignInRefused,
    Busy,

    /// <summary>
    /// The position expected a JSON sign-in body but the server returned a
    /// form <c>&lt;input … name="userName" …&gt;</c> page.
    /// </summary>
    UserNameForm,
    Tls,
    Ciphers,
    Protocol
}
