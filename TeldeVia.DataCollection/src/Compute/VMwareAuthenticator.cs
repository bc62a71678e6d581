/*
 * Signs in to a vSphere SOAP endpoint in two posts. It first sends RetrieveServiceContent to learn
 * the session manager reference, then sends Login against that reference with the escaped user
 * name and password. The Login reply is checked for a SOAP fault, then a non-success HTTP status,
 * then a missing returnval. Each failure becomes a user-facing AuthOutcome paired with a
 * VMwareSignInFailure code, and a send or body-read exception becomes a transport failure. On
 * success the Set-Cookie session cookie and returned key go into a VmwareSession, which stamps the
 * cookie on later requests and posts Logout on disposal until ownership is transferred.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Auth;
using TeldeVia.Core.Logging;
using TeldeVia.Core.Networking;
using TeldeVia.Core.UI;
using TeldeVia.DataCollection.Models.Compute;

namespace TeldeVia.DataCollection.Compute;

/// <summary>
/// vSphere sign-in: SOAP <c>Login</c> after <c>RetrieveServiceContent</c>.
/// The <c>vmware_soap_session</c> cookie is applied to every subsequent HTTP request.
/// </summary>
public sealed class VMwareAuthenticator : IAuthenticator
{
    private readonly ILogger<VMwareAuthenticator> _logger;
    private readonly IModuleHttpClientResolver _httpResolver;
    public string Module => "Vmware";
    
    /// <summary>
    /// Generated once per process, so fingerprints of the same text match only within one run; log
    /// lines can be correlated without showing the text itself.
    /// </summary>
    private static readonly byte[] FaultFingerprintKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Hashes the UTF-8 text with HMAC-SHA256 and keeps the first 8 of 32 bytes, giving 16
    /// uppercase hex characters; it also fingerprints the session cookie value, not only fault
    /// reasons.
    /// </summary>
    private static string FingerprintFaultReason(string reason) => Convert.ToHexString(HMACSHA256.HashData(FaultFingerprintKey, Encoding.UTF8.GetBytes(reason)).AsSpan(0, 8));

    public VMwareAuthenticator(ILogger<VMwareAuthenticator> logger, IModuleHttpClientResolver httpResolver)
    {
        _logger = logger;
        _httpResolver = httpResolver;
    }
    /// <summary>
    /// Per-request timeout for Login, and the number of seconds reported to the user when Login
    /// times out.
    /// </summary>
    internal TimeSpan SignInTimeout { get; init; } = TimeSpan.FromSeconds(30);
    private const string VimNs = "urn:vim25";
    private const string Soap11Ns = "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>
    /// Drops the failure code from SignInAsync for callers that need only the outcome.
    /// </summary>
    public async Task<AuthOutcome> AuthenticateAsync(AuthInput input, CancellationToken ct = default)
        => (await this.SignInAsync(input, ct).ConfigureAwait(false)).Outcome;

    /// <summary>The whole sign-in round plus the machine-readable failure reason beside the outcome.</summary>
    internal async Task<(AuthOutcome Outcome, VMwareSignInFailure Failure)> SignInAsync(AuthInput input, CancellationToken ct = default)
    {
        var client = _httpResolver.Get(Module);
        // The base URL is both the SOAP post address and, parsed as a Uri below, the endpoint
        // named in transport failure messages.
        var (baseUrl, mode, userPass, _) = VmwareVimRuntimeDataProvider.ResolveVcenterTarget(input);
        var endpoint = new Uri(baseUrl);
        // Runs outside any try block, so a failed RetrieveServiceContent (transport error, error
        // status or unparsable XML) reaches the caller as an exception rather than as an
        // AuthOutcome.
        var sessionManager = await GetSessionManagerMorAsync(client, baseUrl, ct).ConfigureAwait(false);
        // User name and password pass through SecurityElement.Escape so characters such as < or &
        // stay text inside the XML element.
        var loginBody = $@"<Envelope xmlns='{Soap11Ns}'>
                         <Body>
                           <Login xmlns='{VimNs}'>
                             <_this type='{sessionManager.Type}'>{sessionManager.Value}</_this>
                               <userName>{SecurityElement.Escape(userPass.Username)}</userName>
                             <password>{SecurityElement.Escape(userPass.Password)}</password>
                           </Login>
                         </Body>
                       </Envelope>";
        using var loginRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl);

        loginRequest.Content = new StringContent(loginBody, Encoding.UTF8, "text/xml");
        // The SOAP action, per-request timeout and send-once flag are request options for the
        // module's HTTP pipeline, not headers set here.
        loginRequest.Options.Set(VMwareHttpExtensions.RequestOptions.SoapAction, VimNs);
        loginRequest.Options.Set(VMwareHttpExtensions.RequestOptions.PerRequestTimeout, this.SignInTimeout);
        loginRequest.Options.Set(ModuleHttpRegistrationExtensions.SendOnceRequestOption, true);
        _logger.LogDebugSafe(
            "VMwareAuthenticator: Sending Login to endpoint {EndpointUrl} ({EndpointFingerprint}).",
            baseUrl,
            baseUrl.GetFingerprint());
        HttpResponseMessage loginResponse;
        // Started before the send, so the elapsed time logged on success covers the wait, body
        // read and parsing.
        var loginStopwatch = Stopwatch.StartNew();
        try
        {
            // The linked source keeps the caller's cancellation and adds a cap on the wait for
            // headers; it is disposed when this try block ends, so the body read below is not
            // bound by it.
            using var loginWaitCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            loginWaitCancellation.CancelAfter(ModuleHttpRegistrationExtensions.StatusWaitTimeout);
            // ResponseHeadersRead returns once headers arrive, so the status and Set-Cookie are
            // known before the body is read.
            loginResponse = await client.SendAsync(loginRequest, HttpCompletionOption.ResponseHeadersRead, loginWaitCancellation.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is turned into an outcome rather than
            // rethrown.
            return this.TransportFailure("Login", ex, endpoint);
        }
        // Disposes the response on every return path below.
        using var owned = loginResponse;
        var httpStatus = (int)loginResponse.StatusCode;
        string payload;
        try
        {
            payload = await loginResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return this.TransportFailure("ResponseBodyRead", ex, endpoint);
        }
        XDocument answer;
        try
        {
            // A non-XML body, such as an HTML page, leaves answer null, which skips the fault
            // check and, if the status is successful, ends in Unreadable.
            answer = XDocument.Parse(payload);
        }
        catch (XmlException)
        {
            answer = null;
        }
        // Faults are checked before the HTTP status because SOAP 1.1 servers return faults with
        // status 500; checking the status first would replace the specific fault with a generic
        // busy message.
        var fault = answer?.Descendants(XName.Get("Fault", Soap11Ns)).FirstOrDefault();
        if (fault != null)
        {
            // Takes the local name of the first child of detail, strips the suffix
            // (InvalidLoginFault becomes InvalidLogin) and passes it through the allow-list; with
            // no detail it reads SOAPFault. detail and faultstring are looked up without a
            // namespace, as SOAP 1.1 leaves them unqualified.
            var faultType = SafeLoginFaultType(LoginFaultTypeName(fault.Element("detail")?.Elements().FirstOrDefault()?.Name.LocalName ?? "SOAPFault"));
            var reason = fault.Element("faultstring")?.Value ?? string.Empty;
            _logger.LogWarningSafe(
                "VMwareAuthenticator: Login answered with a fault. FaultType={FaultType} ReasonFingerprint={ReasonFingerprint} HttpStatus={HttpStatus}",
                faultType,
                FingerprintFaultReason(reason),
                httpStatus);
            // The raw reason reaches the log only as a fingerprint but is passed on for the
            // catch-all message shown to the user.
            return FaultFailure(faultType, reason, httpStatus);
        }
        if (!loginResponse.IsSuccessStatusCode)
        {
            // Reached only when no fault was parsed, for example a 401 with an empty or HTML body.
            return this.StatusFailure("Login", httpStatus, payload.Length);
        }
        var returnval = answer?.Descendants(XName.Get("returnval", VimNs)).FirstOrDefault();
        if (returnval == null)
        {
            // A successful status whose body has no vim25 returnval anywhere counts as an
            // unreadable answer.
            return Unreadable(httpStatus);
        }
        // The key element may be absent; the session then gets an empty id.
        var sessionId = returnval.Element(XName.Get("key", VimNs))?.Value?.Trim();
        // Only the first Set-Cookie header starting with vmware_soap_session, compared
        // case-insensitively, is used; other cookies are ignored.
        var setCookie = loginResponse.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.FirstOrDefault(c => c.StartsWith("vmware_soap_session", StringComparison.OrdinalIgnoreCase))
            : null;
        // Keeps the name=value part before the first semicolon: "vmware_soap_session=abc; Path=/;
        // HttpOnly" gives "vmware_soap_session=abc", split at '=' into name and value.
        var cookiePair = setCookie?.Split(';')[0] ?? string.Empty;
        var separator = cookiePair.IndexOf('=');
        // With no matching cookie, or no '=' after the first character, the name falls back to
        // vmware_soap_session and the value is empty, yet sign-in still counts as successful.
        var cookieName = separator > 0 ? cookiePair[..separator].Trim() : "vmware_soap_session";
        var cookieValue = separator > 0 ? cookiePair[(separator + 1)..].Trim() : string.Empty;
        _logger.LogInformationSafe(
            "VMwareAuthenticator: Signed in. Endpoint={EndpointUrl} ({EndpointFingerprint}) CookieName={CookieName} Fingerprint={Fingerprint} ({ElapsedMs}ms)",
            baseUrl,
            baseUrl.GetFingerprint(),
            cookieName,
            cookieValue.Length == 0 ? "none" : FingerprintFaultReason(cookieValue),
            loginStopwatch.Elapsed.TotalMilliseconds.ToString("F2")
        );
        // The session keeps the session manager reference so Logout addresses the same object
        // Login used.
        var session = new VmwareSession(
            _logger,
            client,
            baseUrl,
            cookieName,
            cookieValue,
            sessionId ?? string.Empty,
            sessionManager.Value,
            sessionManager.Type);
        return (new AuthOutcome(
            true,
            session: session,
            style: AuthStyle.Vmware), VMwareSignInFailure.Ok);
    }

    /// <summary>Pairs an outcome with its machine-readable failure.</summary>
    private static (AuthOutcome Outcome, VMwareSignInFailure Failure) Failed(AuthOutcome outcome, VMwareSignInFailure failure) => (outcome, failure);

    /// <summary>
    /// Code not_expected_product with fault type none marks a reply that was neither a fault nor a
    /// Login result.
    /// </summary>
    private static (AuthOutcome Outcome, VMwareSignInFailure Failure) Unreadable(int httpStatus) => Failed(
        new AuthOutcome(false, style: AuthStyle.Vmware,
            reason: "vCenter answered the sign-in, but the answer could not be read. Check that the address is the vCenter or ESXi host itself and not a proxy or load balancer page, then send the scan log to support if it keeps happening.",
            action: UiAction.None, severity: AuthSeverity.Failure),
        new VMwareSignInFailure("not_expected_product", "Unreadable sign-in answer", httpStatus, "none"));

    /// <summary>
    /// Only the named fault types get specific guidance; any other, including OtherFault from the
    /// allow-list, falls to sign_in_refused with the server's reason text.
    /// </summary>
    private static (AuthOutcome Outcome, VMwareSignInFailure Failure) FaultFailure(string faultType, string reason, int httpStatus) => faultType switch
    {
        "InvalidLogin" or "NotAuthenticated" => Failed(
            new AuthOutcome(false, style: AuthStyle.Vmware,
                reason: "vCenter refused the user name or password. Check both, use the full sign-in name (for example user@vsphere.local or DOMAIN\\user), and ask your VMware administrator whether the account is locked or disabled.",
                action: UiAction.CheckSignInDetails, severity: AuthSeverity.Failure),
            VMwareSignInFailure.Rejected(httpStatus, faultType)),
        "PasswordExpired" => Failed(
            new AuthOutcome(false, style: AuthStyle.Vmware,
                reason: "vCenter says the password for this account has expired. Change it (for example by signing in to the vSphere Client), then run the scan again.",
                action: UiAction.None, severity: AuthSeverity.Failure),
            new VMwareSignInFailure("account_unavailable", "Authentication Failure (password expired)", httpStatus, faultType)),
        "NoPermission" or "HostAccessRestrictedToManagementServer" => Failed(
            new AuthOutcome(false, style: AuthStyle.Vmware,
                reason: "vCenter does not give this account permission to sign in. Ask your VMware administrator to give it at least the Read-only role on the vCenter (or, for an ESXi host, to check that lockdown mode allows it).",
                action: UiAction.None, severity: AuthSeverity.Failure),
            new VMwareSignInFailure("access_denied", "Authentication Failure (no permission)", httpStatus, faultType)),
        _ => Failed(
            new AuthOutcome(false, style: AuthStyle.Vmware, reason: UiMessages.VcenterSignInRefused(reason), action: UiAction.None, severity: AuthSeverity.Failure),
            new VMwareSignInFailure("sign_in_refused", "Sign-in refused", httpStatus, faultType)),
    };

    /// <summary>
    /// The fault type name minus the generic <c>Fault</c> suffix (<c>InvalidLoginFault</c> reads <c>InvalidLogin</c>);
    /// <c>SOAPFault</c> is kept as it is.
    /// </summary>
    internal static string LoginFaultTypeName(string type) => type.Length > 5 && type != "SOAPFault" && type.EndsWith("Fault", StringComparison.Ordinal) ? type[..^5] : type;

    /// <summary>
    /// Within this document it is called only with logged left false, so the warning is written
    /// each time.
    /// </summary>
    private (AuthOutcome Outcome, VMwareSignInFailure Failure) StatusFailure(string stage, int httpStatus, int responseChars, bool logged = false)
    {
        if (!logged)
        {
            _logger.LogWarningSafe("VMwareAuthenticator: Sign-in request answered with an error status. Stage={Stage} HttpStatus={HttpStatus} ResponseChars={ResponseChars}",
                stage, httpStatus, responseChars);
        }
        // 401 and 403 get sign-in wording only at the Login stage; any other status, or these
        // codes at another stage, is reported as busy with Warning severity, e.g. 503 at Login
        // yields server_busy.
        var isAuth = stage == "Login";
        return httpStatus switch
        {
            401 when isAuth => Failed(
                new AuthOutcome(false, style: AuthStyle.Vmware,
                    reason: "vCenter refused the user name or password. Check both, use the full sign-in name (for example user@vsphere.local or DOMAIN\\user), and ask your VMware administrator whether the account is locked or disabled.",
                    action: UiAction.CheckSignInDetails, severity: AuthSeverity.Failure),
                VMwareSignInFailure.Rejected(httpStatus, "none")),
            403 when isAuth => Failed(
                new AuthOutcome(false, style: AuthStyle.Vmware,
                    reason: "vCenter does not give this account permission to sign in. Ask your VMware administrator to give it at least the Read-only role on the vCenter (or, for an ESXi host, to check that lockdown mode allows it).",
                    action: UiAction.None, severity: AuthSeverity.Failure),
                new VMwareSignInFailure("access_denied", "Authentication Failure (no permission)", httpStatus, "none")),
            _ => Failed(
                new AuthOutcome(false, style: AuthStyle.Vmware, reason: UiMessages.VcenterSignInBusy(httpStatus), action: UiAction.None, severity: AuthSeverity.Warning),
                new VMwareSignInFailure("server_busy", "vCenter busy", httpStatus, "none")),
        };
    }

    private (AuthOutcome Outcome, VMwareSignInFailure Failure) TransportFailure(string stage, Exception ex, Uri endpoint)
    {
        // The classification decides the path: NoReply is reported as a timeout, everything else
        // as a connection failure with its own code.
        var classification = VMwarePreSignIn.Classify(ex, preAccepted: false);
        _logger.LogWarningSafe(
            "VMwareAuthenticator: Sign-in request failed in the connection or the wait for a reply. Stage={Stage} Classification={Classification} ExceptionChain={ExceptionChain}",
            stage,
            classification,
            VMwarePreSignIn.FormatExceptionChain(ex, endpoint.Host));
        if (classification == VMwarePreSignInFailure.NoReply)
        {
            // Only Login has a configured wait to report; a timeout during ResponseBodyRead passes
            // null, and no HTTP status applies to either.
            var waitedFor = stage == "Login" ? (int?)SignInTimeout.TotalSeconds : null;
            return Failed(
                new AuthOutcome(false, style: AuthStyle.Vmware, reason: UiMessages.VcenterSignInTimedOut(waitedFor), action: UiAction.None, severity: AuthSeverity.Warning),
                new VMwareSignInFailure("request_timed_out", "Sign-in timed out", null, "none"));
        }
        // TLS and certificate failures get their own codes and Error severity; anything else is
        // connection_refused with Warning severity.
        var code = classification switch
        {
            VMwarePreSignInFailure.TlsNotCompleted => "tls_refused",
            VMwarePreSignInFailure.CertificateRejected => "certificate_rejected",
            _ => "connection_refused",
        };
        return Failed(
            new AuthOutcome(false, style: AuthStyle.Vmware, reason: VMwarePreSignIn.MessageWithBrowserCheck(classification, endpoint),
                action: UiAction.None, severity: classification is VMwarePreSignInFailure.TlsNotCompleted or VMwarePreSignInFailure.CertificateRejected ? AuthSeverity.Error : AuthSeverity.Warning),
            new VMwareSignInFailure(code, "Connection failed", null, "none"));
    }

    /// <summary>
    /// Allow-list for fault type names read from the reply: known names pass unchanged and anything
    /// else becomes OtherFault, so only fixed strings reach the log and the FaultFailure switch.
    /// </summary>
    internal static string SafeLoginFaultType(string type) => type switch
    {
        "InvalidLogin" or "NoPermission" or "RuntimeFault" or "PasswordExpired" or "RequestCanceled"
            or "InvalidArgument" or "NotAuthenticated" or "InvalidLocale" or "SecurityError"
            or "HostAccessRestrictedToManagementServer" or "SystemError" or "InvalidRequest"
            or "SOAPFault" => type,
        _ => "OtherFault",
    };

    /// <summary>
    /// Value is the managed object id and Type its vim25 type; together they form the _this
    /// argument of Login and Logout.
    /// </summary>
    private readonly record struct SessionManagerMor(string Value, string Type);

    /// <summary>Puts a signed-in session's id, endpoint and cookie into the collector's session settings.</summary>
    internal static void ApplyToWoolTalkerConfig(SessionConfig config, VmwareSession session)
    {
        config.SessionId = session.SessionId;
        config.Url = session.BaseUrl;
        // Builds a new Cookie from name and value only, with no domain or path.
        config.SessionCookie = new Cookie(session.CookieName, session.CookieValue);
    }

    /// <summary>
    /// Holds the cookie and session manager reference from one Login and can end that server
    /// session with Logout.
    /// </summary>
    public sealed class VmwareSession : IAuthSession, IAsyncDisposable
    {
        private readonly ILogger _logger;
        private readonly HttpClient _client;
        private readonly string _baseUrl;
        private readonly string _sessionManagerValue;
        private readonly string _sessionManagerType;
        internal VmwareSession(
            ILogger logger,
            HttpClient client,
            string baseUrl,
            string cookieName,
            string cookieValue,
            string sessionId,
            string sessionManagerValue,
            string sessionManagerType)
        {
            _logger = logger;
            _client = client;
            _baseUrl = baseUrl;
            CookieName = cookieName;
            CookieValue = cookieValue;
            // The null guard keeps SessionId non-null whichever caller builds the session.
            SessionId = sessionId ?? string.Empty;
            _sessionManagerValue = sessionManagerValue;
            _sessionManagerType = sessionManagerType;
        }
        public string CookieName { get; }
        public string CookieValue { get; }
        public string SessionId { get; }
        internal string BaseUrl => _baseUrl;
        public AuthStyle Style => AuthStyle.Vmware;

        /// <summary>
        /// Set once the collector has taken over the server session: from then on the collector
        /// ends it, and this object's logout and disposal leave it open.
        /// </summary>
        private int _ownershipTransferred;

        /// <summary>
        /// Checks cancellation before setting the flag, so a cancelled call leaves ownership here;
        /// once set, the flag is never cleared.
        /// </summary>
        internal Task TransferRenewalOwnershipAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The interlocked write pairs with the Volatile.Read in LogoutSafe, so a logout on
            // another thread sees the transfer.
            Interlocked.Exchange(ref _ownershipTransferred, 1);
            return Task.CompletedTask;
        }
        /// <summary>
        /// A SOAP session has no client-side expiry signal: the idle timeout is server state.
        /// </summary>
        public bool IsExpired => false;
        public void Apply(HttpRequestMessage request)
        {
            // Removing first leaves exactly one Cookie header, e.g. "vmware_soap_session=abc", so
            // any other cookie already on the request is dropped.
            request.Headers.Remove("Cookie");
            request.Headers.Add("Cookie", $"{CookieName}={CookieValue}");
        }
        /// <summary>
        /// Disposal logs out with no cancellation token, so it waits as long as the client allows.
        /// </summary>
        public ValueTask DisposeAsync() => new(LogoutSafe(CancellationToken.None));

        internal Task LogoutAsync(CancellationToken cancellationToken) => this.LogoutSafe(cancellationToken);

        private async Task LogoutSafe(CancellationToken cancellationToken)
        {
            // After transfer, logout and disposal do nothing, leaving the server session open for
            // the collector.
            if (Volatile.Read(ref _ownershipTransferred) != 0)
            {
                return;
            }
            try
            {
                var logoutBody = $@"<Envelope xmlns='{Soap11Ns}'>
                         <Body>
                           <Logout xmlns='{VimNs}'>
                             <_this type='{_sessionManagerType}'>{_sessionManagerValue}</_this>
                           </Logout>
                         </Body>
                       </Envelope>";
                using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl);
                req.Content = new StringContent(logoutBody, Encoding.UTF8, "text/xml");
                req.Options.Set(VMwareHttpExtensions.RequestOptions.SoapAction, VimNs);
                req.Options.Set(ModuleHttpRegistrationExtensions.SendOnceRequestOption, true);
                // Logout carries the session cookie, so the server knows which session to end.
                this.Apply(req);
                // The reply status is not checked; only exceptions reach the catch below.
                using var r = await _client.SendAsync(req, cancellationToken);
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and swallowed, so disposal does not throw
                // when logout fails.
                _logger.LogDebug(ex, "VmwareSession: Logout failed (ignored).");
            }
        }
    }
    /// <summary>
    /// Reads the session manager reference from <c>RetrieveServiceContent</c>.
    /// </summary>
    private static async Task<SessionManagerMor> GetSessionManagerMorAsync(HttpClient client, string baseUrl, CancellationToken ct)
    {
        // ServiceInstance is the fixed root object id, so this call needs no session cookie.
        var body = $@"<Envelope xmlns='{Soap11Ns}'>
     <Body>
       <RetrieveServiceContent xmlns='{VimNs}'>
         <_this type='ServiceInstance'>ServiceInstance</_this>
       </RetrieveServiceContent>
     </Body>
   </Envelope>";
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl);
        request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
        request.Options.Set(VMwareHttpExtensions.RequestOptions.SoapAction, VimNs);
        // Uses a fixed 15-second limit, separate from SignInTimeout, and sets no send-once flag.
        request.Options.Set(VMwareHttpExtensions.RequestOptions.PerRequestTimeout, TimeSpan.FromSeconds(15));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // An error status throws HttpRequestException, which propagates out of SignInAsync.
        response.EnsureSuccessStatusCode();
        var doc = XDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var nsMgr = new XmlNamespaceManager(new NameTable());
        nsMgr.AddNamespace("soapenv", Soap11Ns);
        nsMgr.AddNamespace("vim25", VimNs);
        // A missing element or empty text falls back to the id SessionManager.
        var sessionManagerValue = doc.XPathSelectElement("//soapenv:Body/vim25:RetrieveServiceContentResponse/vim25:returnval/vim25:sessionManager", nsMgr)?.Value?.Trim();
        // The response may not send sessionManager/@type; "SessionManager" is used then.
        var sessionManagerType = doc.XPathSelectElement("//soapenv:Body/vim25:RetrieveServiceContentResponse/vim25:returnval/vim25:sessionManager", nsMgr)?.Attribute("type")?.Value?.Trim();
        return new SessionManagerMor(
            string.IsNullOrEmpty(sessionManagerValue) ? "SessionManager" : sessionManagerValue,
            string.IsNullOrEmpty(sessionManagerType) ? "SessionManager" : sessionManagerType
        );
    }
} 
