/*
 * Caches hash strings by path and reuses one only while the file's size and last-write ticks still
 * match the stored values. TryGetHash and Store share one dictionary under a single lock, and
 * Store marks it dirty. SaveAsync later snapshots the entries as delimited strings and writes them
 * as JSON through a temporary file that replaces the cache file.
 */
using System.Text.Json;
using App.Windowing;
using Localization;

namespace Caching;

/// <summary>
/// 文件哈希旁路缓存。
/// 键为文件路径（不区分大小写）；值保存大小、最后写入时间以及哈希。
/// 仅当大小与最后写入时间都未改变时才复用已缓存的哈希。
/// </summary>
public sealed partial class FileHashCache : CacheBase
{
    private const int MaxEntries = 512;

    private readonly string _cachePath;
    private bool _dirty;
    /// <summary>
    /// Keys ignore case, so paths that differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _values = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new object();

    /// <summary>初始化旁路缓存，并从 <paramref name="cachePath"/> 读取已保存的条目。</summary>
    public FileHashCache(string? cachePath = null)
    {
        _cachePath = cachePath;
        Load();
    }

    /// <summary>当文件大小和最后写入时间都等于缓存值时返回缓存的哈希。</summary>
    public override bool TryGetHash(string path, long length, DateTime lastWriteTimeUtc, out string sha256)
    {
        lock (_sync)
        {
            // A stored hash whose length is not 40 counts as a miss even when size and timestamp
            // match.
            if (_values.TryGetValue(path, out CacheEntry value)
                && value.Size == length
                && value.Timestamp == lastWriteTimeUtc.Ticks
                && value.Hash.Length == 40)
            {
                sha256 = value.Hash;
                return true;
            }
        }

        sha256 = string.Empty;
        return false;
    }

    /// <summary>存储哈希值；条目数达到上限且路径为新路径时先清空缓存。</summary>
    public override void Store(string path, long length, DateTime lastWriteTimeUtc, string sha256)
    {
        if (string.IsNullOrEmpty(sha256))
        {
            return;
        }

        lock (_sync)
        {
            // With 512 entries already stored, a new path clears the whole cache first and leaves
            // just that one entry; overwriting an existing path never clears.
            if (_values.Count >= MaxEntries && !_values.ContainsKey(path))
            {
                _values.Clear();
            }

            _values[path] = new CacheEntry(length, lastWriteTimeUtc.Ticks, sha256);
            _dirty = true;
        }
    }

    /// <summary>当缓存有未保存的变更时，将缓存持久化到磁盘。</summary>
    public override async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        Dictionary<string, string> snapshot;
        lock (_sync)
        {
            // Nothing is written if there have been no changes since the last save or if no cache
            // path was given.
            if (!_dirty || _cachePath == null)
            {
                return;
            }

            snapshot = _values.ToDictionary(item => item.Key, item => $"{item.Value.Size}{Messages.eo()}{item.Value.Timestamp}{Messages.eo()}{item.Value.Hash}");
            _dirty = false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
        string temp = _cachePath + ".tmp";
        string payloadJson = JsonSerializer.Serialize(snapshot);
        await File.WriteAllTextAsync(temp, payloadJson, cancellationToken).ConfigureAwait(false);
        // The moved file replaces the cache file only after the write to the temporary file has
        // finished, so a partial write never overwrites the existing cache.
        File.Move(temp, _cachePath, true);
    }

    private readonly record struct CacheEntry(long Size, long Timestamp, string Hash);
}
