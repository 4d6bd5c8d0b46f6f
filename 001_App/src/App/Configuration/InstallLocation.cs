using App.Windowing;
using Microsoft.Win32;

namespace App.Configuration;

/// <summary>
/// Finds the folders that may hold legitimate copies of the game's files: the ones the caller
/// names, the player's own, the installs the registry names, and the known install folders.
/// </summary>
public sealed class InstallLocation
{
    private readonly IRegistryReader registry;
    private readonly ILogSink log;

    public InstallLocation(IRegistryReader registry, ILogSink log)
    {
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// The candidate folders in the order they are to be tried, each once (compared by full path,
    /// ignoring case), with whether it exists. The given roots come first, then the player's.
    /// </summary>
    public IReadOnlyList<SourceLocation> ResolveSources(IReadOnlyList<string> roots, IReadOnlyList<string>? playerSupplied)
    {
        var candidates = new List<(string Label, string Path)>();
        candidates.AddRange(roots.Select(r => ("given", r)));
        candidates.AddRange((playerSupplied ?? []).Select(p => ("player", p)));
        foreach (string key in registry.ListSubkeys())
        {
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                // The value names the game's executable or its folder.
                string? value = registry.ReadValue(RegistryHive.LocalMachine, view, key, "InstallPath");
                if (!string.IsNullOrWhiteSpace(value))
                {
                    candidates.Add(("registry", Path.HasExtension(value) ? Path.GetDirectoryName(value) ?? value : value));
                }
            }
        }

        candidates.Add(("default", registry.GetDefaultPath()));
        candidates.Add(("fallback", registry.GetFallbackPath()));
        candidates.Add(("profile", registry.GetProfilePath()));

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sources = new List<SourceLocation>();
        foreach ((string label, string path) in candidates)
        {
            string root;
            try
            {
                root = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                sources.Add(new SourceLocation(label, ProbeKind.Failed, path));
                continue;
            }

            if (seen.Add(root))
            {
                sources.Add(new SourceLocation(label, Directory.Exists(root) ? ProbeKind.Found : ProbeKind.Missing, root));
            }
        }

        log.WriteInfo("repair sources: " + sources.Count(s => s.Kind == ProbeKind.Found) + " of " + sources.Count + " found");
        return sources;
    }
}
