using App.Configuration;

namespace App.Matches;

/// <summary>
/// Wipes the ruleset files: everything in the rulesets folder's subfolders. Files at the folder's
/// top, the seed manifest among them, stay. They are wiped only when the settings ask for it, once
/// a session: at start where the shell cleans them then, else at exit.
/// </summary>
public static class RulesetCleaner
{
    /// <summary>
    /// At start: wipes nothing. When the rulesets are to be wiped at exit, counts the files this
    /// session opens for that wipe; otherwise none are: 0.
    /// </summary>
    public static int Wipe(string directory, Action<string> log, bool wipeOnExit) =>
        wipeOnExit ? RulesetFiles(directory).Count() : 0;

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
