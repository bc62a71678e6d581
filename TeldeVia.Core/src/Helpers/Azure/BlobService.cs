/*
 * Packages a local folder for delivery. The folder is zipped into a temporary directory, and that
 * zip is encrypted with a fresh AES key that is itself encrypted by an embedded RSA public key.
 * The result is then either copied to a path the user picks or uploaded to Azure Blob Storage
 * through a SAS URI. UploadEncryptedZipAsync runs the three phases in order and maps each phase's
 * own 0–100 progress onto 0–33, 33–66 and 66–100 of a single UploadProgress. After a successful
 * delivery a copy is kept in the Uploaded folder, and the temporary directory is removed in a
 * finally block. For cloud uploads, a CloudTransferTracker fed by both the SDK progress handler
 * and a pipeline policy decides whether a failure leaves the blob's outcome unknown.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Azure.Core;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Core.Pipeline;
using TeldeVia.Core.Helpers;
using TeldeVia.Core.Models.Upload;
using TeldeVia.Core.Services.Contracts;
using TeldeVia.Core.Services.Upload;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Helpers.Keygen;

namespace TeldeVia.Core.Helpers.Azure;

public class BlobService
{
  // 8 MB buffer for optimal I/O throughput
  private const int BUFFER_SIZE = 8 * 1024 * 1024;
  /// <summary>
  /// These are the entry names inside the final archive: the encrypted source zip, the
  /// RSA-encrypted AES key, the AES IV and the UTF-8 tenant ID.
  /// </summary>
  private const string DATA_FILE = "data.zip";
  private const string KEY_FILE = "wool.key";
  private const string IV_FILE = "wool.bin";
  private const string TENANT_FILE = "tenant.txt";
  private readonly ILogger<BlobService> _logger;
  private readonly IFileDialogService _fileDialogService;
  private readonly IHttpClientFactory _httpClientFactory;
  /// <summary>
  /// A single transport built from the named HttpClient, shared by every BlobClient that this
  /// instance configures through CreateClientOptions.
  /// </summary>
  private readonly HttpPipelineTransport _transport;
  private readonly string _uploadedPath;

  /// <summary>
  /// The folder where delivered packages are retained. It defaults to
  /// ApplicationPaths.UploadedPath, and an object initializer can replace it through the init
  /// accessor.
  /// </summary>
  internal string UploadedPath
  {
    get => _uploadedPath;
    init => _uploadedPath = value;
  }

  public BlobService(
    ILogger<BlobService> logger,
    IHttpClientFactory httpClientFactory,
    IFileDialogService? fileDialogService = null)
  {
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    // A missing dialog service is replaced by NullFileDialogService, so SaveLocallyAsync can call
    // it without a null check.
    _fileDialogService = fileDialogService ?? new NullFileDialogService();
    _uploadedPath = ApplicationPaths.UploadedPath;
    // The client name selects the factory's configuration for this HttpClient, and wrapping it in
    // HttpClientTransport makes the Blob SDK send its requests through it.
    var httpClient = _httpClientFactory.CreateClient("BlobUploadDataPlane");
    _transport = new HttpClientTransport(httpClient);
  }

  internal BlobClientOptions CreateClientOptions(CloudTransferTracker? transfer)
  {
    // Pins the Blob REST service version instead of taking the SDK default.
    BlobClientOptions clientOptions = new(BlobClientOptions.ServiceVersion.V2025_11_05)
    {
      Transport = _transport,
    };

    // Shared SDK settings are applied before the tracking policy is added.
    BlobUploadPolicy.ApplySdkOptions(clientOptions);

    if (transfer is not null)
    {
      // PerRetry places the policy inside the retry loop, so every attempt of a completing request
      // is observed, not only the first.
      clientOptions.AddPolicy(new CompletingRequestPolicy(transfer), HttpPipelinePosition.PerRetry);
    }

    return clientOptions;
  }

  /// <summary>
  /// Uploads an encrypted and compressed zip file built from a folder structure.
  /// </summary>
  /// <param name="blobName">Name of the resulting blob.</param>
  /// <param name="folderPath">Path to the folder to be compressed.</param>
  /// <param name="sasToken">SAS token with upload/write permission to Azure Blob Storage.</param>
  /// <param name="progress">Percent of overall progress.</param>
  /// <param name="cancellationToken">Cancellation token for operation cancellation.</param>
  public virtual async Task<UploadResult> UploadEncryptedZipAsync(
    string blobName,
    string folderPath,
    string tenantID,
    bool local,
    string sasToken,
    string? licenseKey,
    IProgress<UploadProgress>? progress,
    CancellationToken cancellationToken)
  {
    // Initialize progress tracking
    var uploadProgress = new UploadProgress
    {
      CurrentFile = Path.GetFileName(folderPath),
      Phase = UploadPhase.Initializing,
      Progress = 0
    };

    // Stays empty until the temp directory is created, so the finally block skips cleanup when a
    // failure happens before that point.
    var tempDir = string.Empty;

    // Used at phase boundaries. It checks for cancellation before reporting, so a cancelled upload
    // stops at the next boundary.
    void UpdateOverallProgress(UploadPhase phase, double percent, string operation = "")
    {
      cancellationToken.ThrowIfCancellationRequested();
      UpdateProgressState(phase, percent, operation);
    }

    // Reports without a cancellation check. The phase callbacks use this one because they run as
    // Progress<double> callbacks, where a thrown exception would not reach this method. The same
    // UploadProgress instance is mutated and re-reported on every call.
    void UpdateProgressState(UploadPhase phase, double percent, string operation)
    {
      uploadProgress.Phase = phase;
      uploadProgress.Progress = percent;
      uploadProgress.CurrentOperation = operation;
      progress?.Report(uploadProgress);
    }

    try
    {
      UpdateOverallProgress(UploadPhase.Initializing, 0, "Preparing upload...");

      // Validate SAS token format (basic check)
      if (!local && !this.ValidateSasToken(sasToken))
      {
        // Local saves need no SAS URI, so the check runs only for cloud uploads. An unusable token
        // returns a CredentialUnavailable result rather than throwing.
        return CreateFailureResult(
          local,
          UploadFailureKind.CredentialUnavailable,
          message: UploadFailureMessageFactory.CreateFailureMessage(
            UploadFailureKind.CredentialUnavailable,
            local));
      }

      if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
      {
        this._logger.LogError("Invalid folder path: {FolderPath}", folderPath);
        // A missing source folder becomes an Unexpected failure result, not an exception.
        return CreateFailureResult(local, UploadFailureKind.Unexpected, message: "Source directory does not exist.");
      }

      // Create unique temp directory for this operation
      tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      // A GUID-named folder under the system temp path keeps concurrent uploads from sharing
      // source.zip and final.zip.
      Directory.CreateDirectory(tempDir);

      var tempZipPath = Path.Combine(tempDir, "source.zip");
      var finalZipPath = Path.Combine(tempDir, "final.zip");

      // Exceptions from the phases are logged here and rethrown. Only failures that
      // ExecuteFinalFileOperationAsync handles come back as failure results.
      try
      {
        // Create source zip (0% - 33% of total progress)
        await this.CreateSourceZipAsync(
          folderPath,
          tempZipPath,
          new Progress<double>(p => UpdateProgressState(UploadPhase.Processing, p * 0.33, "Creating archive...")),
          cancellationToken);

        // Cancellation is re-checked between phases, so a request made during one phase stops the
        // next from starting.
        cancellationToken.ThrowIfCancellationRequested();

        // Create encrypted zip (33% - 66% of total progress)
        await this.CreateEncryptedZipAsync(
          tempZipPath,
          finalZipPath,
          tenantID,
          new Progress<double>(p => UpdateProgressState(UploadPhase.Processing, 33 + (p * 0.33), "Encrypting data...")),
          cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        // Handle final file (66% - 100% of total progress)
        var transferOperation = local ? "Saving locally..." : "Uploading to secure storage...";
        // This explicit 66% report also checks cancellation before the transfer begins. The
        // transfer callback then maps its own 0–100 onto 66–100; for example, 50% becomes 66 + 17
        // = 83.
        UpdateOverallProgress(UploadPhase.Processing, 66, transferOperation);
        var result = await this.HandleFinalFileAsync(
          finalZipPath,
          blobName,
          local,
          sasToken,
          new Progress<double>(p => UpdateProgressState(UploadPhase.Processing, 66 + (p * 0.34), transferOperation)),
          cancellationToken,
          licenseKey);

        // Only a successful result moves to Completing at 100. A failure result is returned with
        // progress left where the failing phase stopped.
        if (result.Success)
        {
          UpdateProgressState(UploadPhase.Completing, 100, "Finalizing...");
        }
        return result;
      }
      catch (OperationCanceledException)
      {
        // Cancellation is logged at information level and rethrown, so the caller sees the
        // cancellation itself rather than a failure result.
        this._logger.LogInformation("Operation was cancelled by user");
        throw;
      }
      catch (Exception ex)
      {
        this._logger.LogError(ex, "Blob upload operation failed");
        throw; // Re-throw to be handled by caller
      }
    }
    finally
    {
      // Clean up temp directory
      await this.CleanupTempDirectoryAsync(tempDir);
    }
  }
  /// <summary>
  /// Only checks that the token parses as an absolute URI, because new Uri throws
  /// UriFormatException for relative or malformed strings. Signature and permissions are checked by
  /// the service only when the upload is sent.
  /// </summary>
  private bool ValidateSasToken(string sasToken)
  {
    if (string.IsNullOrEmpty(sasToken))
    {
      this._logger.LogWarning("SAS token is null or empty for non-local upload attempt");
      return false;
    }

    try
    {
      // Basic validation
      _ = new Uri(sasToken);
      return true;
    }
    catch (UriFormatException ex)
    {
      this._logger.LogWarning("Invalid SAS token URL format provided: " + ex.Message);
      return false;
    }
  }
  /// <summary>
  /// Writes every file under sourcePath into a new zip at zipPath, with entry names that start with
  /// the source folder's own name (see GetRelativePath). Progress is bytes read so far over the
  /// total size of all files, in percent.
  /// </summary>
  internal async Task CreateSourceZipAsync(
    string sourcePath,
    string zipPath,
    IProgress<double>? progress,
    CancellationToken cancellationToken)
  {
    // Fail fast on corrupt VMware exports before streaming them through the zip phase.
    try
    {
      // Only an InvalidDataException from the guard is logged, with a packaging stage and code. It
      // is rethrown, so the upload fails before any archive is written.
      VmwarePayloadGuard.ValidateIfVmware(sourcePath);
    }
    catch (InvalidDataException vmwarePayloadException)
    {
      _logger.LogError(
        vmwarePayloadException,
        "VMware scan_payload_validation_failed Stage={Stage} Code={Code}",
        "Packaging",
        "vmware_payload_missing");
      throw;
    }

    this._logger.LogInformation("Creating source zip from " + sourcePath);

    // The list is materialized once, so the total size and the copy loop see the same set of
    // files.
    var files = Directory
      .EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
      .Select(f => new FileInfo(f))
      .OrderByDescending(f => f.Length)  // Process largest files first for better progress reporting
      .ToList();

    var totalBytes = files.Sum(f => f.Length);
    var processedBytes = 0L;
    var lastReportedProgress = 0.0;

    // The archive is created with leaveOpen set to true. Its dispose then writes the central
    // directory while the outer using still owns and later closes the file stream.
    using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, BUFFER_SIZE))
    using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create, true))
    {
      foreach (var file in files)
      {
        cancellationToken.ThrowIfCancellationRequested();

        var relativePath = GetRelativePath(sourcePath, file.FullName);
        // The source zip uses Optimal compression; the encryption phase later stores this zip
        // without compressing it again.
        var entry = zipArchive.CreateEntry(relativePath, CompressionLevel.Optimal);

        using (var entryStream = entry.Open())
        using (var sourceStream = new FileStream(
          file.FullName,
          FileMode.Open,
          FileAccess.Read,
          FileShare.Read,
          BUFFER_SIZE,
          FileOptions.SequentialScan))  // Optimization for sequential reads
        {
          var buffer = new byte[BUFFER_SIZE];
          int bytesRead;

          // Each file is streamed in 8 MB chunks, so no file is loaded into memory whole.
          while ((bytesRead = await sourceStream.ReadAsync(buffer, cancellationToken)) > 0)
          {
            cancellationToken.ThrowIfCancellationRequested();
            await entryStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);

            processedBytes += bytesRead;

            // Report progress only every 5% to reduce UI updates
            var currentProgress = (double)processedBytes / totalBytes * 100;
            if (currentProgress - lastReportedProgress >= 5.0 || currentProgress >= 100)
            {
              progress?.Report(currentProgress);
              lastReportedProgress = currentProgress;
              this._logger.LogInformation($"Zip creation progress: {currentProgress:F1}%");
            }
          }
        }
      }  // zipArchive dispose flushes the central directory to fileStream
    }    // fileStream dispose closes the handle
    // This final 100% covers a folder with no files or only empty files, where the loop never
    // reports.
    progress?.Report(100);
  }

  /// <summary>
  /// Entry names keep the source folder itself. For base C:\data\scan and file
  /// C:\data\scan\a\b.txt, the parent is C:\data and the result is scan/a/b.txt. The trailing
  /// separator is trimmed first, so a base ending in a separator still resolves to its real parent.
  /// A base with no parent throws.
  /// </summary>
  private string GetRelativePath(string basePath, string fullPath)
  {
    var parentBasePath = Path.GetDirectoryName(basePath.TrimEnd(Path.DirectorySeparatorChar));
    if (string.IsNullOrEmpty(parentBasePath))
    {
      throw new ArgumentException("Unable to get parent directory for base path: " + basePath);
    }
    fullPath = Path.GetFullPath(fullPath);
    parentBasePath = Path.GetFullPath(parentBasePath);

    // The prefix test ignores case. The +1 skips the separator after the parent path, and
    // separators are turned into '/' for the zip entry name.
    if (fullPath.StartsWith(parentBasePath, StringComparison.OrdinalIgnoreCase))
    {
      return fullPath.Substring(parentBasePath.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
    }

    throw new ArgumentException($"File path '{fullPath}' is not within parent base path '{parentBasePath}'");
  }
  /// <summary>
  /// Builds the deliverable. Aes.Create supplies a random key and IV for AES-CBC with PKCS7
  /// padding, and the key is encrypted with the embedded RSA public key using PKCS#1 v1.5 padding,
  /// so recovering it needs the matching private key.
  /// </summary>
  private async Task CreateEncryptedZipAsync(
    string sourceZipPath,
    string finalZipPath,
    string tenantID,
    IProgress<double>? progress,
    CancellationToken cancellationToken)
  {
    this._logger.LogInformation("Creating encrypted zip archive");
    const string publicKeyPem =
      """
      -----BEGIN PUBLIC KEY-----
      MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAsc3x+1rm/KzgDppPrO0hqR3Df8aPvfSi4+IH1iCpppVH1CoVdXlRJRUZ9gbsHXy74IorU61lAvtpL/xQz6SPMP2/kIvityXL5VvpJh4rWLThEoLlwXaNGCgrwHG8w83bOh2TqBnJXtin8bg5m54DKdzBXF/cBDKKJMtCQcUedVWb+MVx8dOjvf/G5E3SwbI/v2FV97MOzUuEPCZEi26wyTAdIf/w1kz+ZwQgu91ydcV5WR+0MUJZeLmgr5skB/adPmx+o4FbDhlkFegHTXU7ZBarmeZIDUNppWGl7TXvwCWt6uFzAHDhrUxx9pYrViPRjWlrf9C/Vj3CSBmmDDQxezI0/xvHtCU5CklE+HF0EwiNURAT8ABCvI0Zrqk50yZsJfxwteiIteD1Sc6cqhn3evJMrxWYh3W7Y37cFNeN9XNmba/kbqBNH5MqAfksgblAG2Ms8gfP/exWGkBj6W1g3wPzIy+v+1AZGkVhr5ieYDLcWfne8URN+kVEKfmObc3YlFa9fuWq9cKExqpEw+5ToIgRX0jvahftTTsgqWzCNJ7JNi1YJFv3yiaJa+PeDDNquQ/ZK37skOVD7M/o7fJPM1o6XA099ItRwV53I6hO0GiTNEaWh7CfjkE9vk4JsE3qtz9k6kWger95fJW3xgMbBhJWHxzgjbyfzWdKkuNbgFECAwEAAQ==
      -----END PUBLIC KEY-----
      """;
    using var aes = Aes.Create();
    aes.Mode = CipherMode.CBC;
    aes.Padding = PaddingMode.PKCS7;

    using var rsa = EncryptionUtility.ImportRsaPublicKey(publicKeyPem);
    cancellationToken.ThrowIfCancellationRequested();

    var encryptedAESKeyWithRSA = rsa.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1);

    using (var finalZipStream = new FileStream(
      finalZipPath,
      FileMode.Create,
      FileAccess.ReadWrite,
      FileShare.None,
      BUFFER_SIZE,
      FileOptions.WriteThrough))  // Using WriteThrough for better reliability with large files
    using (var finalArchive = new ZipArchive(finalZipStream, ZipArchiveMode.Create, true))
    {
      cancellationToken.ThrowIfCancellationRequested();

      // Create the encrypted data file entry
      var dataEntry = finalArchive.CreateEntry(DATA_FILE, CompressionLevel.NoCompression);
      // In create mode, ZipArchive allows one open entry at a time, so this entry and its
      // CryptoStream are disposed before the metadata entries are added. Setting leaveOpen on the
      // CryptoStream lets the outer using close the entry stream after the last block is written.
      using (var entryStream = new BufferedStream(dataEntry.Open(), BUFFER_SIZE))
      using (var cryptoStream = new CryptoStream(entryStream, aes.CreateEncryptor(), CryptoStreamMode.Write, leaveOpen: true))
      {
        await this.EncryptDataWithProgressAsync(sourceZipPath, cryptoStream, progress, cancellationToken);
      }

      // Add metadata entries
      this.AddEntryToArchive(finalArchive, KEY_FILE, encryptedAESKeyWithRSA);
      this.AddEntryToArchive(finalArchive, IV_FILE, aes.IV);
      this.AddEntryToArchive(finalArchive, TENANT_FILE, Encoding.UTF8.GetBytes(tenantID));
    }
  }
  /// <summary>
  /// Streams the source zip into the caller's CryptoStream in 8 MB chunks and throttles reports to
  /// steps of at least 5 points, as the zip phase does.
  /// </summary>
  private async Task EncryptDataWithProgressAsync(
    string sourceZipPath,
    CryptoStream cryptoStream,
    IProgress<double>? progress,
    CancellationToken cancellationToken)
  {
    using var sourceStream = new FileStream(
      sourceZipPath,
      FileMode.Open,
      FileAccess.Read,
      FileShare.Read,
      BUFFER_SIZE,
      FileOptions.SequentialScan);

    var buffer = new byte[BUFFER_SIZE];
    var totalBytes = new FileInfo(sourceZipPath).Length;

    // An empty source file yields 100% by definition; reading it back must not invent progress.
    if (totalBytes == 0)
    {
      progress?.Report(100);
      return;
    }

    var processedBytes = 0L;
    var lastReportedProgress = 0.0;
    int bytesRead;

    while ((bytesRead = await sourceStream.ReadAsync(buffer, cancellationToken)) > 0)
    {
      cancellationToken.ThrowIfCancellationRequested();
      await cryptoStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);

      processedBytes += bytesRead;

      // Report progress only every 5% to reduce UI updates
      var currentProgress = (double)processedBytes / totalBytes * 100;
      if (currentProgress - lastReportedProgress >= 5.0 || currentProgress >= 100)
      {
        progress?.Report(currentProgress);
        lastReportedProgress = currentProgress;
        this._logger.LogInformation($"Encryption progress: {currentProgress:F1}%");
      }
    }
    // Writes the last PKCS7-padded block now, so the ciphertext is complete before the caller
    // disposes the stream. PKCS7 always adds 1 to 16 bytes; for example, a 100-byte source becomes
    // 112 bytes.
    await cryptoStream.FlushFinalBlockAsync();

    // Ensure we report completion
    if (lastReportedProgress < 100)
    {
      progress?.Report(100);
    }
  }
  /// <summary>
  /// Each metadata value becomes one uncompressed entry. Disposing its stream closes the entry, so
  /// the next one can be created.
  /// </summary>
  private void AddEntryToArchive(ZipArchive archive, string entryName, byte[] data)
  {
    using var entry = archive.CreateEntry(entryName, CompressionLevel.NoCompression).Open();
    entry.Write(data, 0, data.Length);
  }
  internal async Task<UploadResult> HandleFinalFileAsync(
    string sourcePath,
    string blobName,
    bool local,
    string sasToken,
    IProgress<double>? progress,
    CancellationToken cancellationToken,
    string? licenseKey = null)
  {
    // A fresh tracker is made per call. Only the cloud branch feeds it, so for local saves its
    // counters stay at zero.
    var transfer = new CloudTransferTracker();
    var result = await this.ExecuteFinalFileOperationAsync(
      local,
      transfer,
      () => local
        ? this.SaveLocallyAsync(sourcePath, blobName, licenseKey, progress, cancellationToken)
        : this.UploadToCloudAsync(sourcePath, sasToken, progress, transfer, cancellationToken),
      cancellationToken).ConfigureAwait(false);

    if (!result.Success)
    {
      return result;
    }
    // The retained copy is made only after a successful delivery, and it cannot change the
    // returned result.
    await this.RetainUploadedCopyAsync(sourcePath, blobName, progress).ConfigureAwait(false);

    // Fills in the name only if the operation left it null.
    result.BlobName ??= blobName;
    return result;
  }

  private async Task RetainUploadedCopyAsync(string sourcePath, string blobName, IProgress<double>? progress)
  {
    try
    {
      Directory.CreateDirectory(this._uploadedPath);
      var destinationPath = Path.Join(this._uploadedPath, GetSafeBlobFileName(blobName));
      // Uses CancellationToken.None, so a cancellation requested after the transfer succeeded does
      // not abort the copy. It reports through the same progress callback as the transfer.
      await this.CopyFileWithProgressAsync(sourcePath, destinationPath, progress, CancellationToken.None).ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      // Every failure except OutOfMemoryException is only logged, by exception type, so the
      // successful result is still returned.
      this._logger.LogWarning(
        "Delivered package was not retained in the Uploaded folder; the upload result is unchanged. ExceptionType={ExceptionType}",
        ex.GetType().FullName);
    }
  }

  /// <summary>
  /// Runs the local or cloud operation and converts the failures it recognizes into failure
  /// results, using the tracker to choose the failure kind.
  /// </summary>
  internal async Task<UploadResult> ExecuteFinalFileOperationAsync(
    bool local,
    CloudTransferTracker transfer,
    Func<Task<UploadResult>> operation,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(transfer);
    ArgumentNullException.ThrowIfNull(operation);

    try
    {
      return await operation().ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // Cancellation requested through the caller's token is rethrown unchanged.
      throw;
    }
    catch (Exception ex) when (ex is OperationCanceledException || UploadFailureClassifier.IsHandledTransferFailure(ex))
    {
      // This branch takes an OperationCanceledException that did not come from the caller's token,
      // such as an internal timeout, and failures the classifier marks as handled. Every other
      // exception propagates to the caller.
      var bytesSent = transfer.BytesSent;
      // Precedence decides the kind. A cloud upload whose bytes were all sent and whose completing
      // request left the process becomes TransferOutcomeUnknown; otherwise an unowned cancellation
      // becomes RemotePathFailure, and anything else is classified. For example, a 10 MB upload
      // that fails after 10 MB were reported and the block-list PUT was sent yields
      // TransferOutcomeUnknown.
      var failureKind = !local && transfer.OutcomeUncertain
        ? UploadFailureKind.TransferOutcomeUnknown
        : ex is OperationCanceledException
          ? UploadFailureKind.RemotePathFailure
          : UploadFailureClassifier.Classify(ex);
      this._logger.LogError(
        ex,
        "Failed to handle final file. FailureKind={FailureKind} Local={Local} BytesSent={BytesSent} ExceptionType={ExceptionType}",
        failureKind,
        local,
        bytesSent,
        ex.GetType().FullName);
      return CreateFailureResult(local, failureKind, ex);
    }
  }

  // The SDK lifecycle (and its retries and length checks) is already complete when the upload
  // returns, so any request that reached the service is final. Exactly two request shapes close
  // an upload: a Put Block List ("?comp=blocklist") and the one-shot Put Blob that only carries a
  // plain PUT/CREATE mode with no comp= at all. Put Block, Put Page, one-shot append and resize
  // each name a create/continuation mode in their query, so they stay outside this fail-closed
  // default.
  internal static bool IsCompletingRequest(RequestMethod method, string? query)
  {
    // Requests other than PUT are never treated as completing.
    if (method != RequestMethod.Put)
    {
      return false;
    }

    var queryValue = query ?? string.Empty;
    // This test runs before the general comp= test because 'comp=blocklist' itself contains
    // 'comp='. A query of '?comp=blocklist' gives true, an empty or null query gives true, and
    // '?comp=block&blockid=x' gives false.
    if (queryValue.Contains("comp=blocklist", StringComparison.OrdinalIgnoreCase))
    {
      return true;
    }

    return !queryValue.Contains("comp=", StringComparison.OrdinalIgnoreCase);
  }

  // Behaves like IProgress<long> while recording how many of the file's bytes the blob SDK has
  // sent, so a failure that happens after every byte left the machine can be told apart from one
  // that happened before any did. Values are only ever moved forward. It also observes the exact
  // transport request that finalizes (or may finalize) the content, so an error raised afterwards
  // is never reported as though it were simply not-delivered.
  internal sealed class CloudTransferTracker : IProgress<long>
  {
    private long _bytesSent;
    private long _totalBytes;
    private int _completingRequestSent;

    public long BytesSent => Interlocked.Read(ref this._bytesSent);

    public long TotalBytes
    {
      get => Interlocked.Read(ref this._totalBytes);
      set => Interlocked.Exchange(ref this._totalBytes, value);
    }

    /// <summary>
    /// Requires a positive total, so an empty file, or a tracker whose total was never set, never
    /// counts as fully sent.
    /// </summary>
    public bool AllBytesSent => this.TotalBytes > 0 && this.BytesSent >= this.TotalBytes;

    // Recorded by the policy below once a completing request has left this process. Volatile
    // rather than interlocked because it is a single write performed before any read of it.
    public bool CompletingRequestSent => Volatile.Read(ref this._completingRequestSent) != 0;

    internal void MarkCompletingRequestSent() => Volatile.Write(ref this._completingRequestSent, 1);

    /// <summary>
    /// True only when every byte was reported and a completing request was observed. Either
    /// condition alone leaves the failure classified as an ordinary one.
    /// </summary>
    public bool OutcomeUncertain => this.AllBytesSent && this.CompletingRequestSent;

    /// <summary>
    /// Keeps the largest value reported, using a compare-and-swap loop. Reports of 40, 100 and then
    /// 60 leave BytesSent at 100. A lost race re-reads and retries, and a value equal to or below
    /// the current one returns without writing.
    /// </summary>
    public void Report(long value)
    {
      while (true)
      {
        var current = Interlocked.Read(ref this._bytesSent);
        if (value <= current)
        {
          return;
        }

        if (Interlocked.CompareExchange(ref this._bytesSent, value, current) == current)
        {
          return;
        }
      }
    }
  }

  /// <summary>
  /// Runs as each request is sent and only flags the tracker; it never changes the request.
  /// </summary>
  private sealed class CompletingRequestPolicy : HttpPipelineSynchronousPolicy
  {
    private readonly CloudTransferTracker _transfer;

    public CompletingRequestPolicy(CloudTransferTracker transfer)
    {
      this._transfer = transfer;
    }

    public override void OnSendingRequest(HttpMessage message)
    {
      // The flag is set before any response arrives, so if this same request then fails, it still
      // counts as a completing request that was sent.
      if (IsCompletingRequest(message.Request.Method, message.Request.Uri.Query))
      {
        this._transfer.MarkCompletingRequestSent();
      }
    }
  }

  // Fans a single progress stream out to several listeners.
  private sealed class TeeProgress : IProgress<long>
  {
    private readonly IProgress<long> _first;
    private readonly IProgress<long> _second;

    public TeeProgress(IProgress<long> first, IProgress<long> second)
    {
      this._first = first;
      this._second = second;
    }

    public void Report(long value)
    {
      // UploadToCloudAsync passes the tracker first, so byte counts are recorded before the UI
      // callback is invoked.
      this._first.Report(value);
      this._second.Report(value);
    }
  }

  internal async Task<UploadResult> UploadToCloudAsync(
    string sourcePath,
    string sasToken,
    IProgress<double>? progress,
    CloudTransferTracker transfer,
    CancellationToken cancellationToken)
  {
    this._logger.LogInformation("Uploading to blob storage");

    // BlobClient.UploadAsync owns the upload lifecycle: situational one-shot/parallel-block
    // strategy, block-id/block-list payload, retries, conditions and a length check. The source
    // stream is opened with FileAccess.Read and must not be written during the operation.
    var blobClient = new BlobClient(new Uri(sasToken), this.CreateClientOptions(transfer));
    long totalLength;
    using (var sourceStream = new FileStream(
      sourcePath,
      FileMode.Open,
      FileAccess.Read,
      FileShare.Read,
      BUFFER_SIZE))
    {
      totalLength = sourceStream.Length;
      // The total is set before UploadAsync, so AllBytesSent can compare against it from the first
      // progress report onward.
      transfer.TotalBytes = totalLength;
      var uiProgress = new Progress<long>(bytesTransferred =>
      {
        // The SDK reports cumulative bytes, which are turned into a percentage of the file. For
        // example, 25 MB of 100 MB reports 25, which the caller maps to 66 + 8.5 = 74.5.
        var percent = (double)bytesTransferred / totalLength * 100;
        progress?.Report(percent);
      });

      // With no access conditions set, an existing blob at this URI is overwritten.
      await blobClient.UploadAsync(
        sourceStream,
        new BlobUploadOptions
        {
          ProgressHandler = new TeeProgress(transfer, uiProgress),
          TransferOptions = BlobUploadPolicy.CreateTransferOptions(),
          Conditions = null,
        },
        cancellationToken);
    }

    // Reached only if UploadAsync returned without throwing. BlobName comes from the blob URI, not
    // from the caller's blobName.
    return new UploadResult
    {
      Success = true,
      FailureKind = UploadFailureKind.None,
      Message = "Data uploaded successfully.",
      BlobName = blobClient.Name,
    };
  }
  private async Task<UploadResult> SaveLocallyAsync(
    string sourcePath,
    string blobName,
    string? licenseKey,
    IProgress<double>? progress,
    CancellationToken cancellationToken)
  {
    // The dialog proposes blobName with a .wool extension. A null or empty answer is treated as
    // the user cancelling.
    var destinationPath = await this._fileDialogService.ShowSaveFileDialogAsync(
      defaultFileName: blobName,
      defaultExtension: ".wool",
      filter: "Wool files (*.wool)|*.wool|All files (*.*)|*.*");

    if (!string.IsNullOrEmpty(destinationPath))
    {
      // The chosen path is logged with any embedded license key masked.
      this._logger.LogInformation("Saving file locally to {SelectedPath}", LicenseKeyHelper.MaskEmbeddedKeys(destinationPath, licenseKey));
      await this.CopyFileWithProgressAsync(sourcePath, destinationPath, progress, cancellationToken);
      return new UploadResult
      {
        Success = true,
        FailureKind = UploadFailureKind.None,
        Message = $"File '{blobName}' saved successfully."
      ,
        BlobName = blobName
      };
    }
    else
    {
      // Cancelling the dialog returns a CanceledByUser result instead of throwing, so
      // HandleFinalFileAsync returns it without making a retained copy.
      var failureKind = UploadFailureKind.CanceledByUser;
      return CreateFailureResult(true, failureKind, message: UploadFailureMessageFactory.CreateFailureMessage(failureKind, true));
    }
  }
  private async Task CopyFileWithProgressAsync(
    string sourcePath,
    string destinationPath,
    IProgress<double>? progress,
    CancellationToken cancellationToken)
  {
    using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    // FileMode.Create overwrites an existing file at the destination.
    using var destinationStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

    var buffer = new byte[BUFFER_SIZE];
    var totalBytes = sourceStream.Length;

    // An empty source yields 100% by definition; reading it back must not invent progress.
    if (totalBytes == 0)
    {
      progress?.Report(100);
      return;
    }

    var processedBytes = 0L;
    var lastReportedProgress = 0.0;
    int bytesRead;

    // Uses the same 5-point throttling as the zip and encryption loops.
    while ((bytesRead = await sourceStream.ReadAsync(buffer, cancellationToken)) > 0)
    {
      cancellationToken.ThrowIfCancellationRequested();
      await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);

      processedBytes += bytesRead;

      // Report progress every 5%
      var currentProgress = (double)processedBytes / totalBytes * 100;
      if (currentProgress - lastReportedProgress >= 5.0 || currentProgress >= 100)
      {
        progress?.Report(currentProgress);
        lastReportedProgress = currentProgress;
      }
    }
    // The flush happens before the final report, so 100% is only sent once the buffered data has
    // been written out.
    await destinationStream.FlushAsync(cancellationToken);

    if (lastReportedProgress < 100)
    {
      progress?.Report(100);
    }
  }
  private async Task CleanupTempDirectoryAsync(string tempDir)
  {
    // An empty tempDir means the directory was never created.
    if (string.IsNullOrEmpty(tempDir) || !Directory.Exists(tempDir))
    {
      return;
    }

    try
    {
      // Force garbage collection to release any file handles
      GC.Collect();
      GC.WaitForPendingFinalizers();

      Directory.Delete(tempDir, true);
    }
    catch (Exception ex)
    {
      // A cleanup failure is only logged, so it never replaces the upload's result or exception.
      this._logger.LogWarning($"Failed to clean up temporary directory {tempDir}: {ex.Message}");
    }
  }

  /// <summary>
  /// Keeps only the last path segment. On Windows, 'a/b/x.wool' becomes 'a\b\x.wool' and then
  /// 'x.wool'. A name that leaves nothing, such as '/', falls back to 'upload.wool'.
  /// </summary>
  private static string GetSafeBlobFileName(string blobName)
  {
    var fileName = Path.GetFileName(blobName.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
      .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
    return string.IsNullOrWhiteSpace(fileName) ? "upload.wool" : fileName;
  }

  private static UploadResult CreateFailureResult(
    bool local,
    UploadFailureKind failureKind,
    Exception? error = null,
    string? message = null)
  {
    // A null message is filled in by UploadFailureMessageFactory from the failure kind and whether
    // the operation was local.
    return new UploadResult
    {
      Success = false,
      FailureKind = failureKind,
      Error = error,
      Message = message ?? UploadFailureMessageFactory.CreateFailureMessage(failureKind, local),
    };
  }
}
