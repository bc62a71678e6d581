/*
 * Turns a failed device scan into a failure category and then into a dialog model for the user.
 * Classify checks an HTTP status code first and falls back to the exception's type and lowercased
 * message text. BuildUserDialog takes that category and picks the message, the input to focus and
 * the icon, then adds a technical-details block built from the host, port, status and extra text.
 * Every member is static and stateless, so callers can use it from any thread.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TeldeVia.Core.Services;

public static class ScanError
{
    /// <summary>
    /// A status code takes priority over the exception. Only codes that no arm below maps fall back
    /// to the exception, for example 400 or 429.
    /// </summary>
    public static ScanFailureKind Classify(Exception ex, HttpStatusCode? statusCode = null)
    {
        if (statusCode.HasValue)
        {
            // The arms are tried in order, so 503 becomes MaintenanceMode, not ServerError, even
            // though 503 is at least 500. 500 and 502 reach the >= 500 arm and become ServerError.
            return statusCode.Value switch
            {
                HttpStatusCode.Unauthorized => ScanFailureKind.AuthInvalid,
                HttpStatusCode.Forbidden => ScanFailureKind.PermissionDenied,
                HttpStatusCode.NotFound => ScanFailureKind.ApiIncompatible,
                HttpStatusCode.ServiceUnavailable => ScanFailureKind.MaintenanceMode,
                HttpStatusCode.Locked => ScanFailureKind.MaintenanceMode,
                _ when (int)statusCode.Value >= 500 => ScanFailureKind.ServerError,
                _ => ClassifyByException(ex)
            };
        }

        return ClassifyByException(ex);
    }

    private static ScanFailureKind ClassifyByException(Exception ex)
    {
        // The order of the arms matters because one message can match several checks. For "The SSL
        // connection could not be established", IsTlsError and IsNetworkError both match, and the
        // earlier TLS arm wins.
        return ex switch
        {
            HttpRequestException httpEx when IsTlsError(httpEx) => ScanFailureKind.TlsError,
            AuthenticationException => ScanFailureKind.TlsError,
            HttpRequestException httpEx when IsAuthError(httpEx) => ScanFailureKind.AuthInvalid,
            UnauthorizedAccessException => ScanFailureKind.PermissionDenied,
            HttpRequestException httpEx when IsNetworkError(httpEx) => ScanFailureKind.NetworkUnreachable,
            SocketException => ScanFailureKind.NetworkUnreachable,
            TaskCanceledException tcEx when tcEx.InnerException is TimeoutException => ScanFailureKind.NetworkUnreachable,
            TimeoutException => ScanFailureKind.NetworkUnreachable,
            _ => ScanFailureKind.Unknown
        };
    }

    private static bool IsNetworkError(HttpRequestException ex)
    {
        // A null message becomes an empty string, so the Contains checks just return false and
        // nothing throws.
        var msg = ex.Message?.ToLowerInvariant() ?? string.Empty;
        return msg.Contains("connection") ||
               msg.Contains("timeout") ||
               msg.Contains("unreachable") ||
               msg.Contains("no such host") ||
               ex.InnerException is SocketException;
    }

    private static bool IsTlsError(HttpRequestException ex)
    {
        var msg = ex.Message?.ToLowerInvariant() ?? string.Empty;
        // The words are matched as substrings, so "handshake" also matches a message like
        // "handshake failed due to an unexpected packet format".
        return msg.Contains("ssl") ||
               msg.Contains("tls") ||
               msg.Contains("certificate") ||
               msg.Contains("handshake") ||
               ex.InnerException is AuthenticationException;
    }

    private static bool IsAuthError(HttpRequestException ex)
    {
        var msg = ex.Message?.ToLowerInvariant() ?? string.Empty;
        // "401" is matched anywhere in the message, not only as a status code in the text.
        return msg.Contains("401") ||
               msg.Contains("unauthorized") ||
               msg.Contains("authentication") ||
               msg.Contains("login failed");
    }

    public static DialogModel BuildUserDialog(
        string productName,
        string host,
        int port,
        ScanFailureKind kind,
        HttpStatusCode? statusCode = null,
        string? extra = null)
    {
        // Each failure kind maps to a message, the field to focus and an icon. None, Unknown and
        // any kind not listed here get the generic unexpected-error text with no focus.
        var (message, focus, icon) = kind switch
        {
            ScanFailureKind.AuthInvalid =>
                (BuildAuthInvalidMessage(statusCode), FocusTarget.Password, DialogIcon.Warning),

            ScanFailureKind.NetworkUnreachable =>
                (BuildNetworkUnreachableMessage(host, port), FocusTarget.Hostname, DialogIcon.Error),

            ScanFailureKind.TlsError =>
                (BuildTlsErrorMessage(), FocusTarget.Hostname, DialogIcon.Warning),

            ScanFailureKind.PermissionDenied =>
                (BuildPermissionDeniedMessage(productName), FocusTarget.Username, DialogIcon.Warning),

            ScanFailureKind.ServerError =>
                (BuildServerErrorMessage(statusCode), FocusTarget.None, DialogIcon.Error),

            ScanFailureKind.ApiIncompatible =>
                (BuildApiIncompatibleMessage(), FocusTarget.Hostname, DialogIcon.Error),

            ScanFailureKind.MaintenanceMode =>
                (BuildMaintenanceModeMessage(), FocusTarget.None, DialogIcon.Warning),

            _ => (BuildUnknownErrorMessage(), FocusTarget.None, DialogIcon.Error)
        };

        var details = BuildDetailsSection(host, port, statusCode, extra);
        // Inputs are cleared on close only for the None kind. Every real failure keeps what the
        // user typed so they can correct it.
        var shouldClear = kind is ScanFailureKind.None;

        return new DialogModel(
            Title: productName,
            Message: message,
            Details: details,
            Icon: icon,
            FocusTarget: focus,
            ClearInputsOnClose: shouldClear);
    }

    private static string BuildAuthInvalidMessage(HttpStatusCode? statusCode)
    {
        var statusInfo = statusCode.HasValue ? $" (HTTP {(int)statusCode.Value})" : string.Empty;

        return $"Authentication failed. The device rejected your credentials{statusInfo}.\r\n\r\n" +
               "• Check username format (e.g., DOMAIN\\user where supported).\r\n" +
               "• If your account uses MFA/SSO, use a local/API-capable account.\r\n" +
               "• Ensure the account has the required read privileges.";
    }

    private static string BuildNetworkUnreachableMessage(string host, int port)
    {
        return $"Can't reach {host} on port {port}.\r\n\r\n" +
               "• Confirm hostname/IP and firewall rules.\r\n" +
               "• If using a management LIF, ensure API is enabled.\r\n" +
               "• Verify routing/VLAN access from this workstation.";
    }

    private static string BuildTlsErrorMessage()
    {
        return $"TLS/Certificate validation failed.\r\n\r\n" +
               "• If the device uses a self-signed certificate, enable \"Allow Invalid Certificates\" in Settings.\r\n" +
               "• Alternatively, install the device's certificate in your trusted store.";
    }

    private static string BuildPermissionDeniedMessage(string productName)
    {
        // The product name is lowercased and checked by substring, and the first match wins. For
        // example, "Dell PowerScale" gets the PowerScale privileges line, and an unrecognised name
        // gets no hint.
        var rolesHint = productName.ToLowerInvariant() switch
        {
            var p when p.Contains("powerscale") => "\n• PowerScale requires: ISI_PRIV_LOGIN_PAPI + ISI_PRIV_SYS_SUPPORT",
            var p when p.Contains("netapp") => "\n• NetApp requires: readonly role or equivalent",
            var p when p.Contains("vmware") => "\n• VMware requires: Read-only role at minimum",
            _ => string.Empty
        };

        // rolesHint starts with "\n" rather than "\r\n", so it puts the hint on its own line after
        // the generic bullet.
        return $"Authenticated, but the account lacks required privileges to read critical endpoints.\r\n\r\n" +
               $"• Assign the necessary read roles/privileges and try again.{rolesHint}";
    }

    private static string BuildServerErrorMessage(HttpStatusCode? statusCode)
    {
        var statusInfo = statusCode.HasValue ? $" (HTTP {(int)statusCode.Value})" : string.Empty;

        return $"The device returned an internal error{statusInfo}.\r\n\r\n" +
               "• Try again in a few moments.\r\n" +
               "• If the problem persists, check the device health/logs.";
    }

    private static string BuildApiIncompatibleMessage()
    {
        return $"The device's API/firmware doesn't expose required endpoints for this feature.\r\n\r\n" +
               "• Upgrade the device firmware to a supported version.\r\n" +
               "• Enable the API component if it's disabled.";
    }

    private static string BuildMaintenanceModeMessage()
    {
        return $"The device is in maintenance mode or temporarily unavailable.\r\n\r\n" +
               "• Wait for maintenance to complete.\r\n" +
               "• Check the device status via its management console.";
    }

    private static string BuildUnknownErrorMessage()
    {
        return $"The scan failed due to an unexpected error.\r\n\r\n" +
               "• Try again; if it persists, copy details for support.";
    }

    private static string BuildDetailsSection(string host, int port, HttpStatusCode? statusCode, string? extra)
    {
        // AppendLine ends each line with Environment.NewLine, unlike the hard-coded "\r\n" in the
        // message texts.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Technical Details:");
        sb.AppendLine($"• Host: {host}");
        sb.AppendLine($"• Port: {port}");

        if (statusCode.HasValue)
        {
            // This shows both the number and the enum name, for example "503
            // (ServiceUnavailable)". A code with no named member shows its number twice.
            sb.AppendLine($"• HTTP Status: {(int)statusCode.Value} ({statusCode})");
        }

        // Extra text that is null, empty or only whitespace leaves out the Additional line
        // entirely.
        if (!string.IsNullOrWhiteSpace(extra))
        {
            sb.AppendLine($"• Additional: {extra}");
        }

        // The timestamp uses the machine's local time, when the dialog is built rather than when
        // the failure happened.
        sb.AppendLine($"• Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        return sb.ToString();
    }

    public enum DialogIcon
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// This names the input field the dialog should put focus on after it closes. None leaves focus
    /// where it is.
    /// </summary>
    public enum FocusTarget
    {
        None,
        Hostname,
        Username,
        Password
    }

    /// <summary>
    /// This is the result handed to the UI layer. Title is the product name, and Details is the
    /// multi-line block from BuildDetailsSection.
    /// </summary>
    public record DialogModel(
        string Title,
        string Message,
        string Details,
        DialogIcon Icon,
        FocusTarget FocusTarget,
        bool ClearInputsOnClose);
}
