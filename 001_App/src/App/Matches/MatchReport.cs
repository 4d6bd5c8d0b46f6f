/*
 * Defines an immutable match result record that serializes to snake_case JSON names through
 * JsonPropertyName attributes. Outcome must be set when the object is created; the two id lists
 * default to empty arrays, and the per-player statistics are nullable so a report can leave them
 * out.
 */
using System.Text.Json.Serialization;

namespace App.Matches;

public sealed class MatchReport
{
    [JsonPropertyName("outcome")]
    public required TorveNo.Shell.Core.Results.ReportedOutcome Outcome { get; init; }

    [JsonPropertyName("winner_participant_ids")]
    public IReadOnlyList<Guid> WinnerParticipantIds { get; init; } = Array.Empty<Guid>();

    [JsonPropertyName("duration_seconds")]
    public int DurationSeconds { get; init; }

    [JsonPropertyName("final_frame")]
    public int? FinalFrame { get; init; }

    [JsonPropertyName("disconnected_player_ids")]
    public IReadOnlyList<Guid> DisconnectedPlayerIds { get; init; } = Array.Empty<Guid>();

    [JsonPropertyName("self_reported_side")]
    public int SelfReportedSide { get; init; }

    [JsonPropertyName("log_digest")]
    public string LogDigest { get; init; } = string.Empty;

    [JsonPropertyName("reported_at")]
    public DateTimeOffset ReportedAt { get; init; }

    [JsonPropertyName("shell_inference")]
    public string? ShellInference { get; init; }

    [JsonPropertyName("units_killed")]
    public int? UnitsKilled { get; init; }

    [JsonPropertyName("units_lost")]
    public int? UnitsLost { get; init; }

    [JsonPropertyName("units_built")]
    public int? UnitsBuilt { get; init; }

    [JsonPropertyName("game_score")]
    public int? GameScore { get; init; }

    [JsonPropertyName("stats")]
    public string? Stats { get; init; }
}
