using System.Text.Json;
using App.Configuration;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 中继隧道列表: 从平台接口读取并写入缓存文件, 接口不可用时读缓存.
/// </summary>
public sealed class RelayRegistry(Func<CancellationToken, Task<IReadOnlyList<Tunnel>>> getTunnels, string cachePath, ILogSink log, TimeSpan? timeout = null)
{
    /// <summary>
    /// Used when no timeout is given. It bounds only the API call, not the cache read.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The API's list, saved to the cache; when the API fails or does not answer in time, the
    /// cached list; when there is none either, an empty list from no source.
    /// </summary>
    public async Task<RelaySnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on the caller's token or when the timeout runs out, whichever
        // comes first.
        wait.CancelAfter(timeout ?? DefaultTimeout);
        try
        {
            var tunnels = await getTunnels(wait.Token).ConfigureAwait(false);
            // The cache is written only after a fetch succeeds, and an empty list from the API
            // still replaces it. A failed write is logged and the load goes on.
            SaveCache(tunnels);
            return new RelaySnapshot(tunnels, TunnelListOrigin.Api);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested
                                   && ex is HttpRequestException or ApiException or OperationCanceledException or JsonException)
        {
            // The filter lets the caller's own cancellation propagate. Only the timeout's
            // cancellation falls back to the cache.
            log.WriteWarning("tunnel list could not be fetched, reading the cache: " + ex.Message);
        }

        var cached = ReadCache();
        // A cache file holding JSON null also gives origin None.
        return cached is null
            ? new RelaySnapshot([], TunnelListOrigin.None)
            : new RelaySnapshot(cached, TunnelListOrigin.Cache);
    }

    private void SaveCache(IReadOnlyList<Tunnel> tunnels)
    {
        try
        {
            // GetFullPath makes a bare file name like "relays.json" still yield a folder. Without
            // it GetDirectoryName returns an empty string and CreateDirectory throws.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath))!);
            File.WriteAllText(cachePath, JsonSerializer.Serialize(tunnels, PlatformJson.Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.WriteWarning("tunnel cache could not be written: " + ex.Message);
        }
    }

    private IReadOnlyList<Tunnel>? ReadCache()
    {
        if (!File.Exists(cachePath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<List<Tunnel>>(File.ReadAllText(cachePath), PlatformJson.Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log.WriteWarning("tunnel cache could not be read: " + ex.Message);
            return null;
        }
    }
}

/// <summary>
/// 已加载的隧道列表及其来源.
/// </summary>
public sealed class RelaySnapshot(IReadOnlyList<Tunnel> tunnels, TunnelListOrigin origin)
{
    public IReadOnlyList<Tunnel> Tunnels { get; } = tunnels;

    public TunnelListOrigin Origin { get; } = origin;

    public IReadOnlyList<Tunnel> GetTunnels() => Tunnels;

    public bool HasTunnels() => Tunnels.Count > 0;

    public TunnelListOrigin GetOrigin() => Origin;
}
