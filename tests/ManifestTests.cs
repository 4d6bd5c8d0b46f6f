using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using App.Clocks;
using App.Configuration;
using App.Matches;
using App.Windowing;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Job 13: the game-files manifest fetched, verified, checked and repaired, against the stand-in server.</summary>
public sealed class ManifestTests : TempFolderTest
{
    /// <summary>
    /// PackageSource trusts this key under the id "test".
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private string Game => Path.Combine(Root, "game");

    private string Retail => Path.Combine(Root, "retail");

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    private static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Each entry accepts exactly one hash and size.
    /// </summary>
    private static JsonObject Entry(string path, string category, byte[] good) => new()
    {
        ["path"] = path,
        ["category"] = category,
        ["accept"] = new JsonArray(new JsonObject { ["sha1"] = Sha1(good), ["size"] = good.Length, ["edition"] = "retail", ["source"] = "cd" }),
    };

    /// <summary>The manifest document, signed over its canonical text with <paramref name="signer"/>.</summary>
    private static string Sign(ECDsa signer, params JsonObject[] files)
    {
        var doc = new JsonObject { ["schema_version"] = 1, ["revision"] = 7, ["generated_at"] = "2026-01-02T03:04:05Z", ["key_id"] = "test", ["files"] = new JsonArray(files) };
        // The signature covers the canonical text, not the raw JSON, and that text begins with the
        // format tag line.
        string canonical = Manifest.Parse(doc.ToJsonString(), out _)!.ToCanonicalText();
        Assert.StartsWith(Manifest.FormatTag + "\n", canonical);
        doc["signature"] = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256));
        return doc.ToJsonString();
    }

    /// <summary>The stand-in serving <paramref name="manifest"/>, and ManifestUpdater joined as App.cs joins it.</summary>
    private async Task<(StandInPlatformServer Server, ManifestUpdater Updater, ListLog Log)> StartAsync(string manifest)
    {
        var server = await StandInPlatformServer.StartAsync(Path.Combine(Root, "server"));
        // The release pointer's revision 7 matches the document's.
        server.Put("/api/v1/cache/release", """{"published":true,"revision":7,"url":"/manifests/gamefiles.json"}""");
        server.Put("/manifests/gamefiles.json", manifest);
        var http = new HttpClient { BaseAddress = new Uri(server.Url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        var tokens = new SessionTokenProvider();
        tokens.SetToken(Tokens.Make(Guid.NewGuid()));
        var log = new ListLog();
        var api = new ShellApiClient(http, tokens, log, false);
        var install = new GameInstall(Game);
        // Only key id "test" is trusted, bound to _key's public key, so a manifest signed with any
        // other key fails.
        var packages = new PackageSource(log, new Dictionary<string, string> { ["test"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) });
        var files = new FileSystemAccess(install, log, api, "1.0.0", null, null, null, null);
        var updater = new ManifestUpdater(api, new PackageVerifier(packages, log), install, files,
            new InstallLocation(new FolderRegistry(Retail), log), log, null);
        return (server, updater, log);
    }

    private void Write(string folder, string name, byte[] content)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name), content);
    }

    [Fact]
    public async Task SyncGameFiles_RepairsModifiedAndMissingFilesFromPayloadRetailCopyAndServer()
    {
        byte[] ra2 = Bytes("ra2 base"), ra2md = Bytes("ra2md base"), theme = Bytes("theme music"), expand = Bytes("expansion"), connector = Bytes("connector v2");
        Write(Game, "ra2.mix", ra2);
        Write(Game, "ra2md.mix", ra2md);
        Write(Game, "theme.mix", Bytes("theme MUSIC"));               // modified, same size
        Write(Game, "RA2MP.dll", Bytes("connector v1"));              // ours: restored from the payload
        Write(Path.Combine(Game, "TorveNo"), "RA2MP.dll", connector);
        Write(Retail, "theme.mix", theme);                            // a retail install holds the good copy
        (StandInPlatformServer server, ManifestUpdater updater, _) = await StartAsync(Sign(_key,
            Entry("ra2.mix", "westwood_required", ra2), Entry("ra2md.mix", "westwood_required", ra2md),
            Entry("theme.mix", "westwood_required", theme), Entry("expand.mix", "westwood_required", expand),
            Entry("RA2MP.dll", "ours", connector)));
        await using var serverScope = server;
        server.Put("/api/v1/texts/" + Sha1(expand), expand);          // no local copy: downloaded

        // As owned, the check lists the missing file and the modified ones, including a same-size
        // change.
        CatalogInventory before = await updater.CheckGameFiles(OwnershipState.Owned);
        Assert.Equal("problems", before.Status);
        Assert.Equal(["expand.mix"], before.Missing);
        Assert.Equal(["RA2MP.dll", "theme.mix"], before.Modified.Order());

        ReleaseReport report = await updater.SyncGameFiles();

        Assert.True(report.Succeeded, report.Message);
        // Three repairs: theme.mix from retail, expand.mix from the server, RA2MP.dll from the
        // payload.
        Assert.Equal(3, report.Items.Count(i => i.Repaired));
        Assert.Equal(theme, File.ReadAllBytes(Path.Combine(Game, "theme.mix")));
        Assert.Equal(expand, File.ReadAllBytes(Path.Combine(Game, "expand.mix")));
        Assert.Equal(connector, File.ReadAllBytes(Path.Combine(Game, "RA2MP.dll")));
        // The replaced file is kept beside it with a ".before-ironcurtain" suffix.
        Assert.Equal("theme MUSIC", File.ReadAllText(Path.Combine(Game, "theme.mix.before-ironcurtain")));
        Assert.Equal("ok", (await updater.CheckGameFiles(OwnershipState.Owned)).Status);
    }

    [Fact]
    public async Task UnownedCheck_HashesAssetAndEngineFiles_AndCountsRowsByStatus()
    {
        byte[] ra2 = Bytes("ra2 base"), art = Bytes("art base"), engine = Bytes("engine v1");
        Write(Game, "ra2.mix", ra2);
        Write(Game, "art.mix", Bytes("art BASE"));                    // same size, other bytes
        Write(Game, "gamemd.exe", Bytes("engine v2"));
        JsonObject artEntry = Entry("art.mix", "westwood_required", art), engineEntry = Entry("gamemd.exe", "westwood_required", engine);
        artEntry["sim_role"] = "art";
        engineEntry["sim_role"] = "engine";
        (StandInPlatformServer server, ManifestUpdater updater, _) = await StartAsync(Sign(_key,
            Entry("ra2.mix", "westwood_required", ra2), artEntry, engineEntry));
        await using var serverScope = server;

        // Same-size changes are still found, so the unowned check hashes rather than comparing
        // sizes.
        CatalogInventory check = await updater.CheckGameFiles(OwnershipState.Unowned);

        Assert.Equal(["art.mix", "gamemd.exe"], check.Modified.Order());
        // Only matching files count toward the total: the 8 bytes of "ra2 base".
        Assert.Equal((1, 2, ra2.LongLength), (check.OkCount, check.NotOkCount, check.TotalInstalledBytes));
    }

    [Fact]
    public async Task ManifestSignedWithAnotherKey_IsRefusedAndNothingChanges()
    {
        byte[] good = Bytes("ra2 base");
        Write(Game, "ra2.mix", Bytes("ra2 BASE"));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        (StandInPlatformServer server, ManifestUpdater updater, ListLog log) = await StartAsync(Sign(other, Entry("ra2.mix", "westwood_required", good)));
        await using var serverScope = server;

        // A refused signature gives no report and leaves the file as it was.
        Assert.Null(await updater.SyncGameFiles());
        Assert.Contains(log.Lines, l => l.Contains("manifest_signature_invalid"));
        Assert.Equal("ra2 BASE", File.ReadAllText(Path.Combine(Game, "ra2.mix")));
    }

    [Fact]
    public async Task PathsOutsideTheInstall_AreRefused()
    {
        (StandInPlatformServer server, ManifestUpdater updater, ListLog log) = await StartAsync(Sign(_key, Entry("../outside.dll", "ours", Bytes("x"))));
        await using var serverScope = server;
        // One path outside the install refuses the whole manifest, with an error naming the path.
        Assert.Null(await updater.FetchManifest(CancellationToken.None));
        Assert.Contains(log.Lines, l => l.StartsWith("ERROR") && l.Contains("../outside.dll"));

        Write(Path.Combine(Game, "TorveNo"), "outside.dll", Bytes("x"));
        // The install is Game/inner and the payload Game/TorveNo, so "../outside.dll" would land
        // in Game.
        var files = new FileSystemAccess(new GameInstall(Path.Combine(Game, "inner")), log, null, null, Path.Combine(Game, "TorveNo"));
        ReplayRecord record = await files.ApplyAsync(["../outside.dll"], CancellationToken.None);
        // The path is reported as a failure and nothing is written.
        Assert.Equal("../outside.dll", Assert.Single(record.GetFailures()).GetRelativePath());
        Assert.False(File.Exists(Path.Combine(Game, "outside.dll")));
    }

    [Fact]
    public async Task DownloadWhoseBytesDoNotMatch_LeavesTheFileUnrepaired()
    {
        byte[] ra2 = Bytes("ra2 base"), ra2md = Bytes("ra2md base"), expand = Bytes("expansion");
        Write(Game, "ra2.mix", ra2);
        Write(Game, "ra2md.mix", ra2md);
        (StandInPlatformServer server, ManifestUpdater updater, _) = await StartAsync(Sign(_key,
            Entry("ra2.mix", "westwood_required", ra2), Entry("ra2md.mix", "westwood_required", ra2md), Entry("expand.mix", "westwood_required", expand)));
        await using var serverScope = server;
        // The server answers the expected hash with other bytes.
        server.Put("/api/v1/texts/" + Sha1(expand), Bytes("tampered"));

        ReleaseReport report = await updater.SyncGameFiles();

        Assert.False(report.Succeeded);
        // The other two files match, so this is the only item.
        Assert.Equal("no_legitimate_source", Assert.Single(report.Items).Status);
        Assert.False(File.Exists(Path.Combine(Game, "expand.mix")));
    }

    [Fact]
    public async Task HashCache_IsReadBackFromItsFile_AndWritesNothingWithoutOne()
    {
        string path = Path.Combine(Root, "cache", "hashes.json");
        // A fixed UTC time, because lookups match on size and time as well as path.
        DateTime when = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var saved = new Caching.FileHashCache(path);
        saved.Store("a.mix", 10, when, new string('a', 40));
        await saved.SaveAsync();

        var loaded = new Caching.FileHashCache(path);
        // Path lookup ignores case; a different size misses.
        Assert.True(loaded.TryGetHash("A.MIX", 10, when, out string hash));
        Assert.Equal(new string('a', 40), hash);
        Assert.False(loaded.TryGetHash("a.mix", 11, when, out _));

        // With no file path, SaveAsync writes nothing and does not throw.
        var memoryOnly = new Caching.FileHashCache();
        memoryOnly.Store("b.mix", 1, when, new string('b', 40));
        await memoryOnly.SaveAsync();
    }

    /// <summary>A registry whose default install folder is the test's retail copy and that names no other.</summary>
    private sealed class FolderRegistry(string defaultPath) : IRegistryReader
    {
        public string? ReadValue(RegistryHive hive, RegistryView view, string subKeyPath, string valueName) => null;

        public IReadOnlyList<string> ListSubkeys() => [];

        public string GetDefaultPath() => defaultPath;

        public string GetFallbackPath() => defaultPath;

        public string GetProfilePath() => defaultPath;
    }
}
