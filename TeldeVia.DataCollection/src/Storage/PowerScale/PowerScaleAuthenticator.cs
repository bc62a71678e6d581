/*
 * Builds a Basic authentication session for the PowerScale module from the supplied username and
 * password, wrapping the result in an AuthOutcome.
 */
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;

namespace TeldeVia.DataCollection.Storage.PowerScale;

public sealed class PowerScaleAuthenticator : IAuthenticator
{
    private readonly ILogger<PowerScaleAuthenticator> _logger;

    public PowerScaleAuthenticator(ILogger<PowerScaleAuthenticator> logger)
    {
        _logger = logger;
    }

    public string Module => "PowerScale";

    public Task<AuthOutcome> AuthenticateAsync(
        AuthInput input,
        CancellationToken ct = default)
    {
        // Whitespace-only usernames also fail, and that outcome has no session and asks the UI to
        // retype.
        if (string.IsNullOrWhiteSpace(input.Username))
        {
            return Task.FromResult(new AuthOutcome(
                false,
                null,
                AuthStyle.Basic,
                "Username is required.",
                UiAction.Retype,
                AuthSeverity.Error));
        }

        // A null password becomes an empty string, so a username alone still yields a session.
        var session = BasicAuthSession.FromPlain(input.Username, input.Password ?? string.Empty);
        _logger.LogDebug("PowerScaleAuthenticator: Created Basic auth session for user {Username}", input.Username);
        // Success only means the session was built, because this method never checks the
        // credentials.
        return Task.FromResult(new AuthOutcome(
            true,
            session,
            AuthStyle.Basic,
            "Basic authentication configured.",
            UiAction.None,
            AuthSeverity.Info));
    }
}
