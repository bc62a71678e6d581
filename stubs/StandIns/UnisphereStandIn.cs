// Stands in for Unisphere for PowerMax's REST API as the PowerMax Live collector reads it: HTTPS
// (8443 by default) under /univmax/restapi, HTTP Basic sign-in on every request. It holds one
// local array with its storage resource pool, storage groups, hosts, host groups, initiators,
// masking views, port groups, volumes, front-end directors with their ports and SRDF groups, and
// three days of 5-minute performance samples ending when the stand-in was made. Every answer is
// built from the request out of that inventory: the version, the lists and objects at the REST API
// versions it serves (the volume list through iterator pages), the performance keys, registration
// and metric help, and metrics for the requested category, object, metrics and time window.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace TeldeVia.StandIns;

public sealed class UnisphereStandIn : IStandIn
{
    public string Name => "unisphere";

    public int DefaultPort => 8443;

    public string Username { get; init; } = "smc";

    public string Password { get; init; } = "smc";

    public const string ArrayId = "000197900123";

    private const string Version = "V10.1.0.2";

    /// <summary>The REST API versions served, newest first; any other version's paths are not found.</summary>
    private static readonly string[] ApiVersions = ["101", "100"];

    /// <summary>Object lists in pages of two, so the three volumes take two pages.</summary>
    private const int ListPageSize = 2;

    private const int MetricsPageSize = 1000;

    private const long SampleMs = 5 * 60 * 1000;

    private static readonly Dictionary<string, (string Key, string[] Ids)> Provisioning = new()
    {
        ["storagegroup"] = ("storageGroupId", ["SG_app", "SG_db"]),
        ["host"] = ("hostId", ["esx01", "esx02"]),
        ["hostgroup"] = ("hostGroupId", ["cluster_a", "cluster_b"]),
        ["initiator"] = ("initiatorId", ["10000090fa000001", "10000090fa000002"]),
        ["maskingview"] = ("maskingViewId", ["MV_app", "MV_db"]),
        ["portgroup"] = ("portGroupId", ["PG_1", "PG_2"]),
        ["srp"] = ("srpId", ["SRP_1"]),
        ["volume"] = ("volumeId", ["00101", "00102", "00103"]),
    };

    private static readonly Dictionary<string, string[]> DirectorPorts = new() { ["FA-1D"] = ["4", "5"], ["FA-2D"] = ["4", "5"] };

    private static readonly int[] RdfGroups = [1, 2];

    /// <summary>The metrics each performance category offers.</summary>
    private static readonly Dictionary<string, string[]> Metrics = new()
    {
        ["Array"] = ["HostIOs", "HostMBs", "HostReads", "HostWrites", "ReadResponseTime", "WriteResponseTime", "PercentCacheWP", "BEIOs"],
        ["StorageGroup"] = ["HostIOs", "HostMBs", "HostReads", "HostWrites", "ResponseTime", "ReadResponseTime", "WriteResponseTime", "AllocatedCapacity"],
        ["FEDirector"] = ["HostIOs", "HostMBs", "PercentBusy", "ReadResponseTime", "WriteResponseTime", "QueueDepthUtilization"],
        ["FEPort"] = ["IOs", "MBs", "PercentBusy", "ResponseTime", "Reads", "Writes"],
        ["SRP"] = ["HostIOs", "HostMBs", "ResponseTime", "UsedCapacity", "TotalSRPCapacity"],
    };

    /// <summary>The newest sample; the oldest is three days before it.</summary>
    private readonly long _lastSample = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / SampleMs * SampleMs;

    private long FirstSample => _lastSample - (long)TimeSpan.FromDays(3).TotalMilliseconds;

    /// <summary>Result sets longer than one page, by iterator id.</summary>
    private readonly ConcurrentDictionary<string, JsonArray> _iterators = new();

    public void Map(WebApplication app)
    {
        // Only GET and POST are routed, and POST answers nothing but performance keys and metrics,
        // so nothing can be created, changed or deleted and an iterator cannot be released early,
        // all of which a real server allows.
        app.MapMethods("/univmax/restapi/{**path}", ["GET", "POST"], async (HttpContext context, string path) =>
        {
            if (!SignedIn(context.Request))
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"Unisphere\"";
                return Answer(401, Message("Unauthorized"));
            }
            bool post = HttpMethods.IsPost(context.Request.Method);
            JsonObject? body = null;
            if (post)
            {
                try
                {
                    body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
                }
                catch (System.Text.Json.JsonException)
                {
                }
                if (body is null)
                {
                    return Answer(400, Message("The request body is not a JSON object."));
                }
            }
            return post ? Post(path.Split('/'), body!) : Get(path.Split('/'), context.Request.Query);
        });
    }

    private bool SignedIn(HttpRequest request)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header)
            || !string.Equals(header.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) || header.Parameter is null)
        {
            return false;
        }
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)) == $"{Username}:{Password}";
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Registration details are a fixed answer, realtime off and diagnostic on, for the one known
    /// array, rather than the array's actual registration.
    /// </summary>
    private IResult Get(string[] path, IQueryCollection query) => path switch
    {
        ["version"] => Ok(new JsonObject
        {
            ["version"] = Version,
            ["api_version"] = ApiVersions[0],
            ["supported_api_versions"] = Strings(ApiVersions),
        }),
        ["common", "Iterator", var id, "page"] => Page(id, query),
        ["performance", "Array", "keys"] => Ok(new JsonObject { ["arrayInfo"] = new JsonArray(Window(new JsonObject { ["symmetrixId"] = ArrayId })) }),
        ["performance", "Array", "registrationdetails", var id] => id != ArrayId ? NoArray(id) : Ok(new JsonObject
        {
            ["registrationDetailsInfo"] = new JsonArray(new JsonObject { ["symmetrixId"] = id, ["realtime"] = false, ["diagnostic"] = true }),
        }),
        ["performance", "Array", "help", var id, var category, "metrics", "All"] => id != ArrayId ? NoArray(id)
            : Metrics.TryGetValue(category, out var names) ? Ok(new JsonObject { ["metricName"] = Strings(names) })
            : NotFound($"No performance category {category}."),
        [var version, .. var rest] when ApiVersions.Contains(version) => Versioned(rest),
        _ => NotFound($"No resource /{string.Join('/', path)}."),
    };

    private IResult Versioned(string[] path)
    {
        switch (path)
        {
            case ["system", "symmetrix"]:
                return Ok(new JsonObject { ["symmetrixId"] = Strings([ArrayId]) });
            case [_, "symmetrix", var id, ..] when id != ArrayId:
                return NoArray(id);
            case ["system", "symmetrix", var id]:
                return Ok(new JsonObject
                {
                    ["symmetrixId"] = id,
                    ["local"] = true,
                    ["model"] = "PowerMax_2000",
                    ["microcode"] = "5978.711.711",
                    ["device_count"] = Provisioning["volume"].Ids.Length,
                });
            case ["system", "symmetrix", _, "director"]:
                return Ok(new JsonObject { ["directorId"] = Strings([.. DirectorPorts.Keys]) });
            case ["system", "symmetrix", _, "director", var director, .. var rest] when DirectorPorts.TryGetValue(director, out var ports):
                return rest switch
                {
                    [] => Ok(new JsonObject { ["directorId"] = director, ["num_of_ports"] = ports.Length }),
                    ["port"] => Ok(new JsonObject
                    {
                        ["symmetrixPortKey"] = new JsonArray([.. ports.Select(port => new JsonObject { ["directorId"] = director, ["portId"] = port })]),
                    }),
                    ["port", var port] when ports.Contains(port) => Ok(new JsonObject
                    {
                        ["symmetrixPort"] = new JsonObject
                        {
                            ["symmetrixPortKey"] = new JsonObject { ["directorId"] = director, ["portId"] = port },
                            ["type"] = "FibreChannel",
                        },
                    }),
                    _ => NotFound($"No port {string.Join('/', rest)} on director {director}."),
                };
            case ["sloprovisioning", "symmetrix", var id]:
                return Ok(new JsonObject
                {
                    ["symmetrixId"] = id,
                    ["device_count"] = Provisioning["volume"].Ids.Length,
                    ["sg_count"] = Provisioning["storagegroup"].Ids.Length,
                    ["host_count"] = Provisioning["host"].Ids.Length,
                    ["masking_view_count"] = Provisioning["maskingview"].Ids.Length,
                    ["port_group_count"] = Provisioning["portgroup"].Ids.Length,
                });
            case ["sloprovisioning", "symmetrix", _, "volume"]:
                return Listing(new JsonArray([.. Provisioning["volume"].Ids.Select(id => new JsonObject { ["volumeId"] = id })]), ListPageSize);
            case ["sloprovisioning", "symmetrix", _, var kind] when Provisioning.TryGetValue(kind, out var list):
                return Ok(new JsonObject { [list.Key] = Strings(list.Ids) });
            case ["sloprovisioning", "symmetrix", var id, var kind, var name] when Provisioning.TryGetValue(kind, out var list):
                return list.Ids.Contains(name)
                    ? Ok(new JsonObject { [list.Key] = name, ["symmetrixId"] = id })
                    : NotFound($"No {kind} {name} on array {id}.");
            case ["replication", "symmetrix", _, "rdf_group"]:
                return Ok(new JsonObject
                {
                    ["rdfGroupID"] = new JsonArray([.. RdfGroups.Select(number => new JsonObject { ["rdfgNumber"] = number, ["label"] = $"RDFG_{number}" })]),
                });
            case ["replication", "symmetrix", var id, "rdf_group", var number]:
                return int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int rdfg) && RdfGroups.Contains(rdfg)
                    ? Ok(new JsonObject { ["rdfgNumber"] = rdfg, ["label"] = $"RDFG_{rdfg}", ["symmetrixId"] = id })
                    : NotFound($"No RDF group {number} on array {id}.");
            default:
                return NotFound($"No resource {string.Join('/', path)}.");
        }
    }

    private IResult Post(string[] path, JsonObject body)
    {
        if (path is not ["performance", var category, "keys" or "metrics"] || !Metrics.ContainsKey(category))
        {
            return NotFound($"No resource /{string.Join('/', path)} to POST to.");
        }
        string? array = (string?)body["symmetrixId"];
        if (array != ArrayId)
        {
            return Answer(400, Message($"symmetrixId {array} is not a known array."));
        }
        if (path[2] == "keys")
        {
            return Keys(category, body);
        }

        // The object the metrics are asked for, named by the category's id field(s).
        string? objectName = category switch
        {
            "Array" => ArrayId,
            "StorageGroup" => Known((string?)body["storageGroupId"], Provisioning["storagegroup"].Ids),
            "FEDirector" => Known((string?)body["directorId"], DirectorPorts.Keys),
            "FEPort" => Known((string?)body["directorId"], DirectorPorts.Keys) is { } director
                && Known((string?)body["portId"], DirectorPorts[director]) is { } port ? $"{director}:{port}" : null,
            _ => Known((string?)body["srpId"], Provisioning["srp"].Ids),
        };
        if (objectName is null)
        {
            return Answer(400, Message($"The {category} object asked for is not on array {array}."));
        }
        if (body["startDate"] is not JsonValue startValue || !startValue.TryGetValue(out long start)
            || body["endDate"] is not JsonValue endValue || !endValue.TryGetValue(out long end) || start >= end)
        {
            return Answer(400, Message("startDate and endDate must be epoch milliseconds with startDate before endDate."));
        }
        string[] asked = body["metrics"] is JsonArray metrics ? [.. metrics.Select(metric => (string?)metric ?? "")] : [];
        string? unknown = asked.Length == 0 ? "(none)" : asked.FirstOrDefault(metric => !Metrics[category].Contains(metric));
        if (unknown is not null)
        {
            return Answer(400, Message($"Metric {unknown} is not valid for category {category}."));
        }

        var rows = new JsonArray();
        long first = Math.Max((start + SampleMs - 1) / SampleMs * SampleMs, FirstSample);
        for (long at = first; at <= Math.Min(end, _lastSample); at += SampleMs)
        {
            var row = new JsonObject { ["timestamp"] = at };
            foreach (string metric in asked)
            {
                // Values are made up rather than measured: the hash of object name plus metric,
                // taken mod 500 and divided by 10, gives 0 to 49.9, and the sample's index mod 12
                // adds 0 to 11, so every value lies between 0.0 and 60.9 and repeats every twelve
                // 5-minute samples, one hour.
                row[metric] = Math.Round(Stable(objectName + metric) % 500 / 10.0 + at / SampleMs % 12, 1);
            }
            rows.Add(row);
        }
        return Listing(rows, MetricsPageSize);
    }

    private IResult Keys(string category, JsonObject body)
    {
        (string Field, string Id, IEnumerable<string> Ids)? keys = category switch
        {
            "Array" => ("arrayInfo", "symmetrixId", [ArrayId]),
            "StorageGroup" => ("storageGroupInfo", "storageGroupId", Provisioning["storagegroup"].Ids),
            "FEDirector" => ("feDirectorInfo", "directorId", DirectorPorts.Keys),
            "FEPort" => DirectorPorts.TryGetValue((string?)body["directorId"] ?? "", out var ports) ? ("fePortInfo", "portId", ports) : null,
            _ => ("srpInfo", "srpId", Provisioning["srp"].Ids),
        };
        if (keys is not { } found)
        {
            return Answer(400, Message($"directorId {body["directorId"]} is not a front-end director of array {ArrayId}."));
        }
        return Ok(new JsonObject { [found.Field] = new JsonArray([.. found.Ids.Select(id => Window(new JsonObject { [found.Id] = id }))]) });
    }

    /// <summary>The first page of a result set; the rest is kept for the iterator's page reads.</summary>
    private IResult Listing(JsonArray rows, int pageSize)
    {
        string id = Guid.NewGuid().ToString();
        if (rows.Count > pageSize)
        {
            _iterators[id] = rows;
        }
        return Ok(new JsonObject
        {
            ["id"] = id,
            ["count"] = rows.Count,
            ["maxPageSize"] = pageSize,
            ["expirationTime"] = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds(),
            ["resultList"] = new JsonObject
            {
                ["result"] = new JsonArray([.. rows.Take(pageSize).Select(row => row!.DeepClone())]),
                ["from"] = 1,
                ["to"] = Math.Min(rows.Count, pageSize),
            },
        });
    }

    private IResult Page(string id, IQueryCollection query)
    {
        if (!_iterators.TryGetValue(id, out var rows))
        {
            return NotFound($"No iterator {id}.");
        }
        if (!int.TryParse(query["from"], out int from) || !int.TryParse(query["to"], out int to) || from < 1 || to < from || to > rows.Count)
        {
            return Answer(400, Message($"from and to must lie within 1 to {rows.Count}."));
        }
        return Ok(new JsonObject
        {
            ["from"] = from,
            ["to"] = to,
            ["result"] = new JsonArray([.. rows.Skip(from - 1).Take(to - from + 1).Select(row => row!.DeepClone())]),
        });
    }

    private JsonObject Window(JsonObject key)
    {
        key["firstAvailableDate"] = FirstSample;
        key["lastAvailableDate"] = _lastSample;
        return key;
    }

    private static string? Known(string? id, IEnumerable<string> ids) => id is not null && ids.Contains(id) ? id : null;

    /// <summary>The same number for the same text in every run.</summary>
    private static int Stable(string text) => text.Aggregate(17, (hash, ch) => unchecked(hash * 31 + ch)) & int.MaxValue;

    private static JsonArray Strings(IEnumerable<string> values) => new([.. values.Select(value => JsonValue.Create(value))]);

    private static JsonObject Message(string message) => new() { ["message"] = message };

    private static IResult NoArray(string id) => NotFound($"Symmetrix {id} not found.");

    private static IResult NotFound(string message) => Answer(404, Message(message));

    private static IResult Ok(JsonNode answer) => Answer(200, answer);

    private static IResult Answer(int status, JsonNode answer) =>
        Results.Text(answer.ToJsonString(), "application/json", Encoding.UTF8, status);
}
