// Stands in for the upload-credential service (settings section "WoolAPIs"): it takes the blob
// name and licence key that BlobStorageService posts, refuses a missing or malformed key with the
// error codes the program knows, and otherwise signs a real upload SAS for that blob in Azure
// Blob storage (Azurite, the storage emulator, on this machine) and answers its full URL.
using System.Text.Json;
using System.Text.RegularExpressions;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

namespace TeldeVia.StandIns;

public sealed class UploadCredentialService : IStandIn
{
    private static readonly Regex KeyForm = new(@"^[A-Z0-9]{6}(-[A-Z0-9]{6}){4}-[A-Z0-9]{2}$");

    public string Name => "upload";

    public int DefaultPort => 7071;

    /// <summary>Azurite's blob endpoint; its default account unless set otherwise.</summary>
    public Uri BlobEndpoint { get; set; } = new(Environment.GetEnvironmentVariable("AZURITE_BLOB_ENDPOINT") ?? "http://127.0.0.1:10000/devstoreaccount1");

    /// <summary>Azurite's development account (a published, public emulator credential).</summary>
    public StorageSharedKeyCredential Account { get; set; } = new("devstoreaccount1",
        "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==");

    public string ContainerName { get; set; } = "uploads";

    public void Map(WebApplication app)
    {
        app.MapPost("/api/sas", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            string? key = body.RootElement.TryGetProperty("licenseKey", out var k) ? k.GetString() : null;
            string? fileName = body.RootElement.TryGetProperty("fileName", out var f) ? f.GetString() : null;
            if (string.IsNullOrWhiteSpace(key))
            {
                return Results.BadRequest(new { errorCode = "LICENSE_KEY_MISSING" });
            }
            if (!KeyForm.IsMatch(key))
            {
                return Results.BadRequest(new { errorCode = "LICENSE_KEY_FORMAT_INVALID" });
            }
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains('/') || fileName.Contains('\\'))
            {
                return Results.BadRequest(new { error = "fileName is required" });
            }

            var options = new BlobClientOptions();
            options.Retry.MaxRetries = 0;
            var container = new BlobContainerClient(new Uri($"{BlobEndpoint.ToString().TrimEnd('/')}/{ContainerName}"), Account, options);
            try
            {
                await container.CreateIfNotExistsAsync();
            }
            catch (Exception ex) when (ex is Azure.RequestFailedException or HttpRequestException)
            {
                // Signing needs no storage; an unreachable store shows on the upload itself.
            }
            var sas = new BlobSasBuilder
            {
                BlobContainerName = ContainerName,
                BlobName = fileName,
                Resource = "b",
                ExpiresOn = DateTimeOffset.UtcNow.AddHours(1),
            };
            sas.SetPermissions(BlobSasPermissions.Create | BlobSasPermissions.Write);
            var blob = container.GetBlobClient(fileName);
            return Results.Json(new { sasUrl = $"{blob.Uri}?{sas.ToSasQueryParameters(Account)}" });
        });
    }
}
