namespace TorveNo.Shell.Core.Rules;

/// <summary>
/// Reasons the shell can give the server when refusing a match. These go to
/// <c>/api/session/{match}/abort</c> so the UI can show the player *why* their match was
/// cancelled.
/// </summary>
public enum AbortReason
{
    /// <summary>Local CnCNet download folder doesn't have the required map file. Shell prompts the user to GET_MAPS.</summary>
    MapMissing,
    /// <summary>The local file exists but its SHA1 doesn't match the expected map hash. We do NOT try to use it; user must re-download.</summary>
    MapHashMismatch,
    /// <summary>Executor failed to launch gamemd-spawn for any reason (missing RA2 exe, path typo etc).</summary>
    LaunchFailed,
    /// <summary>The shell refused to launch because the integrity check failed for <c>gamemd-spawn.exe</c>. The bundle MUST match the server manifest before we load it.</summary>
    IntegrityFailed,
    /// <summary>The opponent never produced a spawn — their side timed out at SPAWN_TIMEOUT_SEC.</summary>
    OpponentNeverSpawned,
    /// <summary>P2P tunnel to the opponent's IP:port couldn't be established (NAT/firewall). Session is unplayable.</summary>
    TunnelUnreachable,
    /// <summary>User or supervision explicitly canceled an otherwise valid match before the game produced play evidence.</summary>
    UserCancelled,
}
