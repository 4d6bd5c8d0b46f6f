namespace TorveNo.Shell.Core.Net;

/// <summary>How the pair will be connected — used for logging + telemetry + to adapt the tunnel setup.</summary>
public enum ConnectionPath
{
    /// <summary>Same subnet. No tunnel needed (pair is already on a LAN).</summary>
    Lan,
    /// <summary>Direct P2P over public IP.</summary>
    DirectP2P,
    /// <summary>Via a relay, when P2P fails or NAT is tight.</summary>
    Relay,
}

/// <summary>
/// Unknown is value 0, so an unset field defaults to Unknown rather than to any NAT verdict.
/// </summary>
public enum NatBehaviour
{
    Unknown,
    /// <summary>Both peers report the same external mapping across both STUN servers, OR all probes
    /// failed but had no symmetric hint. We still attempt direct dial — may work if one side has
    /// port-forwarding set.</summary>
    LikelyEndpointIndependent,
    /// <summary>Confirmed endpoint-independent mapping (same external IP:port regardless of destination).
    /// Direct dial likely to succeed.</summary>
    EndpointIndependent,
    /// <summary>Symmetric NAT: external mapping differs per destination. Direct hole-punch unreliable;
    /// we still attempt but the caller may prefer relay.</summary>
    Symmetric,
}
