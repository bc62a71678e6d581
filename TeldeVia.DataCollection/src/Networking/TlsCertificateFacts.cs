namespace TeldeVia.DataCollection.Networking;

/// <summary>
/// The parameters of the certificate an endpoint serves.
/// </summary>
internal sealed record TlsCertificateFacts(string KeyType, int? KeySize, string SignatureAlgorithm, bool SelfSigned, DateTime NotAfterUtc, string? Subject = null, string? Issuer = null, string? Curve = null);
