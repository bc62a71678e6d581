/*
 * Writes a raw API body under root, stripping secret values first, and returns how many were
 * removed.
 */
namespace TeldeVia.DataCollection.Storage.DellEcs
{
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;


    internal static class EcsRawFiles
    {
        internal static async Task<int> WriteAsync(string root, string body, CancellationToken ct, params string[] parts)
        {
            // Each part goes through SafeName, so separators inside a part become underscores and
            // it stays one path segment.
            string path = Path.Join([root, .. parts.Select(SafeName)]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string safe = EcsJson.WithoutSecrets(body, out int removed);
            await File.WriteAllTextAsync(path, safe, ct).ConfigureAwait(false);
            return removed;
        }


        internal static string SafeName(string part)
        {
            StringBuilder name = new(part.Length);
            foreach (char c in part)
            {
                name.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
            }
            // Trimming dots turns a part like ".." into an empty string, which then becomes "_".
            string safe = name.ToString().Trim('.');
            return safe.Length == 0 ? "_" : safe;
        }
    }
}
