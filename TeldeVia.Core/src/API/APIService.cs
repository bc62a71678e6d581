/*
 * Downloads the body of one HTTP GET and saves it to a local file. The constructor takes a logger
 * and the HTTP wrapper from dependency injection. WriteApiDataToFile sends the request through the
 * wrapper and writes the text it reads back. Success is reported to the console only, while
 * failures go to both the console and the logger. Exceptions are caught and reported, so the
 * returned task completes normally even when no file was written.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.IO;
using Microsoft.Extensions.Logging;

namespace TeldeVia.Core.API;

public class APIService : IAPIService
{
    private readonly Microsoft.Extensions.Logging.ILogger<APIService> _loggingService;
    public Services.IHttpClientWrapper HttpClientWrapper { get; }




    public APIService(Microsoft.Extensions.Logging.ILogger<APIService> loggingService, Services.IHttpClientWrapper httpClientWrapper) //Dependency injection
    {
        _loggingService = loggingService;
        HttpClientWrapper = httpClientWrapper;
    }



    public async Task WriteApiDataToFile(string apiUrl, string fileName)
    {
        try
        {
            // Passing default sends no cancellation token. The using disposes the response on
            // every path, including a failed status.
            using var response = await HttpClientWrapper.GetAsync(apiUrl, default);
            if (response.IsSuccessStatusCode)
            {
                // The whole body is buffered as one string before writing. The file is written
                // without a byte-order mark and replaces any existing file of that name.
                var jsonData = await response.Content.ReadAsStringAsync();

                // Write all data to the file in one operation
                await File.WriteAllTextAsync(fileName, jsonData, new UTF8Encoding(false));

                Console.WriteLine("Data successfully written to file.");
            }
            else
            {
                Console.WriteLine($"Request to API failed with status code: {response.StatusCode}");
                _loggingService.LogError($"Request to API failed with status code: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred while writing the data to file: " + ex.Message);
            _loggingService.LogError("An error occurred while writing the data to file: " + ex.Message);
        }
    }

}
