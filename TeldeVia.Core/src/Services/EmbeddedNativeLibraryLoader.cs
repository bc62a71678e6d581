using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TeldeVia.Core.Services;

/// <summary>
/// Resolves a native library that the build embeds as a resource named after its SHA-256 content hash, and hands the
/// process a module loaded from a file whose bytes were verified against that hash.
///
/// <para><see cref="NativeLibrary.SetDllImportResolver"/> claims the binding assembly's import, so the library is
/// resolved here before the default search runs. Candidate directories are tried in priority order and every attempt
/// is recorded in <see cref="Report"/>.</para>
///
/// <para>The library is loaded while the <see cref="FileStream"/> whose contents were hashed is still open with
/// read-only sharing, so the file cannot be rewritten between the check and the load.</para>
/// </summary>
public sealed class EmbeddedNativeLibraryLoader
{
  internal const string EmbeddedResourceSuffix = ".dll";

  /// <summary>Flag for <c>LoadLibraryExW</c>: resolve dependencies from <c>System32</c> only.</summary>
  private const uint LoadLibrarySearchSystem32 = 0x00000800;

  // Five attempts over ~0.5 s.
  private const int SharingViolationRetries = 5;
  /// <summary>
  /// With SharingViolationRetries this gives at most four 100 ms waits between five attempts.
  /// </summary>
  private static readonly TimeSpan SharingViolationDelay = TimeSpan.FromMilliseconds(100);

  // A version directory is pruned only once nothing has touched it for this long — see PruneOtherVersions.
  private static readonly TimeSpan PruneMinimumAge = TimeSpan.FromDays(1);

  private static readonly object s_registrySync = new();
  private static readonly Dictionary<string, EmbeddedNativeLibraryLoader> s_registered = new(StringComparer.Ordinal);
  private static readonly Dictionary<string, string> s_skippedReasons = new(StringComparer.Ordinal);

  private readonly EmbeddedNativeLibrary _library;
  private readonly Func<Stream> _openEmbedded;
  private readonly string _expectedSha256;
  private readonly IReadOnlyList<NativeLibraryCandidate> _candidates;
  private readonly Func<string, (IntPtr Module, int LastError)> _loadLibrary;
  private readonly TimeSpan _vanishCheckDelay;
  private IntPtr _handle;
  private DllNotFoundException? _failure;
  private readonly object _sync = new();

  internal EmbeddedNativeLibraryLoader(
    EmbeddedNativeLibrary library, Func<Stream> openEmbedded, string expectedSha256,
    IReadOnlyList<NativeLibraryCandidate> candidates,
    Func<string, (IntPtr Module, int LastError)> loadLibrary, TimeSpan vanishCheckDelay)
  {
    _library = library;
    _openEmbedded = openEmbedded;
    // Stored lower-case so the ordinal comparisons with computed hashes match.
    _expectedSha256 = expectedSha256.ToLowerInvariant();
    _candidates = candidates;
    _loadLibrary = loadLibrary;
    _vanishCheckDelay = vanishCheckDelay;
    Report = new NativeLibraryLoadReport(library.FileName, _expectedSha256);
  }

  /// <summary>Injectable for tests, so the retry behaviour never sleeps for real.</summary>
  internal Action<TimeSpan> Sleep { get; init; } = Thread.Sleep;

  /// <summary>True when the running entry assembly is the single-file host &mdash; the entry assembly has no
  /// location on disk.</summary>
  public static bool IsSingleFileBundle
  {
    get
    {
      var entry = Assembly.GetEntryAssembly();
      // A null entry assembly, as in some hosts, counts as not bundled.
      return entry != null && string.IsNullOrEmpty(entry.Location);
    }
  }

  /// <summary>Every candidate directory and how each attempt ended.</summary>
  internal NativeLibraryLoadReport Report { get; }

  /// <summary>Registers a resolver for DuckDB.NET's native import, loading the library embedded in
  /// <paramref name="resourceAssembly"/>.</summary>
  public static bool TryRegisterDuckDb(Assembly resourceAssembly)
    => TryRegister(EmbeddedNativeLibrary.DuckDb, resourceAssembly, () => typeof(DuckDB.NET.Native.DuckDBState).Assembly);

  /// <summary>As <see cref="TryRegisterDuckDb"/>, for <c>e_sqlite3</c>.</summary>
  public static bool TryRegisterSqlite(Assembly resourceAssembly)
    => TryRegister(EmbeddedNativeLibrary.Sqlite, resourceAssembly,
      () => typeof(SQLitePCL.SQLite3Provider_e_sqlite3).Assembly);

  /// <summary>The registered loader's report, or null when that library was never registered.</summary>
  internal static NativeLibraryLoadReport? ReportFor(EmbeddedNativeLibrary library)
  {
    lock (s_registrySync)
      return s_registered.TryGetValue(library.Name, out var loader) ? loader.Report : null;
  }

  /// <summary>Why a registration attempt did not happen, or null when it did.</summary>
  internal static string? SkippedReasonFor(EmbeddedNativeLibrary library)
  {
    lock (s_registrySync)
      return s_skippedReasons.GetValueOrDefault(library.Name);
  }

  private static bool TryRegister(
    EmbeddedNativeLibrary library, Assembly resourceAssembly, Func<Assembly> bindingAssembly)
  {
    bool RecordSkip(string reason)
    {
      s_skippedReasons[library.Name] = reason;
      return false;
    }

    lock (s_registrySync)
    {
      try
      {
        // Registering twice is harmless: the second call returns true without setting a resolver
        // again, which would otherwise throw for the same assembly.
        if (s_registered.ContainsKey(library.Name))
          return true;

        if (!OperatingSystem.IsWindows())
          return RecordSkip("not Windows");

        if (!TryFindEmbeddedResource(library, resourceAssembly.GetManifestResourceNames(),
          out var resourceName, out var sha256))
          return RecordSkip($"no embedded {library.FileName} resource");

        var loader = new EmbeddedNativeLibraryLoader(
          library,
          openEmbedded: () => resourceAssembly.GetManifestResourceStream(resourceName)
                              ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' is missing."),
          sha256,
          CreateDefaultCandidates(library, sha256),
          LoadLibraryWithError,
          vanishCheckDelay: TimeSpan.FromMilliseconds(250));

        // The resolver is set before the loader is recorded, so an exception here leaves the
        // library unregistered and records a skip reason.
        NativeLibrary.SetDllImportResolver(bindingAssembly.Invoke(), loader.Resolve);
        s_registered[library.Name] = loader;
        // A skip reason left by an earlier failed attempt is cleared once registration succeeds.
        s_skippedReasons.Remove(library.Name);
        return true;
      }
      catch (Exception exception) when (IsNonFatal(exception))
      {
        return RecordSkip(exception.GetType().Name + ": " + exception.Message);
      }
    }
  }

  /// <summary>
  /// An HRESULT of the form 0x8007xxxx wraps a Win32 code in its low 16 bits; for example
  /// 0x80070020 gives 32, a sharing violation. Any other facility gives null.
  /// </summary>
  internal static int? Win32ErrorFrom(Exception exception)
    => (exception.HResult & 0xFFFF0000L) == 0x80070000L
      ? exception.HResult & 0xFFFF
      : null;

  private static bool IsNonFatal(Exception exception)
    => exception is not (OutOfMemoryException or StackOverflowException
                            or ThreadAbortException or ThreadInterruptedException);

  /// <summary>Locates the embedded content by name alone: <c><i>prefix</i>&lt;64 hex&gt;.dll</c>. The extension and
  /// all 64 characters are checked, so no other embedded resource in the assembly can be mistaken for the library.</summary>
  internal static bool TryFindEmbeddedResource(
    EmbeddedNativeLibrary library, IEnumerable<string> resourceNames,
    out string resourceName, out string sha256)
  {
    var prefix = library.ResourcePrefix;
    const int hashLength = 64;
    foreach (var name in resourceNames)
    {
      // The exact length check alone rejects names whose middle part is not 64 characters, for
      // example "TeldeVia.Native.duckdb." plus 64 hex plus ".dll" is 90 characters.
      if (name.Length != prefix.Length + hashLength + EmbeddedResourceSuffix.Length
          || !name.StartsWith(prefix, StringComparison.Ordinal)
          || !name.EndsWith(EmbeddedResourceSuffix, StringComparison.Ordinal))
        continue;

      var hash = name[prefix.Length..^EmbeddedResourceSuffix.Length];
      if (!hash.All(Uri.IsHexDigit))
        continue;

      resourceName = name;
      // Lower-casing makes ordinal comparison with Convert.ToHexStringLower output work whatever
      // case the build used for the hash.
      sha256 = hash.ToLowerInvariant();
      return true;
    }

    resourceName = sha256 = string.Empty;
    return false;
  }

  /// <summary>
  /// App folder first, then the user's local application data, then the per-user temp folder.
  ///
  /// <para>The version folder's name is the library's prefix plus 12 hex characters of the hash; the full content
  /// hash stays the integrity check.</para>
  /// </summary>
  internal static IReadOnlyList<NativeLibraryCandidate> CreateDefaultCandidates(
    EmbeddedNativeLibrary library, string sha256)
  {
    // For example "duckdb-" plus the first 12 hex characters of the hash; each distinct build gets
    // its own folder, so versions never overwrite each other.
    var versionFolder = library.VersionFolderPrefix + sha256[..12].ToLowerInvariant();
    var candidates = new List<NativeLibraryCandidate>
    {
      new(NativeLibraryCandidateKind.DropIn, "app folder", AppContext.BaseDirectory),
    };

    // GetFolderPath can return an empty string when the folder is not available; that candidate is
    // then skipped and %TEMP% remains the last option.
    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    if (!string.IsNullOrEmpty(localAppData))
      candidates.Add(new NativeLibraryCandidate(
        NativeLibraryCandidateKind.Extract, "%LOCALAPPDATA%",
        Path.Join(localAppData, "TeldeVia", "native", versionFolder)));

    candidates.Add(new NativeLibraryCandidate(
      NativeLibraryCandidateKind.Extract, "%TEMP%",
      Path.Join(Path.GetTempPath(), "TeldeVia", "native", versionFolder)));

    return candidates;
  }

  internal IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
  {
    // Both "duckdb" and "duckdb.dll" styles of import name are accepted; any other name returns
    // zero so the runtime's default search handles it.
    if (!string.Equals(libraryName, _library.Name, StringComparison.OrdinalIgnoreCase)
        && !string.Equals(libraryName, _library.FileName, StringComparison.OrdinalIgnoreCase))
      return IntPtr.Zero;

    lock (_sync)
    {
      if (_handle != IntPtr.Zero)
        return _handle;

      // A failure is cached, so every later import throws the same exception without retrying the
      // candidate directories.
      if (_failure is not null)
        throw _failure;

      foreach (var candidate in _candidates)
      {
        var module = TryCandidate(candidate);
        if (module != IntPtr.Zero)
        {
          _handle = module;
          return module;
        }
      }

      // The message is built from the report, which lists every directory and how its attempt
      // ended.
      _failure = new DllNotFoundException(Report.CreateFailureMessage());
      throw _failure;
    }
  }

  private IntPtr TryCandidate(NativeLibraryCandidate candidate)
  {
    var path = Path.Join(candidate.Directory, _library.FileName);
    try
    {
      return candidate.Kind == NativeLibraryCandidateKind.DropIn
        ? TryDropIn(candidate, path)
        : TryExtracted(candidate, path);
    }
    catch (Exception exception) when (IsNonFatal(exception))
    {
      Report.Add(candidate, NativeLibraryLoadOutcome.Error, Win32ErrorFrom(exception),
        exception.GetType().Name + ": " + exception.Message);
      return IntPtr.Zero;
    }
  }

  /// <summary>A library placed in the application folder: verified by content, never altered.</summary>
  private IntPtr TryDropIn(NativeLibraryCandidate candidate, string path)
  {
    FileStream? pinned;
    string actualSha256;
    try
    {
      pinned = OpenPinnedIfHashMatches(path, out actualSha256);
    }
    catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
    {
      Report.Add(candidate, NativeLibraryLoadOutcome.Missing, null);
      return IntPtr.Zero;
    }

    if (pinned is null)
    {
      Report.Add(candidate, NativeLibraryLoadOutcome.HashMismatch, null,
        "sha256 " + actualSha256[..12]);
      return IntPtr.Zero;
    }

    return LoadPinned(candidate, path, pinned, "verified");
  }

  /// <summary>
  /// Reuses a verified copy in the candidate directory, or writes the embedded bytes there and loads that file.
  ///
  /// <para>The bytes are written to a temp file, hashed, and moved over the destination with
  /// <see cref="File.Move(string,string,bool)"/>; a failed move deletes the temp file in the <c>finally</c>.</para>
  /// </summary>
  private IntPtr TryExtracted(NativeLibraryCandidate candidate, string path)
  {
    var prepared = "reused";
    // A copy already in place is reused only if its bytes hash to the expected value; any other
    // copy is overwritten by a fresh extraction.
    FileStream? pinned = File.Exists(path) ? OpenPinnedIfHashMatches(path, out _) : null;

    if (pinned is null)
    {
      prepared = WriteVerifiedCopy(candidate.Directory, path);
      // Hashing again after the move catches a file that changed between the write and this open;
      // a mismatch here throws instead of loading unverified bytes.
      pinned = OpenPinnedIfHashMatches(path, out var freshHash)
               ?? throw new InvalidOperationException(
                 $"{_library.FileName} changed after it was written (sha256 {freshHash[..12]}).");
    }

    return LoadPinned(candidate, path, pinned, prepared);
  }

  private string WriteVerifiedCopy(string directory, string path)
  {
    Directory.CreateDirectory(directory);
    // A GUID-named temp file with CreateNew keeps concurrent extractions, in this process or
    // another, from writing into the same file.
    var temp = Path.Join(directory, $"{_library.FileName}.{Guid.NewGuid():N}.tmp");
    try
    {
      using (var source = _openEmbedded())
      using (var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
      {
        var buffer = new byte[80 * 1024];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
          hash.AppendData(buffer, 0, read);
          destination.Write(buffer, 0, read);
        }

        // Data is flushed to disk and the hash checked before the move, so the destination name
        // only ever receives a complete, verified file.
        destination.Flush(flushToDisk: true);
        var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
        if (!string.Equals(actual, _expectedSha256, StringComparison.Ordinal))
          throw new InvalidOperationException(
            $"Embedded {_library.FileName} hash {actual[..12]} does not match the expected {_expectedSha256[..12]}.");
      }

      try
      {
        MoveWithSharingRetry(temp, path);
        return "extracted";
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
        // Another process finished writing the same file in the meantime.
        if (File.Exists(path) && string.Equals(ComputeFileSha256(path), _expectedSha256, StringComparison.Ordinal))
          return "reused after concurrent write";
        throw;
      }
    }
    finally
    {
      // The temp file is deleted after a successful move too, in which case it no longer exists
      // and TryDelete does nothing.
      TryDelete(temp);
    }
  }

  private IntPtr LoadPinned(
    NativeLibraryCandidate candidate, string path, FileStream pinned, string prepared)
  {
    (IntPtr Module, int LastError) result;
    // Disposing the pinned stream only after every load attempt keeps the hashed bytes locked
    // against rewrites for the whole retry loop; loading after the dispose would reopen the gap
    // between check and load.
    using (pinned)
    {
      result = _loadLibrary(path);
      // Only ERROR_SHARING_VIOLATION is retried, at most five loads in all with four 100 ms sleeps
      // between them; any other error ends the loop at once and is reported.
      for (var attempt = 1;
           result.Module == IntPtr.Zero && result.LastError == NativeMethods.ErrorSharingViolation
           && attempt < SharingViolationRetries;
           attempt++)
      {
        Sleep(SharingViolationDelay);
        result = _loadLibrary(path);
      }
    }

    if (result.Module != IntPtr.Zero)
    {
      Report.Add(candidate, NativeLibraryLoadOutcome.Loaded, null, prepared);
      Report.MarkLoaded(candidate, path);
      if (candidate.Kind == NativeLibraryCandidateKind.Extract)
        PruneOtherVersions(candidate.Directory, _library);
      return result.Module;
    }

    // The load error is recorded along with whether the file disappeared, either at once or within
    // the vanish-check delay after the failure.
    var outcome = prepared;
    if (!File.Exists(path))
      outcome += "; file missing after the load failed";
    else if (_vanishCheckDelay > TimeSpan.Zero)
    {
      Sleep(_vanishCheckDelay);
      if (!File.Exists(path))
        outcome += $"; file removed within {_vanishCheckDelay.TotalMilliseconds:0} ms of the load failure";
    }

    Report.Add(candidate, NativeLibraryLoadOutcome.LoadFailed, result.LastError, outcome);
    return IntPtr.Zero;
  }

  /// <summary>Opens the file, hashes exactly those bytes, and returns the open stream only when they are the right
  /// bytes &mdash; the stream stays open so the library is loaded from what was hashed.</summary>
  private FileStream? OpenPinnedIfHashMatches(string path, out string actualSha256)
  {
    var stream = OpenWithSharingRetry(path);
    var keep = false;
    try
    {
      actualSha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
      keep = string.Equals(actualSha256, _expectedSha256, StringComparison.Ordinal);
      // On a match the caller owns the returned stream and must dispose it; on a mismatch it is
      // closed here and null comes back, with the actual hash still set for the report.
      return keep ? stream : null;
    }
    finally
    {
      if (!keep)
        stream.Dispose();
    }
  }

  /// <summary>Waits out another process mid-write, which Windows reports as a sharing violation.</summary>
  private FileStream OpenWithSharingRetry(string path)
  {
    for (var attempt = 1;; attempt++)
      try
      {
        // FileShare.Read lets other readers, and the loader itself, open the file while refusing
        // any writer or delete for as long as this stream is open.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 20);
      }
      catch (IOException exception) when (attempt < SharingViolationRetries && IsSharingViolation(exception))
      {
        Sleep(SharingViolationDelay);
      }
  }

  /// <summary>The same wait for the move.</summary>
  private void MoveWithSharingRetry(string source, string destination)
  {
    for (var attempt = 1;; attempt++)
      try
      {
        File.Move(source, destination, overwrite: true);
        return;
      }
      catch (IOException exception) when (attempt < SharingViolationRetries && IsSharingViolation(exception))
      {
        Sleep(SharingViolationDelay);
      }
  }

  private static bool IsSharingViolation(IOException exception)
    => (exception.HResult & 0xFFFF) is NativeMethods.ErrorSharingViolation or NativeMethods.ErrorLockViolation;

  /// <summary>Removes other version folders of the library, but only once each has been idle for
  /// <see cref="PruneMinimumAge"/>.</summary>
  private static void PruneOtherVersions(string currentDirectory, EmbeddedNativeLibrary library)
  {
    try
    {
      var current = Path.TrimEndingDirectorySeparator(currentDirectory);
      var parent = Path.GetDirectoryName(current);
      if (parent is null)
        return;

      var currentName = Path.GetFileName(current);
      foreach (var directory in Directory.EnumerateDirectories(parent, library.VersionFolderPrefix + "*"))
      {
        // Only the folder that was just loaded is skipped, by name and ignoring case; every other
        // prefix-matching folder may be removed once old enough.
        if (string.Equals(Path.GetFileName(directory), currentName, StringComparison.OrdinalIgnoreCase))
          continue;
        // The newer of the folder time and the file time is used, so a folder whose library was
        // written recently is kept for at least one day.
        if (DateTime.UtcNow - LastWriteUtc(directory, library) < PruneMinimumAge)
          continue;
        try
        {
          // Any failure while pruning is swallowed; the library is already loaded and pruning only
          // frees space.
          Directory.Delete(directory, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
          // Removal is an optimisation; an in-use older folder is left for a later run.
        }
      }
    }
    catch (Exception exception) when (IsNonFatal(exception))
    {
    }
  }

  private static DateTime LastWriteUtc(string versionDirectory, EmbeddedNativeLibrary library)
  {
    var directoryTime = Directory.GetLastWriteTimeUtc(versionDirectory);
    var path = Path.Join(versionDirectory, library.FileName);
    if (!File.Exists(path))
      return directoryTime;

    var fileTime = File.GetLastWriteTimeUtc(path);
    return fileTime > directoryTime ? fileTime : directoryTime;
  }

  private static string ComputeFileSha256(string path)
  {
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
    return Convert.ToHexStringLower(SHA256.HashData(stream));
  }

  private static void TryDelete(string path)
  {
    try
    {
      if (File.Exists(path))
        File.Delete(path);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
    }
  }

  /// <summary>
  /// Loads with <c>LOAD_LIBRARY_SEARCH_SYSTEM32</c>, so dependencies resolve from <c>System32</c> only, and returns
  /// the last Win32 error separately when the load fails.
  /// </summary>
  internal static (IntPtr Module, int LastError) LoadLibraryWithError(string path)
  {
    var module = NativeMethods.LoadLibraryExW(path, IntPtr.Zero, LoadLibrarySearchSystem32);
    // The last error is read right after the call, before any other P/Invoke could overwrite it;
    // it is 0 when the load succeeds.
    var error = module == IntPtr.Zero ? Marshal.GetLastPInvokeError() : 0;
    return (module, error);
  }

  private static class NativeMethods
  {
    internal const int ErrorSharingViolation = 32;
    internal const int ErrorLockViolation = 33;

    /// <summary>
    /// kernel32 itself is resolved from System32 only, never from the application folder.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    internal static extern IntPtr LoadLibraryExW(string lpLibFileName, IntPtr hFile, uint dwFlags);
  }
}

/// <summary>A native library whose content is embedded in the managed assembly at build time.</summary>
internal sealed record EmbeddedNativeLibrary(string Name)
{
  internal static readonly EmbeddedNativeLibrary DuckDb = new("duckdb");
  internal static readonly EmbeddedNativeLibrary Sqlite = new("e_sqlite3");

  public string FileName => Name + ".dll";

  public string ResourcePrefix => "TeldeVia.Native." + Name + ".";

  public string VersionFolderPrefix => Name + "-";
}

/// <summary>One directory the resolver may try, in priority order.</summary>
internal sealed record NativeLibraryCandidate(NativeLibraryCandidateKind Kind, string Label, string Directory);
