// Stand-ins for the phone's key-value stores (Preferences, SecureStorage) and its file system:
// in memory, and a real folder that the host chooses as the app's data folder.
using System.Collections.Concurrent;
using System.Globalization;

namespace Stubs.Platform;

public class StandInPreferences : IPreferences
{
    private readonly ConcurrentDictionary<string, object> _values = new();

    private static string Key(string key, string sharedName) => $"{sharedName}|{key}";

    public bool ContainsKey(string key, string sharedName = null) => _values.ContainsKey(Key(key, sharedName));

    public void Remove(string key, string sharedName = null) => _values.TryRemove(Key(key, sharedName), out _);

    public void Clear(string sharedName = null)
    {
        foreach (var key in _values.Keys.Where(k => k.StartsWith($"{sharedName}|")))
        {
            _values.TryRemove(key, out _);
        }
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        if (value is null)
        {
            Remove(key, sharedName);
        }
        else
        {
            _values[Key(key, sharedName)] = value;
        }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
        => _values.TryGetValue(Key(key, sharedName), out var value)
            ? (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;
}

public class StandInSecureStorage : ISecureStorage
{
    private readonly ConcurrentDictionary<string, string> _values = new();

    public Task<string> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }

    public bool Remove(string key) => _values.TryRemove(key, out _);

    public void RemoveAll() => _values.Clear();
}

/// <summary>
/// The app's data folder is the one the host chooses; the files bundled with the app are those
/// beside the host's program.
/// </summary>
public class StandInFileSystem(string appDataDirectory) : IFileSystem
{
    public string AppDataDirectory => appDataDirectory;

    public string CacheDirectory => Path.Combine(AppDataDirectory, "cache");

    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}
