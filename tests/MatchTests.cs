using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using App.Clocks;
using App.Configuration;
using App.Logging;
using App.Matches;
using App.Services;
using App.Windowing;
using Stubs;
using TorveNo.Shell.Core.HttpApi;
using TorveNo.Shell.Core.Results;
using TorveNo.Shell.Core.Rules;
using TorveNo.Shell.Core.Session;
using Xunit;

namespace TorveNo.Tests;

/// <summary>
/// Job 16: a match played through SpawnSynchronizer joined as App.cs joins it, against the
/// stand-in platform server and the stand-in game.
/// </summary>
public sealed class MatchTests : TempFolderTest, IAsyncLifetime
{
    /// <summary>
    /// The spawn payload sends this text's SHA-1 as MapSHA1, and the rig is started with the same
    /// text, so the map check at launch finds a match.
    /// </summary>
    private const string Map = "[Basic]\r\nName=Arena\r\n";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own match, player and
    /// opponent ids.
    /// </summary>
    private readonly Guid _match = Guid.NewGuid();
    private readonly Guid _self = Guid.NewGuid();
    private readonly Guid _alpha = Guid.NewGuid();
    private readonly ListLog _log = new();
    /// <summary>
    /// Filled by Progress under a lock; the tests read it only after the run has returned.
    /// </summary>
    private readonly List<SessionStatus> _states = [];
    private StandInPlatformServer _server = null!;
    private SessionTokenProvider _tokens = null!;
    private PendingResultQueue _results = null!;
    private SpawnSynchronizer _match16 = null!;

    private string Game => Path.Combine(Root, "game");

    private string ResultPath => $"/api/v1/matches/{_match}/results";

    public async Task InitializeAsync()
    {
        // The rig's token is made from fresh ids, not from _self, so queued results are filed
        // under _tokens' user and session.
        var rig = await GameRig.StartAsync(Root, Map, Tokens.Make(Guid.NewGuid(), Guid.NewGuid()), _log);
        (_server, _tokens, var api, var paths) = (rig.Server, rig.Tokens, rig.Api, rig.Install);
        // An unencrypted store, and a null clock so the queue keeps real time. Submits go through
        // the rig's API client.
        _results = new PendingResultQueue(new PendingResultStore(Path.Combine(Root, "results"), false, _log), api.SubmitResultAsync, _log, null);
        // Passing _results lets a post that fails transiently be queued instead of thrown.
        _match16 = new SpawnSynchronizer(api, paths, rig.Composer, new TunnelShim(), rig.Launcher,
            new FileHashCache(), new MachineIdProvider(Root), _log, "1.0.0", rig.Housekeeping, false,
            new FileSystemAccess(paths, _log, api, "1.0.0"), _results);
    }

    public async Task DisposeAsync()
    {
        // The queue is disposed before the server it posts to.
        _results.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Places the spawn payload: the local player "Ace" against "Alpha", recorded. With two players
    /// the stand-in game makes slot (seed mod 2) the winner, and Ace is slot 0.
    /// </summary>
    private void Serve(int seed, string settings = "", string tunnel = """{ "Ip": "0.0.0.0", "Port": 0 }""") => _server.Put($"/api/v1/matches/{_match}/spawn.json", $$"""
        {
          "match_id": "{{_match}}",
          "tunnel": {{tunnel}},
          "others": [ { "multi_index": 1, "Name": "Alpha", "participant_id": "{{_alpha}}" } ],
          "settings": { "Name": "Ace", "participant_id": "{{_self}}", "Side": 2, "GameID": 77, "Seed": {{seed}},
                        "MapSHA1": "{{SpawnTests.Sha1(Map)}}", "Record": true {{settings}} }
        }
        """);

    /// <summary>
    /// The 60-second token bounds a whole run, so a game that never exits fails the test instead of
    /// hanging.
    /// </summary>
    private Task<SpawnRunResult> PlayAsync() =>
        _match16.RunSpawnAsync(_match, progress: new Progress(_states), token: new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

    /// <summary>
    /// Assert.Single also proves the result was posted exactly once.
    /// </summary>
    private JsonNode PostedResult() => JsonNode.Parse(Assert.Single(_server.Posted(ResultPath)))!;

    private JsonArray Uploads() => JsonNode.Parse(File.ReadAllText(Path.Combine(_server.DataDirectory, "_uploads", $"{_match}.json")))!.AsArray();

    /// <summary>Records states as they come, on the reporting thread.</summary>
    private sealed class Progress(List<SessionStatus> states) : IProgress<SessionStatus>
    {
        /// <summary>
        /// May be called on a thread other than the test's, hence the lock.
        /// </summary>
        public void Report(SessionStatus value)
        {
            lock (states)
            {
                states.Add(value);
            }
        }
    }

    private string SpawnIni => File.ReadAllText(Path.Combine(Game, "spawn.ini"));

    private string Sha1Of(string file) => SpawnTests.Sha1(File.ReadAllText(Path.Combine(Game, file)));

    [Fact]
    public async Task A_match_is_played_and_its_result_replay_and_log_reach_the_server()
    {
        // Port 0 lets the OS pick a free loopback port; the game's hello datagram should arrive
        // here.
        using var tunnel = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int tunnelPort = ((IPEndPoint)tunnel.Client.LocalEndPoint!).Port;
        // "shim": true makes the launch go through a relay, so spawn.ini must carry a port other
        // than tunnelPort.
        Serve(seed: 4, tunnel: $$"""{ "Ip": "127.0.0.1", "Port": {{tunnelPort}}, "shim": true, "Conduct": 1 }""");

        var run = await PlayAsync();

        // The game reached the tunnel through the relay its launch plan names.
        Assert.Matches(@"\[Tunnel\]\s+Ip=127\.0\.0\.1\s+Port=\d+", SpawnIni);
        Assert.DoesNotContain("Port=" + tunnelPort, SpawnIni);
        // The 5-second limit turns a missing hello into a failure rather than a hang.
        var hello = await tunnel.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        Assert.Equal("Ace", System.Text.Encoding.UTF8.GetString(hello.Buffer));
        // The launch, reported with the fingerprint of the install's files.
        var launched = JsonNode.Parse(Assert.Single(_server.Posted($"/api/v1/matches/{_match}/launched")))!;
        // The tuple pairs each posted field with the file whose hash it should carry: exe_hash
        // with gamemd-spawn.exe, stock_exe_hash with spawner.xdp, ddraw with language.mix.
        Assert.Equal((Sha1Of("gamemd-spawn.exe"), Sha1Of("spawner.xdp"), Sha1Of("language.mix")),
            ((string?)launched["exe_hash"], (string?)launched["stock_exe_hash"], (string?)launched["ddraw"]));
        Assert.Equal(run.Session.StartedAt(), (DateTimeOffset)launched["launched_at"]!);

        var result = PostedResult();
        // Seed 4 makes slot 4 mod 2 = 0, which is Ace, the winner.
        Assert.Equal("win", (string?)result["outcome"]);
        Assert.Equal("results file", (string?)result["shell_inference"]);
        Assert.Equal(_self, Guid.Parse((string)result["winner_participant_ids"]![0]!));
        Assert.Equal(2, (int)result["self_reported_side"]!);
        Assert.Equal(604, (int)result["final_frame"]!);
        Assert.Equal(11, (int)result["units_killed"]!);
        Assert.False(run.Queued);
        // The game's log, its replay, then the support bundle: its report and the files of the run.
        Assert.Equal(
            [("game_log", "debug.log"), ("replay", "game_77.icx"), ("report", "report.txt"), ("log", "debug.log"), ("spawnmap", "spawnmap.ini")],
            Uploads().Select(upload => ((string)upload!["kind"]!, (string)upload["file_name"]!)));
        // The exact sequence is checked, so a ResultQueued or a repeated state here fails the
        // test.
        Assert.Equal(
            [ClientState.MapDownloadFinished, ClientState.GameSpawned, ClientState.GameFinished, ClientState.ResultParsed, ClientState.ResultPosted],
            _states.Select(state => state.State));
    }

    [Fact]
    public async Task A_result_the_server_fails_transiently_is_queued_from_the_games_end()
    {
        // Seed 5 makes slot 1 (Alpha) the winner, so the queued report is a loss.
        Serve(seed: 5);
        // A 503 counts as transient, so the result is queued instead of thrown.
        _server.Refuse(ResultPath, 503, "unavailable");

        var run = await PlayAsync();

        Assert.True(run.Queued);
        var entry = Assert.Single(_results.GetAllEntries());
        Assert.Equal(ReportedOutcome.Loss, entry.Report!.Outcome);
        // The retry deadline runs from the game's end, not from the failed post.
        Assert.Equal(run.Session.EndedAt() + RetryPolicy.RetryWindow, entry.Deadline);
        // The page's list: the signed-in user's queued results, filed under the token's session.
        Assert.Equal(_match, Assert.Single(_results.GetByAccount(_tokens.UserId, _tokens.SessionId)).MatchId);
        Assert.Equal(ClientState.ResultQueued, _states.Last().State);
        // The replay is still uploaded when the result post fails.
        Assert.Contains(Uploads(), upload => (string?)upload!["kind"] == "replay");
    }

    [Fact]
    public async Task A_match_the_server_already_closed_is_neither_queued_nor_thrown()
    {
        Serve(seed: 4);
        // A 409 carrying MatchAlreadyClosed ends the run quietly: nothing is posted, queued or
        // thrown.
        _server.Refuse(ResultPath, 409, ApiErrorCodes.MatchAlreadyClosed);

        var run = await PlayAsync();

        Assert.Null(run.Posted);
        Assert.False(run.Queued);
        Assert.Empty(_results.GetAllEntries());
        // Without a shim the game is given the tunnel's own address, with its fallback port.
        Assert.Matches(@"\[Tunnel\]\s+Ip=0\.0\.0\.0\s+Port=50000", SpawnIni);
        Assert.Equal((ClientState.ResultPosted, "No result posted"), (_states.Last().State, _states.Last().Message));
    }

    [Fact]
    public async Task An_observer_reports_from_the_log_alone_and_a_failed_post_is_not_queued()
    {
        // The extra setting is spliced in after "Record": true, so it must start with a comma.
        Serve(seed: 4, """, "IsObserver": true""");
        _server.Refuse(ResultPath, 503, "unavailable");

        // For an observer a 503 is thrown, not queued.
        var failure = await Assert.ThrowsAsync<ApiException>(PlayAsync);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, failure.StatusCode);
        Assert.Empty(_results.GetAllEntries());
        // An observer's result never consults the results file, so neither log line appears.
        Assert.DoesNotContain(_log.Lines, line => line.Contains("Results file") || line.Contains("No results file"));
        Assert.Contains(_states, state => state.State == ClientState.ResultParsed && state.Message.EndsWith(": game log"));
    }

    [Fact]
    public async Task A_game_that_exits_with_an_error_aborts_the_match_without_a_result()
    {
        // Exit code 3 from the game aborts the match with LaunchFailed, and no result is posted.
        Serve(seed: 4, """, "ExitCode": 3""");

        var abort = await Assert.ThrowsAsync<SessionAbortException>(PlayAsync);

        Assert.Equal(AbortReason.LaunchFailed, abort.Reason);
        var posted = JsonNode.Parse(Assert.Single(_server.Posted($"/api/v1/matches/{_match}/abort")))!;
        Assert.Equal("launch_failed", (string?)posted["reason"]);
        Assert.Empty(_server.Posted(ResultPath));
        Assert.Equal(ClientState.Aborted, _states.Last().State);
        // The support report is still uploaded when the match aborts.
        Assert.Contains(Uploads(), upload => (string?)upload!["kind"] == "report");
    }
    [Fact]
    public async Task An_install_missing_a_core_file_is_resynced_from_the_payload_or_the_match_aborts_before_the_launch()
    {
        Serve(seed: 4);
        // ddraw.ini has no copy in the TorveNo folder, so it cannot be restored and the match
        // aborts.
        File.Delete(Path.Combine(Game, "ddraw.ini"));
        File.Delete(Path.Combine(Game, "language.mix"));
        Directory.CreateDirectory(Path.Combine(Game, "TorveNo"));
        // language.mix can be restored from this copy, so the abort message names only ddraw.ini.
        File.WriteAllText(Path.Combine(Game, "TorveNo", "language.mix"), "from the payload");

        var abort = await Assert.ThrowsAsync<SessionAbortException>(PlayAsync);

        Assert.Equal(AbortReason.IntegrityFailed, abort.Reason);
        Assert.Equal("Some game files are missing. (ddraw.ini)", abort.Message);
        Assert.Equal("from the payload", File.ReadAllText(Path.Combine(Game, "language.mix")));
        Assert.Equal("integrity_failed", (string?)JsonNode.Parse(Assert.Single(_server.Posted($"/api/v1/matches/{_match}/abort")))!["reason"]);
        // With no debug.log, the game was never started.
        Assert.False(File.Exists(Path.Combine(Game, "debug.log")));
        Assert.DoesNotContain(_log.Lines, line => line.Contains("Game started"));
    }
}
