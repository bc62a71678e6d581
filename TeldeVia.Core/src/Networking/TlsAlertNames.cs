using System.Globalization;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Names the TLS alert codes an implementation raises as a fatal-alert exception, taken from RFC 8446 / RFC 5246 by value.
/// </summary>
public static class TlsAlertNames
{
    /// <summary>The name of an alert code; an unlisted code renders as its decimal value.</summary>
    public static string Name(int description) => description switch
    {
        0 => "close_notify",
        10 => "unexpected_message",
        20 => "bad_record_mac",
        21 => "decryption_failed",
        22 => "record_overflow",
        40 => "handshake_failure",
        42 => "bad_certificate",
        43 => "unsupported_certificate",
        44 => "certificate_revoked",
        45 => "certificate_expired",
        46 => "certificate_unknown",
        47 => "illegal_parameter",
        48 => "unknown_ca",
        49 => "access_denied",
        50 => "decode_error",
        51 => "decrypt_error",
        70 => "protocol_version",
        71 => "insufficient_security",
        80 => "internal_error",
        86 => "inappropriate_fallback",
        90 => "user_canceled",
        109 => "missing_extension",
        110 => "unsupported_extension",
        112 => "unrecognized_name",
        113 => "bad_certificate_status_response",
        115 => "unknown_psk_identity",
        116 => "certificate_required",
        120 => "no_application_protocol",
        _ => "alert_" + description.ToString(CultureInfo.InvariantCulture),
    };
}
