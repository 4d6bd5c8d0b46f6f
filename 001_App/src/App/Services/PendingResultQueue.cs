/*
 * Keeps match reports that could not yet be delivered in a persistent store and redelivers them
 * from a background loop until each one is sent, rejected or past its deadline. Enqueue saves a
 * new entry and wakes the loop. Start expires overdue entries and launches RunSendLoopAsync, which
 * calls RunRetriesAsync and then sleeps on a semaphore until the earliest next attempt or a wake.
 * Each sweep posts due entries through the injected post delegate. It then either completes an
 * entry, removing it from the store and notifying ResultCallback, or saves a new NextAttemptAt.
 * loopGate keeps sweeps and ExpireOverdue from overlapping, and the clock is injectable.
 */
using App.Configuration;
using App.Matches;
using Localization;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Session;

namespace App.Services;

/// <summary>The crash-safe outbox, attempt scheduling and redelivery loop for match reports.</summary>
public sealed class PendingResultQueue : IDisposable
{
    private readonly PendingResultStore store;
    private readonly Func<Guid, MatchReport, Guid, Guid?, CancellationToken, Task<ReconcileStatus>> post;
    private readonly ILogSink log;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly SemaphoreSlim loopGate = new(1, 1);
    /// <summary>
    /// Counting semaphore that starts at zero; each Wake adds one count, and the loop drains any
    /// extra counts after it wakes.
    /// </summary>
    private readonly SemaphoreSlim wakeSignal = new(0, int.MaxValue);
    private readonly CancellationTokenSource loopCancel = new();
    private readonly object activeLoopGate = new();
    /// <summary>
    /// Set once under activeLoopGate, so that Start launches at most one send loop.
    /// </summary>
    private Task? activeLoopTask;
    /// <summary>
    /// Written by RequestFlush from any thread and consumed by the next sweep, hence volatile.
    /// </summary>
    private volatile bool immediateSweepRequested;
    private Action<SessionStatus>? outcome;
    private SynchronizationContext? outcomeContext;

    public PendingResultQueue(PendingResultStore store,
                              Func<Guid, MatchReport, Guid, Guid?, CancellationToken, Task<ReconcileStatus>> post,
                              ILogSink log,
                              Func<DateTimeOffset>? utcNow = null)
    {
        this.store = store;
        this.post = post;
        this.log = log;
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Receives the durable-outcome notification.</summary>
    public Action<SessionStatus>? ResultCallback { get => outcome; set => outcome = value; }

    /// <summary>
    /// The SynchronizationContext that outcome notifications are delivered on. When set, outcome
    /// notifications are posted to this context so the subscriber always sees a stable thread.
    /// When null, the outcome action is called directly from whatever thread drives the sweep.
    /// </summary>
    public SynchronizationContext? DispatchContext { get => outcomeContext; set => outcomeContext = value; }

    /// <summary>
    /// The deadline counts from savedAt rather than from the queuing time, so a report saved
    /// earlier has less retry window left. Attempts starts at 1, so the first scheduled retry uses
    /// the backoff for attempt 1, and NextAttemptAt is capped at the deadline. HoldUntil is set
    /// only when RetryPolicy.ClampDelay yields a delay for retryAfter.
    /// </summary>
    public PendingResultEntry Enqueue(Guid matchId, Guid account, MatchReport report, DateTimeOffset savedAt, TimeSpan? retryAfter = null, Guid? player = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (account == Guid.Empty) { throw new ArgumentException("A cloud account id is required.", nameof(account)); }
        DateTimeOffset queuedAt = utcNow();
        DateTimeOffset deadline = savedAt + RetryPolicy.RetryWindow;
        var entry = new PendingResultEntry
        {
            MatchId = matchId,
            Account = account,
            Player = player,
            QueuedAt = queuedAt,
            Deadline = deadline,
            Attempts = 1,
            NextAttemptAt = Min(queuedAt + RetryPolicy.ComputeDelay(1, retryAfter), deadline),
            HoldUntil = AfterRetryAfter(queuedAt, retryAfter),
            Report = report,
        };
        // The entry is persisted before Wake, so the sweep that the wake triggers can load it.
        store.Save(entry);
        log.WriteInfo($"{Messages.EY()}{matchId}{Messages.Ey()}{deadline.ToString(Messages.EZ())}");
        Wake();
        return entry;
    }

    public IReadOnlyList<PendingResultEntry> GetAllEntries() => store.LoadAll();

    /// <summary>Unsent local match reports owned by the identity, with optional selected-player filtering.</summary>
    public IReadOnlyList<PendingResultEntry> GetByAccount(Guid? account, Guid? player = null)
    {
        // A null or empty account yields an empty list. player is compared exactly, so a null
        // player matches only entries stored without a player.
        if (account is not { } value || value == Guid.Empty) { return Array.Empty<PendingResultEntry>(); }
        return store.LoadAll().Where(entry => entry.Account == value && entry.Player == player).ToArray();
    }

    /// <summary>
    /// Attempts every due entry once, dropping entries whose deadline has passed. Returns the
    /// earliest NextAttemptAt among entries still waiting (null if none is waiting) so the send
    /// loop can sleep until the next attempt is due.
    /// </summary>
    public async Task<DateTimeOffset?> RunRetriesAsync(CancellationToken ct = default)
    {
        await loopGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The flag is read and cleared at the start of the sweep. A RequestFlush that arrives
            // mid-sweep sets it again and applies to the next sweep.
            bool force = immediateSweepRequested;
            immediateSweepRequested = false;
            DateTimeOffset? nextAttempt = null;
            foreach (PendingResultEntry entry in store.LoadAll())
            {
                // The clock is read per entry because earlier posts in the same sweep can take
                // time.
                DateTimeOffset sweepNow = utcNow();
                if (sweepNow >= entry.Deadline)
                {
                    Drop(entry);
                    continue;
                }
                bool held = entry.HoldUntil is { } holdUntil && holdUntil > sweepNow;
                // A flush overrides the backoff but not a retry-after hold. For example,
                // NextAttemptAt is 30s away: with no HoldUntil, a forced sweep attempts the entry;
                // with HoldUntil 10s away, the entry is skipped.
                if (entry.NextAttemptAt > sweepNow && (!force || held))
                {
                    nextAttempt = Earliest(nextAttempt, entry.NextAttemptAt);
                    continue; // not due yet
                }
                // The attempt is counted before posting, so logs and the backoff use the number of
                // this attempt.
                entry.Attempts++;
                try
                {
                    ReconcileStatus? result = await post(entry.MatchId, entry.Report, entry.Account, entry.Player, ct).ConfigureAwait(false);
                    Complete(entry, delivered: true,
                        $"{Messages.Qa()}{entry.Attempts}" + (result is null ? string.Empty : Messages.QB() + result.Reconciliation));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the loop token ends the sweep. A cancellation raised
                    // inside post without that token falls through to the generic handler and is
                    // classified like any other failure.
                    throw;
                }
                catch (TokenMismatchException mismatch)
                {
                    entry.Attempts--; // do not count a session mismatch as a report attempt
                    // The entry waits at least MaxBackoff, or until HoldUntil if that is later,
                    // but never past Deadline.
                    entry.NextAttemptAt = Min(
                        Max(sweepNow + RetryPolicy.MaxBackoff, entry.HoldUntil ?? sweepNow),
                        entry.Deadline);
                    log.WriteInfo($"{Messages.EY()}{entry.MatchId}{Messages.Qb()}{mismatch.Describe}{Messages.R()}");
                    // A failed save is only logged. The wake time returned below still uses the
                    // new in-memory schedule.
                    try { store.Save(entry); }
                    catch (Exception saveEx) when (saveEx is IOException or UnauthorizedAccessException)
                    {
                        log.WriteWarning($"{Messages.EY()}{entry.MatchId}{Messages.QC()}{saveEx.Message}");
                    }
                    nextAttempt = Earliest(nextAttempt, entry.NextAttemptAt);
                }
                catch (Exception failure)
                {
                    switch (RetryPolicy.ClassifyFailure(failure))
                    {
                        case FailureKind.AlreadyClosed:
                            // A report the server already treats as closed counts as delivered and
                            // leaves the queue.
                            Complete(entry, delivered: true, Messages.Qc());
                            continue;
                        case FailureKind.Permanent:
                            log.WriteWarning($"{Messages.EY()}{entry.MatchId}{Messages.QD()}{entry.Attempts}{Messages.q()}{Describe(failure)}{Messages.Qd()}");
                            Complete(entry, delivered: false, Messages.QE());
                            continue;
                        default:
                            TimeSpan? retryAfter = RetryPolicy.GetRetryAfter(failure);
                            // A transient failure backs off by the attempt count and any
                            // retry-after, capped at the deadline. HoldUntil is replaced, and it
                            // becomes null when the failure carries no retry-after.
                            entry.NextAttemptAt = Min(sweepNow + RetryPolicy.ComputeDelay(entry.Attempts, retryAfter), entry.Deadline);
                            entry.HoldUntil = AfterRetryAfter(sweepNow, retryAfter);
                            log.WriteInfo($"{Messages.EY()}{entry.MatchId}{Messages.Qe()}{entry.Attempts}{Messages.QF()}{Describe(failure)}{Messages.Qf()}{entry.NextAttemptAt.ToString(Messages.EZ())}");
                            try { store.Save(entry); }
                            catch (Exception saveEx) when (saveEx is IOException or UnauthorizedAccessException)
                            {
                                log.WriteWarning($"{Messages.EY()}{entry.MatchId}{Messages.QG()}{saveEx.Message}");
                            }
                            nextAttempt = Earliest(nextAttempt, entry.NextAttemptAt);
                            break;
                    }
                }
            }
            // Null when every entry was completed or dropped, which makes the send loop wait until
            // it is woken.
            return nextAttempt;
        }
        finally
        {
            loopGate.Release();
        }
    }

    /// <summary>Drops every entry whose deadline has already passed.</summary>
    public void ExpireOverdue()
    {
        // This is a blocking wait, so a caller stalls while a sweep holds the gate.
        loopGate.Wait();
        try
        {
            DateTimeOffset sweepNow = utcNow();
            foreach (PendingResultEntry entry in store.LoadAll())
            {
                if (sweepNow >= entry.Deadline)
                {
                    Drop(entry);
                }
            }
        }
        finally
        {
            loopGate.Release();
        }
    }

    /// <summary>Wakes the send loop and lets its next sweep attempt entries that are not yet due.</summary>
    public void RequestFlush()
    {
        immediateSweepRequested = true;
        Wake();
    }

    /// <summary>Expires overdue entries once, then starts the background send loop (only once).</summary>
    public void Start()
    {
        // The lock makes Start idempotent and keeps two callers from launching two loops.
        lock (activeLoopGate)
        {
            if (activeLoopTask is not null)
            {
                return;
            }
            try
            {
                // A failure while expiring is logged, and the loop still starts.
                ExpireOverdue();
            }
            catch (Exception ex)
            {
                log.WriteWarning(Messages.Ez() + ex.Message);
            }
            // The token is captured before Task.Run, so the loop observes the cancellation that
            // Dispose triggers.
            CancellationToken token = loopCancel.Token;
            activeLoopTask = Task.Run(() => RunSendLoopAsync(token));
        }
    }

    public void Dispose()
    {
        // Dispose only signals cancellation; the loop ends at its next wait or at a cancellation
        // check.
        try { loopCancel.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs RunRetriesAsync, then waits for the wake signal until the next entry is due,
    /// at most one minute. When no entry is waiting, the loop waits until it is woken.
    /// </summary>
    private async Task RunSendLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            DateTimeOffset? nextAttempt;
            try
            {
                nextAttempt = await RunRetriesAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                log.WriteWarning(Messages.QA() + ex.Message);
                // After an unexpected sweep failure, the loop tries again in one minute.
                nextAttempt = utcNow() + TimeSpan.FromMinutes(1);
            }

            TimeSpan delay = Timeout.InfiniteTimeSpan;
            if (nextAttempt is { } next)
            {
                // The delay is clamped to between zero and one minute. An entry due in 5 minutes
                // gives a 1-minute wait and a fresh sweep. An overdue entry gives zero, so the
                // next sweep runs immediately.
                delay = next - utcNow();
                if (delay < TimeSpan.Zero) { delay = TimeSpan.Zero; }
                if (delay > TimeSpan.FromMinutes(1)) { delay = TimeSpan.FromMinutes(1); }
            }

            try
            {
                await wakeSignal.WaitAsync(delay, ct).ConfigureAwait(false);
                // Leftover counts from several Wake calls are drained, so a burst of wakes causes
                // one extra sweep rather than many.
                while (wakeSignal.CurrentCount > 0 && wakeSignal.Wait(0)) { }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Wake()
    {
        // At int.MaxValue the semaphore throws, and that is ignored because a wake is already
        // pending.
        try { wakeSignal.Release(); }
        catch (SemaphoreFullException) { }
    }

    private void Drop(PendingResultEntry entry)
    {
        log.WriteWarning($"{Messages.EY()}{entry.MatchId}{Messages.eA()}{entry.Attempts}{Messages.ea()}{entry.Deadline.ToString(Messages.EZ())}{Messages.eB()}");
        Complete(entry, delivered: false, Messages.eb());
    }

    private void Complete(PendingResultEntry entry, bool delivered, string message)
    {
        // The entry is removed before the callback runs, so a subscriber that reads the queue no
        // longer sees it.
        store.Remove(entry.MatchId);
        if (delivered)
        {
            log.WriteInfo($"{Messages.EY()}{entry.MatchId}{Messages.aO()}{message}");
        }
        Action<SessionStatus>? callback = ResultCallback;
        if (callback is null) return;
        // The owner is built from the entry's account and player, so subscribers can filter the
        // status with Matches.
        var status = new SessionStatus(
            delivered ? ClientState.ResultSubmitted : ClientState.ResultRejected,
            message,
            entry.MatchId,
            null,
            new UserSession(entry.Account, entry.Player));
        SynchronizationContext? ctx = DispatchContext;
        if (ctx is null)
        {
            Dispatch(callback, status);
            return;
        }
        // Posting to the context happens asynchronously; a failure to post is logged instead of
        // aborting the sweep.
        try { ctx.Post(_ => Dispatch(callback, status), null); }
        catch (Exception ex) { log.WriteWarning($"{Messages.EY()}{entry.MatchId}{Messages.eC()}{ex.Message}"); }
    }

    private void Dispatch(Action<SessionStatus> callback, SessionStatus status)
    {
        // Exceptions from the subscriber are logged so that they cannot break the sweep that
        // completed the entry.
        try { callback(status); }
        catch (Exception ex) { log.WriteWarning(Messages.ec() + ex.Message); }
    }

    /// <summary>Whether a status belongs to the given session; statuses without an owner match every session.</summary>
    public static bool Matches(SessionStatus status, UserSession? session)
    {
        // A status without an owner is treated as relevant to every session, even a null one.
        if (status.Owner is not { } owner)
        {
            return true;
        }
        return session is { } current && current == owner;
    }

    /// <summary>
    /// Yields null when ClampDelay gives no delay, which clears any hold.
    /// </summary>
    private static DateTimeOffset? AfterRetryAfter(DateTimeOffset from, TimeSpan? retryAfter) =>
        RetryPolicy.ClampDelay(retryAfter) is { } delay ? from + delay : null;

    /// <summary>
    /// An API failure is described by its numeric status code and server error text; any other
    /// failure is described by its exception type name.
    /// </summary>
    private static string Describe(Exception error) =>
        error is ApiException api
            ? $"{(int)api.StatusCode}{Messages.bK()}{api.Error?.Error}"
            : error.GetType().Name;

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
    /// <summary>
    /// A null running minimum yields b, so the first waiting entry seeds the earliest time.
    /// </summary>
    private static DateTimeOffset Earliest(DateTimeOffset? a, DateTimeOffset b) => a is { } value && value <= b ? value : b;
}
