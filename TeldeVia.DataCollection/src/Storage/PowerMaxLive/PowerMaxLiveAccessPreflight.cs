using System.Net;
using System.Text.Json;
using TeldeVia.Core.Models;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;
using File = System.IO.File;

/// <summary>
/// What the scan asked Unisphere, and what it found about what the account is allowed to read.
/// </summary>
/// <remarks>
/// <para>
/// The log is <c>powermax_live_access_preflight.json</c>: every check the preflight made and every gap
/// an account that signed in could still not read.
/// </para>
/// <para>
/// A server that cannot be read at all is a <see cref="PowerMaxLiveStopException"/> with the reason and
/// the remedy in its message rather than a gap.
/// </para>
/// </remarks>
internal static class PowerMaxLiveAccessPreflight
{
    /// <summary>
    /// Snake-case names keep the log's keys in the same style as Unisphere's own JSON fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true };

    /// <summary>How a call answered, by name rather than by number.</summary>
    internal static string Status(HttpStatusCode status) => (int)status switch
    {
        >= 200 and < 300 => "ok",
        (int)HttpStatusCode.Unauthorized => "unauthorized",
        (int)HttpStatusCode.Forbidden => "permission_denied",
        (int)HttpStatusCode.NotFound => "not_found",
        var other => $"http_{other}",
    };

    /// <summary>
    /// Say why a server that did not answer the version endpoint as Unisphere cannot be read.
    ///
    /// A 401 or 403 means it <em>is</em> a REST server and refused the account, so that is the part the
    /// operator can act on, and the browser step is not given.
    /// </summary>
    internal static PowerMaxLiveStopException StopForVersionAnswer(UnisphereResponse response, string host, int port)
    {
        // Only 401 and 403 get their own stop; every other status, including 404 and 5xx, is
        // reported as not being Unisphere with the browser check added.
        return response.Status switch
        {
            HttpStatusCode.Unauthorized => WrongCredentials(),
            HttpStatusCode.Forbidden => MissingRole(),
            _ => new PowerMaxLiveStopException(
                    PowerMaxLiveStop.NotUnisphere,
                    $"{host}:{port} answered, but not as Unisphere for PowerMax (HTTP {(int)response.Status} for {response.Path}). " +
                    "Check that the address is the Unisphere for PowerMax management address and that the port is its REST port, 8443 by default." +
                    BrowserStep(host, port)),
        };
    }

    /// <summary>
    /// True when the server said it cannot serve the account <em>right now</em> — 429, or a status of
    /// 500 or above. Not to be confused with a 401/403, which are a refusal for the account.
    /// </summary>
    internal static bool IsBusy(HttpStatusCode status)
    {
        // Any status of 500 or above counts, not only 503, so a server fault is reported as busy
        // rather than as a refusal.
        return status == HttpStatusCode.TooManyRequests || (int)status >= 500;
    }

    /// <summary>
    /// The busy answer, as its own stop. The message names the statuses and the remedy: waiting, or
    /// pointing at the active Unisphere of a high-availability pair.
    /// </summary>
    internal static PowerMaxLiveStopException Busy(UnisphereResponse versionAnswer, UnisphereResponse arraysAnswer, string host, int port)
    {
        return new PowerMaxLiveStopException(
            PowerMaxLiveStop.Busy,
            $"{host}:{port} answered, but Unisphere is busy or temporarily unavailable (HTTP {(int)versionAnswer.Status} for {versionAnswer.Path}" +
            (arraysAnswer.Status == versionAnswer.Status ? " and for the array list" : $", HTTP {(int)arraysAnswer.Status} for the array list") +
            "). Wait a few minutes and try the scan again; if this is the standby Unisphere of a high-availability pair, run the scan against the active one.");
    }

    /// <summary>
    /// The one remaining manual step: opening Unisphere in a browser on this computer, which shows a
    /// certificate or network problem the scan cannot describe. Only ever a remedy text.
    /// </summary>
    private static string BrowserStep(string host, int port)
    {
        // Taking the host from UriBuilder puts it in URI form (an IPv6 address is bracketed)
        // before the port is appended.
        string url = new UriBuilder(Uri.UriSchemeHttps, host, port).Uri.Host + ":" + port;
        return $" To check, open Unisphere at https://{url} in a browser on this computer. " +
            "If it does not open, check the address, port, proxy and firewall; if it opens but the scan cannot connect, " +
            "this computer's Windows TLS settings are the likely cause.";
    }

    /// <summary>
    /// The 401 stop.
    /// </summary>
    internal static PowerMaxLiveStopException WrongCredentials()
    {
        return new PowerMaxLiveStopException(
            PowerMaxLiveStop.WrongCredentials,
            "Unisphere refused the user name or password. Check them, and that the account is a Unisphere user (local or LDAP). " +
            "User names are case-sensitive, and a directory user may need to be entered as user@domain or DOMAIN\\user, as it is named in Unisphere.");
    }

    /// <summary>
    /// The 403 stop: signed in, but not allowed to read. An area's own 403 is a gap, but when the
    /// account cannot even read the <em>array list</em> there is no inventory to keep a gap against.
    /// </summary>
    internal static PowerMaxLiveStopException MissingRole()
    {
        return new PowerMaxLiveStopException(
            PowerMaxLiveStop.MissingRole,
            "The account signed in but may not read the arrays. " +
            "Give it the Monitor role for inventory and the PerfMonitor role for performance.");
    }

    /// <summary>
    /// The stop for a server whose offered REST API versions this tool does not read, or that answered
    /// the array list at none of the versions tried.
    /// </summary>
    internal static PowerMaxLiveStopException UnsupportedVersion(PowerMaxLiveApiVersion version, IReadOnlyList<string> tried = null)
    {
        // The version list falls back from the supported list to the single reported version, then
        // to "none", so the message never shows an empty list.
        return new PowerMaxLiveStopException( PowerMaxLiveStop.UnsupportedVersion,
            $"Unisphere {version.UnisphereVersion ?? "(unknown version)"} offers REST API versions " +
            $"{(version.SupportedApiVersions.Count > 0 ? string.Join(", ", version.SupportedApiVersions) : version.ReportedApiVersion ?? "none")}" +
            $"{(tried is { Count: > 0 } ? ", and answered the array list at none of the versions tried (" + string.Join(", ", tried) + "). " : ". ")}" +
            "PowerMax Live works with Unisphere for PowerMax 9.0 to 9.2 and 10.0 to 10.3.");
    }

    /// <summary>
    /// A failed call, named: a timeout, a failed secure connection, or a connect that did not happen.
    /// </summary>
    internal static PowerMaxLiveStopException StopForTransport(Exception ex, string host, int port)
    {
        // Timeouts come from the Polly policy, the runtime or HttpClient's own cancellation, and
        // all three are told to the operator as "did not answer in time".
        if (ex is Polly.Timeout.TimeoutRejectedException or TimeoutException or TaskCanceledException)
        {
            return new PowerMaxLiveStopException(
                PowerMaxLiveStop.Timeout,
                $"{host}:{port} did not answer in time. Check that Unisphere is running and that HTTPS port {port} is open from this computer." +
                BrowserStep(host, port), ex);
        }

        // Timeouts are checked first, so a timed-out TLS handshake is reported as a timeout rather
        // than a certificate problem.
        if (ScanError.Classify(ex) == ScanFailureKind.TlsError)
        {
            return new PowerMaxLiveStopException(
                PowerMaxLiveStop.Certificate,
                $"The secure connection to {host}:{port} failed. Unisphere needs TLS 1.2 or later; " +
                "if certificate checking was asked for, the certificate must be trusted by this computer." +
                BrowserStep(host, port), ex);
        }

        // Anything that is neither a timeout nor a secure-connection failure is treated as a
        // connection that never happened.
        return new PowerMaxLiveStopException(
            PowerMaxLiveStop.Unreachable,
            $"Could not connect to {host}:{port}. Check the address, and that HTTPS port {port} is open from " +
            $"this computer to Unisphere." + BrowserStep(host, port), ex);
    }

    /// <summary>One request the preflight did or skipped.</summary>
    internal sealed record Check(string Name, string Method, string Path, string Status);

    /// <summary>What an account that signed in could still not do.</summary>
    internal sealed record Gap(string SymmetrixId, string Area, string Reason, string Fix);

    /// <summary>
    /// A per-area answer becomes a gap with a status name and a remedy, so one refused area does
    /// not end the array's scan.
    /// </summary>
    internal static Gap GapFor(string symmetrixId, string area, UnisphereResponse response)
    {
        string reason = Status(response.Status);
        // A 403 on a performance area names PerfMonitor, because Monitor alone covers only
        // inventory.
        string fix = response.Status switch
        {
            HttpStatusCode.Forbidden when area.StartsWith("performance", StringComparison.Ordinal) =>
                "Give the account the PerfMonitor role; Monitor allows inventory only.",
            HttpStatusCode.Forbidden => "Give the account the Monitor role.",
            HttpStatusCode.NotFound => "This Unisphere does not offer " + response.Path + ".",
            _ => $"Unisphere answered HTTP {(int)response.Status}" +
                 (UnisphereJson.ErrorMessage(response.Body) is { } message ? $": {message}" : "."),
        };
        return new Gap(symmetrixId, area, reason, fix);
    }

    /// <summary>
    /// Whether a per-area failure is a gap to record and continue past rather than the run's end.
    ///
    /// <para>
    /// A lost sign-in ends the run, and a cancelled read is the operator's stop, not the array's:
    /// cancellation is never recorded as an access gap.
    /// </para>
    /// </summary>
    internal static bool IsReadFailure(Exception ex, CancellationToken ct)
    {
        // A lost sign-in ends the whole run and is recorded by SignInRefused, so it is never
        // turned into a per-area gap.
        if (ex is PowerMaxLiveSignInRefusedException)
            return false;

        // A cancellation counts as a read failure only when this token was not cancelled, so a
        // timeout that shows up as a cancellation is still recorded as a gap.
        return ex is not OperationCanceledException || !ct.IsCancellationRequested;
    }

    /// <summary>
    /// The gap recorded when a run stops because the account could not sign in any more.
    ///
    /// The fixes name the ways Unisphere ends a working session without anyone signing out — a
    /// changed password, a locked or disabled account, a session limit — in the operator's terms
    /// rather than as a bare HTTP 401. Whatever had been read before the stop is kept.
    /// </summary>
    internal static Gap SignInRefused(int refusals, string partlyRead, int notRead)
    {
        // The gap has no array id because it covers the whole scan; the partly-read array and the
        // unread count are named only when there are any.
        return new Gap(null, "scan", "sign_in_refused", $"Unisphere stopped accepting the sign-in part way through the scan: {refusals} requests in a row were refused (HTTP 401), " +
                     "so no further requests were sent. Everything read before that is kept" + (partlyRead is null ? string.Empty : "; array " + partlyRead + " was only partly read") + (notRead > 0 ? $"; {notRead} array(s) were not read" : string.Empty) + ". " +
                     "Check whether the account's password was changed, the account was locked or disabled, or a Unisphere session limit was reached, then run the scan again.");
    }

    internal static Gap GapFor(string symmetrixId, string area, Exception ex)
    {
        // Timeout types give "timeout" and every other exception gives "no_answer"; both share a
        // retry-later remedy.
        return new Gap(symmetrixId, area, ex is Polly.Timeout.TimeoutRejectedException or TimeoutException or TaskCanceledException ? "timeout" : "no_answer", "Unisphere did not answer this read; run the scan again later.");
    }

    internal static async Task WriteAsync(string directory, IReadOnlyList<Check> checks, IReadOnlyList<Gap> gaps, CancellationToken ct)
    {
        // One object holds both lists, so the file always has a checks key and a gaps key, even
        // when either list is empty.
        string json = JsonSerializer.Serialize(new { checks, gaps }, JsonOptions);
        await File.WriteAllTextAsync(Path.Join(directory, "powermax_live_access_preflight.json"), json, ct).ConfigureAwait(false);
    }
}
