using System.ComponentModel;
using System.Diagnostics;
using App.Configuration;
using App.Matches;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Rules;

namespace App.Windowing;

/// <summary>
/// Starts the game in its folder and waits for it to exit. On Windows the launch spec's executable
/// (the injector) starts the target with the injected libraries; elsewhere the install's game
/// executable is started with the spec's arguments.
/// </summary>
public sealed class GameLauncher
{
    /// <summary>The log the game writes in its folder when started with -LOG.</summary>
    public const string GameLogFileName = "debug.log";

    private readonly GameInstall _install;
    private readonly ILogSink _log;
    private readonly Action? _onExited;

    public GameLauncher(GameInstall install, ILogSink log, Action? onExited = null)
    {
        _install = install;
        _log = log;
        _onExited = onExited;
    }

    /// <summary>
    /// Runs the game to its end; a game that cannot be started aborts the session with
    /// <see cref="AbortReason.LaunchFailed"/>. Cancelling kills the game, and the callback given at
    /// construction runs whenever the game has exited; <paramref name="started"/> is told the start
    /// time as soon as the game runs.
    /// </summary>
    public async Task<RemoteSession> LaunchAsync(LaunchSpec spec, CancellationToken ct = default, Action<DateTimeOffset>? started = null)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(
                Path.Combine(_install.InstallPath(), spec.Executable),
                string.Join(' ', spec.Injects.Select(inject => "-i=" + inject).Prepend($"\"{spec.Target}\"").Append(spec.Args)))
            : new ProcessStartInfo(_install.ExecutablePath(), spec.Args);
        start.WorkingDirectory = _install.InstallPath();
        start.UseShellExecute = false;

        var startedAt = DateTimeOffset.UtcNow;
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException(start.FileName);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            throw new SessionAbortException($"The game could not be started ({start.FileName}): {ex.Message}", AbortReason.LaunchFailed);
        }

        using (process)
        {
            _log.WriteInfo($"Game started: {start.FileName} {start.Arguments} (process {process.Id})");
            started?.Invoke(startedAt);
            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }
            finally
            {
                _onExited?.Invoke();
            }

            var logPath = Path.Combine(_install.InstallPath(), GameLogFileName);
            _log.WriteInfo($"Game exited with code {process.ExitCode}.");
            return new RemoteSession(process.ExitCode, File.Exists(logPath) ? logPath : null, startedAt, DateTimeOffset.UtcNow);
        }
    }
}
