using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Clocks;
using App.Configuration;
using App.Matches;
using App.Telemetry;
using App.Windowing;
using Messages;
using Stubs;
using TorveNo.Shell.Core.Update;
using Xunit;

namespace TorveNo.Tests;

/// <summary>
/// The stand-in platform server with a release channel and signed update packages: each package is
/// served at /manifests/{version}/version.json (where ManifestFetcher looks) with its files under
/// /files/{version}/, signed with a test key that the tests hand to PackageSource.
/// </summary>
internal sealed class SignedReleases : IAsyncDisposable
{
    public const string KeyId = "test-key";

    private SignedReleases(StandInPlatformServer server) => Server = server;

    public StandInPlatformServer Server { get; }

    /// <summary>
    /// A fresh P-256 key is made for each instance. Only its public half reaches PackageSource,
    /// under KeyId.
    /// </summary>
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public ListLog Log { get; } = new();

    public static async Task<SignedReleases> StartAsync(string dataDir) => new(await StandInPlatformServer.StartAsync(dataDir));

    public ShellSettings Settings() => new() { ApiBaseUrl = Server.Url };

    public ShellApiClient Api() => new(new HttpClient { BaseAddress = new Uri(Server.Url) }, new SessionTokenProvider(), Log);

    /// <summary>
    /// Maps the key id to the base64 SubjectPublicKeyInfo of the test key.
    /// </summary>
    public PackageSource Source() => new(Log, new Dictionary<string, string> { [KeyId] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) });

    /// <summary>Announces <paramref name="current"/> on the stable channel.</summary>
    public void Announce(string current, string minimum = "0.0.1") => Server.Put("api/v1/releases/stable.json", new JsonObject
    {
        ["current"] = current,
        ["minimum"] = minimum,
        ["manifest_url"] = $"{Server.Url}/manifests/{current}/version.json",
    }.ToJsonString());

    /// <summary>Serves the files and a package listing them, signed by <paramref name="signer"/> (the test key by default).</summary>
    public UpdatePackage Publish(string version, IReadOnlyDictionary<string, string> files, IReadOnlyList<string>? deletions = null, ECDsa? signer = null)
    {
        var entries = new List<PackageEntry>();
        foreach (var (path, text) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Server.Put($"files/{version}/{path}", bytes);
            // Each entry carries the upper-case hex SHA-256 and the byte length of what is served
            // at its URL.
            entries.Add(new PackageEntry { RelativePath = path, Url = $"{Server.Url}/files/{version}/{path}", Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), SizeBytes = bytes.Length });
        }

        var package = new UpdatePackage { Version = version, Files = entries, Deletions = deletions ?? [], KeyId = KeyId };
        // The signature is added to the serialized JSON only after CanonicalPayload has been
        // signed, so the signature is not part of what it covers.
        var json = JsonSerializer.SerializeToNode(package)!;
        // SHA-256 over the UTF-8 canonical payload. Passing another key as signer yields a package
        // the source must refuse.
        json["signature"] = Convert.ToBase64String((signer ?? Key).SignData(Encoding.UTF8.GetBytes(package.CanonicalPayload()), HashAlgorithmName.SHA256));
        Server.Put($"manifests/{version}/version.json", json.ToJsonString());
        return package;
    }

    public async ValueTask DisposeAsync()
    {
        Key.Dispose();
        await Server.DisposeAsync();
    }
}

/// <summary>Job 10: the launcher's self-update, joined as App.cs joins UpdateService, into the real updater (job 11).</summary>
public sealed class UpdateServiceTests : TempFolderTest
{
    /// <summary>
    /// The tests expect this version to be staged, so it must compare as newer than the running
    /// build.
    /// </summary>
    private static readonly string NewVersion = "9999.0.0";

    private static string Exe => "Data/bin/" + Strings.Text39();

    private (UpdateService Service, GameInstall Install) Build(SignedReleases releases)
    {
        var install = new GameInstall(Path.Combine(Root, "game"));
        return (new UpdateService(releases.Api(), new HttpClient(), releases.Source(), install, releases.Settings(), releases.Log), install);
    }

    [Fact]
    public async Task StagesASignedReleaseThatTheUpdaterInstalls()
    {
        await using var releases = await SignedReleases.StartAsync(Path.Combine(Root, "server"));
        releases.Announce(NewVersion);
        releases.Publish(NewVersion, new Dictionary<string, string> { [Exe] = "new exe", ["docs/readme.txt"] = "new readme" }, ["obsolete.dat"]);
        var (service, _) = Build(releases);

        var result = await service.CheckForUpdateAsync();

        Assert.Equal(UpdateOutcome.Staged, result.Outcome);
        Assert.Equal(NewVersion, result.LatestVersion);
        // Staged files sit under files/ in the staging folder, by their relative path.
        Assert.Equal("new readme", File.ReadAllText(Path.Combine(result.StagingPath!, "files", "docs", "readme.txt")));
        Assert.Equal(result.StagingPath, service.FindValidStagedDirectory());

        // The plan names this program's folder as the install root; the updater is pointed at a
        // made-up install instead, and starts nothing afterwards.
        var plan = JsonNode.Parse(File.ReadAllText(Path.Combine(result.StagingPath!, UpdateService.UpdatePlanFileName)))!;
        Assert.Equal(UpdateService.BaseDirectoryPath, (string?)plan["install_root"]);
        var install = Path.Combine(Root, "launcher");
        // The three executables exist beforehand as "old" copies, and only the first is in the
        // package.
        foreach (var exe in new[] { Strings.Text39(), Strings.Text49(), Strings.Text50() })
        {
            Directory.CreateDirectory(Path.Combine(install, "Data", "bin"));
            File.WriteAllText(Path.Combine(install, "Data", "bin", exe), "old " + exe);
        }

        // obsolete.dat is listed in the package's deletions, so the updater must remove it.
        File.WriteAllText(Path.Combine(install, "obsolete.dat"), "old");
        plan["install_root"] = install;
        plan["relaunch_executable"] = "";
        var planPath = Path.Combine(Root, "plan.json");
        File.WriteAllText(planPath, plan.ToJsonString());

        Assert.Equal(0, UpdaterTests.RunUpdater("--plan", planPath).Code);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(install, "Data", "bin", Strings.Text39())));
        Assert.Equal("new readme", File.ReadAllText(Path.Combine(install, "docs", "readme.txt")));
        Assert.False(File.Exists(Path.Combine(install, "obsolete.dat")));
    }

    [Fact]
    public async Task RefusesABadSignatureAnUnsafePathAndAFileWithTheWrongHash()
    {
        await using var releases = await SignedReleases.StartAsync(Path.Combine(Root, "server"));
        var (service, install) = Build(releases);
        // A staged NewVersion would go here. Each refusal below must leave it missing or empty.
        var staged = Path.Combine(install.CacheMetaPath(), "updates", NewVersion);
        releases.Announce(NewVersion);

        using (var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            releases.Publish(NewVersion, new Dictionary<string, string> { [Exe] = "new exe" }, signer: stranger);
            Assert.Equal(UpdateOutcome.Failed, (await service.CheckForUpdateAsync()).Outcome);
            Assert.Contains(releases.Log.Lines, l => l.Contains("manifest_signature_invalid"));
            Assert.False(Directory.Exists(staged));
        }

        // A deletion that climbs out of the install root fails the whole package.
        releases.Publish(NewVersion, new Dictionary<string, string> { [Exe] = "new exe" }, ["../outside.dat"]);
        Assert.Equal(UpdateOutcome.Failed, (await service.CheckForUpdateAsync()).Outcome);
        Assert.False(Directory.Exists(staged));

        // The server now serves other bytes than the signed hash names: the download is refused
        // and, with the retry wait cut short, nothing is staged.
        releases.Publish(NewVersion, new Dictionary<string, string> { [Exe] = "new exe" });
        // The served file is overwritten after signing, so its bytes no longer match the signed
        // hash.
        releases.Server.Put($"files/{NewVersion}/{Exe}", "tampered");
        // Cancelling after 1.5 seconds cuts the retry wait short.
        using var soon = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        Assert.Equal(UpdateOutcome.Failed, (await service.CheckForUpdateAsync(soon.Token)).Outcome);
        Assert.Contains(releases.Log.Lines, l => l.Contains(": hash mismatch, got "));
        // GetFiles throws when the folder is missing, so this also requires the stage folder to
        // exist, only empty.
        Assert.Empty(Directory.GetFiles(staged, "*", SearchOption.AllDirectories));
        Assert.Null(service.FindValidStagedDirectory());
    }

    [Fact]
    public async Task ReadsBackTheReportOfAnUpdateTheUpdaterGaveUpOn()
    {
        await using var releases = await SignedReleases.StartAsync(Path.Combine(Root, "server"));
        var (service, _) = Build(releases);
        // A stage that fails for the third time, aimed at this program's folder as the shell aims it.
        var stage = Path.Combine(Root, "stage");
        Directory.CreateDirectory(Path.Combine(stage, "files"));
        // Two earlier attempts are recorded, so this run counts as the third.
        File.WriteAllText(Path.Combine(stage, "attempts.txt"), "2");
        var planPath = Path.Combine(stage, "plan.json");
        // Files names a file the staged folder never holds, so the update is incomplete.
        File.WriteAllText(planPath, JsonSerializer.Serialize(new UpdateManifest
        {
            Version = NewVersion,
            InstallRoot = UpdateService.BaseDirectoryPath,
            StagedFilesRoot = Path.Combine(stage, "files"),
            Files = ["never-staged.dat"],
        }));

        // The updater gives up with exit code 1. Because the install root is this program's
        // folder, its report lands where the service reads it.
        Assert.Equal(1, UpdaterTests.RunUpdater("--plan", planPath).Code);
        var report = service.TakeFailedUpdateReport();

        Assert.NotNull(report);
        Assert.Equal(NewVersion, report.Version);
        Assert.Equal(3, report.Attempts);
        Assert.Contains("incomplete", report.Reason);
        // Taking the report consumes it, so a second call finds nothing.
        Assert.Null(service.TakeFailedUpdateReport());
    }
}
