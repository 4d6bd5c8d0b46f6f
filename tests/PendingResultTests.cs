using System.Net;
using App.Clocks;
using App.Configuration;
using App.Matches;
using App.Services;
using Stubs;
using TorveNo.Shell.Core.Results;
using TorveNo.Shell.Core.Session;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Job 19: PendingResultQueue over PendingResultStore, posting through ShellApiClient to the stand-in server.</summary>
public sealed class PendingResultTests : TempFolderTest
{
    private readonly Guid _user = Guid.NewGuid();
    private readonly Guid _session = Guid.NewGuid();
    private readonly Guid _match = Guid.NewGuid();
    private readonly ListLog _log = new();
    private readonly List<SessionStatus> _outcomes = [];
    /// <summary>
    /// The queue reads this through its clock delegate, so the tests move time by assignment.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.UtcNow;
    private StandInPlatformServer _server = null!;
    private SessionTokenProvider _tokens = null!;

    private string ResultPath => $"/api/v1/matches/{_match}/results";

    private static MatchReport Report() => new() { Outcome = ReportedOutcome.Win, DurationSeconds = 321 };

    /// <summary>The queue as App.cs joins it: a store in the data folder, the API client's SubmitResultAsync, the log.</summary>
    private async Task<PendingResultQueue> JoinAsync(bool encrypt = false, bool realClock = false)
    {
        _server = await StandInPlatformServer.StartAsync(Path.Combine(Root, "server"));
        _tokens = new SessionTokenProvider();
        _tokens.SetToken(Tokens.Make(_user, _session));
        var api = new ShellApiClient(new HttpClient { BaseAddress = new Uri(_server.Url) }, _tokens, _log);
        var queue = new PendingResultQueue(new PendingResultStore(Path.Combine(Root, "results"), encrypt, _log), api.SubmitResultAsync, _log,
            realClock ? null : () => _now);
        // The lock is needed because the queue's own loop can report outcomes.
        queue.ResultCallback = status => { lock (_outcomes) { _outcomes.Add(status); } };
        return queue;
    }

    public override void Dispose()
    {
        // _server is still null if JoinAsync never ran.
        _server?.DisposeAsync().AsTask().Wait();
        base.Dispose();
    }

    private int PostsMade() => _server.Requests().Count(line => line.StartsWith("POST " + ResultPath, StringComparison.Ordinal));

    private static async Task WaitForAsync(Func<bool> condition)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (!condition())
        {
            // When the 10-second token cancels the delay, it throws, failing the test instead of
            // looping forever.
            await Task.Delay(20, timeout.Token);
        }
    }

    [Fact]
    public async Task A_result_queued_while_the_server_fails_is_posted_when_a_retry_succeeds()
    {
        using var queue = await JoinAsync(realClock: true);
        _server.Refuse(ResultPath, 503, "unavailable");
        queue.Start();
        queue.Enqueue(_match, _user, Report(), DateTimeOffset.UtcNow, null, _session);

        queue.RequestFlush();
        // The enqueue counts as attempt 1, so one failed post brings Attempts to 2.
        await WaitForAsync(() => PostsMade() == 1 && queue.GetAllEntries().Single().Attempts == 2);
        Assert.Empty(_outcomes);

        _server.Accept(ResultPath);
        queue.RequestFlush();
        await WaitForAsync(() => _outcomes.Count == 1);

        Assert.Equal(ClientState.ResultSubmitted, _outcomes[0].State);
        Assert.Equal(new UserSession(_user, _session), _outcomes[0].Owner);
        Assert.Contains("\"duration_seconds\":321", _server.Posted(ResultPath).Single());
        Assert.Empty(queue.GetAllEntries());
    }

    [Theory]
    [InlineData(422, "invalid_report", ClientState.ResultRejected)]
    [InlineData(409, "conflict", ClientState.ResultRejected)]
    [InlineData(409, "already_closed", ClientState.ResultSubmitted)]
    public async Task A_refused_result_is_dropped_and_an_already_closed_match_counts_as_delivered(int status, string error, ClientState expected)
    {
        using var queue = await JoinAsync();
        _server.Refuse(ResultPath, status, error);
        queue.Enqueue(_match, _user, Report(), _now, null, _session);

        // The first retry is due 5 s after the enqueue (ComputeDelay(1)), so 6 s puts it past due.
        _now += TimeSpan.FromSeconds(6);
        // Null means nothing is left to retry.
        Assert.Null(await queue.RunRetriesAsync());

        Assert.Equal(expected, _outcomes.Single().State);
        Assert.Empty(queue.GetAllEntries());
    }

    [Fact]
    public async Task A_transient_failure_is_retried_with_backoff_and_never_past_the_retry_window()
    {
        using var queue = await JoinAsync();
        _server.Refuse(ResultPath, 500, "boom");
        DateTimeOffset savedAt = _now - TimeSpan.FromMinutes(17.5);
        queue.Enqueue(_match, _user, Report(), savedAt, null, _session);

        _now += TimeSpan.FromSeconds(6);
        // After the second attempt, the backoff is ComputeDelay(2) = 10 s.
        Assert.Equal(_now + TimeSpan.FromSeconds(10), await queue.RunRetriesAsync());

        _now += TimeSpan.FromSeconds(11);
        // The next backoff (20 s) would pass the deadline, so the retry is set at the deadline.
        Assert.Equal(savedAt + RetryPolicy.RetryWindow, await queue.RunRetriesAsync());
        Assert.Equal(2, PostsMade());

        _now = savedAt + RetryPolicy.RetryWindow;
        // Once the deadline is reached, the entry is dropped as rejected without another post.
        Assert.Null(await queue.RunRetriesAsync());
        Assert.Equal(2, PostsMade());
        Assert.Equal(ClientState.ResultRejected, _outcomes.Single().State);
        Assert.Empty(queue.GetAllEntries());
    }

    [Fact]
    public async Task A_result_saved_longer_ago_than_the_retry_window_expires_unsent()
    {
        using var queue = await JoinAsync();
        // Nineteen minutes is beyond the retry window, so the entry expires without a post.
        queue.Enqueue(_match, _user, Report(), _now - TimeSpan.FromMinutes(19), null, _session);

        queue.ExpireOverdue();

        Assert.Equal(ClientState.ResultRejected, _outcomes.Single().State);
        Assert.Empty(queue.GetAllEntries());
        Assert.Equal(0, PostsMade());
    }

    [Fact]
    public async Task A_token_for_another_session_postpones_the_post_without_counting_an_attempt()
    {
        using var queue = await JoinAsync();
        queue.Enqueue(_match, _user, Report(), _now, null, _session);
        _tokens.SetToken(Tokens.Make(_user, Guid.NewGuid()));

        _now += TimeSpan.FromSeconds(6);
        // The post is deferred by MaxBackoff, and Attempts stays at 1.
        Assert.Equal(_now + RetryPolicy.MaxBackoff, await queue.RunRetriesAsync());

        Assert.Equal(1, queue.GetAllEntries().Single().Attempts);
        Assert.Equal(0, PostsMade());
        Assert.Empty(_outcomes);
    }

    [Fact]
    public async Task An_encrypted_store_hides_the_entry_and_reads_it_back_by_account()
    {
        using var queue = await JoinAsync(encrypt: true);
        queue.Enqueue(_match, _user, Report(), _now, null, _session);

        string file = new PendingResultStore(Path.Combine(Root, "results"), true, _log).GetFilePath(_match);
        string stored = File.ReadAllText(file);
        // The leading "~" marks an encrypted entry.
        Assert.StartsWith("~", stored);
        Assert.DoesNotContain("duration_seconds", stored);

        // A store opened with encryption off still reads the encrypted file back.
        var reread = new PendingResultStore(Path.Combine(Root, "results"), false, _log).LoadAll().Single();
        Assert.Equal(321, reread.Report!.DurationSeconds);
        Assert.Equal(_match, queue.GetByAccount(_user, _session).Single().MatchId);
        Assert.Empty(queue.GetByAccount(Guid.NewGuid(), _session));
    }

    [Fact]
    public void Backoff_grows_per_attempt_and_a_server_hint_raises_it_up_to_five_minutes()
    {
        Assert.Equal(TimeSpan.FromSeconds(5), RetryPolicy.ComputeDelay(1));
        Assert.Equal(TimeSpan.FromSeconds(40), RetryPolicy.ComputeDelay(4));
        Assert.Equal(RetryPolicy.MaxBackoff, RetryPolicy.ComputeDelay(6));
        // A hint shorter than the backoff leaves it unchanged; a longer one raises it. A 900 s
        // hint is capped at 5 minutes.
        Assert.Equal(TimeSpan.FromSeconds(10), RetryPolicy.ComputeDelay(2, TimeSpan.FromSeconds(3)));
        Assert.Equal(TimeSpan.FromMinutes(2), RetryPolicy.ComputeDelay(2, TimeSpan.FromMinutes(2)));

        var hinted = new ApiException(HttpStatusCode.TooManyRequests, new ApiError { Error = "rate_limited", RetryAfterSeconds = 900 }, "429");
        Assert.Equal(FailureKind.Transient, RetryPolicy.ClassifyFailure(hinted));
        Assert.Equal(TimeSpan.FromMinutes(5), RetryPolicy.ComputeDelay(1, RetryPolicy.GetRetryAfter(hinted)));
    }
}
