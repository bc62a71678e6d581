// Stand-in host: starts one stand-in on 127.0.0.1 with a self-signed certificate made at start.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TeldeVia.StandIns;

public static class StandInHost
{
    /// <summary>Builds and starts the stand-in; port 0 picks a free port (read it from the returned app's Urls).</summary>
    public static async Task<WebApplication> StartAsync(IStandIn standIn, int port, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            if (standIn.UseHttps)
            {
                listen.UseHttps(CreateCertificate());
            }
        }));

        var app = builder.Build();
        standIn.Map(app);
        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        return app;
    }

    /// <summary>The base address the started app listens on, e.g. https://127.0.0.1:8443.</summary>
    public static Uri BaseAddress(WebApplication app) => new(app.Urls.First().Replace("[::1]", "127.0.0.1"));

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
