// Stands in for a VMware vCenter Server: the vSphere SOAP API at /sdk, as far as the VMware
// collector uses it (service content, Login/Logout, property reads with paging, the privilege
// check, the performance manager and its queries) and the /sdk/vimServiceVersions.xml document.
// One datacenter with one cluster, two hosts, three virtual machines, two datastores and two
// licences; every answer is built from the request out of that inventory. No vSAN.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TeldeVia.StandIns;

public sealed class VCenterStandIn : IStandIn
{
    public const string UserName = "administrator@vsphere.local";
    public const string Password = "Stand-in-Pass1!";
    public static readonly string[] HostNames = ["esx01.lab.local", "esx02.lab.local"];
    public static readonly string[] VmNames = ["app01", "db01", "web01"];
    public static readonly string[] LicenseKeys = ["AB1C2-3DE45-F67G8-9HJ0K-LM12N", "QR3S4-5TU67-V89W0-XY12Z-AB34C"];

    /// <summary>The page size used when a property read does not ask for one.</summary>
    public const int DefaultPageSize = 2;

    private static readonly XNamespace Vim = "urn:vim25";
    private static readonly string[] GrantedPrivileges = ["System.Anonymous", "System.View", "System.Read"];

    /// <summary>Historical intervals: sampling period, retention in samples, level.</summary>
    private static readonly (int Period, int Samples, int Level, string Name)[] Intervals =
        [(300, 288, 2, "Past day"), (1800, 336, 1, "Past week"), (7200, 360, 1, "Past month"), (86400, 365, 1, "Past year")];

    /// <summary>The counters: key, group, name, rollup, level, unit, label, entity types, instances.</summary>
    private static readonly (int Key, string Group, string Name, string Rollup, int Level, string Unit, string Label, string[] Types, string[] Instances)[] Counters =
    [
        (2, "cpu", "usage", "average", 1, "percent", "Usage", ["HostSystem", "VirtualMachine"], [""]),
        (24, "mem", "usage", "average", 1, "percent", "Usage", ["HostSystem", "VirtualMachine"], [""]),
        (143, "net", "usage", "average", 1, "kiloBytesPerSecond", "Usage", ["HostSystem", "VirtualMachine"], ["", "vmnic0"]),
        (130, "disk", "read", "average", 2, "kiloBytesPerSecond", "Read rate", ["HostSystem", "VirtualMachine"], [""]),
        (155, "sys", "uptime", "latest", 1, "second", "Uptime", ["HostSystem", "VirtualMachine"], [""]),
        (240, "disk", "used", "latest", 1, "kiloBytes", "Space actually used", ["Datastore"], [""]),
        (241, "disk", "capacity", "latest", 1, "kiloBytes", "Capacity", ["Datastore"], [""]),
        (300, "vmop", "numPoweron", "latest", 1, "number", "VM power on count", ["Datacenter"], [""]),
    ];

    private readonly List<ManagedObject> _inventory = BuildInventory();
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    public string Name => "vcenter";
    public int DefaultPort => 10443;

    /// <summary>A session unused for this long is ended, as vCenter ends idle sessions.</summary>
    public TimeSpan SessionIdleTimeout { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>The operations received, in order.</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    public void Map(WebApplication app)
    {
        app.MapGet("/sdk/vimServiceVersions.xml", () => Results.Content(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><namespaces version=\"1.0\"><namespace><name>urn:vim25</name><version>8.0.2.0</version></namespace></namespaces>",
            "text/xml"));
        // Every SOAP operation is dispatched by its name alone; the _this object it is sent to is
        // ignored except when building the NotAuthenticated fault, so a call that a real server
        // would refuse on the wrong managed object is answered here anyway.
        app.MapPost("/sdk", async context => await (await HandleAsync(context)).ExecuteAsync(context));
    }

    private sealed class Session(string key, string userName)
    {
        public string Key { get; } = key;
        public string UserName { get; } = userName;
        public DateTime LoginTime { get; } = DateTime.UtcNow;
        public DateTime LastActive { get; set; } = DateTime.UtcNow;
        public ConcurrentDictionary<string, (List<string> Objects, int PageSize)> Pending { get; } = new(StringComparer.Ordinal);
    }

    private async Task<IResult> HandleAsync(HttpContext context)
    {
        XElement? operation;
        try
        {
            var document = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            operation = document.Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "Body")?.Elements().FirstOrDefault();
        }
        catch (XmlException)
        {
            operation = null;
        }
        if (operation is null)
        {
            return Fault("InvalidRequest", "The request is not a SOAP request.");
        }

        var name = operation.Name.LocalName;
        Calls.Enqueue(name);
        var cookie = context.Request.Cookies["vmware_soap_session"];
        var session = cookie is not null && _sessions.TryGetValue(cookie, out var found) ? found : null;
        if (session is not null && DateTime.UtcNow - session.LastActive > SessionIdleTimeout)
        {
            _sessions.TryRemove(cookie!, out _);
            session = null;
        }
        if (session is not null)
        {
            session.LastActive = DateTime.UtcNow;
        }
        switch (name)
        {
            case "RetrieveServiceContent":
                return Reply(name, ServiceContent());
            case "CurrentTime":
                return Reply(name, $"<returnval>{Time(DateTime.UtcNow)}</returnval>");
            case "Login":
                return Login(context, operation);
        }
        if (session is null)
        {
            return Fault("NotAuthenticated", "The session is not authenticated.", $"<object type=\"{Attr(operation, "_this", "type")}\">{Esc(operation.Element(Vim + "_this")?.Value)}</object><privilegeId>System.View</privilegeId>");
        }

        switch (name)
        {
            case "Logout":
                _sessions.TryRemove(cookie!, out _);
                return Reply(name, string.Empty);
            case "RetrievePropertiesEx":
                return RetrieveEx(session, operation);
            case "ContinueRetrievePropertiesEx":
                return Continue(session, operation);
            case "RetrieveProperties":
                return Reply(name, string.Concat(Select(session, operation).Select(content => "<returnval>" + content + "</returnval>")));
            case "HasPrivilegeOnEntities":
                return HasPrivilege(session, operation);
            case "QueryAvailablePerfMetric":
                return AvailableMetrics(operation);
            case "QueryPerf":
                return QueryPerf(operation);
            // Operations outside this list, among them CancelRetrievePropertiesEx and the
            // property-filter and update calls a real server supports, get a NotSupported fault.
            default:
                return Fault("NotSupported", "The operation is not supported on the object.");
        }
    }

    private IResult Login(HttpContext context, XElement operation)
    {
        var user = operation.Element(Vim + "userName")?.Value ?? string.Empty;
        if (!string.Equals(user, UserName, StringComparison.OrdinalIgnoreCase) || operation.Element(Vim + "password")?.Value != Password)
        {
            return Fault("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
        }

        var session = new Session("52" + Convert.ToHexString(RandomNumberGenerator.GetBytes(15)).ToLowerInvariant(), user);
        var cookie = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        _sessions[cookie] = session;
        context.Response.Headers.Append("Set-Cookie", $"vmware_soap_session={cookie}; Path=/; HttpOnly; Secure");
        return Reply("Login", $"<returnval>{UserSession(session)}</returnval>");
    }

    private static string UserSession(Session session) =>
        $"<key>{session.Key}</key><userName>{Esc(session.UserName)}</userName><fullName>Administrator</fullName><loginTime>{Time(session.LoginTime)}</loginTime>" +
        $"<lastActiveTime>{Time(session.LastActive)}</lastActiveTime><locale>en</locale><messageLocale>en</messageLocale><extensionSession>false</extensionSession>";

    private IResult RetrieveEx(Session session, XElement operation)
    {
        var objects = Select(session, operation).ToList();
        var requested = (int?)operation.Element(Vim + "options")?.Element(Vim + "maxObjects");
        return Reply("RetrievePropertiesEx", objects.Count == 0 ? string.Empty : Page(session, objects, requested is > 0 ? requested.Value : DefaultPageSize));
    }

    private IResult Continue(Session session, XElement operation)
    {
        var token = operation.Element(Vim + "token")?.Value.Trim() ?? string.Empty;
        if (!session.Pending.TryRemove(token, out var pending))
        {
            return Fault("InvalidArgument", "A specified parameter was not correct: token", "<invalidProperty>token</invalidProperty>");
        }
        return Reply("ContinueRetrievePropertiesEx", Page(session, pending.Objects, pending.PageSize));
    }

    /// <summary>One page of object contents; what is left waits under a new token.</summary>
    private static string Page(Session session, List<string> objects, int pageSize)
    {
        var page = string.Concat(objects.Take(pageSize).Select(content => "<objects>" + content + "</objects>"));
        if (objects.Count <= pageSize)
        {
            return "<returnval>" + page + "</returnval>";
        }
        var token = Guid.NewGuid().ToString("N");
        // The remaining objects wait under their token until a ContinueRetrievePropertiesEx takes
        // them or the session goes, since no cancel operation exists here; each continuation keeps
        // the first call's page size, so five objects at the default of two come back as pages of
        // 2, 2 and 1, with a token on the first two.
        session.Pending[token] = (objects.Skip(pageSize).ToList(), pageSize);
        return "<returnval><token>" + token + "</token>" + page + "</returnval>";
    }

    /// <summary>
    /// The object contents a property filter selects: the start object itself, or with a
    /// traversal every object of the inventory, kept when its type is one a property set names.
    /// </summary>
    private IEnumerable<string> Select(Session session, XElement operation)
    {
        var spec = operation.Element(Vim + "specSet");
        if (spec is null)
        {
            yield break;
        }
        var propSets = spec.Elements(Vim + "propSet").Select(set => (
            Type: set.Element(Vim + "type")?.Value.Trim() ?? string.Empty,
            All: set.Element(Vim + "all")?.Value.Trim() == "true",
            Paths: set.Elements(Vim + "pathSet").Select(path => path.Value.Trim()).ToList())).ToList();
        var everything = _inventory.Append(SessionManager(session)).ToList();
        var candidates = new List<ManagedObject>();
        foreach (var objectSet in spec.Elements(Vim + "objectSet"))
        {
            var start = objectSet.Element(Vim + "obj");
            var id = start?.Value.Trim();
            // Any selectSet at all makes every inventory object a candidate, and its traversal
            // specs are never read, instead of being followed from the start object as a real
            // server does; only the propSet types narrow the result, so a traversal started at one
            // host still returns the other host too.
            if (objectSet.Elements(Vim + "selectSet").Any())
            {
                candidates.AddRange(everything);
            }
            else if (everything.FirstOrDefault(item => item.Id == id) is { } single)
            {
                candidates.Add(single);
            }
        }

        foreach (var item in candidates.Distinct())
        {
            // A propSet matches only its own type or, through IsA, ManagedEntity or
            // ComputeResource; other base types that a real server would accept match nothing
            // here.
            var sets = propSets.Where(set => IsA(item.Type, set.Type)).ToList();
            if (sets.Count == 0)
            {
                continue;
            }
            var paths = sets.Any(set => set.All)
                ? item.Props.Keys.Select(key => key.Split('.')[0]).Distinct().ToList()
                : sets.SelectMany(set => set.Paths).Distinct().ToList();
            var content = new StringBuilder($"<obj type=\"{item.Type}\">{item.Id}</obj>");
            foreach (var path in paths)
            {
                // A path the object lacks is simply left out, with no fault and no missingSet
                // entry, where a real server reports an invalid property, so a misspelled path
                // just yields no value.
                if (Compose(item, path, "val") is { } value)
                {
                    content.Append("<propSet><name>").Append(path).Append("</name>").Append(value).Append("</propSet>");
                }
            }
            yield return content.ToString();
        }
    }

    private static bool IsA(string type, string requested) =>
        type == requested
        || requested == "ManagedEntity" && type is "Folder" or "Datacenter" or "ClusterComputeResource" or "HostSystem" or "VirtualMachine" or "Datastore" or "ResourcePool"
        || requested == "ComputeResource" && type == "ClusterComputeResource";

    /// <summary>A property, or the data object made of the properties under a path.</summary>
    private static string? Compose(ManagedObject item, string path, string element)
    {
        if (item.Props.TryGetValue(path, out var prop))
        {
            if (prop.Refs is { } refs)
            {
                return element == "val"
                    ? "<val xsi:type=\"ArrayOfManagedObjectReference\">" + string.Concat(refs.Select(id => $"<ManagedObjectReference type=\"{prop.RefType}\">{id}</ManagedObjectReference>")) + "</val>"
                    : string.Concat(refs.Select(id => $"<{element} type=\"{prop.RefType}\">{id}</{element}>"));
            }
            var refType = prop.RefType is null ? string.Empty : $" type=\"{prop.RefType}\"";
            var xsiType = prop.XsiType is null ? string.Empty : $" xsi:type=\"{prop.XsiType}\"";
            return $"<{element}{refType}{xsiType}>{prop.Xml}</{element}>";
        }

        var children = item.Props.Keys.Where(key => key.StartsWith(path + ".", StringComparison.Ordinal))
            .Select(key => key[(path.Length + 1)..].Split('.')[0]).Distinct().ToList();
        if (children.Count == 0)
        {
            return null;
        }
        var type = item.Types.TryGetValue(path, out var composite) ? $" xsi:type=\"{composite}\"" : string.Empty;
        return $"<{element}{type}>" + string.Concat(children.Select(child => Compose(item, path + "." + child, child))) + $"</{element}>";
    }

    private IResult HasPrivilege(Session session, XElement operation)
    {
        if (operation.Element(Vim + "sessionId")?.Value.Trim() != session.Key)
        {
            return Fault("InvalidArgument", "A specified parameter was not correct: sessionId", "<invalidProperty>sessionId</invalidProperty>");
        }
        var entity = operation.Element(Vim + "entity");
        // Privileges are granted from the fixed list whatever the user, role or entity, and only
        // the first entity element is answered, where a real server checks each entity asked for
        // against the user's roles.
        var answers = string.Concat(operation.Elements(Vim + "privId").Select(privilege =>
            $"<privAvailability><privId>{Esc(privilege.Value)}</privId><isGranted>{(GrantedPrivileges.Contains(privilege.Value) ? "true" : "false")}</isGranted></privAvailability>"));
        return Reply("HasPrivilegeOnEntities", $"<returnval><entity type=\"{Esc((string?)entity?.Attribute("type"))}\">{Esc(entity?.Value)}</entity>{answers}</returnval>");
    }

    /// <summary>The counters of an entity at an interval: all at 20 seconds for hosts and machines, else those the interval's level keeps.</summary>
    private IEnumerable<(int Key, string Instance)>? Available(string? type, string? id, int interval)
    {
        if (_inventory.FirstOrDefault(item => item.Id == id && item.Type == type) is null)
        {
            return null;
        }
        var level = interval == 20 ? (type is "HostSystem" or "VirtualMachine" ? 4 : 0) : Intervals.FirstOrDefault(item => item.Period == interval).Level;
        return Counters.Where(counter => counter.Types.Contains(type) && counter.Level <= level)
            .SelectMany(counter => counter.Instances.Select(instance => (counter.Key, instance)));
    }

    private IResult AvailableMetrics(XElement operation)
    {
        var entity = operation.Element(Vim + "entity");
        var interval = (int?)operation.Element(Vim + "intervalId") ?? 20;
        if (Available((string?)entity?.Attribute("type"), entity?.Value.Trim(), interval) is not { } metrics)
        {
            return NotFound(entity);
        }
        return Reply("QueryAvailablePerfMetric", string.Concat(metrics.Select(metric => $"<returnval><counterId>{metric.Key}</counterId><instance>{Esc(metric.Instance)}</instance></returnval>")));
    }

    private IResult QueryPerf(XElement operation)
    {
        var answer = new StringBuilder();
        foreach (var spec in operation.Elements(Vim + "querySpec"))
        {
            var entity = spec.Element(Vim + "entity");
            var type = (string?)entity?.Attribute("type");
            var id = entity?.Value.Trim();
            var interval = (int?)spec.Element(Vim + "intervalId") ?? 20;
            if (interval != 20 && Intervals.All(item => item.Period != interval))
            {
                return Fault("InvalidArgument", "A specified parameter was not correct: querySpec.interval", "<invalidProperty>querySpec.interval</invalidProperty>");
            }
            if (Available(type, id, interval)?.ToList() is not { } available)
            {
                return NotFound(entity);
            }
            var asked = spec.Elements(Vim + "metricId").Select(metric => ((int?)metric.Element(Vim + "counterId") ?? 0, metric.Element(Vim + "instance")?.Value ?? string.Empty)).ToList();
            var series = asked.Count == 0 ? available : asked.Where(available.Contains).ToList();

            var retention = interval == 20 ? 180 : Intervals.First(item => item.Period == interval).Samples;
            var now = DateTime.UtcNow;
            var last = new DateTime(now.Ticks - now.Ticks % TimeSpan.FromSeconds(interval).Ticks, DateTimeKind.Utc);
            var times = Enumerable.Range(0, retention).Select(index => last.AddSeconds(-interval * (retention - 1 - index))).ToList();
            if (DateTime.TryParse(spec.Element(Vim + "startTime")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var start))
            {
                times = times.Where(time => time > start).ToList();
            }
            if (DateTime.TryParse(spec.Element(Vim + "endTime")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var end))
            {
                times = times.Where(time => time <= end).ToList();
            }
            if ((int?)spec.Element(Vim + "maxSample") is int max && max > 0)
            {
                times = times.TakeLast(max).ToList();
            }
            if (times.Count == 0 || series.Count == 0)
            {
                continue;
            }

            answer.Append($"<returnval xsi:type=\"PerfEntityMetricCSV\"><entity type=\"{type}\">{id}</entity><sampleInfoCSV>")
                .Append(string.Join(",", times.Select(time => interval + "," + Time(time)))).Append("</sampleInfoCSV>");
            foreach (var (key, instance) in series)
            {
                // Values are invented, not measured: a seed of 0 to 49 from entity, counter and
                // instance plus a step of 0 to 9 puts every value between 0 and 58, and because
                // HashCode.Combine is seeded randomly per process, the same series differs from
                // one run to the next.
                var seed = Math.Abs(HashCode.Combine(id, key, instance)) % 50;
                var values = times.Select((time, index) => (seed + (time.Ticks / TimeSpan.TicksPerSecond / interval + index) % 10).ToString(CultureInfo.InvariantCulture));
                answer.Append($"<value xsi:type=\"PerfMetricSeriesCSV\"><id><counterId>{key}</counterId><instance>{Esc(instance)}</instance></id><value>")
                    .Append(string.Join(",", values)).Append("</value></value>");
            }
            answer.Append("</returnval>");
        }
        return Reply("QueryPerf", answer.ToString());
    }

    private static IResult NotFound(XElement? entity) =>
        Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created",
            $"<obj type=\"{Esc((string?)entity?.Attribute("type"))}\">{Esc(entity?.Value)}</obj>");

    private static IResult Reply(string operation, string content) => Results.Content(
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
        $"<soapenv:Body><{operation}Response xmlns=\"urn:vim25\">{content}</{operation}Response></soapenv:Body></soapenv:Envelope>",
        "text/xml; charset=utf-8");

    private static IResult Fault(string type, string message, string detail = "") => Results.Content(
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
        $"<soapenv:Body><soapenv:Fault><faultcode>ServerFaultCode</faultcode><faultstring>{Esc(message)}</faultstring><detail><{type}Fault xmlns=\"urn:vim25\" xsi:type=\"{type}\">{detail}</{type}Fault></detail></soapenv:Fault></soapenv:Body></soapenv:Envelope>",
        "text/xml; charset=utf-8", statusCode: 500);

    private static string Time(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    private static string Esc(string? value) => SecurityElement.Escape(value ?? string.Empty);
    private static string Attr(XElement operation, string element, string attribute) => Esc((string?)operation.Element(Vim + element)?.Attribute(attribute));

    private static string ServiceContent() =>
        "<returnval><rootFolder type=\"Folder\">group-d1</rootFolder><propertyCollector type=\"PropertyCollector\">propertyCollector</propertyCollector>" +
        "<about><name>VMware vCenter Server</name><fullName>VMware vCenter Server 8.0.2 build-1000001</fullName><vendor>VMware, Inc.</vendor><version>8.0.2</version><build>1000001</build>" +
        "<osType>linux-x64</osType><productLineId>vpx</productLineId><apiType>VirtualCenter</apiType><apiVersion>8.0.2.0</apiVersion><instanceUuid>6f1e2d3c-0000-4000-8000-000000000001</instanceUuid></about>" +
        "<sessionManager type=\"SessionManager\">SessionManager</sessionManager><authorizationManager type=\"AuthorizationManager\">AuthorizationManager</authorizationManager>" +
        "<perfManager type=\"PerformanceManager\">PerfMgr</perfManager><licenseManager type=\"LicenseManager\">LicenseManager</licenseManager></returnval>";

    // ---- The inventory ----

    private sealed record Prop(string? XsiType, string Xml, string? RefType = null, string[]? Refs = null);

    private sealed record ManagedObject(string Type, string Id, Dictionary<string, Prop> Props, Dictionary<string, string> Types);

    private static Prop S(string value) => new("xsd:string", Esc(value));
    private static Prop I(long value) => new("xsd:long", value.ToString(CultureInfo.InvariantCulture));
    private static Prop B(bool value) => new("xsd:boolean", value ? "true" : "false");
    private static Prop R(string type, string id) => new("ManagedObjectReference", id, type);
    private static Prop Rs(string type, params string[] ids) => new("ArrayOfManagedObjectReference", string.Empty, type, ids);
    private static Prop X(string type, string xml) => new(type, xml);

    private static ManagedObject Obj(string type, string id, params (string Path, Prop Value)[] props) =>
        new(type, id, props.ToDictionary(prop => prop.Path, prop => prop.Value, StringComparer.Ordinal), new(StringComparer.Ordinal));

    private ManagedObject SessionManager(Session session) =>
        Obj("SessionManager", "SessionManager", ("currentSession", X("UserSession", UserSession(session))));

    private static List<ManagedObject> BuildInventory()
    {
        string[] hosts = ["host-9", "host-10"], vms = ["vm-21", "vm-22", "vm-23"], datastores = ["datastore-11", "datastore-12"];
        var inventory = new List<ManagedObject>
        {
            Obj("Folder", "group-d1", ("name", S("Datacenters")), ("childEntity", Rs("Datacenter", "datacenter-1")), ("childType", X("ArrayOfString", "<string>Folder</string><string>Datacenter</string>"))),
            Obj("Datacenter", "datacenter-1", ("name", S("DC01")), ("parent", R("Folder", "group-d1")), ("hostFolder", R("Folder", "group-h4")), ("vmFolder", R("Folder", "group-v3")),
                ("datastoreFolder", R("Folder", "group-s5")), ("networkFolder", R("Folder", "group-n6")), ("datastore", Rs("Datastore", datastores)), ("overallStatus", S("green"))),
            Obj("Folder", "group-h4", ("name", S("host")), ("parent", R("Datacenter", "datacenter-1")), ("childEntity", Rs("ClusterComputeResource", "domain-c7")), ("childType", X("ArrayOfString", "<string>Folder</string><string>ComputeResource</string>"))),
            Obj("Folder", "group-v3", ("name", S("vm")), ("parent", R("Datacenter", "datacenter-1")), ("childEntity", Rs("VirtualMachine", vms)), ("childType", X("ArrayOfString", "<string>Folder</string><string>VirtualMachine</string><string>VirtualApp</string>"))),
            Obj("Folder", "group-s5", ("name", S("datastore")), ("parent", R("Datacenter", "datacenter-1")), ("childEntity", Rs("Datastore", datastores)), ("childType", X("ArrayOfString", "<string>Folder</string><string>Datastore</string><string>StoragePod</string>"))),
            Obj("Folder", "group-n6", ("name", S("network")), ("parent", R("Datacenter", "datacenter-1")), ("childType", X("ArrayOfString", "<string>Folder</string><string>Network</string>"))),
        };

        var cluster = Obj("ClusterComputeResource", "domain-c7", ("name", S("Cluster01")), ("parent", R("Folder", "group-h4")), ("host", Rs("HostSystem", hosts)),
            ("datastore", Rs("Datastore", datastores)), ("resourcePool", R("ResourcePool", "resgroup-8")), ("configStatus", S("green")), ("overallStatus", S("green")),
            ("summary.numHosts", I(2)), ("summary.numEffectiveHosts", I(2)), ("summary.numCpuCores", I(32)), ("summary.numCpuThreads", I(64)),
            ("summary.totalCpu", I(76800)), ("summary.effectiveCpu", I(70000)), ("summary.totalMemory", I(549755813888)), ("summary.effectiveMemory", I(491520)),
            ("configuration.dasConfig.enabled", B(true)), ("configuration.drsConfig.enabled", B(true)), ("configuration.drsConfig.defaultVmBehavior", S("fullyAutomated")),
            ("configurationEx.dasConfig.enabled", B(true)), ("configurationEx.drsConfig.enabled", B(true)), ("configurationEx.vsanConfigInfo.enabled", B(false)));
        cluster.Types["summary"] = "ClusterComputeResourceSummary";
        cluster.Types["configuration"] = "ClusterConfigInfo";
        cluster.Types["configurationEx"] = "ClusterConfigInfoEx";
        inventory.Add(cluster);

        for (var index = 0; index < hosts.Length; index++)
        {
            var host = Obj("HostSystem", hosts[index], ("name", S(HostNames[index])), ("parent", R("ClusterComputeResource", "domain-c7")),
                ("vm", Rs("VirtualMachine", index == 0 ? ["vm-21", "vm-22"] : ["vm-23"])), ("datastore", Rs("Datastore", datastores)),
                ("configStatus", S("green")), ("overallStatus", S("green")), ("runtime.connectionState", S("connected")), ("runtime.powerState", S("poweredOn")),
                ("runtime.inMaintenanceMode", B(false)), ("runtime.inQuarantineMode", B(false)),
                ("summary.hardware.vendor", S("Stand-in Systems")), ("summary.hardware.model", S("SI-2000")), ("summary.hardware.cpuModel", S("Stand-in CPU @ 2.40GHz")),
                ("summary.hardware.cpuMhz", I(2400)), ("summary.hardware.numCpuCores", I(16)), ("summary.hardware.numCpuPkgs", I(2)), ("summary.hardware.numCpuThreads", I(32)),
                ("summary.hardware.memorySize", I(274877906944)), ("summary.hardware.numNics", I(4)), ("summary.hardware.numHBAs", I(2)),
                ("summary.quickStats.overallCpuUsage", I(9600 + index * 1200)), ("summary.quickStats.overallMemoryUsage", I(131072 - index * 8192)),
                ("summary.config.product", X("AboutInfo", "<name>VMware ESXi</name><fullName>VMware ESXi 8.0.2 build-1000002</fullName><version>8.0.2</version><build>1000002</build><apiType>HostAgent</apiType>")),
                ("hardware.systemInfo", X("HostSystemInfo", $"<vendor>Stand-in Systems</vendor><model>SI-2000</model><uuid>4c4c4544-0000-4000-8000-00000000000{index}</uuid>")),
                ("config.hyperThread", X("HostHyperThreadScheduleInfo", "<available>true</available><active>true</active><config>true</config>")),
                ("configManager.storageSystem", R("HostStorageSystem", "storageSystem-" + hosts[index])));
            host.Types["summary"] = "HostListSummary";
            inventory.Add(host);
        }

        for (var index = 0; index < vms.Length; index++)
        {
            var host = index < 2 ? "host-9" : "host-10";
            var vm = Obj("VirtualMachine", vms[index], ("name", S(VmNames[index])), ("parent", R("Folder", "group-v3")), ("resourcePool", R("ResourcePool", "resgroup-8")),
                ("datastore", Rs("Datastore", datastores[index % 2])), ("configStatus", S("green")), ("overallStatus", S("green")),
                ("runtime.host", R("HostSystem", host)), ("runtime.powerState", S("poweredOn")),
                ("summary.config.name", S(VmNames[index])), ("summary.config.numCpu", I(2 + index * 2)), ("summary.config.memorySizeMB", I(4096 * (index + 1))),
                ("summary.config.guestFullName", S("Stand-in Linux (64-bit)")), ("summary.runtime.powerState", S("poweredOn")), ("summary.runtime.host", R("HostSystem", host)),
                ("summary.storage.committed", I(10737418240L * (index + 1))), ("summary.storage.uncommitted", I(1073741824)), ("summary.quickStats.overallCpuUsage", I(300 + index * 100)),
                ("config.hardware", X("VirtualHardware", $"<numCPU>{2 + index * 2}</numCPU><numCoresPerSocket>1</numCoresPerSocket><memoryMB>{4096 * (index + 1)}</memoryMB>")),
                ("config.uuid", S($"4210aa00-0000-4000-8000-00000000002{index}")), ("config.instanceUuid", S($"5010bb00-0000-4000-8000-00000000002{index}")),
                ("config.version", S("vmx-20")), ("config.createDate", S("2024-01-15T09:30:00Z")), ("config.firmware", S("efi")),
                ("guest.guestState", S("running")), ("guest.toolsStatus", S("toolsOk")), ("guest.hostName", S(VmNames[index] + ".lab.local")),
                ("guest.guestFullName", S("Stand-in Linux (64-bit)")), ("guest.ipAddress", S($"10.20.30.{21 + index}")));
            vm.Types["summary"] = "VirtualMachineSummary";
            inventory.Add(vm);
        }

        (string Name, string Type, long Capacity, long Free, string Info)[] stores =
        [
            ("ds-vmfs-01", "VMFS", 2199023255552, 879609302220, "<vmfs><name>ds-vmfs-01</name><blockSizeMb>1</blockSizeMb><version>6.82</version><local>false</local></vmfs>"),
            ("ds-nfs-01", "NFS", 1099511627776, 549755813888, "<nas><name>ds-nfs-01</name><remoteHost>nas01.lab.local</remoteHost><remotePath>/export/ds01</remotePath><type>NFS</type></nas>"),
        ];
        for (var index = 0; index < datastores.Length; index++)
        {
            var (name, type, capacity, free, info) = stores[index];
            var url = $"ds:///vmfs/volumes/{datastores[index]}/";
            var mounts = string.Concat(hosts.Select(host => $"<DatastoreHostMount><key type=\"HostSystem\">{host}</key><mountInfo><path>/vmfs/volumes/{datastores[index]}</path><accessMode>readWrite</accessMode><mounted>true</mounted><accessible>true</accessible></mountInfo></DatastoreHostMount>"));
            var datastore = Obj("Datastore", datastores[index], ("name", S(name)), ("parent", R("Folder", "group-s5")), ("browser", R("HostDatastoreBrowser", "datastoreBrowser-" + datastores[index])),
                ("info", X(type == "VMFS" ? "VmfsDatastoreInfo" : "NasDatastoreInfo", $"<name>{name}</name><url>{url}</url><freeSpace>{free}</freeSpace><maxFileSize>70368744177664</maxFileSize>{info}")),
                ("host", X("ArrayOfDatastoreHostMount", mounts)), ("vm", Rs("VirtualMachine", vms.Where((_, vmIndex) => vmIndex % 2 == index).ToArray())),
                ("configStatus", S("green")), ("overallStatus", S("green")),
                ("summary.accessible", B(true)), ("summary.capacity", I(capacity)), ("summary.freeSpace", I(free)), ("summary.uncommitted", I(capacity / 10)),
                ("summary.multipleHostAccess", B(true)), ("summary.type", S(type)), ("summary.url", S(url)), ("summary.name", S(name)));
            datastore.Types["summary"] = "DatastoreSummary";
            inventory.Add(datastore);
        }

        inventory.Add(Obj("ResourcePool", "resgroup-8", ("name", S("Resources")), ("owner", R("ClusterComputeResource", "domain-c7")), ("parent", R("ClusterComputeResource", "domain-c7")),
            ("vm", Rs("VirtualMachine", vms)), ("resourcePool", Rs("ResourcePool")),
            ("summary.config.cpuAllocation.reservation", I(0)), ("summary.config.cpuAllocation.limit", I(-1)), ("summary.config.cpuAllocation.expandableReservation", B(true)),
            ("summary.config.memoryAllocation.reservation", I(0)), ("summary.config.memoryAllocation.limit", I(-1)), ("summary.config.memoryAllocation.expandableReservation", B(true))));

        inventory.Add(Obj("LicenseManager", "LicenseManager",
            ("licenses", X("ArrayOfLicenseManagerLicenseInfo",
                $"<LicenseManagerLicenseInfo><licenseKey>{LicenseKeys[0]}</licenseKey><editionKey>vc.standard.instance</editionKey><name>vCenter Server 8 Standard</name><total>1</total><used>1</used><costUnit>server</costUnit></LicenseManagerLicenseInfo>" +
                $"<LicenseManagerLicenseInfo><licenseKey>{LicenseKeys[1]}</licenseKey><editionKey>esx.enterprisePlus.cpuPackage</editionKey><name>vSphere 8 Enterprise Plus</name><total>8</total><used>4</used><costUnit>cpuPackage</costUnit></LicenseManagerLicenseInfo>")),
            ("licenseAssignmentManager", R("LicenseAssignmentManager", "LicenseAssignmentManager"))));

        inventory.Add(Obj("PerformanceManager", "PerfMgr",
            ("historicalInterval", X("ArrayOfPerfInterval", string.Concat(Intervals.Select((interval, index) =>
                $"<PerfInterval><key>{index + 1}</key><samplingPeriod>{interval.Period}</samplingPeriod><name>{interval.Name}</name><length>{interval.Period * interval.Samples}</length><level>{interval.Level}</level><enabled>true</enabled></PerfInterval>")))),
            ("perfCounter", X("ArrayOfPerfCounterInfo", string.Concat(Counters.Select(counter =>
                $"<PerfCounterInfo><key>{counter.Key}</key><nameInfo><label>{counter.Label}</label><summary>{counter.Label}</summary><key>{counter.Name}</key></nameInfo>" +
                $"<groupInfo><label>{counter.Group}</label><summary>{counter.Group}</summary><key>{counter.Group}</key></groupInfo><unitInfo><label>{counter.Unit}</label><summary>{counter.Unit}</summary><key>{counter.Unit}</key></unitInfo>" +
                $"<rollupType>{counter.Rollup}</rollupType><statsType>{(counter.Rollup == "latest" ? "absolute" : "rate")}</statsType><level>{counter.Level}</level><perDeviceLevel>3</perDeviceLevel></PerfCounterInfo>"))))));
        return inventory;
    }
}
