namespace App.Windowing;

/// <summary>
/// One run of the game: its exit code, the log it wrote (null when it wrote none), and when it
/// started and ended.
/// </summary>
public sealed class RemoteSession
{
    private readonly int exitCode;
    private readonly string? gameLogPath;
    private readonly DateTimeOffset startedAt;
    private readonly DateTimeOffset endedAt;

    public RemoteSession(int exitCode, string? gameLogPath, DateTimeOffset startedAt, DateTimeOffset endedAt)
    {
        this.exitCode = exitCode;
        this.gameLogPath = gameLogPath;
        this.startedAt = startedAt;
        this.endedAt = endedAt;
    }

    public int ExitCode() => exitCode;

    public string? GameLogPath() => gameLogPath;

    public DateTimeOffset StartedAt() => startedAt;

    public DateTimeOffset EndedAt() => endedAt;
}
