namespace TeldeVia.Core.Networking;

/// <summary>
/// Classifies TLS handshake failures.
/// </summary>
public enum TlsHandshakeFailureKind
{
    /// <summary>
    /// Separates peer refusal, protocol mismatch, certificate rejection and early close so each can
    /// get its own message.
    /// </summary>
    RefusedByPeer,
    NoCommonProtocol,
    CertificateRejected,
    ClosedDuringHandshake,
    NotHandshake
}
