using App.Matches;

namespace App.Windowing;

/// <summary>
/// The on-disk layout of a game install. Every path the platform reads or
/// writes is resolved here, so relative paths live in exactly one place.
/// </summary>
public sealed class GameInstall
{
    private readonly string installPath;

    public GameInstall(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException(Localization.Messages.iz(), Localization.Messages.JA());
        }

        // Relative paths resolve against the current directory at construction, so later changes
        // to it do not move the install.
        installPath = Path.GetFullPath(path);
    }

    /// <summary>The resolved install root directory.</summary>
    public string InstallPath() => installPath;

    public string DataPath() => Path.Combine(InstallPath(), Localization.Messages.Ja());

    public string ArchivePath() => Path.Combine(InstallPath(), Localization.Messages.V());

    public string LocalCopyPath() => Path.Combine(InstallPath(), Localization.Messages.JB());

    public string SettingsPath() => Path.Combine(InstallPath(), Localization.Messages.Jb());

    public string ConfigPath() => Path.Combine(InstallPath(), Localization.Messages.JC());

    /// <summary>
    /// The game client executable: the first candidate name that exists in
    /// the install. Returns the primary candidate when none exists.
    /// </summary>
    public string ExecutablePath()
    {
        // Order matters: the first candidate that exists wins, so an install holding both names
        // always uses the earlier one.
        foreach (string fileName in CandidateFiles)
        {
            string candidate = Path.Combine(InstallPath(), fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Falling back to a path that does not exist keeps this non-null, and lets the core-file
        // check report the primary name as missing.
        return Path.Combine(InstallPath(), CandidateFiles[0]);
    }

    /// <summary>File name of <see cref="ExecutablePath"/>.</summary>
    public string ExecutableName() => Path.GetFileName(ExecutablePath());

    public string LanguagePath() => Path.Combine(InstallPath(), Localization.Messages.Jc());

    public string VersionPath() => Path.Combine(InstallPath(), Localization.Messages.v());

    public string ReadmePath() => Path.Combine(InstallPath(), Localization.Messages.W());

    public string ManifestPath() => Path.Combine(InstallPath(), Localization.Messages.X());

    public string NestedManifestPath() => Path.Combine(InstallPath(), Localization.Messages.JD(), Localization.Messages.X());

    public string LaunchPlanPath() => Path.Combine(InstallPath(), Localization.Messages.x());

    public string UninstallerPath() => Path.Combine(InstallPath(), Localization.Messages.Y());

    public string ClientPath() => Path.Combine(InstallPath(), Localization.Messages.Jd());

    public string ContentIndexPath() => Path.Combine(InstallPath(), Localization.Messages.JD(), Localization.Messages.JE());

    public string ContentStatePath() => Path.Combine(InstallPath(), Localization.Messages.JD(), Localization.Messages.Je());

    public string CachePath() => Path.Combine(
        InstallPath(),
        Localization.Messages.JF(),
        Localization.Messages.Jf(),
        Localization.Messages.JG(),
        Localization.Messages.Jg());

    public string MapsPath() => Path.Combine(InstallPath(), Localization.Messages.JH());

    public string CacheMetaPath() => Path.Combine(
        InstallPath(),
        Localization.Messages.JF(),
        Localization.Messages.Jf(),
        Localization.Messages.Jh());

    /// <summary>True when any of the known markers of a prior install exists.</summary>
    public bool HasPriorInstall()
    {
        // A prior install counts if the marker exists as either a file or a directory, or if the
        // nested directory exists.
        string root = Path.Combine(
            InstallPath(),
            Localization.Messages.JF());
        string marker = Path.Combine(root, Localization.Messages.JI());
        return Directory.Exists(marker)
            || File.Exists(marker)
            || Directory.Exists(Path.Combine(
                root,
                Localization.Messages.Jf(),
                Localization.Messages.JG(),
                Localization.Messages.Ji()));
    }

    /// <summary>
    /// Copies <see cref="ArchivePath"/> to <see cref="LocalCopyPath"/>,
    /// skipping the copy when a copy of the same size is already there.
    /// </summary>
    /// <param name="reason">A failure reason, or null on success.</param>
    public bool TryRestoreArchive(out string reason)
    {
        reason = null;
        if (!File.Exists(ArchivePath()))
        {
            reason = Localization.Messages.JJ() + InstallPath()
                + Localization.Messages.Jj();
            return false;
        }

        // Only length is compared. A target of equal size is kept even if its bytes differ, and
        // any other target is overwritten.
        try
        {
            FileInfo source = new FileInfo(ArchivePath());
            FileInfo target = new FileInfo(LocalCopyPath());
            if (target.Exists && target.Length == source.Length)
            {
                return true;
            }

            File.Copy(ArchivePath(), LocalCopyPath(), true);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException || ex is UnauthorizedAccessException)
        {
            // IO and access errors become a reason string instead of escaping. Other exceptions
            // still propagate to the caller.
            reason = Localization.Messages.JK()
                + Path.GetFileName(LocalCopyPath())
                + Localization.Messages.aO()
                + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Restores the local copy and collects the names of files that are
    /// missing.
    /// </summary>
    /// <param name="missing">The names of the missing files.</param>
    public bool TryValidateFiles(out IReadOnlyList<string> missing)
    {
        List<string> names = new();
        // This may write the local copy, so it is not a read-only check. The failure reason is
        // dropped, and only the archive's file name is recorded.
        if (!TryRestoreArchive(out string reason))
        {
            names.Add(Path.GetFileName(ArchivePath()));
        }

        // Core files are appended after the archive entry, so the archive name always comes first
        // in the list.
        AddMissingCoreFiles(names);
        missing = names;
        // Success means nothing at all was recorded, including a failed restore.
        return names.Count == 0;
    }

    /// <summary>
    /// File names of the install that are missing: the archive and the core
    /// files.
    /// </summary>
    public IReadOnlyList<string> GetMissingFiles()
    {
        List<string> missing = new();
        // Unlike TryValidateFiles, this only checks that the archive exists and never copies it,
        // which keeps Check free of writes.
        if (!File.Exists(ArchivePath()))
        {
            missing.Add(Path.GetFileName(ArchivePath()));
        }

        AddMissingCoreFiles(missing);
        return missing;
    }

    /// <summary>
    /// Missing core files, by short name — the set
    /// <see cref="GetMissingFiles"/> builds on.
    /// </summary>
    private void AddMissingCoreFiles(List<string> missing)
    {
        // ExecutablePath may fall back to a file that does not exist. In that case the primary
        // candidate name is reported here.
        string[] coreFiles =
        {
            DataPath(), SettingsPath(), ExecutablePath(), ConfigPath(), LanguagePath(),
        };
        foreach (string file in coreFiles)
        {
            if (!File.Exists(file))
            {
                missing.Add(Path.GetFileName(file));
            }
        }
    }

    /// <summary>
    /// The install containing the given path: the nearest directory, walking
    /// upwards, that holds the archive file; null when none does.
    /// </summary>
    public static GameInstall Locate(string path)
    {
        // Walks from the given directory up to the filesystem root. A relative path resolves
        // against the current directory, and the nearest match wins over any ancestor.
        for (DirectoryInfo directory = new DirectoryInfo(path);
            directory != null;
            directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, Localization.Messages.V())))
            {
                return new GameInstall(directory.FullName);
            }
        }

        return null;
    }

    /// <summary>
    /// Names the game client executable may have, by preference.
    /// </summary>
    public static readonly IReadOnlyList<string> CandidateFiles
        = new[] { Localization.Messages.j(), Localization.Messages.Jk() };
}

/// <summary>
/// The game install's read-only inventory: missing files and synced files
/// with errors. Never repairs or modifies anything.
/// </summary>
public sealed class IntegrityReport
{
    private readonly IReadOnlyList<string> missingFiles;
    private readonly IReadOnlyList<InstalledFile> fileErrors;

    public IntegrityReport(IReadOnlyList<string> missingFiles, IReadOnlyList<InstalledFile> fileErrors)
    {
        // Null lists become empty ones, so the count checks below never see null.
        this.missingFiles = missingFiles ?? Array.Empty<string>();
        this.fileErrors = fileErrors ?? Array.Empty<InstalledFile>();
    }

    /// <summary>Names of the missing files.</summary>
    public IReadOnlyList<string> MissingFiles() => missingFiles;

    /// <summary>Synced files that are reported with errors.</summary>
    public IReadOnlyList<InstalledFile> FileErrors() => fileErrors;

    /// <summary>True when there is anything to report.</summary>
    public bool HasIssues() => MissingFiles().Count > 0 || FileErrors().Count > 0;

    /// <summary>
    /// The one-line diagnosis, or null when the inventory is clean. Missing
    /// files win over file errors.
    /// </summary>
    public string Summary
    {
        get
        {
            // When both kinds of issue exist, only the missing-files message is returned.
            if (MissingFiles().Count > 0)
            {
                return Localization.Messages.Jl();
            }

            if (FileErrors().Count > 0)
            {
                return Localization.Messages.JL();
            }

            return null;
        }
    }

    /// <summary>
    /// True when no file is missing, there are file errors, and every one of
    /// them has the same state.
    /// </summary>
    public bool AllFailed() => MissingFiles().Count == 0
        && FileErrors().Count > 0
        && FileErrors().All(file => file.GetReason() == Localization.Messages.le());

    /// <summary>True when any file is missing.</summary>
    public bool HasMissingFiles() => MissingFiles().Count > 0;
}

/// <summary>
/// Checks the install against its last synced state and, when asked,
/// re-syncs before checking again.
/// </summary>
public sealed class IntegrityChecker
{
    public const string IncompleteInstallReason = "install_incomplete";

    public const string StaleGameFilesReason = "game_files_stale";

    private readonly GameInstall installation;
    private readonly Func<ReplayRecord> lastSyncSource;
    private readonly Func<CancellationToken, Task<ReplayRecord>> resyncSource;

    /// <param name="install">The local install.</param>
    /// <param name="lastSync">The source of the last synced state.</param>
    /// <param name="resync">A re-sync; may be null when none is configured.</param>
    public IntegrityChecker(GameInstall install, Func<ReplayRecord> lastSync,
        Func<CancellationToken, Task<ReplayRecord>> resync)
    {
        // The resync source is the only dependency allowed to be null. It disables repair instead
        // of failing.
        installation = install ?? throw new ArgumentNullException(Localization.Messages.s());
        lastSyncSource = lastSync ?? throw new ArgumentNullException(Localization.Messages.JM());
        resyncSource = resync;
    }

    /// <summary>Pure check: reads the install, writes nothing.</summary>
    public IntegrityReport Check() => new IntegrityReport(
        installation.GetMissingFiles(),
        lastSyncSource.Invoke()?.GetFailures() ?? Array.Empty<InstalledFile>());

    /// <summary>
    /// Checks, and when there are issues and a repair is wanted, re-syncs
    /// and checks again. The re-sync's result is discarded; cancellation
    /// stops the check rather than being swallowed as a re-sync failure.
    /// </summary>
    public async Task<IntegrityReport> CheckAndRepairAsync(
        bool repair,
        CancellationToken token = default)
    {
        IntegrityReport report = Check();
        // Repair is skipped when the first report is clean, when repair was not asked for, or when
        // no resync is configured. The first report is returned as is.
        if (!report.HasIssues() || !repair || resyncSource == null)
        {
            return report;
        }

        try
        {
            // The record the resync returns is ignored, and the second Check reads state through
            // lastSyncSource again.
            await resyncSource(token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // The re-check below decides; a failed re-sync is not an answer.
        }

        // A fresh inventory is built even if the resync failed, so the result always reflects the
        // files as they are after the attempt.
        return Check();
    }

    /// <summary>
    /// Checks, and when files are missing, re-syncs and returns the
    /// second inventory.
    /// </summary>
    /// <returns>The clean inventory, or one whose <see cref="IntegrityReport.Summary"/> names the problem.</returns>
    public async Task<IntegrityReport> CheckAsync(
        CancellationToken token = default)
    {
        IntegrityReport report = Check();
        // Only missing files trigger a repair. File errors alone are returned without a resync.
        if (!report.HasMissingFiles())
        {
            return report;
        }

        // The install is checked again inside before any resync, so a clean second look returns
        // without repairing. With no resync configured, that second inventory is returned.
        return await CheckAndRepairAsync(true, token).ConfigureAwait(false);
    }
}
