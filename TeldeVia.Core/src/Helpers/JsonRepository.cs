/*
 * Loads and stores one object per JSON file. Both directions use the shared JsonDefaults.Options,
 * so a saved file reads back with the same settings. Saving creates the file's folder first, while
 * reading expects the file to exist already.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace TeldeVia.Core.Helpers;

/// <summary>Reads and writes one model per JSON file, creating the folder on save.</summary>
public class JsonRepository
{
    public T GetModel<T>(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, JsonDefaults.Options)!;
    }

    public async Task<T> GetModelAsync<T>(string path)
    {
        await using FileStream stream = File.OpenRead(path);
        return (await JsonSerializer.DeserializeAsync<T>(stream, JsonDefaults.Options).ConfigureAwait(false))!;
    }

    public void SaveModel<T>(string path, T model)
    {
        // File.WriteAllText does not create folders, so the first save into a new folder needs
        // this step.
        EnsureDirectory(path);
        File.WriteAllText(path, JsonSerializer.Serialize(model, JsonDefaults.Options));
    }

    public async Task SaveModelAsync<T>(string path, T model)
    {
        EnsureDirectory(path);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(model, JsonDefaults.Options)).ConfigureAwait(false);
    }

    private static void EnsureDirectory(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        // A bare file name such as "model.json" has an empty directory, so nothing is created and
        // the file goes to the current directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
