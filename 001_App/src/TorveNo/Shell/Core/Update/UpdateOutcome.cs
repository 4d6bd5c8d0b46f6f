namespace TorveNo.Shell.Core.Update;

/// <summary>
/// UpToDate is value 0 and is the default for an unset outcome; Failed lets startup continue
/// instead of blocking.
/// </summary>
public enum UpdateOutcome
{
    UpToDate,
    Staged,
    UpdateRequired,
    /// <summary>A network/metadata phase messed up. Treated as skip-and-proceed (a transient network error never traps a useful client).</summary>
    Failed,
}
