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

    public static readonly IReadOnlyList<MergeConflict> KnownFiles = new ArrayReadOnlyList<MergeConflict>(new MergeConflict[]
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

    public GameIntegrityChecker(GameInstall updateSource, string gameDir, string localVersion, IAsyncFetcher archive, IMerger retailRepair, PackageSource installerExtractor, ILogSink log, Func<bool>? gameIsRunning = null, bool useGitHubGameFilesForPlayerOnlyRepair = false, ManifestUpdater? gameFiles = null)
    {
        _gameFiles = gameFiles;
        _useGitHubGameFiles = useGitHubGameFilesForPlayerOnlyRepair;
        _install = updateSource ?? throw new ArgumentNullException("updateSource");
        // Normalised once so every joined path shares the same absolute root. A null argument
        // throws.
        _gameDir = Path.GetFullPath(gameDir ?? throw new ArgumentNullException("gameDir"));
        // A null version becomes empty, and the manifest version must then also be empty.
        _localVersion = localVersion ?? string.Empty;
        _fetcher = archive ?? throw new ArgumentNullException("archive");
        _merger = retailRepair ?? throw new ArgumentNullException("retailRepair");
        _packageSource = installerExtractor ?? throw new ArgumentNullException("installerExtractor");
        _log = log ?? throw new ArgumentNullException("log");
        // The process check is used unless a replacement is supplied.
        _isGameRunning = gameIsRunning ?? new Func<bool>(IsGameRunning);
    }

    public async Task<p> VerifyAsync(CancellationToken cancellationToken = default(CancellationToken), IProgress<P>? progress = null)
    {
        List<ValidationIssue> files = new List<ValidationIssue>(640);
        (UpdatePackage? manifest, string? manifestError) = await LoadManifestAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The expected total excludes release files, which are only known later. Reports therefore
        // use Math.Max against the real count.
        int expected = ((manifest == null) ? 0 : manifest.C.Count) + KnownFiles.Count;
        int checkedCount = 0;
        if (manifest != null)
        {
            foreach (PackageEntry item in manifest.C)
            {
                progress?.Report(new P("Checking files…", checkedCount, expected, item.A));
                checkedCount++;
                // One unsafe path makes the whole manifest untrusted. Results gathered so far are
                // dropped, the report becomes could_not_check, and core files below are then
                // checked with no manifest entries, by existence only.
                if (!PackageSource.IsSafeRelativePath(item.A))
                {
                    _log.WriteError(Messages.Se() + item.A + Messages.SF(), null);
                    manifest = null;
                    manifestError = Messages.Sf();
                    files.Clear();
                    break;
                }
                VerifyResult result = await UpdateService.VerifyFileAsync(ToFullPath(item.A), item, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                files.Add(new ValidationIssue(item.A, StatusFor(result.A()), result.a(), result.B(), Messages.oV(), true, Messages.SG(), result.b(), Messages.kS(), (result.A() == SyncRole.Primary) ? "" : Messages.Sg(), null));
            }
        }
        // Resets progress to what was kept. After an unsafe path this is 0, so the core-file
        // progress starts again from the beginning.
        checkedCount = files.Count;
        List<ValidationIssue> coreFiles = await CheckCoreFilesAsync(manifest, cancellationToken, progress, checkedCount, expected).ConfigureAwait(continueOnCapturedContext: false);
        files.AddRange(coreFiles);
        await ApplyGameFilesAsync(files, cancellationToken, progress).ConfigureAwait(continueOnCapturedContext: false);
        // The count may exceed expected once release files are merged in.
        progress?.Report(new P("Checking files…", files.Count, Math.Max(expected, files.Count), null));
        return BuildReport(files, manifest != null, manifestError);
    }

    private async Task<List<ValidationIssue>> CheckCoreFilesAsync(UpdatePackage? manifest, CancellationToken cancellationToken, IProgress<P>? progress = null, int startIndex = 0, int expected = 0)
    {
        List<ValidationIssue> files = new List<ValidationIssue>(KnownFiles.Count);
        foreach (MergeConflict coreFile in KnownFiles)
        {
            progress?.Report(new P("Checking files…", startIndex + files.Count, Math.Max(expected, startIndex + KnownFiles.Count), "game/" + coreFile.GetBasePath()));
            // Core files live under the install path, not the game directory used for manifest
            // files.
            string gameFilePath = Path.Combine(_install.InstallPath(), coreFile.GetBasePath());
            // Core files without a manifest path, or with no manifest, are only checked for
            // existence. Such files report a size of 0 expected.
            PackageEntry? entry = (coreFile.ManifestPath == null) ? null : FindEntry(manifest, coreFile.ManifestPath);
            if (entry != null)
            {
                VerifyResult result = await UpdateService.VerifyFileAsync(gameFilePath, entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                files.Add(new ValidationIssue("game/" + coreFile.GetBasePath(), StatusFor(result.A()), result.a(), result.B(), Messages.oV(), true, coreFile.GetTheirsPath(), result.b(), coreFile.GetStrategy(), (result.A() == SyncRole.Primary) ? "" : Messages.Sg(), null));
                continue;
            }
            FileInfo fileInfo = new FileInfo(gameFilePath);
            bool exists = fileInfo.Exists;
            // A missing core file whose strategy is Messages.Kj() gets no "could_not_restore"
            // reason, because reinstalling from the installer is the only remedy.
            files.Add(new ValidationIssue("game/" + coreFile.GetBasePath(), exists ? "ok" : Messages.KJ(), 0L, exists ? fileInfo.Length : 0, coreFile.GetOursPath(), false, coreFile.GetTheirsPath(), exists ? null : ((!(coreFile.GetStrategy() == Messages.Kj())) ? "It couldn't be re-downloaded from the project. Reinstall the game from the installer." : "The installer comes with the game itself. Reinstall the game from the installer."), coreFile.GetStrategy(), exists ? "" : ((!(coreFile.GetStrategy() == Messages.Kj())) ? "could_not_restore" : ""), (string?)null));
        }
        return files;
    }

    private async Task ApplyGameFilesAsync(List<ValidationIssue> files, CancellationToken cancellationToken, IProgress<P>? progress)
    {
        if (_gameFiles == null)
        {
            return;
        }
        u result;
        try
        {
            // A failure here only logs a warning and leaves the report without release files.
            // Cancellation still propagates.
            result = await _gameFiles.FetchVerifiedManifest(OwnershipState.Unowned, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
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
        foreach (CatalogItem item in result.F())
        {
            // Items with the Messages.lm() status are left out of the report.
            if (item.GetPath() == Messages.lm())
            {
                continue;
            }
            string path = "game/" + item.GetName();
            string fileStatus = item.GetPath();
            string status;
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
                // Any status not matched above is reported with the Messages.kM() status.
                status = Messages.kM();
            }
            ValidationIssue entry = new ValidationIssue(path, status, item.GetTimestamp(), item.GetSize(), Messages.ks(), item.IsArchived(), item.GetOwner(), item.Detail, item.GetFolder(), (item.GetPath() == "ok") ? "" : (item.IsArchived() ? Messages.SO() : ""), null);
            // A release result replaces an earlier entry with the same path, compared without
            // case, so the release verdict wins over the manifest or core check for that file.
            int index = files.FindIndex((ValidationIssue f) => f.GetCode().Equals(path, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                files[index] = entry;
            }
            else
            {
                files.Add(entry);
            }
        }
        progress?.Report(new P("Checking files…", files.Count, files.Count, null));
        _log.WriteInfo(Messages.So() + result.b() + Messages.aO() + result.c() + Messages.KZ() + result.f().Count + Messages.Kz() + result.G().Count + Messages.SP() + result.g().Count + Messages.Sp());
    }

    private p BuildReport(IReadOnlyList<ValidationIssue> files, bool hasManifest, string? manifestError)
    {
        List<string> missingFiles = new List<string>();
        List<string> damagedFiles = new List<string>();
        List<string> attentionFiles = new List<string>();
        List<string> ownFiles = new List<string>();
        bool hasWarnings = false;
        foreach (ValidationIssue file in files)
        {
            if (file.GetMessage() == "ok")
            {
                continue;
            }
            if (file.GetMessage() == Messages.KJ())
            {
                missingFiles.Add(file.GetCode());
            }
            else
            {
                damagedFiles.Add(file.GetCode());
            }
            if (file.GetIsWarning())
            {
                hasWarnings = true;
            }
            else
            {
                attentionFiles.Add(file.GetCode());
                if (file.Category == Messages.Kj())
                {
                    ownFiles.Add(file.GetCode());
                }
            }
        }
        // Files in the Messages.Kj() category are left out of the repairable list, since the fix
        // can't restore them.
        List<string> repairable = attentionFiles.Where((string f) => !ownFiles.Contains(f)).ToList();
        string ownWord = (ownFiles.Count == 1) ? Messages.KM() : Messages.Kl();
        string ownNote = (ownFiles.Count == 0) ? string.Empty : (Messages.bK() + string.Join(Messages.cL(), ownFiles.Select(FileName)) + Messages.bK() + ((ownFiles.Count == 1) ? Messages.Kk() : Messages.KK()) + Messages.KL() + ownWord + Messages.Km() + ownWord + Messages.KN() + ownWord + Messages.Kn());
        bool allGood = missingFiles.Count == 0 && damagedFiles.Count == 0;
        // Without a manifest the status is could_not_check even when every file checked fine.
        string status = !hasManifest ? "could_not_check" : (allGood ? "ok" : Messages.KO());
        int problemCount = missingFiles.Count + damagedFiles.Count;
        string summary;
        if (status == "could_not_check")
        {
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
            summary = CountFiles(problemCount) + Messages.KT() + files.Count((ValidationIssue f) => f.GetMessage() != "ok" && f.GetIsWarning()) + Messages.Kt() + string.Join(Messages.cL(), repairable.Select(FileName)) + Messages.bK() + Messages.KU() + ((repairable.Count == 1) ? Messages.KV() : Messages.Ku()) + ownNote;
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
        // The running state is read when the report is built, not when checking started.
        return new p(status == "ok", files.Count, missingFiles, damagedFiles, _localVersion, files, hasWarnings, summary, status, hasManifest, manifestError, attentionFiles, _isGameRunning(), ownFiles);
    }

    public async Task<q> RepairAsync(IReadOnlyList<string>? only = null, CancellationToken cancellationToken = default(CancellationToken), IProgress<P>? progress = null)
    {
        List<string> repaired = new List<string>();
        List<Q> blocked = new List<Q>();
        // Release-only mode skips both the running-game check and the manifest. It succeeds only
        // when at least one file was fixed, nothing is blocked and no release fetch failed.
        if (_useGitHubGameFiles)
        {
            _log.WriteWarning("repair: game isn't installed; fetching game files from the project's GitHub release.");
            (string filesVersion, int filesFailures) tuple = await RepairGameFilesAsync(only, repaired, blocked, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            string item = tuple.filesVersion;
            int item2 = tuple.filesFailures;
            return new q(blocked.Count == 0 && repaired.Count > 0 && item2 == 0, repaired, blocked, Messages.SS() + ((item.Length > 0) ? item : Messages.Ss()), Messages.ST(), repaired.Count > 0);
        }
        // Checked before anything is downloaded or written, because the game holds its own files
        // open.
        if (_isGameRunning())
        {
            _log.WriteWarning("repair: the game is running, so it can't be fixed yet.");
            return new q(false, repaired, blocked, "Close the game first — the game's own files are in use right now, so they can't be fixed. Once the game is closed, run the fix again.", "retry_when_closed", false);
        }
        (UpdatePackage?, string?) tuple2 = await LoadManifestAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        UpdatePackage? item3 = tuple2.Item1;
        string? item4 = tuple2.Item2;
        if (item3 == null)
        {
            return new q(false, repaired, blocked, "Fixing stopped: couldn't get the game's update info (" + item4 + ").Check your internet connection and try the fix again.", "could_not_check", false);
        }
        IReadOnlyList<PackageEntry> files = SelectFilesToRepair(item3, only, blocked);
        int done = 0;
        foreach (PackageEntry current in files)
        {
            // Cancellation is honoured between files. A restore that has already started finishes
            // or cleans up first.
            cancellationToken.ThrowIfCancellationRequested();
            // Reports the index before it is incremented, so the first file shows 0 of N.
            progress?.Report(new P("Repairing…", done++, files.Count, current.A));
            VerifyResult check = await UpdateService.VerifyFileAsync(ToFullPath(current.A), current, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // Files that already verify are skipped and are not reported as repaired.
            if (check.A() == SyncRole.Primary)
            {
                continue;
            }
            Q? failure = await RestoreFileAsync(current, ToFullPath(current.A), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (failure == null)
            {
                repaired.Add(current.A);
            }
            else
            {
                blocked.Add(failure);
            }
        }
        // Must run after the manifest loop. Core files are copied from their manifest copy under
        // the game directory, and that copy only verifies once the loop above has restored it.
        await RepairCoreFilesAsync(item3, only, repaired, blocked, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        (string filesVersion, int filesFailures) tuple3 = await RepairGameFilesAsync(only, repaired, blocked, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        string item5 = tuple3.filesVersion;
        int item6 = tuple3.filesFailures;
        progress?.Report(new P("Repairing…", files.Count, files.Count, null));
        _log.WriteInfo(string.Format("{0}{1}{2}{3}{4}{5}{6}", "repair finished: ", repaired.Count, " fixed, ", blocked.Count, " need attention, ", item6, " optional game files couldn't start."));
        return BuildRepairResult(repaired, blocked, item5, item6);
    }

    internal static q BuildRepairResult(List<string> repaired, List<Q> blocked, string filesVersion, int filesFailures)
    {
        // Any blocked file whose reason equals Messages.kh() adds the note below to the summary.
        bool flag = blocked.Any((Q f) => f.B() == Messages.kh());
        string str;
        if (blocked.Count != 0)
        {
            if (repaired.Count != 0)
            {
                // At most five blocked names are listed, here and below.
                str = Messages.kB() + CountFiles(repaired.Count) + Messages.jf() + blocked.Count + Messages.kb() + Messages.bk() + string.Join(Messages.cL(), blocked.Take(5).Select((Q f) => FileName(f.a()))) + Messages.Ks();
            }
            else
            {
                str = Messages.kC() + CountFiles(blocked.Count) + Messages.aO() + string.Join(Messages.jf(), blocked.Take(5).Select((Q f) => FileName(f.a()) + Messages.q() + f.B() + Messages.R())) + Messages.at();
            }
        }
        else
        {
            str = ((repaired.Count == 0) ? ((filesFailures > 0) ? "Fixing couldn't finish: the optional game files from GitHub didn't come through. Check your internet connection and try again." : "Your game files are already up to date — nothing to fix.") : (Messages.kB() + CountFiles(repaired.Count) + Messages.kc()));
        }
        string text = str;
        if (flag)
        {
            text += " These files are now yours — future game patches won't change them, and the launcher won't repair them again.";
        }
        if (filesVersion.Length > 0)
        {
            text = text + Messages.bK() + filesVersion;
        }
        bool flag2 = filesFailures > 0;
        // Blocked files take priority and point to the installer. Release failures alone lead to a
        // retry.
        return new q(blocked.Count == 0 && !flag2, repaired, blocked, text, (blocked.Count > 0) ? "start_from_installer" : (flag2 ? "retry" : null), repaired.Count > 0);
    }

    private async Task<(string message, int failures)> RepairGameFilesAsync(IReadOnlyList<string>? only, List<string> repaired, List<Q> blocked, CancellationToken cancellationToken)
    {
        if (_gameFiles == null)
        {
            return (message: "", failures: 0);
        }
        IReadOnlyList<string>? removeEntries;
        if (only != null && only.Count != 0)
        {
            List<string> list = new List<string>();
            list.AddRange(only.Where((string name) => name.StartsWith("game/", StringComparison.OrdinalIgnoreCase)).Select((string name) => name.Substring("game/".Length)));
            IReadOnlyList<string> readOnlyList = new ReadOnlyListWrapper<string>(list);
            removeEntries = readOnlyList;
        }
        else
        {
            removeEntries = null;
        }
        IReadOnlyList<string>? only2 = removeEntries;
        // A selection with no "game/" entries skips the release sync entirely. Passing null here
        // would instead sync every release file. Entries are not trimmed or slash-normalised here,
        // unlike in SelectFilesToRepair.
        if (only != null && only.Count > 0 && only2!.Count == 0)
        {
            return (message: "", failures: 0);
        }
        ReleaseReport report;
        try
        {
            report = await _gameFiles.SyncGameFiles(only2, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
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
        int fixedCount = report.GetItems().Count((ReleaseInfo f) => f.GetIsActive());
        _log.WriteInfo(Messages.Sy() + fixedCount + Messages.Sw() + (report.GetItems().Count - fixedCount) + Messages.SZ());
        return CollectRetailFailures(report.GetItems(), repaired, blocked);
    }

    internal static (string message, int failures) CollectRetailFailures(IReadOnlyList<ReleaseInfo> files, List<string> repaired, List<Q> blocked)
    {
        List<ReleaseInfo> list2 = new List<ReleaseInfo>();
        foreach (ReleaseInfo item in files)
        {
            if (item.GetIsActive())
            {
                repaired.Add("game/" + item.GetTitle());
                continue;
            }
            string text2 = item.GetOwner();
            // These four reasons are shown to the player as blocked files. Any other failure is
            // collected as a release failure.
            if (text2 == Messages.kG() || text2 == Messages.kg() || text2 == Messages.kH() || text2 == Messages.kh())
            {
                blocked.Add(new Q("game/" + item.GetTitle(), item.GetOwner()));
            }
            else
            {
                list2.Add(item);
            }
        }
        // Counts every failed item, including the blocked ones. Example: three failed, two with a
        // blocking reason, gives num2 = 3 but failures = 1.
        int num2 = files.Count((ReleaseInfo f) => !f.GetIsActive());
        if (num2 == 0 && list2.Count == 0)
        {
            return (message: "", failures: 0);
        }
        List<string> list3 = new List<string>(2);
        if (num2 > 0)
        {
            list3.Add(Messages.kI() + CountFiles(num2) + Messages.ki() + Messages.bk() + string.Join(Messages.cL(), files.Where((ReleaseInfo f) => !f.GetIsActive()).Take(4).Select((ReleaseInfo f) => FileName(f.GetTitle()))) + Messages.Ks());
        }
        if (list2.Count > 0)
        {
            // Only the first unrecognised failure's note is shown. With three such failures the
            // message adds the note and a count of 2 more.
            list3.Add(list2[0].GetNote() ?? "");
            if (list2.Count > 1)
            {
                list3.Add(Messages.bk() + (list2.Count - 1) + Messages.kJ());
            }
        }
        // Empty parts, such as a missing note, are dropped before joining.
        return (message: string.Join(Messages.bK(), list3.Where((string m) => m.Length > 0)), failures: list2.Count);
    }

    private IReadOnlyList<PackageEntry> SelectFilesToRepair(UpdatePackage manifest, IReadOnlyList<string>? only, List<Q> blocked)
    {
        Dictionary<string, PackageEntry> dictionary = new Dictionary<string, PackageEntry>(StringComparer.OrdinalIgnoreCase);
        // Unsafe paths are never repaired. When the manifest repeats a path, compared without
        // case, the later entry wins.
        foreach (PackageEntry f2 in manifest.C)
        {
            if (PackageSource.IsSafeRelativePath(f2.A))
            {
                dictionary[f2.A] = f2;
            }
        }
        // No selection means every safe manifest file.
        if (only == null || only.Count == 0)
        {
            return dictionary.Values.ToList();
        }
        List<PackageEntry> list = new List<PackageEntry>(only.Count);
        foreach (string item in only)
        {
            // Null becomes empty, and backslashes become slashes, before matching.
            string text = (item ?? string.Empty).Trim().Replace('\\', '/');
            if (text.StartsWith("game/", StringComparison.OrdinalIgnoreCase))
            {
                string relative = text.Substring("game/".Length, text.Length - "game/".Length);
                MergeConflict? obj = KnownFiles.FirstOrDefault((MergeConflict c) => c.GetBasePath().Equals(relative, StringComparison.OrdinalIgnoreCase));
                // A "game/" name with no manifest path can't be restored from the manifest.
                if (obj?.ManifestPath == null)
                {
                    blocked.Add(new Q(text, Messages.kj()));
                    continue;
                }
                text = obj.ManifestPath;
            }
            // Names the manifest doesn't list are blocked rather than dropped silently. The log
            // shows the name as given.
            if (!dictionary.TryGetValue(text, out var value))
            {
                _log.WriteWarning("repair: manifest no longer lists " + item + " — ignoring it.");
                blocked.Add(new Q(text, Messages.kL()));
            }
            else if (!list.Contains(value))
            {
                list.Add(value);
            }
        }
        return list;
    }

    private async Task<Q?> RestoreFileAsync(PackageEntry file, string destination, CancellationToken cancellationToken)
    {
        // Content is written and verified under a side name first, so the real file is replaced
        // only by a copy that matches the manifest, and never by a partial one.
        string path = destination + ".repairing";
        try
        {
            if (!await _merger.TryMergeAsync(file, path, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
            {
                return new Q(file.A, Messages.sA());
            }
            VerifyResult m = await UpdateService.VerifyFileAsync(path, file, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (m.A() != SyncRole.Primary)
            {
                _log.WriteError(Messages.Ky() + file.A + Messages.sa(), null);
                return new Q(file.A, Messages.kg());
            }
            File.Move(path, destination, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            string text = ((ex is UnauthorizedAccessException) ? Messages.kH() : Messages.kh());
            _log.WriteWarning(Messages.sB() + file.A + Messages.aO() + text + Messages.aO() + ex.Message);
            return new Q(file.A, text);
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

    private async Task RepairCoreFilesAsync(UpdatePackage manifest, IReadOnlyList<string>? only, List<string> repaired, List<Q> blocked, CancellationToken cancellationToken)
    {
        foreach (MergeConflict coreFile in KnownFiles)
        {
            // Skips files with no manifest source and, when a selection is given, files not named
            // in it.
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
            string targetPath = Path.Combine(_install.InstallPath(), coreFile.GetBasePath());
            VerifyResult current = await UpdateService.VerifyFileAsync(targetPath, entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (current.A() == SyncRole.Primary)
            {
                continue;
            }
            VerifyResult source = await UpdateService.VerifyFileAsync(sourcePath, entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The source copy must match the manifest itself, or copying would spread a bad file.
            if (source.A() != SyncRole.Primary)
            {
                blocked.Add(new Q("game/" + coreFile.GetBasePath(), Messages.SQ()));
                continue;
            }
            try
            {
                File.Copy(sourcePath, targetPath, overwrite: true);
                repaired.Add("game/" + coreFile.GetBasePath());
                _log.WriteInfo(Messages.Sq() + coreFile.GetBasePath() + Messages.SR());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                blocked.Add(new Q("game/" + coreFile.GetBasePath(), (ex is UnauthorizedAccessException) ? Messages.kH() : Messages.kh()));
            }
        }
    }

    private static bool IsRequested(IReadOnlyList<string> only, MergeConflict coreFile)
    {
        foreach (string item in only)
        {
            string text = (item ?? string.Empty).Trim().Replace('\\', '/');
            // A core file may be named either by its manifest path or by its "game/" path.
            if (text.Equals(coreFile.ManifestPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (text.Equals("game/" + coreFile.GetBasePath(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private async Task<(UpdatePackage? manifest, string? manifestError)> LoadManifestAsync(CancellationToken cancellationToken)
    {
        // Without any key the manifest is never fetched.
        if (!_packageSource.HasAnyKey())
        {
            return (manifest: null, manifestError: "couldn't reach the update server");
        }
        FetchResult item = await _fetcher.FetchAsync(_localVersion, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (item.GetError() != null || item.GetContent() == null)
        {
            return (manifest: null, manifestError: item.GetError() ?? "no update file");
        }
        UpdatePackage? file = _packageSource.Parse(item.GetContent(), out var reason);
        if (file == null)
        {
            _log.WriteError("local: couldn't read the update info from " + item.GetUrl() + (" — " + reason), null);
            return (manifest: null, manifestError: "couldn't read the update info (" + reason + ")");
        }
        // The manifest must be for exactly this version (ordinal comparison). A manifest for
        // another version is rejected, not used.
        if (!string.Equals(file.A, _localVersion, StringComparison.Ordinal))
        {
            _log.WriteWarning("local: update info for " + _localVersion + " doesn't match " + file.A);
            return (manifest: null, manifestError: "update info for " + _localVersion + Messages.SN());
        }
        return (manifest: file, manifestError: null);
    }

    private string ToFullPath(string relativePath)
    {
        // Manifest paths use forward slashes and are converted to the platform separator.
        return Path.Combine(_gameDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
    }

    private static PackageEntry? FindEntry(UpdatePackage? manifest, string path)
    {
        if (manifest == null)
        {
            return null;
        }
        // Lookup ignores case. When paths repeat, the first entry wins.
        return manifest.C.FirstOrDefault((PackageEntry f) => f.A.Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    private static string StatusFor(SyncRole status)
    {
        return status switch
        {
            SyncRole.Primary => "ok", 
            SyncRole.Tertiary => Messages.kl(), 
            SyncRole.Quaternary => Messages.kM(), 
            _ => Messages.KJ(), 
        };
    }

    /// <summary>
    /// Returns the text after the last slash, e.g. "game/x/a.big" gives "a.big". Backslashes are
    /// not split.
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

    private static string CountFiles(int count)
    {
        // 1 gives "1 file", while 0 gives "0 files".
        if (count != 1)
        {
            return $"{count} files";
        }
        return "1 file";
    }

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

    private static bool IsProcessRunning(string processName)
    {
        Process[] processesByName = Process.GetProcessesByName(processName);
        try
        {
            Process[] array = processesByName;
            foreach (Process process in array)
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
            Process[] array = processesByName;
            foreach (Process process2 in array)
            {
                process2.Dispose();
            }
        }
    }
}
