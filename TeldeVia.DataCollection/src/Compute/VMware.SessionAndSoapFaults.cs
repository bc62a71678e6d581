using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Models;
using TeldeVia.DataCollection.Models.Compute;

#pragma warning disable CS8602, CS8604

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// Orchestrates collection of runtime configurations, host state, VM state, and performance metrics from a vCenter instance.
/// Uses the SOAP API (vSphere Web Services) to interact with vCenter and retrieve relevant data for the TeldeVia platform.
/// </summary>
public partial class VMware : IDisposable, IAsyncDisposable
{
    internal void RecordUnresolvedPerformanceProfile(string profileName, ScanResult scanResult)
    {
        _logger.LogWarning(
            "VMware: {Profile} profile resolved to ZERO counters. No vSphere performance counters will be requested for this scan.",
            profileName);
        CollectionOutcome.SetStopReason(UnresolvedPerformanceProfileStopReason);
        var details = profileName + " profile matched no vCenter performance counters; vSphere performance collection was skipped.";
        // New details are appended on a new line so earlier scan details are kept. The result
        // carries no leading newline when none existed before.
        scanResult.ScanDetails = string.IsNullOrWhiteSpace(scanResult.ScanDetails)
            ? details
            : scanResult.ScanDetails + Environment.NewLine + details;
    }

    /// <summary>
    /// Records whether the vSAN service-version document produced a usable version.
    /// </summary>
    /// <remarks>
    /// GetVsanVersion returns null on a null client, an HTTP failure, an unparsable
    /// response or an empty service-version list - and also when vSAN is genuinely absent.
    /// Only the enabled case is a failure, so an environment without vSAN produces no
    /// vsanServiceVersions.xml expectation.
    /// </remarks>
    internal void RecordVsanVersionOutcome(bool vsanEnabled, string? version)
    {
        // A null or blank version counts as failed only when vSAN is enabled.
        if (vsanEnabled && string.IsNullOrWhiteSpace(version))
        {
            CollectionOutcome.Failed("vsanServiceVersions.xml");
        }
    }

    /// <summary>
    /// Converts a SOAP fault response into an exception that names the fault type.
    /// </summary>
    private static void ThrowIfVsanDetectionSoapFault(HttpResponseMessage response, string soap)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(soap);
        }
        catch (XmlException)
        {
            // An unparsable body is not a SOAP fault and is left to the caller's own handling, so
            // no exception is raised here.
            return;
        }

        var envelopeName = document.Root?.Name;
        var envelopeNamespace = envelopeName?.NamespaceName;
        // A fault is looked for only under a SOAP 1.1 or 1.2 Envelope/Body in the envelope's own
        // namespace. Other XML roots are ignored.
        var firstFault = (
            envelopeName?.LocalName != "Envelope"
            || envelopeNamespace != "http://schemas.xmlsoap.org/soap/envelope/"
                && envelopeNamespace != "http://www.w3.org/2003/05/soap-envelope"
            ? null
            : document.Root?.Element(document.Root.Name.Namespace + "Body")
                ?.Element(document.Root.Name.Namespace + "Fault")
        );
        if (firstFault is null)
        {
            return;
        }

        var detail = firstFault.Elements().FirstOrDefault(element =>
            element.Name.LocalName is "detail" or "Detail")
            ?.Elements().FirstOrDefault();
        // The xsi:type wins over the element name, and any prefix is dropped, so
        // "vim25:NoPermission" becomes "NoPermission". With no detail the name falls back to
        // "SOAPFault".
        var localName = ((string?)detail?.Attribute(((XNamespace)XsiNamespace) + "type")
            ?? detail?.Name.LocalName
            ?? "SOAPFault").Split(':').Last();
        // Only a non-empty ASCII identifier within the logged-name length limit reaches the
        // exception message. Anything else collapses to "SOAPFault".
        if (localName.Length is > MaximumLoggedUserNameLength or 0
            || localName.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
        {
            localName = "SOAPFault";
        }

        throw new HttpRequestException(
            $"VMware vSAN detection returned SOAP fault {localName} (HTTP {(int)response.StatusCode}).",
            null,
            response.StatusCode);
    }

    private XDocument ValidateCollectionResponse(HttpResponseMessage response, string soap, string request)
    {
        try
        {
            return ValidateCollectionResponseCore(response, soap, request);
        }
        catch (Exception) when (MarkInvalidAndContinue(response))
        {
            throw;
        }
    }

    private bool MarkInvalidAndContinue(HttpResponseMessage response)
    {
        MarkPerformanceResponseInvalid(response);
        return false;
    }

    private static XDocument ValidateCollectionResponseCore(
        HttpResponseMessage response,
        string soap,
        string request)
    {
        // The HTTP status is checked first, so a non-success status throws before the body is
        // parsed.
        response.EnsureSuccessStatusCode();
        var responseDocument = XDocument.Parse(soap);
        XNamespace soapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace soap12Namespace = "http://www.w3.org/2003/05/soap-envelope";
        var root = responseDocument.Root;
        var rootNamespace = root?.Name.Namespace ?? XNamespace.None;
        if (root?.Name.LocalName != "Envelope" || rootNamespace != soapNamespace && rootNamespace != soap12Namespace)
        {
            throw new InvalidDataException("VMware returned an invalid SOAP envelope.");
        }

        // A missing Body counts as zero elements and fails the exactly-one check below.
        var bodyElements = root.Element(rootNamespace + "Body")?.Elements().ToArray() ?? [];
        if (bodyElements.Length != 1)
        {
            throw new InvalidDataException("VMware returned a SOAP body without exactly one response.");
        }

        var response0 = bodyElements[0];
        if (response0.Name == rootNamespace + "Fault")
        {
            throw new InvalidDataException("VMware returned a SOAP fault or an empty SOAP body.");
        }

        var requestName = ExtractRequestNameFromXml(request);
        // "Unknown" means the request name could not be read, so only the namespace check applies
        // then.
        if (requestName != "Unknown" && response0.Name.LocalName != requestName + "Response")
        {
            throw new InvalidDataException("VMware returned an unexpected response for " + requestName + ".");
        }

        // Both the configured vSphere namespace and "urn:vsan" are accepted, because vSAN requests
        // share this validator.
        if (response0.Name.NamespaceName != Namespace && response0.Name.NamespaceName != "urn:vsan")
        {
            throw new InvalidDataException("VMware returned an unexpected response namespace.");
        }

        return responseDocument;
    }

    private async Task<(AuthOutcome Outcome, VMwareSignInFailure? Failure)> SignInAsync(
        IAuthenticator authenticator,
        AuthInput input,
        bool credentialsAcceptedEarlier,
        CancellationToken cancellationToken)
    {
        // Only VMwareAuthenticator exposes the machine-readable failure, but mid-scan
        // re-authentication can be handed the generic interface. Keep that generic path
        // free of the VMware-specific classifier and retry policy.
        if (authenticator is not VMwareAuthenticator vmware)
        {
            // The generic path returns no structured failure, so callers see a null Failure and no
            // retry is made.
            return (await authenticator.AuthenticateAsync(input, cancellationToken).ConfigureAwait(false), null);
        }

        var (outcome, failure) = await vmware.SignInAsync(input, cancellationToken).ConfigureAwait(false);

        // A first-time connection must keep status 401 visibility. Once the configuration
        // test proved these credentials and STS combination work, repeat a connectivity
        // blip once instead of discarding a valid multi-hour scan. Credential content is
        // never retried because a replacement password can legitimately arrive mid-scan.
        if (outcome.Success || !credentialsAcceptedEarlier || failure is null || !failure.IsTransient)
        {
            return (outcome, failure);
        }

        _logger.LogWarningSafe(
            "VMware: Mid-scan sign-in failed with a transient error; retrying once. Kind={Kind} HttpStatus={HttpStatus} ScanId={ScanId}",
            failure.Code,
            failure.HttpStatus,
            _vmwareDiagnosticScanId);
        // The delay honours cancellation, so a cancelled scan does not wait out the retry delay
        // before giving up.
        await Task.Delay(ReauthenticationRetryDelay, cancellationToken).ConfigureAwait(false);
        return await vmware.SignInAsync(input, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Classifies only the WS-Security identity fault emitted when a long-lived browser
    /// cookie expires. Keeping this expiry-specific avoids renewing on VMware errors that
    /// a replacement session cannot change.
    /// </summary>
    internal static bool IsVmwareSessionExpiredResponse(HttpStatusCode statusCode, string? soapResult)
    {
        // Any 401 is treated as an expired session, whatever the body contains.
        if (statusCode == HttpStatusCode.Unauthorized)
        {
            return true;
        }

        // Plain substring checks reject most bodies before any XML parse is attempted.
        if (string.IsNullOrWhiteSpace(soapResult)
            || !ContainsSoapFaultElement(soapResult)
            || !soapResult.Contains("NotAuthenticated", StringComparison.OrdinalIgnoreCase)
                && !soapResult.Contains(SessionNotAuthenticatedFaultString, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var envelope = XDocument.Parse(XmlHelper.StripWsuHeaders(soapResult)).Root;
            if (envelope?.Name.LocalName != "Envelope")
            {
                return false;
            }

            var body = envelope.Elements().FirstOrDefault(element => element.Name.LocalName == "Body");
            var fault = body?.Elements().FirstOrDefault(element => element.Name.LocalName == "Fault");
            if (fault is null)
            {
                return false;
            }
            XNamespace xsi = XsiNamespace;
            // A detail child marked xsi:nil="true" is accepted as the session-expiry fault without
            // checking the fault string.
            if (fault.Elements()
                .Where(element => element.Name.LocalName is "detail" or "Detail")
                .Elements()
                .Any(element =>
                    string.Equals(
                        element.Attribute(xsi + "nil")?.Value,
                        "true",
                        StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            var faultString = fault.Elements().FirstOrDefault(element => element.Name.LocalName == "faultstring")
                ?? fault.Elements().FirstOrDefault(element => element.Name.LocalName == "Reason")
                    ?.Elements().FirstOrDefault(element => element.Name.LocalName == "Text");
            var reason = faultString?.Value.Trim();

            // The fault string must equal one of the two values exactly after trimming. Text that
            // merely contains them in a longer message is not enough.
            return string.Equals(reason, SessionNotAuthenticatedFaultString, StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "NotAuthenticated", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    internal static bool ContainsSoapFaultElement(string text)
    {
        const string marker = "Fault";
        // The step of 5 is the length of "Fault", so each pass resumes just past the previous
        // match. The match is case-sensitive, so lower-case "faultcode" never counts.
        for (var index = text.IndexOf(marker, StringComparison.Ordinal); index >= 0;
            index = text.IndexOf(marker, index + 5, StringComparison.Ordinal))
        {
            var afterMarker = index + 5;
            // The name must end right after "Fault": whitespace, "/" or ">" must follow, or the
            // text must end there. "<soapenv:FaultDetail" is therefore skipped while
            // "<soapenv:Fault>" and "<Fault/>" pass.
            if (afterMarker < text.Length && text[afterMarker] is not ('\t' or '\n' or '\r' or ' ' or '/' or '>'))
            {
                continue;
            }

            // This walks back over an optional namespace prefix such as "soapenv:" and accepts
            // only when "<" opens the tag. A bare word "Fault" in text content is not taken for an
            // element.
            var start = index - 1;
            if (start >= 0 && text[start] == ':')
            {
                start--;
                while (start >= 0 && (char.IsAsciiLetterOrDigit(text[start]) || text[start] is '-' or '.' or '_'))
                {
                    start--;
                }
            }

            if (start >= 0 && text[start] == '<')
            {
                return true;
            }
        }

        return false;
    }

    private static (string Type, string Code, string Reason)? TryReadSoapFaultDetails(string? soapResult)
    {
        // The raw type and code are passed through the allow-lists before use. Unknown values
        // become "OtherFault" or "OtherCode", while the reason is returned unchanged.
        return TryReadRawSoapFaultDetails(soapResult) is var (type, code, reason)
            ? (SafeVmwareFaultType(type), SafeVmwareFaultCode(code), reason)
            : null;
    }

    /// <summary>
    /// Extracts the raw declared detail type without normalizing it to the
    /// content-safe telemetry enumeration.
    /// </summary>
    /// <remarks>
    /// A raw value is returned only after the string proves to be a SOAP Fault.
    /// Response handling continues to decide retry behavior, and diagnostic logging
    /// separately applies telemetry normalization.
    /// </remarks>
    internal static (string Type, string Code, string Reason)? TryReadRawSoapFaultDetails(string? soapResult)
    {
        if (string.IsNullOrWhiteSpace(soapResult))
        {
            return null;
        }

        try
        {
            var envelope = XDocument.Parse(XmlHelper.StripWsuHeaders(soapResult)).Root;
            if (envelope?.Name.LocalName != "Envelope" ||
                envelope.Name.NamespaceName != "http://schemas.xmlsoap.org/soap/envelope/" &&
                envelope.Name.NamespaceName != "http://www.w3.org/2003/05/soap-envelope")
            {
                return null;
            }

            var fault = envelope.Element(envelope.Name.Namespace + "Body")?.Element(envelope.Name.Namespace + "Fault");
            if (fault is null)
            {
                return null;
            }

            var detail = fault.Elements()
                .FirstOrDefault(element => element.Name.LocalName is "detail" or "Detail")
                ?.Elements().FirstOrDefault();
            XNamespace xsi = XsiNamespace;
            // The type takes its prefix-stripped xsi:type first, then the detail element name,
            // then "SOAPFault". The reason and code fall back to SOAP 1.2 Text and Value
            // descendants.
            var declaredType = ((string?)detail?.Attribute(xsi + "type"))?.Split(':').Last()
                ?? detail?.Name.LocalName
                ?? "SOAPFault";
            var reason = fault.Elements().FirstOrDefault(element => element.Name.LocalName == "faultstring")?.Value
                ?? fault.Descendants().FirstOrDefault(element => element.Name.LocalName == "Text")?.Value
                ?? "No structured fault reason";
            var code = fault.Elements().FirstOrDefault(element => element.Name.LocalName == "faultcode")?.Value
                ?? fault.Descendants().FirstOrDefault(element => element.Name.LocalName == "Value")?.Value
                ?? "Unknown";

            return (declaredType, code, reason);
        }
        catch (XmlException)
        {
            // The caller's existing fallback will log/observe the original response after this structured parser declines.
            return null;
        }
    }

    /// <summary>
    /// Rewrites the stale session identifier after STS re-authentication.
    /// </summary>
    /// <param name="xmlString">A collection request template.</param>
    /// <param name="oldSessionId">The expired STS session identifier.</param>
    /// <param name="newSessionId">The current STS session identifier.</param>
    /// <returns>
    /// The template with its session identifiers bound to <paramref name="newSessionId"/>.
    /// </returns>
    private static string RewriteSessionIdInSoapEnvelope(string xmlString, string oldSessionId, string newSessionId)
    {
        // Nothing is rewritten when either identifier is blank or both are equal. A blank old
        // identifier would otherwise match every "Id-" attribute.
        if (string.IsNullOrWhiteSpace(oldSessionId)
            || string.IsNullOrWhiteSpace(newSessionId)
            || string.Equals(oldSessionId, newSessionId, StringComparison.Ordinal))
        {
            return xmlString;
        }

        // Both double- and single-quoted wsu:Id forms are rewritten, because templates may use
        // either quoting.
        return xmlString
            .Replace($"wsu:Id=\"Id-{oldSessionId}\"", $"wsu:Id=\"Id-{newSessionId}\"", StringComparison.Ordinal)
            .Replace($"wsu:Id='Id-{oldSessionId}'", $"wsu:Id='Id-{newSessionId}'", StringComparison.Ordinal);
    }

    private void ConfigureReauthenticationContext(string host, int port, string username, string password, SessionConfig sessionConfig)
    {
        _reauthenticationContext = new VmwareReauthenticationContext(host, port, username, password, sessionConfig);
    }

    private void ClearReauthenticationContext()
    {
        _reauthenticationContext = null;
        _lastFailedRefreshSessionId = null;
        _lastFailedRefreshCookieValue = null;
        _vmwareDiagnosticScanId = null;
    }

    internal void ConfigureReauthenticationContextForTesting(string host, int port, string username, string password, SessionConfig sessionConfig)
    {
        ConfigureReauthenticationContext(host, port, username, password, sessionConfig);
    }

    private async Task<bool> TryRefreshAuthenticationAfterExpiredSessionAsync(
        SessionConfig requestSessionConfig,
        string expiredSessionId,
        string expiredCookieValue,
        CancellationToken cancellationToken)
    {
        // Exactly one authentication attempt is made. A failure inside the loop returns false at
        // once instead of iterating again.
        const int authenticationAttempts = 1;

        for (var attempt = 0; attempt < authenticationAttempts; attempt++)
        {
            var exclusiveLockTaken = false;
            SessionConfig? freshSessionConfig = null;
            VMware.VmwareReauthenticationContext? reauthenticationContext = null;
            AuthCredential? credential = null;
            try
            {
                await _authGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                exclusiveLockTaken = true;

                // Another caller refreshed the session while this one waited on the lock. The
                // session no longer matches the expired pair, so the newer credentials are copied
                // into the request's config and no sign-in is made.
                if (!string.Equals(SessionConfig.SessionCookie.Value, expiredCookieValue, StringComparison.Ordinal)
                    || !string.Equals(SessionConfig.SessionId, expiredSessionId, StringComparison.Ordinal))
                {
                    // The newer credentials are written into the request's config so the caller's
                    // retry uses the refreshed session.
                    CopySessionAuthentication(SessionConfig, requestSessionConfig);
                    return true;
                }

                // A minimal configuration using the legacy constructor retains no
                // UriBuilder or SOAP helpers. Live performance collection then uses
                // the still-configured strongly typed authenticator, whose signed STS
                // exchange conforms to vSphere's WS-Security profile.
                if (CollectionHttpClient is not null)
                {
                    await CollectionHttpClient
                        .InitializeComponents(ComponentInitializationOptions.RefreshVsanVersion)
                        .ConfigureAwait(false);
                }

                // The shared config is replaced before signing in. It is not restored on the
                // failure paths that follow.
                SessionConfig = new SessionConfig();
                if (_authenticator is null)
                {
                    if (!await AuthenticateAsync(ComponentInitializationOptions.RefreshVsanVersion)
                            .ConfigureAwait(false))
                    {
                        return false;
                    }
                }
                else
                {
                    if (_reauthenticationContext is null)
                    {
                        return false;
                    }

                    reauthenticationContext = _reauthenticationContext;
                    // The credential is built only here and is disposed in the finally block,
                    // while the shared context is kept for later refreshes. This applies whether
                    // sign-in succeeds, fails or throws.
                    credential = new AuthCredential(SecureStringHelper.ConvertToString(reauthenticationContext.Password));
                    var (outcome, _) = await SignInAsync(
                            _authenticator,
                            new AuthInput(
                                reauthenticationContext.Host,
                                reauthenticationContext.Port,
                                reauthenticationContext.Username,
                                credential,
                                [],
                                null),
                            credentialsAcceptedEarlier: true,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (!outcome.Success || outcome.Session is not VMwareAuthenticator.VmwareSession authenticatedSession)
                    {
                        return false;
                    }

                    freshSessionConfig = new SessionConfig();
                    VMwareAuthenticator.ApplyToWoolTalkerConfig(freshSessionConfig, authenticatedSession);
                    await authenticatedSession.TransferRenewalOwnershipAsync(cancellationToken)
                        .ConfigureAwait(false);
                    await LogoutExpiredSessionAsync(authenticatedSession, cancellationToken)
                        .ConfigureAwait(false);
                    CopySessionAuthentication(freshSessionConfig, SessionConfig);
                    CopySessionAuthentication(freshSessionConfig, requestSessionConfig);
                }

                _logger.LogInformationSafe(
                    "VMware: Session expired or was revoked during collection; performed one authenticator refresh before retrying. VsanVersion={VsanVersion}",
                    SessionConfig.VsanVersion);
                return true;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarningSafe(
                    "VMware: Session expired or was revoked during collection, but re-authentication is unavailable for attempt {Attempt} of {AuthenticationAttempts}. ExceptionType={ExceptionType}",
                    attempt + 1,
                    authenticationAttempts,
                    exception.GetType().Name);
                // The expired session and cookie pair is remembered so the failed refresh is
                // recorded against them. ResetFailedSessionRefreshForNextPhase and
                // ClearReauthenticationContext clear it.
                RememberFailedRefresh(expiredSessionId, expiredCookieValue);
                return false;
            }
            finally
            {
                // The lock is released only if WaitAsync completed. A cancellation while waiting
                // must not release a slot that was never taken.
                credential?.Dispose();
                if (exclusiveLockTaken)
                {
                    _authGate.Release();
                }
            }
        }
        return false;
    }

    private async Task LogoutExpiredSessionAsync(
        IAuthSession session,
        CancellationToken cancellationToken)
    {
        // The linked source adds the logout timeout on top of the caller's token. The first catch
        // filter separates that timeout from real caller cancellation, which still propagates.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(ExpiredSessionLogoutTimeout);
        try
        {
            // Authenticated vSphere sessions are logged out to limit session proliferation,
            // bounded by the logout timeout.
            if (session is VMwareAuthenticator.VmwareSession vmwareSession)
            {
                await vmwareSession.LogoutAsync(bounded.Token)
                    .WaitAsync(bounded.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                // A test or future integration substitutes the SOAP authenticator with
                // another IAuthSession. Retain disposal as the generic session-release path.
                await session.DisposeAsync().AsTask().WaitAsync(bounded.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebugSafe(
                "VMware: Expired session logout timed out. TimeoutSeconds={TimeoutSeconds}",
                ExpiredSessionLogoutTimeout.TotalSeconds);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebugSafe(
                "VMware: Expired session disposal failed. ExceptionType={ExceptionType}",
                exception.GetType().Name);
        }
    }

    private void RememberFailedRefresh(string sessionId, string cookieValue)
    {
        _lastFailedRefreshSessionId = sessionId;
        _lastFailedRefreshCookieValue = cookieValue;
    }

    private void ResetFailedSessionRefreshForNextPhase()
    {
        _lastFailedRefreshSessionId = null;
        _lastFailedRefreshCookieValue = null;
    }

    private static void CopySessionAuthentication(SessionConfig source, SessionConfig destination)
    {
        destination.SessionId = source.SessionId;
        // A new Cookie is built so the two configs never share one mutable cookie instance.
        destination.SessionCookie = new Cookie
        {
            Name = source.SessionCookie.Name,
            Value = source.SessionCookie.Value
        };
    }

    // Initialize the HMAC key to a random value
    private void ResetFaultFingerprintKey()
    {
        // A fresh 32-byte random key means fingerprints match only within one key's lifetime. The
        // same reason gives a different fingerprint after a reset.
        _faultFingerprintKey = RandomNumberGenerator.GetBytes(32);
    }

    // Fingerprint the SOAP fault to create a compact, content-safe identifier for correlating the same fault across multiple requests without exposing raw vCenter error messages or sensitive details.
    // For example, the same authentication fault will have the same fingerprint, but different from other types of faults.
    private string FingerprintSoapFaultReason(string reason) =>
        Convert.ToHexString(
            HMACSHA256.HashData(
                _faultFingerprintKey!,
                Encoding.UTF8.GetBytes(reason))[..8]);

    internal static string ClassifySoapFaultReason(string reason)
    {
        // The phrase checks run before the generic list and the first match wins. A reason
        // containing both "NoPermission" and "Timeout" classifies as "NoPermission" because of
        // list order.
        if (reason.Contains("no PMem storage is monitored", StringComparison.OrdinalIgnoreCase))
        {
            return "PmemNotMonitored";
        }

        if (reason.Contains("incorrect user name or password", StringComparison.OrdinalIgnoreCase))
        {
            return "InvalidLogin";
        }

        string[] knownReasons =
        [
            "NotAuthenticated",
            "NoPermission",
            "InvalidArgument",
            "InvalidProperty",
            "NotSupported",
            "ManagedObjectNotFound",
            "MaxQueryMetrics",
            "Timeout",
        ];
        foreach (var knownReason in knownReasons)
        {
            if (reason.Contains(knownReason, StringComparison.OrdinalIgnoreCase))
            {
                return knownReason;
            }
        }

        // Whitespace-only or empty reasons are told apart from unmatched text, so "" gives "Empty"
        // and "disk busy" gives "Other".
        return string.IsNullOrWhiteSpace(reason) ? "Empty" : "Other";
    }

    /// <summary>
    /// Reporting a length bucket instead of the length itself gives no exact size. A 100-character
    /// reason reports "65-256", and a 64-character one reports "1-64".
    /// </summary>
    internal static string FaultReasonLengthBucket(string reason) => reason.Length switch
    {
        0 => "0",
        <= 64 => "1-64",
        <= 256 => "65-256",
        _ => "257+",
    };

    private static string SafeVmwareDiagnosticToken(string? value, int maximumLength = 40)
    {
        // Anything empty, longer than the limit (40 by default), or containing characters other
        // than ASCII letters, digits, "-", ":" and "_" is logged as "Unknown" rather than
        // truncated.
        return string.IsNullOrEmpty(value)
            || value.Length > maximumLength
            || !value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or ':' or '_')
            ? "Unknown"
            : value;
    }

    private static string SafeVmwareFaultType(string value) => value switch
    {
        "SOAPFault" or "VsanFault" or "NotAuthenticated" or "NotAuthenticatedFault" or "ManagedObjectNotFound" or "NoPermission" or "NotSupported" or "RuntimeFault" or "NoPermissionFault" or "NotSupportedFault" or "InvalidArgument" or "InvalidProperty" or "MaxQueryMetrics" or "InvalidArgumentFault" or "InvalidPropertyFault" or "ManagedObjectNotFoundFault" or "SystemError" => value,
        _ => "OtherFault",
    };

    // Normalize the fault code for logging, ensuring that only known and safe codes are logged as-is while all other codes are categorized as "OtherCode" to prevent exposure of raw failure codes and to maintain a clean log format.
    private static string SafeVmwareFaultCode(string value) => value switch
    {
        "Unknown" or "ServerFaultCode" or "ClientFaultCode" or "soapenv:Server" or "soapenv:Client" or "soap:Server" or "soap:Client" or "env:Receiver" or "env:Sender" => value,
        _ => "OtherCode",
    };

    /// <summary>
    /// Removes an entire discovery request when the authentication circuit opens before
    /// its metric catalog can be authorized.
    /// </summary>
    /// <remarks>
    /// Discovery runs as one generation per configured batch. Returning an empty list
    /// prevents later discovery fan-out while the request is recorded as failed.
    /// </remarks>
    private List<PerformanceRequestData> AuthStoppedDiscovery(PerformanceRequestData requestData)
    {
        // The failure key combines the entity and interval, for example "host-12/20", so each
        // skipped discovery request is recorded separately.
        CollectionOutcome.Failed($"Metric discovery: {requestData.EntityId}/{requestData.Interval}");
        return [];
    }

    /// <summary>
    /// Stops remaining request scheduling and records requests that semaphore
    /// cancellation will otherwise drop invisibly.
    /// </summary>
    private bool AuthStoppedScheduling(
        List<PerformanceRequestData> requestDataList,
        int firstUnscheduled)
    {
        if (!IsAuthenticationFailedBatchStopped(false))
        {
            return false;
        }

        // Only the cancelled tail was never attempted. Earlier concurrent
        // requests retain their existing accounting from the guard result.
        for (var index = firstUnscheduled; index < requestDataList.Count; index++)
        {
            // Filenames from firstUnscheduled to the end are the requests cancellation dropped
            // before they ran.
            CollectionOutcome.Failed(requestDataList[index].Filename);
        }

        return true;
    }

    private bool TryRecordExpectedVsanGap(
        string request,
        string? soapResult,
        HttpResponseMessage? response)
    {
        try
        {
            // Without both a body and a response there is nothing to diagnose, so the normal
            // failure path applies.
            if (soapResult is null || response is null)
            {
                return false;
            }

            // Scope the cluster binding to the request being processed. Reading an
            // instance field here would let cluster A's fault be attributed to a
            // cluster-B request executing on another thread, leaving B's dashboard
            // empty without any indication of expected behavior.
            var scope = _performanceFaultScope.Value;
            if (scope is null
                || scope.Batch.Endpoint != "vSAN"
                || scope.Batch.Cluster is null)
            {
                return false;
            }

            var failure = VmwareVsanDiagnostics.Parse(
                request,
                Namespace,
                response.StatusCode,
                soapResult);
            // Only a fault for the same cluster as the current scope is recorded as an expected
            // gap.
            if (failure is null || !string.Equals(failure.Cluster, scope.Batch.Cluster, StringComparison.Ordinal))
            {
                return false;
            }

            if (!VsanDiagnostics.TryRecordExpectedGap(failure, out var recordedGap)
                || recordedGap is null)
            {
                return false;
            }

            // Logging only the first confirmation avoids replacing one high-volume
            // warning with several hundred identical low-level confirmations.
            if (recordedGap.Attempts == 1)
            {
                _logger.LogInformationSafe(
                    "VMware: vSAN expected gap recorded; remaining windows for this family are skipped on this cluster. Endpoint=vSAN EntityFamily={EntityFamily} FaultType={FaultType} Discriminator={Discriminator} HttpStatus={HttpStatus} FirstWindow={FirstWindow} ScanId={ScanId}",
                    recordedGap.Family,
                    recordedGap.FaultType,
                    recordedGap.Discriminator,
                    recordedGap.HttpStatus,
                    VmwareVsanSafeTelemetry.Window(recordedGap.FirstStartTime),
                    _vmwareDiagnosticScanId);
            }
            return true;
        }
        catch (Exception exception)
        {
            // Every exception is caught so the expected-gap check never changes the caller's
            // failure handling. A failed check counts as no gap.
            _logger.LogDebug(
                "VMware: Expected-gap check skipped. ExceptionType={ExceptionType} ScanId={ScanId}",
                exception.GetType().Name,
                _vmwareDiagnosticScanId);
            return false;
        }
    }
}
