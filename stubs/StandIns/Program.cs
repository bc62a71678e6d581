// Starts one stand-in by name: dotnet run --project stubs/StandIns -- <name> [--port N]
using TeldeVia.StandIns;

var standIns = typeof(IStandIn).Assembly.GetTypes()
    .Where(type => typeof(IStandIn).IsAssignableFrom(type) && type is { IsInterface: false, IsAbstract: false })
    .Select(type => (IStandIn)Activator.CreateInstance(type)!)
    .ToDictionary(standIn => standIn.Name, StringComparer.OrdinalIgnoreCase);

var standIn = args.Length > 0 && standIns.TryGetValue(args[0], out var chosen) ? chosen : null;
if (standIn is null)
{
    Console.Error.WriteLine($"usage: StandIns <{string.Join("|", standIns.Keys.Order())}> [--port N]");
    return 2;
}

int portIndex = Array.IndexOf(args, "--port");
int port = portIndex > 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : standIn.DefaultPort;

var app = await StandInHost.StartAsync(standIn, port);
Console.WriteLine($"{standIn.Name} stand-in listening on {StandInHost.BaseAddress(app)}");
await app.WaitForShutdownAsync();
return 0;
