using System.Text.Json;
using App.Configuration;
using App.Windowing;
using Localization;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Rules;

namespace App.Matches;

/// <summary>
/// Composes the map the game loads from the downloaded map and the match's ruleset: the game mode
/// and the fragments the payload names, found in the catalog under the manifest's roots.
/// </summary>
public sealed class MapComposer
{
    private readonly GameInstall _install;
    private readonly RulesetManifest _manifest;
    private readonly ILogSink _log;
    private readonly RulesetCatalog _catalog;

    public MapComposer(GameInstall install, RulesetManifest manifest, ILogSink log, RulesetCatalog catalog)
    {
        _install = install;
        _manifest = manifest;
        _log = log;
        _catalog = catalog;
    }

    /// <summary>Reads the rulesets folder's seed file, the manifest of fragments and modes.</summary>
    public static RulesetManifest LoadManifest(string seedPath) =>
        JsonSerializer.Deserialize<RulesetManifest>(File.ReadAllText(seedPath), PlatformJson.Options) ?? new RulesetManifest();

    /// <summary>
    /// Writes the composed map into the install as spawnmap.ini and returns it. Base fragments go
    /// under the map, the mode and overlay fragments over it, in the payload's order. When the
    /// payload names a ruleset hash, the ruleset document built from the parts' normalized hashes
    /// and the spawn overrides must hash to it: a mismatch is refused when <paramref name="strict"/>
    /// and only logged otherwise, so a replay of an older ruleset still plays.
    /// </summary>
    public MapLayout Compose(string mapPath, SpawnPayload payload, bool strict)
    {
        var parts = new List<(RulesetPart Part, string Base, string Merge, string Text)>();
        if (!string.IsNullOrEmpty(payload.GameModeFragment))
        {
            var mode = _manifest.FindMode(payload.GameModeFragment);
            parts.Add(Resolve(payload.GameModeFragment, mode?.File, _manifest.ModeRoots, true, MergeBases.Overlay, MergeModes.Merge));
        }
        foreach (var id in payload.RulesetFragments)
        {
            var fragment = _manifest.FindFragment(id);
            parts.Add(Resolve(id, fragment?.File, _manifest.FragmentRoots, false, fragment?.Base ?? MergeBases.Overlay, fragment?.Merge ?? MergeModes.Merge));
        }

        var overrides = (payload.Settings.Extra ?? []).ToDictionary(
            pair => pair.Key,
            pair => pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString()! : pair.Value.GetRawText());
        string hash = RulesetDocument.BuildDocument(payload.RulesetId, parts.Select(p => p.Part).ToList(), overrides);
        if (payload.RulesetHash.Length > 0 && !string.Equals(hash, payload.RulesetHash, StringComparison.OrdinalIgnoreCase))
        {
            string message = $"Ruleset {payload.RulesetId} hashes to {hash}, not to the expected {payload.RulesetHash}.";
            if (strict)
            {
                throw new SessionAbortException(message, AbortReason.MapHashMismatch);
            }
            _log.WriteWarning(message);
        }

        var layout = new MapLayout();
        foreach (var part in parts.Where(p => p.Base == MergeBases.Base))
        {
            layout.Apply(IniDocument.Parse(part.Text), part.Merge);
        }
        layout.Apply(IniDocument.Parse(TextNormalizer.Normalize(File.ReadAllBytes(mapPath))), MergeModes.Merge);
        foreach (var part in parts.Where(p => p.Base != MergeBases.Base))
        {
            layout.Apply(IniDocument.Parse(part.Text), part.Merge);
        }

        File.WriteAllText(Path.Combine(_install.InstallPath(), Messages.fA()), layout.ToString());
        return layout;
    }

    private (RulesetPart Part, string Base, string Merge, string Text) Resolve(
        string id, string? file, IReadOnlyList<string> roots, bool isMode, string mergeBase, string mergeMode)
    {
        string path = (file is null ? null : _catalog.Find(roots, file))
            ?? throw new SessionAbortException($"Ruleset part {id} is not among the rulesets.", AbortReason.MapMissing);
        byte[] content = File.ReadAllBytes(path);
        return (new RulesetPart(id, TextNormalizer.ComputeSha1Hex(content), isMode), mergeBase, mergeMode, TextNormalizer.Normalize(content));
    }
}
