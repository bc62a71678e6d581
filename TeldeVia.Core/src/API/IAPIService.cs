namespace TeldeVia.Core.API;

/// <summary>
/// Fetches API data and stores it in a file.
/// </summary>
public interface IAPIService
{
    /// <summary>
    /// Completes even when the request or the write fails; the failure is only logged.
    /// </summary>
    Task WriteApiDataToFile(string apiUrl, string fileName);
}
