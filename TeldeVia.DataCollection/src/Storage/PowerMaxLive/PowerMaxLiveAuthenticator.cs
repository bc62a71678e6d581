using System.Text;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>
/// Builds the HTTP Basic credential for one scan, taken from the user.
///
/// The credential is kept in memory and never written to the log. The module checks only that a
/// user name was supplied.
/// </summary>
public sealed class PowerMaxLiveAuthenticator : IAuthenticator
{
    private readonly ILogger<PowerMaxLiveAuthenticator> _logger;

    public PowerMaxLiveAuthenticator(ILogger<PowerMaxLiveAuthenticator> logger)
    {
        _logger = logger;
    }

    public string Module => "PowerMaxLive";

    /// <inheritdoc />
    public Task<AuthOutcome> AuthenticateAsync(AuthInput input, CancellationToken ct = default)
    {
        // A blank or whitespace-only name stops here; the password is never checked and may be
        // null or empty.
        if (string.IsNullOrWhiteSpace(input.Username))
        {
            return Task.FromResult(new AuthOutcome(
                Success: false, Session: null, Style: AuthStyle.Basic,
                Message: "Username is required.",
                UiAction: UiAction.PromptCredentials,
                Severity: AuthSeverity.FatalForRow));
        }

        // Basic credential is base64 of "user:password" in UTF-8, so "ann" with "pw" encodes
        // "ann:pw"; a null password becomes "ann:".
        string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(input.Username + ":" + (input.Password ?? string.Empty)));

        var session = new BasicAuthSession(token);
        // Only the user name is logged, never the token or password.
        _logger.LogDebug("PowerMax Live: prepared HTTP Basic credentials for user {Username}", input.Username);

        return Task.FromResult(new AuthOutcome(
            Success: true,
            Session: session,
            Style: AuthStyle.Basic,
            Message: "Basic authentication configured.",
            UiAction: UiAction.None,
            Severity: AuthSeverity.Info));
    }
}
