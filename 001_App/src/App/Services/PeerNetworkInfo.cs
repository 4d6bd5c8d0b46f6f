using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 对端的探测结果: 外部地址和 NAT 行为.
/// </summary>
public sealed class PeerNetworkInfo(string externalAddress, NatBehaviour natBehaviour)
{
    public string GetExternalAddress() => externalAddress;

    public NatBehaviour GetNatBehaviour() => natBehaviour;
}
