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
