/*
 * Collects File System Analytics files from a PowerScale cluster over SSH into a local folder. It
 * opens an SSH client for shell commands and an SCP client for transfers, then logs a few
 * read-only diagnostics. It lists the remote directory with a shell script that prints
 * NUL-separated size and name pairs, and downloads the files one at a time. Between listing and
 * downloading, the list passes through four filters in order: Windows-unsafe or colliding names, a
 * per-file size cap, whole-SQLite-set exclusion and a free-space plan, and each filter's rejects
 * add to one running skipped count. Every path returns the result object, and exceptions are
 * turned into an error message rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using TeldeVia.Core.Utils;

namespace TeldeVia.DataCollection.Storage.PowerScale;
using File = System.IO.File;

internal class PowerScaleFSASSHService
{
    private readonly ILogger<PowerScaleFSASSHService> _logger;
    private const string FSA_DIRECTORY_PATH = "/ifs/.ifsvar/modules/fsa/pub/latest";
    private const int SSH_PORT = 22;
    private const int CONNECTION_TIMEOUT_SECONDS = 30;
    private const int OPERATION_TIMEOUT_SECONDS = 300; // 5 minutes
    /// <summary>
    /// 1,610,612,736 is 1.5 × 1,073,741,824. A listed file larger than this is skipped in
    /// CollectFSAFilesAsync, and KeepWholeUnits then drops its SQLite companions as well.
    /// </summary>
    private const long MAX_FILE_SIZE_BYTES = 1_610_612_736; // ~1.5 GiB, safety upper limit per file

    /// <summary>
    /// The optional delegate replaces the drive query that PlanDownloads uses. When it is omitted,
    /// this instance's ProbeFreeSpace is used, which reads the real local drive and can return
    /// null.
    /// </summary>
    internal PowerScaleFSASSHService(ILogger<PowerScaleFSASSHService> logger,
        Func<string, FsaFreeSpace>? probeFreeSpace = null)
    {
        _logger = logger;
        _probeFreeSpace = probeFreeSpace ?? ProbeFreeSpace;
    }

    /// <summary>
    /// Called exactly once per PlanDownloads. A null result means free space is unknown, and then
    /// every file is planned.
    /// </summary>
    private readonly Func<string, FsaFreeSpace?> _probeFreeSpace;

    /// <summary>
    /// Download holds the files to fetch, in priority-and-unit order. SkippedForSpace holds whole
    /// units that did not fit. Warning is non-null only when at least one file was skipped for
    /// space.
    /// </summary>
    internal sealed record FsaDownloadPlan(
        IReadOnlyList<FsaRemoteFile> Download,
        IReadOnlyList<FsaRemoteFile> SkippedForSpace,
        string? Warning);

    /// <summary>
    /// Orders the files by download unit and keeps the plan within the free space of the
    /// local drive. The db, journal, WAL and shared-memory files of one database travel as a
    /// unit — a copy missing one of them is a torn, unusable set — so a unit that no longer
    /// fits is skipped whole, while plain files are planned on their own.
    /// </summary>
    internal FsaDownloadPlan PlanDownloads(IReadOnlyList<FsaRemoteFile> files, string localDir)
    {
        // Files are grouped by UnitName, so "a.db", "a.db-wal" and "a.db-shm" form one unit keyed
        // "a.db". Units are sorted by PriorityOf and then by key. Within a unit, the shortest name
        // comes first, so the database precedes its companions.
        var units = files
            .GroupBy(f => UnitName(f.Name), StringComparer.Ordinal)
            .OrderBy(g => PriorityOf(g.Key))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.OrderBy(f => f.Name.Length).ThenBy(f => f.Name, StringComparer.Ordinal).ToList())
            .ToList();
        // The flattened list keeps unit order. Negative sizes are clamped to zero in this total
        // and in every later sum, so one bad size cannot shrink the amount that needs space.
        var ordered = units.SelectMany(u => u).ToList();
        var totalBytes = ordered.Sum(f => Math.Max(0L, f.Size));

        // When the probe returns null there is nothing to compare against, so the whole ordered
        // list is returned and nothing is skipped.
        var space = _probeFreeSpace(localDir);
        if (space == null)
        {
            _logger.LogInformation(
                $"{LogHeader}: Download plan for {{FileCount}} FSA files: {{TotalBytes}} bytes to download; free space unknown, downloading all",
                ordered.Count, totalBytes);
            return new FsaDownloadPlan(ordered, Array.Empty<FsaRemoteFile>(), null);
        }

        // remainingBytes can be negative when the total exceeds free space. It is only logged,
        // together with its percentage of the drive size. The decision itself comes from
        // FsaFreeSpaceRule.Fits.
        var fitsAll = FsaFreeSpaceRule.Fits(totalBytes, space);
        var remainingBytes = space.AvailableBytes - totalBytes;
        _logger.LogInformation(
            $"{LogHeader}: Download plan for {{FileCount}} FSA files: {{TotalBytes}} bytes to download, {{RequiredBytes}} bytes free needed ({{Multiplier}} x size + {{ReserveBytes}} reserve); drive {{Location}} has {{DriveTotalBytes}} bytes, {{FreeBytes}} free; {{RemainingBytes}} bytes ({{RemainingPercent:F1}}%) would remain free after the downloads; fits all: {{FitsAll}}",
            ordered.Count, totalBytes, FsaFreeSpaceRule.RequiredFreeBytes(totalBytes), FsaFreeSpaceRule.SizeMultiplier, FsaFreeSpaceRule.ReserveBytes,
            space.Location, space.TotalBytes, space.AvailableBytes, remainingBytes,
            FsaFreeSpaceRule.PercentOf(remainingBytes, space.TotalBytes), fitsAll);
        if (fitsAll)
        {
            return new FsaDownloadPlan(ordered, Array.Empty<FsaRemoteFile>(), null);
        }

        // This is a greedy pass over units in priority order. downloadedBytes grows only when a
        // unit is accepted, so a small unit that comes after a rejected large one is still tested.
        var download = new List<FsaRemoteFile>();
        var skipped = new List<FsaRemoteFile>();
        long downloadedBytes = 0;
        foreach (var unit in units)
        {
            var unitBytes = unit.Sum(f => Math.Max(0L, f.Size));
            // Each test is cumulative. With accepted units totalling 10 bytes, a 50-byte unit is
            // tested as 60. If that is rejected, a following 5-byte unit is tested as 15, not 65.
            if (FsaFreeSpaceRule.Fits(downloadedBytes + unitBytes, space))
            {
                download.AddRange(unit);
                downloadedBytes += unitBytes;
                continue;
            }

            // The required figure includes everything already planned, because that is the total
            // the Fits check rejected. It is logged once for each file of the skipped unit.
            var requiredBytes = FsaFreeSpaceRule.RequiredFreeBytes(downloadedBytes + unitBytes);
            foreach (var skippedFile in unit)
            {
                skipped.Add(skippedFile);
                _logger.LogWarning(
                    $"{LogHeader}: Skipping {{FileName}} ({{SizeBytes}} bytes): not enough free space on {{Location}}; {{RequiredBytes}} bytes free needed with the files already planned, {{FreeBytes}} free",
                    skippedFile.Name, skippedFile.Size, space.Location, requiredBytes, space.AvailableBytes);
            }
        }

        // The warning compares the skipped bytes with the full total. CollectFSAFilesAsync shows
        // it to the user through UserWarnings.
        var skippedBytes = skipped.Sum(f => Math.Max(0L, f.Size));
        var warning = skipped.Count == 0
            ? null
            : FsaFreeSpaceRule.DescribeSkippedForSpace(skipped.Count, skippedBytes, totalBytes, space);
        return new FsaDownloadPlan(download, skipped, warning);
    }

    /// <summary>
    /// Size comes from the remote listing. ParseFsaListing accepts only unsigned digits, so a
    /// parsed size is never negative.
    /// </summary>
    internal sealed record FsaRemoteFile(string Name, long Size);

    /// <summary>
    /// A download unit is either a database with its companions — the db itself plus the
    /// -journal, -wal and -shm files belonging to it together — or one plain file. A set
    /// copied without all of its pieces is unusable, so a unit is never split by the size
    /// or disk-space filters: each keeps or drops its companions together.
    /// </summary>
    internal static IReadOnlyList<FsaRemoteFile> KeepWholeUnits(
        IReadOnlyList<FsaRemoteFile> candidates,
        IEnumerable<string> excludedNames,
        out IReadOnlyList<FsaRemoteFile> dropped)
    {
        // Excluded names are mapped to their unit before matching. Excluding "a.db-wal" therefore
        // drops every candidate whose unit is "a.db", including "a.db" and "a.db-shm". Matching is
        // ordinal and case-sensitive.
        var excluded = new HashSet<string>(excludedNames.Select(UnitName), StringComparer.Ordinal);
        var kept = new List<FsaRemoteFile>();
        var skipped = new List<FsaRemoteFile>();
        foreach (var candidate in candidates)
        {
            (excluded.Contains(UnitName(candidate.Name)) ? skipped : kept).Add(candidate);
        }

        dropped = skipped;
        return kept;
    }

    /// <summary>
    /// Only one suffix is ever stripped per name, the first in this order that matches.
    /// </summary>
    private static readonly string[] SqliteCompanionSuffixes = { "-journal", "-wal", "-shm" };

    /// <summary>
    /// The database a SQLite file belongs to: the file itself for a database, its stem for a
    /// companion. Case and extension are kept as written — SQLite names are case-sensitive.
    /// </summary>
    private static string UnitName(string name)
    {
        foreach (var suffix in SqliteCompanionSuffixes)
        {
            // The length check keeps a name that is only a suffix, such as "-wal", as its own unit
            // instead of reducing it to an empty string. For example, "stats_all.db-journal"
            // becomes "stats_all.db".
            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.Ordinal))
            {
                return name[..^suffix.Length];
            }
        }

        return name;
    }

    /// <summary>
    /// Units named here are planned first, in this order, so they get free space before any other
    /// file. The same three names are checked in the diagnostics.
    /// </summary>
    private static readonly string[] PriorityFileNames =
    {
        "results.db", "stats_all.db", "system_squash_map.db"
    };

    /// <summary>
    /// Matching ignores case, while grouping in PlanDownloads does not. "Results.db" still gets
    /// index 0. Any unlisted name gets 3, which sorts after all three listed names.
    /// </summary>
    private static int PriorityOf(string name)
    {
        var index = Array.FindIndex(PriorityFileNames, candidate =>
            string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : PriorityFileNames.Length;
    }

    /// <summary>
    /// Probes free space rooted at the working directory's drive so the plan reflects the
    /// disk the downloads will actually land on. The path is made fully qualified first so
    /// that a relative output directory still names its root. Returns null when the drive
    /// cannot be queried (removed media, bad path, missing permission), so a collection
    /// still downloads everything when space cannot be determined.
    /// </summary>
    private FsaFreeSpace? ProbeFreeSpace(string localDir)
    {
        try
        {
            // The path is made absolute before its root is taken, so a relative "out\fsa" with C:
            // as the current drive yields "C:\". If GetPathRoot returns null, the raw directory is
            // handed to DriveInfo instead.
            var root = Path.GetPathRoot(Path.GetFullPath(localDir)) ?? localDir;
            var drive = new DriveInfo(root);
            return new FsaFreeSpace(drive.AvailableFreeSpace, root, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or SecurityException)
        {
            // Only the listed exception types are caught. Any other exception from DriveInfo
            // propagates out of PlanDownloads.
            _logger.LogWarning(ex,
                $"{LogHeader}: Could not determine free space for the FSA download folder; downloading without a disk-space check");
            return null;
        }
    }

    /// <summary>
    /// Splits the listing into names that can be written as local files and names that are skipped.
    /// Input order is kept, and for duplicates that differ only in case, the first occurrence wins.
    /// </summary>
    internal static (IReadOnlyList<FsaRemoteFile> Downloadable, IReadOnlyList<string> Skipped) SelectLocalDownloads(
        IReadOnlyList<FsaRemoteFile> files)
    {
        var downloadable = new List<FsaRemoteFile>();
        var skipped = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var name = file.Name;
            // A null or empty name is still reported, as an empty string, so the skipped count
            // includes it.
            if (string.IsNullOrEmpty(name))
            {
                skipped.Add(name ?? string.Empty);
                continue;
            }

            // The stem is the text before the first dot, with trailing spaces removed. "con .txt"
            // yields "con", and "COM1.log" yields "COM1".
            var stem = name.Split('.')[0].TrimEnd(' ');
            // Reserved device stems are matched without regard to case. COM and LPT count only at
            // length 4 with a digit 1 to 9 or a superscript 1 to 3 as the fourth character, so
            // "COM0" and "COM10" pass.
            var windowsReserved = stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
                                  stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                                  stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
                                  stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                                  stem.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
                                  stem.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
                                  (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                                                        stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                                   "123456789¹²³".Contains(stem[3]));
            // seen.Add is evaluated last and only when every earlier test is false. A rejected
            // name therefore never claims its spelling, and of "A.db" and "a.db" the second is
            // skipped as a collision.
            var unsafeName = name.Length > 255 ||
                             name.EndsWith(' ') ||
                             name.EndsWith('.') ||
                             name.Any(c => c < ' ' || "<>:\"/\\|?*".Contains(c)) ||
                             windowsReserved ||
                             !seen.Add(name);
            if (unsafeName)
            {
                skipped.Add(name);
                continue;
            }

            downloadable.Add(file);
        }

        return (downloadable, skipped);
    }

    /// <summary>
    /// Folds download-side outcomes — files skipped for a disk-space or integrity reason
    /// after their size was measured, and downloads that failed mid-transfer — into the
    /// result the processor reads. A collection that skipped files is a partial one even
    /// when at least one file made it: handing the processor a folder whose surviving set
    /// has no <c>stats_all.db</c>/<c>results.db</c> produces the "unable to open database
    /// file" stacktrace users see instead of a meaningful error.
    /// </summary>
    internal static FSASSHProgress CompleteDownloadResult(
        FSASSHCollectionResult result, int downloadedCount, int skippedCount)
    {
        // IsSuccessful needs only one downloaded file, so a partial collection still counts as
        // successful. The Phase value distinguishes it.
        result.FilesCollected = downloadedCount;
        result.IsSuccessful = downloadedCount > 0;
        // ??= keeps any message set earlier, such as the filename-skip message. The
        // downloaded-count text is written only when no message exists yet.
        result.ErrorMessage ??= downloadedCount == 0
            ? "No files were successfully downloaded"
            : null;

        // With 5 listed files, 3 downloaded and 2 skipped, the phase is "Partial" and the message
        // reads "Downloaded 3/5 FSA files (skipped 2)". With 0 downloaded, the phase is "Failed".
        return new FSASSHProgress
        {
            Phase = !result.IsSuccessful ? "Failed" :
                downloadedCount < result.TotalFiles ? "Partial" : "Completed",
            Message = $"Downloaded {downloadedCount}/{result.TotalFiles} FSA files (skipped {skippedCount})",
            Percentage = 100,
            FilesProcessed = downloadedCount,
            TotalFiles = result.TotalFiles,
        };
    }

    private const string LogHeader = "PowerScale FSA SSH";

    /// <summary>
    /// Quotes an absolute OneFS path for the remote shell. Relative paths and paths
    /// containing NUL characters are rejected.
    /// </summary>
    internal static string QuoteRemotePath(string path)
    {
        // Rejects null or empty paths, paths not starting with '/', and paths containing NUL,
        // before the ShellQuote transform from SSH.NET is applied to the path.
        if (string.IsNullOrEmpty(path) || !path.StartsWith('/') || path.Contains('\0'))
        {
            throw new ArgumentException("OneFS paths must be absolute and contain no NUL characters.",
                nameof(path));
        }

        return RemotePathTransformation.ShellQuote.Transform(path);
    }

    // `stat -f %z` returns one authoritative byte size for every filesystem entry type.
    // The NUL separators are transported safely by SSH.NET and cannot appear in a file name.
    internal static string BuildFsaListingCommand(string directory) =>
        "sh -c " + RemotePathTransformation.ShellQuote.Transform(
            "LC_ALL=C; export LC_ALL; " +
            "d=$1; [ -d \"$d\" ] && [ -r \"$d\" ] && [ -x \"$d\" ] || exit 1; " +
            "for f in \"$d\"/* \"$d\"/.[!.]* \"$d\"/..?*; do " +
            "if [ -f \"$f\" ] && [ ! -L \"$f\" ]; then " +
            "n=$(stat -f %z \"$f\") || exit 1; " +
            "printf '%s\\000%s\\000' \"$n\" \"${f##*/}\"; " +
            "fi; done") + " sh " + QuoteRemotePath(directory);

    /// <summary>
    /// Parses the output of BuildFsaListingCommand, where each file is written as size, NUL, name,
    /// NUL. Any malformed entry rejects the whole listing with InvalidDataException instead of
    /// returning a partial list.
    /// </summary>
    internal static IReadOnlyList<FsaRemoteFile> ParseFsaListing(string listing)
    {
        var result = new List<FsaRemoteFile>();
        // An empty listing means the script found no regular files. It is returned as an empty
        // list and is not treated as malformed.
        if (listing.Length == 0)
        {
            return result;
        }

        // Well-formed output ends with a NUL, so the split yields an empty last part and an odd
        // count. For example, "10\0a.db\05\0b\0" splits into five parts.
        var parts = listing.Split('\0');
        // A missing final NUL or an even part count means truncated output, and it is rejected
        // before any entry is read.
        if (parts[^1].Length != 0 || parts.Length % 2 != 1)
        {
            throw new InvalidDataException("Incomplete OneFS file listing.");
        }

        // Parts are read in size-then-name pairs, stopping before the trailing empty part.
        for (var i = 0; i < parts.Length - 1; i += 2)
        {
            var name = parts[i + 1];
            // NumberStyles.None allows digits only, so signs, spaces and values above
            // long.MaxValue fail TryParse. Names that are empty, "." or "..", or that contain '/'
            // could escape or misname the local folder, so they are refused.
            if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var size) ||
                string.IsNullOrEmpty(name) || name is "." or ".." || name.Contains('/'))
            {
                throw new InvalidDataException("Invalid OneFS file listing entry.");
            }

            result.Add(new FsaRemoteFile(name, size));
        }

        return result;
    }

    /// <summary>
    /// Collects FSA (File System Analytics) data files via native SSH.NET from PowerScale.
    /// </summary>
    /// <param name="hostname">PowerScale cluster hostname or IP address</param>
    /// <param name="username">SSH username for authentication</param>
    /// <param name="password">SSH password for authentication</param>
    /// <param name="localDirectory">Local directory to store downloaded FSA files</param>
    /// <param name="remoteDirectoryPath">OneFS path of the published FSA directory.</param>
    /// <param name="progress">Optional progress reporter</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>SSH collection result with success status and file count</returns>
    internal async Task<FSASSHCollectionResult> CollectFSAFilesAsync(
        string hostname,
        string username,
        string password,
        string localDirectory,
        string remoteDirectoryPath,
        IProgress<FSASSHProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Starts as a failure with zero counts. Each later step overwrites the fields it settles,
        // and the object is returned on every path.
        var result = new FSASSHCollectionResult
        {
            IsSuccessful = false,
            FilesCollected = 0,
            TotalFiles = 0,
            ErrorMessage = null
        };

        _logger.LogInformation($"{LogHeader}: Starting FSA file collection from {{Hostname}}", hostname);

        try
        {
            // Creating the local folder first means ProbeFreeSpace and File.Create later find it.
            // If creation fails, the general catch reports it.
            Directory.CreateDirectory(localDirectory);

            progress?.Report(new FSASSHProgress
            {
                Phase = "Connecting",
                Message = "Establishing SSH connection",
                Percentage = 5
            });

            // Both clients are built from this connection info, which uses password authentication
            // on port 22 with an initial 30-second timeout.
            var connectionInfo = new ConnectionInfo(hostname, SSH_PORT, username,
                new PasswordAuthenticationMethod(username, password))
            {
                Timeout = TimeSpan.FromSeconds(CONNECTION_TIMEOUT_SECONDS)
            };

            using var sshClient = new SshClient(connectionInfo);

            // ShellQuote makes SCP quote remote paths for the remote shell, matching
            // QuoteRemotePath used for the SSH commands.
            using var scpClient = new ScpClient(connectionInfo)
            {
                RemotePathTransformation = RemotePathTransformation.ShellQuote
            };

            // The 300-second value is applied after construction and before connecting.
            // ConnectWithTimeoutAsync still limits each connect with its own 30-second timer.
            sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(OPERATION_TIMEOUT_SECONDS);
            scpClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(OPERATION_TIMEOUT_SECONDS);

            _logger.LogDebug($"{LogHeader}: Connecting to {{Hostname}}:{{Port}} as {{Username}}",
                hostname, SSH_PORT, username);

            // The SSH client connects first. Any failure here throws into the typed catches below,
            // before anything is listed.
            await ConnectWithTimeoutAsync(sshClient, ct);
            await ConnectWithTimeoutAsync(scpClient, ct);

            _logger.LogInformation($"{LogHeader}: Successfully connected to {{Hostname}}", hostname);

            // --- RUN DIAGNOSTICS ---
            _logger.LogInformation($"{LogHeader}: Running diagnostics on target folder: {{RemotePath}}",
                remoteDirectoryPath);

            // 1. List the folder
            var lsCommand = sshClient.CreateCommand($"ls -l {QuoteRemotePath(remoteDirectoryPath)}");
            // The four diagnostic steps only write to the log. Their exit statuses and output
            // never change the result or stop the collection.
            var lsResult = await ExecuteCommandAsync(lsCommand, ct);

            if (lsCommand.ExitStatus == 0)
            {
                _logger.LogInformation($"{LogHeader}: Directory listing for '{{Path}}':\n{{Result}}",
                    remoteDirectoryPath, lsResult);
            }
            else
            {
                _logger.LogWarning(
                    $"{LogHeader}: Could not list directory '{{Path}}'. Exit code: {{ExitStatus}}. Error: {{Error}}",
                    remoteDirectoryPath, lsCommand.ExitStatus, lsCommand.Error);
            }

            // 2. Check file access for results.db, stats_all.db, system_squash_map.db
            var dbFiles = new[] { "results.db", "stats_all.db", "system_squash_map.db" };
            // Each check sends a quoted full path to test -r. The echoed PASSED or FAILED text is
            // logged, and stderr is logged separately when present.
            foreach (var dbFile in dbFiles)
            {
                var targetFile = $"{remoteDirectoryPath}/{dbFile}";
                var testCommand =
                    sshClient.CreateCommand(
                        $"test -r {QuoteRemotePath(targetFile)} && echo 'Read test PASSED' || echo 'Read test FAILED'");
                var testResult = await ExecuteCommandAsync(testCommand, ct);
                _logger.LogInformation($"{LogHeader}: Read permission check for '{{File}}': {{Result}}",
                    targetFile, testResult.Trim());

                if (!string.IsNullOrEmpty(testCommand.Error))
                {
                    _logger.LogWarning(
                        $"{LogHeader}: Read permission check for '{{File}}' produced an error: {{Error}}",
                        targetFile, testCommand.Error);
                }
            }

            // 3. Check current user identity
            var whoamiCommand = sshClient.CreateCommand("whoami");
            var whoamiResult = await ExecuteCommandAsync(whoamiCommand, ct);
            _logger.LogInformation($"{LogHeader}: Connected as user: {{User}}", whoamiResult.Trim());

            // 4. Check if the directory literally exists
            var checkDirCommand = sshClient.CreateCommand(
                $"test -d {QuoteRemotePath(remoteDirectoryPath)} && echo 'Directory exists' || echo 'Directory does not exist'");
            var checkDirResult = await ExecuteCommandAsync(checkDirCommand, ct);
            _logger.LogInformation($"{LogHeader}: Directory existence check for '{{Path}}': {{Result}}",
                remoteDirectoryPath, checkDirResult.Trim());

            _logger.LogInformation($"{LogHeader}: Diagnostics finished.");

            progress?.Report(new FSASSHProgress
            {
                Phase = "Discovering",
                Message = "Discovering FSA files",
                Percentage = 15
            });

            // The listing script receives the directory as a quoted positional argument instead of
            // embedding it in the script text. It exits with status 1 when the directory is not a
            // readable, searchable directory or when stat fails.
            var command = sshClient.CreateCommand(BuildFsaListingCommand(remoteDirectoryPath));
            var simpleResult = await ExecuteCommandAsync(command, ct);

            // Any nonzero status is reported as a missing or inaccessible directory. The early
            // return leaves IsSuccessful false and TotalFiles 0.
            if (command.ExitStatus != 0)
            {
                _logger.LogWarning($"{LogHeader}: FSA directory {{Directory}} not found or not accessible",
                    remoteDirectoryPath);
                result.ErrorMessage = $"FSA directory {remoteDirectoryPath} not found or not accessible. " +
                                      "FSA may not be enabled or user lacks permissions.";
                return result;
            }

            // A malformed listing throws InvalidDataException, which reaches the general catch as
            // an unexpected error.
            var fsaFiles = ParseFsaListing(simpleResult);
            foreach (var file in fsaFiles)
            {
                _logger.LogInformation(
                    $"{LogHeader}: Found {{FileName}} ({{SizeBytes}} bytes)",
                    file.Name, file.Size);
            }

            // TotalFiles counts every listed file, including those skipped later. Progress
            // percentages and the final phase are measured against it.
            result.TotalFiles = fsaFiles.Count;
            
            // An empty directory is reported as success with an explanatory message and
            // FilesCollected of 0.
            if (result.TotalFiles == 0)
            {
                _logger.LogInformation("PowerScale FSA SSH: No FSA files found in {Directory}",
                    remoteDirectoryPath);
                result.IsSuccessful = true; // No files to collect is not an error
                result.ErrorMessage = "No FSA files found - FSA directory is empty";
                return result;
            }

            _logger.LogInformation($"{LogHeader}: Found {{FileCount}} FSA files to download",
                result.TotalFiles);

            progress?.Report(new FSASSHProgress
            {
                Phase = "Downloading",
                Message = $"Downloading {result.TotalFiles} FSA files",
                Percentage = 25,
                FilesProcessed = 0,
                TotalFiles = result.TotalFiles
            });

            // 5. Download each FSA file via SCP
            var downloadedCount = 0;
            var skippedCount = 0;
            var downloadTasks = new List<Task>();
            // With a count of one, the download tasks created below run strictly one after
            // another.
            var semaphore =
                new SemaphoreSlim(1); // Sequential download for FSA SSH to avoid overwhelming the cluster
            // The name filter runs first, so later filters see only names that can be written
            // locally. Skipped names are serialized as JSON strings in the log.
            var localSelection = SelectLocalDownloads(fsaFiles);
            skippedCount = localSelection.Skipped.Count;

            foreach (var skippedName in localSelection.Skipped)
            {
                _logger.LogWarning(
                    $"{LogHeader}: Skipping unsupported or colliding Windows filename {{FileName}}",
                    JsonSerializer.Serialize(skippedName));
            }

            if (skippedCount > 0)
            {
                result.ErrorMessage =
                    $"Skipped {skippedCount} files with unsupported or colliding Windows filenames; see collection log.";
            }

            // Size and disk-space filtering run on the safe subset only: the skipped names
            // must also shield their SQLite companions (see KeepWholeUnits).
            var sizeAcceptedFiles = new List<FsaRemoteFile>();
            // This list begins with the name-filtered names and then gains the oversized ones.
            // Both kinds are passed to KeepWholeUnits as exclusions, even though neither kind is
            // among the candidates.
            var skippedBeforeKeep = new List<string>(localSelection.Skipped);
            foreach (var file in localSelection.Downloadable)
            {
                if (file.Size > MAX_FILE_SIZE_BYTES)
                {
                    _logger.LogWarning($"{LogHeader}: Skipping {{FileName}} - size {{SizeBytes}} exceeds the download limit", file.Name, file.Size);
                    skippedCount++;
                    skippedBeforeKeep.Add(file.Name);
                    continue;
                }

                sizeAcceptedFiles.Add(file);
            }

            // Companions of any excluded name are removed here and added to the skipped count, so
            // a database never arrives without its journal, WAL or shared-memory file.
            var afterWholeUnits = KeepWholeUnits(sizeAcceptedFiles, skippedBeforeKeep, out var droppedAlongside);
            foreach (var file in droppedAlongside)
            {
                _logger.LogWarning(
                    $"{LogHeader}: Skipping {{FileName}} ({{SizeBytes}} bytes): another file in its SQLite set was not collected",
                    file.Name, file.Size);
                skippedCount++;
            }

            // The space plan runs last, on what remains. Only its Warning becomes a user warning,
            // while its skips add to the count.
            var plan = PlanDownloads(afterWholeUnits, localDirectory);
            skippedCount += plan.SkippedForSpace.Count;
            if (plan.Warning != null)
            {
                result.UserWarnings = new List<string> { plan.Warning };
            }

            foreach (var file in plan.Download)
            {
                // Cancellation stops new downloads from being queued. Tasks already created still
                // run, and each one waits on the semaphore with the same token.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // The callback runs only after a successful transfer, so downloadedCount counts
                // completed files and never counts attempts.
                var downloadTask = DownloadFileAsync(scpClient, file.Name,
                    localDirectory, remoteDirectoryPath, semaphore, ct, downloaded =>
                    {
                        var currentCount = Interlocked.Increment(ref downloadedCount);
                        // Progress runs from 25 to 90. With 4 listed files, the second download
                        // reports 25 + 32 = 57, and the fourth reports 90.
                        var percentage = 25 + (int)(currentCount * 65.0 / result.TotalFiles);
                        progress?.Report(new FSASSHProgress
                        {
                            Phase = "Downloading",
                            Message = $"Downloaded {downloaded} ({currentCount}/{result.TotalFiles})",
                            Percentage = percentage,
                            FilesProcessed = currentCount,
                            TotalFiles = result.TotalFiles
                        });
                        _logger.LogDebug($"{LogHeader}: Downloaded {{FileName}} ({{Count}}/{{Total}})", downloaded, currentCount, result.TotalFiles);
                    });
                downloadTasks.Add(downloadTask);
            }

            // Per-file failures are handled inside DownloadFileAsync. Any exception that escapes,
            // such as a cancellation during a retry delay, lands in the catches below.
            await Task.WhenAll(downloadTasks);

            // The final progress report is built here from the counts. It is sent only after the
            // summary logs, at the end of the try block.
            var complete = CompleteDownloadResult(result, downloadedCount, skippedCount);

            if (skippedCount > 0)
            {
                _logger.LogInformation(
                    $"{LogHeader}: Skipped {{SkippedCount}} files due to filename, size or disk space constraints", skippedCount);
            }

            foreach (var warning in result.UserWarnings)
            {
                _logger.LogWarning($"{LogHeader}: {{Warning}}", warning);
            }

            if (result.IsSuccessful)
            {
                _logger.LogInformation(
                    $"{LogHeader}: Successfully collected {{FilesCollected}}/{{TotalFiles}} FSA files (skipped {{SkippedCount}})",
                    result.FilesCollected, result.TotalFiles, skippedCount);
            }

            progress?.Report(complete);
        }
        catch (SocketException ex)
        {
            _logger.LogWarning(
                $"{LogHeader}: Network connection failed: {{Message}}",
                ex.Message);
            result.ErrorMessage = $"Network connection failed: {ex.Message}";
        }
        catch (SshAuthenticationException ex)
        {
            _logger.LogWarning($"{LogHeader}: Authentication failed: {{Message}}",
                ex.Message);
            result.ErrorMessage = $"Authentication failed: {ex.Message}";
        }
        catch (SshConnectionException ex)
        {
            // In SSH.NET, SshAuthenticationException and SshConnectionException derive from
            // SshException, so these handlers must stay ahead of the general SshException one to
            // keep their specific messages.
            _logger.LogWarning($"{LogHeader}: SSH connection failed: {{Message}}",
                ex.Message);
            result.ErrorMessage = $"SSH connection failed: {ex.Message}";
        }
        catch (SshException ex)
        {
            _logger.LogWarning($"{LogHeader}: SSH operation failed: {{Message}}",
                ex.Message);
            result.ErrorMessage = $"SSH operation failed: {ex.Message}";
        }
        catch (OperationCanceledException)
        {
            // This also catches the TaskCanceledException thrown by Task.Run or Task.Delay when
            // the linked token fires.
            _logger.LogInformation($"{LogHeader}: Collection was cancelled");
            result.ErrorMessage = "Collection was cancelled";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{LogHeader}: Unexpected error during FSA file collection");
            result.ErrorMessage = $"Unexpected error: {ex.Message}";
        }

        // The same object is returned on every path. After an exception it keeps whatever counts
        // were already set, with ErrorMessage describing the failure.
        return result;
    }

    /// <summary>
    /// Links caller cancellation with a 30-second timer. The linked token goes to Task.Run, so the
    /// blocking Connect runs on the thread pool.
    /// </summary>
    private async Task ConnectWithTimeoutAsync(BaseClient client, CancellationToken ct)
    {
        using var timeoutCts = new CancellationTokenSource(CONNECTION_TIMEOUT_SECONDS * 1000);
        using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        await Task.Run(() => client.Connect(), combinedCts.Token);
    }

    /// <summary>
    /// Returns the command's standard output. Callers read ExitStatus and Error from the command
    /// object themselves, because a nonzero exit is not thrown.
    /// </summary>
    private async Task<string> ExecuteCommandAsync(SshCommand command, CancellationToken ct)
    {
        using var timeoutCts = new CancellationTokenSource(OPERATION_TIMEOUT_SECONDS * 1000);
        using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        return await Task.Run(() =>
        {
            var result = command.Execute();
            // Failures are logged at debug level only when stderr has text. A silent nonzero exit
            // goes unlogged here.
            if (command.ExitStatus != 0 && !string.IsNullOrEmpty(command.Error))
            {
                _logger.LogDebug(
                    $"{LogHeader}: Command '{{Command}}' failed with exit code {{ExitCode}}: {{Error}}",
                    command.CommandText, command.ExitStatus, command.Error);
            }

            return result;
        }, combinedCts.Token);
    }

    /// <summary>
    /// Makes up to three attempts for one file while holding the shared semaphore. onCompleted is
    /// called only on success, and the local file is removed after the last failure.
    /// </summary>
    private async Task DownloadFileAsync(
        ScpClient scpClient,
        string fileName,
        string localDir,
        string remoteDirectoryPath,
        SemaphoreSlim semaphore,
        CancellationToken ct,
        Action<string> onCompleted)
    {
        // The lease is released when the method returns, after all retries, so the next file waits
        // until this one has finished or given up.
        await using var _ = await semaphore.LeaseAsync(ct);

        const int maxRetries = 2;
        // Attempts run 0 through 2. The filtered catches below apply only to attempts 0 and 1, and
        // attempt 2 falls through to the final catch.
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                var remotePath = $"{remoteDirectoryPath}/{fileName}";
                var localPath = Path.Combine(localDir, fileName);

                using var timeoutCts = new CancellationTokenSource(OPERATION_TIMEOUT_SECONDS * 1000);
                using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

                await Task.Run(() =>
                {
                    // ScpClient uses blocking stream operations, so execute it on the thread pool
                    // and let the linked cancellation token bound the whole transfer.
                    using var fileStream = File.Create(localPath);
                    // File.Create truncates any earlier partial copy, so each retry starts from an
                    // empty file.
                    scpClient.Download(remotePath, fileStream);
                }, combinedCts.Token);

                // Size is read back from disk for the log only. For example, 3,145,728 bytes is
                // logged as 3.00 MB.
                var fileInfo = new FileInfo(localPath);
                var fileSizeMB = fileInfo.Length / 1024.0 / 1024.0;

                _logger.LogInformation(
                    $"{LogHeader}: Successfully downloaded {{FileName}} ({{SizeMB:F2}} MB)",
                    fileName, fileSizeMB);
                onCompleted(fileName);
                return;
            }
            catch (SshConnectionException ex) when (attempt < maxRetries)
            {
                _logger.LogWarning(
                    $"{LogHeader}: Connection error downloading {{FileName}}, attempt {{Attempt}}/{{MaxRetries}}: {{Message}}",
                    fileName, attempt + 1, maxRetries + 1, ex.Message);

                // The pause uses the caller's token. If cancellation happens here, the exception
                // leaves the retry loop and propagates to CollectFSAFilesAsync.
                await Task.Delay(TimeSpan.FromSeconds(1), ct);

                // Attempt to reconnect SCP client
                if (!scpClient.IsConnected)
                {
                    // Reconnection is attempted only when the client reports being disconnected.
                    _logger.LogInformation($"{LogHeader}: Reconnecting SCP client for retry");
                    try
                    {
                        // A failed reconnect is only logged, and the next attempt still runs
                        // against the client as it is.
                        await ConnectWithTimeoutAsync(scpClient, ct);
                    }
                    catch (Exception reconEx)
                    {
                        _logger.LogWarning($"{LogHeader}: Failed to reconnect: {{Message}}", reconEx.Message);
                    }
                }
            }
            catch (Exception ex) when (attempt < maxRetries)
            {
                // Other errors on early attempts, including timeouts, are logged and retried after
                // a one-second pause, without any reconnect.
                _logger.LogWarning(
                    $"{LogHeader}: Error downloading {{FileName}}, attempt {{Attempt}}/{{MaxRetries}}: {{Message}}",
                    fileName, attempt + 1, maxRetries + 1, ex.Message);

                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }
            catch (Exception ex)
            {
                // This is the final failure. The error is swallowed, so the other files still
                // download, and the file counts as neither downloaded nor skipped.
                _logger.LogWarning(ex,
                    $"{LogHeader}: Failed to download file {{FileName}} after {{Attempts}} attempts",
                    fileName, maxRetries + 1);
                try
                {
                    // Removes any partial copy left by the last attempt. Only IOException and
                    // UnauthorizedAccessException from the delete are caught and logged.
                    File.Delete(Path.Combine(localDir, fileName));
                }
                catch (Exception deleteEx) when (deleteEx is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning($"{LogHeader}: Could not remove incomplete file {{FileName}}: {{Message}}",
                        fileName, deleteEx.Message);
                }
            }
        }
    }
}
