/*
 * Drives one match on the client from start to finish. RunSpawnAsync fetches the spawn payload,
 * checks the install, fetches the map and writes the launch plan. It then runs the game while
 * heartbeats and live replay chunks go out in parallel. On a clean exit, RunSpawnWithPayloadAsync
 * parses the game log and result file, submits the report or queues it for retry, then uploads
 * logs, replays and a support bundle. A SessionAbortException raised before that point is reported
 * to the server through NotifyAbortAsync and rethrown. The optional collaborators (housekeeping,
 * root sync, pending queue) turn their step off when null.
 */
namespace App.Matches;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using App.Services;
using App.Windowing;
using Localization;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Rules;
using TorveNo.Shell.Core.Session;

/// <summary>
///     Runs one match from the spawn handoff through result collection and upload.
/// </summary>
public sealed class SpawnSynchronizer
{
    /// <summary>
    /// Period between elapsed-time heartbeats sent while the game runs; the first heartbeat goes
    /// out one full interval after launch, not at launch.
    /// </summary>
    private static readonly System.TimeSpan ElapsedPushInterval = System.TimeSpan.FromSeconds(30);
    // Live-report cadence fallback when the spawn payload omits its push interval.
    private static readonly global::System.TimeSpan DefaultLivePushInterval = global::System.TimeSpan.FromSeconds(2);

    private readonly ShellApiClient api;
    private readonly GameInstall install;
    private readonly MapComposer mapComposer;
    private readonly TunnelShim tunnelShim;
    private readonly GameLauncher launcher;
    private readonly FileHashCache hashCache;
    private readonly IVersionSource versionSource;
    private readonly ILogSink log;
    private readonly string clientTag;
    private readonly HousekeepingService housekeeping;
    /// <summary>
    /// Passed to every SupportBundleCollector this class creates, both after a finished match and
    /// after an abort.
    /// </summary>
    private readonly bool collectDiagnostics;
    /// <summary>
    /// When null, the integrity check has no last-sync time and no callback to re-sync missing
    /// files.
    /// </summary>
    private readonly FileSystemAccess gameRootSync;
    /// <summary>
    /// When null, a result that fails to submit with a transient error cannot be queued, so that
    /// failure is rethrown instead.
    /// </summary>
    private readonly PendingResultQueue pendingResults;

    public SpawnSynchronizer(
        ShellApiClient api,
        GameInstall install,
        MapComposer mapComposer,
        TunnelShim tunnelShim,
        GameLauncher launcher,
        FileHashCache hashCache,
        IVersionSource versionSource,
        ILogSink log,
        string clientTag,
        HousekeepingService housekeeping = null,
        bool collectDiagnostics = false,
        FileSystemAccess gameRootSync = null,
        PendingResultQueue results = null)
    {
        this.api = api;
        this.install = install;
        this.mapComposer = mapComposer;
        this.tunnelShim = tunnelShim;
        this.launcher = launcher;
        this.hashCache = hashCache;
        this.versionSource = versionSource;
        this.log = log;
        this.clientTag = clientTag;
        this.housekeeping = housekeeping;
        this.collectDiagnostics = collectDiagnostics;
        this.gameRootSync = gameRootSync;
        pendingResults = results;
    }

    /// <summary>
    ///     Plays the match: fetches its spawn payload, checks the install, gets and composes the
    ///     map, writes the launch plan with the match's tunnel and runs the game, reporting its
    ///     launch with the client's fingerprint, while elapsed-time reports and the live replay
    ///     stream go out, then reports the result. An install, map, ruleset or launch that fails,
    ///     or a game that exits with an error, aborts the match on the server and is rethrown.
    /// </summary>
    public async System.Threading.Tasks.Task<SpawnRunResult> RunSpawnAsync(
        System.Guid spawnId,
        bool isObserver = false,
        System.IProgress<SessionStatus> progress = null,
        System.Threading.CancellationToken token = default,
        UserSession? ticket = null)
    {
        void ReportSpawnStatus(ClientState state, string detail)
        {
            log.WriteInfo(Messages.CU() + spawnId + Messages.eF() + state + Messages.aO() + detail);
            progress?.Report(new SessionStatus(state, detail, spawnId));
        }

        // The payload fetch sits outside the try below, so a failure here propagates without any
        // abort being reported to the server.
        SpawnPayload payload = await api.GetSpawnPayloadAsync(spawnId, token).ConfigureAwait(false);
        MapLayout layout;
        RemoteSession session;
        // Only SessionAbortException is caught below; any other exception from these steps
        // propagates without an abort notice or support bundle.
        try
        {
            await CheckInstallAsync(token).ConfigureAwait(false);
            string mapPath = await DownloadMapAsync(payload, ReportSpawnStatus, token).ConfigureAwait(false);
            // The composed layout is kept and handed on to the result stage, which returns it in
            // the SpawnRunResult.
            layout = mapComposer.Compose(mapPath, payload, strict: true);
            ReportSpawnStatus(ClientState.MapDownloadFinished, mapPath);

            // A tunnel that asks for a shim gets a relay, as GameSpawner creates it, for as long as
            // the game runs; otherwise the game is given the tunnel's own address.
            using TunnelRelay? relay = tunnelShim.CreateRelay(payload.Tunnel, log);
            LaunchPlan plan = tunnelShim.BuildPlan(payload, relay);
            if (relay == null)
            {
                tunnelShim.SetTunnelAddress(plan, payload.Tunnel);
            }

            // The plan is written to the same path that is then reported with the GameSpawned
            // status, so the detail names the file the launcher reads.
            tunnelShim.WritePlan(plan, install.LaunchPlanPath());
            ReportSpawnStatus(ClientState.GameSpawned, install.LaunchPlanPath());
            // Starts as a completed task so the WhenAll below still works if the launcher never
            // invokes the start callback.
            Task launched = Task.CompletedTask;
            // The linked source lets the heartbeat and replay stream be stopped once the game
            // exits, while still stopping early if the caller cancels the outer token.
            using (System.Threading.CancellationTokenSource live = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The start time is captured here, before the launch, so reported elapsed seconds
                // include launch time.
                System.Threading.Tasks.Task elapsed = RunHeartbeatAsync(spawnId, DateTimeOffset.UtcNow, live.Token);
                System.Threading.Tasks.Task replay = StreamReplayFileAsync(spawnId, payload.Settings.GameID, GetLivePushInterval(payload), live.Token);
                try
                {
                    // The launch report runs on the outer token, not the live one, so live.Cancel
                    // does not stop it. It is started from inside the launcher's callback, which
                    // supplies the start time, and it is wrapped so a failed report is only
                    // logged.
                    session = await launcher.LaunchAsync(payload.Launch, token, startedAt => launched = RunLoggedAsync(
                        () => api.ReportLaunchAsync(spawnId, startedAt, hashCache.BuildReport(install, versionSource, clientTag), token),
                        "Launch report")).ConfigureAwait(false);
                }
                finally
                {
                    // Cancelling first and then awaiting ensures both background loops have ended
                    // before the exit code is read. Both loops swallow cancellation, and the
                    // launch report is wrapped, so this WhenAll does not throw for them.
                    live.Cancel();
                    await System.Threading.Tasks.Task.WhenAll(elapsed, replay, launched).ConfigureAwait(false);
                }
            }

            // For example, exit code 1 becomes a LaunchFailed abort. The catch below then reports
            // that abort and rethrows, so no result is submitted.
            if (session.ExitCode() != 0)
            {
                throw new SessionAbortException("The game exited with code " + session.ExitCode(), AbortReason.LaunchFailed);
            }
        }
        catch (SessionAbortException ex)
        {
            await NotifyAbortAsync(spawnId, ex.Reason, ex.Message, ReportSpawnStatus, token).ConfigureAwait(false);
            throw;
        }

        ReportSpawnStatus(ClientState.GameFinished, "exit code 0");
        return await RunSpawnWithPayloadAsync(spawnId, payload, session, layout, isObserver, progress, token, ticket).ConfigureAwait(false);
    }

    internal async System.Threading.Tasks.Task<SpawnRunResult> RunSpawnWithPayloadAsync(
        System.Guid spawnId,
        SpawnPayload payload,
        RemoteSession session,
        MapLayout layout,
        bool isObserver,
        System.IProgress<SessionStatus> progress,
        System.Threading.CancellationToken token,
        UserSession? ticket = null)
    {
        void ReportSpawnStatus(ClientState state, string detail, DateTimeOffset? at = null)
        {
            log.WriteInfo(Messages.CU() + spawnId + Messages.eF() + state + Messages.aO() + detail);
            progress?.Report(new SessionStatus(state, detail, spawnId, at, null));
        }

        // When the session has no game log, parsing is skipped and an empty result is used, so the
        // report is built from the session and result file alone.
        ParseResult parse = session.GameLogPath() == null
            ? ParseResult.Empty
            : LogParser.ParseFile(session.GameLogPath());
        ResultContext context = new ResultContext();
        context.PlayerName = payload.Settings.Name;
        context.Side = payload.Settings.Side;
        context.Participants = BuildParticipantMap(payload);

        // Any of the three observer flags suppresses both the result-file read and, further down,
        // the queueing of a failed submit.
        bool observer = isObserver || payload.Settings.IsSpectator || payload.Settings.IsObserver;
        byte[] resultBytes = observer
            ? null
            : await ResultFiles.ReadFileAsync(install, payload.Settings.GameID, log, token).ConfigureAwait(false);
        MatchReport report = context.BuildReport(session, parse, resultBytes);
        ReportSpawnStatus(ClientState.ResultParsed, Messages.PR() + report.Outcome + Messages.aO() + report.ShellInference);

        ExceptionDispatchInfo failure = null;
        ReconcileStatus posted = null;
        bool queued = false;
        // A ticket from the caller avoids the identity call. That call sits outside the try, so
        // its failure propagates before any upload or cleanup runs.
        UserSession? user = ticket ?? await api.GetIdentityAsync(token).ConfigureAwait(false);
        try
        {
            if (user.HasValue)
            {
                UserSession account = user.GetValueOrDefault();
                // With an identity, the submit carries the user and session ids. Without one, the
                // anonymous overload is used.
                posted = await api.SubmitResultAsync(spawnId, report, account.UserId, account.SessionId, token).ConfigureAwait(false);
            }
            else
            {
                posted = await api.SubmitResultAsync(spawnId, report, token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Three outcomes follow. AlreadyClosed is logged and treated as done, so posted stays
            // null and ResultPosted is reported with its fallback detail. A transient failure with
            // a queued entry reports ResultQueued with the entry's deadline. Anything else,
            // including a transient failure whose enqueue returned null, is held and rethrown
            // after cleanup.
            FailureKind kind = RetryPolicy.ClassifyFailure(ex);
            PendingResultEntry entry;
            if (kind == FailureKind.AlreadyClosed)
            {
                log.WriteInfo(Messages.CU() + spawnId + Messages.Pr());
            }
            else if (kind == FailureKind.Transient && !observer && pendingResults != null
                && (entry = TryEnqueuePendingResult(spawnId, user, report, session.EndedAt(), ex)) != null)
            {
                queued = true;
                ReportSpawnStatus(
                    ClientState.ResultQueued,
                    Messages.PS() + ex.GetType().Name + Messages.Ps() + entry.Deadline.ToString(Messages.EZ()),
                    entry.Deadline);
            }
            else
            {
                // Capturing the exception, rather than throwing, lets the log, replay,
                // housekeeping and bundle steps below still run. Throw later preserves the
                // original stack trace.
                failure = ExceptionDispatchInfo.Capture(ex);
                log.WriteWarning(Messages.CU() + spawnId + Messages.PT() + ex.GetType().Name + Messages.Pt());
            }
        }

        if (session.GameLogPath() != null)
        {
            await RunLoggedAsync(() => UploadLogTailAsync(spawnId, session.GameLogPath(), token), Messages.PU()).ConfigureAwait(false);
        }

        // A null KeepReplay counts as keeping replays; only an explicit false skips all three
        // replay uploads.
        bool keepReplay = payload.KeepReplay != false;
        if (!keepReplay)
        {
            log.WriteInfo(Messages.CU() + spawnId + Messages.Pu());
        }
        else
        {
            // The three replay formats are uploaded one after another, each wrapped separately so
            // a failed or skipped one does not block the others. Their boolean results are not
            // read here.
            await RunLoggedAsync(() => UploadReplayAsync(spawnId, payload.Settings.GameID, token), Messages.PV()).ConfigureAwait(false);
            await RunLoggedAsync(() => UploadIcpkReplayAsync(spawnId, payload.Settings.GameID, token), Messages.Pv()).ConfigureAwait(false);
            await RunLoggedAsync(() => UploadIcw1ReplayAsync(spawnId, payload.Settings.GameID, token), Messages.PW()).ConfigureAwait(false);
        }

        if (housekeeping != null)
        {
            await RunLoggedAsync(() => housekeeping.ProcessGameAsync(payload.Settings.GameID, token), Messages.Pw()).ConfigureAwait(false);
        }

        // The support bundle is collected after every other step, with the session's start time,
        // whether or not the submit succeeded.
        await RunLoggedAsync(
            () => new SupportBundleCollector(api, install, log, collectDiagnostics, null).CollectAsync(spawnId, session.StartedAt(), token),
            Messages.PX()).ConfigureAwait(false);

        // Rethrowing here happens only after all cleanup has run. A queued result returns with
        // posted null and the queued flag set, and skips the ResultPosted status.
        failure?.Throw();
        if (queued)
        {
            return new SpawnRunResult(spawnId, report, parse, session, layout, null, true);
        }

        ReportSpawnStatus(
            ClientState.ResultPosted,
            posted == null ? Messages.PY() : Messages.Px() + posted.Reconciliation);
        return new SpawnRunResult(spawnId, report, parse, session, layout, posted, false);
    }

    /// <summary>
    ///     Checks the install before a launch against the last sync of the launcher's payload,
    ///     re-syncing missing files from the payload, then restores the game's spawn copy from its
    ///     archive. An install that still fails aborts the match.
    /// </summary>
    private async Task CheckInstallAsync(CancellationToken token)
    {
        // The checker gets the last sync time lazily and, when root sync exists, a callback that
        // re-applies the files the install currently reports missing.
        IntegrityReport report = await new IntegrityChecker(
                install,
                () => gameRootSync?.LastSync,
                gameRootSync == null ? null : ct => gameRootSync.ApplyAsync(install.GetMissingFiles(), ct))
            .CheckAsync(token).ConfigureAwait(false);
        // Either check failing aborts the match. The message joins the missing file names with the
        // checker's error paths; Union drops a path named by both.
        if (!install.TryValidateFiles(out IReadOnlyList<string> missing) || report.HasIssues())
        {
            throw new SessionAbortException(
                $"{report.Summary ?? Messages.Jl()} ({string.Join(", ", missing.Union(report.FileErrors().Select(file => file.GetRelativePath())))})",
                AbortReason.IntegrityFailed);
        }
    }

    private PendingResultEntry TryEnqueuePendingResult(
        System.Guid spawnId,
        UserSession? user,
        MatchReport report,
        DateTimeOffset savedAt,
        Exception failure)
    {
        // Queueing needs a user id, so an anonymous submit cannot be queued. It returns null,
        // which makes the caller rethrow the original submit failure.
        if (!user.HasValue)
        {
            log.WriteWarning(Messages.CU() + spawnId + Messages.Cu());
            return null;
        }

        UserSession account = user.GetValueOrDefault();
        try
        {
            // The retry time comes from the failure itself, and the session end time is stored as
            // the save time. Any exception while enqueueing is logged and turned into null, so the
            // caller treats the result as not queued.
            return pendingResults.Enqueue(
                spawnId,
                account.UserId,
                report,
                savedAt,
                RetryPolicy.GetRetryAfter(failure),
                account.SessionId);
        }
        catch (Exception ex)
        {
            log.WriteWarning(Messages.CU() + spawnId + Messages.CV() + ex.GetType().Name + Messages.aO() + ex.Message + Messages.R());
            return null;
        }
    }

    private System.Threading.Tasks.Task<string> DownloadMapAsync(
        SpawnPayload payload,
        Action<ClientState, string> onStatus,
        System.Threading.CancellationToken token)
    {
        // Every progress detail from the downloader is reported as MapDownloadStarted; the caller
        // reports MapDownloadFinished itself after composing.
        return new MapDownloader(install, hashCache)
            .DownloadMapAsync(payload, detail => onStatus(ClientState.MapDownloadStarted, detail), token);
    }

    private async System.Threading.Tasks.Task RunHeartbeatAsync(
        System.Guid spawnId,
        DateTimeOffset startedAt,
        System.Threading.CancellationToken token)
    {
        using (System.Threading.PeriodicTimer timer = new System.Threading.PeriodicTimer(ElapsedPushInterval))
        {
            try
            {
                // Cancellation ends the loop through the caught OperationCanceledException. Each
                // heartbeat is wrapped so one failed call does not stop later ticks.
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    // For example, the first tick at about 30 s sends 30 and the next sends 60;
                    // the cast truncates fractional seconds.
                    int elapsedSeconds = (int)(DateTimeOffset.UtcNow - startedAt).TotalSeconds;
                    await RunLoggedAsync(
                        () => api.HeartbeatAsync(spawnId, elapsedSeconds, null, token),
                        Messages.Py()).ConfigureAwait(false);
                }
            }
            catch (System.OperationCanceledException)
            {
            }
        }
    }

    private static System.TimeSpan GetLivePushInterval(SpawnPayload payload)
    {
        int intervalMs = payload.LivePushIntervalMs;
        // Zero or negative means the payload gave no interval; otherwise the value is clamped to
        // 250 to 10000 ms. For example, 100 becomes 250 ms, 5000 stays 5 s and 20000 becomes 10 s.
        if (intervalMs <= 0)
        {
            return DefaultLivePushInterval;
        }

        return System.TimeSpan.FromMilliseconds(Math.Clamp(intervalMs, 250, 10000));
    }

    private async System.Threading.Tasks.Task StreamReplayFileAsync(System.Guid spawnId, int gameId, System.TimeSpan interval, System.Threading.CancellationToken token, string suffix = "icx")
    {
        // The path matches the replay directory and file name pattern the upload methods use, with
        // the suffix as the extension.
        string path = System.IO.Path.Combine(install.InstallPath(), Messages.eD(), Messages.ed() + gameId.ToString(System.Globalization.CultureInfo.InvariantCulture) + Messages.at() + suffix);
        long offset = 0L;
        // One 256 KiB buffer is reused for every tick, so at most 256 KiB is sent per interval and
        // a faster-growing file catches up over later ticks.
        byte[] buffer = new byte[262144];
        using (System.Threading.PeriodicTimer timer = new System.Threading.PeriodicTimer(interval))
        {
            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    // The game may not have created the file yet, so a missing file just waits for
                    // the next tick.
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    // The file is reopened each tick with ReadWrite sharing so the game can keep
                    // writing to it while it is read.
                    await using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, buffer.Length, useAsync: true))
                    {
                        if (stream.Length > offset)
                        {
                            stream.Seek(offset, SeekOrigin.Begin);
                            int read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                            if (read > 0)
                            {
                                // The offset moves only to the position the server returns. For
                                // example, 600 KiB on disk from offset 0 sends 256 KiB, and a
                                // reply of 262144 makes the next tick start there. Without a
                                // returned value, the same chunk is sent again next tick.
                                long? next = await api.UploadChunkAsync(spawnId, offset, buffer.AsMemory(0, read), token, suffix).ConfigureAwait(false);
                                if (next.HasValue)
                                {
                                    offset = next.Value;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure ends streaming for the rest of the match with one warning; the
                // game itself keeps running.
                log.WriteWarning(Messages.CU() + spawnId + Messages.PZ() + ex.Message);
            }
        }
    }

    private async System.Threading.Tasks.Task UploadLogTailAsync(System.Guid spawnId, string path, System.Threading.CancellationToken token)
    {
        byte[] bytes;
        await using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Logs up to 6 MiB (6291456 bytes) are sent whole; larger ones are cut to their last 6
            // MiB.
            if (stream.Length <= 6291456L)
            {
                bytes = new byte[stream.Length];
                await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            }
            else
            {
                stream.Seek(-6291456L, SeekOrigin.End);
                byte[] tail = new byte[6291456];
                await stream.ReadExactlyAsync(tail, token).ConfigureAwait(false);
                // The header names the file and its full length ahead of the tail. For example, a
                // 10 MiB log sends a header carrying 10485760, then its final 6 MiB.
                byte[] header = Encoding.ASCII.GetBytes(
                    Messages.ph() + Path.GetFileName(path) + Messages.bK() + Messages.pI()
                    + stream.Length + Messages.pi() + System.Environment.NewLine);
                bytes = new byte[header.Length + tail.Length];
                header.CopyTo(bytes, 0);
                tail.CopyTo(bytes, header.Length);
            }
        }

        await api.UploadFileAsync(spawnId, Messages.pJ(), Path.GetFileName(path), bytes, token).ConfigureAwait(false);
    }

    private async System.Threading.Tasks.Task UploadReplayAsync(System.Guid spawnId, int gameId, System.Threading.CancellationToken token)
    {
        string path = Path.Combine(install.InstallPath(), Messages.eD(), Messages.ed() + gameId.ToString(CultureInfo.InvariantCulture) + Messages.pn());
        if (!File.Exists(path))
        {
            log.WriteInfo(Messages.CU() + spawnId + Messages.pO() + path + Messages.po());
            return;
        }

        byte[] bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        ReplayInfo info;
        try
        {
            // A replay that cannot be parsed is logged and skipped rather than uploaded.
            info = ReplayParser.Parse(bytes);
        }
        catch (Exception ex)
        {
            log.WriteWarning(Messages.CU() + spawnId + Messages.pP() + path + Messages.pp() + ex.Message);
            return;
        }

        // A replay whose parsed data length is zero or negative is not uploaded.
        if (info.DataLength() <= 0L)
        {
            log.WriteWarning(Messages.CU() + spawnId + Messages.pQ());
            return;
        }

        ArtifactInfo artifact = await api.UploadFileAsync(spawnId, Messages.pq(), Path.GetFileName(path), bytes, token).ConfigureAwait(false);
        // An upload counts as stored only when the server returns a non-empty artifact id; a
        // missing id only adds a warning.
        bool stored = artifact?.ArtifactId is Guid artifactId && artifactId != Guid.Empty;
        log.WriteInfo(Messages.CU() + spawnId + Messages.pR() + info.Version() + Messages.cL() + info.DataLength() + Messages.pr()
            + Messages.pS() + info.PlayerCount() + Messages.ps() + bytes.Length + Messages.pN() + artifact?.ArtifactId);
        if (!stored)
        {
            log.WriteWarning(Messages.CU() + spawnId + Messages.pT() + Messages.pt());
        }
    }

    private async System.Threading.Tasks.Task<bool> UploadIcw1ReplayAsync(System.Guid spawnId, int gameId, System.Threading.CancellationToken token)
    {
        string path = Path.Combine(install.InstallPath(), Messages.eD(), Messages.ed() + gameId.ToString(CultureInfo.InvariantCulture) + Messages.pU());
        if (!File.Exists(path))
        {
            log.WriteInfo(Messages.CU() + spawnId + Messages.pu() + path + Messages.pV() + Messages.pv());
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            log.WriteWarning(Messages.CU() + spawnId + Messages.pW() + ex.Message);
            return false;
        }

        // The file must be at least six bytes and start with the ASCII marker ICW1; anything else
        // is logged as informational and skipped.
        if (bytes.Length < 6 || bytes[0] != (byte)'I' || bytes[1] != (byte)'C' || bytes[2] != (byte)'W' || bytes[3] != (byte)'1')
        {
            log.WriteInfo(Messages.CU() + spawnId + Messages.pw() + bytes.Length + Messages.pX() + Messages.px());
            return false;
        }

        ArtifactInfo artifact = await api.UploadFileAsync(spawnId, Messages.pY(), Path.GetFileName(path), bytes, token).ConfigureAwait(false);
        log.WriteInfo(Messages.CU() + spawnId + Messages.py() + bytes.Length + Messages.pN() + artifact?.ArtifactId);
        return artifact?.ArtifactId is Guid artifactId && artifactId != Guid.Empty;
    }

    private async System.Threading.Tasks.Task<bool> UploadIcpkReplayAsync(System.Guid spawnId, int gameId, System.Threading.CancellationToken token)
    {
        string path = Path.Combine(install.InstallPath(), Messages.eD(), Messages.ed() + gameId.ToString(CultureInfo.InvariantCulture) + Messages.pj());
        if (!File.Exists(path))
        {
            log.WriteInfo(Messages.CU() + spawnId + Messages.pK() + path + Messages.pk());
            // A missing packed replay returns true, unlike the missing-file case of the ICW1
            // upload, which returns false.
            return true;
        }

        byte[] bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        // The file must reach the packed header length and begin with the archive's magic bytes
        // before it is uploaded.
        if (bytes.Length < ReplayArchive.PackedHeaderLength || !bytes.AsSpan(0, ReplayArchive.PackedMagic.Length).SequenceEqual(ReplayArchive.PackedMagic))
        {
            log.WriteWarning(Messages.CU() + spawnId + Messages.pL() + path + Messages.pl());
            return false;
        }

        ArtifactInfo artifact = await api.UploadFileAsync(spawnId, Messages.pM(), Path.GetFileName(path), bytes, token).ConfigureAwait(false);
        log.WriteInfo(Messages.CU() + spawnId + Messages.pm() + bytes.Length + Messages.pN() + artifact?.ArtifactId);
        return artifact?.ArtifactId is Guid artifactId && artifactId != Guid.Empty;
    }

    /// <summary>
    ///     Maps each named participant of the spawn, the local one included, to its
    ///     participant id.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyDictionary<string, System.Guid> BuildParticipantMap(
        SpawnPayload payload)
    {
        // Names are matched case-insensitively, so two participants whose names differ only in
        // case share one entry, and the later one wins.
        global::System.Collections.Generic.Dictionary<string, System.Guid> participants =
            new global::System.Collections.Generic.Dictionary<string, System.Guid>(
                StringComparer.OrdinalIgnoreCase);
        // Participants with an empty id or an empty name are skipped, since neither can be used as
        // a key.
        foreach (SpawnParticipant participant in payload.Others.Concat(payload.AiPlayers))
        {
            if (participant.ParticipantId != global::System.Guid.Empty && !string.IsNullOrEmpty(participant.Name))
            {
                participants[participant.Name] = participant.ParticipantId;
            }
        }

        // The local player is written last, so its id replaces any other participant listed under
        // the same name.
        if (payload.Settings.ParticipantId != global::System.Guid.Empty
            && !string.IsNullOrEmpty(payload.Settings.Name))
        {
            participants[payload.Settings.Name] = payload.Settings.ParticipantId;
        }

        return participants;
    }

    /// <summary>
    ///     Publishes an abort, while isolating each terminal write from a failure of
    ///     the others.
    /// </summary>
    private async System.Threading.Tasks.Task NotifyAbortAsync(
        System.Guid spawnId,
        AbortReason reason,
        string detail,
        System.Action<ClientState, string> notify,
        System.Threading.CancellationToken token)
    {
        // Reasons not listed here fall back to a generic text.
        string reasonText = reason switch
        {
            AbortReason.MapMissing => Messages.PK(),
            AbortReason.MapHashMismatch => Messages.Pk(),
            AbortReason.LaunchFailed => Messages.PL(),
            AbortReason.IntegrityFailed => Messages.Pl(),
            AbortReason.OpponentNeverSpawned => Messages.PM(),
            AbortReason.TunnelUnreachable => Messages.Pm(),
            _ => Messages.PN(),
        };
        // The status goes to the log and progress first, so the abort is shown locally even if
        // both server calls below fail.
        notify(ClientState.Aborted, reasonText + Messages.aO() + detail);

        await RunLoggedAsync(() => api.ReportAbortAsync(spawnId, reasonText, detail, token), Messages.Pn()).ConfigureAwait(false);
        // The bundle is collected with no start time, because an aborted match may never have
        // launched the game.
        await RunLoggedAsync(
            () => new SupportBundleCollector(api, install, log, collectDiagnostics, null).CollectAsync(spawnId, null, token),
            Messages.PO()).ConfigureAwait(false);
    }

    /// <summary>
    ///     Runs one cleanup step independently so its failure cannot skip the steps
    ///     after it.
    /// </summary>
    private async System.Threading.Tasks.Task RunLoggedAsync(
        global::System.Func<global::System.Threading.Tasks.Task> action,
        string label)
    {
        try
        {
            // Cancellation is swallowed silently, so a cancelled token lets the caller carry on to
            // its next step; other failures are logged as a warning under the given label.
            await action().ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            // The surrounding match operation has ended; unrelated cleanup must finish.
        }
        catch (Exception exception)
        {
            log.WriteWarning(label + Messages.pH() + exception.Message);
        }
    }
}
