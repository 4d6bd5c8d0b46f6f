using System.Text.Json.Serialization;
using App.Matches;
using TorveNo.Shell.Core.Update;

namespace App.Telemetry;

/// <summary>
/// Outcome of an update check. Latest and Minimum stay null when the release could not be read;
/// StagingPath is set only when a complete stage with its plan is ready for the updater.
/// </summary>
public sealed record UpdateResult(UpdateOutcome Outcome,
                                  string? LatestVersion,
                                  string? MinimumVersion,
                                  string? StagingPath,
                                  string? Message);

/// <summary>Download progress of one staged version: files and bytes done out of the manifest's totals.</summary>
public sealed record UpdateProgress(string Version,
                                    int CompletedFiles,
                                    int TotalFiles,
                                    long BytesDone,
                                    long BytesTotal);

/// <summary>
/// One local file against its manifest entry: Verified, Missing (missing or unreadable),
/// WrongSize or WrongHash. Error carries the read failure, if any.
/// </summary>
public sealed record VerifyResult(SyncRole Status,
                                  long ExpectedSize,
                                  long ActualSize,
                                  string? Error);

/// <summary>The report the updater writes to Updater/update-failed.json once an update has failed for good.</summary>
public sealed class PendingPlan
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;

    [JsonPropertyName("attempts")]
    public int Attempts { get; init; }
}
