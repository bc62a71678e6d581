/*
 * Walks a paged REST collection, saving each page to its own file and following the next link
 * until the response has none. Audit-message URLs go to a separate bounded writer instead. A
 * benign failure on the first page is reported through a callback as an unavailable endpoint.
 * Later failures keep the count of parsed pages, record the collection as incomplete and return
 * false, while cancellation propagates. The partial class also declares two enums and plain
 * classes shaped like a records payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Models;
using TeldeVia.Core.Networking;

namespace TeldeVia.DataCollection.Storage
{
    public partial class NetAppCluster : IDisposable
    {
        internal enum VolumeSnapshotsFetchMode
        {
            None,
            LegacyField,
            Endpoint
        }

        public enum EndpointType
        {
            Volumes,
            Aggregates,
            Luns
        }

        private async Task<bool> CollectRestPagesAsync(
            HttpClient client,
            string baseApiUrl,
            string baseFilePath,
            ScanConfig? scanConfig = null,
            TimeSpan? perPageTimeout = null,
            int? maxRecordsOverride = null,
            int? returnTimeoutOverride = null,
            int? maxAttemptsOverride = null,
            Action<string, bool>? onUnavailable = null)
        {
            // Audit messages have their own bounded writer
            if (IsAuditMessagesUrl(baseApiUrl))
            {
                // This call sits outside the try below, so its exceptions propagate rather than
                // being recorded as incomplete pagination.
                await this.CollectAuditLogHistoryAsync(client, scanConfig, baseApiUrl, baseFilePath,
                    perPageTimeout ?? NormalTimeout, AuditHistoryMaxBytes).ConfigureAwait(false);
                return true;
            }

            // Paging parameters go only on the first URL; every later URL is the response's next
            // link as returned.
            string? nextUrl = RestPaging.AppendPagingParams(
                baseApiUrl,
                maxRecordsOverride ?? MaxRecordsPerPage,
                NormalizeReturnTimeoutSeconds(returnTimeoutOverride ?? ReturnTimeoutSeconds));
            // Ordinal set of requested URLs; a next link that repeats one ends the loop with an
            // error instead of cycling forever.
            var visitedUrls = new HashSet<string>(StringComparer.Ordinal);
            int pageCount = 0;

            try
            {
                while (!string.IsNullOrEmpty(nextUrl))
                {
                    BenignApiException? benign = null;
                    this._scanCancellation.ThrowIfCancellationRequested();

                    if (!visitedUrls.Add(nextUrl))
                    {
                        throw new InvalidDataException("Repeated REST continuation link.");
                    }

                    int pageNumber = pageCount + 1;
                    // Page 1 keeps the base path; later pages get a numbered suffix in the same
                    // directory, e.g. base "volumes.json" gives "volumes_2.json" for page 2.
                    string pageFilePath = pageNumber == 1
                        ? baseFilePath
                        : Path.Combine(Path.GetDirectoryName(baseFilePath),
                            $"{Path.GetFileNameWithoutExtension(baseFilePath)}_{pageNumber}{Path.GetExtension(baseFilePath)}");

                    // The callback stores a benign exception in the local, which is reset on each
                    // loop pass so one page's failure does not leak into the next.
                    string? json = await this.MakeApiCallWithRetryCoreAsync(
                        client, nextUrl, pageFilePath, scanConfig, "GET", null, false, false,
                        maxAttemptsOverride ?? 3, perPageTimeout ?? NormalTimeout, false, true, null,
                        ex => benign = ex, null);

                    // Only a benign failure on the very first page counts as the endpoint being
                    // unavailable; the callback gets its category and whether it was a not-found
                    // response.
                    if (json == null && pageCount == 0 && benign != null)
                    {
                        onUnavailable?.Invoke(benign.Category, IsApiNotFoundResponse(benign.StatusCode, benign.ErrorMessage));
                        return true;
                    }

                    // A null body after the first page, or with no benign cause, is treated as a
                    // broken continuation.
                    if (json == null)
                    {
                        throw new InvalidDataException("REST continuation returned no data.");
                    }

                    using (var document = JsonDocument.Parse(json))
                    {
                        if (document.RootElement.ValueKind != JsonValueKind.Object)
                        {
                            throw new InvalidDataException("REST pagination returned a non-object response.");
                        }

                        // The count grows only after the body parses as a JSON object, so the
                        // catch reports pages that completed.
                        pageCount++;
                        // A missing next link ends the loop; a present one is made absolute before
                        // the next request.
                        nextUrl = RestPaging.TryGetNextHref(document.RootElement, out var nextHref)
                            ? this.ToAbsoluteNextUrl(nextHref, scanConfig)
                            : null;
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not recorded as incomplete pagination.
                throw;
            }
            catch (Exception ex)
            {
                // Keep the pages already written and mark the collection as incomplete
                await this.RecordIncompletePaginationAsync(baseFilePath, pageCount, baseApiUrl, ex.Message);
                this._logger.LogWarning(ex, "Incomplete REST pagination; retained {Pages} pages for {Endpoint}", pageCount, baseApiUrl);
                return false;
            }
        }

    /// <summary>
    /// Deserialization shape for a payload whose records carry a uuid, name, serial number and a
    /// three-part version.
    /// </summary>
    public class Root
    {
        public Record[] records { get; set; }
    }

    public class Record
    {
        public string uuid { get; set; }
        public string name { get; set; }
        public string serial_number { get; set; }
        public Version version { get; set; }
    }

    public class Version
    {
        public int generation { get; set; }
        public int major { get; set; }
        public int minor { get; set; }
    }
    }
}
