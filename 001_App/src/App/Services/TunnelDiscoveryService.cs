using App.Configuration;
using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 检查中继隧道是否可用: 通过 <see cref="TunnelClient"/> 向每条隧道查询其可用端口.
/// </summary>
public sealed class TunnelDiscoveryService(ILogSink log)
{
    /// <summary>A tunnel counts as advertised when it lists at least this many ports.</summary>
    private const int MinPorts = 1;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Asks every tunnel at once. A tunnel that cannot be reached, lists too few ports, or is of a
    /// version that has no port query gives a result with no ports.
    /// </summary>
    /// <param name="tunnels">隧道列表</param>
    /// <param name="timeout">每条隧道的应答等待时间</param>
    /// <param name="cancellationToken">取消Token</param>
    public async Task<IReadOnlyList<TunnelResult>> CheckAsync(IReadOnlyList<Tunnel> tunnels, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = timeout ?? DefaultTimeout };
        var client = new TunnelClient(http, log);
        return await Task.WhenAll(tunnels.Select(async tunnel =>
        {
            try
            {
                return new TunnelResult(tunnel, await client.FetchValidPortsAsync(tunnel, MinPorts, cancellationToken).ConfigureAwait(false) ?? []);
            }
            catch (NotSupportedException ex)
            {
                log.WriteInfo(ex.Message);
                return new TunnelResult(tunnel, []);
            }
        })).ConfigureAwait(false);
    }

    /// <summary>One "name=ports" item a tunnel, "name=down" for one that did not advertise.</summary>
    public static string Summarize(IReadOnlyList<TunnelResult> tunnels) =>
        string.Join(", ", tunnels.Select(result => result.GetTunnel().Name + "=" + (result.IsAdvertised() ? string.Join("/", result.GetPorts()) : "down")));
}
