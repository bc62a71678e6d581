namespace TeldeVia.WPF.Services.Contracts;

/// <summary>Ends the program, optionally deleting the local data root once it has exited.</summary>
public interface IApplicationLifetimeService
{
    void Shutdown();

    void ShutdownAndDeleteLocalData(string dataRoot);
}
