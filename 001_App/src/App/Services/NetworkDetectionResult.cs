using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 本机网络探测结果: 外部端点、接口、本地端口、NAT 行为、应答的 STUN 服务器、隧道摘要和中继列表.
/// </summary>
public sealed class NetworkDetectionResult(
    string externalAddress,
    int externalPort,
    string interfaceSummary,
    int localPort,
    NatBehaviour natBehaviour,
    string? stunServer,
    string tunnelSummary,
    RelaySnapshot relays)
{
    public string GetExternalAddress() => externalAddress;

    public int GetExternalPort() => externalPort;

    public string GetInterfaceSummary() => interfaceSummary;

    public int GetLocalPort() => localPort;

    public NatBehaviour GetNatBehaviour() => natBehaviour;

    /// <summary>The STUN server whose answer gave the external endpoint; null when none answered.</summary>
    public string? GetStunServer() => stunServer;

    public string GetTunnelSummary() => tunnelSummary;

    public RelaySnapshot GetRelays() => relays;

    /// <summary>Discovery failed when it left an empty address or port 0.</summary>
    public bool HasExternalEndpoint() => externalAddress.Length > 0 && externalPort > 0;
}
