using System.Globalization;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;
using File = System.IO.File;

/// <summary>
/// Which windows are already on disk, so a scan that stops part way through an array's performance
/// carries on from the next window instead of repeating months of it.
///
/// One line per window, <c>{key}\t{rows}</c> where <c>{rows}</c> is an integer, appended as each
/// completes. Lines that do not parse are ignored when the checkpoint is read.
/// </summary>
internal sealed class PowerMaxLiveCheckpoint
{
    internal const string FileName = "checkpoint.tsv";

    private readonly string _path;
    private readonly Dictionary<string, int> _done;
    private readonly Lock _gate = new();

    private PowerMaxLiveCheckpoint(string path, Dictionary<string, int> done)
    {
        _path = path;
        _done = done;
    }

    /// <summary>Reads the checkpoint in <paramref name="performanceDirectory"/>, or a fresh one.</summary>
    internal static PowerMaxLiveCheckpoint Load(string performanceDirectory)
    {
        Directory.CreateDirectory(performanceDirectory);
        string path = Path.Join(performanceDirectory, FileName);
        // Keys compare ordinally, so windows whose keys differ only by case count as different
        // windows.
        var done = new Dictionary<string, int>(StringComparer.Ordinal);
        if (File.Exists(path))
        {
            foreach (string line in File.ReadLines(path))
            {
                string[] parts = line.Split('\t');
                // NumberStyles.None takes digits only: a sign, spaces or a malformed line are
                // skipped, and a missing file gives an empty checkpoint.
                if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int rows))
                {
                    // A key written twice keeps its last line, so a repeated Record overrides an
                    // earlier count.
                    done[parts[0]] = rows;
                }
            }
        }
        return new PowerMaxLiveCheckpoint(path, done);
    }

    internal int Count { get { using var _ = _gate.EnterScope(); return _done.Count; } }

    /// <summary>Rows recorded for <paramref name="key"/>, or <see langword="null"/> when it has not run.</summary>
    internal int? TryGet(string key)
    {
        using var _ = _gate.EnterScope();
        return _done.TryGetValue(key, out int rows) ? rows : null;
    }

    /// <summary>Whether <paramref name="key"/> has run.</summary>
    internal bool Contains(string key) => TryGet(key) is not null;

    /// <summary>Records <paramref name="key"/> and appends it so it survives a stop.</summary>
    internal void Record(string key, int rows)
    {
        // The same lock guards both the dictionary and the append, so lines from concurrent
        // windows never interleave.
        using var _ = _gate.EnterScope();
        _done[key] = rows;
        // Appending at once, rather than writing at the end, is what lets a stopped scan resume
        // from the last finished window.
        File.AppendAllText(_path, FormattableString.Invariant($"{key}\t{rows}\n"));
    }
}
