using App.Configuration;
using App.Windowing;

namespace App.Matches;

/// <summary>
/// Syncs the launcher's payload (the files it ships for the game, kept in the launcher folder
/// inside the install) into the game install, one file at a time through a temp sibling.
/// </summary>
public sealed class FileSystemAccess
{
    private readonly GameInstall install;
    private readonly ILogSink log;
    private readonly string payloadRoot;
    private readonly Func<bool> gameIsRunning;
    private readonly IProgress<string>? progress;

    /// <param name="api">Passed by the shell with the client version and the report uploader; the sync itself uses none of them.</param>
    /// <param name="payloadRoot">Where the payload lives; null means the launcher folder of the install.</param>
    /// <param name="gameIsRunning">Defaults to the real process check.</param>
    /// <param name="progress">Told each relative path as it is applied.</param>
    public FileSystemAccess(GameInstall install, ILogSink log, ShellApiClient? api, string? clientVersion,
        string? payloadRoot = null, Func<bool>? gameIsRunning = null, IProgress<string>? progress = null, PendingReportUploader? reports = null)
    {
        this.install = install ?? throw new ArgumentNullException(nameof(install));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.payloadRoot = Path.GetFullPath(payloadRoot ?? Path.Combine(install.InstallPath(), Localization.Messages.JF()));
        this.gameIsRunning = gameIsRunning ?? ProcessDetector.IsAnyRunning;
        this.progress = progress;
    }

    public string PayloadRoot() => payloadRoot;

    /// <summary>What the latest sync left failed; null before the first one.</summary>
    public ReplayRecord? LastSync { get; private set; }

    /// <summary>
    /// Copies each payload file named by its relative path over the installed one. A path the
    /// payload does not hold is skipped; a path outside the install, or a file that cannot be
    /// written, is a failure with its reason ("game_running", "in_use", "access_denied" or
    /// "copy_failed", then detail).
    /// </summary>
    public async Task<ReplayRecord> ApplyAsync(IEnumerable<string> relativePaths, CancellationToken ct)
    {
        var failures = new List<InstalledFile>();
        // A running game holds its files, so nothing is written and every path reports it.
        bool running = gameIsRunning();
        foreach (string relative in relativePaths)
        {
            ct.ThrowIfCancellationRequested();
            if (!PackageSource.IsSafeRelativePath(relative))
            {
                failures.Add(new InstalledFile(relative, Localization.Messages.kG() + ": unsafe path"));
                continue;
            }

            string local = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            string source = Path.Combine(payloadRoot, local);
            if (!File.Exists(source))
            {
                continue;
            }

            if (running)
            {
                failures.Add(new InstalledFile(relative, Localization.Messages.le()));
                continue;
            }

            string target = Path.Combine(install.InstallPath(), local);
            string temp = target + ".sync";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (FileStream from = File.OpenRead(source))
                await using (FileStream to = File.Create(temp))
                {
                    await from.CopyToAsync(to, ct).ConfigureAwait(false);
                }

                File.Move(temp, target, overwrite: true);
                progress?.Report(relative);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                string reason = ex is UnauthorizedAccessException ? Localization.Messages.kH() : Localization.Messages.kh();
                log.WriteWarning("payload sync: " + relative + ": " + reason + ": " + ex.Message);
                failures.Add(new InstalledFile(relative, reason + ": " + ex.Message));
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }

        return LastSync = new ReplayRecord(failures);
    }
}
