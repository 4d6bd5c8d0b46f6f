namespace TorveNo.Shell.Core.Session;

/// <summary>
/// Shell-side lifecycle state, distinct from the server-side <c>ShellSession.state</c> string column.
/// This is what the UI polls and what timing of the shell's step-by-step calls depends on.
/// </summary>
public enum ClientState
{
    /// <summary>
    /// Not in a session. Normal steady state.
    /// </summary>
    Idle = 0,
    /// <summary>
    /// After POST /find_match (found_pending) and/or while map download is running; file checks have not forced MapDownloadFinished yet.
    /// </summary>
    MapDownloadStarted = 1,
    /// <summary>
    /// map is on disk, integrity is passing, ready to register. We do NOT call claim_spawn on the v2 path — the shell's first action now is POST /session/.../spawn (register + bind).
    /// </summary>
    MapDownloadFinished = 2,
    /// <summary>
    /// the PAIR has been confirmed (status=matched). State was reached by polling while MapDownloadFinished. Hole punch is the next concrete external step before spawn.
    /// </summary>
    MatchupFound = 3,
    /// <summary>
    /// Game is running.
    /// </summary>
    GameSpawned = 4,
    /// <summary>
    /// gamemd exited cleanly. Shell now owes us a /result post.
    /// </summary>
    GameFinished = 5,
    /// <summary>
    /// POST /session/{match}/result in flight. No retry until it completes.
    /// </summary>
    ResultUploading = 6,
    /// <summary>
    /// POST returned 2xx. The row is written, hash-bound.
    /// </summary>
    ResultPosted = 7,
    /// <summary>
    /// Terminal: pre-launch abort (map missing, integrity fail, launch fail, no spawn within timeout). No result row.
    /// </summary>
    Aborted = 8,
    /// <summary>
    /// Terminal: result-level Aborted (observation-failed `ABORTED` or an explicit abort row). The match existed, play may have
    /// happened, but no compensating result was written.
    /// </summary>
    ResultMissing = 9,
    /// <summary>
    /// Terminal: POST /result returned already_closed — server closed the match before the shell's result landed.
    /// No retry possible; tray/UI should show a soft 'abandoned' informer.
    /// </summary>
    ResultAbandoned = 10,
    /// <summary>
    /// A queued result was delivered by the pending results queue.
    /// </summary>
    ResultSubmitted = 11,
    /// <summary>
    /// A queued result was refused by the server or its retry window ran out.
    /// </summary>
    ResultRejected = 12,
    /// <summary>
    /// The game's log and results file were read into a match report.
    /// </summary>
    ResultParsed = 13,
    /// <summary>
    /// The result post failed transiently and the report was queued for retry.
    /// </summary>
    ResultQueued = 14,
}
