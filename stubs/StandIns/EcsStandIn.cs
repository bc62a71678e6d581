// Stands in for the management REST API of a Dell ECS appliance (HTTPS, port 4443), as the Dell ECS
// collector reads it: sign-in with Basic credentials at /login giving the X-SDS-AUTH-TOKEN header,
// the system, namespace, bucket, user, alert, event, dashboard, metering, settings and IAM reads,
// and the Flux performance query. One VDC of three nodes, one storage pool, two namespaces with
// buckets and users; every answer is built from the request out of that inventory, pages follow a
// marker (at most two items a page), and a missing or wrong token gets 401.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TeldeVia.StandIns;

public sealed partial class EcsStandIn : IStandIn
{
    public const string Username = "monitor@corp.example";
    public const string Password = "Ecs-stand-in-1";
    public const string VdcId = "urn:storageos:VirtualDataCenterData:standin-vdc-1";
    public const string VdcName = "standin-vdc";
    public const string Version = "3.8.1.0";
    /// <summary>
    /// A limit above two is cut down to two here, whereas the appliance honours much larger page
    /// limits, so lists that fit one page there span several pages here.
    /// </summary>
    private const int PageCap = 2;
    private const string TimeFormat = "yyyy-MM-ddTHH:mm";

    private sealed record Bucket(string Name, string Namespace, bool Versioning, bool Locked);
    private sealed record Event(string Id, DateTimeOffset Time, string Severity, string Description, bool Acknowledged);

    private static readonly string[] Nodes = ["ecs-node-1", "ecs-node-2", "ecs-node-3"];
    private const string PoolId = "urn:storageos:VirtualArray:standin-pool-1";
    private const string ReplicationGroupId = "urn:storageos:ReplicationGroupInfo:standin-rg-1";
    private static readonly string[] Namespaces = ["finance", "research"];
    private static readonly Bucket[] Buckets =
    [
        new("ledger", "finance", true, false), new("invoices", "finance", false, true), new("archive", "finance", false, false),
        new("datasets", "research", true, false),
    ];
    private static readonly (string Id, string Namespace)[] ObjectUsers =
        [("fin-app", "finance"), ("fin-backup", "finance"), ("lab-app", "research")];
    private static readonly string[] FluxDatabases = ["monitoring_main", "monitoring_op", "monitoring_vdc", "monitoring_last"];

    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
    private readonly Event[] _alerts;
    private readonly Event[] _events;
    private readonly string _certificate;

    public EcsStandIn()
    {
        _alerts =
        [
            new("alert-1", _started.AddHours(-2), "WARNING", "Disk ecs-node-2 slot 4 reports slow reads", false),
            new("alert-2", _started.AddDays(-3), "ERROR", "Node ecs-node-3 restarted", true),
            new("alert-3", _started.AddDays(-12), "INFO", "Storage pool capacity above 50%", false),
        ];
        _events =
        [
            new("event-1", _started.AddHours(-1), "INFO", "User monitor signed in", true),
            new("event-2", _started.AddDays(-5), "INFO", "Bucket datasets created", true),
        ];
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + VdcName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The keystore answer is a self-signed certificate made fresh for each instance, valid
        // from a day before start for one year, not the appliance's own certificate.
        using var certificate = request.CreateSelfSigned(_started.AddDays(-1), _started.AddYears(1));
        _certificate = certificate.ExportCertificatePem();
    }

    public string Name => "ecs";

    public int DefaultPort => 4443;

    public void Map(WebApplication app)
    {
        // Every read but the sign-in needs a token this stand-in issued.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path != "/login"
                && !(context.Request.Headers.TryGetValue("X-SDS-AUTH-TOKEN", out var token) && _tokens.ContainsKey(token.ToString())))
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(Error(1008, "Authentication required"), Plain);
                return;
            }
            await next(context);
        });

        app.MapGet("/login", (HttpRequest request) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.Ordinal)
                || Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers.Authorization.ToString()[6..])) != Username + ":" + Password)
            {
                return Results.Json(Error(1008, "Authentication failed"), Plain, statusCode: 401);
            }
            // Tokens issued here never expire and are dropped only by /logout, unlike the
            // appliance's sessions, which time out.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tokens[token] = true;
            request.HttpContext.Response.Headers["X-SDS-AUTH-TOKEN"] = token;
            return Results.Json(new { user = Username }, Plain);
        });
        app.MapGet("/logout", (HttpRequest request) =>
        {
            _tokens.TryRemove(request.Headers["X-SDS-AUTH-TOKEN"].ToString(), out _);
            return Results.Json(new { user = Username }, Plain);
        });

        // The system.
        app.MapGet("/user/whoami", () => Json(new { common_name = Username, roles = new[] { "SYSTEM_MONITOR" }, @namespace = "" }));
        app.MapGet("/license", () => Json(new { license_feature = new[] { new { model = "ViPR_ECS", storage_capacity = "300", expired = false } } }));
        app.MapGet("/object/capacity", () => Json(Capacity()));
        app.MapGet("/object/capacity/{pool}", (string pool) => pool == PoolId ? Json(Capacity()) : NotFound("storage pool", pool));
        app.MapGet("/vdc/nodes", () => Json(new { node = Nodes.Select(node => new { nodeid = node, name = node, version = Version }) }));
        app.MapGet("/object/vdcs/vdc/local", () => Json(Vdc()));
        app.MapGet("/object/vdcs/vdc/list", () => Json(new { vdc = new[] { Vdc() } }));
        app.MapGet("/vdc/data-services/varrays", () => Json(new { varray = new[] { new { id = PoolId, name = "standin-pool" } } }));
        app.MapGet("/vdc/data-service/vpools", () => Json(new
        {
            data_service_vpool = new[] { new { id = ReplicationGroupId, name = "standin-rg", varrayMappings = new[] { new { name = VdcId, value = PoolId } } } }
        }));
        app.MapGet("/vdc/users", () => Json(new { mgmt_user_info = new[] { UserDetail(Username) } }));
        app.MapGet("/vdc/users/{user}", (string user) => user == Username ? Json(UserDetail(user)) : NotFound("user", user));
        app.MapGet("/vdc/users/{user}/tokenCount", (string user) => user == Username
            ? Json(new { user_id = user, session_count = _tokens.Count }) : NotFound("user", user));

        // Namespaces, buckets and object users.
        app.MapGet("/object/namespaces", (HttpRequest request) =>
            Page(request, Namespaces, ns => ns, ns => new { id = ns, name = ns }, "namespace", "NextMarker"));
        app.MapGet("/object/namespaces/namespace/{ns}", (string ns) => Namespaces.Contains(ns)
            ? Json(new { id = ns, name = ns, default_data_services_vpool = ReplicationGroupId, link = new { rel = "self", href = "/object/namespaces/namespace/" + ns } })
            : NotFound("namespace", ns));
        app.MapGet("/object/namespaces/namespace/{ns}/quota", (string ns) => Namespaces.Contains(ns)
            ? Json(new { @namespace = ns, blockSize = -1, notificationSize = -1 }) : NotFound("namespace", ns));
        app.MapGet("/object/bucket", (HttpRequest request) => Page(request,
            Buckets.Where(bucket => bucket.Namespace == request.Query["namespace"]).ToArray(), bucket => bucket.Name,
            bucket => new { name = bucket.Name, @namespace = bucket.Namespace, vpool = ReplicationGroupId, locked = bucket.Locked ? "true" : "false" },
            "object_bucket", "NextMarker"));
        app.MapGet("/object/bucket/{name}/{setting}", (string name, string setting, HttpRequest request) =>
        {
            var bucket = Buckets.FirstOrDefault(b => b.Name == name && b.Namespace == request.Query["namespace"]);
            if (bucket is null)
            {
                return NotFound("bucket", name);
            }
            return setting switch
            {
                "acl" => Json(new { bucket = name, @namespace = bucket.Namespace, acl = new { owner = bucket.Namespace + "-owner", user_acl = Array.Empty<object>() } }),
                "policy" => Json(new { Version = "2012-10-17", Statement = Array.Empty<object>() }),
                "versioning" => Json(new { Status = bucket.Versioning ? "Enabled" : "Suspended" }),
                "object-lock" => Json(new { ObjectLockEnabled = "Disabled" }),
                "info" => Json(new { name, @namespace = bucket.Namespace, locked = bucket.Locked ? "true" : "false", is_stale_allowed = "false" }),
                _ => NotFound("bucket setting", setting),
            };
        });
        app.MapGet("/object/users/{ns}", (string ns, HttpRequest request) => Page(request,
            ObjectUsers.Where(user => user.Namespace == ns).ToArray(), user => user.Id,
            user => new { userid = user.Id, @namespace = user.Namespace }, "blobuser", "NextMarker"));
        app.MapGet("/object/users/{id}/info", (string id, HttpRequest request) =>
            ObjectUsers.FirstOrDefault(user => user.Id == id && user.Namespace == request.Query["namespace"]) is { Id: not null } found
                ? Json(new { name = found.Id, @namespace = found.Namespace, locked = false })
                : NotFound("object user", id));

        // Alerts and audit events in the time window asked for.
        app.MapGet("/vdc/alerts", (HttpRequest request) => History(request, _alerts, "alert"));
        app.MapGet("/vdc/events", (HttpRequest request) => History(request, _events, "auditevent"));

        // Health: the local zone, its node, pool and replication group views, and their detail.
        app.MapGet("/dashboard/zones/localzone", () => Json(new
        {
            id = VdcId,
            numNodes = Nodes.Length, numGoodNodes = Nodes.Length, numBadNodes = 0,
            numDisks = Nodes.Length * 8, numGoodDisks = Nodes.Length * 8, numBadDisks = 0,
            alertsNumUnackCritical = new[] { new { Count = 0 } },
            alertsNumUnackError = new[] { new { Count = _alerts.Count(a => !a.Acknowledged && a.Severity == "ERROR") } },
            alertsNumUnackWarning = new[] { new { Count = _alerts.Count(a => !a.Acknowledged && a.Severity == "WARNING") } },
            diskSpaceTotalCurrent = new[] { new { Space = 300e12 } },
            diskSpaceFreeCurrent = new[] { new { Space = 180e12 } },
        }));
        app.MapGet("/dashboard/zones/localzone/{view}", (string view) => view switch
        {
            "nodes" => Instances(Nodes),
            "storagepools" => Instances([PoolId]),
            "replicationgroups" => Instances([ReplicationGroupId]),
            _ => NotFound("view", view),
        });
        app.MapGet("/dashboard/nodes/{id}", (string id) => Nodes.Contains(id)
            ? Json(new { id, displayName = id, numGoodDisks = 8, numBadDisks = 0 }) : NotFound("node", id));
        app.MapGet("/dashboard/nodes/{id}/disks", (string id) => Nodes.Contains(id)
            ? Json(new { _embedded = new { _instances = Enumerable.Range(1, 8).Select(slot => new { id = $"{id}-disk-{slot}", slot, healthStatus = "Good" }) } })
            : NotFound("node", id));
        app.MapGet("/dashboard/storagepools/{id}", (string id) => id == PoolId
            ? Json(new { id, name = "standin-pool", numNodes = Nodes.Length }) : NotFound("storage pool", id));
        app.MapGet("/dashboard/replicationgroups/{id}/rglinks", (string id) => id == ReplicationGroupId
            ? Json(new { _embedded = new { _instances = Array.Empty<object>() } }) : NotFound("replication group", id));

        // Metering.
        app.MapGet("/object/billing/namespace/{ns}/info", (string ns, HttpRequest request) =>
        {
            if (!Namespaces.Contains(ns))
            {
                return NotFound("namespace", ns);
            }
            var buckets = Buckets.Where(bucket => bucket.Namespace == ns).ToArray();
            var (page, next) = Slice(buckets, bucket => bucket.Name, request);
            return Json(new
            {
                @namespace = ns,
                total_size = buckets.Length * 1.5,
                total_objects = buckets.Length * 1000,
                bucket_billing_info = page.Select(bucket => new { bucket_name = bucket.Name, total_size = 1.5, total_objects = 1000 }),
                next_marker = next,
            });
        });
        app.MapGet("/object/billing/namespace/{ns}/sample", (string ns, HttpRequest request) =>
        {
            if (!Namespaces.Contains(ns) || Window(request) is not { } window)
            {
                return Results.Json(Error(1013, "a namespace and a start_time and end_time are required"), Plain, statusCode: 400);
            }
            var hours = (window.To - window.From).TotalHours;
            return Json(new { @namespace = ns, start_time = request.Query["start_time"].ToString(), end_time = request.Query["end_time"].ToString(), bytes_delta = hours * 1024, ingress = hours * 4096, egress = hours * 2048 });
        });

        // Settings and identity.
        app.MapGet("/vdc/snmp-config", () => Json(new { snmp_target = new[] { new { server = "monitor.corp.example", port = 162, version = "V2" } } }));
        app.MapGet("/vdc/syslog-config", () => Json(new { syslog_server = new[] { new { server = "syslog.corp.example", port = 514, protocol = "UDP" } } }));
        app.MapGet("/vdc/keystore", () => Results.Text(_certificate, "text/plain"));
        app.MapGet("/vdc/admin/authnproviders", () => Json(new { authnprovider = new[] { new { name = "corp", mode = "ad", domains = new[] { "corp.example" } } } }));

        // IAM, for the namespace named in the x-emc-namespace header.
        app.MapGet("/", (HttpRequest request) =>
        {
            var ns = request.Headers["x-emc-namespace"].ToString();
            var action = request.Query["Action"].ToString();
            if (!Namespaces.Contains(ns) || !action.StartsWith("List", StringComparison.Ordinal))
            {
                return Results.Text($"<ErrorResponse><Error><Code>InvalidAction</Code><Message>{action}</Message></Error></ErrorResponse>", "application/xml", statusCode: 400);
            }
            var kind = action[4..];
            var members = kind == "Users" ? ObjectUsers.Where(user => user.Namespace == ns).Select(user => $"<member><UserName>{user.Id}</UserName></member>") : [];
            return Results.Text($"<{action}Response><{action}Result><{kind}>{string.Concat(members)}</{kind}><IsTruncated>false</IsTruncated></{action}Result></{action}Response>", "application/xml");
        });

        // The Flux query: the series of the bucket asked for, within the range asked for.
        app.MapPost("/flux/api/external/v2/query", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var match = FluxRange().Match(body.RootElement.TryGetProperty("query", out var query) ? query.GetString() ?? "" : "");
            if (!match.Success || !FluxDatabases.Contains(match.Groups[1].Value))
            {
                return Results.Json(Error(1013, "the query names no known bucket and range"), Plain, statusCode: 400);
            }
            var start = DateTimeOffset.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            var stop = DateTimeOffset.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            // Only monitoring_main holds samples: one an hour over the 36 hours before the start.
            var values = match.Groups[1].Value != "monitoring_main" ? [] : Enumerable.Range(1, 36)
                .Select(hour => new DateTimeOffset(_started.Year, _started.Month, _started.Day, _started.Hour, 0, 0, TimeSpan.Zero).AddHours(-hour))
                .Where(time => time >= start && time < stop)
                .Select(time => new object[] { time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), 10 + time.Hour, "cpu" })
                .ToArray();
            return Json(new { Series = values.Length == 0 ? [] : new[] { new { Name = match.Groups[1].Value, Columns = new[] { "_time", "_value", "_measurement" }, Values = values } } });
        });
    }

    [GeneratedRegex(@"from\(bucket:\s*""([^""]+)""\)\s*\|>\s*range\(start:\s*([^,\s]+),\s*stop:\s*([^)\s]+)\)")]
    private static partial Regex FluxRange();

    private static readonly JsonSerializerOptions Plain = new();

    private static IResult Json(object value) => Results.Json(value, Plain);

    private static object Error(int code, string description) => new { code, description, details = description };

    private static IResult NotFound(string what, string id) => Results.Json(Error(1004, $"Unable to find entity: {what} {id}"), Plain, statusCode: 404);

    private static object Capacity() => new { totalProvisioned_gb = 300_000, totalFree_gb = 180_000 };

    private static object Vdc() => new { vdcId = VdcId, vdcName = VdcName, local = "true", managementEndPoints = "ecs-node-1,ecs-node-2,ecs-node-3" };

    private static object UserDetail(string user) => new
    {
        userId = user, isSystemAdmin = "false", isSystemMonitor = "true", isSecurityAdmin = "false", is_locked = false, is_external_group = false
    };

    private static IResult Instances(string[] ids) => Json(new { _embedded = new { _instances = ids.Select(id => new { id }) } });

    /// <summary>The items after the marker, at most the limit asked for and the page cap, and the next marker.</summary>
    private static (T[] Page, string? Next) Slice<T>(T[] items, Func<T, string> key, HttpRequest request)
    {
        var marker = request.Query["marker"].ToString();
        var from = marker.Length == 0 ? 0 : Array.FindIndex(items, item => key(item) == marker);
        if (from < 0)
        {
            return ([], null);
        }
        var limit = int.TryParse(request.Query["limit"], out var asked) && asked > 0 ? Math.Min(asked, PageCap) : PageCap;
        var page = items.Skip(from).Take(limit).ToArray();
        return (page, from + limit < items.Length ? key(items[from + limit]) : null);
    }

    private static IResult Page<T>(HttpRequest request, T[] items, Func<T, string> key, Func<T, object> shape, string list, string markerField)
    {
        var (page, next) = Slice(items, key, request);
        var answer = new Dictionary<string, object?> { [list] = page.Select(shape).ToArray() };
        if (next is not null)
        {
            answer[markerField] = next;
        }
        return Json(answer);
    }

    /// <summary>The start_time and end_time of the request, when it gives both.</summary>
    private static (DateTimeOffset From, DateTimeOffset To)? Window(HttpRequest request) =>
        DateTimeOffset.TryParseExact(request.Query["start_time"], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var from)
        && DateTimeOffset.TryParseExact(request.Query["end_time"], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var to)
            ? (from, to)
            : null;

    /// <summary>The entries in the window asked for (the most recent without one), newest first, paged by marker.</summary>
    private static IResult History(HttpRequest request, Event[] entries, string list)
    {
        var window = Window(request);
        if (window is null && (request.Query.ContainsKey("start_time") || request.Query.ContainsKey("end_time")))
        {
            return Results.Json(Error(1013, "start_time and end_time must both be given as " + TimeFormat), Plain, statusCode: 400);
        }
        var chosen = entries.Where(entry => window is not { } range || (entry.Time >= range.From && entry.Time < range.To))
            .OrderByDescending(entry => entry.Time).ToArray();
        return Page(request, chosen, entry => entry.Id, entry => new
        {
            id = entry.Id,
            timestamp = entry.Time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            severity = entry.Severity,
            description = entry.Description,
            acknowledged = entry.Acknowledged ? "true" : "false",
        }, list, "NextMarker");
    }
}
