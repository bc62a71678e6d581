// Stand-ins for the outside servers TeldeVia talks to (devices, licence server, upload
// credentials, log server), written from the requests this program sends, so it can run and be
// tested without them. Each stand-in is one class implementing IStandIn.
namespace TeldeVia.StandIns;

public interface IStandIn
{
    /// <summary>The name given on the command line.</summary>
    string Name { get; }

    int DefaultPort { get; }

    /// <summary>False for a server the program reaches over plain HTTP.</summary>
    bool UseHttps => true;

    void Map(WebApplication app);
}
