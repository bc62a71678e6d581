using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace TeldeVia.Core.Networking;

/// <summary>A classified TLS handshake failure, built only from exception shapes.</summary>
/// <param name="Kind">Why the handshake ended, from exception classes alone.</param>
/// <param name="NativeCode">
/// The most specific native reason, or <see langword="null"/> when the failure did not surface one.
/// </param>
/// <param name="Alert">The fatal-alert name where one is named, otherwise <see langword="null"/>.</param>
public sealed record TlsHandshakeFailure(TlsHandshakeFailureKind Kind, string? NativeCode, string? Alert)
{
    /// <summary>The stable code for this failure's kind.</summary>
    public string Code => Kind switch
    {
        TlsHandshakeFailureKind.RefusedByPeer => "refused-by-peer",
        TlsHandshakeFailureKind.NoCommonProtocol => "no-common-protocol",
        TlsHandshakeFailureKind.CertificateRejected => "certificate-rejected",
        _ => "closed-during-handshake",
    };

    /// <summary>
    /// Example: "refused-by-peer 0x80090326", or "refused-by-peer" followed by a native code and "
    /// alert handshake_failure".
    /// </summary>
    public override string ToString() =>
        Code
        + (NativeCode is null ? string.Empty : " " + NativeCode)
        + (Alert is null ? string.Empty : " alert " + Alert);
}

/// <summary>Stable finding codes reported by TLS checks.</summary>
public static class TlsFindingCodes
{
    public const string AcceptedOnRetry = "tls.accepted-on-retry";
    public const string PinnedTls13 = "tls.pinned-tls13";
    public const string PinnedTls12 = "tls.pinned-tls12";
    public const string WindowsPolicy = "tls.windows-policy";
    public const string LegacyOnly = "tls.legacy-only";
    public const string PlainHttp = "tls.plain-http";
    public const string ProxyRefused = "tls.proxy-refused";
    public const string Unreachable = "tls.unreachable";
    public const string Refused = "tls.refused";

    /// <summary>
    /// Whether the scan goes on after a step reported the given code.
    /// </summary>
    /// <param name="code">The code the step reported.</param>
    /// <returns><see langword="true"/> for the retry and protocol-pin codes.</returns>
    public static bool ScanContinues(string code) =>
        code is AcceptedOnRetry or PinnedTls13 or PinnedTls12;
}

/// <summary>
/// Classifies the exception chain out of a failed TLS handshake into a stable reason,
/// naming the actual failure (a refusal, nothing to agree on, or a rejected certificate)
/// from exception shapes alone.
/// </summary>
public static class TlsHandshakeClassifier
{
    // The peer rejected or aborted the handshake.
    private const int SecEIllegalMessage = unchecked((int)0x80090326);
    private const int SecEInvalidToken = unchecked((int)0x80090308);

    // Nothing to agree on: the protocol version could not be negotiated.
    private const int SecEAlgorithmMismatch = unchecked((int)0x80090331);
    private const int SecEUnsupportedFunction = unchecked((int)0x80090302);

    // Certificate problems reported during the handshake.
    private const int SecECertUnknown = unchecked((int)0x80090327);
    private const int SecECertExpired = unchecked((int)0x80090328);
    private const int SecEUntrustedRoot = unchecked((int)0x80090325);
    private const int SecECertWrongUsage = unchecked((int)0x80090349);

    // OpenSSL on macOS/Linux: reasons under ERR_LIB_SSL, and fatal alerts as 1000 + alert.
    private const int OpenSslLibrary = 20;
    private const int OpenSslAlertOffset = 1000;
    private const int OpenSslWrongVersionNumber = 267;
    private const int OpenSslNoProtocolsAvailable = 191;
    private const int OpenSslNoSharedCipher = 193;
    private const int OpenSslUnsupportedProtocol = 258;

    /// <summary>True when the exception chain holds .NET's certificate rejection.</summary>
    /// <param name="exception">The handshake failure.</param>
    /// <returns><see langword="true"/> when the chain names a certificate rejection.</returns>
    public static bool IsCertificateRejection(Exception exception)
    {
        // The whole inner chain is searched, because the rejection may be wrapped by HTTP
        // exceptions.
        for (Exception? e = exception; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException && e.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Classifies the exception chain out of a failed TLS handshake by the native codes the provider records on it.</summary>
    /// <param name="exception">The handshake failure, walked innermost-last for a recorded native code.</param>
    /// <returns>The classified failure, or <see langword="null"/> when the chain is not a handshake failure at all.</returns>
    /// <remarks>
    /// The codes are the library's fixed values: SChannel's mapped windows error codes direct, OpenSSL's under ERR_LIB_SSL with a fatal alert as 1000 plus the alert.
    /// </remarks>
    public static TlsHandshakeFailure? Classify(Exception exception)
    {
        // The chain is walked once. The first native code found, counting from the outermost
        // exception, is kept for each provider.
        bool apiRejectedHandshake = false;
        bool typedHandshakeFailure = false;
        int? nativeCode = null;
        int? opensslReason = null;

        for (Exception? e = exception; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException)
            {
                apiRejectedHandshake = true;
            }

            if (e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            {
                typedHandshakeFailure = true;
            }

            if (e is Win32Exception interop)
            {
                nativeCode ??= interop.NativeErrorCode;
            }

            if (e is CryptographicException openSsl && OpenSslReason(openSsl.HResult) is { } reason)
            {
                opensslReason ??= reason;
            }
        }

        // Without an AuthenticationException or a typed secure-connection error, this is not a
        // handshake failure, so no classification is made.
        if (!apiRejectedHandshake && !typedHandshakeFailure)
        {
            return null;
        }

        // SChannel codes are checked before OpenSSL reasons. Within each, the order of the tests
        // decides which kind wins.
        if (nativeCode is { } code)
        {
            string nativeCodeText = Hex(code);
            if (code is SecEInvalidToken or SecEIllegalMessage)
            {
                return new TlsHandshakeFailure(TlsHandshakeFailureKind.RefusedByPeer, nativeCodeText, null);
            }

            if (code is SecEUntrustedRoot or SecECertUnknown or SecECertExpired or SecECertWrongUsage)
            {
                return new TlsHandshakeFailure(TlsHandshakeFailureKind.CertificateRejected, nativeCodeText, null);
            }

            if (code is SecEUnsupportedFunction or SecEAlgorithmMismatch)
            {
                return new TlsHandshakeFailure(TlsHandshakeFailureKind.NoCommonProtocol, nativeCodeText, null);
            }
        }

        if (opensslReason is { } reasonCode)
        {
            string nativeCodeText = Hex(reasonCode);
            // OpenSSL reports a fatal alert as 1000 plus the alert number. Example: 1040 gives
            // alert 40, handshake_failure.
            if (reasonCode is >= OpenSslAlertOffset and < OpenSslAlertOffset + 256)
            {
                return new TlsHandshakeFailure(
                    TlsHandshakeFailureKind.RefusedByPeer,
                    nativeCodeText,
                    TlsAlertNames.Name(reasonCode - OpenSslAlertOffset));
            }

            if (reasonCode == OpenSslWrongVersionNumber)
            {
                return new TlsHandshakeFailure(TlsHandshakeFailureKind.RefusedByPeer, nativeCodeText, null);
            }

            if (reasonCode is OpenSslNoProtocolsAvailable or OpenSslNoSharedCipher or OpenSslUnsupportedProtocol)
            {
                return new TlsHandshakeFailure(TlsHandshakeFailureKind.NoCommonProtocol, nativeCodeText, null);
            }
        }

        // The certificate-message test runs only when no listed native code matched.
        if (IsCertificateRejection(exception))
        {
            return new TlsHandshakeFailure(
                TlsHandshakeFailureKind.CertificateRejected,
                nativeCode is { } c ? Hex(c) : null,
                null);
        }

        // This is the fallback for any handshake failure not placed above. It still carries a
        // native code if one was found.
        return new TlsHandshakeFailure(
            TlsHandshakeFailureKind.ClosedDuringHandshake,
            nativeCode is { } closed ? Hex(closed) : null,
            null);
    }

    /// <summary>Reads the native reason out of an OpenSSL HRESULT: facility 20 in either its bit position across .NET versions.</summary>
    /// <param name="code">The HRESULT carried by the cryptographic exception.</param>
    /// <returns>The library's reason code, or <see langword="null"/> when the HRESULT is not an OpenSSL one.</returns>
    private static int? OpenSslReason(int code)
    {
        // The library id is checked at bit 23 first, then at bit 24, to cover both layouts. The
        // reason comes from the bits below whichever position matched.
        if (((code >> 23) & 0xFF) == OpenSslLibrary)
        {
            return code & 0x7FFFFF;
        }

        if (((code >> 24) & 0xFF) == OpenSslLibrary)
        {
            return code & 0xFFF;
        }

        return null;
    }

    // Hex form of a native code, for log correlation.
    private static string Hex(int code) => "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
}
