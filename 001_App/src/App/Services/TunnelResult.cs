using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 一条隧道的检查结果: 隧道及其报告的可用端口.
/// </summary>
public sealed class TunnelResult(Tunnel tunnel, IReadOnlyList<int> ports)
{
    public Tunnel GetTunnel() => tunnel;

    public IReadOnlyList<int> GetPorts() => ports;

    /// <summary>The tunnel answered its ping with at least the ports asked for.</summary>
    public bool IsAdvertised() => ports.Count > 0;
}
