/*
 * Launches a game session for a spawn ID in three phases. SpawnAsync fetches the spawn payload
 * from the gateway and turns it away early if it is missing, if its viewer is present but not
 * live, or if it is not an observer spawn. ExecuteAsync then clears leftover files from the
 * sessions folder and waits for the gateway to accept the spawn. It hands the launch to the
 * spawner while a heartbeat loop reports elapsed time to the gateway. When a viewer is present,
 * the session is released afterwards, whatever the result.
 */
using App.Configuration;
using App.Windowing;
using Localization;
using TorveNo.Shell.Core.Contracts;

namespace App.Services;

public sealed class SpawnService
{
    /// <summary>
    /// The heartbeat loop waits this long between heartbeats after the first one, which is sent at
    /// once. The failure warning also prints it as the retry delay.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly ShellApiClient _gateway;
    private readonly GameSpawner _spawner;
    private readonly GameInstall _install;
    private readonly ILogSink _logger;

    public SpawnService(
        ShellApiClient gateway,
        GameSpawner spawner,
        GameInstall install,
        ILogSink logger)
    {
        _gateway = gateway;
        _spawner = spawner;
        _install = install;
        _logger = logger;
    }

    /// <summary>
    /// None of the early returns here has created the sessions folder, deleted files or started a
    /// gateway session. Those steps happen only in ExecuteAsync.
    /// </summary>
    public async Task<SpawnOutcome> SpawnAsync(
        Guid spawnId,
        IProgress<SpawnProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Each stage is logged and reported with a fixed zero value in the third SpawnProgress
        // field.
        void Report(SpawnStep stage, string message)
        {
            _logger.WriteInfo($"{Messages.SpawnLogPrefix()}{spawnId}{Messages.StageSeparator()}{stage}{Messages.MessageSeparator()}{message}");
            progress?.Report(new SpawnProgress(stage, message, 0u));
        }

        Report(SpawnStep.Preparing, Messages.FetchingSpawnPayload());
        var spawn = await _gateway.GetSpawnPayloadAsync(spawnId, cancellationToken).ConfigureAwait(false);
        if (spawn is null)
        {
            // A missing payload is a failed outcome with no detail text, not an exception.
            return new SpawnOutcome(false, Messages.SpawnPayloadMissing(), 0, null, null);
        }

        var viewer = spawn.Viewer;
        _logger.WriteInfo(
            $"{Messages.SpawnLogPrefix()}{spawnId}{Messages.ViewerOriginLabel()}{viewer?.Origin ?? Messages.NoneValue()}" +
            $"{Messages.FieldSeparator()}{Messages.ViewerLiveLabel()}{viewer?.Live.ToString() ?? Messages.NoneValue()}" +
            $"{Messages.FieldSeparator()}{Messages.IsObserverLabel()}{spawn.Settings.IsObserver}" +
            $"{Messages.FieldSeparator()}{Messages.RoomIdLabel()}{viewer?.RoomId?.ToString() ?? Messages.NoRoomValue()}");

        // A null viewer passes this check, so viewer-less spawns go on, but they get no heartbeat
        // and no session release later.
        if (viewer is not null && !viewer.Live)
        {
            return new SpawnOutcome(false, Messages.ViewerNotLiveMessage(), 0, null, Messages.ViewerNotLiveDetail());
        }

        // Spawns that are not observers are refused and logged as a warning.
        if (!spawn.Settings.IsObserver)
        {
            _logger.WriteWarning($"{Messages.SpawnLogPrefix()}{spawnId}{Messages.NotObserverLog()}" + Messages.NotObserverLogSuffix());
            return new SpawnOutcome(false, Messages.NotObserverMessage(), 0, null, Messages.NotObserverDetail());
        }

        return await ExecuteAsync(spawnId, spawn, viewer, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<SpawnOutcome> ExecuteAsync(
        Guid spawnId,
        SpawnPayload spawn,
        ViewerSpec? viewer,
        IProgress<SpawnProgress>? progress,
        CancellationToken cancellationToken)
    {
        void Report(SpawnStep stage, string message)
        {
            _logger.WriteInfo($"{Messages.SpawnLogPrefix()}{spawnId}{Messages.StageSeparator()}{stage}{Messages.MessageSeparator()}{message}");
            progress?.Report(new SpawnProgress(stage, message, 0u));
        }

        // The folder is created first so the following deletions have a directory to work in. Two
        // of the six names come from HousekeepingService, so changing them there changes what is
        // cleared here.
        var sessionsDir = Path.Combine(_install.InstallPath(), Messages.SessionsFolderName());
        Directory.CreateDirectory(sessionsDir);
        DeleteIfExists(Path.Combine(sessionsDir, Messages.StaleFile1()));
        DeleteIfExists(Path.Combine(sessionsDir, Messages.StaleFile2()));
        DeleteIfExists(Path.Combine(sessionsDir, Messages.StaleFile3()));
        DeleteIfExists(Path.Combine(sessionsDir, Messages.StaleFile4()));
        DeleteIfExists(Path.Combine(sessionsDir, HousekeepingService.SessionLockFileName));
        DeleteIfExists(Path.Combine(sessionsDir, HousekeepingService.SessionStateFileName));
        Report(SpawnStep.Preparing, Messages.PreparingSpawn());

        // This outer finally releases the session even when the wait returns false or the launch
        // throws.
        try
        {
            if (!await _gateway.WaitForSpawnAsync(spawnId, cancellationToken).ConfigureAwait(false))
            {
                _logger.WriteWarning($"{Messages.SpawnLogPrefix()}{spawnId}{Messages.SpawnNotReadyLog()}");
                return new SpawnOutcome(false, Messages.SpawnNotReadyMessage(), 0, null, Messages.SpawnNotReadyDetail());
            }

            _logger.WriteInfo($"{Messages.SpawnLogPrefix()}{spawnId}{Messages.SpawnAcceptedLog()}");

            // The heartbeat token is linked, so the heartbeat stops when the caller cancels or
            // when the launch finishes.
            using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The heartbeat runs under the same viewer condition as the release below, so each
            // gateway session that is kept alive is also released.
            var heartbeat = viewer is null ? Task.CompletedTask : RunHeartbeatAsync(spawnId, heartbeatCts.Token);
            try
            {
                return await _spawner.LaunchSpawnAsync(spawnId, spawn, true, progress, cancellationToken, true).ConfigureAwait(false);
            }
            finally
            {
                // The heartbeat is cancelled and awaited before the release runs.
                // RunHeartbeatAsync swallows its cancellation, so this await does not replace the
                // launch result with an exception.
                heartbeatCts.Cancel();
                await heartbeat.ConfigureAwait(false);
            }
        }
        finally
        {
            if (viewer is not null)
            {
                // CancellationToken.None lets the release go out even after the caller has
                // cancelled.
                await _gateway.ReleaseSessionAsync(spawnId, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// startedAt is captured once, so each heartbeat carries the total elapsed time rather than the
    /// time since the previous tick. Cancellation ends the loop quietly, while other exceptions
    /// escape only if the token is not cancelled.
    /// </summary>
    private async Task RunHeartbeatAsync(Guid spawnId, CancellationToken cancellationToken)
    {
        try
        {
            var startedAt = DateTimeOffset.UtcNow;
            await SendHeartbeatAsync(spawnId, startedAt, cancellationToken).ConfigureAwait(false);
            using var timer = new PeriodicTimer(HeartbeatInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                await SendHeartbeatAsync(spawnId, startedAt, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
        }
    }

    private async Task SendHeartbeatAsync(Guid spawnId, DateTimeOffset startedAt, CancellationToken cancellationToken)
    {
        try
        {
            // Elapsed time is truncated to whole seconds: 65.9 s sends 65, so the second heartbeat
            // reports about 30. A failure is logged and swallowed so the loop keeps ticking, but a
            // failure that comes after cancellation propagates to the caller's filter.
            await _gateway.HeartbeatAsync(spawnId, (int)(DateTimeOffset.UtcNow - startedAt).TotalSeconds, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.WriteWarning(
                $"{Messages.SpawnLogPrefix()}{spawnId}{Messages.HeartbeatFailed()}{ex.GetType().Name}" +
                $"{Messages.HeartbeatRetry()}{HeartbeatInterval.TotalSeconds.ToString(Messages.SecondsFormat())}{Messages.HeartbeatRetrySuffix()}");
        }
    }

    /// <summary>
    /// An IOException, for example a file still in use, is ignored so the remaining deletions and
    /// the spawn go ahead.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }
}
