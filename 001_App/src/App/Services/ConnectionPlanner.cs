/*
 * Probes the local network and picks a route for a match. ProbeAsync reads the game port and
 * interface summary, asks host discovery for the external endpoint, loads the relay snapshot and
 * checks its tunnels only when it has any. It then packs all of this into a NetworkDetectionResult
 * and logs it. ChoosePath is static and keeps no state. It takes a detection result for this
 * machine plus peer info and returns the first matching rule from an ordered chain.
 */
using App.Configuration;
using Localization;
using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 探测本机网络状况 并为对局选择 LAN、P2P 直连或中继路径.
/// </summary>
public sealed class ConnectionPlanner(HostDiscoveryService hostDiscovery, TunnelDiscoveryService tunnelDiscovery, RelayRegistry relayRegistry, ILogSink logger)
{
    /// <summary>
    /// 探测外部端点、NAT 行为和隧道可用性.
    /// </summary>
    /// <param name="stunServers">STUN 服务器</param>
    /// <param name="cancellationToken">取消Token</param>
    public async Task<NetworkDetectionResult> ProbeAsync(IReadOnlyList<HostEndpoint>? stunServers = null, CancellationToken cancellationToken = default)
    {
        var localPort = LocalNetwork.GetGamePort();
        var interfaceSummary = LocalNetwork.GetInterfaceSummary();
        // If discovery returns null, the result below falls back to an empty address, port 0, the
        // probed game port, Unknown NAT and a null STUN server.
        var externalEndpoint = await hostDiscovery.DiscoverAsync(localPort, stunServers, null, cancellationToken).ConfigureAwait(false);
        var relaySnapshot = await relayRegistry.LoadAsync(cancellationToken).ConfigureAwait(false);
        // With no tunnels in the snapshot, the check is skipped and the log reports 0/0.
        IReadOnlyList<TunnelResult> tunnels = relaySnapshot.HasTunnels()
            ? await tunnelDiscovery.CheckAsync(relaySnapshot.GetTunnels(), null, cancellationToken).ConfigureAwait(false)
            : Array.Empty<TunnelResult>();
        var result = new NetworkDetectionResult(
            externalEndpoint?.GetExternalAddress() ?? string.Empty,
            externalEndpoint?.GetExternalPort() ?? 0,
            interfaceSummary,
            externalEndpoint?.GetLocalPort() ?? localPort,
            externalEndpoint?.GetNatBehaviour() ?? NatBehaviour.Unknown,
            externalEndpoint?.GetStunServer().ToString(),
            TunnelDiscoveryService.Summarize(tunnels),
            relaySnapshot);
        logger.WriteInfo(
            $"[打洞链准备] 接口={interfaceSummary}{Messages.AddressPortSeparator()}{result.GetLocalPort()}, 外部={(result.HasExternalEndpoint() ? result.GetExternalAddress() + Messages.AddressPortSeparator() + result.GetExternalPort().ToString() : Messages.NotAvailable())}, NAT={result.GetNatBehaviour()}, 隧道={tunnels.Count(tunnel => tunnel.IsAdvertised())}/{tunnels.Count}.");
        return result;
    }

    /// <summary>
    /// 根据本机与各对端的探测结果选择连接路径.
    /// </summary>
    /// <param name="local">本机探测结果</param>
    /// <param name="peers">对端探测结果</param>
    /// <param name="relayRequired">是否要求中继</param>
    /// <param name="directOverride">是否忽略中继要求</param>
    public static ConnectionRoute ChoosePath(NetworkDetectionResult local, IReadOnlyList<PeerNetworkInfo> peers, bool relayRequired, bool directOverride = false)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(peers);
        // A relay requirement wins over every other rule unless directOverride is set.
        if (relayRequired && !directOverride)
        {
            return new ConnectionRoute(ConnectionPath.Relay, Messages.RelayRequiredReason());
        }

        // Peers sharing this machine's external address go LAN, checked before any NAT rule. Count
        // > 0 stops an empty list from matching vacuously through All.
        if (local.HasExternalEndpoint() && peers.Count > 0 && peers.All(peer => string.Equals(peer.GetExternalAddress(), local.GetExternalAddress(), StringComparison.Ordinal)))
        {
            return new ConnectionRoute(ConnectionPath.Lan, Messages.SameExternalAddressReason());
        }

        if (!local.HasExternalEndpoint())
        {
            return new ConnectionRoute(ConnectionPath.Relay, Messages.NoExternalEndpointReason());
        }

        // Peer symmetric NAT is tested before local, so when both apply the peer reason is
        // reported.
        if (peers.Any(peer => peer.GetNatBehaviour() == NatBehaviour.Symmetric))
        {
            return new ConnectionRoute(ConnectionPath.Relay, Messages.SymmetricPeerReason());
        }

        if (local.GetNatBehaviour() == NatBehaviour.Symmetric)
        {
            return new ConnectionRoute(ConnectionPath.Relay, Messages.SymmetricLocalReason());
        }

        if (peers.Any(peer => peer.GetNatBehaviour() == NatBehaviour.Unknown) || local.GetNatBehaviour() == NatBehaviour.Unknown)
        {
            return new ConnectionRoute(ConnectionPath.Relay, Messages.UnknownNatReason());
        }

        // Reached also with an empty peer list when local NAT is known and not symmetric.
        return new ConnectionRoute(ConnectionPath.DirectP2P, Messages.DirectP2PReason());
    }
}
