using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;

/// <summary>The entries UnisphereClient writes for each attempt it makes.</summary>
internal sealed partial class PowerMaxLiveRequestLog
{
    /// <summary>An attempt that was answered: its status, time and size; the error text of a non-2xx answer.</summary>
    public void Append(string method, string path, int attempt, HttpStatusCode status, Stopwatch started,
        DateTimeOffset sentAt, DateTimeOffset receivedAt, string body)
    {
        bool succeeded = (int)status is >= 200 and < 300;
        Add(method, path, ((int)status).ToString(CultureInfo.InvariantCulture), started.Elapsed,
            Encoding.UTF8.GetByteCount(body), attempt,
            succeeded ? null : UnisphereJson.ErrorMessage(body) ?? body);
    }

    /// <summary>An attempt that got no answer: timed out, or the connection failed.</summary>
    public void AppendFailure(string method, string path, int attempt, Stopwatch started,
        DateTimeOffset sentAt, DateTimeOffset failedAt, string message, Exception exception)
    {
        Add(method, path, exception is OperationCanceledException or TimeoutException ? "timeout" : "no_answer",
            started.Elapsed, null, attempt, message);
    }

    /// <summary>Says that the attempt just logged will be made again.</summary>
    public void AppendRetry(HttpStatusCode? status, int attempt, Exception? exception = null)
    {
        logger?.LogInformation("PowerMax Live: attempt {Attempt} {Outcome}; trying again", attempt,
            status is { } answered ? $"answered HTTP {(int)answered}" : $"got no answer ({exception?.GetType().Name})");
    }
}
