/*
 * Version check result: overall ok, whether rated play is allowed, and mismatches.
 */
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class VersionCheck
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("allowed_rated")] public bool AllowedRated { get; init; }
    /// <summary>
    /// Empty, not null, when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("mismatches")] public IReadOnlyList<string> Mismatches { get; init; } = Array.Empty<string>();
}
