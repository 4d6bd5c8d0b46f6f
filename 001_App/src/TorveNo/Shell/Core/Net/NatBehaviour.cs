namespace TorveNo.Shell.Core.Net;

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
