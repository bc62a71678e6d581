/*
 * Contract for building TLS client options, either strict or permissive, exposing both certificate
 * callbacks and a settable AllowInsecure switch.
 */
using System.Net.Security;

namespace TeldeVia.Core.Networking;

public interface IBadSslPolicy
{
    SslClientAuthenticationOptions Build(bool strict = false);
    Func<SslClientAuthenticationOptions> BuildFactory(bool strict = false);
    bool AllowInsecure { get; set; }
    RemoteCertificateValidationCallback PermissiveValidation { get; }
    RemoteCertificateValidationCallback StrictValidation { get; }
}
