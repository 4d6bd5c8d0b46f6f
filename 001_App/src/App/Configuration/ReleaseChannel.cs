/*
 * JSON model of a release channel: published flag, revision number, URL and key identifier. Unlike
 * the other models it has public setters, so values can change after deserialization.
 */
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class ReleaseChannel
{
    [JsonPropertyName("published")] public bool Published { get; set; }
    [JsonPropertyName("revision")] public int Revision { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("key_id")] public string KeyId { get; set; } = string.Empty;
}
