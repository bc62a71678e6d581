using System.Text.Json;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>Builds the page paths of a common/Iterator result set from the id, count and maxPageSize
/// the first response names, up to MaxPages pages.</summary>
internal static class UnisphereIterator
{
    internal const int MaxPages = 200;

    /// <summary>The path of every further page the response names. Empty for any response that names
    /// no further page.</summary>
    internal static IReadOnlyList<string> RemainingPagePaths(UnisphereResponse first)
    {
        var root = UnisphereJson.Parse(first.Body);
        var id = UnisphereJson.String(root, "id");
        var count = UnisphereJson.Long(root, "count");
        var size = UnisphereJson.Long(root, "maxPageSize");
        // A missing or non-numeric count or maxPageSize, or a count that fits on the first page,
        // yields no further pages.
        if (string.IsNullOrWhiteSpace(id) || count is not > 0 || size is not > 0 || count <= size)
        {
            return Array.Empty<string>();
        }

        var paths = new List<string>();
        // Pages are 1-based and inclusive. For example, count 250 and maxPageSize 100 give
        // from=101&to=200 and from=201&to=250. At most 200 paths are built, so rows beyond page
        // 201 are never requested.
        for (var from = size.Value + 1; from <= count.Value && paths.Count < MaxPages; from += size.Value)
        {
            var to = Math.Min(from + size.Value - 1, count.Value);
            // The invariant culture keeps the numbers free of group separators.
            paths.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"/common/Iterator/{Uri.EscapeDataString(id)}/page?from={from}&to={to}"));
        }

        return paths;
    }

    /// <summary>The number of rows one response carries, from its "result" array, looked up inside
    /// "resultList" when present. Null when there is no such array.</summary>
    internal static int? RowCount(UnisphereResponse response)
    {
        var root = UnisphereJson.Parse(response.Body);
        // When "resultList" is absent or is not an object, Property returns null and the lookup
        // falls back to the root.
        var list = UnisphereJson.Property(UnisphereJson.Property(root, "resultList") ?? root, "result");
        return list is { ValueKind: JsonValueKind.Array } ? list.Value.GetArrayLength() : null;
    }
}

/// <summary>Reads values from one Unisphere JSON response. Absence is never an error: the caller decides
/// what missing names mean.</summary>
internal static class UnisphereJson
{
    internal static JsonElement? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // Clone lets the element outlive the disposed document.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A body that is not valid JSON reads as absent, like an empty body.
            return null;
        }
    }

    /// <summary>A member of an OBJECT, matched ignoring case and, failing that, also ignoring
    /// underscores. Null for an array or scalar.</summary>
    internal static JsonElement? Property(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object } value)
        {
            return null;
        }

        foreach (var property in value.EnumerateObject())
        {
            // An exact case-insensitive match wins over an underscore-insensitive one, so
            // "max_page_size" is found as "maxPageSize" only when no closer name exists.
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        var compact = name.Replace("_", string.Empty, StringComparison.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (string.Equals(property.Name.Replace("_", string.Empty, StringComparison.Ordinal), compact, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    internal static string? String(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value?.ValueKind switch
        {
            JsonValueKind.String => value.Value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.Value.GetRawText(),
            _ => null
        };
    }

    internal static bool? Bool(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value?.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.Value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    internal static long? Long(JsonElement? element, string name)
    {
        var value = Property(element, name);
        // Fractional numbers and numbers outside the Int64 range read as null.
        return value is { ValueKind: JsonValueKind.Number } number && number.TryGetInt64(out var integer) ? integer : null;
    }

    internal static IReadOnlyList<string> Strings(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item!)
                .ToArray()
            : Array.Empty<string>();
    }

    internal static IReadOnlyList<JsonElement> Objects(JsonElement? element, string name)
    {
        var value = Property(element, name);
        return value is { ValueKind: JsonValueKind.Array } array
            ? array.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToArray()
            : Array.Empty<JsonElement>();
    }

    /// <summary>The `message` of the API's JSON error answer, redacted, on one line and cut to 200
    /// characters. Null for any answer without such a message.</summary>
    internal static string? ErrorMessage(string? body)
    {
        var message = String(Parse(body), "message");
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        message = PowerMaxLiveRequestLog.Redact(message).ReplaceLineEndings(" ").Trim();
        // A cut message is 203 characters long with the ellipsis.
        return message.Length <= 200 ? message : message[..200] + "...";
    }
}
