// Stands in for the OneFS platform API of a Dell PowerScale cluster (HTTPS, port 8080) as the
// PowerScale collector reads it: sign-in by JWT (/session/1/login-jwt), by session cookie and CSRF
// token (/session/1/session) or by Basic credentials, sign-out, /platform/latest and versions, and
// the resources of one cluster of three nodes with their drives, two NFS exports and two SMB
// shares, two access zones, quotas, snapshots, a node pool, a licence and one published FSA
// result. Lists page by resume token (one item a page), answer ?zone= for their zone, the API tree
// answers ?describe&list&json (directories) and ?describe&json (resources), and statistics keys,
// current values and history are built from the requested keys, devices and time window. Wrong or
// missing credentials get 401 with a OneFS error body.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace TeldeVia.StandIns;

public sealed class OneFsStandIn : IStandIn
{
    public const string Username = "statsadmin";
    public const string Password = "OneFs-stand-in-1";
    public const string ClusterName = "standin-cluster";
    public const string Release = "9.5.0.0";
    public const int LatestApi = 16;
    /// <summary>
    /// Each list here returns one item a page and ignores any ?limit= argument, whereas a OneFS
    /// cluster takes limit to size its pages. For example, the two System NFS exports come back
    /// over two pages joined by one resume token.
    /// </summary>
    private const int PageSize = 1;

    private sealed record Share(string Protocol, int Id, string Name, string Path, string Zone);
    private sealed record StatKey(string Key, string BaseName, string Scope, bool Retained);
    private sealed record Resource(string Template, Func<HttpContext, string[], JsonNode?> Get, string? ListKey = null,
        string? RequiredArgument = null);

    private static readonly int[] Nodes = [1, 2, 3];
    private static readonly string[] Zones = ["System", "projects"];
    private static readonly Share[] Shares =
    [
        new("nfs", 1, "data", "/ifs/data", "System"),
        new("nfs", 2, "projects", "/ifs/data/projects", "System"),
        new("smb", 1, "home", "/ifs/data/home", "System"),
        new("smb", 2, "scratch", "/ifs/data/scratch", "System"),
    ];
    private static readonly StatKey[] Keys =
    [
        new("cluster.cpu.sys.avg", "cluster.cpu.sys", "cluster", true),
        new("cluster.cpu.user.avg", "cluster.cpu.user", "cluster", true),
        new("cluster.cpu.idle.avg", "cluster.cpu.idle", "cluster", true),
        new("cluster.protostats.count.nfs", "cluster.protostats.count", "cluster", true),
        new("cluster.net.ext.bytes.in.rate", "cluster.net.ext.bytes.in", "cluster", true),
        new("cluster.net.ext.bytes.out.rate", "cluster.net.ext.bytes.out", "cluster", true),
        new("cluster.dedupe.logical.bytes", "cluster.dedupe", "cluster", true),
        new("cluster.disk.xfers.rate", "cluster.disk.xfers", "cluster", true),
        new("cluster.health", "cluster.health", "cluster", false),
        new("ifs.bytes.in.rate", "ifs.bytes.in", "cluster", true),
        new("ifs.ops.rate", "ifs.ops", "cluster", true),
        new("node.load.1min", "node.load", "node", true),
        new("node.load.5min", "node.load", "node", true),
        new("node.protostats.nfs.total", "node.protostats.nfs", "node", true),
        new("node.ifs.space.used", "node.ifs.space", "node", true),
        new("node.memory.used", "node.memory", "node", true),
        new("node.ifs.cache.access", "node.ifs.cache", "node", true),
        new("node.cpu.user.avg", "node.cpu.user", "node", true),
        new("node.net.iface.bytes.in.rate", "node.net.iface", "node", true),
    ];

    /// <summary>
    /// Tokens and sessions stay valid until DELETE /session/1/session removes them, and nothing
    /// here expires them, although the session answer names an absolute timeout of 14400 seconds,
    /// which a cluster enforces.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _sessions = new();
    private readonly Resource[] _resources;
    private readonly long _fsaBegin = DateTimeOffset.UtcNow.AddHours(-6).ToUnixTimeSeconds();

    public OneFsStandIn()
    {
        _resources =
        [
            new("cluster/identity", (_, _) => new JsonObject { ["name"] = ClusterName, ["description"] = "OneFS stand-in cluster", ["logon"] = new JsonObject { ["motd"] = "" } }),
            new("cluster/config", (_, _) => new JsonObject
            {
                ["name"] = ClusterName, ["guid"] = "005056a1b2c3d4e5f6", ["local_lnn"] = 1,
                ["onefs_version"] = new JsonObject { ["release"] = Release, ["build"] = "B_9_5_0_STANDIN" },
                ["devices"] = Array(Nodes.Select(lnn => new JsonObject { ["devid"] = lnn, ["lnn"] = lnn })),
            }),
            new("cluster/version", (_, _) => new JsonObject { ["nodes"] = Array(Nodes.Select(lnn => new JsonObject { ["id"] = lnn, ["lnn"] = lnn, ["release"] = Release, ["build"] = "B_9_5_0_STANDIN" })) }),
            new("cluster/nodes", (_, _) => new JsonObject { ["nodes"] = Array(Nodes.Select(Node)), ["total"] = Nodes.Length }),
            new("cluster/nodes/<LNN>", (_, a) => ValidNode(a[0]) is { } lnn ? new JsonObject { ["nodes"] = new JsonArray(Node(lnn)) } : null),
            new("cluster/nodes/<LNN>/drives", (_, a) => ValidNode(a[0]) is { } lnn
                ? new JsonObject { ["nodes"] = new JsonArray(new JsonObject { ["id"] = lnn, ["lnn"] = lnn, ["drives"] = Array(Enumerable.Range(1, 2).Select(bay => Drive(lnn, bay))) }) }
                : null),
            new("cluster/statfs", (_, _) => new JsonObject { ["f_bsize"] = 8192, ["f_blocks"] = 3 * 2 * 1_000_000L, ["f_bfree"] = 3 * 2 * 600_000L }),
            new("storagepool/nodepools", (_, _) => new JsonObject { ["nodepools"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "standin_pool", ["lnns"] = Array(Nodes.Select(n => JsonValue.Create(n))), ["usage"] = Usage() }) }),
            new("storagepool/storagepools", (_, _) => new JsonObject { ["storagepools"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "standin_pool", ["type"] = "nodepool", ["usage"] = Usage() }) }),
            new("zones", (_, _) => new JsonObject { ["zones"] = Array(Zones.Select((zone, i) => new JsonObject { ["id"] = i + 1, ["name"] = zone, ["path"] = i == 0 ? "/ifs" : "/ifs/" + zone })), ["total"] = Zones.Length }),
            new("protocols/nfs/exports", (c, _) => Page(c, "exports", ShareItems(c, "nfs")), "exports"),
            new("protocols/nfs/exports-summary", (c, _) => Summary(ShareItems(c, "nfs").Count)),
            new("protocols/smb/shares", (c, _) => Page(c, "shares", ShareItems(c, "smb")), "shares"),
            new("protocols/smb/shares-summary", (c, _) => Summary(ShareItems(c, "smb").Count)),
            new("quota/quotas", (c, _) => Page(c, "quotas", Shares.Where(s => s.Protocol == "nfs").Select(Quota).ToList()), "quotas"),
            new("snapshot/snapshots", (c, _) => Page(c, "snapshots", Shares.Select(Snapshot).ToList()), "snapshots"),
            new("snapshot/snapshots-summary", (_, _) => Summary(Shares.Length)),
            new("license/licenses", (_, _) => new JsonObject { ["licenses"] = new JsonArray(new JsonObject { ["name"] = "SmartQuotas", ["status"] = "Activated" }, new JsonObject { ["name"] = "SnapshotIQ", ["status"] = "Activated" }) }),
            new("statistics/keys", (_, _) => new JsonObject { ["keys"] = Array(Keys.Select(KeyInfo)) }),
            new("statistics/current", Current, RequiredArgument: "keys"),
            new("statistics/history", History, RequiredArgument: "keys"),
            new("statistics/protocols", (c, _) => new JsonObject { ["protocols"] = Array(new[] { "nfs3", "smb2" }.Select(p => new JsonObject { ["name"] = p, ["type"] = c.Request.Query["type"].FirstOrDefault() ?? "total" })) }),
            new("fsa/settings", (_, _) => new JsonObject { ["settings"] = new JsonObject { ["default_template"] = "default", ["max_age"] = 2592000 } }),
            // A job still running has no content path or FSA state yet.
            new("fsa/results", (_, _) => new JsonObject { ["results"] = new JsonArray(FsaResult(), new JsonObject { ["id"] = 2, ["job_state"] = new JsonArray("job", "STATE_RUNNING") }), ["total"] = 2 }),
            new("fsa/results/<ID>", (_, a) => a[0] == "1" ? new JsonObject { ["results"] = new JsonArray(FsaResult()) } : null),
            new("fsa/results/<ID>/directories", (_, a) => a[0] == "1" ? new JsonObject { ["directories"] = Array(Shares.Select(s => new JsonObject { ["path"] = s.Path, ["log_size_sum"] = Size(s) })) } : null),
            new("fsa/results/<ID>/histogram", (_, a) => a[0] == "1" ? new JsonObject { ["histogram"] = new JsonArray() } : null),
            new("fsa/results/<ID>/histogram/<STAT>", (_, a) => a[0] == "1" && a[1] is "log_size" or "phys_size"
                ? new JsonObject { ["histogram"] = Array(Shares.Select(s => new JsonObject { ["path"] = s.Path, ["bin"] = a[1], ["value"] = Size(s) })) }
                : null),
        ];
    }

    public string Name => "onefs";

    public int DefaultPort => 8080;

    public void Map(WebApplication app)
    {
        app.MapPost("/session/1/login-jwt", async (HttpContext c) =>
        {
            if (!await ValidLoginAsync(c))
            {
                return Error(401, "AEC_UNAUTHORIZED", "Unable to authenticate user");
            }
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            _tokens[token] = 0;
            return Json(201, new JsonObject { ["token"] = token });
        });
        app.MapPost("/session/1/session", async (HttpContext c) =>
        {
            if (!await ValidLoginAsync(c))
            {
                return Error(401, "AEC_UNAUTHORIZED", "Unable to authenticate user");
            }
            string id = Guid.NewGuid().ToString("N"), csrf = Guid.NewGuid().ToString("N");
            _sessions[id] = csrf;
            c.Response.Headers.Append("Set-Cookie", $"isisessid={id}; path=/; HttpOnly; Secure");
            c.Response.Headers.Append("Set-Cookie", $"isicsrf={csrf}; path=/; Secure");
            return Json(201, new JsonObject { ["username"] = Username, ["services"] = new JsonArray("platform"), ["timeout_absolute"] = 14400 });
        });
        app.MapDelete("/session/1/session", (HttpContext c) =>
        {
            string? auth = c.Request.Headers.Authorization.FirstOrDefault();
            bool ended = auth is not null && auth.StartsWith("Bearer ", StringComparison.Ordinal)
                ? _tokens.TryRemove(auth["Bearer ".Length..], out _)
                : Cookie(c, "isisessid") is { } id && _sessions.TryRemove(id, out _);
            return ended ? Results.NoContent() : Error(401, "AEC_UNAUTHORIZED", "No session to end");
        });
        app.MapMethods("/platform/{**path}", ["GET", "HEAD"], (HttpContext c, string path) => Platform(c, path));
    }

    private IResult Platform(HttpContext c, string path)
    {
        if (!Authorized(c))
        {
            return Error(401, "AEC_UNAUTHORIZED", "Authorization required");
        }

        string[] segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments is ["latest"])
        {
            return Json(200, new JsonObject { ["latest"] = LatestApi.ToString() });
        }
        if (segments is ["versions"])
        {
            return Json(200, new JsonObject { ["versions"] = Array(Enumerable.Range(1, LatestApi).Select(v => JsonValue.Create(v.ToString()))) });
        }
        if (segments.Length == 0 || !int.TryParse(segments[0], out int version) || version < 1 || version > LatestApi)
        {
            return Error(404, "AEC_NOT_FOUND", "Path not found: /platform/" + path);
        }

        string rest = string.Join('/', segments.Skip(1));
        var query = c.Request.Query;
        if (query.ContainsKey("describe"))
        {
            return Describe(version, rest, query.ContainsKey("list"));
        }

        foreach (var resource in _resources)
        {
            if (Match(resource.Template, rest) is not { } arguments)
            {
                continue;
            }
            if (resource.RequiredArgument is { } required && string.IsNullOrEmpty(query[required]))
            {
                return Error(400, "AEC_BAD_REQUEST", $"Field: {required} required");
            }
            try
            {
                var body = resource.Get(c, arguments);
                return body is null ? Error(404, "AEC_NOT_FOUND", "Not found: " + rest) : Json(200, body);
            }
            catch (ArgumentException ex)
            {
                return Error(400, "AEC_BAD_REQUEST", ex.Message);
            }
        }
        return Error(404, "AEC_NOT_FOUND", "Path not found: /platform/" + path);
    }

    // The API tree: a directory lists the resource templates under it, a resource describes its GET.
    private IResult Describe(int version, string rest, bool list)
    {
        string prefix = rest.Length == 0 ? "" : rest + "/";
        if (list && rest.Length == 0)
        {
            var top = _resources.Select(r => r.Template.Split('/')[0]).Distinct();
            return Json(200, new JsonObject { ["directory"] = Array(top.Select(t => JsonValue.Create($"/{version}/{t}"))) });
        }
        if (list && _resources.Any(r => r.Template.StartsWith(prefix, StringComparison.Ordinal)))
        {
            var children = _resources.Where(r => r.Template.StartsWith(prefix, StringComparison.Ordinal)).Select(r => $"/{version}/{r.Template}");
            return Json(200, new JsonObject { ["directory"] = Array(children.Select(t => JsonValue.Create(t))) });
        }

        var resource = _resources.FirstOrDefault(r => r.Template == rest) ?? _resources.FirstOrDefault(r => Match(r.Template, rest) is not null);
        if (resource is null)
        {
            return Error(404, "AEC_NOT_FOUND", "Path not found: " + rest);
        }
        // A describe answer here names only the required query argument and an empty object
        // schema; a OneFS cluster returns the full argument and output schemas of each resource.
        var description = new JsonObject
        {
            ["description"] = $"Read {resource.Template} of the cluster.",
            ["GET_args"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = resource.RequiredArgument is { } required
                    ? new JsonObject { [required] = new JsonObject { ["type"] = "string", ["required"] = true } }
                    : new JsonObject(),
            },
            ["GET_output_schema"] = new JsonObject { ["type"] = "object" },
        };
        // The FSA result and its histogram root link to what lies under them.
        if (resource.Template is "fsa/results/<ID>" or "fsa/results/<ID>/histogram" && Match(resource.Template, rest) is [var id, ..] && id == "1")
        {
            var links = resource.Template.EndsWith("histogram")
                ? new[] { "log_size", "phys_size" }.Select(stat => $"/platform/{version}/fsa/results/1/histogram/{stat}")
                : new[] { "directories", "histogram" }.Select(child => $"/platform/{version}/fsa/results/1/{child}");
            description["links"] = Array(links.Select(href => new JsonObject { ["href"] = href }));
        }
        return Json(200, description);
    }

    // One page of a list; the resume token names the list, its zone and the next offset.
    private static JsonObject Page(HttpContext c, string listKey, List<JsonObject> items)
    {
        int offset = 0;
        if (c.Request.Query["resume"].FirstOrDefault() is { } resume)
        {
            string[] parts;
            try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(resume)).Split('|'); }
            catch (FormatException) { throw new ArgumentException("Invalid resume token"); }
            if (parts.Length != 3 || parts[0] != listKey || parts[1] != Zone(c) || !int.TryParse(parts[2], out offset) || offset < 0 || offset >= items.Count)
            {
                throw new ArgumentException("Invalid resume token");
            }
        }
        var page = new JsonObject { [listKey] = Array(items.Skip(offset).Take(PageSize)), ["total"] = items.Count };
        page["resume"] = offset + PageSize < items.Count
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes($"{listKey}|{Zone(c)}|{offset + PageSize}"))
            : null;
        return page;
    }

    // The zone named by ?zone= (System when none); a resume token carries the zone of its first page.
    private static string Zone(HttpContext c) => c.Request.Query["zone"].FirstOrDefault() is { Length: > 0 } zone
        ? Zones.FirstOrDefault(z => z.Equals(zone, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Zone not found: " + zone)
        : c.Request.Query["resume"].FirstOrDefault() is { } resume && TryZoneOf(resume) is { } tokenZone ? tokenZone : "System";

    private static string? TryZoneOf(string resume)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(resume)).Split('|') is [_, var zone, _] ? zone : null; }
        catch (FormatException) { return null; }
    }

    private static List<JsonObject> ShareItems(HttpContext c, string protocol)
    {
        string zone = Zone(c);
        return Shares.Where(s => s.Protocol == protocol && s.Zone == zone).Select(s => protocol == "nfs"
            ? new JsonObject { ["id"] = s.Id, ["paths"] = new JsonArray(s.Path), ["zone"] = s.Zone, ["description"] = s.Name, ["read_only"] = false }
            : new JsonObject { ["id"] = s.Name, ["name"] = s.Name, ["path"] = s.Path, ["zid"] = System.Array.IndexOf(Zones, s.Zone) + 1 }).ToList();
    }

    private JsonNode Current(HttpContext c, string[] _)
    {
        var keys = RequestedKeys(c);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new JsonObject { ["stats"] = Array(keys.SelectMany(k => Devices(k, c)).Select(s => new JsonObject { ["key"] = s.Key.Key, ["devid"] = s.Devid, ["time"] = now, ["value"] = Value(s.Key, s.Devid, now) })) };
    }

    private JsonNode History(HttpContext c, string[] _)
    {
        var keys = RequestedKeys(c);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long end = Epoch(c.Request.Query["end"].FirstOrDefault(), now);
        long begin = Epoch(c.Request.Query["begin"].FirstOrDefault(), end - 3600);
        int interval = int.TryParse(c.Request.Query["interval"].FirstOrDefault(), out int i) && i > 0 ? i : 300;
        if (begin > end)
        {
            throw new ArgumentException("begin is after end");
        }
        return new JsonObject
        {
            ["stats"] = Array(keys.SelectMany(k => Devices(k, c)).Select(s => new JsonObject
            {
                ["key"] = s.Key.Key,
                ["devid"] = s.Devid,
                // Only keys with a retention policy keep history.
                ["values"] = Array(s.Key.Retained
                    ? Enumerable.Range(0, (int)((end - begin) / interval) + 1)
                        .Select(n => (begin + interval - 1) / interval * interval + (long)n * interval)
                        .Where(t => t <= end)
                        .Select(t => new JsonObject { ["time"] = t, ["value"] = Value(s.Key, s.Devid, t) })
                    : Enumerable.Empty<JsonObject>()),
            })),
        };
    }

    private static List<StatKey> RequestedKeys(HttpContext c) =>
        c.Request.Query["keys"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(k => Keys.FirstOrDefault(key => key.Key == k) ?? throw new ArgumentException($"Invalid key: '{k}'"))
            .ToList();

    // Node keys answer per node for devid=all (or the named node), cluster keys on device 0.
    private static IEnumerable<(StatKey Key, int Devid)> Devices(StatKey key, HttpContext c)
    {
        if (key.Scope != "node")
        {
            return [(key, 0)];
        }
        string devid = c.Request.Query["devid"].FirstOrDefault() ?? "all";
        if (devid == "all")
        {
            return Nodes.Select(n => (key, n));
        }
        return int.TryParse(devid, out int d) && Nodes.Contains(d) ? [(key, d)] : [];
    }

    private static long Epoch(string? value, long fallback) =>
        value is null ? fallback
        : value.StartsWith('-') && long.TryParse(value, out long relative) ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + relative
        : long.TryParse(value, out long absolute) ? absolute
        : throw new ArgumentException("Invalid time: " + value);

    /// <summary>
    /// Statistic values are worked out from the key, the device and the 300-second step that the
    /// time falls in, not measured, so asking again within the same step gives the same number, and
    /// history and current agree at equal times.
    /// </summary>
    private static double Value(StatKey key, int devid, long time) =>
        10.0 + key.Key.Sum(ch => ch) % 50 + devid * 3 + time / 300 % 12;

    private static JsonObject KeyInfo(StatKey key) => new()
    {
        ["key"] = key.Key,
        ["base_name"] = key.BaseName,
        ["scope"] = key.Scope,
        ["description"] = $"{key.Key} of the {key.Scope}",
        ["policies"] = key.Retained
            ? new JsonArray(new JsonObject { ["interval"] = 300, ["retention"] = 604800, ["persistent"] = true })
            : null,
    };

    private static JsonObject Node(int lnn) => new()
    {
        ["id"] = lnn, ["lnn"] = lnn, ["is_up"] = true,
        ["hardware"] = new JsonObject { ["product"] = "H500-4U-Single", ["serial_number"] = $"SN-STANDIN-{lnn:D3}" },
    };

    private static JsonObject Drive(int lnn, int bay) => new()
    {
        ["bay"] = bay, ["lnum"] = bay, ["devname"] = $"da{bay}", ["media_type"] = bay == 1 ? "SSD" : "HDD",
        ["size"] = "2.0T", ["ui_state"] = "HEALTHY", ["serial"] = $"DRV-{lnn}-{bay}",
    };

    private static JsonObject Usage() => new() { ["total_bytes"] = 3 * 2 * 8192 * 1_000_000L, ["used_bytes"] = 3 * 2 * 8192 * 400_000L };

    private static JsonObject Summary(int count) => new() { ["summary"] = new JsonObject { ["count"] = count } };

    private static JsonObject Quota(Share share) => new()
    {
        ["id"] = $"quota-{share.Id}", ["path"] = share.Path, ["type"] = "directory", ["enforced"] = true,
        ["thresholds"] = new JsonObject { ["hard"] = Size(share) * 2 },
        ["usage"] = new JsonObject { ["logical"] = Size(share), ["physical"] = Size(share) * 5 / 4 },
    };

    private static JsonObject Snapshot(Share share, int index) => new()
    {
        ["id"] = index + 1, ["name"] = $"daily-{share.Name}", ["path"] = share.Path, ["size"] = Size(share) / 10,
        ["created"] = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1)).ToUnixTimeSeconds(), ["state"] = "active",
    };

    private JsonObject FsaResult() => new()
    {
        ["id"] = 1, ["job_state"] = new JsonArray("job", "STATE_FINISHED"), ["fsa_state"] = "publish",
        ["begin_time"] = _fsaBegin, ["end_time"] = _fsaBegin + 1800, ["content_path"] = "/ifs/.ifsvar/modules/fsa/pub/1",
    };

    private static long Size(Share share) => (share.Path.Length + share.Id) * 1_073_741_824L;

    private static int? ValidNode(string value) => int.TryParse(value, out int lnn) && Nodes.Contains(lnn) ? lnn : null;

    // The values a path gives for a template's placeholders, or null when it doesn't match.
    private static string[]? Match(string template, string path)
    {
        string[] t = template.Split('/'), p = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length != p.Length)
        {
            return null;
        }
        var values = new List<string>();
        for (int i = 0; i < t.Length; i++)
        {
            if (t[i].StartsWith('<'))
            {
                values.Add(p[i]);
            }
            else if (t[i] != p[i])
            {
                return null;
            }
        }
        return values.ToArray();
    }

    private static async Task<bool> ValidLoginAsync(HttpContext c)
    {
        try
        {
            var body = await JsonNode.ParseAsync(c.Request.Body);
            // Only the one fixed pair of Username and Password signs in, and Basic authorisation
            // accepts that same pair only, whereas a cluster checks its configured users.
            return body?["username"]?.GetValue<string>() == Username && body?["password"]?.GetValue<string>() == Password;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    private bool Authorized(HttpContext c)
    {
        string? auth = c.Request.Headers.Authorization.FirstOrDefault();
        if (auth is not null && AuthenticationHeaderValue.TryParse(auth, out var header))
        {
            if (header.Scheme == "Bearer")
            {
                return header.Parameter is { } token && _tokens.ContainsKey(token);
            }
            if (header.Scheme == "Basic" && header.Parameter is { } basic)
            {
                try { return Encoding.UTF8.GetString(Convert.FromBase64String(basic)) == $"{Username}:{Password}"; }
                catch (FormatException) { return false; }
            }
        }
        return Cookie(c, "isisessid") is { } id && _sessions.TryGetValue(id, out var csrf)
            && c.Request.Headers["X-CSRF-Token"].FirstOrDefault() == csrf;
    }

    private static string? Cookie(HttpContext c, string name) =>
        c.Request.Headers.Cookie.SelectMany(h => (h ?? "").Split(';'))
            .Select(part => part.Trim())
            .Where(part => part.StartsWith(name + "=", StringComparison.Ordinal))
            .Select(part => part[(name.Length + 1)..])
            .FirstOrDefault();

    private static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());

    private static IResult Json(int status, JsonNode body) =>
        Results.Content(body.ToJsonString(), "application/json", Encoding.UTF8, status);

    private static IResult Error(int status, string code, string message) =>
        Json(status, new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message }) });
}
