namespace TeldeVia.Core.Services;

using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;
using Helpers;
using Helpers.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Models.DataReview;
using Options;
using Utils;

/// <summary>
/// JSON implementation of <see cref="ISubstitutionLogRepository"/>.
/// Persists substitution rules to a file atomically, handling concurrent file-system access.
/// </summary>
public sealed class JsonSubstitutionLogRepository : ISubstitutionLogRepository, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = JsonDefaults.Options;

    // A stray trailing comma or comment must not cost the whole rule set. Trailing commas and comments
    // are tolerated and each entry is read on its own, so one bad entry is skipped instead of emptying the table.
    private static readonly JsonSerializerOptions TolerantReadOptions = new(JsonDefaults.Options)
    {
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private static readonly JsonReaderOptions ReaderOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    // Serializes in-process access; the single-user/low-contention use-case does not need
    // a multi-process lock, but racing access on Windows can fail while another file handle
    // is still open, so sharing violations are retried transiently a couple times.
    private readonly AsyncLock _lock = new();

    // The raw bytes of a damaged log whose copy could not be written yet. SaveAsync writes this copy
    // before it replaces the damaged file.
    private byte[]? _pendingBackup;

    private readonly ILogger<JsonSubstitutionLogRepository> _logger;

    private readonly string _filePath;

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonSubstitutionLogRepository"/> class.
    /// </summary>
    /// <param name="logger">Logger for diagnostics. Cannot be null.</param>
    /// <param name="options">Options containing the file path for storing substitution rules. Cannot be null.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="logger"/> or <paramref name="options"/> is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="options"/>.Value.FilePath is null, empty or whitespace.
    /// </exception>
    public JsonSubstitutionLogRepository(
        ILogger<JsonSubstitutionLogRepository> logger,
        IOptions<SubstitutionLogOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(options);

        string filePath = options.Value.FilePath;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Substitution log file path cannot be null or empty.", nameof(SubstitutionLogOptions.FilePath));
        }

        _filePath = filePath;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SensitiveInfoRecord>> LoadAsync(CancellationToken ct = default)
    {
        // The lock is taken before the file-exists check and released in the finally block, so the
        // "no file yet" path that returns early releases it too.
        IAsyncDisposable? lease = await _lock.LockAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] bytes;
            try
            {
                if (!File.Exists(_filePath))
                {
                    // No log has been written yet, which is normal on the first start.
                    return Array.Empty<SensitiveInfoRecord>();
                }

                // The buffer holds raw file bytes only; the rule objects are read out of a copy of them.
                await using FileStream stream = await OpenReadWithRetryAsync(ct).ConfigureAwait(false);

                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
                bytes = buffer.ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Substitution log could not be read from {Path}. Returning an empty record set.", _filePath);

                return Array.Empty<SensitiveInfoRecord>();
            }

            var (records, skipped, problem) = ReadRecords(bytes);
            if (problem is null)
            {
                return records;
            }

            // The rules that could be read are still used, and a copy of the damaged file is kept so the
            // next save does not lose what could not be read.
            _logger.LogWarning(
                "Substitution log at {Path} is damaged: kept {Kept} rules, skipped {Skipped}. {Problem}",
                _filePath,
                records.Count,
                skipped,
                problem);

            BackUpDamagedLog(bytes);

            return records;
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Reads every rule the file still has and describes, in one place, where the file stopped being
    /// well-formed. Pure; needs no filesystem.
    /// </summary>
    /// <remarks>
    /// Each entry is parsed on its own, so one bad rule costs that rule and not all of them. When a
    /// bracket mismatch throws the reader away there is nowhere left to resume from, so the rest of the
    /// file is found again by its indentation and each entry that still parses is kept; what is left over
    /// after that is counted as skipped rather than invented. A log saved with no rules has an empty
    /// array, which comes out as an empty list and no problem. The third value is
    /// <see langword="null"/> when every rule in the file was read.
    /// </remarks>
    internal static (List<SensitiveInfoRecord> Records, int Skipped, string? Problem) ReadRecords(byte[] bytes)
    {
        var records = new List<SensitiveInfoRecord>();

        if (bytes.Length == 0)
        {
            return (records, 0, "The file is empty.");
        }

        // Skip a UTF-8 byte-order mark.
        ReadOnlySpan<byte> utf8 = bytes;
        if (utf8.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            utf8 = utf8[3..];
        }

        int skipped = 0;
        int entries = 0;
        int rulesStart = -1;
        string? indent = null;
        string? firstFailure = null;

        var reader = new Utf8JsonReader(utf8, ReaderOptions);

        int rulesDepth = -1;
        bool awaitEntriesArray = false;

        try
        {
            while (reader.Read())
            {
                if (rulesDepth < 0)
                {
                    // The array is taken as the rule list only at the root (a bare array) or as
                    // the value of a top-level "entries" property; any other array before it is
                    // passed over.
                    if (reader.TokenType == JsonTokenType.StartArray && (reader.CurrentDepth == 0 || awaitEntriesArray))
                    {
                        rulesDepth = reader.CurrentDepth;
                    }
                    else if (reader.TokenType == JsonTokenType.PropertyName)
                    {
                        // Depth 1 means a property of the root object; the flag says the next
                        // array is the one to read, and any other depth-1 token clears it.
                        awaitEntriesArray = reader.CurrentDepth == 1 && reader.ValueTextEquals("entries");
                    }
                    else if (reader.CurrentDepth == 1)
                    {
                        awaitEntriesArray = false;
                    }

                    continue;
                }

                if (reader.TokenType == JsonTokenType.EndArray && reader.CurrentDepth == rulesDepth)
                {
                    // Everything after the array is the file's closing brace; it is read to the end
                    // only to check that it is well-formed.
                    try
                    {
                        while (reader.Read())
                        {
                        }
                    }
                    catch (JsonException ex)
                    {
                        // The braces themselves no longer match; the entries above are untouched.
                        return (records, skipped,
                            $"The JSON is broken after the rules (line {ex.LineNumber + 1}, byte {ex.BytePositionInLine}).");
                    }

                    break;
                }

                if (reader.CurrentDepth != rulesDepth + 1)
                {
                    continue;
                }

                // Recorded before the entry is parsed, so if the reader throws inside this entry,
                // the recovery scan starts just past this entry's opening token.
                rulesStart = (int)reader.TokenStartIndex;
                // Only the first entry's indentation is taken; later entries are assumed to sit at
                // the same depth, which is what the recovery scan searches for.
                indent ??= IndentAt(utf8, rulesStart);

                using JsonDocument entry = JsonDocument.ParseValue(ref reader);
                try
                {
                    var rule = entry.RootElement.Deserialize<SensitiveInfoRecord>(TolerantReadOptions);
                    // A rule with an empty or missing value is counted as skipped rather than
                    // kept, so it can never take part in a replacement.
                    if (rule is { SensitiveInfo.Length: > 0 })
                    {
                        records.Add(rule);
                    }
                    else
                    {
                        skipped++;
                    }
                }
                catch (JsonException ex)
                {
                    skipped++;
                    // Only the first failure is described; later ones only raise the count, so the
                    // message stays a single line.
                    firstFailure ??= $"Entry {entries}: {ex.GetType().Name} at {ex.Path ?? "unknown path"}.";
                }

                // Counts every entry the reader reached, kept or skipped, so the entry number in a
                // message is its position in the array starting at zero.
                entries++;
            }

            if (rulesDepth < 0)
            {
                return (records, skipped, "The file has no rules array.");
            }
        }
        catch (JsonException ex)
        {
            // No entry was reached, so there is no position to resume from and nothing after the
            // damage can be recovered.
            if (rulesStart < 0)
            {
                return (records, skipped, $"The JSON is broken before the first rule (line {ex.LineNumber + 1}, byte {ex.BytePositionInLine}).");
            }

            string broken = $"The JSON is broken in entry {entries} (line {ex.LineNumber + 1}, byte {ex.BytePositionInLine}).";
            if (indent is null)
            {
                // The damaged entry itself is the extra one skipped.
                return (records, skipped + 1, broken + " Entries after it could not be read.");
            }

            // Starting one byte after the broken entry's first token means the scan cannot find
            // that same entry again; its marker begins at the newline before it.
            int recovered = Resync(utf8, rulesStart + 1, indent, records, ref skipped);
            // The + 1 counts the entry the reader failed in, which Resync does not count.
            return (records, skipped + 1, $"{broken} Read {recovered} later entries after skipping the damage.");
        }

        // Skipped entries with no parse error came from rules with empty values, which is the only
        // other way the count goes up.
        return (records, skipped, skipped == 0
            ? null
            : firstFailure ?? $"{skipped} entries had no value.");
    }

    /// <summary>
    /// The whitespace that precedes <paramref name="start"/> on its line, or <see langword="null"/> when
    /// other text shares that line or it is the first line, as in a file squeezed onto few lines.
    /// </summary>
    private static string? IndentAt(ReadOnlySpan<byte> json, int start)
    {
        // With no newline before start, LastIndexOf returns -1 and lineStart becomes 0, so a
        // first-line entry gets no indentation and the recovery scan is not used.
        int lineStart = json[..start].LastIndexOf((byte)'\n') + 1;
        if (lineStart == 0)
        {
            return null;
        }

        ReadOnlySpan<byte> prefix = json[lineStart..start];
        foreach (byte b in prefix)
        {
            // A carriage return is accepted so that a CRLF file still gives an indentation; the
            // marker then carries it as part of the indent.
            if (b is not (byte)' ' and not (byte)'\t' and not (byte)'\r')
            {
                return null;
            }
        }

        return Encoding.ASCII.GetString(prefix);
    }

    /// <summary>
    /// Finds every line that starts with an entry's indentation and an opening brace, for use after the
    /// reader has given up, and keeps each entry found there that still parses. A stray match inside a
    /// string value costs at most one skipped entry.
    /// </summary>
    private static int Resync(
        ReadOnlySpan<byte> json,
        int from,
        string indent,
        List<SensitiveInfoRecord> records,
        ref int skipped)
    {
        // The leading newline ties a match to the start of a line, so a brace at the same indent
        // in the middle of a line is not taken as an entry.
        byte[] marker = Encoding.ASCII.GetBytes("\n" + indent + "{");
        int recovered = 0;

        int at = from;
        while (at < json.Length)
        {
            int found = json[at..].IndexOf(marker);
            if (found < 0)
            {
                break;
            }

            // Points at the brace, the marker's last byte. For example, with an indent of four
            // spaces the marker is six bytes long and entry is at + found + 5.
            int entry = at + found + marker.Length - 1;
            // Advancing past the brace even when this candidate fails keeps the search from
            // finding the same match again.
            at = entry + 1;

            try
            {
                var reader = new Utf8JsonReader(json[entry..], ReaderOptions);
                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                {
                    continue;
                }

                using JsonDocument document = JsonDocument.ParseValue(ref reader);
                var record = document.RootElement.Deserialize<SensitiveInfoRecord>(TolerantReadOptions);

                if (record is { SensitiveInfo.Length: > 0 })
                {
                    records.Add(record);
                    recovered++;
                }
                else
                {
                    skipped++;
                }

                // After a good parse, the search resumes at the end of this entry, so braces at
                // the same indent inside it are not read again as entries.
                at = entry + (int)reader.BytesConsumed;
            }
            catch (JsonException)
            {
                // A stray match inside a string value, or a half-written tail at the end of the file;
                // the search goes on from the next match.
                skipped++;
            }
        }

        return recovered;
    }

    /// <summary>
    /// Keeps a copy of a log the reader could not use, once, under a name that cannot be confused with the
    /// log itself. The name carries the bytes' hash, so rereading the same damaged file is not a second
    /// copy and a damaged log the application has since replaced is not overwritten. Returns
    /// <see langword="false"/> if the copy could not be written; the bytes are then held so that a later
    /// save tries again before it replaces the file.
    /// </summary>
    private bool BackUpDamagedLog(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            // Nothing was read, and there is nothing to reread either.
            return true;
        }

        // Twelve hex characters of the SHA-256 hash are enough to tell different damaged files
        // apart in one directory, and the same bytes always give the same name.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..12].ToLowerInvariant();
        string backupPath = _filePath + ".damaged-" + hash;

        try
        {
            // Only the length is compared; with a matching name that is taken as the same bytes.
            if (File.Exists(backupPath) && new FileInfo(backupPath).Length == bytes.Length)
            {
                // Same bytes, already kept.
                _pendingBackup = null;
                return true;
            }

            string temporaryPath = backupPath + ".tmp";
            // Writing under a temporary name and then moving means a copy under the final name is
            // never half written.
            File.WriteAllBytes(temporaryPath, bytes);
            File.Move(temporaryPath, backupPath, overwrite: true);

            _pendingBackup = null;
            _logger.LogWarning("Kept a copy of the damaged substitution log at {BackupPath}", backupPath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Held bytes make every later save try the copy first, and the damaged file is not
            // replaced until the copy succeeds.
            _pendingBackup = bytes;
            _logger.LogWarning(ex, "Could not keep a copy of the damaged substitution log at {BackupPath}", backupPath);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(IEnumerable<SensitiveInfoRecord> entries, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Enumerate once, before waiting for the lock.
        var snapshot = entries.ToList();

        IAsyncDisposable? lease = await _lock.LockAsync(ct).ConfigureAwait(false);
        try
        {
            // BackUpDamagedLog clears the held bytes when it succeeds, so a save after a
            // successful copy goes straight to writing.
            if (_pendingBackup is { } pending && !BackUpDamagedLog(pending))
            {
                // Replacing the damaged file before a copy of it is on disk would lose whatever the reader
                // could not recover, so it is left in place and the next save tries the copy again.
                _logger.LogError(
                    "The substitution log at {Path} is damaged and could not be copied, so it was not replaced; the rules are still applied to the files",
                    _filePath);
                // Returns without an exception, so callers cannot tell this case from a completed
                // save; only the log entry records it.
                return;
            }

            string? directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The root is an object with a schema version and an "entries" array, which is the
            // shape ReadRecords looks for when it loads.
            string json = JsonSerializer.Serialize(new SubstitutionLogDocument(1, snapshot), JsonOptions);

            await WriteFileAtomicallyWithRetryAsync(json, ct).ConfigureAwait(false);
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Removes every copy of a damaged log under this path.
    /// </summary>
    public void DeleteDamagedCopies()
    {
        string? directory = Path.GetDirectoryName(_filePath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return;
        }

        foreach (string copy in Directory.EnumerateFiles(directory, Path.GetFileName(_filePath) + ".damaged-*"))
        {
            try
            {
                File.Delete(copy);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Keep removing the other copies.
                _logger.LogWarning(ex, "Could not delete the damaged substitution log copy {Path}", copy);
            }
        }
    }

    /// <summary>
    /// Releases the per-instance async lock owned by this repository.
    /// </summary>
    public void Dispose()
    {
        _lock.Dispose();
    }

    private async Task<FileStream> OpenReadWithRetryAsync(CancellationToken ct)
    {
        // A save may replace the file while it is being opened; on Windows that shows up as a sharing
        // violation, so a tiny exponential backoff (3 attempts) covers it without changing behaviour
        // for the non-racing case.
        return await RetryOnSharingViolationAsync(
            () => Task.FromResult(new FileStream(
                _filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan)),
            ct).ConfigureAwait(false);
    }

    private async Task WriteFileAtomicallyWithRetryAsync(string content, CancellationToken ct)
    {
        // Keeps eight hex characters of the GUID after ".tmp.". For example, "rules.json" gives
        // "rules.json.tmp.1a2b3c4d".
        string tempFilePath = $"{_filePath}.tmp.{Guid.NewGuid():N}"[..(_filePath.Length + ".tmp.".Length + 8)];

        try
        {
            // The write and the replace are retried together, so a retry rewrites the temporary
            // file before the replace is tried again.
            await RetryOnSharingViolationAsync(async () =>
            {
                await File.WriteAllTextAsync(tempFilePath, content, Encoding.UTF8, ct).ConfigureAwait(false);
                ReplaceDestinationFile(tempFilePath, _filePath);
                return true;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            // The temporary file is left over only when the write or the replace failed; a failed
            // cleanup is only logged so it cannot hide the first error.
            if (File.Exists(tempFilePath))
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch (IOException ex)
                {
                    _logger.LogDebug(ex, "Failed to clean up temporary substitution-log file {TempFilePath}", tempFilePath);
                }
                catch (UnauthorizedAccessException ex)
                {
                    _logger.LogDebug(ex, "Failed to clean up temporary substitution-log file {TempFilePath}", tempFilePath);
                }
            }
        }
    }

    private static void ReplaceDestinationFile(string sourcePath, string destinationPath)
    {
        try
        {
            File.Replace(sourcePath, destinationPath, destinationBackupFileName: null);
        }
        catch (FileNotFoundException) when (!File.Exists(destinationPath))
        {
            // First save: Replace requires the destination and refuses with FileNotFoundException;
            // a plain move is correct here.
            File.Move(sourcePath, destinationPath, overwrite: true);
        }
    }

    private static async Task<T> RetryOnSharingViolationAsync<T>(
        Func<Task<T>> action,
        CancellationToken ct)
    {
        int delayMs = 50;
        // At most three attempts, with waits of 50 ms and then 100 ms, so a sharing violation adds
        // about 150 ms at most while the lock is held.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                return await action().ConfigureAwait(false);
            }
            catch (IOException ex) when (attempt < 3 && IsSharingViolation(ex))
            {
                // Small, bounded exponential backoff — we don't want to hold the semaphore hostage for seconds.
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
                delayMs *= 2;
            }
        }

        // Defensive: the loop above always either returns or throws on attempt 3.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Determines whether the exception represents a "file in use" sharing violation.
    /// ERROR_SHARING_VIOLATION = 32, ERROR_LOCK_VIOLATION = 33.
    /// Other IOExceptions are rethrown immediately.
    /// </summary>
    private static bool IsSharingViolation(IOException ex)
    {
        // The low 16 bits of the HResult hold the Win32 error code, which is the part compared
        // here.
        int hr = ex.HResult & 0xFFFF;

        return hr is 32 or 33;
    }

    /// <summary>
    /// Shape of the substitution log file on disk (<c>schemaVersion</c> + <c>entries</c> array).
    /// </summary>
    private sealed record SubstitutionLogDocument(
        int schemaVersion,
        IReadOnlyList<SensitiveInfoRecord> entries);
}
