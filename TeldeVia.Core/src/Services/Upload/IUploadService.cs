namespace TeldeVia.Core.Services.Upload;

using TeldeVia.Core.Models.Upload;

/// <summary>
/// Defines a method for uploading files or folders.
/// </summary>
public interface IUploadService
{
    /// <summary>
    /// Uploads a single file or folder asynchronously.
    /// </summary>
    /// <param name="sourcePath">The source path of the file or folder.</param>
    /// <param name="customerName">The display name of the customer for upload routing.</param>
    /// <param name="licenseKey">The license key.</param>
    /// <param name="tenantId">The tenant ID.</param>
    /// <param name="isLocal">Indicates whether the upload is local.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    Task<UploadResult> UploadAsync(
        string sourcePath,
        string customerName,
        string licenseKey,
        string tenantId,
        bool isLocal,
        IProgress<UploadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads multiple files or folders asynchronously.
    /// </summary>
    /// <param name="sourcePaths">List of source paths.</param>
    /// <param name="customerName">The display name of the customer for upload routing.</param>
    /// <param name="licenseKey">The license key.</param>
    /// <param name="tenantId">The tenant ID.</param>
    /// <param name="isLocal">Indicates whether the upload is local.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    Task<List<UploadResult>> UploadMultipleAsync(
        List<string> sourcePaths,
        string customerName,
        string licenseKey,
        string tenantId,
        bool isLocal,
        IProgress<MultiUploadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates a blob name based on the source path.
    /// </summary>
    /// <param name="customerName">The display name of the customer for metadata.</param>
    /// <param name="licenseKey">The license key for metadata.</param>
    /// <param name="folderPath">The source folder path.</param>
    Task<string> GenerateBlobNameAsync(
        string customerName,
        string licenseKey,
        string folderPath);
}
