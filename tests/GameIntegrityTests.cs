using System.Security.Cryptography;
using App.Configuration;
using App.Logging;
using App.Matches;
using App.Telemetry;
using App.Windowing;
using Xunit;

namespace TorveNo.Tests;

/// <summary>
/// Job 12: GameIntegrityChecker joined as App.cs joins it (ManifestFetcher, UpdateService as the
/// merger, PackageSource, ManifestUpdater), checking a launcher folder and a game install made here
/// against a signed package on the stand-in platform server.
/// </summary>
public sealed class GameIntegrityTests : TempFolderTest
{
    private const string Version = "3.1.0";

    /// <summary>
    /// Package paths use forward slashes, and the results report them the same way.
    /// </summary>
    private static readonly Dictionary<string, string> Package = new()
    {
        ["bin/launcher.dll"] = "launcher 3.1",
        ["web/index.html"] = "<html>3.1</html>",
        // The signed copy of the game's inidata.big (GameIntegrityChecker.KnownFiles).
        ["wchange110"] = "ini fix",
    };

    private string Launcher => Path.Combine(Root, "launcher");

    private string Game => Path.Combine(Root, "game");

    /// <summary>A launcher folder holding the package, and a game install holding every core file.</summary>
    private GameIntegrityChecker Build(SignedReleases releases, Func<bool>? gameIsRunning = null)
    {
        foreach (var (path, text) in Package)
        {
            Write(Path.Combine(Launcher, path), text);
        }

        foreach (var core in GameIntegrityChecker.KnownFiles)
        {
            // inidata.big gets the text of the package's wchange110, so the game copy starts out
            // matching.
            Write(Path.Combine(Game, core.Name), core.Name == "inidata.big" ? Package["wchange110"] : "game file");
        }

        releases.Announce(Version);
        var (api, http, settings, log, source) = (releases.Api(), new HttpClient(), releases.Settings(), releases.Log, releases.Source());
        var install = new GameInstall(Game);
        var gameFiles = new ManifestUpdater(api, new PackageVerifier(source, log), install,
            new FileSystemAccess(install, log, api, settings.ClientVersion, null, null, null, null),
            new InstallLocation(new RegistryReader(), log), log, null);
        return new GameIntegrityChecker(install, Launcher, Version, new ManifestFetcher(api, http, settings, log),
            new UpdateService(api, http, source, install, settings, log), source, log, gameIsRunning, false, gameFiles);
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public async Task FindsModifiedAndMissingFilesAndRepairsThem()
    {
        await using var releases = await SignedReleases.StartAsync(Path.Combine(Root, "server"));
        releases.Publish(Version, Package);
        var checker = Build(releases);
        Write(Path.Combine(Launcher, "web", "index.html"), "<html>changed</html>");
        File.Delete(Path.Combine(Launcher, "wchange110"));
        // The game's inidata.big is checked against the signed wchange110 and reported as
        // "game/inidata.big".
        Write(Path.Combine(Game, "inidata.big"), "an old ini");

        var found = await checker.VerifyAsync();

        Assert.Equal("problems", found.Status);
        Assert.Equal(["wchange110"], found.MissingFiles);
        // Launcher files come before the game file in the damaged list.
        Assert.Equal(["web/index.html", "game/inidata.big"], found.DamagedFiles);

        var repair = await checker.RepairAsync();

        Assert.True(repair.Succeeded, repair.Message);
        Assert.Empty(repair.Blocked);
        // Repairs may finish in any order, hence Order().
        Assert.Equal(["game/inidata.big", "wchange110", "web/index.html"], repair.Repaired.Order());
        Assert.Equal("<html>3.1</html>", File.ReadAllText(Path.Combine(Launcher, "web", "index.html")));
        Assert.Equal("ini fix", File.ReadAllText(Path.Combine(Game, "inidata.big")));
        // A second check after the repair comes back clean.
        Assert.Equal("ok", (await checker.VerifyAsync()).Status);
    }

    [Fact]
    public async Task RefusesAPackageWithABadSignatureOrAPathOutsideTheFolder()
    {
        await using var releases = await SignedReleases.StartAsync(Path.Combine(Root, "server"));
        var checker = Build(releases);
        Write(Path.Combine(Launcher, "web", "index.html"), "<html>changed</html>");

        // A key the releases do not trust: the whole package fails, and nothing is repaired.
        using (var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            releases.Publish(Version, Package, signer: stranger);
            var found = await checker.VerifyAsync();
            Assert.Equal("could_not_check", found.Status);
            Assert.Contains("manifest_signature_invalid", found.ManifestError);
            var repair = await checker.RepairAsync();
            Assert.Equal("could_not_check", repair.Reason);
            // The changed file is left as it was.
            Assert.Equal("<html>changed</html>", File.ReadAllText(Path.Combine(Launcher, "web", "index.html")));
        }

        // A signed package naming a file outside the launcher folder: the check trusts none of it,
        // and a repair restores the safe files only.
        releases.Publish(Version, new Dictionary<string, string>(Package) { ["../outside.txt"] = "planted" });
        // One unsafe path makes the whole check fail.
        Assert.Equal("could_not_check", (await checker.VerifyAsync()).Status);
        var partial = await checker.RepairAsync();
        // Only the damaged file with a safe path is restored; the planted file is never written
        // outside.
        Assert.Equal(["web/index.html"], partial.Repaired);
        Assert.False(File.Exists(Path.Combine(Root, "outside.txt")));
    }

    [Fact]
    public async Task RepairsNothingWhileTheGameRuns()
    {
        await using var releases = await SignedReleases.StartAsync(Path.Combine(Root, "server"));
        releases.Publish(Version, Package);
        // The game always reports as running.
        var checker = Build(releases, gameIsRunning: () => true);
        File.Delete(Path.Combine(Launcher, "wchange110"));

        var repair = await checker.RepairAsync();

        Assert.Equal("retry_when_closed", repair.Reason);
        // The missing file stays missing.
        Assert.False(File.Exists(Path.Combine(Launcher, "wchange110")));
        // The check still runs and reports that the game is running.
        Assert.True((await checker.VerifyAsync()).GameRunning);
    }
}
