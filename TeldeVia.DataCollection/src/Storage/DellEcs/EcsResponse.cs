/*
 * Holds one management API reply, plus its byte count, attempts and whether the session ended.
 */
namespace TeldeVia.DataCollection.Storage.DellEcs;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal sealed record EcsResponse(string Method, string Path, HttpStatusCode Status, string Body)
{
    /// <summary>
    /// Only 2xx counts, so 204 succeeds and 304 fails.
    /// </summary>
    public bool IsSuccess => (int)Status is >= 200 and < 300;

    public long Bytes { get; init; }

    public int Attempts { get; init; } = 1;

    public bool SessionEnded { get; init; }
}
