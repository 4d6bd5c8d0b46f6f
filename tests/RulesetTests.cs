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
    private GameInstall Install => new(Path.Combine(Root, "game"));

    private string Rulesets => Install.CachePath();

    private void Write(string relative, string text)
    {
        string path = Path.Combine(Rulesets, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>One run of the shell, as App.cs runs the cleaner: the start's clean and count, then the exit's wipe.</summary>
    private void RunShell(bool wipeRulesetsOnExit, Action<string> log)
    {
        // A prior install moves the wipe to startup and turns the exit wipe off for this run, so
        // one run never wipes twice.
        bool cleanRulesetsOnStartup = Install.HasPriorInstall();
        if (cleanRulesetsOnStartup && wipeRulesetsOnExit)
        {
            RulesetCleaner.Wipe(Rulesets, true, log, WipeReason.Startup);
        }

        bool wipeOnExit = wipeRulesetsOnExit && !cleanRulesetsOnStartup;
        // The count from this overload sets the opened flag that the exit wipe is given.
        bool opened = RulesetCleaner.Wipe(Rulesets, log, wipeOnExit) > 0;
        if (wipeOnExit)
        {
            RulesetCleaner.Wipe(Rulesets, opened, log, WipeReason.Exit);
        }
    }

    [Fact]
    public void The_rulesets_stay_across_restarts_by_default_and_are_wiped_once_a_run_where_the_settings_ask()
    {
        Write("rulesets.json", "{}");
        Write("Rulesets/Fragments/tech.ini", "[General]");
        Write("INI/Rulesets/Modes/duel.ini", "[Basic]");
        var log = new List<string>();
        // Only .ini files are counted, so rulesets.json is never part of the tally.
        int Left() => Directory.GetFiles(Rulesets, "*.ini", SearchOption.AllDirectories).Length;

        RunShell(wipeRulesetsOnExit: false, log.Add);
        RunShell(wipeRulesetsOnExit: false, log.Add);
        // Without the setting, both runs leave the two .ini files in place.
        Assert.Equal(2, Left());

        RunShell(wipeRulesetsOnExit: true, log.Add);
        Assert.Equal(0, Left());
        // The wipe removes the ruleset files but keeps the manifest.
        Assert.True(File.Exists(Path.Combine(Rulesets, "rulesets.json")));
        // Nothing is left to wipe here, and the log check below shows that such a run adds no
        // line.
        RunShell(wipeRulesetsOnExit: true, log.Add);

        // Where a prior install is found, the shell cleans them at start instead.
        Write("Rulesets/Fragments/tech.ini", "[General]");
        // This folder makes HasPriorInstall true for the next run.
        Directory.CreateDirectory(Path.Combine(Install.InstallPath(), "TorveNo", ".installed"));
        RunShell(wipeRulesetsOnExit: true, log.Add);
        Assert.Equal(0, Left());
        Assert.Equal(["Rulesets wiped at Exit: 2 file(s) in " + Rulesets, "Rulesets wiped at Startup: 1 file(s) in " + Rulesets], log);
    }

    [Fact]
    public void The_composed_map_layers_the_ruleset_whose_document_hashes_to_the_payloads_hash()
    {
        Write("rulesets.json", """
            { "fragments": [ { "id": "Tech", "file": "tech.ini", "base": "base" }, { "id": "Units", "file": "units.ini", "merge": "append" } ],
              "modes": [ { "id": "Duel", "file": "duel.ini" } ] }
            """);
        // The document hashes this fragment as "[General]\nSpeed=6". The byte order mark, comment,
        // CRLF endings, trailing spaces and blank lines must therefore all be dropped before
        // hashing.
        Write("Rulesets/Fragments/tech.ini", "\uFEFF; tweaks\r\n[General]\r\nSpeed=6   \r\n\r\n");
        // This file sits under INI/Rulesets, and the payload calls it "units" where the manifest
        // says "Units". Strict composing still finds it.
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

        // The map's Speed=4 outlasts Tech's 6. The append merge puts MTNK at key 1, after the
        // map's HTNK at 0.
        Assert.Equal(("4", "Duel", "HTNK", "MTNK"), (layout.Section("General").Get("Speed"), layout.Section("Basic").Get("GameMode"), layout.Section("VehicleTypes").Get("0"), layout.Section("VehicleTypes").Get("1")));
        // spawnmap.ini is written to the install path, which is why that folder is created above.
        Assert.Equal(layout.ToString(), File.ReadAllText(Path.Combine(install.InstallPath(), "spawnmap.ini")));

        // A changed mode file no longer matches the document, so the document no longer hashes to
        // ruleset_hash.
        Write("Rulesets/Modes/duel.ini", "[Basic]\nGameMode=Brawl");
        Assert.Equal(AbortReason.MapHashMismatch, Assert.Throws<SessionAbortException>(() => composer.Compose(map, Payload(), strict: true)).Reason);
        // Without strict, the changed ruleset is still layered, and a warning is logged.
        Assert.Equal("Brawl", composer.Compose(map, Payload(), strict: false).Section("Basic").Get("GameMode"));
        Assert.Contains(log.Lines, line => line.StartsWith("WARN Ruleset ladder-1 hashes to"));
        // A fragment that cannot be found aborts even when not strict.
        Assert.Equal(AbortReason.MapMissing, Assert.Throws<SessionAbortException>(() => composer.Compose(map, Payload("\"Tech\", \"Walls\""), strict: false)).Reason);
    }
}
