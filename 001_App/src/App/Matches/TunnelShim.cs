using System.Text.Json;
using App.Configuration;
using App.Services;
using Localization;
using TorveNo.Shell.Core.Contracts;

namespace App.Matches;

/// <summary>
/// Turns a spawn payload into the launch plan the game reads, and puts the game on the tunnel
/// relay when there is one: the game then talks to the relay's local port instead of the tunnel.
/// </summary>
public sealed class TunnelShim
{
    /// <summary>
    /// The payload's settings (its extra keys included) under [Settings], each remote player under
    /// [Other1], [Other2], ..., each AI player under [AI1], ..., the spectator flags under
    /// [IsSpectator], the start spots under [SpawnLocations], each alliance under its own name, and
    /// the relay's local address under [Tunnel].
    /// </summary>
    public LaunchPlan BuildPlan(SpawnPayload payload, TunnelRelay? relay)
    {
        var plan = new LaunchPlan();
        Fill(plan.Section(Messages.SettingsSectionName()), payload.Settings);
        for (int i = 0; i < payload.Others.Count; i++)
        {
            Fill(plan.Section($"Other{i + 1}"), payload.Others[i]);
        }
        for (int i = 0; i < payload.AiPlayers.Count; i++)
        {
            Fill(plan.Section($"AI{i + 1}"), payload.AiPlayers[i]);
        }
        foreach (var (key, isSpectator) in payload.IsSpectatorFlags)
        {
            plan.Section("IsSpectator").Set(key, isSpectator);
        }
        foreach (var (key, location) in payload.SpawnLocations)
        {
            plan.Section("SpawnLocations").Set(key, location);
        }
        foreach (var (name, alliance) in payload.Alliances)
        {
            plan.Section(name).Set("HouseAllyOne", alliance.HouseAllyOne);
        }
        if (relay is not null)
        {
            plan.Section(Messages.TunnelSectionName())
                .Set(Messages.TunnelHostKey(), relay.LocalEndPoint.Address.ToString())
                .Set(Messages.TunnelPortKey(), relay.LocalEndPoint.Port);
        }
        return plan;
    }

    public void WritePlan(LaunchPlan plan, string path) => File.WriteAllText(path, plan.ToString());

    /// <summary>
    /// A relay to the tunnel when it asks for a shim, its errors logged; null when it does not, or,
    /// with a warning, when the relay cannot be created.
    /// </summary>
    public TunnelRelay? CreateRelay(TunnelSpec? tunnel, ILogSink log)
    {
        if (tunnel is not { Shim: true })
        {
            return null;
        }

        var relay = TunnelRelay.Create(tunnel.Ip, tunnel.Port, tunnel.Kcp, message => log.WriteInfo(Messages.TunnelErrorPrefix() + message), tunnel.Conduct);
        if (relay == null)
        {
            log.WriteWarning(Messages.TunnelShimUnavailable());
        }
        return relay;
    }

    /// <summary>
    /// Puts the tunnel's own address under [Tunnel] and returns it. An empty or missing tunnel IP
    /// falls back to the default host; a port of 0 or less, or no tunnel at all, to 50000.
    /// </summary>
    public (string Host, int Port) SetTunnelAddress(LaunchPlan plan, TunnelSpec? tunnel)
    {
        string host = tunnel?.Ip is { Length: > 0 } ip ? ip : Messages.DefaultTunnelHost();
        int port = tunnel is { Port: > 0 } ? tunnel.Port : 50000;
        plan.Section(Messages.TunnelSectionName())
            .Set(Messages.TunnelHostKey(), host)
            .Set(Messages.TunnelPortKey(), port);
        return (host, port);
    }

    /// <summary>Sets each JSON member of the value that is not null, under its JSON name.</summary>
    private static void Fill(IniSection section, object value)
    {
        foreach (var member in JsonSerializer.SerializeToElement(value, PlatformJson.Options).EnumerateObject())
        {
            section.Set(member.Name, member.Value.ValueKind switch
            {
                JsonValueKind.String => member.Value.GetString()!,
                JsonValueKind.True => true.ToString(),
                JsonValueKind.False => false.ToString(),
                _ => member.Value.GetRawText(),
            });
        }
    }
}
