/*
 * Deserialized server status: integer counts for online, queued, in_game, in_room, spectating,
 * rooms and healthy tunnels, plus api and db status strings and the server's clock reading.
 */
using System.Text.Json.Serialization;
namespace App.Configuration;
public sealed class ServerStatus
{
    [JsonPropertyName("online")] public int Online { get; init; }
    [JsonPropertyName("queued")] public int Queued { get; init; }
    [JsonPropertyName("in_game")] public int InGame { get; init; }
    [JsonPropertyName("in_room")] public int InRoom { get; init; }
    [JsonPropertyName("spectating")] public int Spectating { get; init; }
    [JsonPropertyName("rooms")] public int Rooms { get; init; }
    [JsonPropertyName("tunnels_healthy")] public int TunnelsHealthy { get; init; }
    [JsonPropertyName("api")] public string Api { get; init; } = string.Empty;
    [JsonPropertyName("db")] public string Database { get; init; } = string.Empty;
    /// <summary>
    /// ClockSync compares this with the local midpoint of the request to compute drift, and rejects
    /// the default value.
    /// </summary>
    [JsonPropertyName("server_time")] public DateTimeOffset ServerTime { get; init; }
}
