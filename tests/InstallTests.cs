using System.Security.Cryptography;
using System.Text.Json;
using App.Clocks;
using App.Configuration;
using App.Logging;
using App.Matches;
using App.Windowing;
using Stubs;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Jobs 14 and 15: the quick install check, and the client fingerprint sent to the stand-in server.</summary>
public sealed class InstallTests : TempFolderTest
{
    private string Game => Path.Combine(Root, "game");

    /// <summary>An install with its marker archive and core files, less the ones named.</summary>
    private string MakeInstall(params string[] leaveOut)
    {
        // The TorveNo folder holds the payload copies a resync takes files from.
        Directory.CreateDirectory(Path.Combine(Game, "TorveNo"));
        foreach (string name in new[] { "spawner.xdp", "gamemd-spawn.exe", "langmd.mix", "RA2MD.ini", "gamemd.exe", "ddraw.ini", "language.mix" }.Except(leaveOut))
        {
            File.WriteAllText(Path.Combine(Game, name), name + " content");
        }

        return Game;
    }

    [Fact]
    public async Task Locate_FindsTheInstall_AndTheCheckResyncsAMissingFileFromThePayload()
    {
        MakeInstall("ddraw.ini");
        // Only the payload holds ddraw.ini, so a resync can copy it from there.
        File.WriteAllText(Path.Combine(Game, "TorveNo", "ddraw.ini"), "[Renderer]");

        // Locating from the payload folder finds the install one level up; Root holds no install,
        // so null.
        GameInstall install = GameInstall.Locate(Path.Combine(Game, "TorveNo"));
        Assert.Equal(Game, install.InstallPath());
        Assert.Null(GameInstall.Locate(Root));

        var files = new FileSystemAccess(install, new ListLog(), null, "1.0.0", null, () => false);
        ReplayRecord? lastSync = null;
        // Each resync stores its result as the last sync the checker reads.
        var checker = new IntegrityChecker(install, () => lastSync, async ct => lastSync = await files.ApplyAsync(["ddraw.ini"], ct));
        // The quick check sees the missing file before any resync.
        Assert.Equal(["ddraw.ini"], checker.Check().MissingFiles());

        IntegrityReport report = await checker.CheckAsync();

        // The async check resyncs first, so nothing is left and Summary is null.
        Assert.False(report.HasIssues());
        Assert.Null(report.Summary);
        Assert.Equal("[Renderer]", File.ReadAllText(Path.Combine(Game, "ddraw.ini")));
    }

    [Fact]
    public async Task SyncWhileTheGameRuns_FailsEveryFile_AndTheCheckDoesNotResyncForThat()
    {
        MakeInstall();
        File.WriteAllText(Path.Combine(Game, "TorveNo", "ddraw.ini"), "[Renderer]");
        var install = new GameInstall(Game);
        // The game always reports as running, so every file fails to sync.
        var files = new FileSystemAccess(install, new ListLog(), null, "1.0.0", null, () => true);
        ReplayRecord lastSync = await files.ApplyAsync(["ddraw.ini"], CancellationToken.None);
        int resyncs = 0;
        var checker = new IntegrityChecker(install, () => lastSync, ct => { resyncs++; return files.ApplyAsync(["ddraw.ini"], ct); });

        IntegrityReport report = await checker.CheckAsync();

        Assert.True(report.AllFailed());
        Assert.Equal("Some game files failed to sync.", report.Summary);
        // When the last sync failed every file, the check reports it and does not resync.
        Assert.Equal(0, resyncs);
        // The install copy is left as it was.
        Assert.Equal("ddraw.ini content", File.ReadAllText(Path.Combine(Game, "ddraw.ini")));
    }

    [Fact]
    public async Task Fingerprint_IsBuiltFromTheInstall_AndRegisteredWithTheServer()
    {
        var install = new GameInstall(MakeInstall());
        await using var server = await StandInPlatformServer.StartAsync(Path.Combine(Root, "server"));
        server.Put("/api/v1/agents/me/version-check.json", """{"ok":true,"allowed_rated":true}""");
        var http = new HttpClient { BaseAddress = new Uri(server.Url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        var tokens = new SessionTokenProvider();
        tokens.SetToken(Tokens.Make(Guid.NewGuid()));
        var api = new ShellApiClient(http, tokens, new ListLog(), false);
        var machine = new MachineIdProvider(Path.Combine(Root, "state"));

        FingerprintReport report = new FileHashCache().BuildReport(install, machine, "1.2.3");
        VersionCheck check = await api.CheckVersionAsync(report);

        Assert.True(check.Ok && check.AllowedRated);
        using JsonDocument sent = JsonDocument.Parse(Assert.Single(server.Posted("/api/v1/agents/me/version-check")));
        // Lowercase hex SHA-1 of a file's bytes, the form the sent fields carry.
        string Hash(string name) => Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(Path.Combine(Game, name)))).ToLowerInvariant();
        Assert.Equal(Hash("gamemd-spawn.exe"), sent.RootElement.GetProperty("source_hash").GetString());
        Assert.Equal(Hash("spawner.xdp"), sent.RootElement.GetProperty("extra").GetString());
        Assert.Equal(Hash("language.mix"), sent.RootElement.GetProperty("content_hash").GetString());
        Assert.Equal(machine.GetVersion(), sent.RootElement.GetProperty("platform").GetString());
        // The machine version is 40 lowercase hex characters, as a hex SHA-1 would be.
        Assert.Matches("^[0-9a-f]{40}$", machine.GetVersion());
        Assert.Equal("1.2.3", sent.RootElement.GetProperty("label").GetString());
    }
}
