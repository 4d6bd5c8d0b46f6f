/*
 * Gathers, in one object, the settings and the service, cache, discovery, planning, spawning,
 * update and logging objects the shell uses. Every property is required and init-only, so the
 * object initializer that creates it must set each one, and none can be swapped out afterwards. It
 * holds only references and has no behaviour of its own.
 */
using App.Clocks;
using App.Matches;
using App.Services;
using App.Telemetry;
using App.Windowing;
using TorveNo.Shell.Core.Rules;

namespace App.Configuration;

/// <summary>
/// Adding a property here makes every site that constructs this object fail to compile until it
/// supplies the new value.
/// </summary>
public sealed class ShellContext
{
    public required ShellSettings Settings { get; init; }

    public required GameInstall Install { get; init; }

    public required ShellApiClient Api { get; init; }

    public required SessionTokenProvider Tokens { get; init; }

    public required FileHashCache HashCache { get; init; }
    public required IVersionSource MachineId { get; init; }

    public required HostDiscoveryService HostDiscovery { get; init; }

    public required TunnelDiscoveryService TunnelDiscovery { get; init; }

    public required RelayRegistry Relays { get; init; }

    public required ConnectionPlanner ConnectionPlanner { get; init; }

    public required ClockSync ClockSync { get; init; }

    public required RulesetManifest RulesetManifest { get; init; }

    public required RulesetCatalog RulesetCatalog { get; init; }

    public required TunnelShim TunnelShim { get; init; }

    public required SpawnSynchronizer Matches { get; init; }

    public required GameSpawner GameSpawner { get; init; }

    public required SpawnService SpawnService { get; init; }

    public required UpdateService Updates { get; init; }

    public required PackageSource PackageSource { get; init; }

    public required GameIntegrityChecker IntegrityChecker { get; init; }

    public required FileSystemAccess FileSystemAccess { get; init; }

    public required PendingReportUploader ReportUploader { get; init; }

    public required PendingResultQueue PendingResults { get; init; }

    public required ILogSink Log { get; init; }
}
