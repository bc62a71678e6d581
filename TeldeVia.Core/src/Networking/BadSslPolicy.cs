using System.Net.Security;
using Microsoft.Extensions.Configuration;

namespace TeldeVia.Core.Networking;

/// <summary>
/// Whether certificates that fail validation (self-signed device certificates) are accepted. Starts
/// from the setting Networking:AllowInsecure; a page may switch it for its run.
/// </summary>
public sealed class BadSslPolicy : IBadSslPolicy
{
    public BadSslPolicy(IConfiguration configuration)
    {
        AllowInsecure = configuration.GetValue("Networking:AllowInsecure", false);
    }

    public bool AllowInsecure { get; set; }

    public RemoteCertificateValidationCallback PermissiveValidation { get; } = (_, _, _, _) => true;

    public RemoteCertificateValidationCallback StrictValidation { get; } = (_, _, _, errors) => errors == SslPolicyErrors.None;

    public SslClientAuthenticationOptions Build(bool strict = false) => new()
    {
        RemoteCertificateValidationCallback = strict || !AllowInsecure ? StrictValidation : PermissiveValidation,
    };

    public Func<SslClientAuthenticationOptions> BuildFactory(bool strict = false) => () => Build(strict);
}
