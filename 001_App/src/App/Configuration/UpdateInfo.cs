/*
 * Deserialized update description: current and minimum version strings, download and manifest
 * URLs, SHA-256 hash, size, release time and markdown release notes.
 */
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class UpdateInfo
{
    [JsonPropertyName("current")] public string Current { get; init; } = string.Empty;
    [JsonPropertyName("minimum")] public string Minimum { get; init; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; init; } = string.Empty;
    [JsonPropertyName("manifest_url")] public string ManifestUrl { get; init; } = string.Empty;
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = string.Empty;
    /// <summary>
    /// Reads as 0 when size_bytes is absent.
    /// </summary>
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; init; }
    /// <summary>
    /// Nullable, so a missing released_at stays null instead of a default date.
    /// </summary>
    [JsonPropertyName("released_at")] public DateTimeOffset? ReleasedAt { get; init; }
    [JsonPropertyName("notes_markdown")] public string NotesMarkdown { get; init; } = string.Empty;
}
