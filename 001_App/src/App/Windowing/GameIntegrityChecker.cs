/*
 * Checks a game install against a fetched update manifest and repairs it. VerifyAsync loads and
 * version-checks the manifest, hashes every listed file under the game directory, then checks the
 * KnownFiles entries in the install folder, merges in results from the optional ManifestUpdater,
 * and folds everything into one report. RepairAsync follows the same order for fixing: it restores
 * manifest files through the merger, copies verified manifest copies of core files into the
 * install folder, then asks the ManifestUpdater to sync its files. Both paths share the immutable
 * state set in the constructor and the KnownFiles table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using App.Matches;
using App.Telemetry;
using Localization;

namespace App.Windowing;

public sealed class GameIntegrityChecker
{
    public const string FileOk = "ok";

    public const string FileMissing = "missing";

    public const string FileWrongSize = "wrong_size";

    public const string FileWrongHash = "wrong_hash";

    public const string ActionUpdate = "update";

    public const string SourceInstaller = "installer";

    public const string SourceRetail = "retail";

    public const string SourceOurs = "ours";

    public const string SourceThirdParty = "third_party";

    public const string RequiredStatus = "westwood_required";

    public const string PlayerOwned = "player_owned";

    public const string ActionDownload = "download";

    public const string ActionRestoreFromRetail = "restore_from_retail";

    public const string ActionQuarantine = "quarantine";

    public const string ActionReinstall = "reinstall";

    public const string ActionNone = "none";

    public const string StateChecking = "checking";

    public const string StateRepairing = "repairing";

    public const string ResultOk = "ok";

    public const string StateProblems = "problems";

    public const string StateCouldNotCheck = "could_not_check";

    public const string GamePathPrefix = "game/";

    internal const string StateNotRepairable = "not_repairable";

    private readonly GameInstall _install;

    private readonly string _gameDir;

    private readonly string _localVersion;

    private readonly IAsyncFetcher _fetcher;

    private readonly IMerger _merger;

    private readonly PackageSource _packageSource;

    private readonly ILogSink _log;

    private readonly Func<bool> _isGameRunning;

    private readonly bool _useGitHubGameFiles;

    private readonly ManifestUpdater? _gameFiles;

    /// <summary>
    /// Core files that live in the install folder rather than the game directory. An entry with a
    /// null ManifestPath is only checked for existence and can't be restored here. An entry with a
    /// ManifestPath is hashed against that manifest entry and repaired by copying the verified copy
    /// from the game directory.
    /// </summary>
    public static readonly IReadOnlyList<MergeConflict> KnownFiles = Array.AsReadOnly(new MergeConflict[]
    {
        new MergeConflict("language.dat", Messages.kn(), null, "the game's language data", "restore_from_retail"),
        new MergeConflict("HelpFilesEnglish.big", Messages.kn(), null, Messages.kP(), "restore_from_retail"),
        new MergeConflict("MouseEventsFix.big", Messages.kn(), null, "the mouse-click fix", "restore_from_retail"),
        new MergeConflict("MouseTooltipFix.big", Messages.kn(), null, Messages.kP(), "restore_from_retail"),
        new MergeConflict("EnglishZH.big", Messages.kn(), null, "the game's text", "restore_from_retail"),
        new MergeConflict("inidata.big", Messages.kn(), "wchange110", "a fix the game needs", Messages.kS()),
        new MergeConflict("RA2MP.dll", Messages.ks(), null, "the multiplayer connector", Messages.Kj()),
        new MergeConflict("RA2MP_Server.exe", Messages.ks(), null, "the server relauncher", Messages.Kj()),
        new MergeConflict("RA2SkirmishWidescreenHD.dll", Messages.kn(), Messages.ku(), "the 4:3 fix", Messages.kS()),
        new MergeConflict(Messages.v(), Messages.kn(), null, Messages.kv(), "restore_from_retail")
    });

    /// <summary>
    /// Only the optional arguments may be null; every required one throws ArgumentNullException.
    /// gameDir is normalised to a full path so later Path.Combine results are absolute. A null
    /// localVersion becomes empty, which then fails the exact version match in LoadManifestAsync.
    /// Without a gameIsRunning delegate the static process check is used.
    /// </summary>
    public GameIntegrityChecker(GameInstall install, string gameDir, string localVersion, IAsyncFetcher fetcher, IMerger merger, PackageSource packageSource, ILogSink log, Func<bool>? gameIsRunning = null, bool useGitHubGameFilesForPlayerOnlyRepair = false, ManifestUpdater? gameFiles = null)
    {
        _gameFiles = gameFiles;
        _useGitHubGameFiles = useGitHubGameFilesForPlayerOnlyRepair;
        _install = install ?? throw new ArgumentNullException("install");
        _gameDir = Path.GetFullPath(gameDir ?? throw new ArgumentNullException("gameDir"));
        _localVersion = localVersion ?? string.Empty;
        _fetcher = fetcher ?? throw new ArgumentNullException("fetcher");
        _merger = merger ?? throw new ArgumentNullException("merger");
        _packageSource = packageSource ?? throw new ArgumentNullException("packageSource");
        _log = log ?? throw new ArgumentNullException("log");
        _isGameRunning = gameIsRunning ?? IsGameRunning;
    }

    public async Task<IntegrityCheckResult> VerifyAsync(CancellationToken cancellationToken = default(CancellationToken), IProgress<IntegrityProgress>? progress = null)
    {
        // 640 only pre-sizes the list; it is not a limit on how many files can be checked.
        List<ValidationIssue> files = new List<ValidationIssue>(640);
        (UpdatePackage? manifest, string? manifestError) = await LoadManifestAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The expected total only drives the progress bar. Example: 500 manifest files plus the
        // KnownFiles entries gives the denominator for every report.
        int expected = ((manifest == null) ? 0 : manifest.Files.Count) + KnownFiles.Count;
        int checkedCount = 0;
        if (manifest != null)
        {
            foreach (PackageEntry item in manifest.Files)
            {
                progress?.Report(new IntegrityProgress("Checking files…", checkedCount, expected, item.RelativePath));
                checkedCount++;
                // One unsafe path throws away the whole manifest. Results gathered so far are
                // cleared, and manifest becomes null, so core files fall back to existence checks
                // and the report says the check could not complete.
                if (!PackageSource.IsSafeRelativePath(item.RelativePath))
                {
                    _log.WriteError(Messages.Se() + item.RelativePath + Messages.SF(), null);
                    manifest = null;
                    manifestError = Messages.Sf();
                    files.Clear();
                    break;
                }
                VerifyResult result = await UpdateService.VerifyFileAsync(ToFullPath(item.RelativePath), item, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                files.Add(new ValidationIssue(item.RelativePath, StatusFor(result.Status), result.ExpectedSize, result.ActualSize, Messages.oV(), true, Messages.SG(), result.Error, Messages.kS(), (result.Status == SyncRole.Verified) ? "" : Messages.Sg(), null));
            }
        }
        // This is reset to the number of real results, so after an early break the core-file
        // progress starts from zero instead of from the count reached in the loop.
        checkedCount = files.Count;
        List<ValidationIssue> coreFiles = await CheckCoreFilesAsync(manifest, cancellationToken, progress, checkedCount, expected).ConfigureAwait(continueOnCapturedContext: false);
        files.AddRange(coreFiles);
        // Runs last so its entries can overwrite the manifest or core-file results that have the
        // same game/ path.
        await ApplyGameFilesAsync(files, cancellationToken, progress).ConfigureAwait(continueOnCapturedContext: false);
        // Math.Max keeps the bar from going past 100% when the ManifestUpdater added more entries
        // than expected.
        progress?.Report(new IntegrityProgress("Checking files…", files.Count, Math.Max(expected, files.Count), null));
        return BuildReport(files, manifest != null, manifestError);
    }

    /// <summary>
    /// Returns one issue per KnownFiles entry, in table order. startIndex and expected only place
    /// these steps after the manifest files on the shared progress bar.
    /// </summary>
    private async Task<List<ValidationIssue>> CheckCoreFilesAsync(UpdatePackage? manifest, CancellationToken cancellationToken, IProgress<IntegrityProgress>? progress = null, int startIndex = 0, int expected = 0)
    {
        List<ValidationIssue> files = new List<ValidationIssue>(KnownFiles.Count);
        foreach (MergeConflict coreFile in KnownFiles)
        {
            progress?.Report(new IntegrityProgress("Checking files…", startIndex + files.Count, Math.Max(expected, startIndex + KnownFiles.Count), GamePathPrefix + coreFile.Name));
            string gameFilePath = Path.Combine(_install.InstallPath(), coreFile.Name);
            // A manifest lookup happens only when the core file names a ManifestPath and a
            // manifest was loaded; FindEntry also returns null for a null manifest.
            PackageEntry? entry = (coreFile.ManifestPath == null) ? null : FindEntry(manifest, coreFile.ManifestPath);
            if (entry != null)
            {
                // The install-folder file is hashed against the manifest entry of its source copy.
                // Any mismatch is reported with the same status mapping used for manifest files.
                VerifyResult result = await UpdateService.VerifyFileAsync(gameFilePath, entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                files.Add(new ValidationIssue(GamePathPrefix + coreFile.Name, StatusFor(result.Status), result.ExpectedSize, result.ActualSize, Messages.oV(), true, coreFile.Description, result.Error, coreFile.Category, (result.Status == SyncRole.Verified) ? "" : Messages.Sg(), null));
                continue;
            }
            // Fallback when there is no manifest entry: only existence is checked. Expected size
            // stays 0 and the actual size is the file length, so size is never compared.
            FileInfo fileInfo = new FileInfo(gameFilePath);
            bool exists = fileInfo.Exists;
            // A missing core file whose category is Messages.Kj() gets no "could_not_restore"
            // reason, because reinstalling from the installer is the only remedy.
            files.Add(new ValidationIssue(GamePathPrefix + coreFile.Name, exists ? "ok" : Messages.KJ(), 0L, exists ? fileInfo.Length : 0, coreFile.Source, false, coreFile.Description, exists ? null : ((coreFile.Category != Messages.Kj()) ? "It couldn't be re-downloaded from the project. Reinstall the game from the installer." : "The installer comes with the game itself. Reinstall the game from the installer."), coreFile.Category, exists ? "" : ((coreFile.Category != Messages.Kj()) ? "could_not_restore" : ""), null));
        }
        return files;
    }

    /// <summary>
    /// Merges per-file results from the optional ManifestUpdater into the list in place. A failure
    /// other than cancellation is logged and leaves the list unchanged, so the check still
    /// completes without these results.
    /// </summary>
    private async Task ApplyGameFilesAsync(List<ValidationIssue> files, CancellationToken cancellationToken, IProgress<IntegrityProgress>? progress)
    {
        if (_gameFiles == null)
        {
            return;
        }
        CatalogInventory result;
        try
        {
            result = await _gameFiles.CheckGameFiles(OwnershipState.Unowned, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            _log.WriteWarning(Messages.Sn() + ex.Message);
            return;
        }
        if (result == null)
        {
            return;
        }
        foreach (CatalogItem item in result.Items)
        {
            // Items whose status equals Messages.lm() are left out completely and never reach the
            // report.
            if (item.GetPath() == Messages.lm())
            {
                continue;
            }
            string path = GamePathPrefix + item.GetName();
            string fileStatus = item.GetPath();
            string status;
            // Maps the updater's status strings onto the report's vocabulary: "ok" and
            // Messages.KJ() pass through, Messages.LX() becomes Messages.kl(), and every other
            // value becomes Messages.kM().
            if (fileStatus == "ok")
            {
                status = "ok";
            }
            else if (fileStatus == Messages.KJ())
            {
                status = Messages.KJ();
            }
            else if (fileStatus == Messages.LX())
            {
                status = Messages.kl();
            }
            else
            {
                status = Messages.kM();
            }
            ValidationIssue entry = new ValidationIssue(path, status, item.GetTimestamp(), item.GetSize(), Messages.ks(), item.IsArchived(), item.GetOwner(), item.Detail, item.GetFolder(), (item.GetPath() == "ok") ? "" : (item.IsArchived() ? Messages.SO() : ""), null);
            // The path match ignores case, so an updater result for an existing game/ file
            // replaces the earlier result instead of being listed twice.
            int index = files.FindIndex((ValidationIssue f) => f.Code.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                files[index] = entry;
            }
            else
            {
                files.Add(entry);
            }
        }
        progress?.Report(new IntegrityProgress("Checking files…", files.Count, files.Count, null));
        _log.WriteInfo(Messages.So() + result.Revision + Messages.aO() + result.ItemCount + Messages.KZ() + result.Missing.Count + Messages.Kz() + result.Modified.Count + Messages.SP() + result.Corrupt.Count + Messages.Sp());
    }

    /// <summary>
    /// Sorts non-ok issues into lists and builds the user-facing summary. Issues whose Message
    /// equals Messages.KJ() count as missing and every other non-ok issue counts as damaged.
    /// Warnings only set a flag. Non-warning issues need attention, and those in category
    /// Messages.Kj() are also kept separately, because the repair in this class does not restore
    /// them.
    /// </summary>
    private IntegrityCheckResult BuildReport(IReadOnlyList<ValidationIssue> files, bool hasManifest, string? manifestError)
    {
        List<string> missingFiles = new List<string>();
        List<string> damagedFiles = new List<string>();
        List<string> attentionFiles = new List<string>();
        List<string> ownFiles = new List<string>();
        bool hasWarnings = false;
        foreach (ValidationIssue file in files)
        {
            if (file.Message == "ok")
            {
                continue;
            }
            if (file.Message == Messages.KJ())
            {
                missingFiles.Add(file.Code);
            }
            else
            {
                damagedFiles.Add(file.Code);
            }
            if (file.IsWarning)
            {
                hasWarnings = true;
            }
            else
            {
                attentionFiles.Add(file.Code);
                if (file.Category == Messages.Kj())
                {
                    ownFiles.Add(file.Code);
                }
            }
        }
        // repairable holds the attention files that are not in ownFiles.
        List<string> repairable = attentionFiles.Where((string f) => !ownFiles.Contains(f)).ToList();
        string ownWord = (ownFiles.Count == 1) ? Messages.KM() : Messages.Kl();
        // ownNote is empty when no file is in ownFiles; otherwise its wording changes with
        // singular or plural.
        string ownNote = (ownFiles.Count == 0) ? string.Empty : (Messages.bK() + string.Join(Messages.cL(), ownFiles.Select(FileName)) + Messages.bK() + ((ownFiles.Count == 1) ? Messages.Kk() : Messages.KK()) + Messages.KL() + ownWord + Messages.Km() + ownWord + Messages.KN() + ownWord + Messages.Kn());
        bool allGood = missingFiles.Count == 0 && damagedFiles.Count == 0;
        // A missing manifest always gives "could_not_check", even when every file that could be
        // checked passed. Otherwise the result is "ok" only with no missing and no damaged files.
        string status = !hasManifest ? "could_not_check" : (allGood ? "ok" : Messages.KO());
        int problemCount = missingFiles.Count + damagedFiles.Count;
        string summary;
        if (status == "could_not_check")
        {
            // Even without a manifest, the core-file and updater results can still report
            // problems, so the summary mentions them when there are any.
            summary = allGood
                ? (Messages.KP() + manifestError + Messages.KR())
                : (Messages.KP() + manifestError + Messages.bK() + Messages.Kp() + CountFiles(problemCount) + Messages.KQ() + Messages.Kq() + ownNote);
        }
        else if (status == "ok")
        {
            summary = Messages.Kr() + files.Count + Messages.KS() + _localVersion + Messages.Ks();
        }
        else if (repairable.Count > 0 && hasWarnings)
        {
            summary = CountFiles(problemCount) + Messages.KT() + files.Count((ValidationIssue f) => f.Message != "ok" && f.IsWarning) + Messages.Kt() + string.Join(Messages.cL(), repairable.Select(FileName)) + Messages.bK() + Messages.KU() + ((repairable.Count == 1) ? Messages.KV() : Messages.Ku()) + ownNote;
        }
        else if (repairable.Count > 0)
        {
            summary = CountFiles(problemCount) + Messages.Kv() + string.Join(Messages.cL(), repairable.Select(FileName)) + Messages.KW() + ((repairable.Count == 1) ? Messages.KV() : Messages.Ku()) + Messages.Kw() + ownNote;
        }
        else if (!hasWarnings && ownFiles.Count > 0)
        {
            summary = CountFiles(problemCount) + Messages.KX() + ownNote;
        }
        else
        {
            summary = CountFiles(problemCount) + Messages.Kx() + ((problemCount == 1) ? Messages.KM() : Messages.Kl()) + Messages.KY() + ownNote;
        }
        _log.WriteInfo(Messages.Ky() + status + Messages.aO() + files.Count + Messages.KZ() + missingFiles.Count + Messages.Kz() + damagedFiles.Count + Messages.kA() + (hasManifest ? Messages.h() : (Messages.ka() + manifestError + Messages.R())));
        // The running-game probe runs at report time, so the result shows whether the game is open
        // now rather than when the check started.
        return new IntegrityCheckResult(status == "ok", files.Count, missingFiles, damagedFiles, _localVersion, files, hasWarnings, summary, status, hasManifest, manifestError, attentionFiles, _isGameRunning(), ownFiles);
    }

    /// <summary>
    /// Restores files the manifest lists, then core files, then files from the ManifestUpdater.
    /// `only` limits the work to the named paths; null or empty means everything.
    /// </summary>
    public async Task<RepairResult> RepairAsync(IReadOnlyList<string>? only = null, CancellationToken cancellationToken = default(CancellationToken), IProgress<IntegrityProgress>? progress = null)
    {
        List<string> repaired = new List<string>();
        List<BlockedFile> blocked = new List<BlockedFile>();
        // In this mode the running-game check and the manifest are skipped; only the
        // ManifestUpdater sync runs, and success needs at least one repaired file.
        if (_useGitHubGameFiles)
        {
            _log.WriteWarning("repair: game isn't installed; fetching game files from the project's GitHub release.");
            (string version, int failures) = await RepairGameFilesAsync(only, repaired, blocked, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return new RepairResult(blocked.Count == 0 && repaired.Count > 0 && failures == 0, repaired, blocked, Messages.SS() + ((version.Length > 0) ? version : Messages.Ss()), Messages.ST(), repaired.Count > 0);
        }
        // Checked before any download so that no file is written while the game may have it open.
        if (_isGameRunning())
        {
            _log.WriteWarning("repair: the game is running, so it can't be fixed yet.");
            return new RepairResult(false, repaired, blocked, "Close the game first — the game's own files are in use right now, so they can't be fixed. Once the game is closed, run the fix again.", "retry_when_closed", false);
        }
        (UpdatePackage? manifest, string? manifestError) = await LoadManifestAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (manifest == null)
        {
            return new RepairResult(false, repaired, blocked, "Fixing stopped: couldn't get the game's update info (" + manifestError + ").Check your internet connection and try the fix again.", "could_not_check", false);
        }
        IReadOnlyList<PackageEntry> files = SelectFilesToRepair(manifest, only, blocked);
        int done = 0;
        // Each file is re-verified first, and files that already match are skipped, so a repeated
        // repair downloads nothing new.
        foreach (PackageEntry current in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new IntegrityProgress("Repairing…", done++, files.Count, current.RelativePath));
            VerifyResult check = await UpdateService.VerifyFileAsync(ToFullPath(current.RelativePath), current, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (check.Status == SyncRole.Verified)
            {
                continue;
            }
            BlockedFile? failure = await RestoreFileAsync(current, ToFullPath(current.RelativePath), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (failure == null)
            {
                repaired.Add(current.RelativePath);
            }
            else
            {
                blocked.Add(failure);
            }
        }
        // Must run after the loop above. The core-file copy reads the manifest copy in the game
        // directory, which the loop may just have restored.
        await RepairCoreFilesAsync(manifest, only, repaired, blocked, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        (string filesVersion, int filesFailures) = await RepairGameFilesAsync(only, repaired, blocked, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        progress?.Report(new IntegrityProgress("Repairing…", files.Count, files.Count, null));
        _log.WriteInfo("repair finished: " + repaired.Count + " fixed, " + blocked.Count + " need attention, " + filesFailures + " optional game files couldn't start.");
        return BuildRepairResult(repaired, blocked, filesVersion, filesFailures);
    }

    /// <summary>
    /// Builds the user message and outcome from the lists collected during repair. At most five
    /// blocked names appear in the text. Success means nothing blocked and no updater failures. The
    /// next action is "start_from_installer" when anything is blocked, "retry" when only updater
    /// items failed, otherwise null.
    /// </summary>
    internal static RepairResult BuildRepairResult(List<string> repaired, List<BlockedFile> blocked, string filesVersion, int filesFailures)
    {
        bool anyInUse = blocked.Any((BlockedFile f) => f.Reason == Messages.kh());
        string text;
        if (blocked.Count != 0)
        {
            if (repaired.Count != 0)
            {
                text = Messages.kB() + CountFiles(repaired.Count) + Messages.jf() + blocked.Count + Messages.kb() + Messages.bk() + string.Join(Messages.cL(), blocked.Take(5).Select((BlockedFile f) => FileName(f.Path))) + Messages.Ks();
            }
            else
            {
                text = Messages.kC() + CountFiles(blocked.Count) + Messages.aO() + string.Join(Messages.jf(), blocked.Take(5).Select((BlockedFile f) => FileName(f.Path) + Messages.q() + f.Reason + Messages.R())) + Messages.at();
            }
        }
        else
        {
            text = ((repaired.Count == 0) ? ((filesFailures > 0) ? "Fixing couldn't finish: the optional game files from GitHub didn't come through. Check your internet connection and try again." : "Your game files are already up to date — nothing to fix.") : (Messages.kB() + CountFiles(repaired.Count) + Messages.kc()));
        }
        // Appended whenever a blocked entry has the Messages.kh() reason, whatever else happened.
        if (anyInUse)
        {
            text += " These files are now yours — future game patches won't change them, and the launcher won't repair them again.";
        }
        if (filesVersion.Length > 0)
        {
            text = text + Messages.bK() + filesVersion;
        }
        bool hasFailures = filesFailures > 0;
        return new RepairResult(blocked.Count == 0 && !hasFailures, repaired, blocked, text, (blocked.Count > 0) ? "start_from_installer" : (hasFailures ? "retry" : null), repaired.Count > 0);
    }

    /// <summary>
    /// Runs the optional ManifestUpdater sync and merges its per-file outcomes into the shared
    /// lists. An exception other than cancellation is logged and treated as "nothing done" rather
    /// than a failure.
    /// </summary>
    private async Task<(string message, int failures)> RepairGameFilesAsync(IReadOnlyList<string>? only, List<string> repaired, List<BlockedFile> blocked, CancellationToken cancellationToken)
    {
        if (_gameFiles == null)
        {
            return (message: "", failures: 0);
        }
        IReadOnlyList<string>? gameOnly;
        // Keeps only game/ requests and strips the prefix. Example: ["game/a.big", "data/b.bin"]
        // becomes ["a.big"]. A null result means every file.
        if (only != null && only.Count != 0)
        {
            List<string> list = new List<string>();
            list.AddRange(only.Where((string name) => name.StartsWith(GamePathPrefix, StringComparison.OrdinalIgnoreCase)).Select((string name) => name.Substring(GamePathPrefix.Length)));
            gameOnly = list.AsReadOnly();
        }
        else
        {
            gameOnly = null;
        }
        // A filtered request with no game/ entries skips the sync entirely, so the null meaning
        // "all files" is never passed for it.
        if (only != null && only.Count > 0 && gameOnly!.Count == 0)
        {
            return (message: "", failures: 0);
        }
        ReleaseReport report;
        try
        {
            report = await _gameFiles.SyncGameFiles(gameOnly, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            _log.WriteWarning("repair: game files were skipped — " + ex.Message);
            return (message: "", failures: 0);
        }
        if (report == null)
        {
            return (message: "", failures: 0);
        }
        int fixedCount = report.Items.Count((ReleaseInfo f) => f.Repaired);
        _log.WriteInfo(Messages.Sy() + fixedCount + Messages.Sw() + (report.Items.Count - fixedCount) + Messages.SZ());
        return CollectRetailFailures(report.Items, repaired, blocked);
    }

    /// <summary>
    /// Game-file outcomes are sorted. Repaired items go into `repaired` with the game/ prefix. The
    /// four listed reasons become blocked entries. Any other failure only counts toward the
    /// returned failures and message.
    /// </summary>
    internal static (string message, int failures) CollectRetailFailures(IReadOnlyList<ReleaseInfo> files, List<string> repaired, List<BlockedFile> blocked)
    {
        List<ReleaseInfo> otherFailures = new List<ReleaseInfo>();
        foreach (ReleaseInfo item in files)
        {
            if (item.Repaired)
            {
                repaired.Add(GamePathPrefix + item.Title);
                continue;
            }
            string reason = item.Status;
            if (reason == Messages.kG() || reason == Messages.kg() || reason == Messages.kH() || reason == Messages.kh())
            {
                blocked.Add(new BlockedFile(GamePathPrefix + item.Title, item.Status));
            }
            else
            {
                otherFailures.Add(item);
            }
        }
        // Counts every failed item, including the blocked ones. Example: three failed, two with a
        // blocking reason, gives failedCount = 3 but failures = 1.
        int failedCount = files.Count((ReleaseInfo f) => !f.Repaired);
        if (failedCount == 0 && otherFailures.Count == 0)
        {
            return (message: "", failures: 0);
        }
        // The message has up to two parts. The first names at most four failed files. The second
        // is the first other failure's note plus a count of the rest. Empty parts are dropped
        // before joining.
        List<string> parts = new List<string>(2);
        if (failedCount > 0)
        {
            parts.Add(Messages.kI() + CountFiles(failedCount) + Messages.ki() + Messages.bk() + string.Join(Messages.cL(), files.Where((ReleaseInfo f) => !f.Repaired).Take(4).Select((ReleaseInfo f) => FileName(f.Title))) + Messages.Ks());
        }
        if (otherFailures.Count > 0)
        {
            parts.Add(otherFailures[0].Note ?? "");
            if (otherFailures.Count > 1)
            {
                parts.Add(Messages.bk() + (otherFailures.Count - 1) + Messages.kJ());
            }
        }
        return (message: string.Join(Messages.bK(), parts.Where((string m) => m.Length > 0)), failures: otherFailures.Count);
    }

    /// <summary>
    /// Maps the requested paths onto manifest entries. Anything that can't be matched is recorded
    /// in `blocked` instead of failing the repair.
    /// </summary>
    private IReadOnlyList<PackageEntry> SelectFilesToRepair(UpdatePackage manifest, IReadOnlyList<string>? only, List<BlockedFile> blocked)
    {
        Dictionary<string, PackageEntry> dictionary = new Dictionary<string, PackageEntry>(StringComparer.OrdinalIgnoreCase);
        // Unsafe paths are dropped here. Case-insensitive keys mean a later entry that differs
        // only in case replaces an earlier one.
        foreach (PackageEntry f2 in manifest.Files)
        {
            if (PackageSource.IsSafeRelativePath(f2.RelativePath))
            {
                dictionary[f2.RelativePath] = f2;
            }
        }
        if (only == null || only.Count == 0)
        {
            return dictionary.Values.ToList();
        }
        List<PackageEntry> list = new List<PackageEntry>(only.Count);
        foreach (string item in only)
        {
            // Requests are trimmed and backslashes become slashes. Example: " game\inidata.big "
            // becomes "game/inidata.big", which resolves through KnownFiles to its ManifestPath
            // "wchange110".
            string text = (item ?? string.Empty).Trim().Replace('\\', '/');
            if (text.StartsWith(GamePathPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string relative = text.Substring(GamePathPrefix.Length, text.Length - GamePathPrefix.Length);
                MergeConflict? coreFile = KnownFiles.FirstOrDefault((MergeConflict c) => c.Name.Equals(relative, StringComparison.OrdinalIgnoreCase));
                // A game/ name that is not a core file, or a core file with no ManifestPath, has
                // no manifest source to restore from.
                if (coreFile?.ManifestPath == null)
                {
                    blocked.Add(new BlockedFile(text, Messages.kj()));
                    continue;
                }
                text = coreFile.ManifestPath;
            }
            if (!dictionary.TryGetValue(text, out var value))
            {
                _log.WriteWarning("repair: manifest no longer lists " + item + " — ignoring it.");
                blocked.Add(new BlockedFile(text, Messages.kL()));
            }
            else if (!list.Contains(value))
            {
                list.Add(value);
            }
        }
        return list;
    }

    /// <summary>
    /// Returns null on success or a BlockedFile saying why the file couldn't be replaced. The
    /// download goes to a ".repairing" file next to the target and is verified before a single move
    /// replaces the target. A failed download or hash never touches the existing file.
    /// </summary>
    private async Task<BlockedFile?> RestoreFileAsync(PackageEntry file, string destination, CancellationToken cancellationToken)
    {
        string path = destination + ".repairing";
        try
        {
            if (!await _merger.TryDownloadAsync(file, path, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
            {
                return new BlockedFile(file.RelativePath, Messages.sA());
            }
            VerifyResult verified = await UpdateService.VerifyFileAsync(path, file, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (verified.Status != SyncRole.Verified)
            {
                _log.WriteError(Messages.Ky() + file.RelativePath + Messages.sa(), null);
                return new BlockedFile(file.RelativePath, Messages.kg());
            }
            File.Move(path, destination, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // An access-denied error and any other IO error get different reasons, so
            // BuildRepairResult can spot the Messages.kh() case.
            string text = ((ex is UnauthorizedAccessException) ? Messages.kH() : Messages.kh());
            _log.WriteWarning(Messages.sB() + file.RelativePath + Messages.aO() + text + Messages.aO() + ex.Message);
            return new BlockedFile(file.RelativePath, text);
        }
        finally
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
            try
            {
                if (File.Exists(path + ".download"))
                {
                    File.Delete(path + ".download");
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Copies each requested core file from its verified manifest copy in the game directory into
    /// the install folder. Files that already match are skipped. A bad source blocks the file with
    /// Messages.SQ() instead of copying unverified data.
    /// </summary>
    private async Task RepairCoreFilesAsync(UpdatePackage manifest, IReadOnlyList<string>? only, List<string> repaired, List<BlockedFile> blocked, CancellationToken cancellationToken)
    {
        foreach (MergeConflict coreFile in KnownFiles)
        {
            // Core files without a ManifestPath are never repaired here. With a non-empty `only`,
            // a file is repaired only if IsRequested matches it.
            if (coreFile.ManifestPath == null || (only != null && only.Count > 0 && !IsRequested(only, coreFile)))
            {
                continue;
            }
            PackageEntry? entry = FindEntry(manifest, coreFile.ManifestPath);
            if (entry == null)
            {
                continue;
            }
            string sourcePath = ToFullPath(coreFile.ManifestPath);
            string targetPath = Path.Combine(_install.InstallPath(), coreFile.Name);
            VerifyResult current = await UpdateService.VerifyFileAsync(targetPath, entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (current.Status == SyncRole.Verified)
            {
                continue;
            }
            VerifyResult source = await UpdateService.VerifyFileAsync(sourcePath, entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (source.Status != SyncRole.Verified)
            {
                blocked.Add(new BlockedFile(GamePathPrefix + coreFile.Name, Messages.SQ()));
                continue;
            }
            try
            {
                File.Copy(sourcePath, targetPath, overwrite: true);
                repaired.Add(GamePathPrefix + coreFile.Name);
                _log.WriteInfo(Messages.Sq() + coreFile.Name + Messages.SR());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                blocked.Add(new BlockedFile(GamePathPrefix + coreFile.Name, (ex is UnauthorizedAccessException) ? Messages.kH() : Messages.kh()));
            }
        }
    }

    /// <summary>
    /// Accepts either form of a request: the manifest path or the game/ display path. Both are
    /// compared after the same trimming and slash normalisation used in SelectFilesToRepair,
    /// ignoring case.
    /// </summary>
    private static bool IsRequested(IReadOnlyList<string> only, MergeConflict coreFile)
    {
        foreach (string item in only)
        {
            string text = (item ?? string.Empty).Trim().Replace('\\', '/');
            if (text.Equals(coreFile.ManifestPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (text.Equals(GamePathPrefix + coreFile.Name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns either a manifest or an error text for the report, never both. No key, a fetch error
    /// or empty content, a parse failure, and a version mismatch each give their own message.
    /// </summary>
    private async Task<(UpdatePackage? manifest, string? manifestError)> LoadManifestAsync(CancellationToken cancellationToken)
    {
        if (!_packageSource.HasAnyKey)
        {
            return (manifest: null, manifestError: "couldn't reach the update server");
        }
        FetchResult fetched = await _fetcher.FetchAsync(_localVersion, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (fetched.Error != null || fetched.Content == null)
        {
            return (manifest: null, manifestError: fetched.Error ?? "no update file");
        }
        UpdatePackage? package = _packageSource.Parse(fetched.Content, out var reason);
        if (package == null)
        {
            _log.WriteError("local: couldn't read the update info from " + fetched.Url + (" — " + reason), null);
            return (manifest: null, manifestError: "couldn't read the update info (" + reason + ")");
        }
        // The version check is exact and case-sensitive. A manifest for any other version is
        // refused, so files are never checked or replaced against another version's hashes.
        if (!string.Equals(package.Version, _localVersion, StringComparison.Ordinal))
        {
            _log.WriteWarning("local: update info for " + _localVersion + " doesn't match " + package.Version);
            return (manifest: null, manifestError: "update info for " + _localVersion + Messages.SN());
        }
        return (manifest: package, manifestError: null);
    }

    /// <summary>
    /// Manifest paths use forward slashes, and these become the platform separator under the
    /// normalised game directory.
    /// </summary>
    private string ToFullPath(string relativePath)
    {
        return Path.Combine(_gameDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// The match ignores case and returns the first entry; a null manifest gives null.
    /// </summary>
    private static PackageEntry? FindEntry(UpdatePackage? manifest, string path)
    {
        if (manifest == null)
        {
            return null;
        }
        return manifest.Files.FirstOrDefault((PackageEntry f) => f.RelativePath.Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any status other than the three named ones, missing included, maps to Messages.KJ().
    /// BuildReport counts that value as missing.
    /// </summary>
    private static string StatusFor(SyncRole status)
    {
        return status switch
        {
            SyncRole.Verified => "ok", 
            SyncRole.WrongSize => Messages.kl(), 
            SyncRole.WrongHash => Messages.kM(), 
            _ => Messages.KJ(), 
        };
    }

    /// <summary>
    /// Keeps the text after the last slash. Example: "data/maps/x.map" gives "x.map"; a name
    /// without a slash is returned as it is.
    /// </summary>
    private static string FileName(string relativePath)
    {
        int num = relativePath.LastIndexOf('/');
        if (num >= 0)
        {
            return relativePath.Substring(num + 1, relativePath.Length - num - 1);
        }
        return relativePath;
    }

    /// <summary>
    /// Only exactly one is singular. Example: 0 gives "0 files" and 1 gives "1 file".
    /// </summary>
    private static string CountFiles(int count)
    {
        if (count != 1)
        {
            return $"{count} files";
        }
        return "1 file";
    }

    /// <summary>
    /// Any error while listing processes counts as not running, so a failed probe never blocks a
    /// repair.
    /// </summary>
    public static bool IsGameRunning()
    {
        try
        {
            return IsProcessRunning("ZenberixRedAlert");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A process whose HasExited throws, for example one that can't be queried, counts as running.
    /// Every returned Process object is disposed in the finally block, including after an early
    /// return.
    /// </summary>
    private static bool IsProcessRunning(string processName)
    {
        Process[] processesByName = Process.GetProcessesByName(processName);
        try
        {
            foreach (Process process in processesByName)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }
            }
            return false;
        }
        finally
        {
            foreach (Process process in processesByName)
            {
                process.Dispose();
            }
        }
    }
}
