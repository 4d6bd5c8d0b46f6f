using System.Net;
using System.Text.Json;
using App.Clocks;
using App.Configuration;
using App.Logging;
using App.Services;
using Stubs;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Jobs 3-8: settings, the shell log, the API client, clock sync, error reports, queued support reports.</summary>
public sealed class ConfigurationTests : TempFolderTest
{
    private static readonly Guid User = Guid.NewGuid();

    /// <summary>The stand-in server and the API client joined as App.cs joins them, signed in as User.</summary>
    private async Task<(StandInPlatformServer Server, HttpClient Http, SessionTokenProvider Tokens, ShellApiClient Api, ListLog Log)> ConnectAsync()
    {
        var server = await StandInPlatformServer.StartAsync(Path.Combine(Root, "server"));
        // The trailing slash keeps relative request paths appended to the server URL instead of
        // replacing its last segment.
        var http = new HttpClient { BaseAddress = new Uri(server.Url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        var tokens = new SessionTokenProvider();
        tokens.SetToken(Tokens.Make(User));
        var log = new ListLog();
        return (server, http, tokens, new ShellApiClient(http, tokens, log, false), log);
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, because the reporter posts in the
    /// background; after that it returns whatever arrived, possibly nothing.
    /// </summary>
    private static async Task<IReadOnlyList<string>> WaitForPostsAsync(StandInPlatformServer server, string path)
    {
        for (int i = 0; i < 100 && server.Posted(path).Count == 0; i++)
        {
            await Task.Delay(50);
        }

        return server.Posted(path);
    }

    [Fact]
    public void Settings_FileValuesWithEnvironmentOverrides()
    {
        string file = Path.Combine(Root, "settings.json");
        File.WriteAllText(file, """{ "api_base_url": "https://api.platform.example", "update_channel": "beta", "encrypt_shell_log": true, "stun_servers": ["stun.platform.example:3478"] }""");
        try
        {
            // The environment overrides the file for the base URL whether or not a file exists, as
            // the missing-file load below shows.
            Environment.SetEnvironmentVariable("TORVENO_API_BASE_URL", "http://127.0.0.1:5999");
            // An all-blank variable does not override: the file's "beta" is kept.
            Environment.SetEnvironmentVariable("TORVENO_UPDATE_CHANNEL", "  ");
            // Blank entries in the comma list are dropped and the rest trimmed: "a:1, ,b:2" gives
            // a:1 and b:2.
            Environment.SetEnvironmentVariable("TORVENO_STUN_SERVERS", "a:1, ,b:2");

            ShellSettings settings = ShellSettings.Load(file);

            Assert.Equal("http://127.0.0.1:5999", settings.ApiBaseUrl);
            Assert.Equal("beta", settings.UpdateChannel);
            Assert.True(settings.EncryptShellLog);
            Assert.Equal(["a:1", "b:2"], settings.StunServers);
            Assert.Equal("http://127.0.0.1:5999", ShellSettings.Load(Path.Combine(Root, "missing.json")).ApiBaseUrl);
        }
        finally
        {
            // Environment variables are process-wide, so they are cleared here even when an
            // assertion fails, or other tests would read them.
            Environment.SetEnvironmentVariable("TORVENO_API_BASE_URL", null);
            Environment.SetEnvironmentVariable("TORVENO_UPDATE_CHANNEL", null);
            Environment.SetEnvironmentVariable("TORVENO_STUN_SERVERS", null);
        }
    }

    [Fact]
    public void ShellLog_EncryptedLinesAreReadBackAndAPlainLogIsNotKept()
    {
        string path = Path.Combine(Root, "logs", "shell.log");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A plain line already in the file must not survive once an encrypting logger opens it.
        File.WriteAllText(path, "2025-01-01 00:00:00.000 INFO  plain secret\n");

        using (var log = new FileLogger(path, true))
        {
            log.WriteInfo("startup: hello");
            log.WriteWarning("repair: two files");
        }

        string[] lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        // Only the two new lines remain, and each encrypted line starts with "~".
        Assert.All(lines, line => Assert.StartsWith("~", line));
        // SanitizeText turns the encrypted lines back into readable text for the checks below.
        string text = LogCipher.SanitizeText(File.ReadAllText(path));
        Assert.DoesNotContain("plain secret", text);
        Assert.Contains("INFO  startup: hello", text);
        Assert.Contains("WARN  repair: two files", text);
    }

    [Fact]
    public async Task Api_SendsTheTokenAndRaisesTheErrorEnvelope()
    {
        var (server, http, _, api, _) = await ConnectAsync();
        await using var _ = server;
        var match = Guid.NewGuid();

        ArtifactInfo uploaded = await api.UploadFileAsync(match, "replay", "game.rpl", [1, 2, 3]);
        Guid? found = await api.FindFileIdAsync(match, "replay");

        Assert.NotNull(uploaded);
        Assert.NotNull(found);
        Assert.All(server.Requests(), line => Assert.EndsWith(Tokens.Make(User), line));

        // An empty region list from the server falls back to the built-in defaults.
        server.Put("/api/v1/tunnels/options", """{"items":[]}""");
        Assert.Equal(DefaultEndpoints.Get(), await api.GetRegionsAsync());

        // Both the refused status and the error code from the body reach the ApiException.
        server.Refuse($"/api/v1/matches/{match}/accept", 409, "already_closed");
        var error = await Assert.ThrowsAsync<ApiException>(() => api.AcceptSessionAsync(match));
        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
        Assert.Equal("already_closed", error.Error.Error);
    }

    [Fact]
    public void Api_RefusesAnUntrustedServer()
    {
        // The host only begins with the platform's domain; the client rejects it in its
        // constructor, before any request.
        var http = new HttpClient { BaseAddress = new Uri("https://api.platform.example.evil.test/") };

        Assert.Throws<InvalidOperationException>(() => new ShellApiClient(http, new SessionTokenProvider(), new ListLog(), false));
    }

    [Fact]
    public async Task ClockSync_TakesTheOffsetFromTheServerTime()
    {
        var (server, _, _, api, log) = await ConnectAsync();
        await using var _ = server;
        server.ClockOffset = TimeSpan.FromHours(2);
        var clock = new ClockSync(log, null);

        Assert.True(await clock.SyncAsync(api, CancellationToken.None));
        // Five seconds either side leaves room for the time the status request takes.
        Assert.InRange(clock.Offset, TimeSpan.FromHours(2) - TimeSpan.FromSeconds(5), TimeSpan.FromHours(2) + TimeSpan.FromSeconds(5));
        Assert.Contains(log.Lines, line => line.StartsWith("WARN startup: clock skewed", StringComparison.Ordinal));

        // A refused status keeps the offset already measured.
        server.Refuse("/api/v1/status", 503, "maintenance");
        Assert.False(await clock.SyncAsync(api, CancellationToken.None));
        Assert.InRange(clock.Offset, TimeSpan.FromHours(2) - TimeSpan.FromSeconds(5), TimeSpan.FromHours(2) + TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ErrorReports_LoggedErrorsArriveAsOneSanitizedBatch()
    {
        var (server, http, _, _, _) = await ConnectAsync();
        await using var _ = server;
        // The reporter posts to the server URL through the shared HttpClient.
        var reporter = new ErrorReporter(http, server.Url, "1.2.3");
        string logPath = Path.Combine(Root, "shell.log");
        try
        {
            using var log = new FileLogger(logPath, false);
            // ErrorHandler is static, so it is reset in finally; otherwise later tests would
            // report into this reporter.
            FileLogger.ErrorHandler = (message, ex) => reporter.Report(message, ex, "shell");
            // The same message with other numbers is one error: only three of the five go out.
            for (int i = 1; i <= 5; i++)
            {
                // The user folder in the message must be stripped before it is sent.
                log.WriteError($"request {i} failed for /home/alice/game", new IOException("disk"));
            }

            // A bearer token in a message must not reach the server; with the three from the loop
            // this makes four items.
            log.WriteError("token Bearer abc.def.ghi refused");
            // Flush sends the collected errors as one post, but it still arrives asynchronously,
            // hence the wait.
            reporter.Flush();

            IReadOnlyList<string> posted = await WaitForPostsAsync(server, "/api/v1/client-errors");
            Assert.Single(posted);
            JsonElement items = JsonDocument.Parse(posted[0]).RootElement.GetProperty("items");
            Assert.Equal(4, items.GetArrayLength());
            Assert.DoesNotContain("alice", posted[0]);
            Assert.DoesNotContain("abc.def", posted[0]);
            Assert.Equal("1.2.3", items[0].GetProperty("application").GetString());
        }
        finally
        {
            FileLogger.ErrorHandler = null!;
            reporter.Dispose();
        }
    }

    /// <summary>
    /// One log line is expected to be dropped when a report is stripped; the two others are kept.
    /// </summary>
    private static DiagnosticReport Report(string description) => new()
    {
        Description = description,
        MachineProfile = "cpu: test",
        ShellLog = "startup: kept\nsomething private\n[AutoUpdate] kept too",
    };

    [Fact]
    public async Task SupportReports_QueuedWhileTheServerRefusesAndSentOnceItAnswers()
    {
        var (server, _, tokens, api, log) = await ConnectAsync();
        await using var _ = server;
        string folder = Path.Combine(Root, "reports");
        // True means the queue files are encrypted; the clock and delay are left to the uploader's
        // own.
        var uploader = new PendingReportUploader(folder, true, api.SubmitDiagnosticsAsync, () => tokens.UserId, log, null, null);
        server.Refuse("/api/v1/diagnostics", 503, "maintenance");

        // Stale means the send failed and the report was queued on disk.
        Assert.Equal(ProbeStatus.Stale, await uploader.SubmitAsync(Report("game froze")));
        string queued = Assert.Single(Directory.GetFiles(folder));
        // A queued report in an encrypted queue starts with "~", as the shell log does.
        Assert.StartsWith("~", File.ReadAllText(queued));

        server.Accept("/api/v1/diagnostics");
        // The shell's own sending, at start and when the page signs in.
        Assert.Equal(1, await uploader.SendWithRetryAsync());

        Assert.Equal(0, uploader.PendingCount);
        var sent = JsonSerializer.Deserialize<DiagnosticReport>(Assert.Single(server.Posted("/api/v1/diagnostics")))!;
        // A sent queued report carries a note after a blank line that ends with why it was queued.
        Assert.StartsWith("game froze\n\n[queued ", sent.Description);
        Assert.EndsWith("reason: send_failed]", sent.Description);
        Assert.Equal("cpu: test", sent.MachineProfile);
    }

    [Fact]
    public async Task SupportReports_SignedOutReportGoesOutStrippedAndAThrottledOneWaitsOutTheCooldown()
    {
        var (server, _, tokens, api, log) = await ConnectAsync();
        await using var _ = server;
        // Signing out first makes the report go out stripped.
        tokens.SetToken(null!);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The clock and delay are injected: each delay moves the clock forward, so a cooldown
        // passes without real waiting.
        var uploader = new PendingReportUploader(Path.Combine(Root, "reports"), false, api.SubmitDiagnosticsAsync, () => tokens.UserId, log,
            () => now, (wait, _) => { now += wait; return Task.CompletedTask; });

        Assert.Equal(ProbeStatus.Stale, await uploader.SubmitAsync(Report("signed out")));
        // With nobody signed in, nothing is sent and the report stays queued.
        Assert.Equal(0, await uploader.SendOnceAsync());

        tokens.SetToken(Tokens.Make(User));
        Assert.Equal(1, await uploader.SendOnceAsync());
        // Submitting straight after a send is throttled; SendWithRetryAsync then waits out the
        // cooldown and sends it.
        Assert.Equal(ProbeStatus.Stale, await uploader.SubmitAsync(Report("second")));
        Assert.Equal(1, await uploader.SendWithRetryAsync());

        IReadOnlyList<string> posted = server.Posted("/api/v1/diagnostics");
        Assert.Equal(2, posted.Count);
        var stripped = JsonSerializer.Deserialize<DiagnosticReport>(posted[0])!;
        Assert.EndsWith("reason: not_signed_in]", stripped.Description);
        // Stripping drops the machine profile and every log line but the two kept ones.
        Assert.Null(stripped.MachineProfile);
        Assert.Equal("startup: kept\n[AutoUpdate] kept too", stripped.ShellLog);
        Assert.EndsWith("reason: throttled]", JsonSerializer.Deserialize<DiagnosticReport>(posted[1])!.Description);
    }

    [Fact]
    public async Task SupportReports_PlainReportsInAnEncryptedQueueAndExpiredOnesAreDeletedUnsent()
    {
        var (server, _, tokens, api, log) = await ConnectAsync();
        await using var _ = server;
        string folder = Path.Combine(Root, "reports");
        // Fifteen days back, so the first report is already too old to send when the queue is read
        // at the real time.
        DateTimeOffset now = DateTimeOffset.UtcNow - TimeSpan.FromDays(15);
        Func<DateTimeOffset> clock = () => now;
        server.Refuse("/api/v1/diagnostics", 503, "maintenance");
        // Two uploaders share one folder, one writing plain files and one encrypted files.
        var plain = new PendingReportUploader(folder, false, api.SubmitDiagnosticsAsync, () => tokens.UserId, log, clock, null);
        var encrypted = new PendingReportUploader(folder, true, api.SubmitDiagnosticsAsync, () => tokens.UserId, log, clock, null);
        await encrypted.SubmitAsync(Report("expired"));
        now = DateTimeOffset.UtcNow;
        await plain.SubmitAsync(Report("plain"));
        server.Accept("/api/v1/diagnostics");

        // The encrypted uploader counts the plain report too.
        Assert.Equal(2, encrypted.PendingCount);
        // Nothing is sent: the expired report and the plain one in an encrypted queue are both
        // deleted.
        Assert.Equal(0, await encrypted.SendOnceAsync());

        Assert.Empty(Directory.GetFiles(folder));
        Assert.Empty(server.Posted("/api/v1/diagnostics"));
    }
}
