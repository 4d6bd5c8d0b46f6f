using App.Configuration;

namespace App.Matches;

/// <summary>
/// The folder the ruleset files are kept in: a manifest's fragment and mode files are looked up
/// under its roots there.
/// </summary>
public sealed class RulesetCatalog
{
    private readonly string _root;

    private RulesetCatalog(string root)
    {
        _root = root;
    }

    /// <summary>The catalog of the folder; a folder that is not there is logged, and finds nothing.</summary>
    public static RulesetCatalog Open(string root, ILogSink log)
    {
        if (!Directory.Exists(root))
        {
            log.WriteWarning($"Ruleset folder {root} does not exist; no ruleset can be composed until it does.");
        }
        return new RulesetCatalog(root);
    }

    /// <summary>The file under the first root that holds it, or null when none does.</summary>
    public string? Find(IEnumerable<string> roots, string file) =>
        roots.Select(root => Path.Combine(_root, root, file)).FirstOrDefault(File.Exists);
}
