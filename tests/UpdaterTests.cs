using System.Diagnostics;
using System.Text.Json;
using Messages;
using Xunit;

namespace TorveNo.Tests;

/// <summary>Runs the built updater as the shell starts it: a process with --plan.</summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temp root, deleted in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("updater-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    internal static (int Code, string Output) RunUpdater(params string[] args)
    {
        // Redirecting stdout requires UseShellExecute to be false.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // The updater DLL is expected beside the test assembly.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TorveNo.Updater.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        // Reading stdout to the end before waiting avoids a deadlock when the child fills the pipe
        // buffer and blocks while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>An install with the three Data/bin executables and a stage holding new copies of two files and one new file.</summary>
    private (string Install, string Stage, string Plan) Lay(bool stageComplete)
    {
        var install = Path.Combine(_root, "install");
        var bin = Path.Combine(install, "Data", "bin");
        Directory.CreateDirectory(bin);
        foreach (var exe in new[] { Strings.Text39(), Strings.Text49(), Strings.Text50() })
        {
            File.WriteAllText(Path.Combine(bin, exe), "old " + exe);
        }

        File.WriteAllText(Path.Combine(install, "readme.txt"), "old readme");
        File.WriteAllText(Path.Combine(install, "obsolete.dat"), "obsolete");

        var stage = Path.Combine(_root, "stage", "files");
        Directory.CreateDirectory(Path.Combine(stage, "Data", "bin"));
        File.WriteAllText(Path.Combine(stage, "Data", "bin", Strings.Text39()), "new exe");
        File.WriteAllText(Path.Combine(stage, "added.txt"), "added");
        // Without this file the plan still lists readme.txt but the stage lacks it, so applying
        // fails partway and must roll back.
        if (stageComplete)
        {
            File.WriteAllText(Path.Combine(stage, "readme.txt"), "new readme");
        }

        var plan = Path.Combine(_root, "stage", "plan.json");
        File.WriteAllText(plan, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["version"] = "2.0.0",
            ["install_root"] = install,
            ["staged_files_root"] = stage,
            ["files"] = new[] { "Data/bin/" + Strings.Text39(), "added.txt", "readme.txt" },
            ["delete"] = new[] { "obsolete.dat" },
        }));
        return (install, stage, plan);
    }

    [Fact]
    public void AppliesAPlanAndRemovesTheStage()
    {
        var (install, stage, plan) = Lay(stageComplete: true);

        var (code, _) = RunUpdater("--plan", plan);

        Assert.Equal(0, code);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(install, "Data", "bin", Strings.Text39())));
        Assert.Equal("new readme", File.ReadAllText(Path.Combine(install, "readme.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(install, "added.txt")));
        Assert.False(File.Exists(Path.Combine(install, "obsolete.dat")));
        // Success must leave no *.old backups anywhere under the install.
        Assert.Empty(Directory.GetFiles(install, "*.old", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public void RollsBackCountsAttemptsAndGivesUpOnTheThird()
    {
        var (install, stage, plan) = Lay(stageComplete: false);
        // The attempt counter sits beside plan.json, in the stage's parent directory.
        var attempts = Path.Combine(Path.GetDirectoryName(stage)!, "attempts.txt");

        Assert.Equal(1, RunUpdater("--plan", plan).Code);
        Assert.Equal("old " + Strings.Text39(), File.ReadAllText(Path.Combine(install, "Data", "bin", Strings.Text39())));
        Assert.Equal("old readme", File.ReadAllText(Path.Combine(install, "readme.txt")));
        Assert.True(File.Exists(Path.Combine(install, "obsolete.dat")));
        Assert.False(File.Exists(Path.Combine(install, "added.txt")));
        Assert.Equal("1", File.ReadAllText(attempts));

        // The second run's result is not checked; only the third must give up, removing the stage
        // and writing the failure report with three attempts.
        RunUpdater("--plan", plan);
        Assert.Equal(1, RunUpdater("--plan", plan).Code);

        Assert.False(Directory.Exists(stage));
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(install, "Updater", "update-failed.json")));
        Assert.Equal("2.0.0", report.RootElement.GetProperty("version").GetString());
        Assert.Equal(3, report.RootElement.GetProperty("attempts").GetInt32());
    }

    [Fact]
    public void RefusesAMissingOrUnreadablePlan()
    {
        Assert.Equal(1, RunUpdater().Code);

        var plan = Path.Combine(_root, "a", "b", "plan.json");
        Directory.CreateDirectory(Path.GetDirectoryName(plan)!);
        File.WriteAllText(plan, "not json");

        Assert.Equal(1, RunUpdater("--plan", plan).Code);
        // A plan that cannot be parsed still has its containing directory removed.
        Assert.False(Directory.Exists(Path.GetDirectoryName(plan)));
    }
}
