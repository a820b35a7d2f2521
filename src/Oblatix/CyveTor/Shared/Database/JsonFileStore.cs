using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Database;

/// <summary>
/// Keeps one JSON file under the data folder. Every read and update holds a lock on the file's
/// path, and an update reads, changes and writes the whole file.
/// </summary>
public class JsonFileStore<T>(GlobalAppSettings settings, string fileName) where T : class
{
    private static readonly ConcurrentDictionary<string, object> Locks = new();

    public string FilePath => Path.Combine(settings.DataDir, fileName);

    public T Read()
    {
        lock (Lock)
            return ReadFile();
    }

    public TResult Update<TResult>(Func<T, TResult> change)
    {
        lock (Lock)
        {
            T data = ReadFile();
            TResult result = change(data);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, JsonFileStore.Options));
            return result;
        }
    }

    public void Update(Action<T> change) => Update(data => { change(data); return true; });

    private object Lock => Locks.GetOrAdd(FilePath, _ => new object());

    private T ReadFile() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath), JsonFileStore.Options) ?? Empty() : Empty();

    private static T Empty() => typeof(T) == typeof(JsonObject) ? (T)(object)new JsonObject() : Activator.CreateInstance<T>();
}

public static class JsonFileStore
{
    /// <summary>
    /// camelCase names, read case-insensitively; enums as their names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
