using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.DellEcs;
using File = System.IO.File;

/// <summary>
/// Timing record of every request made to Dell ECS in one run.
/// </summary>
internal sealed class EcsRequestLog
{
    /// <summary>
    /// Lets a caller silence this log for the requests it makes inside its own task.
    /// </summary>
    /// <remarks>
    /// While it is set, each request is still recorded, but it is reported at debug level
    /// rather than as information.
    /// </remarks>
    internal static readonly AsyncLocal<bool> Quiet = new();

    /// <summary>
    /// One request: when it was made, what was asked and how it ended.
    /// </summary>
    internal sealed record Entry(DateTimeOffset At, string Method, string Path, string Outcome, TimeSpan Duration, long? Bytes, int Attempt, int? Port);

    private readonly List<Entry> _entries = new();
    private readonly Lock _gate = new();
    private readonly ILogger? _logger;

    /// <summary>
    /// Initialises a new, empty log.
    /// </summary>
    /// <param name="logger">
    /// Where each request is also reported as it happens, when verbose logging is on.
    /// Null when there is no logger to write to.
    /// </param>
    public EcsRequestLog(ILogger? logger = null) => _logger = logger;

    /// <summary>
    /// Gets the recorded requests, in the order they were made.
    /// </summary>
    /// <value>A snapshot; recording continues while it is being read.</value>
    public IReadOnlyList<Entry> Entries
    {
        // The copy is taken under the lock, so callers can enumerate it without holding the lock.
        get { using (_gate.EnterScope()) { return _entries.ToArray(); } }
    }

    /// <summary>
    /// Records one request.
    /// </summary>
    /// <param name="method">The HTTP method.</param>
    /// <param name="path">The request path and query, which identify the ECS object.</param>
    /// <param name="outcome">How it ended, such as a status code.</param>
    /// <param name="duration">How long it took.</param>
    /// <param name="bytes">The bytes moved by a read or a write, where that is known.</param>
    /// <param name="attempt">
    /// Which try this was: 1 for the first, then 2, 3 and so on.
    /// </param>
    /// <param name="errorBody">
    /// The XML envelope ECS sent with a failure, when there was one. The error it holds is
    /// added to the reported line.
    /// </param>
    /// <param name="port">The port the request went to, where that is known.</param>
    public void Add(string method, string path, string outcome, TimeSpan duration, long? bytes = null, int attempt = 1, string? errorBody = null, int? port = null)
    {
        // Recording happens under the lock, but reporting happens outside it, so a slow logger
        // never holds up other threads that are adding entries.
        using (_gate.EnterScope()) { _entries.Add(new Entry(DateTimeOffset.UtcNow, method, path, outcome, duration, bytes, attempt, port)); }
        if (!EcsConstants.VerboseSeqLogging || _logger is null) { return; }

        // A null or empty body adds nothing to the line. A body that is not an ECS error is
        // reported with fixed text rather than its contents.
        string? errorText = errorBody is null ? null : EcsJson.LoggableError(errorBody) ?? (errorBody.Length == 0 ? null : "the body is not an ECS error");
        // The path is masked before it is logged. A null byte count is reported as 0.
        LoggerExtensions.Log(_logger, Quiet.Value ? LogLevel.Debug : LogLevel.Information, "Dell ECS request: {Method} {RequestPath} on port {Port}: {Outcome} in {DurationMs:F0} ms, {Bytes} bytes, try {Attempt}{ErrorText}", method, Template(path), port, outcome, duration.TotalMilliseconds, bytes ?? 0L, attempt, errorText is null ? string.Empty : ", ECS said: " + errorText);
    }

    /// <summary>
    /// Writes the log as text, one request per line in the order they were made.
    /// </summary>
    /// <param name="directory">A directory on the host, combined with the file name.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task WriteAsync(string directory, CancellationToken ct)
    {
        StringBuilder text = new();
        // This reads one snapshot, so requests added after this point are not written.
        foreach (var (at, method, path, outcome, duration, bytes, attempt, port) in Entries)
        {
            // At always comes from UtcNow, so the literal Z is correct. Invariant culture keeps
            // the file the same whatever the host's locale.
            text.Append(at.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
                .Append(' ').Append(method)
                .Append(' ').Append(path)
                .Append(' ').Append(outcome)
                .Append(' ').Append(duration.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)).Append("ms");
            if (bytes is long moved) { text.Append(' ').Append(moved.ToString(CultureInfo.InvariantCulture)).Append(" bytes"); }
            // A first try is left out, so only retries show a try count.
            if (attempt > 1) { text.Append(" try ").Append(attempt.ToString(CultureInfo.InvariantCulture)); }
            if (port is int usedPort) { text.Append(" port ").Append(usedPort.ToString(CultureInfo.InvariantCulture)); }
            text.Append('\n');
        }
        // Any existing requests.log in the directory is replaced.
        await File.WriteAllTextAsync(Path.Join(directory, "requests.log"), text.ToString(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the path with the values that vary for each object replaced by their names.
    /// </summary>
    /// <param name="path">The request path, including any query.</param>
    /// <returns>
    /// The same path with each user, namespace and bucket name replaced by <c>{user}</c>,
    /// <c>{namespace}</c> or <c>{bucket}</c>, and the <c>namespace</c>, <c>bucket</c> and
    /// <c>marker</c> query values replaced by their names.
    /// </returns>
    /// <remarks>
    /// The position of a value is what names it. A user is named under <c>/vdc/users/</c>
    /// and under <c>/object/users/</c> when <c>info</c> follows, a namespace under
    /// <c>/namespace/</c> and otherwise under <c>/object/users/</c>, and a bucket under
    /// <c>/object/bucket/</c> when it is not a sub-resource.
    /// </remarks>
    internal static string Template(string path)
    {
        // Only the first '?' splits path from query, so any later '?' stays inside the query part.
        string[] split = path.Split('?', 2);
        string[] segments = split[0].Split('/');
        // Start at 1 because a leading '/' makes segment 0 empty, and every test reads the segment
        // before this one.
        for (int index = 1; index < segments.Length; index++)
        {
            string collection = segments[index - 1];
            string under = index >= 2 ? segments[index - 2] : string.Empty;
            // Empty segments from doubled or trailing slashes are left as they are, so the rebuilt
            // path keeps its slashes.
            if (segments[index].Length == 0) { continue; }

            // Order matters here: /object/users/x/info gives {user}, while /object/users/x falls
            // through to the next test and gives {namespace}. Swapping the two branches would name
            // every such user as a namespace.
            bool isInfo = index + 1 < segments.Length && segments[index + 1] == "info";
            if (collection == "users" && under == "object" && isInfo) { segments[index] = "{user}"; }
            else if (collection == "namespace" || collection == "users" && under == "object") { segments[index] = "{namespace}"; }
            else if (collection == "users" && under == "vdc") { segments[index] = "{user}"; }
            else if (collection == "bucket" && under == "object" &&
                segments[index] is not ("searchmetadata" or "acl" or "copypolicy")) { segments[index] = "{bucket}"; }
        }
        string rewritten = string.Join('/', segments);
        if (split.Length == 1) { return rewritten; }

        // Only the namespace, bucket and marker values are replaced. Other pairs, and pairs
        // without '=', pass through unchanged and keep their order. For example, a=1&bucket=b
        // becomes a=1&bucket={bucket}.
        IEnumerable<string> query = split[1].Split('&').Select(pair =>
        {
            string name = pair.Split('=', 2)[0];
            return name is "namespace" or "bucket" or "marker" ? name + "={" + name + "}" : pair;
        });
        return rewritten + "?" + string.Join('&', query);
    }
}
