/*
 * Moves a finished VMware collection with a caller-supplied move and retries it with delays when
 * the failure is a sharing or lock violation. When the move still fails, the disk is not full, the
 * source still exists and the destination is not inside it, every readable file is copied into a
 * free sibling folder and the source is kept. Two snapshots, one before and one after the copy,
 * mark files that changed as omitted. A JSON evidence file in the copy and a warning on the scan
 * result record the outcome.
 */
using System.Collections.Concurrent; using System.Diagnostics; using System.Globalization; using System.Text.Json; using Microsoft.Extensions.Logging; using TeldeVia.Core.Models;
namespace TeldeVia.Core.Helpers;
/// <summary>Recovery copy for critical, unstable VMware collections after the primary move is unsafe.</summary>
internal static class VmwareDirectoryRecovery
{ private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(750), TimeSpan.FromSeconds(2)];
 /// <summary>
 /// CreateNew makes the copy throw if the target file already exists. Flush(true) pushes the data
 /// to disk before the method returns.
 /// </summary>
 private static async Task CopyFileAsync(string source,string target,CancellationToken token)
 { await using var input=new FileStream(source, FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,FileOptions.SequentialScan|FileOptions.Asynchronous); await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,FileOptions.SequentialScan|FileOptions.Asynchronous); await input.CopyToAsync(output,token).ConfigureAwait(false); await output.FlushAsync(token).ConfigureAwait(false); output.Flush(true); }
 /// <summary>
 /// Walks the folder tree recursively and yields files lazily. Any reparse point throws
 /// IOException, which stops the whole walk, not just that entry.
 /// </summary>
 private static IEnumerable<string> EnumerateFiles(string directory)
 { foreach(var child in Directory.EnumerateFileSystemEntries(directory)) { var attributes=File.GetAttributes(child); if((attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Unexpected link in VMware collection; source retained."); if((attributes&FileAttributes.Directory)!=0) foreach(var nested in EnumerateFiles(child)) yield return nested; else yield return child; } }
 /// <summary>
 /// A file whose metadata fails is kept with Length -1 and a default time and is reported to the
 /// callback. Ordinal sorting keeps the order stable.
 /// </summary>
 private static List<FileSnapshot> Snapshot(string source,Func<string,long> getLength, Action<string,Exception>? onMetadataFailure = null)
 { var files=new List<FileSnapshot>(); foreach(var file in EnumerateFiles(source)) { try { var info=new FileInfo(file); files.Add(new(file,getLength(file),info.LastWriteTimeUtc)); } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { files.Add(new(file,-1,default)); onMetadataFailure?.Invoke(file,ex); } } files.Sort((left,right)=>StringComparer.Ordinal.Compare(left.Path,right.Path)); return files; }
 /// <summary>
 /// Lists at most eight type names, outermost first, for example "AggregateException &gt;
 /// IOException".
 /// </summary>
 private static string TypeChain(Exception ex) { var types=new List<string>(); for(Exception? current=ex;current is not null && types.Count<8;current=current.InnerException) types.Add(current.GetType().Name); return string.Join(" > ",types); }
 /// <summary>
 /// If "Out\VM" is taken, this tries "Out\VM_2", then "Out\VM_3", until the name is free.
 /// </summary>
 private static string AvailablePath(string target)
 { var path=target; var n=2; while(Directory.Exists(path) || File.Exists(path)) { path=target+"_"+n.ToString(CultureInfo.InvariantCulture); n++; } return path; }
 private sealed record FileSnapshot(string Path,long Length,DateTime WriteTime);
 /// <summary>
 /// On Windows the HResult must be a Win32 HRESULT (high word 0x8007) and its low word must be one
 /// of the listed codes. Elsewhere the whole HResult is compared.
 /// </summary>
 private static bool IsTransient(Exception ex)
 { const int ERROR_SHARING_VIOLATION=32,ERROR_LOCK_VIOLATION=33,EBUSY=16; var code=ex.HResult & 0xFFFF; return OperatingSystem.IsWindows() ? (ex.HResult & unchecked((int)0xFFFF0000))==unchecked((int)0x80070000) && code is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION : ex.HResult is EBUSY or 11; }
 private static bool IsDiskFull(Exception ex)
 { const int ENOSPC=28; var code=ex.HResult & 0xFFFF; return OperatingSystem.IsWindows() ? (ex.HResult & unchecked((int)0xFFFF0000))==unchecked((int)0x80070000) && code is 39 or 112 : ex.HResult==ENOSPC || (!OperatingSystem.IsWindows() && ex.HResult==122); }
 /// <summary>
 /// Recurses to the innermost exception, so a wrapped IOException is the one that gets classified.
 /// </summary>
 private static Exception Original(Exception ex)
 { return ex.InnerException is null? ex : Original(ex.InnerException); }
 private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
 /// <summary>
 /// The appended separator stops "C:\VM" from matching "C:\VM2\x". Case is ignored only on Windows.
 /// </summary>
 private static bool IsWithin(string path,string root)=>path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar,PathComparison);
 /// <summary>
 /// Moves the finished collection with the caller's move, retrying sharing and lock violations.
 /// When the move still fails, and the disk is not full, the files are copied to a free folder
 /// beside the destination instead, the source is kept, and what was copied is recorded in
 /// VMwareHandoffRecovery.json and in the result's warnings. Returns where the data now is.
 /// </summary>
 internal static async Task<string> FinalizeAsync(string source,string destination,ScanResult result,ILogger logger,Func<string,string,Task<string>> move,CancellationToken token)
 { Exception failure;
   // Attempts 0–2 can retry after 250 ms, 750 ms and 2 s. A fourth failure falls to the second
   // catch. If neither filter matches, the exception propagates.
   for(var attempt=0;;attempt++)
   { try { return await move(source,destination).ConfigureAwait(false); }
     catch(Exception ex) when(attempt<RetryDelays.Length && IsTransient(Original(ex))) { logger.LogWarning("VMware directory move hit a transient error ({Types}); retry {Attempt}",TypeChain(ex),attempt+1); await Task.Delay(RetryDelays[attempt],token).ConfigureAwait(false); }
     catch(Exception ex) when(!IsDiskFull(Original(ex)) && Directory.Exists(source) && !IsWithin(destination,source)) { failure=ex; break; } }
   // Failure is always assigned here, because the loop only breaks after setting it.
   var original=Original(failure); var target=AvailablePath(destination); var omitted=new ConcurrentBag<string>(); var copied=0; long bytes=0; var clock=Stopwatch.StartNew();
   logger.LogWarning(failure,"VMware directory move failed ({Types}); copying the collection to {Target} and keeping the source",TypeChain(failure),target);
   // Files whose metadata could not be read go straight into the omitted set.
   var before=Snapshot(source,file=>new FileInfo(file).Length,(file,_)=>omitted.Add(file));
   // Only files with a known length are copied. Folders are created per file, so empty folders are
   // not recreated.
   foreach(var file in before.Where(file=>file.Length>=0))
   { var copy=Path.Combine(target,Path.GetRelativePath(source,file.Path)); Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
     // Disk-full errors are not caught and end the recovery with an exception.
     try { await CopyFileAsync(file.Path,copy,token).ConfigureAwait(false); copied++; bytes+=file.Length; }
     catch(Exception ex) when((ex is IOException or UnauthorizedAccessException) && !IsDiskFull(ex)) { omitted.Add(file.Path); logger.LogWarning("VMware recovery copy left out a file ({Types})",TypeChain(ex)); } }
   // A file that changed while it was copied may be torn, so it counts as omitted; the source keeps it.
   var after=Snapshot(source,file=>new FileInfo(file).Length).ToDictionary(file=>file.Path,StringComparer.Ordinal);
   // Record equality compares path, length and write time. A file that disappeared, changed, or
   // whose metadata now fails (-1) counts as omitted.
   foreach(var file in before.Where(file=>file.Length>=0 && (!after.TryGetValue(file.Path,out var now) || now!=file))) omitted.Add(file.Path);
   // The same file can be added more than once, so duplicates are removed. The paths are made
   // relative to the source and sorted.
   var omittedFiles=omitted.Distinct(StringComparer.Ordinal).Select(file=>Path.GetRelativePath(source,file)).Order(StringComparer.Ordinal).ToArray();
   // Only the first ten omitted paths are kept as examples. The source-retained flag is always
   // true on this path.
   var evidence=new VmwareHandoffEvidence(1,result.Id,"copy",copied,bytes,omittedFiles.Length,omittedFiles.Take(10).ToArray(),original.GetType().Name,original.HResult,true);
   await File.WriteAllTextAsync(Path.Combine(target,"VMwareHandoffRecovery.json"),JsonSerializer.Serialize(evidence,VmwareHandoffJsonContext.Default.VmwareHandoffEvidence),token).ConfigureAwait(false);
   logger.LogInformation("VMware recovery copy finished: {Copied} files, {Bytes} bytes, {Omitted} omitted in {Elapsed}",copied,bytes,omittedFiles.Length,clock.Elapsed);
   AddWarning(result,omittedFiles.Length>0
     ? $"{ScanPathHelper.VmwarePartialHandoffWarningPrefix} {copied} file(s); {omittedFiles.Length} file(s) could not be copied and remain in the original folder."
     : $"VMware directory handoff recovered by copying {copied} file(s); the original folder was kept.");
   return target; }
 /// <summary>
 /// Appends to any existing scan message on a new line instead of replacing it.
 /// </summary>
 private static void AddWarning(ScanResult result,string message)
 { result.HasNonFatalWarnings=true; result.ScanMessage=string.IsNullOrWhiteSpace(result.ScanMessage)?message:result.ScanMessage+Environment.NewLine+message; }
}
/// <summary>
/// Serialized through the generated JSON context into VMwareHandoffRecovery.json in the copy
/// folder.
/// </summary>
internal sealed record VmwareHandoffEvidence(int SchemaVersion, Guid ScanId, string Method, int CopiedFiles, long CopiedBytes, int OmittedFiles, string[] OmittedExamples, string OriginalExceptionType, int OriginalHResult, bool SourceRetained);
