using App.Configuration;

namespace App.Matches;

/// <summary>
/// Wipes the ruleset files: everything in the rulesets folder's subfolders. Files at the folder's
/// top, the seed manifest among them, stay. The rulesets are wiped once a session, at start or,
/// when the settings ask for it, at exit.
/// </summary>
public static class RulesetCleaner
{
    /// <summary>
    /// At start: wipes the ruleset files now, unless they are to be wiped at exit; then it only
    /// counts them, the files this session opens. Returns the number of files wiped or counted.
    /// </summary>
    public static int Wipe(string directory, Action<string> log, bool wipeOnExit) =>
        wipeOnExit ? RulesetFiles(directory).Count() : Wipe(directory, true, log, WipeReason.Startup);

    /// <summary>
    /// Deletes the ruleset files when any were opened; a file that cannot be deleted is logged and
    /// left. Returns the number deleted.
    /// </summary>
    public static int Wipe(string directory, bool opened, Action<string> log, WipeReason reason)
    {
        if (!opened)
        {
            return 0;
        }

        int wiped = 0;
        foreach (var file in RulesetFiles(directory).ToList())
        {
            try
            {
                File.Delete(file);
                wiped++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log($"Could not wipe ruleset file {file}: {ex.Message}");
            }
        }
        log($"Rulesets wiped at {reason}: {wiped} file(s) in {directory}");
        return wiped;
    }

    private static IEnumerable<string> RulesetFiles(string directory) =>
        Directory.Exists(directory)
            ? Directory.EnumerateDirectories(directory).SelectMany(sub => Directory.EnumerateFiles(sub, "*", SearchOption.AllDirectories))
            : [];
}
