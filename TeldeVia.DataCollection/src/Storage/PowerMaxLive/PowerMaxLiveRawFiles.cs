using System.Security.Cryptography;
using System.Text;

namespace TeldeVia.DataCollection.Storage.PowerMaxLive;
using File = System.IO.File;

/// <summary>
/// Writes raw HTTP response bodies to files under a root folder, with every path part
/// reduced to a safe file name.
/// </summary>
internal static class PowerMaxLiveRawFiles
{
    internal static async Task WriteAsync(string root, string body, CancellationToken ct,
        params string[] parts)
    {
        var segments = new List<string> { root };
        segments.AddRange(parts.Select(SafeName));
        // Path.Join does not treat a rooted later part as a reset, and SafeName removes
        // separators, so every file stays under root.
        var path = Path.Join([.. segments]);
        // The null-forgiving operator holds as long as at least one part follows root.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, body, ct).ConfigureAwait(false);
    }

    // The safe name plus a hash of the full value, so ids that sanitize alike still get
    // distinct file names.
    internal static string ObjectFileName(string id) => ObjectFileName(id, id);

    // What identifies an object is not always its name: replication groups and unnamed volumes
    // share names.
    internal static string ObjectFileName(string name, string identity)
    {
        // Eight hex characters are the first 32 bits of the SHA-256; example "a/b" and "a?b" both
        // sanitize to "a_b" but get different suffixes.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).Substring(0, 8);
        return $"{SafeName(name)}-{hash}.json";
    }

    internal static string SafeName(string part)
    {
        var builder = new StringBuilder(part.Length);
        foreach (var ch in part)
        {
            builder.Append(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_');
        }
        // Leading and trailing dots are trimmed so "." and ".." can never name a folder; an empty
        // result becomes "_".
        var safe = builder.ToString().Trim('.');
        return safe.Length == 0 ? "_" : safe;
    }
}
