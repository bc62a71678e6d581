/*
 * Declares the private helper types that the NetAppCluster partial class uses while collecting.
 * One type picks the next unused numbered file for paged CIFS output and records the per-SVM
 * outcomes for that output. Records carry group outcomes, capability flags and optional
 * per-endpoint overrides. Exception types carry an HTTP status with structured error parts, an
 * error category, a server-requested delay, or an audit limit so that callers can tell failures
 * apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using TeldeVia.DataCollection.Storage.Netapp;

namespace TeldeVia.DataCollection.Storage
{
    using File = System.IO.File;
    public partial class NetAppCluster : IDisposable
    {
        private sealed class CifsPageStream(string baseFile)
        {
            public string BaseFile { get; } = baseFile;
            /// <summary>
            /// Counts every page number used, including numbers skipped because a file already
            /// existed, so it can run ahead of the number of pages actually written.
            /// </summary>
            public int Pages { get; private set; }
            /// <summary>
            /// Init-only and true unless set when the object is created.
            /// </summary>
            public bool InventoryComplete { get; init; } = true;
            public List<CifsSvmOutcome> Svms { get; } = [];

            /// <summary>
            /// Pages is incremented before each path is built, so numbering starts at 1; if pages 1
            /// and 2 already exist, the first call returns page 3's path and leaves Pages at 3.
            /// </summary>
            public string NextPagePath()
            {
                string path;
                do { path = NumberedPagePath(BaseFile, ++Pages); }
                while (File.Exists(path));
                return path;
            }
        }
        private sealed record CifsGroupOutcome(
            string? SvmUuid, string? SvmName, string? Sid, string? Name,
            string Status, int Pages = 0, string? FirstPage = null, string? Reason = null);
        private sealed record ClusterCapabilities(
            bool VolumeSnapshotsField,
            bool VolumeSnapshotsEndpoint,
            bool VolumeCapacityAnalytics,
            bool FilesAnalytics);

        private class ApiResponse<T>
        {
            public List<T>? Records { get; set; }
        }
        /// <summary>
        /// Every member defaults to null, so a caller sets only the values it needs.
        /// </summary>
        private sealed record EndpointOverrides(
            TimeSpan? PerPageTimeout = null,
            int? MaxRecords = null,
            int? ReturnTimeout = null,
            string? Fields = null);

        /// <summary>
        /// Keeps the status code and each error part apart from the message text, so a handler can
        /// inspect them without parsing the message.
        /// </summary>
        private sealed class BenignApiException : Exception
        {
            public HttpStatusCode StatusCode { get; }
            public string? Category { get; }
            public string? ErrorCode { get; }
            public string? ErrorTarget { get; }
            public string? ErrorMessage { get; }
            public BenignApiException(HttpStatusCode statusCode, string message, string? category = null,
                                      string? errorCode = null, string? errorTarget = null, string? errorMessage = null)
                : base(message)
            {
                StatusCode = statusCode;
                Category = category;
                ErrorCode = errorCode;
                ErrorTarget = errorTarget;
                ErrorMessage = errorMessage;
            }
        }
        private sealed class NetAppCategorizedException : Exception
        {
            public NetAppErrorCategory Category { get; }
            public NetAppCategorizedException(NetAppErrorCategory category, string message) : base(message) => Category = category;
            public NetAppCategorizedException(NetAppErrorCategory category, string message, Exception innerException)
                : base(message, innerException) => Category = category;
        }
        private sealed class ThrottleException : Exception
        {
            /// <summary>
            /// Null when no delay came with the request; the exception message is the same either
            /// way.
            /// </summary>
            public TimeSpan? Delay { get; }
            public ThrottleException(TimeSpan? delay) : base("Server requested throttling via Retry-After.") => Delay = delay;
        }

        private sealed class AggSample
        {
            public long iops_read, iops_write, iops_other, iops_total;
            public long tp_read, tp_write, tp_other, tp_total;
            public double lat_read_ws, lat_write_ws, lat_other_ws, lat_total_ws;
            public string? Duration;
        }

        /// <summary>
        /// A mutable class rather than a record, so every holder of one instance sees the same
        /// remaining byte count.
        /// </summary>
        private sealed class AuditBudget
        {
            public AuditBudget(long remainingBytes) => RemainingBytes = remainingBytes;
            public long RemainingBytes { get; set; }
        }
        /// <summary>
        /// Derives from IOException, so any handler that catches IOException also catches this.
        /// </summary>
        private sealed class NetAppAuditLimitException : IOException { }

        /// <summary>
        /// Unlike the other nested types it is internal, and it always wraps the exception that
        /// caused it.
        /// </summary>
        internal sealed class NetAppCollectionStorageException(string message, Exception inner)
            : IOException(message, inner);
    }
}
