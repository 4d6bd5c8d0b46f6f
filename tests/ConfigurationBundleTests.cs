using System.Security.Cryptography;
using System.Text.Json;
using App.Clocks;
using App.Configuration;
using App.Windowing;
using Stubs;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Job 9: the support bundle, collected from an install and uploaded to the stand-in platform server.</summary>
public sealed class ConfigurationBundleTests : TempFolderTest
{
    private static readonly Guid User = Guid.NewGuid();

    private async Task<(StandInPlatformServer Server, HttpClient Http, SupportBundleCollector Collector, GameInstall Game)> StartAsync(bool deleteLocalAfterSuccess = false)
    {
        var server = await StandInPlatformServer.StartAsync(Path.Combine(Root, "server"));
        var http = new HttpClient { BaseAddress = new Uri(server.Url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        var tokens = new SessionTokenProvider();
        tokens.SetToken(Tokens.Make(User));
        var log = new ListLog();
        var game = new GameInstall(Path.Combine(Root, "game"));
        Directory.CreateDirectory(game.ClientPath());
        return (server, http, new SupportBundleCollector(new ShellApiClient(http, tokens, log, false), game, log, deleteLocalAfterSuccess, () => false), game);
    }

    private static async Task<List<JsonElement>> ListAsync(HttpClient http, Guid bundle)
    {
        using var list = JsonDocument.Parse(await http.GetStringAsync($"/api/v1/matches/{bundle}/files"));
        return list.RootElement.GetProperty("items").EnumerateArray().Select(item => item.Clone()).ToList();
    }

    [Fact]
    public async Task SupportBundle_LogsAndFilesArriveAtTheServer()
    {
        var (server, http, collector, game) = await StartAsync();
        await using var _ = server;
        string root = game.InstallPath();
        File.WriteAllText(Path.Combine(root, "game.log"), "recent");
        File.WriteAllText(Path.Combine(root, "old.log"), "old");
        File.SetLastWriteTimeUtc(Path.Combine(root, "old.log"), DateTime.UtcNow.AddDays(-2));
        File.WriteAllText(Path.Combine(root, "except.txt"), "crash");
        File.WriteAllBytes(Path.Combine(root, "ra2.mix"), new byte[10]);
        File.WriteAllBytes(Path.Combine(root, "expandmd01.mix"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(game.ClientPath(), "cncnet.log"), "client");
        var bundle = Guid.NewGuid();

        await collector.CollectAsync(bundle, DateTimeOffset.UtcNow.AddHours(-1));

        List<JsonElement> items = await ListAsync(http, bundle);
        Assert.Equal(["report", "log", "except", "cncnet_log"], items.Select(item => item.GetProperty("kind").GetString()));
        Assert.All(items, item => Assert.Equal(User, item.GetProperty("uploaded_by").GetGuid()));
        string report = await http.GetStringAsync($"/api/v1/files/{items[0].GetProperty("id").GetGuid()}");
        Assert.Contains("ra2.mix: protected, bytes 10", report);
        Assert.Contains("expandmd01.mix: sha1 " + Convert.ToHexString(SHA1.HashData(new byte[] { 1, 2, 3 })).ToLowerInvariant(), report);
        Assert.True(File.Exists(Path.Combine(root, "game.log.uploaded")));
        Assert.True(File.Exists(Path.Combine(root, "old.log")));
        Assert.False(File.Exists(Path.Combine(root, "except.txt")));
    }

    [Fact]
    public async Task SupportBundle_ARefusedUploadKeepsTheLogAndALargeLogSendsItsNewestFourMegabytes()
    {
        var (server, http, collector, game) = await StartAsync();
        await using var _ = server;
        byte[] log = RandomNumberGenerator.GetBytes(5 * 1024 * 1024);
        string path = Path.Combine(game.InstallPath(), "game.log");
        File.WriteAllBytes(path, log);
        var bundle = Guid.NewGuid();
        server.Refuse($"/api/v1/matches/{bundle}/files", 413, "too_large");

        await collector.CollectAsync(bundle, DateTimeOffset.UtcNow.AddHours(-1));
        Assert.True(File.Exists(path));

        server.Accept($"/api/v1/matches/{bundle}/files");
        await collector.CollectAsync(bundle, DateTimeOffset.UtcNow.AddHours(-1));

        JsonElement sent = (await ListAsync(http, bundle)).Single(item => item.GetProperty("kind").GetString() == "log");
        Assert.Equal(4194304, sent.GetProperty("size_bytes").GetInt32());
        Assert.Equal(Convert.ToHexString(SHA1.HashData(log.AsSpan(log.Length - 4194304))).ToLowerInvariant(), sent.GetProperty("sha1").GetString());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task SupportBundle_WithCleanupOn_AFailedUploadKeepsTheLocalLogs()
    {
        var (server, _, collector, game) = await StartAsync(deleteLocalAfterSuccess: true);
        await using var _ = server;
        string except = Path.Combine(game.InstallPath(), "except.txt"), plan = Path.Combine(game.InstallPath(), "spawn.ini");
        File.WriteAllText(except, "crash");
        File.WriteAllText(plan, "[Settings]");
        var bundle = Guid.NewGuid();
        server.Refuse($"/api/v1/matches/{bundle}/files", 500, "unavailable");

        await collector.CollectAsync(bundle, DateTimeOffset.UtcNow.AddHours(-1));

        Assert.True(File.Exists(except));
        Assert.True(File.Exists(plan));
    }
}
