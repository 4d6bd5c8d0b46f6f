using System.Text.Json;
using Localization;

namespace Caching;

public sealed partial class FileHashCache
{
    /// <summary>
    /// Reads the entries SaveAsync wrote ("size:ticks:hash" by path). Without a path, or when the
    /// file is missing or unreadable, the cache starts empty.
    /// </summary>
    private void Load()
    {
        if (_cachePath == null || !File.Exists(_cachePath))
        {
            return;
        }

        Dictionary<string, string>? saved;
        try
        {
            saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_cachePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }

        foreach (var (path, value) in saved ?? [])
        {
            string[] parts = value.Split(Messages.eo(), 3);
            if (parts.Length == 3 && long.TryParse(parts[0], out long size) && long.TryParse(parts[1], out long ticks))
            {
                _values[path] = new CacheEntry(size, ticks, parts[2]);
            }
        }
    }
}
