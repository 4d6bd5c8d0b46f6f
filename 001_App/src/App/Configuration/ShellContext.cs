using App.Clocks;
using App.Matches;
using App.Services;
using App.Telemetry;
using App.Windowing;
using TorveNo.Shell.Core.Rules;

namespace App.Configuration;

/// <summary>
/// Holds every shared shell service; the required init members force all of them to be supplied at
/// construction and leave them fixed afterwards.
/// </summary>
public sealed class ShellContext
{
    public required ShellSettings Settings { get; init; }

    public required GameInstall Window { get; init; }

    public required ShellApiClient Navigation { get; init; }

    public required SessionTokenProvider Gateway { get; init; }

    public required FileHashCache Host { get; init; }
    public required IVersionSource Auth { get; init; }

    public required HostDiscoveryService Catalog { get; init; }

    public required TunnelDiscoveryService Profiles { get; init; }

    public required RelayRegistry Downloads { get; init; }

    public required ConnectionPlanner Updates { get; init; }

    public required ClockSync Launcher { get; init; }

    public required RulesetManifest Rulesets { get; init; }

    public required RulesetCatalog Matches { get; init; }

    public required TunnelShim Lobby { get; init; }

    public required SpawnSynchronizer Replays { get; init; }

    public required GameSpawner Recordings { get; init; }

    public required SpawnService Logs { get; init; }

    public required UpdateService Telemetry { get; init; }

    public required PackageSource Players { get; init; }

    public required GameIntegrityChecker Plugins { get; init; }

    public required PayloadSync Sessions { get; init; }

    public required PendingReportUploader Shell { get; init; }

    public required PendingResultQueue Notifications { get; init; }

    public required ILogSink Tray { get; init; }
}
