namespace TeldeVia.Core.Auth;

/// <summary>
/// Outcome of an authenticator step.
/// </summary>
public sealed record AuthOutcome(
    bool Success,
    IAuthSession Session,
    AuthStyle Style,
    string? Message = null,
    UiAction UiAction = UiAction.None,
    AuthSeverity Severity = AuthSeverity.Unknown)
{
    /// <summary>The same outcome with the style first and the rest named as they are read out.</summary>
    public AuthOutcome(bool success, AuthStyle style, IAuthSession? session = null, string? reason = null,
        UiAction action = UiAction.None, AuthSeverity severity = AuthSeverity.Unknown)
        : this(success, session!, style, reason, action, severity)
    {
    }
}

/// <summary>
/// Classifies probe failures so the user can be routed to the right
/// recovery affordance.
/// </summary>
public enum AuthSeverity
{
    Unknown,
    Connectivity,
    Tls,
    Auth,
    FatalForRow,
    Info,
    Failure,
    Warning,
    Error,
}

/// <summary>UI follow-up requested by an authenticator step.</summary>
public enum UiAction
{
    /// <summary>
    /// None is the default follow-up, so an outcome leaves the UI untouched unless a step asks
    /// otherwise.
    /// </summary>
    None,
    ClearPassword,
    PromptCredentials,
    RetryCredentials,
    Retype,
    CheckSignInDetails,
}
