namespace TorveNo.Shell.Strings;

/// <summary>The shell start-up's strings: file names, formats and log text.</summary>
internal static class StringTable
{
    /// <summary>
    /// {0} and {1} are filled in with string.Format. The blank line sets the question apart from
    /// the error.
    /// </summary>
    public static string CachedText67() => "The launcher could not start ({0}: {1}).\n\nOpen the help page?";
    public static string CachedText68() => "The launcher cannot write to its folder ({0}: {1}). Move it to a folder you can write to.\n\nOpen the help page?";
    public static string CachedText69() => "TorveNo";
    public static string CachedText70() => "https://platform.example/help/startup";
    public static string CachedText71() => "shell-settings.json"; // the settings file beside the shell
    public static string CachedText72() => "shell.log";
    /// <summary>
    /// The leading and trailing spaces are part of the text, because other values are joined on
    /// either side.
    /// </summary>
    public static string CachedText73() => "Shell ";
    public static string CachedText74() => " starting for the game in ";
    public static string CachedText75() => "spawn.lock"; // transient files left by an earlier run
    public static string CachedText76() => "spawn.tmp";
    public static string CachedText77() => "/"; // the API base address's path
    public static string CachedText78() => "TorveNoShell/";
    public static string CachedText79() => "The platform API client could not be created";
    public static string CachedText80() => "The platform server address is not trusted: {0}";
    public static string CachedText81() => "tunnels-cache.json";
    public static string CachedText82() => "The rulesets were cleaned at start; they are not wiped again at exit.";
    public static string CachedText83() => "."; // the ruleset catalog is the rulesets folder itself
    public static string CachedText84() => "pending-results";
    public static string CachedText85() => "Could not load the pending results: ";
    public static string CachedText86() => "pending-reports";
    public static string CachedText87() => "rulesets.json"; // the seed manifest, kept by the rulesets wipe
    /// <summary>
    /// Texts that begin or end with a space are pieces of longer lines; keep the spaces.
    /// </summary>
    public static string CachedText88() => "Ruleset manifest loaded: ";
    public static string CachedText89() => " fragments, ";
    public static string CachedText90() => " modes.";
    public static string CachedText91() => "No ruleset manifest at ";
    public static string CachedText92() => "; starting with an empty one.";
    public static string CachedText93() => "Could not read the ruleset manifest ";
    public static string CachedText94() => "Unhandled exception on the UI thread";
    public static string CachedText95() => "Something went wrong and the launcher will close: {0}";
    public static string CachedText96() => "Shell exiting";
    /// <summary>
    /// The same text appears twice, as separate members that can be changed independently.
    /// </summary>
    public static string CachedText322() => "Unhandled exception";
    public static string CachedText323() => "shell-log";
    public static string CachedText324() => "Unhandled exception";
    public static string CachedText325() => "app-domain";
    public static string CachedText326() => "Unobserved task exception";
    public static string CachedText327() => "task-scheduler";
}
