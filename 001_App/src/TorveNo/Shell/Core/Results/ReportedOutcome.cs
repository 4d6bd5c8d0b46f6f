namespace TorveNo.Shell.Core.Results;

/// <summary>
/// Only Win, Loss and Draw describe a decided game; Desync, Quit, Crash and NeverStarted are
/// described as excluded from score or giving no result credit. OpponentDisconnected and
/// IDisconnected both require prior evidence of play, which separates them from NeverStarted.
/// </summary>
public enum ReportedOutcome
{
    /// <summary>Local observer saw a decisive win or the opponent resigned.</summary>
    Win,
    /// <summary>Local observer was eliminated or resigned.</summary>
    Loss,
    /// <summary>Match ended as a timed tie-break / mutual agreement.</summary>
    Draw,
    /// <summary>Observation lost sync with the expected state (checksum mismatch etc). Excluded from score.</summary>
    Desync,
    /// <summary>Opponent's game process disappeared mid-match after evidence of play.</summary>
    OpponentDisconnected,
    /// <summary>Local game process disappeared mid-match after evidence of play (honor-system disconnect cross-check).</summary>
    IDisconnected,
    /// <summary>Player closed game via desktop tray. Shell kills gamemd-spawn.exe and posts quit; no win/loss assigned.</summary>
    Quit,
    /// <summary>Game process crashed mid-match (process gone but no prior "I disconnected" post) or client
    /// hit an unhandled exception. No result credit for anyone.</summary>
    Crash,
    /// <summary>A spawned game never produced healthy match evidence before process exit. Process exit alone is not play.</summary>
    NeverStarted,
}
