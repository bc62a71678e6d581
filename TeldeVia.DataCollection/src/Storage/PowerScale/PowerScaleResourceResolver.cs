using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// Turns discovered path templates into request paths: fills the node placeholder from the
/// cluster's node list, maps a template to its catalog key and a catalog file name to the node.
/// </summary>
internal sealed partial class PowerScaleResourceResolver
{
    private const string NodePlaceholder = "<LNN>";
    private readonly ILogger<PowerScaleResourceResolver> _logger;
    private readonly PowerScaleCluster _cluster;
    private HttpClient _client;
    private IReadOnlyList<int>? _nodeNumbers;

    internal PowerScaleResourceResolver(ILogger<PowerScaleResourceResolver> logger, PowerScaleCluster cluster, HttpClient client)
    {
        _logger = logger;
        _cluster = cluster;
        _client = client;
    }

    internal void UseClient(HttpClient client)
    {
        _client = client;
        _nodeNumbers = null;
    }

    /// <summary>
    /// One path per node for a template with the node placeholder; other templates come back as
    /// given, so placeholders this resolver cannot fill stay in the path.
    /// </summary>
    internal async Task<IEnumerable<string>> ExpandPlaceholdersAsync(string template)
    {
        if (!template.Contains(NodePlaceholder, StringComparison.Ordinal))
        {
            return [template];
        }

        _nodeNumbers ??= await ReadNodeNumbersAsync(template).ConfigureAwait(false);
        return _nodeNumbers.Select(lnn => template.Replace(NodePlaceholder, lnn.ToString(), StringComparison.Ordinal)).ToList();
    }

    /// <summary>"/platform/16/cluster/nodes/&lt;LNN&gt;/drives" gives the catalog key "/cluster/nodes/{lnn}/drives".</summary>
    internal string GetBasePath(string template) =>
        VersionPrefix().Replace(template, string.Empty).Replace(NodePlaceholder, "{lnn}", StringComparison.Ordinal);

    /// <summary>"node_${lnn}_drives.json" for ".../cluster/nodes/3/drives" gives "node_3_drives.json".</summary>
    internal string ExpandFilename(string fileTemplate, string path)
    {
        var node = NodeNumber().Match(path);
        return node.Success ? fileTemplate.Replace("${lnn}", node.Groups[1].Value, StringComparison.Ordinal) : fileTemplate;
    }

    private async Task<IReadOnlyList<int>> ReadNodeNumbersAsync(string template)
    {
        var target = _cluster.CurrentTarget;
        var version = VersionPrefix().Match(template);
        if (target is null || !version.Success)
        {
            return [];
        }

        try
        {
            string url = _cluster.BaseUrl(target.Host, target.Port) + version.Value + "/cluster/nodes";
            using var request = _cluster.CreateRequest(HttpMethod.Get, url, target.Session, target.Host);
            using var response = await _client.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return [];
            }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return document.RootElement.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array
                ? nodes.EnumerateArray()
                    .Where(n => n.TryGetProperty("lnn", out var lnn) && lnn.ValueKind == JsonValueKind.Number)
                    .Select(n => n.GetProperty("lnn").GetInt32())
                    .ToList()
                : [];
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            _logger.LogWarning("PowerScale: Could not read the node list to expand {Template}: {Failure}", template, ex.GetType().Name);
            return [];
        }
    }

    [GeneratedRegex("^/platform/\\d+")]
    private static partial Regex VersionPrefix();

    [GeneratedRegex("/cluster/nodes/(\\d+)(/|$)")]
    private static partial Regex NodeNumber();
}
