// Stands in for a NetApp ONTAP cluster's management interface, as the NetApp collector uses it:
// the REST API under /api over HTTPS with Basic credentials (401 for wrong ones), answered from a
// small in-memory inventory: one cluster, two nodes, one SVM serving CIFS and NFS, two volumes with
// snapshots, one aggregate and one LUN. It honours `fields`, `max_records`, `return_records=false`,
// field filters such as `cifs.enabled=true`, and pages with `_links.next`. Per-object paths
// (`/api/<collection>/<uuid>`) and their sub-resources (metrics for the asked interval, snapshots,
// statistics, plexes, space) are built from the same inventory; a collection it holds nothing
// for is answered empty, as a cluster where that feature is not configured does.
// A page holds at most PageLimit records when the request sets max_records, as a cluster does
// when return_timeout cuts a page short; a request without max_records gets every record.
// The legacy ZAPI servlet is not enabled: it answers 404, as a cluster with ONTAPI turned off.
using System.Text;
using System.Text.Json.Nodes;

namespace TeldeVia.StandIns;

/// <summary>
/// Each request must pass Basic sign-in first; GETs under /api then go to the longest matching
/// collection in the inventory, then to a record by its uuid (or its SVM's uuid), then to a
/// sub-resource, and List pages the records while Select shapes each one. The inventory is built
/// once in the constructor, and no request can change it.
/// </summary>
public sealed class OntapStandIn : IStandIn
{
    public string Name => "ontap";
    public int DefaultPort => 9443;
    public string Username { get; init; } = "admin";
    public string Password { get; init; } = "netapp1!";
    public int PageLimit { get; init; } = 1;

    /// <summary>
    /// order_by is ignored here, so records come back in inventory order rather than sorted as a
    /// cluster sorts them.
    /// </summary>
    private static readonly string[] ReservedQuery =
        ["fields", "max_records", "return_timeout", "return_records", "order_by", "interval", "start", "return_metadata", "type"];

    private readonly JsonObject _cluster;
    private readonly Dictionary<string, JsonArray> _collections;
    private readonly Dictionary<string, JsonArray> _snapshots;

    public OntapStandIn()
    {
        var version = new JsonObject { ["full"] = "NetApp Release 9.14.1", ["generation"] = 9, ["major"] = 14, ["minor"] = 1 };
        _cluster = new JsonObject { ["uuid"] = "c0a1f3e2-0001-11ee-9000-005056bb0001", ["name"] = "ontap-cl1", ["version"] = version.DeepClone() };
        JsonObject Node(int n) => new()
        {
            ["uuid"] = $"b1e2d3c4-000{n}-11ee-9000-005056bb000{n}", ["name"] = $"ontap-cl1-0{n}",
            ["serial_number"] = $"72190000000{n}", ["model"] = "AFF-A400", ["state"] = "up", ["version"] = version.DeepClone(),
        };
        var svmRef = new JsonObject { ["uuid"] = "5a6b7c8d-0001-11ee-9000-005056bb0101", ["name"] = "svm1" };
        JsonObject Volume(int n, long size) => new()
        {
            ["uuid"] = $"d4e5f6a7-000{n}-11ee-9000-005056bb020{n}", ["name"] = $"vol_data{n}", ["svm"] = svmRef.DeepClone(),
            ["style"] = "flexvol", ["state"] = "online", ["guarantee"] = new JsonObject { ["type"] = "volume" },
            ["space"] = new JsonObject { ["size"] = size, ["used"] = size / 4 }, ["analytics"] = new JsonObject { ["state"] = "off" },
        };
        var volumes = new JsonArray(Volume(1, 107374182400), Volume(2, 53687091200));
        _collections = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase)
        {
            ["cluster/nodes"] = new JsonArray(Node(1), Node(2)),
            ["svm/svms"] = new JsonArray(new JsonObject
            {
                ["uuid"] = svmRef["uuid"]!.GetValue<string>(), ["name"] = "svm1", ["state"] = "running",
                ["cifs"] = new JsonObject { ["enabled"] = true, ["name"] = "SVM1CIFS" }, ["nfs"] = new JsonObject { ["enabled"] = true },
            }),
            ["storage/volumes"] = volumes,
            ["storage/aggregates"] = new JsonArray(new JsonObject
            {
                ["uuid"] = "e7f8a9b0-0001-11ee-9000-005056bb0301", ["name"] = "aggr1", ["node"] = new JsonObject { ["name"] = "ontap-cl1-01" },
                ["space"] = new JsonObject { ["block_storage"] = new JsonObject { ["size"] = 1099511627776, ["used"] = 40265318400 } },
            }),
            ["storage/luns"] = new JsonArray(new JsonObject
            {
                ["uuid"] = "f0a1b2c3-0001-11ee-9000-005056bb0401", ["name"] = "/vol/vol_data2/lun1", ["svm"] = svmRef.DeepClone(),
                ["os_type"] = "linux", ["space"] = new JsonObject { ["size"] = 10737418240 },
            }),
            ["protocols/cifs/services"] = new JsonArray(new JsonObject { ["svm"] = svmRef.DeepClone(), ["name"] = "SVM1CIFS", ["enabled"] = true }),
            ["protocols/nfs/services"] = new JsonArray(new JsonObject { ["svm"] = svmRef.DeepClone(), ["enabled"] = true }),
        };
        _snapshots = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase);
        foreach (var volume in volumes.OfType<JsonObject>())
        {
            var uuid = volume["uuid"]!.GetValue<string>();
            int count = volume["name"]!.GetValue<string>() == "vol_data1" ? 2 : 1;
            _snapshots[uuid] = new JsonArray(Enumerable.Range(0, count).Select(i => (JsonNode)new JsonObject
            {
                ["uuid"] = $"{uuid[..8]}-5a{i:00}-11ee-9000-005056bb0900", ["name"] = $"daily.{i}",
                ["create_time"] = DateTimeOffset.UtcNow.Date.AddDays(-i).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["size"] = 1048576 * (i + 1),
            }).ToArray());
        }
    }

    public void Map(WebApplication app) => app.MapMethods("/{**path}", ["GET", "POST"], (HttpContext context, string? path) =>
    {
        if (!SignedIn(context.Request))
        {
            return Error(401, "User is not authorized.", "6");
        }
        path = (path ?? string.Empty).Trim('/');
        if (path.StartsWith("servlets/", StringComparison.OrdinalIgnoreCase))
        {
            return Results.NotFound();
        }
        // A cluster accepts POST on many collections to create objects, but here POST gets the
        // same 404 as an unknown path, so nothing can be created.
        if (!path.StartsWith("api/", StringComparison.OrdinalIgnoreCase) || context.Request.Method != "GET")
        {
            return Error(404, "API not found", "3");
        }
        return Answer(path[4..], context.Request.Query);
    });

    private bool SignedIn(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())) == $"{Username}:{Password}";
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private IResult Answer(string path, IQueryCollection query)
    {
        var key = _collections.Keys.Where(k => path.Equals(k, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(k => k.Length).FirstOrDefault();
        if (key is null)
        {
            // A cluster answers 404 for an API path it does not have, but here any path outside
            // the inventory gets an empty list.
            return path.ToLowerInvariant() switch
            {
                "cluster" => Json(Select(_cluster, query)),
                "cluster/metrics" => List(path, Metrics(query), query),
                _ => List(path, [], query),
            };
        }
        if (path.Length == key.Length)
        {
            // A filter matches only on exact, case-insensitive text, so wildcards, negation,
            // ranges and | alternatives in a query value match nothing, although a cluster honours
            // them.
            return List(path, _collections[key].OfType<JsonObject>().Where(r => Matches(r, query)).ToList(), query);
        }

        var rest = path[(key.Length + 1)..].Split('/', 2);
        var record = _collections[key].OfType<JsonObject>().FirstOrDefault(r => string.Equals(Id(r), Uri.UnescapeDataString(rest[0]), StringComparison.OrdinalIgnoreCase));
        if (record is null)
        {
            return Error(404, "entry doesn't exist", "4");
        }
        if (rest.Length == 1)
        {
            return Json(Select(record, query));
        }

        // statistics and metrics give fixed numbers on every call, not measured counters, so rates
        // computed from them show no real load.
        return rest[1].ToLowerInvariant() switch
        {
            "metrics" => List(path, Metrics(query), query),
            "snapshots" when _snapshots.TryGetValue(Id(record)!, out var snapshots) => List(path, snapshots.OfType<JsonObject>().ToList(), query),
            "statistics" => Json(new JsonObject
            {
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["status"] = "ok",
                ["iops_raw"] = new JsonObject { ["read"] = 1200, ["write"] = 800, ["total"] = 2000 },
            }),
            "plexes" => List(path, [new JsonObject { ["name"] = $"/{record["name"]}/plex0", ["online"] = true }], query),
            "space" or "capacity-analytics" => Json(Select(new JsonObject { ["space"] = record["space"]?.DeepClone() }, query)),
            _ => List(path, [], query),
        };
    }

    private static string? Id(JsonObject record) =>
        record["uuid"]?.GetValue<string>() ?? record["svm"]?["uuid"]?.GetValue<string>();

    // Field filters (any query key that is not a paging or shaping parameter) compare the dotted
    // path's value as text.
    private static bool Matches(JsonObject record, IQueryCollection query) =>
        query.Where(q => !ReservedQuery.Contains(q.Key, StringComparer.OrdinalIgnoreCase)).All(q =>
            At(record, q.Key) is JsonValue value
            && string.Equals(value.ToJsonString().Trim('"'), q.Value.ToString(), StringComparison.OrdinalIgnoreCase));

    private static JsonNode? At(JsonNode? node, string dotted)
    {
        foreach (var part in dotted.Split('.'))
        {
            node = node is JsonObject obj ? obj[part] : null;
        }
        return node;
    }

    private IResult List(string path, List<JsonObject> records, IQueryCollection query)
    {
        if (string.Equals(query["return_records"], "false", StringComparison.OrdinalIgnoreCase))
        {
            return Json(new JsonObject { ["num_records"] = records.Count });
        }

        int start = int.TryParse(query["start"], out var s) ? Math.Max(0, s) : 0;
        int size = int.TryParse(query["max_records"], out var max) ? Math.Max(1, Math.Min(max, PageLimit)) : int.MaxValue;
        var page = records.Skip(start).Take(size).ToList();
        var others = string.Join("&", query.Where(q => q.Key != "start").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}"));
        string Href(int from) => $"/api/{path}?{(others.Length > 0 ? others + "&" : "")}start={from}";

        var links = new JsonObject { ["self"] = new JsonObject { ["href"] = Href(start) } };
        if (start + page.Count < records.Count)
        {
            links["next"] = new JsonObject { ["href"] = Href(start + page.Count) };
        }
        return Json(new JsonObject
        {
            ["records"] = new JsonArray(page.Select(r => (JsonNode)Select(r, query)).ToArray()),
            ["num_records"] = page.Count,
            ["_links"] = links,
        });
    }

    // The record as `fields` asks for it: everything for * or **, else uuid and name plus each
    // named (dotted) field.
    private static JsonObject Select(JsonObject record, IQueryCollection query)
    {
        var fields = query["fields"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Without fields, the whole record comes back here, while a cluster returns only the
        // default key fields such as uuid and name.
        if (fields.Length == 0 || fields.Any(f => f is "*" or "**"))
        {
            return (JsonObject)record.DeepClone();
        }
        var result = new JsonObject();
        foreach (var field in fields.Concat(["uuid", "name"]).Distinct())
        {
            if (At(record, field) is not { } value)
            {
                continue;
            }
            var parts = field.Split('.');
            var target = result;
            foreach (var part in parts[..^1])
            {
                target = target[part] as JsonObject ?? (JsonObject)(target[part] = new JsonObject());
            }
            target[parts[^1]] = value.DeepClone();
        }
        return result;
    }

    // Four samples spread over the asked interval's window, newest first.
    private static List<JsonObject> Metrics(IQueryCollection query)
    {
        var interval = query["interval"].ToString();
        var window = interval switch
        {
            "1h" => TimeSpan.FromHours(1), "1w" => TimeSpan.FromDays(7), "1m" => TimeSpan.FromDays(30),
            "1y" => TimeSpan.FromDays(365), _ => TimeSpan.FromDays(1),
        };
        var now = DateTimeOffset.UtcNow;
        return Enumerable.Range(0, 4).Select(i => new JsonObject
        {
            ["timestamp"] = now.Add(-window * i / 4).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["status"] = "ok",
            ["duration"] = System.Xml.XmlConvert.ToString(window / 4),
            ["iops"] = new JsonObject { ["read"] = 300 + i, ["write"] = 200 + i, ["other"] = 10, ["total"] = 510 + 2 * i },
            ["throughput"] = new JsonObject { ["read"] = 4096000, ["write"] = 2048000, ["other"] = 0, ["total"] = 6144000 },
            ["latency"] = new JsonObject { ["read"] = 250, ["write"] = 400, ["other"] = 100, ["total"] = 310 },
        }).ToList();
    }

    private static IResult Json(JsonObject body) => Results.Content(body.ToJsonString(), "application/json");

    private static IResult Error(int status, string message, string code) =>
        Results.Content(new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["code"] = code } }.ToJsonString(),
            "application/json", statusCode: status);
}
