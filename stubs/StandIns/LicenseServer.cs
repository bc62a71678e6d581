// Stands in for the licence server (the Keygen JSON:API that LicenseService speaks): key
// validation on the primary and the fallback (/accounts/{account}/...) paths, entitlements and
// machine registration. It holds no licence and refuses every key, always. The program reaches it
// through its Keygen settings (APIURL, APIURL2 = the address printed at start).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeldeVia.StandIns;

public sealed class LicenseServer : IStandIn
{
    private const string JsonApi = "application/vnd.api+json";

    public string Name => "license";

    public int DefaultPort => 7443;

    /// <summary>"METHOD path" of every request received, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            Requests.Enqueue($"{context.Request.Method} {context.Request.Path}");
            await next(context);
        });

        foreach (string prefix in new[] { "/{version}", "/{version}/accounts/{account}" })
        {
            app.MapPost(prefix + "/licenses/actions/validate-key", ValidateKeyAsync);
            app.MapGet(prefix + "/licenses/{id}/entitlements", Unauthorized);
            app.MapPost(prefix + "/machines", Unauthorized);
        }
    }

    private static async Task<IResult> ValidateKeyAsync(HttpRequest request)
    {
        JsonNode? body;
        try
        {
            body = await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            body = null;
        }

        if (body?["meta"]?["key"]?.GetValueKind() != JsonValueKind.String)
        {
            return Errors(StatusCodes.Status400BadRequest, "Bad request", "meta.key must be a string", "PARAMETER_MISSING");
        }

        // No key exists here, so every key is unknown.
        var answer = new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["ts"] = DateTime.UtcNow,
                ["valid"] = false,
                ["detail"] = "does not exist",
                ["code"] = "NOT_FOUND",
            },
            ["data"] = null,
        };
        return Results.Text(answer.ToJsonString(), JsonApi);
    }

    // Entitlements and machines need a valid licence key in "Authorization: License <key>".
    private static IResult Unauthorized() =>
        Errors(StatusCodes.Status401Unauthorized, "Unauthorized", "the licence key is not valid", "LICENSE_INVALID");

    private static IResult Errors(int status, string title, string detail, string code) =>
        Results.Text(new JsonObject
        {
            ["errors"] = new JsonArray(new JsonObject { ["title"] = title, ["detail"] = detail, ["code"] = code }),
        }.ToJsonString(), JsonApi, statusCode: status);
}
