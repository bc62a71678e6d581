// Stands in for the Seq log server: accepts the events that Serilog.Sinks.Seq posts (compact JSON,
// one event a line) to /api/events/raw and appends them to a file. Plain HTTP, as Seq:Url is.
namespace TeldeVia.StandIns;

public sealed class SeqServer : IStandIn
{
    private readonly Lock _gate = new();

    public string Name => "seq";

    public int DefaultPort => 5341;

    public bool UseHttps => false;

    /// <summary>The file the events are appended to.</summary>
    public string EventsPath { get; set; } = Path.GetFullPath("seq-events.clef");

    public void Map(WebApplication app)
    {
        app.MapPost("/api/events/raw", async (HttpRequest request) =>
        {
            string events = await new StreamReader(request.Body).ReadToEndAsync();
            if (events.Length > 0 && !events.EndsWith('\n'))
            {
                events += "\n";
            }
            lock (_gate)
                File.AppendAllText(EventsPath, events);
            return Results.Text("{\"MinimumLevelAccepted\":null}", "application/json", statusCode: StatusCodes.Status201Created);
        });
    }
}
