/*
 * JSON upload response: a length, an accepted flag and a delay in whole seconds.
 */
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class UploadResult
{
    [JsonPropertyName("length")] public long Length { get; init; }
    [JsonPropertyName("accepted")] public bool Accepted { get; init; }
    [JsonPropertyName("delay_seconds")] public int DelaySeconds { get; init; }
}
