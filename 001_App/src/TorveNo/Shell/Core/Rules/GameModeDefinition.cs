using System.Text.Json.Serialization;

namespace TorveNo.Shell.Core.Rules;

/// <summary>
/// One game mode of the manifest: its file under the mode roots, merged over the map.
/// </summary>
public sealed class GameModeDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; init; } = string.Empty;
}
