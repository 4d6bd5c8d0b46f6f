/*
 * Holds one queued match-result submission as JSON, pairing the report with retry bookkeeping
 * (attempts, next attempt, deadline, hold) and a schema version for reading stored entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using App.Matches;

namespace TorveNo.Shell.Core.Contracts;

public sealed class PendingResultEntry
{
    /// <summary>Current durable-queue schema (includes hold_until).</summary>
    public const int CurrentVersion = 3;

    /// <summary>
    /// A stored entry with no "v" key deserializes with this initializer's value, so it reads as
    /// version 3.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("match_id")] public Guid MatchId { get; set; }
    [JsonPropertyName("account")] public Guid Account { get; set; }
    [JsonPropertyName("player")] public Guid? Player { get; set; }
    [JsonPropertyName("queued_at")] public DateTimeOffset QueuedAt { get; set; }

    [JsonPropertyName("deadline")] public DateTimeOffset Deadline { get; set; }

    [JsonPropertyName("attempts")] public int Attempts { get; set; }

    [JsonPropertyName("next_attempt_at")] public DateTimeOffset NextAttemptAt { get; set; }

    /// <summary>Do not attempt submission before this instant.</summary>
    [JsonPropertyName("hold_until")] public DateTimeOffset? HoldUntil { get; set; }

    [JsonPropertyName("report")] public MatchReport? Report { get; set; }
}
