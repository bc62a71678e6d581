using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// The answer to one sign-in method: the session when it worked, the HTTP status, whether the
/// answer looked like the OneFS API, and whether the request timed out.
/// </summary>
internal sealed record SignInStep(PowerScaleCluster.SessionInfo? Session, int? Status, bool AnsweredAsOneFs, bool TimedOut = false)
{
    /// <summary>A method that got no answer at all.</summary>
    internal static readonly SignInStep NoAnswer = new(null, null, false);

    /// <summary>A method whose request ran out of time.</summary>
    internal static SignInStep Timeout() => new(null, null, false, TimedOut: true);

    /// <summary>A method that answered without a session; OneFS answers errors as a JSON object.</summary>
    internal static SignInStep Failed(HttpResponseMessage response, string body) =>
        new(null, (int)response.StatusCode, IsJsonObject(body));

    internal static bool IsJsonObject(string? body)
    {
        if (string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith('{'))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
