using System;

namespace TeldeVia.Core.Models.Upload
{
    public class UploadResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? BlobName { get; set; }       // Name of the uploaded blob
        public Exception? Error { get; set; }       // Exception details (if any)
        /// <summary>
        /// Tells callers which kind of failure happened, so they can decide whether to retry.
        /// </summary>
        public UploadFailureKind FailureKind { get; set; }   // Source category for retry decisions
    }
}
