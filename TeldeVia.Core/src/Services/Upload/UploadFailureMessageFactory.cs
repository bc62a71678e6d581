/*
 * Turns an UploadFailureKind and a local-save flag into user-facing text. The switch arms are
 * tried top-down: InvalidPayload gives the same text either way, and any other kind on a local
 * save becomes either a cancel notice or a generic save failure. The remaining kinds each get
 * their own upload text, and unmatched kinds such as Unexpected get a generic fallback. Most
 * upload texts suggest saving locally and later uploading the file at UploadWebsiteUrl.
 */
using TeldeVia.Core.Models.Upload;

namespace TeldeVia.Core.Services.Upload
{
    internal static class UploadFailureMessageFactory
    {
        internal static string UploadWebsiteUrl => "https://uploads.example/upload";

        internal const string InvalidPayloadMessage =
            "This VMware collection contains no usable inventory or performance XML, so it cannot be " +
            "packaged. Retrying will not help. Retain the source collection and recover its XML files " +
            "before delivery.";

        /// <summary>
        /// The message shown for <see cref="UploadFailureKind.TransferOutcomeUnknown"/>.
        /// </summary>
        private const string TransferOutcomeUnknownMessage =
            "The upload could not be confirmed after all data was sent, so it may " +
            "have completed and needs to be verified. Do not upload this scan " +
            "again until Northwind Labs confirms whether it arrived. The scan has been " +
            "kept on this computer. The scan is marked \"Upload not confirmed\" and is left out of " +
            "Upload and Save locally. If you are asked to send it again, right-click " +
            "the scan and choose Upload again.";

        /// <summary>
        /// Example: (RemotePathFailure, local: true) returns "Unable to save the file locally.
        /// Please try again." because the `_ when local` arm comes before the kind-specific arms,
        /// while (CanceledByUser, true) returns "Save was canceled."
        /// </summary>
        public static string CreateFailureMessage(UploadFailureKind failureKind, bool local) =>
            failureKind switch
            {
                UploadFailureKind.InvalidPayload => InvalidPayloadMessage,
                _ when local => failureKind == UploadFailureKind.CanceledByUser
                    ? "Save was canceled."
                    : "Unable to save the file locally. Please try again.",
                UploadFailureKind.CanceledByUser => "Upload was canceled.",
                UploadFailureKind.LicenseRejected =>
                    "The upload service did not accept this license key; it may have expired or " +
                    "been replaced. Check or re-enter the license, or save locally and contact Northwind " +
                    "Labs support.",
                UploadFailureKind.CredentialUnavailable =>
                    $"Unable to obtain secure upload credentials. If this environment restricts " +
                    $"internet access, save locally and later upload the file at {UploadWebsiteUrl}.",
                UploadFailureKind.TransferOutcomeUnknown => TransferOutcomeUnknownMessage,
                UploadFailureKind.RemotePathFailure =>
                    $"The secure upload could not be completed from this computer. The scan has been kept on " +
                    $"this computer. Save locally and later upload the file at {UploadWebsiteUrl}.",
                UploadFailureKind.ServiceUnavailable =>
                    $"The secure upload service is temporarily unavailable. The scan has been kept on this " +
                    $"computer. Save locally and later upload the file at {UploadWebsiteUrl}.",
                _ =>
                    $"The upload could not be completed. If this environment cannot reach the secure upload " +
                    $"path, save locally and later upload the file at {UploadWebsiteUrl}."
            };

        /// <summary>
        /// Built outside the switch, so no UploadFailureKind maps to this text in
        /// CreateFailureMessage.
        /// </summary>
        public static string CreateNetworkConnectivityMessage() =>
            $"There is a network connectivity issue. If this environment restricts internet access, save " +
            $"locally and later upload the file at {UploadWebsiteUrl}.";
    }
}
