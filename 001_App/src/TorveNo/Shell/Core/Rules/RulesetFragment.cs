using System.Text.Json.Serialization;
using App.Matches;

namespace TorveNo.Shell.Core.Rules;

/// <summary>
/// One ruleset fragment of the manifest: its file under the fragment roots, whether it goes under
/// the map (<see cref="MergeBases.Base"/>) or over it (<see cref="MergeBases.Overlay"/>), and how
/// its keys join the map's (<see cref="MergeModes"/>).
/// </summary>
public sealed class RulesetFragment
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; init; } = string.Empty;

    [JsonPropertyName("base")]
    public string Base { get; init; } = MergeBases.Overlay;

    [JsonPropertyName("merge")]
    public string Merge { get; init; } = MergeModes.Merge;
}
