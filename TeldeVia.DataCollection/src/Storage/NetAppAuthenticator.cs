/*
 * Turns supplied credentials into a Basic session for the NetApp module, rejecting a blank
 * username and otherwise reporting success, returned as already-completed tasks.
 */
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;

namespace TeldeVia.DataCollection.Storage;

public sealed class NetAppAuthenticator : IAuthenticator
{
    private readonly ILogger<NetAppAuthenticator> _logger;

    public NetAppAuthenticator(ILogger<NetAppAuthenticator> logger)
    {
        _logger = logger;
    }

    public string Module => "NetApp";

    public Task<AuthOutcome> AuthenticateAsync(AuthInput input, CancellationToken ct = default)
    {
        // Null, empty or whitespace-only usernames fail before any session exists, and the outcome
        // asks the UI to retry credentials.
        if (string.IsNullOrWhiteSpace(input.Username))
            return Task.FromResult(new AuthOutcome(
                Success: false,
                Session: null,
                Style: AuthStyle.Basic,
                Message: "Username is empty.",
                UiAction: UiAction.RetryCredentials,
                Severity: AuthSeverity.Error));

        // A null password becomes an empty string, so a username alone still yields a session.
        var session = BasicAuthSession.FromPlain(input.Username, input.Password ?? string.Empty);
        _logger.LogDebug("NetAppAuthenticator: created Basic session for {Host}:{Port}", input.Host, input.Port);

        // No request reaches the host here; success only means the session object was built.
        return Task.FromResult(new AuthOutcome(
            Success: true,
            Session: session,
            Style: AuthStyle.Basic,
            Message: "Basic authentication session established."));
    }
}
