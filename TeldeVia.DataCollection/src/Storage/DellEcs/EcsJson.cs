using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeldeVia.DataCollection.Storage.DellEcs;

/// <summary>
/// Reads the bodies the REST API answers with.
/// </summary>
internal static class EcsJson
{
    /// <summary>
    /// Returns null for a blank or malformed body. The root is cloned because the document is
    /// disposed on return.
    /// </summary>
    internal static JsonElement? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Names are matched case-insensitively and the first match wins. A null or non-object element
    /// yields null.
    /// </summary>
    internal static JsonElement? Property(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object } value)
        {
            return null;
        }

        foreach (var property in value.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Numbers and booleans come back as their raw JSON text. Objects, arrays and null come back as
    /// null.
    /// </summary>
    internal static string? String(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value is not { } candidate
            ? null
            : candidate.ValueKind switch
            {
                JsonValueKind.String => candidate.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => candidate.GetRawText(),
                _ => null
            };
    }

    /// <summary>
    /// A numeric string is parsed with the invariant culture. NaN and infinities are rejected, so
    /// "Infinity" also yields null.
    /// </summary>
    internal static double? Number(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value is not { } candidate
            ? null
            : candidate.ValueKind switch
            {
                JsonValueKind.Number when candidate.TryGetDouble(out var number) && double.IsFinite(number) => number,
                JsonValueKind.String when double.TryParse(candidate.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) => number,
                _ => null
            };
    }

    /// <summary>
    /// Non-string items keep their raw JSON text, and blank entries are dropped. A missing field or
    /// a non-array gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> Strings(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value is not { ValueKind: JsonValueKind.Array }
            ? []
            : value.Value
                .EnumerateArray()
                .Select(static item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText())
                .Where(static item => !string.IsNullOrWhiteSpace(item))
                .Select(static item => item!)
                .ToArray();
    }

    /// <summary>
    /// A single object is treated as a one-item list. Non-object items in an array are skipped.
    /// </summary>
    internal static IReadOnlyList<JsonElement> Objects(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value switch
        {
            { ValueKind: JsonValueKind.Object } obj => [obj],
            { ValueKind: JsonValueKind.Array } array => array.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object).ToArray(),
            _ => []
        };
    }

    /// <summary>
    /// Text for an error message: what ECS said went wrong, trimmed so it fits on a line.
    /// </summary>
    internal static string? ErrorMessage(string? body)
    {
        var error = Parse(body);
        // "details" is preferred over "description" when both are present.
        var detail = String(error, "details") ?? String(error, "description");
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        detail = detail.ReplaceLineEndings(" ").Trim();
        // A 250-character detail becomes its first 200 characters plus "...", 203 in all.
        return detail.Length <= 200 ? detail : detail[..200] + "...";
    }

    /// <summary>
    /// What a message like this may say aloud.
    /// </summary>
    /// <remarks>
    /// This keeps <c>description</c> only, prefixed by the numeric code when there is one.
    /// </remarks>
    internal static string? LoggableError(string? body)
    {
        // Only "description" is used here, because "details" may echo request content.
        var error = Parse(body);
        var description = String(error, "description");
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        description = description.ReplaceLineEndings(" ").Trim();
        if (description.Length > 200)
        {
            description = description[..200] + "...";
        }

        // The code can be a JSON number or string; both arrive as text through String.
        var code = String(error, "code");
        return code is null ? description : "code " + code + ", " + description;
    }

    /// <summary>
    /// An error body to keep in the log or return to a caller.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Returns <c>null</c> for a blank body.
    /// </para>
    /// <para>
    /// Honours <see cref="WithoutSecrets"/>.
    /// </para>
    /// </remarks>
    internal static string? TrimmedErrorBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        // Secrets are removed before the body is cut, so a cut can never leave part of a secret
        // value visible.
        var text = WithoutSecrets(body, out _).ReplaceLineEndings(" ").Trim();
        return text.Length <= MaxErrorBodyLength ? text : text[..MaxErrorBodyLength] + "...";
    }

    /// <summary>
    /// Whether the field is present with the kind asked for: an array for a list, an object for an
    /// object, a number for a number, a string for text.
    /// </summary>
    internal static bool HasValue(JsonElement? element, Required field) => Property(element, field.Name)?.ValueKind == field.Kind switch
    {
        Kind.List => JsonValueKind.Array,
        Kind.Object => JsonValueKind.Object,
        Kind.Number => JsonValueKind.Number,
        _ => JsonValueKind.String,
    };

    internal static Required List(string name) => new(name, Kind.List);

    internal static Required Object(string name) => new(name, Kind.Object);

    internal static Required Numeric(string name) => new(name, Kind.Number);

    /// <summary>
    /// Sets secret values aside so an error message can be logged without them.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The shape is unchanged, so someone can still read what was asked for and where;
    /// only the value of a secret field is withheld.
    /// </para>
    /// <para>
    /// A body that is not valid JSON is withheld whole when it may name a secret, which includes
    /// any body holding <c>\uXXXX</c> escapes; otherwise it is returned as it is.
    /// </para>
    /// </remarks>
    internal static string WithoutSecrets(string body, out int removed)
    {
        removed = 0;
        JsonNode? root;
        try
        {
            // A blank body gives a null root and is returned unchanged with removed at 0.
            root = string.IsNullOrWhiteSpace(body)
                ? null
                : JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            // Without a parse tree, secret fields cannot be located, so any hint of a secret name
            // or an escape withholds the whole body.
            if (!NamesASecret(body))
            {
                return body;
            }

            removed = 1;
            return Withheld;
        }

        if (root is null)
        {
            return body;
        }

        try
        {
            removed = Scrub(root);
            // When nothing was scrubbed, the original text is returned unchanged rather than
            // reformatted.
            return removed == 0
                ? body
                : root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException)
        {
            // removed is set to 1 to mark that the body was withheld, not to give a field count.
            removed = 1;
            return Withheld;
        }
    }

    /// <summary>
    /// What to keep in the message; the body itself is too long and too often written down.
    /// </summary>
    internal const int MaxErrorBodyLength = 500;

    /// <summary>
    /// Escapes are included because an escaped name would not match the plain-text search.
    /// </summary>
    private static bool NamesASecret(string text) =>
        text.Contains("\\u", StringComparison.OrdinalIgnoreCase)
        || EcsFields.SecretNames.Concat(EcsFields.SecretNameParts).Any(name => text.Contains(name, StringComparison.OrdinalIgnoreCase));

    internal static bool IsSecretName(string name) =>
        EcsFields.SecretNames.Any(secret => string.Equals(secret, name, StringComparison.OrdinalIgnoreCase))
        || EcsFields.SecretNameParts.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase));

    private static int Scrub(JsonNode node)
    {
        var changed = 0;
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied first because assigning obj[name] during enumeration would
                // change the collection.
                foreach (var name in obj.Select(static property => property.Key).ToArray())
                {
                    if (IsSecretName(name))
                    {
                        // A secret field holding JSON null is left as it is and not counted.
                        if (obj[name] is not null)
                        {
                            obj[name] = Removed;
                            changed++;
                        }
                    }
                    else
                    {
                        // A child that is JSON null reaches Scrub as null, and the switch ignores
                        // it.
                        changed += Scrub(obj[name]!);
                    }
                }

                break;
            case JsonArray array:
                foreach (var item in array)
                {
                    changed += Scrub(item!);
                }

                break;
        }

        return changed;
    }

    internal const string Removed = "[removed by TeldeVia]";
    internal const string Withheld = "[withheld by TeldeVia: the answer was not valid JSON and named a secret field]";

    internal enum Kind
    {
        List,
        Object,
        Number,
        Text
    }

    internal readonly record struct Required(string Name, Kind Kind);
}
