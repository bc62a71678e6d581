/*
 * Holds the shared timeouts and transfer settings for Azure Blob uploads. ApplySdkOptions turns
 * off the SDK's own retries and sets each request's network timeout to the ten-minute total.
 */
using Azure.Core;
using Azure.Storage;
using Azure.Storage.Blobs;

namespace TeldeVia.Core.Services.Upload
{
    internal static class BlobUploadPolicy
    {
        internal static readonly TimeSpan AttemptTimeout = TimeSpan.FromMinutes(2);
        internal static readonly TimeSpan TotalRequestTimeout = TimeSpan.FromMinutes(10);
        internal static readonly TimeSpan CircuitBreakerSamplingDuration = TimeSpan.FromMinutes(5);
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes. Using it as both the initial and the maximum transfer
        /// size sends a blob up to this size in one request and splits larger blobs into blocks of
        /// this size, up to eight at once.
        /// </summary>
        internal const int TransferSizeBytes = 8 * 1024 * 1024;
        internal const int MaximumConcurrency = 8;

        internal static void ApplySdkOptions(BlobClientOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            options.Retry.MaxRetries = 0;
            options.Retry.NetworkTimeout = TotalRequestTimeout;
        }

        internal static StorageTransferOptions CreateTransferOptions() => new()
        {
            InitialTransferSize = TransferSizeBytes,
            MaximumTransferSize = TransferSizeBytes,
            MaximumConcurrency = MaximumConcurrency
        };
    }
}
