namespace App.Windowing;

/// <summary>
/// A store of file hashes keyed by path, reused only while the file's size and last write time
/// are unchanged.
/// </summary>
public abstract class CacheBase
{
    public abstract bool TryGetHash(string path, long length, DateTime lastWriteTimeUtc, out string sha256);

    public abstract void Store(string path, long length, DateTime lastWriteTimeUtc, string sha256);

    public abstract Task SaveAsync(CancellationToken cancellationToken = default);
}
