using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using App.Configuration;
using App.Matches;
using App.Services;
using App.Windowing;
using Stubs;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TorveNo.Shell.Core.Contracts;
using Xunit;

namespace TorveNo.Tests;

/// <summary>
/// Spectating, watching a replay and launching, through GameSpawner and SpawnService joined as
/// App.cs joins them, against the stand-in platform server and the stand-in game.
/// </summary>
public sealed class SpawnTests : TempFolderTest, IAsyncLifetime
{
    /// <summary>
    /// The payload's MapSHA1 is the hash of this exact text, CRLF endings included.
    /// </summary>
    private const string Map = "[Basic]\r\nName=Arena\r\n\r\n[Map]\r\nSize=0,0,50,50\r\n";

    private readonly ListLog _log = new();
    private StandInPlatformServer _server = null!;
    private GameInstall _install = null!;
    private GameSpawner _spawner = null!;
    private SpawnService _service = null!;
    private HousekeepingService _housekeeping = null!;

    private string Game => Path.Combine(Root, "game");

    public async Task InitializeAsync()
    {
        var rig = await GameRig.StartAsync(Root, Map, Tokens.Make(Guid.NewGuid()), _log);
        (_server, var api, _install, _housekeeping) = (rig.Server, rig.Api, rig.Install, rig.Housekeeping);
        _housekeeping.Load();
        _housekeeping.Sweep();
        _spawner = new GameSpawner(api, new TunnelShim(), rig.Launcher, _install, _log, rig.Composer, new MapDownloader(_install, new FileHashCache()), null, _housekeeping, () => false);
        _service = new SpawnService(api, _spawner, _install, _log);
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// This gives lower-case hex of the UTF-8 bytes. Map hashes and ruleset document hashes are
    /// compared in this form.
    /// </summary>
    internal static string Sha1(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>A spawn payload: two remote players, the arena map, and what is given on top.</summary>
    internal static string Payload(Guid match, string settings = "", string rest = "") => $$"""
        {
          "match_id": "{{match}}",
          "tunnel": { "Ip": "0.0.0.0", "Port": 0 },
          "others": [ { "multi_index": 1, "Name": "Alpha" }, { "multi_index": 2, "Name": "Bravo" } ],
          "settings": { "Name": "Viewer", "GameID": 4242, "Seed": 7, "MapSHA1": "{{Sha1(Map)}}" {{settings}} }
          {{rest}}
        }
        """;

    private void Serve(Guid match, string payload) => _server.Put($"/api/v1/matches/{match}/spawn.json", payload);

    [Fact]
    public async Task Spectating_a_live_match_writes_the_spectate_plan_runs_the_game_and_releases_the_session()
    {
        var match = Guid.NewGuid();
        Serve(match, Payload(match, """, "IsObserver": true""", """, "viewer": { "live": true, "cushion_frames": 90 }"""));

        var outcome = await _service.SpawnAsync(match);

        Assert.True(outcome.Succeeded, outcome.Error);
        Assert.Equal(0, outcome.ExitCode);
        Assert.Equal("watched", outcome.Detail);
        Assert.True(outcome.ReplayBytes > 0);
        var plan = IniDocument.Parse(File.ReadAllText(_install.LaunchPlanPath())).Section("Settings");
        // A live viewer is written as a recording spectator, with the cushion taken from the
        // payload, and not as a skirmish.
        Assert.Equal(("True", "90", "True", "False"), (plan.Get("IsSpectator"), plan.Get("CushionFrames"), plan.Get("Record"), plan.Get("Skirmish")));
        // The session is released exactly once.
        Assert.Single(_server.Posted($"/api/v1/matches/{match}/release"));
    }

    /// <summary>An .icx replay of the given players: the header, then one deflated record each.</summary>
    private static byte[] Replay(params string[] players)
    {
        // The header is 5 + 3 + 4 + 4 = 16 bytes. Each record follows as its deflated length and
        // its bytes, with numbers in the host's byte order from BitConverter.
        var replay = new MemoryStream();
        replay.Write("ICVFY"u8);
        replay.Write([3, (byte)players.Length, 0]);
        replay.Write(BitConverter.GetBytes(11));
        replay.Write(BitConverter.GetBytes((uint)players.Length));
        foreach (string player in players)
        {
            var record = new MemoryStream();
            // The deflate stream is disposed before record.Length is read, so every compressed
            // byte is flushed. leaveOpen keeps record usable.
            using (var deflate = new DeflateStream(record, CompressionLevel.Optimal, leaveOpen: true))
            {
                deflate.Write(Encoding.UTF8.GetBytes(player + " moves"));
            }
            replay.Write(BitConverter.GetBytes((uint)record.Length));
            replay.Write(record.ToArray());
        }
        return replay.ToArray();
    }

    [Fact]
    public async Task Watching_a_replay_downloads_it_plays_it_and_keeps_it_in_the_cache()
    {
        var (match, artifact) = (Guid.NewGuid(), Guid.NewGuid());
        Serve(match, Payload(match));
        byte[] replay = Replay("Alpha", "Bravo");
        _server.Put($"/api/v1/files/{artifact}", replay);

        var first = await _spawner.SpawnReplayAsync(match, artifact);
        // The second call must be served from the cache, so the file is fetched only once.
        var second = await _spawner.SpawnReplayAsync(match, artifact);

        Assert.True(first.Succeeded, first.Error);
        // ReplayBytes counts the file past the parser's header length.
        Assert.Equal(replay.Length - ReplayParser.HeaderLength, first.ReplayBytes);
        // The cached name comes from the payload's GameID, 4242.
        Assert.Equal(replay, File.ReadAllBytes(Path.Combine(Game, "Replays", "cache_4242.icx")));
        Assert.True(second.Succeeded, second.Error);
        Assert.Single(_server.Requests(), line => line.StartsWith($"GET /api/v1/files/{artifact}"));
        Assert.Contains(_log.Lines, line => line.Contains("replay taken from cache"));
    }

    [Fact]
    public async Task A_sealed_replay_is_unpacked_before_it_is_played()
    {
        var (match, artifact) = (Guid.NewGuid(), Guid.NewGuid());
        Serve(match, Payload(match, rest: $$""", "viewer": { "replay_kind": "sealed", "replay_artifact_id": "{{artifact}}" }"""));
        _server.Put($"/api/v1/files/{artifact}", Replay("Alpha", "Bravo", "Charlie"));

        // The artifact passed here is never served. The sealed replay is found through the
        // viewer's replay_artifact_id instead.
        var outcome = await _spawner.SpawnReplayAsync(match, Guid.NewGuid());

        Assert.True(outcome.Succeeded, outcome.Error);
        // 35 is the sum of the uncompressed records: "Alpha moves" 11, "Bravo moves" 11 and
        // "Charlie moves" 13.
        Assert.Contains(_log.Lines, line => line.Contains(" unpacked entries/players: 3: 3, size 35"));
        // The unpacked replay is not left behind in Replays.
        Assert.False(File.Exists(Path.Combine(Game, "Replays", HousekeepingService.ReplayFileName)));
    }

    [Fact]
    public async Task A_replay_whose_game_cannot_start_still_releases_its_housekeeping_lease()
    {
        // Without the executable the game cannot start, so both spawns below abort.
        File.Delete(_install.ExecutablePath());
        var (plain, sealedMatch, artifact) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        Serve(plain, Payload(plain));
        Serve(sealedMatch, Payload(sealedMatch, rest: $$""", "viewer": { "replay_kind": "sealed", "replay_artifact_id": "{{artifact}}" }"""));
        _server.Put($"/api/v1/files/{artifact}", Replay("Alpha", "Bravo"));
        string leftovers = Path.Combine(Game, "Sessions", "leftovers.txt"), leftover = Path.Combine(Game, "held.tmp");
        Directory.CreateDirectory(Path.GetDirectoryName(leftovers)!);

        foreach (Guid match in new[] { plain, sealedMatch })
        {
            // Each pass writes a held file and a leftovers list naming it, then reloads
            // housekeeping, so the cleanup after the abort can be seen.
            File.WriteAllText(leftover, "held by an earlier game");
            File.WriteAllText(leftovers, leftover);
            _housekeeping.Load();

            await Assert.ThrowsAsync<SessionAbortException>(() => _spawner.SpawnReplayAsync(match, artifact));

            // The held file is gone after the abort, for the plain replay and for the sealed one.
            Assert.False(File.Exists(leftover));
        }
    }

    [Fact]
    public async Task A_launch_downloads_the_map_it_lacks_and_composes_it()
    {
        var match = Guid.NewGuid();
        const string map = "[Basic]\nName=Downloaded\n";
        _server.Put("/maps/far.map", map);
        string download = $$""", "map_download": { "url": "{{_server.Url.TrimEnd('/')}}/maps/far.map", "filename": "far.map" }""";
        var payload = JsonSerializer.Deserialize<SpawnPayload>(
            Payload(match, rest: download).Replace(Sha1(Map), Sha1(map)), PlatformJson.Options)!;

        var outcome = await _spawner.LaunchSpawnAsync(match, payload, false);

        Assert.True(outcome.Succeeded, outcome.Error);
        // Downloaded maps are saved under Maps/TorveNo by the given file name.
        Assert.Equal(map, File.ReadAllText(Path.Combine(Game, "Maps", "TorveNo", "far.map")));
        Assert.Equal("Downloaded", IniDocument.Parse(File.ReadAllText(Path.Combine(Game, "spawnmap.ini"))).Section("Basic").Get("Name"));
        // The detail and debug.log both come from the game's own result for this run.
        Assert.Equal("lost", outcome.Detail);
        Assert.Contains("Alpha: Winner", File.ReadAllText(Path.Combine(Game, "debug.log")));
    }

    [Fact]
    public async Task A_viewer_that_is_not_live_is_refused_before_anything_starts()
    {
        var match = Guid.NewGuid();
        Serve(match, Payload(match, """, "IsObserver": true""", """, "viewer": { "live": false }"""));

        var outcome = await _service.SpawnAsync(match);

        Assert.False(outcome.Succeeded);
        Assert.Equal(Localization.Messages.ViewerNotLiveMessage(), outcome.Error);
        // The viewer is refused before the plan is written, so there is no session to release.
        Assert.False(File.Exists(_install.LaunchPlanPath()));
        Assert.Empty(_server.Posted($"/api/v1/matches/{match}/release"));
    }

    [Fact]
    public async Task A_downloaded_map_whose_hash_differs_is_refused_and_removed()
    {
        var match = Guid.NewGuid();
        _server.Put("/maps/forged.map", "[Basic]\nName=Forged\n");
        string download = $$""", "map_download": { "url": "{{_server.Url.TrimEnd('/')}}/maps/forged.map", "filename": "forged.map" }""";
        // The expected hash is of other text, so the downloaded bytes can never match.
        Serve(match, Payload(match, """, "IsObserver": true""", download).Replace(Sha1(Map), Sha1("another map")));

        var outcome = await _service.SpawnAsync(match);

        Assert.Equal(Localization.Messages.MapPreparationFailed(), outcome.Error);
        Assert.Contains(_log.Lines, line => line.Contains("Downloaded map hash"));
        Assert.False(File.Exists(Path.Combine(Game, "Maps", "TorveNo", "forged.map")));
        Assert.False(File.Exists(_install.LaunchPlanPath()));
    }

    [Fact]
    public async Task A_tunnel_shim_relays_the_games_datagrams_to_the_tunnel_and_back()
    {
        using var tunnel = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)tunnel.Client.LocalEndPoint!).Port;
        var payload = JsonSerializer.Deserialize<SpawnPayload>(
            Payload(Guid.NewGuid()).Replace("\"Port\": 0", $"\"Port\": {port}, \"shim\": true, \"Conduct\": 1").Replace("0.0.0.0", "127.0.0.1"),
            PlatformJson.Options)!;

        // With the shim, the plan's Tunnel endpoint is where the game sends, and the datagram
        // still reaches the tunnel socket.
        var plan = _spawner.ConfigureLaunchPlan(payload, shimOnly: true).Section("Tunnel");
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await game.SendAsync("hello"u8.ToArray(), new IPEndPoint(IPAddress.Parse(plan.Get("Ip")!), int.Parse(plan.Get("Port")!)));
        // One five-second limit covers both receives, so a lost datagram fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var atTunnel = await tunnel.ReceiveAsync(timeout.Token);
        // The reply goes to whatever address the datagram came from, and it must still reach the
        // game's socket.
        await tunnel.SendAsync("welcome"u8.ToArray(), atTunnel.RemoteEndPoint);
        var atGame = await game.ReceiveAsync(timeout.Token);

        Assert.Equal("hello", Encoding.UTF8.GetString(atTunnel.Buffer));
        Assert.Equal("welcome", Encoding.UTF8.GetString(atGame.Buffer));
    }
}
