using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using App.Clocks;
using App.Configuration;
using App.Services;
using Stubs;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Net;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Jobs 20 and 21: the network probe and route choice, tunnel ports and the UDP feed, against stand-in peers.</summary>
public sealed class NetworkTests : TempFolderTest
{
    private readonly ListLog _log = new();

    [Fact]
    public async Task The_probe_maps_our_port_through_two_STUN_servers_and_checks_the_tunnels_from_the_API_or_the_cache()
    {
        await using var stun1 = StandInStunServer.Start();
        await using var stun2 = StandInStunServer.Start();
        await using var tunnel = await StandInTunnel.StartAsync();
        // These two ports produce the summary "local=50000/50001" below.
        tunnel.Ports = [50000, 50001];
        var server = await StandInPlatformServer.StartAsync(Path.Combine(Root, "server"));
        server.Put("/api/v1/tunnels.json", $$"""{"items":[{"host":"127.0.0.1","port":{{tunnel.Port}},"name":"local","version":2}]}""");
        // With the list refused and no cache yet, the first probe reports origin None.
        server.Refuse("/api/v1/tunnels", 503, "unavailable");

        // As App.cs joins them: the relay registry reads the API's tunnel list and caches it in the data folder.
        var api = new ShellApiClient(new HttpClient { BaseAddress = new Uri(server.Url) }, new SessionTokenProvider(), _log);
        var planner = new ConnectionPlanner(new HostDiscoveryService(_log), new TunnelDiscoveryService(_log),
            new RelayRegistry(ct => api.GetTunnelsAsync(null, ct), Path.Combine(Root, "data", "tunnels.json"), _log, null), _log);
        var settings = new ShellSettings { StunServers = [stun1.Endpoint, stun2.Endpoint] };
        var stuns = settings.StunServers.Select(HostEndpoint.Parse).ToList();

        var noList = await planner.ProbeAsync(stuns);
        Assert.Equal("127.0.0.1", noList.GetExternalAddress());
        // On loopback the STUN servers see no port translation, so the mapped port equals the
        // local one.
        Assert.Equal(noList.GetLocalPort(), noList.GetExternalPort());
        Assert.Equal(NatBehaviour.EndpointIndependent, noList.GetNatBehaviour());
        Assert.Equal(stun1.Endpoint, noList.GetStunServer());
        Assert.Equal(TunnelListOrigin.None, noList.GetRelays().GetOrigin());

        // A successful fetch also writes data/tunnels.json, which the third probe falls back on.
        server.Accept("/api/v1/tunnels");
        var fromApi = await planner.ProbeAsync(stuns);
        Assert.Equal(TunnelListOrigin.Api, fromApi.GetRelays().GetOrigin());
        Assert.Equal("local=50000/50001", fromApi.GetTunnelSummary());
        // Version 2 in the tunnel list is sent as tunnelver=2 on the ping.
        Assert.Contains("/ping?tunnelver=2", tunnel.Requests);
        // What the page receives, serialized as MainWindow serializes a call's result.
        var page = JsonSerializer.SerializeToNode(fromApi, fromApi.GetType(), PlatformJson.Options)!;
        // PlatformJson.Options gives the page snake_case names and writes the NAT enum as a
        // snake_case string.
        Assert.Equal(("127.0.0.1", fromApi.GetExternalPort(), "endpoint_independent", "api", tunnel.Port),
            ((string?)page["external_address"], (int)page["external_port"]!, (string?)page["nat_behaviour"], (string?)page["relays"]!["origin"], (int)page["relays"]!["tunnels"]![0]!["port"]!));

        // With the server gone, only the cache written by the second probe can supply the tunnel.
        await server.DisposeAsync();
        var fromCache = await planner.ProbeAsync(stuns);
        Assert.Equal(TunnelListOrigin.Cache, fromCache.GetRelays().GetOrigin());
        Assert.Equal(tunnel.Port, fromCache.GetRelays().GetTunnels().Single().Port);
        Assert.Equal("local=50000/50001", fromCache.GetTunnelSummary());
    }

    [Fact]
    public async Task The_NAT_is_classified_by_comparing_the_mappings_the_servers_report()
    {
        await using var stun = StandInStunServer.Start();
        await using var shifted = StandInStunServer.Start();
        // A shift of 7 makes the two servers report different mappings, which classifies the NAT
        // as Symmetric.
        shifted.MappedPortShift = 7;
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var silentEndpoint = new HostEndpoint("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port);
        var discovery = new HostDiscoveryService(_log);
        var wait = TimeSpan.FromSeconds(2);

        Task<HostDiscoveryResult?> Discover(params HostEndpoint[] servers) =>
            discovery.DiscoverAsync(LocalNetwork.GetGamePort(), servers, wait, CancellationToken.None);

        var same = new HostEndpoint("127.0.0.1", stun.Port);
        // One answer and one silent server gives LikelyEndpointIndependent. No answer at all gives
        // null after the 2-second wait.
        var found = await Task.WhenAll(Discover(same, new HostEndpoint("127.0.0.1", shifted.Port)), Discover(same, silentEndpoint), Discover(silentEndpoint));
        Assert.Equal(NatBehaviour.Symmetric, found[0]?.GetNatBehaviour());
        Assert.Equal(NatBehaviour.LikelyEndpointIndependent, found[1]?.GetNatBehaviour());
        Assert.Null(found[2]);
    }

    [Fact]
    public void The_route_is_LAN_direct_or_relay_and_a_required_relay_wins_unless_overridden()
    {
        var empty = new RelaySnapshot([], TunnelListOrigin.None);
        // An empty external address gets port 0; any other address gets 40000.
        NetworkDetectionResult Local(string address, NatBehaviour nat) => new(address, address.Length == 0 ? 0 : 40000, "10.0.0.2", 40000, nat, null, "", empty);
        var open = Local("203.0.113.5", NatBehaviour.EndpointIndependent);
        PeerNetworkInfo[] openPeer = [new("198.51.100.7", NatBehaviour.EndpointIndependent)];

        // Sharing the peer's external address means LAN, whatever the peer's NAT.
        Assert.Equal(ConnectionPath.Lan, ConnectionPlanner.ChoosePath(open, [new("203.0.113.5", NatBehaviour.Symmetric)], false).GetPath());
        Assert.Equal(ConnectionPath.DirectP2P, ConnectionPlanner.ChoosePath(open, openPeer, false).GetPath());
        // The third argument requires a relay, and it wins unless directOverride is set.
        Assert.Equal(ConnectionPath.Relay, ConnectionPlanner.ChoosePath(open, openPeer, true).GetPath());
        Assert.Equal(ConnectionPath.DirectP2P, ConnectionPlanner.ChoosePath(open, openPeer, true, directOverride: true).GetPath());
        // A symmetric peer, no external address, or an unknown NAT each fall back to Relay.
        Assert.Equal(ConnectionPath.Relay, ConnectionPlanner.ChoosePath(open, [new("198.51.100.7", NatBehaviour.Symmetric)], false).GetPath());
        Assert.Equal(ConnectionPath.Relay, ConnectionPlanner.ChoosePath(Local("", NatBehaviour.Unknown), openPeer, false).GetPath());
        Assert.Equal(ConnectionPath.Relay, ConnectionPlanner.ChoosePath(Local("203.0.113.5", NatBehaviour.Unknown), openPeer, false).GetPath());
    }

    [Fact]
    public async Task A_tunnel_with_too_few_ports_gives_none_and_one_without_the_port_query_is_refused()
    {
        await using var stand = await StandInTunnel.StartAsync();
        stand.Ports = [50000, 50001];
        var client = new TunnelClient(new HttpClient(), _log);
        var tunnel = new Tunnel { Host = "127.0.0.1", Port = stand.Port, Name = "local", Version = 2 };

        Assert.Equal([50000, 50001], await client.FetchValidPortsAsync(tunnel, 2));
        // Asking for three ports when the tunnel offers two gives null and a WARN line, not an
        // exception.
        Assert.Null(await client.FetchValidPortsAsync(tunnel, 3));
        Assert.Contains(_log.Lines, line => line.StartsWith("WARN", StringComparison.Ordinal));
        tunnel.Version = 3;
        // A version 3 tunnel throws NotSupportedException whatever the count.
        await Assert.ThrowsAsync<NotSupportedException>(() => client.FetchValidPortsAsync(tunnel, 1));
    }

    private string Feed(params (uint Time, byte[] Payload)[] frames)
    {
        string path = Path.Combine(Root, "feed.bin");
        using var writer = new BinaryWriter(File.Create(path));
        foreach (var (time, payload) in frames)
        {
            writer.Write(time);
            writer.Write((ushort)payload.Length);
            writer.Write(payload);
        }

        return path;
    }

    private static async Task<UdpProbe> ProbeWithPeerAsync(UdpClient peer)
    {
        var probe = new UdpProbe();
        // The peer speaks first so the probe learns where to send.
        await peer.SendAsync(new byte[] { 1, 2, 3, 4 }, new IPEndPoint(IPAddress.Loopback, probe.LocalPort));
        Assert.True(await probe.WaitForReplyAsync(TimeSpan.FromSeconds(5), CancellationToken.None));
        return probe;
    }

    [Fact]
    public async Task The_probe_replays_a_timed_file_to_the_peer_that_answered()
    {
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await using var probe = await ProbeWithPeerAsync(peer);
        string feed = Feed((0, "AAAA"u8.ToArray()), (40, "BBBBB"u8.ToArray()), (80, "CCCCCC"u8.ToArray()));

        var clock = Stopwatch.StartNew();
        // Times 0, 40 and 80 at rate 2 mean the last frame is due at 80 / 2 = 40 ms. The check
        // below allows 35 ms for timer slack.
        await probe.SendFileAsync(feed, rate: 2);

        Assert.True(clock.ElapsedMilliseconds >= 35);
        foreach (string expected in new[] { "AAAA", "BBBBB", "CCCCCC" })
        {
            var datagram = await peer.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
            Assert.Equal(expected, System.Text.Encoding.ASCII.GetString(datagram.Buffer));
        }

        Assert.Equal(3, probe.SentCount);
    }

    [Fact]
    public async Task The_feed_stops_at_the_limit_skips_short_frames_and_needs_a_peer_first()
    {
        // The 2-byte frame at 10 is reported but not sent. The frame at 500 is past the limit of
        // 100, so it is neither sent nor reported.
        string feed = Feed((0, "AAAA"u8.ToArray()), (10, [9, 9]), (20, "BBBB"u8.ToArray()), (500, "LATE"u8.ToArray()));
        await using (var lonely = new UdpProbe())
        {
            // Without a peer the wait returns false, and sending throws.
            Assert.False(await lonely.WaitForReplyAsync(TimeSpan.FromMilliseconds(100), CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => lonely.SendFileAsync(feed));
        }

        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await using var probe = await ProbeWithPeerAsync(peer);
        var progress = new List<uint>();

        await probe.SendFileAsync(feed, limit: 100, onProgress: progress.Add);

        Assert.Equal([0u, 10u, 20u], progress);
        Assert.Equal(2, probe.SentCount);
    }
}
