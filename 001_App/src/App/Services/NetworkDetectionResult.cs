using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 本机网络探测结果: 外部端点、接口、本地端口、NAT 行为、应答的 STUN 服务器、隧道摘要和中继列表.
/// The properties are what the page receives; the services read the Get...() form.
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
    public string ExternalAddress { get; } = externalAddress;

    public int ExternalPort { get; } = externalPort;

    public string InterfaceSummary { get; } = interfaceSummary;

    public int LocalPort { get; } = localPort;

    public NatBehaviour NatBehaviour { get; } = natBehaviour;

    /// <summary>The STUN server whose answer gave the external endpoint; null when none answered.</summary>
    public string? StunServer { get; } = stunServer;

    public string TunnelSummary { get; } = tunnelSummary;

    public RelaySnapshot Relays { get; } = relays;

    public string GetExternalAddress() => ExternalAddress;

    public int GetExternalPort() => ExternalPort;

    public string GetInterfaceSummary() => InterfaceSummary;

    public int GetLocalPort() => LocalPort;

    public NatBehaviour GetNatBehaviour() => NatBehaviour;

    public string? GetStunServer() => StunServer;

    public string GetTunnelSummary() => TunnelSummary;

    public RelaySnapshot GetRelays() => Relays;

    /// <summary>Discovery failed when it left an empty address or port 0.</summary>
    public bool HasExternalEndpoint() => ExternalAddress.Length > 0 && ExternalPort > 0;
}
