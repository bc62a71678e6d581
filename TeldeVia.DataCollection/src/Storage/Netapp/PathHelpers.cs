namespace TeldeVia.DataCollection.Storage.Netapp;

/// <summary>File names for collected REST answers.</summary>
internal static class PathHelpers
{
    /// <summary>
    /// The file an endpoint's answer is saved in: "api/protocols/cifs/local-groups" gives
    /// "api_protocols_cifs_local-groups.json"; a query ("templates?protocol=san") is kept as
    /// "templates_protocol_san".
    /// </summary>
    public static string GenerateFileNameFromEndpoint(string endpoint)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = endpoint.Trim('/')
            .Select(c => c is '/' or '?' or '=' or '&' || invalid.Contains(c) ? '_' : c)
            .ToArray();
        return new string(name) + ".json";
    }

    public static string? ToFileName(string? path) => path is null ? null : Path.GetFileName(path);
}
