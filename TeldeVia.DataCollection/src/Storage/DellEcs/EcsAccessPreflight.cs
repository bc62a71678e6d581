using System.Net;
using System.Text.Json;
using Polly.Timeout;
using TeldeVia.Core.Services;

namespace TeldeVia.DataCollection.Storage.DellEcs;
using File = System.IO.File;

/// <summary>
/// The ECS admin reads a scan makes, with fixes that name what is wrong when a read or the
/// sign-in fails.
/// </summary>
internal static class EcsAccessPreflight
{
	/// <summary>
	/// The snake_case policy names properties in the JSON file, for example Namespace becomes
	/// "namespace". It also names the anonymous wrapper's checks and gaps.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		WriteIndented = true,
	};

	/// <summary>
	/// Status holds a value from Status(HttpStatusCode), such as "ok" or "http_500".
	/// </summary>
	internal sealed record Check(string Name, string Method, string Path, string Status);

	/// <summary>
	/// A read the run lost, with its reason and the fix.
	/// </summary>
	internal sealed record Gap(string Area, string Reason, string Fix, string? Detail = null,
		string? Namespace = null);

	/// <summary>
	/// Any 2xx gives "ok". Other codes, such as 500, become "http_500", so each check and gap
	/// carries a stable lower-case status.
	/// </summary>
	internal static string Status(HttpStatusCode status) => status switch
	{
		>= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices => "ok",
		HttpStatusCode.Unauthorized => "unauthorized",
		HttpStatusCode.Forbidden => "permission_denied",
		HttpStatusCode.NotFound => "not_found",
		_ => $"http_{(int)status}",
	};

	/// <summary>
	/// ECS refused the user name or password. Nothing else is tried: ECS can lock an account
	/// after repeated refused sign-ins.
	/// </summary>
	internal static EcsStopException WrongCredentials()
		=> new(EcsStop.WrongCredentials,
			"ECS refused the user name or password. Check them, and that the account is an ECS "
			+ "management user (not an object user); a domain user signs in as user@domain. ECS can "
			+ "lock an account after repeated refused sign-ins (three by default when password rules "
			+ "are on), so nothing else was tried.");

	/// <summary>
	/// A domain account signs in as <c>user@domain</c>.
	/// </summary>
	internal static EcsStopException DomainUserForm()
		=> new(EcsStop.UserNameForm,
			"ECS signs domain users in as user@domain; enter the user name as user@domain.");

	/// <summary>
	/// The same stop, naming the other ports that were tried on the same address without an
	/// answer from the ECS management API.
	/// </summary>
	internal static EcsStopException AlsoTried(EcsStopException stop, IReadOnlyList<int> otherPorts)
	{
		// With no other ports, the original instance is returned unchanged so the message gains no
		// empty clause.
		if (otherPorts.Count == 0)
		{
			return stop;
		}
		// The reason and inner exception are carried over so that callers switching on Reason see
		// the same stop. Two ports 80 and 8443 read as "port 80 and port 8443".
		return new EcsStopException(stop.Reason, stop.Message +
			" TeldeVia also tried port " + string.Join(" and port ", otherPorts) +
			" on the same address and got no answer from the ECS management API there either.",
			stop.InnerException);
	}

	/// <summary>
	/// The stop for a sign-in answer that gave no authenticated session token. HTTP 401 is a
	/// refused user name or password; a success with no token is read as an answer that is not
	/// the ECS management API.
	/// </summary>
	internal static EcsStopException StopForLoginAnswer(EcsResponse response, string host,
		int port)
	{
		// A success status can also reach this point, because the caller found no session token in
		// it. That case falls to the default arm and is worded as not ECS.
		return response.Status switch
		{
			HttpStatusCode.Unauthorized => WrongCredentials(),
			HttpStatusCode.Forbidden => new EcsStopException(EcsStop.SignInRefused,
				"ECS refused the sign-in (HTTP 403 for " + response.Path +
				"). Check that the account is an ECS management user (not an object user) " +
				"and that it is not locked or disabled."),
			HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => new EcsStopException(
				EcsStop.Busy,
				host + ":" + port + " answered, but ECS is busy or temporarily unavailable " +
				"(HTTP " + (int)response.Status + " for " + response.Path + "). " +
				"Wait a few minutes and try the scan again."),
			_ => new EcsStopException(EcsStop.NotEcs,
				host + ":" + port + " answered, but not as the ECS management API " +
				"(HTTP " + (int)response.Status + " for " + response.Path +
				(response.IsSuccess ? " with no session token" : "") + "). " +
				"Check that the address is an ECS or ObjectScale node and that the port is its " +
				"management port, " + EcsConstants.DefaultPort + " by default."),
		};
	}

	/// <summary>
	/// The same stop for a secure-connection fault, with where the ECS management API can be
	/// opened in a browser to check it.
	/// </summary>
	internal static EcsStopException WithBrowserStep(EcsStopException stop, string host, int port)
		=> stop.Reason is EcsStop.Certificate or EcsStop.Tls or EcsStop.Ciphers or EcsStop.Protocol
			? new EcsStopException(stop.Reason, stop.Message +
				" To check, open the ECS management address " + BrowserAddress(host, port) +
				" in a browser on this computer. If it does not open, check the address, port, " +
				"proxy and firewall; if it opens but the scan cannot connect, this computer's " +
				"Windows TLS settings are the likely cause.", stop.InnerException)
			: stop;

	internal static string BrowserAddress(string host, int port)
		=> "https://" + new UriBuilder(Uri.UriSchemeHttps, host, port).Uri.Host + ":" + port;

	internal static EcsStopException StopForTransport(Exception ex, string host, int port)
	{
		// This check runs before classification, so a cancelled or timed-out read is reported as a
		// timeout rather than as unreachable. This includes cancellation from the caller's token.
		if (ex is TimeoutRejectedException or TimeoutException or OperationCanceledException)
		{
			return new EcsStopException(EcsStop.Timeout,
				host + ":" + port + " did not answer in time. Check that ECS is running and that " +
				"HTTPS port " + port + " is open from this computer.", ex);
		}

		// Anything not classed as a certificate fault, such as DNS failure or a refused
		// connection, is reported as unreachable. The message names TLS 1.2 because a protocol
		// mismatch can also surface this way.
		return ScanError.Classify(ex) is ScanFailureKind.TlsError
			? new EcsStopException(EcsStop.Certificate,
				"The secure connection to " + host + ":" + port + " failed. ECS needs TLS 1.2 or " +
				"later; if certificate checking was asked for, the certificate must be trusted by " +
				"this computer.", ex)
			: new EcsStopException(EcsStop.Unreachable,
				"Could not connect to " + host + ":" + port + ". Check the address, and that " +
				"HTTPS port " + port + " is open from this computer to an ECS node.", ex);
	}

	internal static Gap GapFor(string area, EcsResponse response)
	{
		var reason = Status(response.Status);
		// Found is grouped with 401, because a redirect during the scan is treated as the session
		// having ended.
		var fix = response.Status switch
		{
			HttpStatusCode.Found or HttpStatusCode.Unauthorized
				=> "ECS ended the session during the scan; run the scan again.",
			HttpStatusCode.Forbidden
				=> "The account may not read " + area + ". Give it the System Monitor role.",
			HttpStatusCode.NotFound
				=> "This ECS does not offer " + area + ".",
			_ => "ECS answered HTTP " + (int)response.Status + " for " + area +
				"; run the scan again, and if it repeats send the scan folder to ObroLix.",
		};
		// Detail holds the error text from the answer body, so the file records what ECS said as
		// well as the status.
		return new Gap(area, reason, fix, EcsJson.ErrorMessage(response.Body));
	}

	/// <summary>
	/// EcsStoppedAnsweringException means the read was skipped without being sent, so it gets
	/// "not_sent" and not a timeout.
	/// </summary>
	internal static Gap GapFor(string area, Exception ex) => ex is EcsStoppedAnsweringException
		? new Gap(area, "not_sent", "ECS stopped answering during the scan, so the " + area +
			" read was not sent; run the scan again when ECS answers.")
		: new Gap(area, ex is TimeoutRejectedException or TimeoutException or OperationCanceledException
			? "timeout" : "no_answer", "ECS did not answer the " + area + " read; run the scan again later.");

	internal static async Task WriteAsync(string directory, IReadOnlyList<Check> checks,
		IReadOnlyList<Gap> gaps, CancellationToken ct)
	{
		// The file is overwritten on each run, so only the latest preflight is kept in the scan
		// folder.
		var json = JsonSerializer.Serialize(new { checks, gaps }, JsonOptions);
		await File.WriteAllTextAsync(Path.Join(directory, "ecs_access_preflight.json"), json, ct)
			.ConfigureAwait(false);
	}
}
