using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Messages;

namespace TorveNo.Updater;

internal static class Program
{
    private const int WaitForExitSeconds = 30;

    /// <summary>
    /// How many times an update that fails to apply is tried before the updater
    /// gives up and discards the staged files.
    /// </summary>
    private const int MaxUpdateAttempts = 3;

    private const string AttemptsFileName = "attempts.txt";
    private const string GaveUpFileName = "update-failed.json";

    private const int InstallRootSearchDepth = 4;

    private static int Main(string[] args)
    {
        // Left null until the plan has been read. The outer catch uses this to decide whether a
        // failure can be counted against the plan.
        UpdatePlan? plan = null;
        // Every replaced file, paired with where its old copy was parked.
        List<(string Original, string Parked)> displaced = [];

        // The displaced list lives outside this try so the outer catch can still roll back
        // whatever was already moved.
        try
        {
            var planPath = ValueOf(args, "--plan");

            if (planPath is null || !File.Exists(planPath))
            {
                return Fail($"No update plan given by the launcher (expected it at {planPath}).");
            }

            // The pid is optional. When it is missing or is not an integer, the updater does not
            // wait at all.
            if (int.TryParse(ValueOf(args, "--wait-for-pid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
            {
                // A timeout thrown here reaches the outer catch before any plan is read. Then
                // nothing is counted and nothing is relaunched.
                WaitForExit(pid);
            }

            plan = Read(planPath);

            if (plan is null)
            {
                // A plan that cannot be read cannot be retried, so discard it.
                Log("The update plan could not be read; discarding it.");
                TryDelete(planPath);

                var planFolder = Path.GetDirectoryName(planPath);

                if (!string.IsNullOrEmpty(planFolder))
                {
                    TryDeleteDirectory(planFolder);
                }

                return Fail("The update plan could not be read.", GuessClientExecutable(planPath));
            }

            // Missing folders are discarded without counting a failure, since a retry would find
            // the same gap.
            if (!Directory.Exists(plan.StagedFilesRoot) || !Directory.Exists(plan.InstallRoot))
            {
                Log($"The staged files ('{plan.StagedFilesRoot}') or the install root ('{plan.InstallRoot}') are missing; nothing to install.");
                DiscardStage(plan);
                return Fail("The staged files for this update are missing.", plan.RelaunchExecutable);
            }

            Log($"Updating to {plan.Version} in {plan.InstallRoot}");

            try
            {
                // Every existing target is parked as "<name>.old" before the new copy lands, so a
                // later failure can put it back.
                foreach (var relative in plan.Files)
                {
                    if (!IsSafeRelativePath(relative))
                    {
                        throw new InvalidOperationException($"The update plan names a file outside the install folder: {relative}");
                    }

                    var source = Path.Combine(plan.StagedFilesRoot, Normalise(relative));
                    var target = Path.Combine(plan.InstallRoot, Normalise(relative));

                    if (!File.Exists(source))
                    {
                        throw new FileNotFoundException("The staged files seem to be incomplete.", source);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                    if (File.Exists(target))
                    {
                        var parked = target + ".old";
                        FileOps.DeleteEvenIfReadOnly(parked);   // a leftover from an earlier, rolled-back attempt
                        File.Move(target, parked);
                        displaced.Add((target, parked));
                    }
                    else
                    {
                        // Nothing is parked for a file new to the install, so a rollback removes it.
                        displaced.Add((target, target + ".old"));
                    }

                    File.Copy(source, target, overwrite: true);
                    Log($"  replaced {relative}");
                }

                // Deleted files are only parked here. The .old copies are removed once the version
                // check has passed.
                foreach (var relative in plan.Delete)
                {
                    if (!IsSafeRelativePath(relative))
                    {
                        throw new InvalidOperationException($"The update plan names a file outside the install folder: {relative}");
                    }

                    var target = Path.Combine(plan.InstallRoot, Normalise(relative));

                    if (File.Exists(target))
                    {
                        var parked = target + ".old";
                        FileOps.DeleteEvenIfReadOnly(parked);
                        File.Move(target, parked);
                        displaced.Add((target, parked));
                        Log($"  removed {relative}");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Log($"Could not apply the update: {ex.Message}. Rolling back.");
                Rollback(displaced);

                // With MaxUpdateAttempts at 3, the third failure discards the stage and writes the
                // report. Earlier failures keep the staged files for another attempt.
                var failures = BumpFailureCount(plan);
                Log($"This update has now failed {failures} of {MaxUpdateAttempts}");

                if (failures >= MaxUpdateAttempts)
                {
                    Log("Giving up on this update; it will be offered again on the next release.");
                    DiscardStage(plan);
                    ReportGaveUp(plan, ex.Message, failures);
                }

                // Whatever the count, the user gets the restored client back.
                Relaunch(plan.RelaunchExecutable);
                return 1;
            }

            // Applying the files and finding a working version afterwards are two
            // different questions.
            var mismatch = VersionMismatch(plan.InstallRoot);

            if (mismatch is not null)
            {
                Log($"The update did not leave a working client: {mismatch}");
                Log("Rolling back instead of starting it.");
                Rollback(displaced);

                var failures = BumpFailureCount(plan);

                if (failures >= MaxUpdateAttempts)
                {
                    DiscardStage(plan);
                    ReportGaveUp(plan, mismatch, failures);
                }

                Relaunch(plan.RelaunchExecutable);
                return 1;
            }

            // Success: drop the restore points and the staged files.
            foreach (var (_, parked) in displaced)
            {
                TryDelete(parked);
            }

            TryDeleteDirectory(plan.StagedFilesRoot);

            // And the temp folder that held them.
            var temp = Path.GetDirectoryName(plan.StagedFilesRoot?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            if (!string.IsNullOrEmpty(temp))
            {
                TryDeleteDirectory(temp);
            }

            Log($"Update to {plan.Version} installed. Relaunching.");
            Relaunch(plan.RelaunchExecutable);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"Unexpected {ex.GetType().Name}: {ex.Message}. Rolling back.");
            Rollback(displaced);

            // Without a plan there is no stage root, so no failure can be counted.
            if (plan is not null)
            {
                var failures = BumpFailureCount(plan);
                Log($"This update has now failed {failures} of {MaxUpdateAttempts}");

                if (failures >= MaxUpdateAttempts)
                {
                    Log("Giving up on this update; it will be offered again on the next release.");
                    DiscardStage(plan);
                    ReportGaveUp(plan, ex.Message, failures);
                }
            }

            return Fail(ex.Message, plan?.RelaunchExecutable);
        }
    }

    // --- the steps ------------------------------------------------------

    private static void WaitForExit(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that pid. The catch
            // below treats that as already exited.
            using var process = Process.GetProcessById(pid);
            Log($"Waiting for the client (pid {pid}) to exit...");

            // 30 * 1000 = 30000 ms.
            if (!process.WaitForExit(WaitForExitSeconds * 1000))
            {
                throw new TimeoutException($"The client is still running {WaitForExitSeconds}s after the update was requested.");
            }
        }
        catch (ArgumentException)
        {
            // The process has already gone.
        }

        // A beat for Windows to release the file handles before we overwrite.
        System.Threading.Thread.Sleep(500);
    }

    private static void Rollback(List<(string Original, string Parked)> restore)
    {
        // Entries are restored newest first, and a failure on one entry is logged while the rest
        // still run.
        for (var i = restore.Count - 1; i >= 0; i--)
        {
            var (original, parked) = restore[i];

            try
            {
                // Overwrite, in case the new copy got as far as landing on disk.
                if (File.Exists(parked))
                {
                    // The overwrite replaces the new copy if one was already written at the
                    // original path.
                    File.Move(parked, original, overwrite: true);
                }
                else
                {
                    FileOps.DeleteEvenIfReadOnly(original);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log($"  could not restore '{original}': {ex.Message}");
            }
        }
    }

    private static void Relaunch(string? executable)
    {
        // An empty RelaunchExecutable, the default when the plan omits it, means nothing is
        // started.
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            Log("There is no client to relaunch; exiting.");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false,
            });
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            Log($"Could not relaunch {executable}: {ex.Message}");
        }
    }

    /// <summary>A path from the plan, not our own choosing, so it is checked before it is used.</summary>
    private static bool IsSafeRelativePath(string path)
    {
        // Rejects rooted paths and anything with a drive letter, including "C:x" as well as
        // "C:\x".
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith('/') || path.StartsWith('\\') || path.Length >= 2 && path[1] == ':')
        {
            return false;
        }

        foreach (var part in path.Split('/', '\\'))
        {
            // An empty segment catches "a//b" and trailing separators. "." and ".." are refused
            // outright, so "../x" and "a/./b" both fail, while "Data/bin/x.dll" passes.
            if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only '/' is rewritten. Backslashes are left as they are.
    /// </summary>
    private static string Normalise(string relative) => relative.Replace('/', Path.DirectorySeparatorChar);

    private static UpdatePlan? Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // A JSON null literal yields null here. Properties missing from the JSON keep their
            // defaults of empty strings and empty lists.
            return JsonSerializer.Deserialize<UpdatePlan>(stream);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log($"The update plan is unreadable: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Looks a few folders up from the plan file for the client, so a plan that
    /// could not be read still leaves something to relaunch.
    /// </summary>
    private static string? GuessClientExecutable(string planPath)
    {
        try
        {
            var folder = new FileInfo(planPath).Directory;

            // The loop body is empty on purpose. It climbs InstallRootSearchDepth (4) levels, so a
            // plan at A\B\C\D\E\plan.json ends at A, and a shallower path gives null.
            for (var steps = 0; steps < InstallRootSearchDepth && folder is not null; steps++, folder = folder.Parent)
            {
            }

            if (folder is null)
            {
                return null;
            }

            var candidate = Path.Combine(folder.FullName, Strings.Text39());
            return File.Exists(candidate) ? candidate : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ValueOf(string[] args, string name)
    {
        // The loop stops one short of the end, so a trailing "--plan" with no value gives null.
        // The first match wins, compared case-sensitively.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.Ordinal))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            FileOps.DeleteEvenIfReadOnly(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing we can do about a file we cannot remove.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing we can do about a folder we cannot remove.
        }
    }

    /// <summary>
    /// The directory every file in a staged update sits in.
    /// </summary>
    private static string? StageRootOf(UpdatePlan plan)
    {
        if (string.IsNullOrWhiteSpace(plan.StagedFilesRoot))
        {
            return null;
        }

        // The trailing separators are trimmed so that "...\files\" yields the parent of files
        // rather than files itself. A drive root has no parent and gives null.
        var parent = Path.GetDirectoryName(plan.StagedFilesRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        return string.IsNullOrEmpty(parent) ? null : parent;
    }

    /// <summary>
    /// Counts a failed attempt at this update and returns the new total.
    /// </summary>
    /// <remarks>
    /// The count is kept in a file in the stage root, so it survives this process
    /// and goes with the staged files once they are discarded.
    /// </remarks>
    private static int BumpFailureCount(UpdatePlan plan)
    {
        try
        {
            var root = StageRootOf(plan);

            if (root is null)
            {
                // With no stage root there is nowhere to count, so the maximum is returned and the
                // caller gives up at once.
                return MaxUpdateAttempts;
            }

            var counter = Path.Combine(root, AttemptsFileName);
            var previous = 0;

            // A missing or unparseable counter counts as 0. For example, a file holding "2"
            // becomes "3" and returns 3, which reaches the limit.
            if (File.Exists(counter) && int.TryParse(File.ReadAllText(counter).Trim(), out var count))
            {
                previous = count;
            }

            var now = previous + 1;

            File.WriteAllText(counter, now.ToString(CultureInfo.InvariantCulture));
            return now;
        }
        catch (Exception ex)
        {
            // Treat this as the last attempt rather than retrying forever on a
            // staging folder we cannot write to.
            Log($"Could not record the failed attempt ({ex.GetType().Name}); giving up on this update.");
            return MaxUpdateAttempts;
        }
    }

    /// <summary>
    /// Deletes the staged files of an update by removing its stage root (see
    /// <see cref="StageRootOf"/>) — the counter file goes with it.
    /// </summary>
    private static void DiscardStage(UpdatePlan plan)
    {
        var root = StageRootOf(plan);

        if (root is not null)
        {
            // Removing the whole root also deletes attempts.txt, so a later stage of the same
            // update starts counting from 0.
            TryDeleteDirectory(root);
        }
    }

    private static void ReportGaveUp(UpdatePlan plan, string reason, int attempts)
    {
        try
        {
            // Each report overwrites the previous update-failed.json in this folder.
            var folder = Path.Combine(plan.InstallRoot, "Updater");
            Directory.CreateDirectory(folder);

            var report = new GaveUpReport
            {
                Version = plan.Version,
                Reason = reason,
                Attempts = attempts,
                At = DateTimeOffset.UtcNow,
            };

            File.WriteAllText(Path.Combine(folder, GaveUpFileName), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log($"Could not record the failed update: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Always returns 1, whether or not a relaunch happens.
    /// </summary>
    private static int Fail(string message, string? relaunch = null)
    {
        Log($"Error: {message}");

        // Send the user back with the old version still installed.
        if (!string.IsNullOrWhiteSpace(relaunch))
        {
            Log("Relaunching the previous version.");
            Relaunch(relaunch);
        }

        return 1;
    }

    /// <summary>
    /// Why the applied files do not all carry the same file version, or null
    /// when they do.
    /// </summary>
    private static string? VersionMismatch(string installRoot)
    {
        // Only the three executables under Data\bin are compared. Files reached through plan.Files
        // are not inspected.
        var bin = Path.Combine(installRoot, "Data", "bin");
        var files = new[] { Strings.Text39(), Strings.Text49(), Strings.Text50() };

        string? expectedVersion = null;
        string? acceptedFile = null;

        foreach (var relative in files)
        {
            var path = Path.Combine(bin, relative);

            if (!File.Exists(path))
            {
                return $"{relative} is missing from the install folder";
            }

            string? version;

            try
            {
                version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An exe Windows cannot even read version info out of is not the
                // problem this check exists for; let the launch itself be the
                // judge rather than blaming the update.
                return null;
            }

            // A file with no FileVersion is skipped. If none of the three has one, the check
            // passes.
            if (string.IsNullOrWhiteSpace(version))
            {
                continue;
            }

            if (expectedVersion is null)
            {
                expectedVersion = version;
                acceptedFile = relative;
            }
            else if (!string.Equals(expectedVersion, version, StringComparison.Ordinal))
            {
                return $"{acceptedFile} is {expectedVersion} but {relative} is {version}{Strings.Text54()}";
            }
        }

        return null;
    }

    private static void Log(string message)
    {
        // The "u" format gives UTC in a culture-independent form.
        var line = string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow:u} {message}");
        Console.WriteLine(line);

        try
        {
            var dir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Updater"));
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "updater.log"), line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging is best-effort; the Console line above is the fallback.
        }
    }
}

/// <summary>
/// The file the launcher hands the updater: what changed, and where to relaunch.
/// </summary>
internal sealed class UpdatePlan
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("install_root")]
    public string InstallRoot { get; init; } = string.Empty;

    [JsonPropertyName("staged_files_root")]
    public string StagedFilesRoot { get; init; } = string.Empty;

    /// <summary>
    /// Relative paths may use '/' or '\'. Each entry is checked by IsSafeRelativePath before use.
    /// </summary>
    [JsonPropertyName("files")]
    public IReadOnlyList<string> Files { get; init; } = [];

    [JsonPropertyName("delete")]
    public IReadOnlyList<string> Delete { get; init; } = [];

    /// <summary>
    /// Left empty, this means the updater exits without starting a client.
    /// </summary>
    [JsonPropertyName("relaunch_executable")]
    public string RelaunchExecutable { get; init; } = string.Empty;
}

/// <summary>
/// Written once an update has failed for good.
/// </summary>
internal sealed class GaveUpReport
{
    [JsonPropertyName("attempts")]
    public int Attempts { get; init; }

    /// <summary>
    /// The UTC time at which the updater gave up.
    /// </summary>
    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;
}
