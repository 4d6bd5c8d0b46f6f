/*
 * JSON model pairing an artifact's GUID identifier with its SHA-1 string.
 */
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class ArtifactInfo
{
    [JsonPropertyName("artifact_id")] public Guid ArtifactId { get; init; }
    [JsonPropertyName("sha1")] public string Sha1 { get; init; } = string.Empty;
}
