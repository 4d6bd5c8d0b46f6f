namespace App.Windowing;

/// <summary>
/// One run of the game: its exit code, the log it wrote (null when it wrote none), and when it
/// started and ended.
/// </summary>
public sealed class RemoteSession(int exitCode, string? gameLogPath, DateTimeOffset startedAt, DateTimeOffset endedAt)
{
    public int ExitCode() => exitCode;

    public string? GameLogPath() => gameLogPath;

    public DateTimeOffset StartedAt() => startedAt;

    public DateTimeOffset EndedAt() => endedAt;
}
