using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TeldeVia.DataCollection.Storage.DellEcs;

// Not built (see the csproj and README, "Kept out of the build"): the compiler-generated
// leftovers of lost methods that the first commit's EcsManagement.5.cs held, moved here
// unchanged. The methods written again from them (EcsManagement.MeteringAndPerformance.cs and the other parts of
// EcsManagement) stand for them.
internal sealed partial class EcsManagement
{
    private sealed class PagingContext
    {
        public EcsManagement Owner = null!;
        public EcsClient client = null!;
        public EcsManifest manifest = null!;
        public CancellationToken ct;
        /// <summary>
        /// The start and end text goes into the sample query string unchanged.
        /// </summary>
        public string start = null!;
        public string end = null!;
        public int index;
        public int total;
    }
    private sealed class NamespaceBillingContext
    {
        public EcsManifest.NamespaceEntry entry = null!;
        /// <summary>
        /// This value is placed into request paths unchanged, so it must already be URL-escaped.
        /// </summary>
        public string escaped = null!;
        public string folder = null!;
        public JsonElement? first;
        public Stopwatch namespaceClock = null!;
        public PagingContext Context = null!;
        public Action<JsonElement?>? OnPage;
        public Task<(int? Pages, bool Truncated)> ReadBucketBillingAsync()
        {
            // The capture delegate is created on the first call and reused after that. Pages are
            // followed through "next_marker", and each page's "bucket_billing_info" items are
            // read.
            return Context.Owner.ReadPagesAsync(Context.client, "metering",
                "/object/billing/namespace/" + escaped + "/info?sizeunit=GB&include_bucket_detail=true",
                "bucket_billing_info", folder, "billing", Context.manifest, Context.ct, OnPage ??= CaptureFirstPage, "next_marker");
        }
        public void CaptureFirstPage(JsonElement? page)
        {
            // Only the first non-null page is kept. A null page leaves the slot open for the next
            // one.
            first ??= page;
        }
        public Task<JsonElement?> ReadSampleAsync()
        {
            // Every namespace writes to the same file name inside its own folder. The response
            // must carry a numeric "bytes_delta".
            return Context.Owner.ReadAsync(Context.client, "metering history",
                $"/object/billing/namespace/{escaped}/sample?sizeunit=GB&start_time={Context.start}&end_time={Context.end}",
                folder, "billing_sample.json", Context.manifest, null, Context.ct, new[] { EcsJson.Numeric("bytes_delta") });
        }
        public void LogMeteringProgress()
        {
            Context.Owner.bbs.LogInformation(
                "Dell ECS: metering {Index} of {Total}: {MeteredSizeGb} GB in {MeteredObjects} objects, {IngressBytes} bytes in and {EgressBytes} bytes out over {Days} days, {Milliseconds} ms",
                Context.index, Context.total, entry.MeteredSizeGb, entry.MeteredObjects,
                entry.IngressBytes, entry.EgressBytes, Context.manifest.MeteringWindowDays,
                namespaceClock.ElapsedMilliseconds);
        }
    }
    [Serializable]
    private sealed class SelectorCache
    {
        /// <summary>
        /// One shared instance holds the instance selectors, while the static delegate fields
        /// belong to the type.
        /// </summary>
        public static readonly EcsManagement.SelectorCache Instance = new EcsManagement.SelectorCache();
        public static Func<string, bool>? IsPresentText;
        public static Func<string, bool>? IsNonBlankText;
        public static Func<string, bool>? IsValidText;
        public static Func<EcsAccountAccess.Access, string>? AccessToText;
        public static Func<EcsManifest.NamespaceEntry, int?>? NamespaceSizeSelector;
        public static Func<EcsManifest.NamespaceEntry, int?>? NamespaceObjectSelector;
        public static Func<EcsManifest.NamespaceEntry, bool>? HasSizeFilter;
        public static Func<EcsManifest.NamespaceEntry, bool>? HasObjectFilter;
        public static Func<int?, bool>? HasCountValue;
        public static Func<DateTimeOffset>? UtcNowOffset;
        public static Func<EcsManifest.PerformanceDatabase, int>? DatabaseIndexSelector;
        public static Func<EcsManifest.SiteEntry, bool>? IsSiteEntry;
        public static Func<EcsRequestLog.Entry, bool>? IsLogEntry;
        public static Func<JsonElement, string>? JsonToText;
        public static Func<string, bool>? IsNonEmptyText;
        public static Func<string, string>? TextIdentity;
        public static Func<JsonElement, string>? JsonToTextAlt;
        public static Func<string, bool>? IsNonEmptyTextAlt;
        public static Func<string, string>? TextIdentityAlt;
        public static Func<EcsManifest.S3Endpoint, bool>? IsS3EndpointEntry;
        public static Func<JsonElement, string>? JsonToTextSecond;
        public static Func<string, bool>? IsNonEmptyTextSecond;
        public static Func<string, string>? TextIdentitySecond;
        public static Func<EcsManifest.NamespaceEntry, List<string>>? NamespaceListSelector;
        public static Func<EcsManifest.NamespaceEntry, List<string>>? NamespaceListSelectorAlt;
        public static Func<EcsManifest.NamespaceEntry, bool>? HasListFilter;
        public static Func<EcsManifest.NamespaceEntry, bool>? HasListFilterAlt;
        public static Func<EcsManifest.NamespaceEntry, double?>? NamespaceDoubleSelector;
        public static Func<EcsManifest.NamespaceEntry, double?>? NamespaceDoubleSelectorAlt;
        public static Func<double?, bool>? HasDoubleValue;
        public static Func<EcsManifest.PerformanceDatabase, bool>? HasDatabaseFilter;
        public static Func<EcsManifest.PerformanceDatabase, int>? DatabaseIndexSelectorAlt;
        public static Func<EcsManifest.PerformanceDatabase, int>? DatabaseIndexSelectorSecond;
        public static Func<EcsManifest.PerformanceDatabase, long>? DatabaseLongSelector;
        public static Func<string, bool>? IsNonBlankTextAlt;
        public static Func<JsonElement, bool>? IsObjectElement;
        public static Func<JsonElement, bool>? IsObjectElementAlt;
        public static Func<char, bool>? IsSeparatorChar;
        public static Func<EcsManifest.SiteEntry, string>? SiteNameSelector;
        public double? MeteredSizeGbOf(EcsManifest.NamespaceEntry n)
        {
            return n.MeteredSizeGb;
        }
        public double? MeteredObjectsAsDouble(EcsManifest.NamespaceEntry n)
        {
            return n.MeteredObjects;
        }
    }
    private sealed class ChunkMatcher
    {
        public string database = null!;
        public string day = null!;
        public DateTimeOffset start;
        public bool MatchesCoveredChunk(EcsManagement.PerformanceChunk chunk)
        {
            // Both database and day must match exactly, and string comparison here is
            // case-sensitive.
            if (chunk.Database == database && chunk.Day == day && chunk.Status != "failed")
            {
                DateTimeOffset? coveredUntil = chunk.CoveredUntil;
                if (coveredUntil.HasValue)
                {
                    DateTimeOffset position = coveredUntil.GetValueOrDefault();
                    // A chunk counts as already covered only if its status is not "failed" and it
                    // is covered through at least one full day past its start. With a midnight
                    // start, CoveredUntil must reach the next midnight or later. A null
                    // CoveredUntil never matches.
                    return position >= start.AddDays(1.0);
                }
            }
            return false;
        }
        public bool MatchesDatabaseName(EcsManifest.PerformanceDatabase entry)
        {
            return entry.Name == database;
        }
    }
    private sealed class RequestLogWriter
    {
        public string folder = null!;
        public EcsRequestLog requestLog = null!;
        public Task PrepareAndWriteLogAsync()
        {
            // The folder is created first so the write has a place to go. The write ignores
            // cancellation, so the request log is still saved when the run is cancelled.
            Directory.CreateDirectory(folder);
            return requestLog.WriteAsync(folder, CancellationToken.None);
        }
    }
    private sealed class FieldPresenceCheck
    {
        public JsonElement? body;
        public bool HasField(EcsJson.Required field)
        {
            return EcsJson.HasValue(body, field);
        }
    }
    private sealed class QueryContext
    {
        public EcsManagement Owner = null!;
        public EcsClient client = null!;
        public EcsManifest manifest = null!;
        public CancellationToken ct;
    }
    private sealed class ReadContext
    {
        public string folder = null!;
        public EcsManagement.ReadOptions options;
        public EcsManagement.QueryContext Shared = null!;
    }
    private sealed class IamQueryRunner
    {
        public string action = null!;
        public EcsManagement.ReadContext Context = null!;
        public Task<(JsonElement? Document, EcsCoverage.Row? Row)> RunIamQueryAsync()
        {
            return Context.Shared.Owner.ReadWithAsync(Context.Shared.client, "IAM " + action,
                FormattableString.Invariant($"/iam?Action={action}&MaxItems=1000"),
                Context.folder, "iam_" + action + ".xml", Context.Shared.manifest, Context.options, Context.Shared.ct);
        }
    }
    private sealed class GapFilter
    {
        public string area = null!;
        public Predicate<EcsAccessPreflight.Gap> GapPredicate = null!;
        public bool MatchesHttp400Gap(EcsAccessPreflight.Gap gap)
        {
            // A gap matches only when it belongs to this area and its reason is exactly
            // "http_400".
            return gap.Area == area && gap.Reason == "http_400";
        }
    }
    [StructLayout(LayoutKind.Auto)]
    private struct QueryFluxStateMachine : IAsyncStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder<(EcsResponse Response, EcsCoverage.Row Row)> builder;
        public EcsClient client;
        public string query;
        public TimeSpan timeout;
        public CancellationToken ct;
        public EcsManagement Owner;
        public string area;
        private Stopwatch stopwatch;
        private ConfiguredTaskAwaitable<EcsResponse>.ConfiguredTaskAwaiter pendingAwaiter;
        void IAsyncStateMachine.MoveNext()
        {
            int num = state;
            EcsManagement obj = Owner;
            (EcsResponse, EcsCoverage.Row) result;
            try
            {
                // The stopwatch starts only on the first entry, not when resuming after the await,
                // so the elapsed time covers the whole wait.
                if (num != 0)
                {
                    stopwatch = Stopwatch.StartNew();
                }
                try
                {
                    EcsResponse response;
                    ConfiguredTaskAwaitable<EcsResponse>.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        // Continuations do not return to any captured synchronization context.
                        ConfiguredTaskAwaitable<EcsResponse> awaitable = client.QueryFluxAsync(query, timeout, ct).ConfigureAwait(continueOnCapturedContext: false);
                        awaiter = awaitable.GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // State 0 marks a suspension at the query await. The awaiter is kept
                            // in a field so the resumed call can read the same result.
                            num = (state = 0);
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        // The stored awaiter is cleared once taken, so this instance no longer
                        // holds a reference to the finished query.
                        pendingAwaiter = default(ConfiguredTaskAwaitable<EcsResponse>.ConfiguredTaskAwaiter);
                        num = (state = -1);
                    }

                    response = awaiter.GetResult();
                    // A call counts as collected only when it succeeds and its body parses to a
                    // JSON object. An empty body, an array or unparsable text on a 2xx response is
                    // not enough.
                    bool flag = response.IsSuccess && EcsJson.Parse(response.Body) is JsonElement { ValueKind: JsonValueKind.Object };
                    string text = EcsCoverage.Classify(response, flag);
                    obj.bbs.LogDebug("Dell ECS: {Area} query: HTTP {Status} in {Milliseconds} ms, {Bytes} bytes; {Classification}", area, (int)response.Status, stopwatch.ElapsedMilliseconds, response.Bytes, text);
                    EcsResponse item;
                    // A 2xx response whose body is not an object is handed back as 422
                    // Unprocessable Entity, so callers that check IsSuccess treat it as a failure.
                    // The coverage row still records the status the server actually sent.
                    if (!flag && response.IsSuccess)
                    {
                        item = response with
                        {
                            Status = HttpStatusCode.UnprocessableEntity
                        };
                    }
                    else
                    {
                        item = response;
                    }

                    // The trimmed error body is attached only when the classification is not
                    // "collected". Successful rows carry no body text.
                    result = (Response: item, Row: new EcsCoverage.Row(area, "POST", "/flux/api/external/v2/query", null, text, (int?)response.Status, response.Attempts, stopwatch.ElapsedMilliseconds, response.Bytes, 1, (text == "collected") ? null : EcsJson.TrimmedErrorBody(response.Body), obj._site));
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
                {
                    obj.bbs.LogDebug("Dell ECS: {Area} query got no answer after {Milliseconds} ms: {ErrorType}", area, stopwatch.ElapsedMilliseconds, ex.GetType().Name);
                    // With no response there is no status or size to record. Attempts are recorded
                    // as 0 when the server stopped answering and 3 otherwise, and bytes as 0.
                    result = (Response: null, Row: new EcsCoverage.Row(area, "POST", "/flux/api/external/v2/query", null, EcsCoverage.Classify(ex), null, (ex is EcsStoppedAnsweringException) ? 0 : 3, stopwatch.ElapsedMilliseconds, 0L, 1, null, obj._site));
                }
            }
            catch (Exception exception)
            {
                // State -2 marks the machine as finished, whether it ended in an exception or a
                // result.
                state = -2;
                stopwatch = null;
                builder.SetException(exception);
                return;
            }

            state = -2;
            stopwatch = null;
            builder.SetResult(result);
        }
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }
    [StructLayout(LayoutKind.Auto)]
    private partial struct PerformanceChunkStateMachine : IAsyncStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder<(PerformanceChunk Chunk, EcsCoverage.Row Row)> builder;
        public string database;
        public DateTimeOffset start;
        public EcsManagement Owner;
        public IReadOnlyList<PerformanceChunk> checkpoint;
        public DateTimeOffset now;
        public EcsClient client;
        public CancellationToken ct;
        private ChunkMatcher matcher;
        public string dbFolder;
        public EcsManifest manifest;
        private DateTimeOffset timestamp;
        private EcsResponse response;
        private EcsCoverage.Row row;
        private ConfiguredTaskAwaitable<(EcsResponse Response, EcsCoverage.Row Row)>.ConfiguredTaskAwaiter queryAwaiter;
        private ConfiguredTaskAwaitable<(long Bytes, IReadOnlyCollection<string> Serials, bool Verified)>.ConfiguredTaskAwaiter volumeAwaiter;
    }
}
