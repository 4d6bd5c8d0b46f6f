/*
 * Sends match lifecycle events (launch, periodic heartbeat and abort) as authenticated POSTs to
 * per-match endpoints through the shared PostAsync. Any non-2xx reply therefore surfaces as
 * ApiException.
 */
using App.Windowing;
using TorveNo.Shell.Core.Contracts;

namespace App.Configuration;

public sealed partial class ShellApiClient
{
    /// <summary>
    /// Maps the fingerprint onto the launch body: SourceHash goes to ExeHash, GetExtra() to
    /// StockExeHash, ContentHash to Ddraw and ExecutableHash to ClientHash.
    /// </summary>
    public Task ReportLaunchAsync(Guid matchId,
        System.DateTimeOffset launchedAt,
        FingerprintReport hash,
        CancellationToken ct = default)
        => PostAsync($"/api/v1/matches/{matchId}/launched",
            new LaunchedBody
            {
                LaunchedAt = launchedAt,
                ExeHash = hash.SourceHash,
                StockExeHash = hash.GetExtra(),
                Ddraw = hash.ContentHash,
                ClientHash = hash.ExecutableHash,
            },
            ct);

    public Task HeartbeatAsync(Guid matchId,
        int inGameSeconds,
        int? detectedFrame,
        CancellationToken ct = default)
        => PostAsync($"/api/v1/matches/{matchId}/heartbeat",
            new HeartbeatBody { InGameSeconds = inGameSeconds, Frame = detectedFrame },
            ct);

    public Task ReportAbortAsync(Guid matchId,
        string reason,
        string? detail = null,
        CancellationToken ct = default)
        => PostAsync($"/api/v1/matches/{matchId}/abort",
            new AbortBody { Reason = reason, Detail = detail },
            ct);
}
