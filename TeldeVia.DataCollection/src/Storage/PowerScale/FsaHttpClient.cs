namespace TeldeVia.DataCollection.Storage.PowerScale;

/// <summary>
/// The scan's HTTP client together with what the FSA collection needs to fetch the published
/// FSA files over SSH: the node to reach, the API credentials (OneFS uses the same account), the
/// folder to write to and where to report warnings. Requests go through the wrapped client.
/// </summary>
internal sealed class FsaHttpClient : HttpClient
{
    internal FsaHttpClient(HttpClient inner, string hostname, string username, string password,
        string localDirectory, ICollection<string> warnings, CancellationToken cancellationToken)
        : base(new ForwardingHandler(inner), disposeHandler: true)
    {
        // The wrapped client keeps its own timeout.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        Hostname = hostname;
        Username = username;
        Password = password;
        LocalDirectory = localDirectory;
        Warnings = warnings;
        CancellationToken = cancellationToken;
    }

    internal string Hostname { get; }
    internal string Username { get; }
    internal string Password { get; }
    internal string LocalDirectory { get; }
    internal ICollection<string> Warnings { get; }
    internal CancellationToken CancellationToken { get; }

    /// <summary>
    /// Sends a copy of each request through the wrapped client, which takes a request only once.
    /// </summary>
    private sealed class ForwardingHandler(HttpClient inner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var copy = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Content = request.Content,
                Version = request.Version,
                VersionPolicy = request.VersionPolicy
            };
            foreach (var header in request.Headers)
            {
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            foreach (var option in request.Options)
            {
                ((IDictionary<string, object?>)copy.Options)[option.Key] = option.Value;
            }
            return inner.SendAsync(copy, cancellationToken);
        }
    }
}
