/*
 * Prepares and launches a game session for a replay, a sealed replay, or a live or spectated
 * match, then reads the results file the game leaves behind. SpawnReplayAsync fetches the spawn
 * payload. It either hands sealed replays to LaunchSealedReplayAsync, or fills a replay directory
 * under the install path from a per-game cache or from server downloads and then calls
 * LaunchSpawnAsync. Both launch paths compose maps and write a launch plan through the tunnel
 * shim. They show and hide an optional overlay around the game run, hold a housekeeping lease
 * while the game runs, and fold the results file into the returned SpawnOutcome. The
 * _spectatePluginEnabled field is set at each launch and read by ConfigureLaunchPlan, so it must
 * be set before the plan is built.
 */
using System.Globalization;
using App.Configuration;
using App.Matches;
using App.Windowing;
using Localization;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Overlay;

namespace App.Services;

/// <summary>
/// The only per-launch state kept on the instance is _spectatePluginEnabled, so overlapping
/// launches on one instance share that flag.
/// </summary>
public sealed class GameSpawner
{
    public const string LaunchCodeList = "25,27,28,33,36,37,38,48,19,29,39";

    private readonly ShellApiClient _client;
    private readonly TunnelShim _tunnelShim;
    private readonly GameLauncher _launcher;
    private readonly GameInstall _install;
    private readonly ILogSink _log;
    private readonly MapComposer? _composer;
    private readonly MapDownloader? _maps;
    private readonly IOverlayHost _overlay;
    private readonly Func<bool> _spectatePlugin;
    /// <summary>
    /// Snapshot of _spectatePlugin taken at each launch; ConfigureLaunchPlan reads it, so a direct
    /// call to that method uses the value from the most recent launch, or false before any launch.
    /// </summary>
    private bool _spectatePluginEnabled;
    /// <summary>
    /// Optional; when null, leases, flushes and housekeeping runs are all skipped.
    /// </summary>
    private readonly HousekeepingService? _housekeeping;

    /// <summary>
    /// When set, this replaces _launcher for starting the game (see LaunchGameAsync); it can only
    /// be assigned at initialization.
    /// </summary>
    internal Func<LaunchSpec, CancellationToken, Task<RemoteSession>>? LaunchOverride { get; init; }

    public GameSpawner(
        ShellApiClient client,
        TunnelShim tunnelShim,
        GameLauncher launcher,
        GameInstall install,
        ILogSink logSink,
        MapComposer? composer = null,
        MapDownloader? maps = null,
        IOverlayHost? overlay = null,
        HousekeepingService? housekeeping = null,
        Func<bool>? spectatePlugin = null)
    {
        _client = client;
        _tunnelShim = tunnelShim;
        _launcher = launcher;
        _install = install;
        _log = logSink;
        _composer = composer;
        _maps = maps;
        // Collaborators without a default stay null and are checked at each use; the overlay and
        // the plugin check get no-op defaults here so the launch paths can call them without null
        // checks.
        _overlay = overlay ?? new NullOverlayHost();
        _housekeeping = housekeeping;
        _spectatePlugin = spectatePlugin ?? (() => false);
    }

    private Task<RemoteSession> LaunchGameAsync(LaunchSpec spec, CancellationToken ct)
    {
        // Reads the property once so the null check and the call use the same delegate.
        var launchOverride = LaunchOverride;
        if (launchOverride == null)
        {
            return _launcher.LaunchAsync(spec, ct);
        }
        return launchOverride(spec, ct);
    }

    internal Task RunHousekeeping(CancellationToken ct)
    {
        // With no housekeeping service this yields an already completed task, so callers can await
        // it unconditionally.
        return _housekeeping?.RunAsync(ct) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Replay entry point. A missing payload, an unobtainable or unparsable replay, or a replay
    /// with zero data length returns a failed outcome rather than throwing; cancellation and other
    /// exceptions from the client calls propagate.
    /// </summary>
    public async Task<SpawnOutcome> SpawnReplayAsync(
        Guid sessionId,
        Guid artifactId,
        double cushion = 1.0,
        IProgress<SpawnProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Local reporter: every step goes to the log with the session id and, when a progress sink
        // was given, to that sink as well; value defaults to 0.
        void Report(SpawnStep step, string message, uint value = 0u)
        {
            _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ProgressStepInfix()}{step}{Messages.ValueSeparator()}{message}");
            progress?.Report(new SpawnProgress(step, message, value));
        }

        Report(SpawnStep.Preparing, Messages.FetchingPayload());
        var payload = await _client.GetSpawnPayloadAsync(sessionId, ct).ConfigureAwait(false);
        if (payload is null)
        {
            return Fail(Report, Messages.PayloadMissing());
        }

        // A sealed replay takes a separate path that downloads the artifact named by the viewer
        // and skips the cache below.
        if (payload.Viewer is { IsSealedReplay: true })
        {
            return await LaunchSealedReplayAsync(sessionId, payload, progress, ct).ConfigureAwait(false);
        }

        Report(SpawnStep.PreparingReplay, Messages.PreparingReplayDirectory());
        // The cache directory sits under the install path and is created if missing;
        // CreateDirectory does nothing when it already exists.
        var cacheDir = Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName());
        Directory.CreateDirectory(cacheDir);
        var replayPath = Path.Combine(cacheDir, Messages.ReplayFileName());
        // Cached copies are keyed by game id, formatted with the invariant culture so the file
        // name does not vary with the user's locale.
        var cachedPath = Path.Combine(cacheDir, string.Concat(
            Messages.CachePrefix(),
            payload.Settings.GameID.ToString(CultureInfo.InvariantCulture),
            Messages.ReplayCacheSuffix()));
        var perspective = payload.PerspectivePlayerId;
        // Without a perspective player the cache counts as valid with no server call; with one,
        // the server is asked to verify the cached file. This check runs even when no cached file
        // exists.
        bool cacheValid = !perspective.HasValue
            || await _client.VerifyCachedFileAsync(sessionId, Messages.ReplayKind(), perspective.Value, cachedPath, ct).ConfigureAwait(false);

        // The non-short-circuit & evaluates both operands, but both are plain booleans already
        // computed, so it behaves like &&.
        if (File.Exists(cachedPath) & cacheValid)
        {
            // Overwrites any replay left in the directory by a previous run.
            File.Copy(cachedPath, replayPath, true);
            _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.CacheHitInfix()}{new FileInfo(cachedPath).Length}{Messages.BytesSuffix()}");
        }
        else
        {
            if (File.Exists(cachedPath))
            {
                // Logs only when a cached copy exists but failed verification; the copy is left in
                // place and the fresh download goes to the replay path, not to the cache.
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.CacheStaleInfix()}" + Messages.CacheStaleSuffix());
            }

            // With no perspective, or when the lookup finds nothing, GetValueOrDefault falls back
            // to the artifactId argument; for example, a lookup returning null downloads
            // artifactId itself.
            Guid? fileId = perspective.HasValue
                ? await _client.FindFileIdByKindAsync(sessionId, Messages.ReplayKind(), perspective.Value, ct).ConfigureAwait(false)
                : null;
            if (!await _client.DownloadFileAsync(fileId.GetValueOrDefault(artifactId), replayPath, ct).ConfigureAwait(false))
            {
                return Fail(Report, Messages.DownloadFailed());
            }
        }

        ReplayInfo info;
        try
        {
            // Parse exceptions of any type become a failed outcome with the exception message
            // appended.
            info = ReplayParser.Parse(replayPath);
        }
        catch (Exception ex)
        {
            return Fail(Report, string.Concat(Messages.ReplayParseFailedPrefix(), ex.Message));
        }

        // A replay that parses but holds no data is rejected before any map or launch work starts.
        if (info.DataLength() <= 0L)
        {
            return Fail(Report, Messages.ReplayEmpty());
        }

        _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ReplayParsedInfix()}{info.Version()}{Messages.ValueSeparator()}{info.DataLength()}{Messages.ReplayParsedBytesSuffix()}{Messages.PlayersLabel()}{info.PlayerCount()}{Messages.SeedLabel()}{info.Seed()}");

        // The aux and extra files are placed next to the replay before launch; each logs its own
        // outcome and the launch proceeds either way. The aux file comes first because
        // LaunchSpawnAsync checks for it on disk when building the plan.
        await PlaceAuxFileAsync(sessionId, payload, cacheDir, ct).ConfigureAwait(false);
        await PlaceExtraFileAsync(sessionId, payload, cacheDir, ct).ConfigureAwait(false);
        // Runs as a normal, non-spectate launch with forceRefresh false.
        var outcome = await LaunchSpawnAsync(sessionId, payload, false, progress, ct, false).ConfigureAwait(false);
        // After the game exits, this uploads any pending recording, runs housekeeping, and then
        // lets housekeeping process this game id.
        await UploadPendingReplayAsync(sessionId, payload, ct).ConfigureAwait(false);
        await RunHousekeeping(ct).ConfigureAwait(false);
        if (_housekeeping is not null)
        {
            await _housekeeping.ProcessGameAsync(payload.Settings.GameID, ct).ConfigureAwait(false);
        }
        return outcome;
    }

    /// <summary>
    /// Downloads the sealed replay fresh into the replay directory every time and removes it
    /// afterwards, unless the game launch itself was cancelled.
    /// </summary>
    private async Task<SpawnOutcome> LaunchSealedReplayAsync(
        Guid sessionId,
        SpawnPayload payload,
        IProgress<SpawnProgress>? progress,
        CancellationToken ct)
    {
        void Report(SpawnStep step, string message, uint value = 0u)
        {
            _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ProgressStepInfix()}{step}{Messages.ValueSeparator()}{message}");
            progress?.Report(new SpawnProgress(step, message, value));
        }

        // The pattern requires both a viewer and a non-null artifact id and binds the id;
        // otherwise the path fails before touching the disk.
        if (payload.Viewer?.ReplayArtifactId is not { } artifactId)
        {
            return Fail(Report, Messages.ArtifactMissing());
        }

        Report(SpawnStep.PreparingReplay, Messages.PreparingReplayDirectory());
        var replayDir = Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName());
        Directory.CreateDirectory(replayDir);
        // Clears files from any previous run so the game and ApplyResults see only this session's
        // files; a locked or protected file fails the whole spawn and the failure names the file.
        foreach (var name in new[]
                 {
                     Messages.ReplayFileName(),
                     Messages.AuxFileName(),
                     Messages.ExtraFileName(),
                     HousekeepingService.ReplayFileName,
                     HousekeepingService.ResultsFileName,
                 })
        {
            var stalePath = Path.Combine(replayDir, name);
            try
            {
                if (File.Exists(stalePath))
                {
                    File.Delete(stalePath);
                }
            }
            catch (IOException ex)
            {
                return Fail(Report, string.Concat(Messages.StaleFileIoPrefix(), name, Messages.MessageSeparator(), ex.Message));
            }
            catch (UnauthorizedAccessException ex)
            {
                return Fail(Report, string.Concat(Messages.StaleFileAccessPrefix(), name, Messages.MessageSeparator(), ex.Message));
            }
        }

        // Saved under the housekeeping replay name, not under the replay name the non-sealed path
        // uses.
        var replayPath = Path.Combine(replayDir, HousekeepingService.ReplayFileName);
        // Set only when the game launch itself is cancelled, so the outer finally keeps the
        // downloaded replay; cancellation or failure at any earlier step leaves it false and the
        // file is deleted.
        var cancelled = false;
        try
        {
            if (!await _client.DownloadFileAsync(artifactId, replayPath, ct).ConfigureAwait(false))
            {
                return Fail(Report, Messages.DownloadFailed());
            }

            // Stays 0 for a packed replay; only the unpacked branch measures a byte count.
            long replayBytes = 0L;
            string summary;
            try
            {
                // A packed archive is only read for its entry count; anything else is unpacked and
                // its player and byte counts are logged. Either way, a summary is prepared for the
                // Completed step.
                if (ReplayArchive.IsPacked(replayPath))
                {
                    var packed = ReplayArchive.ReadPacked(replayPath);
                    _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.PackedReplayInfix()}{packed.EntryCount()}{Messages.PackedSizeInfix()}{new FileInfo(replayPath).Length}{Messages.PackedReplaySuffix()}");
                    summary = $"{Messages.PackedSummaryPrefix()}{packed.EntryCount()}{Messages.PackedSummarySuffix()}";
                }
                else
                {
                    var unpacked = ReplayArchive.Unpack(replayPath);
                    _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.UnpackedReplayInfix()}{unpacked.EntryCount()}{Messages.UnpackedReplaySuffix()}");
                    _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.UnpackedDetailInfix()}{unpacked.EntryCount()}{Messages.ValueSeparator()}{unpacked.PlayerCount()}{Messages.SizeInfix()}{unpacked.ByteCount()}{Messages.UnpackedTotalInfix()}{unpacked.CompressedByteCount()}");
                    replayBytes = unpacked.ByteCount();
                    summary = $"{Messages.CompletedSummaryPrefix()}{unpacked.PlayerCount()}{Messages.SummaryBytesInfix()}{unpacked.ByteCount()}{Messages.SummarySuffix()}";
                }
            }
            catch (Exception ex)
            {
                return Fail(Report, string.Concat(Messages.ReplayReadFailedPrefix(), ex.Message));
            }

            // A map failure fails the spawn; when map services are absent, ComposeMapsAsync
            // returns true and the launch goes on.
            if (!await ComposeMapsAsync(payload, Report, ct).ConfigureAwait(false))
            {
                return Fail(Report, Messages.MapPreparationFailed());
            }

            // Sampled before the plan is written; BuildLaunchPlan does not read it, but the
            // overlay calls below do.
            _spectatePluginEnabled = _spectatePlugin();
            // Uses the bare plan from BuildLaunchPlan, without the flags, tunnel address and
            // player names that ConfigureLaunchPlan adds.
            _tunnelShim.WritePlan(BuildLaunchPlan(payload), _install.LaunchPlanPath());
            _log.WriteInfo(Messages.LaunchPlanWritten());
            // Launching and Running are reported together before the game starts; the await below
            // covers the whole run.
            Report(SpawnStep.Launching, Messages.LaunchingGame());
            Report(SpawnStep.Running, Messages.GameRunning());
            if (_spectatePluginEnabled)
            {
                try
                {
                    // An overlay failure is only logged as a warning and never stops the launch.
                    _overlay.Show(Messages.ReplayKind());
                }
                catch (Exception ex)
                {
                    _log.WriteWarning(string.Concat(Messages.OverlayShowFailedPrefix(), ex.GetType().Name, Messages.ValueSeparator(), ex.Message));
                }
            }

            // The lease is held while the game runs and released after results are read and
            // housekeeping is flushed, or when the launch or housekeeping throws. Every early
            // return before this line leaves no lease to release.
            var lease = _housekeeping?.AcquireLease();
            try
            {
                RemoteSession session;
                try
                {
                    try
                    {
                        // The catch only records the cancellation and rethrows; the exception
                        // still leaves this method after the finally blocks run.
                        session = await LaunchGameAsync(payload.Launch, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        cancelled = true;
                        throw;
                    }
                }
                finally
                {
                    // The overlay is hidden whether the launch returns or throws, and only when
                    // the same flag showed it.
                    if (_spectatePluginEnabled)
                    {
                        try
                        {
                            _overlay.Hide();
                        }
                        catch (Exception ex)
                        {
                            _log.WriteWarning(string.Concat(Messages.OverlayHideFailedPrefix(), ex.GetType().Name));
                        }
                    }
                }

                Report(SpawnStep.Completed, summary);
                // Starts from a success outcome carrying the replay byte count and the game's exit
                // code; ApplyResults may replace it with what the results file says.
                var outcome = ApplyResults(new SpawnOutcome(true, null, replayBytes, session.ExitCode(), null));
                if (!outcome.Succeeded)
                {
                    Report(SpawnStep.Failed, outcome.Error ?? Messages.UnknownFailure());
                }

                // Deleted before housekeeping runs; the outer finally calls this again, which does
                // nothing once the file is gone because TryDeleteFile checks existence first.
                TryDeleteFile(replayPath, sessionId);
                await RunHousekeeping(ct).ConfigureAwait(false);
                // Flush runs before the finally below releases the lease.
                _housekeeping?.Flush();
                return outcome;
            }
            finally
            {
                // A lease exists only when _housekeeping was non-null, so the null-forgiving
                // access below holds.
                if (lease != null)
                {
                    _housekeeping!.ReleaseLease(lease);
                }
            }
        }
        finally
        {
            if (!cancelled)
            {
                TryDeleteFile(replayPath, sessionId);
            }
        }
    }

    /// <summary>
    /// Best-effort delete: IO and access errors are logged as warnings and swallowed, while other
    /// exceptions propagate.
    /// </summary>
    private void TryDeleteFile(string path, Guid sessionId)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.DeleteFailedInfix()}{ex.Message}{Messages.DeleteFailedSuffix()}");
        }
    }

    /// <summary>
    /// Reads the results file the game writes into the replay directory and merges it into outcome.
    /// The file is deleted whether or not it parsed, so a later call cannot read this run's
    /// results.
    /// </summary>
    private SpawnOutcome ApplyResults(SpawnOutcome outcome)
    {
        var resultsPath = Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName(), HousekeepingService.ResultsFileName);
        // Existence is checked separately from TryRead so the log can tell a missing file from an
        // unreadable one.
        bool exists = File.Exists(resultsPath);
        bool parsed = GameResultFile.TryRead(resultsPath, out var results);
        long size = 0L;
        // The size is needed only for the unreadable-file log line; if it cannot be read, it stays
        // 0.
        if (exists && !parsed)
        {
            try
            {
                size = new FileInfo(resultsPath).Length;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        try
        {
            if (exists)
            {
                File.Delete(resultsPath);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _log.WriteWarning(Messages.ResultsDeleteFailed() + ex.Message + Messages.ResultsDeleteFailedSuffix());
        }

        if (parsed)
        {
            _log.WriteInfo($"{Messages.ResultsParsedPrefix()}{results.PlayerCount()}{Messages.ResultsParsedSecond()}{results.LocalSlot()}{Messages.ResultsParsedThird()}{results.WinnerSlot()}{Messages.FieldSeparator()}{Messages.ResultsParsedFourth()}{results.FrameCount()}{Messages.ResultsParsedFifth()}{results.Checksum()}");
            // ApplyTo decides the returned outcome, which may no longer be a success; both callers
            // check Succeeded afterwards.
            return results.ApplyTo(outcome);
        }

        // Without parsed results the outcome passes through unchanged; for example, a missing file
        // keeps the success outcome built from the exit code.
        _log.WriteInfo(!exists
            ? Messages.ResultsMissing()
            : $"{Messages.ResultsUnreadablePrefix()}{size}{Messages.ResultsUnreadableSuffix()}");
        return outcome;
    }

    /// <summary>
    /// Builds a plan with no relay and adds no settings of its own; this is the plan the sealed
    /// path writes. A null payload throws ArgumentNullException.
    /// </summary>
    public LaunchPlan BuildLaunchPlan(SpawnPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload, Messages.PayloadParameterName());
        return _tunnelShim.BuildPlan(payload, null);
    }

    /// <summary>
    /// Uploads a recording the game left under a game-id-keyed name, if it looks valid. It never
    /// throws: cancellation is swallowed silently and every other exception is only logged.
    /// </summary>
    private async Task UploadPendingReplayAsync(Guid sessionId, SpawnPayload payload, CancellationToken ct)
    {
        try
        {
            var pendingPath = Path.Combine(
                _install.InstallPath(),
                Messages.ReplayDirectoryName(),
                Messages.PendingUploadPrefix() + payload.Settings.GameID.ToString(CultureInfo.InvariantCulture) + Messages.PendingUploadSuffix());
            if (!File.Exists(pendingPath))
            {
                return;
            }

            var bytes = await File.ReadAllBytesAsync(pendingPath, ct).ConfigureAwait(false);
            // Rejects files shorter than ReplayParser.HeaderLength or not starting with the
            // ReplayParser.Magic bytes.
            if (bytes.Length < ReplayParser.HeaderLength || !bytes.AsSpan(0, ReplayParser.Magic.Length).SequenceEqual(ReplayParser.Magic))
            {
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.PendingInvalidInfix()}{bytes.Length}{Messages.PendingInvalidSuffix()}");
                return;
            }

            // Reads a 4-byte unsigned record count at byte offset 12 in the machine's byte order;
            // a zero count skips the upload.
            var recordCount = BitConverter.ToUInt32(bytes, 12);
            if (recordCount == 0u)
            {
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.PendingEmptyInfix()}");
                return;
            }

            var artifact = await _client.UploadFileAsync(sessionId, Messages.UploadKind(), Path.GetFileName(pendingPath), bytes, ct).ConfigureAwait(false);
            // An upload counts only when an artifact comes back with a non-empty id, and only then
            // is the local file deleted. A failed delete is ignored, so the file stays for the
            // next call to find and upload again.
            if (artifact?.ArtifactId is { } uploadedId && uploadedId != Guid.Empty)
            {
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.PendingUploadedInfix()}{recordCount}{Messages.SizeInfix()}{bytes.Length}{Messages.ArtifactInfix()}{uploadedId}");
                try
                {
                    File.Delete(pendingPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            else
            {
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.PendingUploadRejected()}");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.PendingUploadFailedInfix()}{ex.Message}");
        }
    }

    /// <summary>
    /// Places the extra file next to the replay and returns true once it is there. Cancellation
    /// propagates, while lookup, download and copy failures return false after a log line.
    /// </summary>
    private async Task<bool> PlaceExtraFileAsync(Guid sessionId, SpawnPayload payload, string cacheDir, CancellationToken ct)
    {
        var targetPath = Path.Combine(cacheDir, Messages.ExtraFileName());
        try
        {
            // Any old extra file is removed first, so a failed placement leaves no file from an
            // earlier game; if that file is locked, the method gives up.
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }
        }
        catch (IOException)
        {
            return false;
        }

        var cachedPath = Path.Combine(cacheDir, Messages.CachePrefix() + payload.Settings.GameID.ToString(CultureInfo.InvariantCulture) + Messages.ExtraCacheSuffix());
        var perspective = payload.PerspectivePlayerId;
        bool cacheValid = !perspective.HasValue
            || await _client.VerifyCachedFileAsync(sessionId, Messages.ExtraKind(), perspective.Value, cachedPath, ct).ConfigureAwait(false);

        // Same cache rule as for the replay: the cached copy is used only when it exists and is
        // valid.
        if (File.Exists(cachedPath) & cacheValid)
        {
            try
            {
                File.Copy(cachedPath, targetPath, true);
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ExtraCacheHitInfix()}{new FileInfo(cachedPath).Length}{Messages.BytesSuffix()}");
                return true;
            }
            catch (IOException ex)
            {
                _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ExtraCopyFailedInfix()}{ex.Message}");
                return false;
            }
        }

        try
        {
            Guid? fileId;
            if (perspective.HasValue)
            {
                fileId = await _client.FindFileIdByKindAsync(sessionId, Messages.ExtraKind(), perspective.GetValueOrDefault(), ct).ConfigureAwait(false);
            }
            else
            {
                fileId = await _client.FindFileIdAsync(sessionId, Messages.ExtraKind(), ct).ConfigureAwait(false);
            }

            // If the perspective-specific lookup finds nothing, any extra file for the session is
            // used instead, and a warning is logged.
            if (!fileId.HasValue && perspective.HasValue)
            {
                fileId = await _client.FindFileIdAsync(sessionId, Messages.ExtraKind(), ct).ConfigureAwait(false);
                if (fileId.HasValue)
                {
                    _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ExtraFallbackInfix()}" + Messages.ExtraFallbackSuffix());
                }
            }

            if (!fileId.HasValue)
            {
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ExtraMissingInfix()}" + Messages.ExtraMissingSuffix());
                return false;
            }

            if (!await _client.DownloadFileAsync(fileId.Value, targetPath, ct).ConfigureAwait(false))
            {
                _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ExtraDownloadFailedInfix()}");
                return false;
            }

            _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ExtraDownloadedInfix()}{new FileInfo(targetPath).Length}{Messages.BytesSuffix()}");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ExtraFailedInfix()}{ex.GetType().Name}{Messages.ExtraFailedSuffix()}");
            return false;
        }
    }

    /// <summary>
    /// Places the aux file from the cache or by download. Unlike the extra file, an existing target
    /// is not cleared first; it is overwritten on success and removed when a download fails.
    /// Cancellation propagates and other exceptions return false.
    /// </summary>
    private async Task<bool> PlaceAuxFileAsync(Guid sessionId, SpawnPayload payload, string cacheDir, CancellationToken ct)
    {
        var targetPath = Path.Combine(cacheDir, Messages.AuxFileName());
        var cachedPath = Path.Combine(cacheDir, Messages.CachePrefix() + payload.Settings.GameID.ToString(CultureInfo.InvariantCulture) + Messages.AuxCacheSuffix());
        var perspective = payload.PerspectivePlayerId;
        // A locked cached copy or a failed lookup or download leaves the aux file out; the
        // launch goes on without it.
        try
        {
            bool cacheValid = !perspective.HasValue
                || await _client.VerifyCachedFileAsync(sessionId, Messages.AuxKind(), perspective.Value, cachedPath, ct).ConfigureAwait(false);

            if (File.Exists(cachedPath) & cacheValid)
            {
                File.Copy(cachedPath, targetPath, true);
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.AuxCacheHitInfix()}{new FileInfo(cachedPath).Length}{Messages.AuxCacheHitSuffix()}");
                return true;
            }

            if (File.Exists(cachedPath))
            {
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.AuxCacheStaleInfix()}{Messages.AuxCacheStaleSuffix()}");
            }

            Guid? fileId = perspective.HasValue
                ? await _client.FindFileIdByKindAsync(sessionId, Messages.AuxKind(), perspective.Value, ct).ConfigureAwait(false)
                : null;
            // Falls back to the session-wide lookup both when there is no perspective and when the
            // perspective lookup finds nothing.
            if (!fileId.HasValue)
            {
                fileId = await _client.FindFileIdAsync(sessionId, Messages.AuxKind(), ct).ConfigureAwait(false);
            }

            bool downloaded = fileId.HasValue
                && await _client.DownloadFileAsync(fileId.Value, targetPath, ct).ConfigureAwait(false);
            if (downloaded)
            {
                // The source label depends only on whether a perspective exists, not on which
                // lookup produced the id.
                _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.AuxDownloadedInfix()}{new FileInfo(targetPath).Length}{Messages.AuxDownloadedBytes()}{Messages.AuxSourceLabel()}{(!perspective.HasValue ? Messages.LatestSourceLabel() : Messages.PerspectiveSourceLabel())}{Messages.ClosingSuffix()}");
                return true;
            }

            // A failed download may leave a partial file; removing it keeps LaunchSpawnAsync,
            // which only checks existence, from treating an incomplete aux file as present.
            if (File.Exists(targetPath))
            {
                try
                {
                    File.Delete(targetPath);
                    _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.AuxPartialRemoved()}");
                }
                catch (IOException ex)
                {
                    _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.AuxRemoveFailedInfix()}{targetPath}{Messages.ValueSeparator()}{ex.Message}");
                }
            }
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.AuxFailedInfix()}{ex.GetType().Name}{Messages.ExtraFailedSuffix()}");
            return false;
        }
    }

    /// <summary>
    /// Shared launch for replays and for live or spectated games. A map failure or a locked results
    /// file returns a failed outcome; exceptions from the launch, cancellation included, propagate
    /// after the overlay is hidden and the lease is released.
    /// </summary>
    public async Task<SpawnOutcome> LaunchSpawnAsync(
        Guid sessionId,
        SpawnPayload payload,
        bool spectateMode,
        IProgress<SpawnProgress>? progress = null,
        CancellationToken ct = default,
        bool forceRefresh = false)
    {
        void Report(SpawnStep step, string message, uint value = 0u)
        {
            _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ProgressStepInfix()}{step}{Messages.ValueSeparator()}{message}");
            progress?.Report(new SpawnProgress(step, message, value));
        }

        if (!await ComposeMapsAsync(payload, Report, ct).ConfigureAwait(false))
        {
            return Fail(Report, Messages.MapPreparationFailed());
        }

        // Checked on disk after any aux placement and passed to ConfigureLaunchPlan, which sets
        // the tunnel address only when the file is present.
        bool auxPresent = File.Exists(Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName(), Messages.AuxFileName()));
        var resultsPath = Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName(), HousekeepingService.ResultsFileName);
        try
        {
            // The results file must be gone before launch, or ApplyResults would read a previous
            // run's results; failing to delete it fails the spawn.
            if (File.Exists(resultsPath))
            {
                File.Delete(resultsPath);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return Fail(Report, string.Concat(Messages.ResultsDeleteFailedPrefix(), HousekeepingService.ResultsFileName, Messages.MessageSeparator(), ex.Message));
        }

        var staleReplayPath = Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName(), HousekeepingService.ReplayFileName);
        try
        {
            // A leftover housekeeping replay only produces a warning and does not block the
            // launch.
            if (File.Exists(staleReplayPath))
            {
                File.Delete(staleReplayPath);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            _log.WriteWarning($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.ReplayDeleteFailedInfix()}{ex.Message}");
        }

        // Must be set before ConfigureLaunchPlan runs, because that method reads this field to
        // decide on the plugin key.
        _spectatePluginEnabled = _spectatePlugin();
        _log.WriteInfo($"{Messages.SpawnLogPrefix()}{sessionId}{Messages.SpectatePluginInfix()}{(_spectatePluginEnabled ? Messages.EnabledLabel() : Messages.DisabledLabel())}");
        _tunnelShim.WritePlan(ConfigureLaunchPlan(payload, spectateMode, auxPresent), _install.LaunchPlanPath());
        _log.WriteInfo(string.Concat(Messages.AuxFileStatePrefix(), auxPresent ? Messages.PresentLabel() : Messages.AbsentLabel()));
        Report(SpawnStep.Launching, Messages.LaunchingGame());
        Report(SpawnStep.Running, spectateMode ? Messages.SpectatorRunning() : Messages.GameRunning());
        if (_spectatePluginEnabled)
        {
            try
            {
                _overlay.Show(spectateMode ? Messages.SpectateOverlayMode() : Messages.ReplayKind());
            }
            catch (Exception ex)
            {
                _log.WriteWarning(string.Concat(Messages.OverlayShowFailedPrefix(), ex.GetType().Name, Messages.ValueSeparator(), ex.Message));
            }
        }

        // Acquired only after the plan and overlay are set up; null when there is no housekeeping
        // service.
        var lease = _housekeeping?.AcquireLease();
        try
        {
            RemoteSession session;
            try
            {
                session = await LaunchGameAsync(payload.Launch, ct).ConfigureAwait(false);
            }
            finally
            {
                if (_spectatePluginEnabled)
                {
                    try
                    {
                        _overlay.Hide();
                    }
                    catch (Exception ex)
                    {
                        _log.WriteWarning(string.Concat(Messages.OverlayHideFailedPrefix(), ex.GetType().Name));
                    }
                }
            }

            // The results file is applied first, and ReplayBytes is filled in afterwards from the
            // parsed replay.
            var outcome = ApplyResults(new SpawnOutcome(true, null, 0L, session.ExitCode(), null));
            var replayPath = Path.Combine(_install.InstallPath(), Messages.ReplayDirectoryName(), Messages.ReplayFileName());
            long replayBytes = 0L;
            long fileBytes = 0L;
            // Both sizes are best effort: a missing or unparsable replay leaves them at 0 without
            // failing the outcome.
            try
            {
                replayBytes = ReplayParser.Parse(replayPath).DataLength();
            }
            catch (Exception)
            {
            }
            try
            {
                fileBytes = new FileInfo(replayPath).Length;
            }
            catch (Exception)
            {
            }

            // Completed is reported even when the results turn the outcome into a failure; Failed
            // then follows it.
            Report(SpawnStep.Completed, $"{Messages.CompletedSummaryPrefix()}{replayBytes}{Messages.FileSizeInfix()}{fileBytes}{Messages.SummaryCloseSuffix()}");
            var result = outcome with { ReplayBytes = replayBytes };
            if (!result.Succeeded)
            {
                Report(SpawnStep.Failed, result.Error ?? Messages.UnknownFailure());
            }

            _housekeeping?.Flush();
            return result;
        }
        finally
        {
            // Released whether the launch returns, throws or is cancelled.
            if (lease != null)
            {
                _housekeeping!.ReleaseLease(lease);
            }
        }
    }

    /// <summary>
    /// Downloads the map and composes its layout for the payload. Missing map services count as
    /// success with a warning. Any exception, cancellation included, is logged and returns false,
    /// so callers return a failed outcome instead of a thrown cancellation.
    /// </summary>
    private async Task<bool> ComposeMapsAsync(SpawnPayload payload, Action<SpawnStep, string, uint> report, CancellationToken ct)
    {
        if (_maps == null || _composer == null)
        {
            _log.WriteWarning(Messages.MapServicesMissing());
            return true;
        }

        try
        {
            report(SpawnStep.Preparing, Messages.DownloadingMap(), 0u);
            // Progress messages from the download are forwarded as Preparing steps with value 0.
            var mapPath = await _maps.DownloadMapAsync(payload, message => report(SpawnStep.Preparing, message, 0u), ct).ConfigureAwait(false);
            var layout = _composer.Compose(mapPath, payload, false);
            _log.WriteInfo($"{Messages.MapComposedPrefix()}{layout.Entries().Count}{Messages.EntriesSuffix()}");
            return true;
        }
        catch (Exception ex)
        {
            _log.WriteWarning(Messages.MapPreparationFailedPrefix() + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// With shimOnly true, the plan gets a relay from the tunnel shim and is returned before any
    /// setting is written; otherwise the relay is null and the settings section is filled in below.
    /// A null payload throws ArgumentNullException.
    /// </summary>
    public LaunchPlan ConfigureLaunchPlan(SpawnPayload payload, bool spectate = false, bool auxPresent = false, bool shimOnly = false)
    {
        ArgumentNullException.ThrowIfNull(payload, Messages.PayloadParameterName());
        // A relay is created only when the payload asks for a shim. If none can be created, the
        // plan is built with no relay and a warning is logged.
        TunnelRelay? relay = shimOnly ? _tunnelShim.CreateRelay(payload.Tunnel, _log) : null;

        var plan = _tunnelShim.BuildPlan(payload, relay);
        var settings = plan.Section(Messages.SettingsSectionName());
        if (shimOnly)
        {
            return plan;
        }

        settings.Set(Messages.PrimaryFlagKey(), true);
        if (auxPresent)
        {
            // Sets the tunnel host and port from the payload only when the aux file is present;
            // the log notes whether the host equals the default host.
            var (host, port) = _tunnelShim.SetTunnelAddress(plan, payload.Tunnel);
            _log.WriteInfo($"{Messages.TunnelConfiguredPrefix()}{host}{Messages.TunnelPortInfix()}{port}{Messages.FieldSeparator()}{Messages.SourceLabel()}{(host == Messages.DefaultTunnelHost() ? Messages.DefaultHostLabel() : Messages.PayloadHostLabel())}{Messages.ClosingSuffix()}");
        }

        if (spectate)
        {
            settings.Set(Messages.SpectateFlagKey(), true);
        }
        if (spectate)
        {
            // Cushion frames are written only in spectate mode and only when positive; a null
            // viewer makes the lifted comparison false and skips the setting.
            if (payload.Viewer?.CushionFrames > 0)
            {
                settings.Set(Messages.CushionFramesKey(), payload.Viewer.CushionFrames);
            }
        }
        if (_spectatePluginEnabled)
        {
            settings.Set(Messages.SpectatePluginKey(), 1);
        }
        settings.Set(Messages.SecondaryFlagKey(), false);
        // An existing mode value in the plan is kept; only a missing or empty one gets the
        // default.
        if (string.IsNullOrEmpty(settings.Get(Messages.ModeKey())))
        {
            settings.Set(Messages.ModeKey(), Messages.DefaultModeValue());
        }

        WritePlayerNames(plan, payload);
        return plan;
    }

    /// <summary>
    /// Writes one player entry per multi index in ascending order. The local player is entered
    /// first, so another participant with the same index replaces it, and later participants
    /// replace earlier ones. For example, self at 2 named A, another at 0 named B and an AI at 2
    /// named C give entries 0 B and 2 C. Blank names are skipped.
    /// </summary>
    private static void WritePlayerNames(LaunchPlan plan, SpawnPayload payload)
    {
        var names = new SortedDictionary<int, string>
        {
            [payload.SelfMultiIndex] = payload.Settings.Name,
        };
        foreach (var participant in payload.Others.Concat<SpawnParticipant>(payload.AiPlayers))
        {
            names[participant.MultiIndex] = participant.Name;
        }

        var section = plan.Section(Messages.PlayersSectionName());
        foreach (var (index, name) in names)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                section.Set(Messages.PlayerKeyPrefix() + index.ToString(CultureInfo.InvariantCulture), name);
            }
        }
    }

    /// <summary>
    /// Reports the Failed step and returns an unsuccessful outcome that carries the message, zero
    /// bytes and no exit code.
    /// </summary>
    private static SpawnOutcome Fail(Action<SpawnStep, string, uint> report, string message)
    {
        report(SpawnStep.Failed, message, 0u);
        return new SpawnOutcome(false, message, 0L, null, null);
    }
}
