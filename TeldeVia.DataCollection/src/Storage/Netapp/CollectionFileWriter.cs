/*
 * Writes a stream to a target file by copying it into a uniquely named staging file beside the
 * target, then moving that file over the target, so the target is replaced only after a full copy.
 * A free-space check runs before the copy and again before each chunk; by default it requires a 1
 * GiB reserve plus the chunk size. Chunk writes to the same drive root are serialized by a shared
 * per-root semaphore. Disk-full I/O errors surface as InsufficientDiskSpaceException, and the
 * staging file is deleted in every case.
 */
using System.Collections.Concurrent;
using System.IO;

namespace TeldeVia.DataCollection.Storage.Netapp;
using File = System.IO.File;

internal sealed class CollectionFileWriter
{
    private const int BufferSize = 80 * 1024;
    private const long Reserve = 1073741824L;
    /// <summary>
    /// Semaphores are keyed by drive root and never removed; keys ignore case on Windows, so "C:\"
    /// and "c:\" share one gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> WriteGates =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly Action<string, long> _ensureAvailable;

    public CollectionFileWriter(Action<string, long>? ensureAvailable = null)
    {
        // A supplied check receives the target path and the number of bytes about to be written.
        _ensureAvailable = ensureAvailable ?? ((path, bytes) => EnsureLocalSpace(path, bytes));
    }

    private static void EnsureLocalSpace(string path, long bytes)
    {
        long available;
        try
        {
            available = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // When drive information can't be read, the check passes rather than stopping
            // collection.
            return;
        }
        // For example, with 1.5 GiB free an 80 KiB chunk passes, while with exactly 1 GiB free
        // even the zero-byte check from EnsureAvailable throws.
        if (available < Reserve + bytes)
            throw new InsufficientDiskSpaceException("Collection stopped because the drive containing '" + path + "' has less than the required 1 GiB free-space reserve. Free space, then retry.");
    }

    internal static bool IsDiskFull(Exception ex)
    {
        if (ex is InsufficientDiskSpaceException)
            return true;
        if (ex is not IOException) return false;
        if (OperatingSystem.IsWindows())
        {
            const int DiskFull = 112, Quota = 1295, QuotaFile = 39;
            var nativeOperatingSystemError = ex.HResult & 0xFFFF;
            return nativeOperatingSystemError is DiskFull or Quota or QuotaFile;
        }
        int errno = ex.HResult, noSpace = 28, quota = OperatingSystem.IsMacOS() ? 69 : 122;
        return errno == noSpace || errno == quota;
    }

    public void EnsureAvailable(string path)
        => _ensureAvailable(path, 0);

    public async Task WriteAsync(Stream source, string path, CancellationToken cancellationToken = default)
    {
        // The random suffix gives concurrent writes to one target separate staging files, and
        // FileMode.CreateNew fails instead of reusing an existing one.
        var staging = path + ".writing-" + Guid.NewGuid().ToString("N");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureAvailable(path);
            var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? string.Empty;
            SemaphoreSlim writeGate = WriteGates.GetOrAdd(root, static _ => new SemaphoreSlim(1, 1));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

            await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
            {
                var buffer = new byte[BufferSize];
                int count;
                while ((count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // The gate is held for each chunk's check and write together, so writers on
                    // the same root can't both pass a check before either writes; reading the
                    // source stays outside the gate.
                    await using (await TeldeVia.Core.Utils.SemaphoreSlimHelpers.LeaseAsync(writeGate, cancellationToken).ConfigureAwait(false))
                    {
                        _ensureAvailable(path, count);
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                    }
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            File.Move(staging, path, overwrite: true);
        }
        catch (Exception ex) when (IsDiskFull(ex) && ex is not InsufficientDiskSpaceException)
        {
            throw new InsufficientDiskSpaceException("Collection stopped because the drive containing '" + path + "' is full or its quota was reached. Free space or choose another data folder, then retry.", ex);
        }
        finally
        {
            try
            {
                // After a successful move no staging file remains, and File.Delete does nothing
                // for a missing file.
                File.Delete(staging);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}

/// <summary>
/// Deriving from IOException lets code that catches I/O errors also catch this one.
/// </summary>
internal sealed class InsufficientDiskSpaceException : IOException
{
    public InsufficientDiskSpaceException(string message, Exception? inner = null) : base(message, inner) { }
}
