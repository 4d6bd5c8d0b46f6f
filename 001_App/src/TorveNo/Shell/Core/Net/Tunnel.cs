namespace TorveNo.Shell.Core.Net;

/// <summary>
/// One relay tunnel, as listed by <c>/api/v1/tunnels</c> or parsed from a tunnel list line.
/// </summary>
public sealed class Tunnel
{
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; }

    public string Country { get; set; } = string.Empty;

    public string Region { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int ClientsInUse { get; set; }

    public int MaxClients { get; set; }

    public bool IsOfficial { get; set; }

    public int Version { get; set; }

    public bool IsHealthy { get; set; }

    /// <summary>When set, the port query goes to this address instead of the one built from Host and Port.</summary>
    public string? RequestUrl { get; set; }
}
