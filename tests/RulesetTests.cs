using System.Text.Json;
using App.Configuration;
using App.Matches;
using App.Windowing;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Rules;
using Xunit;

namespace TorveNo.Tests;

/// <summary>The rulesets: the manifest, the document hash the composed map must match, the wipe.</summary>
public sealed class RulesetTests : TempFolderTest
{
    private string Rulesets => Path.Combine(Root, "rulesets");

    private void Write(string relative, string text)
    {
        string path = Path.Combine(Rulesets, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void The_rulesets_are_wiped_at_start_or_counted_and_wiped_at_exit_and_the_seed_stays()
    {
        Write("rulesets.json", "{}");
        Write("Rulesets/Fragments/tech.ini", "[General]");
        Write("INI/Rulesets/Modes/duel.ini", "[Basic]");
        var log = new List<string>();

        Assert.Equal(2, RulesetCleaner.Wipe(Rulesets, log.Add, wipeOnExit: true));
        Assert.Equal(0, RulesetCleaner.Wipe(Rulesets, false, log.Add, WipeReason.Exit));
        Assert.True(File.Exists(Path.Combine(Rulesets, "Rulesets/Fragments/tech.ini")));
        Assert.Equal(2, RulesetCleaner.Wipe(Rulesets, true, log.Add, WipeReason.Exit));
        Assert.Empty(Directory.GetFiles(Rulesets, "*.ini", SearchOption.AllDirectories));

        Write("Rulesets/Fragments/tech.ini", "[General]");
        Assert.Equal(1, RulesetCleaner.Wipe(Rulesets, log.Add, wipeOnExit: false));
        Assert.Empty(Directory.GetFiles(Rulesets, "*.ini", SearchOption.AllDirectories));
        Assert.True(File.Exists(Path.Combine(Rulesets, "rulesets.json")));
        Assert.Equal(["Rulesets wiped at Exit: 2 file(s) in " + Rulesets, "Rulesets wiped at Startup: 1 file(s) in " + Rulesets], log);
    }

    [Fact]
    public void The_composed_map_layers_the_ruleset_whose_document_hashes_to_the_payloads_hash()
    {
        Write("rulesets.json", """
            { "fragments": [ { "id": "Tech", "file": "tech.ini", "base": "base" }, { "id": "Units", "file": "units.ini", "merge": "append" } ],
              "modes": [ { "id": "Duel", "file": "duel.ini" } ] }
            """);
        Write("Rulesets/Fragments/tech.ini", "\uFEFF; tweaks\r\n[General]\r\nSpeed=6   \r\n\r\n");
        Write("INI/Rulesets/Fragments/units.ini", "[VehicleTypes]\n0=MTNK\n");
        Write("Rulesets/Modes/duel.ini", "[Basic]\nGameMode=Duel");
        Write("arena.map", "[Basic]\nName=Arena\n[VehicleTypes]\n0=HTNK\n[General]\nSpeed=4\n");
        string document = "ruleset/2\nruleset=ladder-1\n"
            + $"mode=Duel:{SpawnTests.Sha1("[Basic]\nGameMode=Duel")}\n"
            + $"fragment=Tech:{SpawnTests.Sha1("[General]\nSpeed=6")}\nfragment=units:{SpawnTests.Sha1("[VehicleTypes]\n0=MTNK")}\n"
            + "spawn.StartingUnits=10\n";
        SpawnPayload Payload(string fragments = "\"Tech\", \"units\"") => JsonSerializer.Deserialize<SpawnPayload>(SpawnTests.Payload(
            Guid.NewGuid(),
            """, "StartingUnits": 10, "_lobby": "x" """,
            $$""", "ruleset_id": "ladder-1", "ruleset_hash": "{{SpawnTests.Sha1(document)}}", "game_mode_fragment": "Duel", "ruleset_fragments": [ {{fragments}} ]"""), PlatformJson.Options)!;
        var log = new ListLog();
        var install = new GameInstall(Path.Combine(Root, "game"));
        Directory.CreateDirectory(install.InstallPath());
        var composer = new MapComposer(install, MapComposer.LoadManifest(Path.Combine(Rulesets, "rulesets.json")), log, RulesetCatalog.Open(Rulesets, log));
        string map = Path.Combine(Rulesets, "arena.map");

        var layout = composer.Compose(map, Payload(), strict: true);

        Assert.Equal(("4", "Duel", "HTNK", "MTNK"), (layout.Section("General").Get("Speed"), layout.Section("Basic").Get("GameMode"), layout.Section("VehicleTypes").Get("0"), layout.Section("VehicleTypes").Get("1")));
        Assert.Equal(layout.ToString(), File.ReadAllText(Path.Combine(install.InstallPath(), "spawnmap.ini")));

        Write("Rulesets/Modes/duel.ini", "[Basic]\nGameMode=Brawl");
        Assert.Equal(AbortReason.MapHashMismatch, Assert.Throws<SessionAbortException>(() => composer.Compose(map, Payload(), strict: true)).Reason);
        Assert.Equal("Brawl", composer.Compose(map, Payload(), strict: false).Section("Basic").Get("GameMode"));
        Assert.Contains(log.Lines, line => line.StartsWith("WARN Ruleset ladder-1 hashes to"));
        Assert.Equal(AbortReason.MapMissing, Assert.Throws<SessionAbortException>(() => composer.Compose(map, Payload("\"Tech\", \"Walls\""), strict: false)).Reason);
    }
}
