/*
 * Checks a release endpoint for a newer build, downloads the package manifest and its files into a
 * per-version folder under the cache, and starts an external updater process to apply them.
 * CheckForUpdateAsync compares dotted versions and calls StagePackageAsync. That method validates
 * the manifest, fetches each file through TryDownloadAsync and DownloadAndVerifyAsync, and writes
 * the update plan last through WriteManifestAsync. The plan file is the marker for a finished
 * staging run: FindValidStagedDirectory accepts only folders that contain it, and LaunchUpdater
 * passes its path to the updater. CleanupStaleDirectories and TakeFailedUpdateReport clear files
 * left from earlier runs, and Progress receives counts while staging runs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using App.Configuration;
using App.Matches;
using App.Windowing;
using Localization;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Update;

namespace App.Telemetry;

/// <summary>
/// 游戏更新：查询发布信息 → 版本比较 → 下载清单与文件 → SHA-256 校验 →
/// 写入更新计划 → 启动更新程序。下载失败不影响当前安装。
/// </summary>
public sealed partial class UpdateService : IMerger
{
    /// <summary>更新计划文件名。</summary>
    public const string UpdatePlanFileName = "update-plan.json";
    /// <summary>单文件下载最大尝试次数。</summary>
    private const int MaxDownloadAttempts = 3;

    private readonly ShellApiClient _apiClient;
    /// <summary>
    /// The injected client fetches only the manifest in StagePackageAsync, so that request keeps
    /// whatever timeout the caller configured.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>blob 下载专用 client：无总超时（避免吊死），由单个文件级 60s 无进度看门狗兜底。</summary>
    private readonly HttpClient _blobHttpClient;
    private readonly PackageSource _source;
    private readonly GameInstall _install;
    private readonly ShellSettings _settings;
    private readonly ILogSink _logger;

    public UpdateService(ShellApiClient apiClient, HttpClient httpClient, PackageSource source, GameInstall install, ShellSettings settings, ILogSink logger)
    {
        _apiClient = apiClient;
        _httpClient = httpClient;
        // This client is built here and not shared, so its infinite timeout applies only to file
        // downloads. DownloadAndVerifyAsync limits stalls with its own per-read watchdog instead.
        _blobHttpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        _source = source;
        _install = install;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Invoked from StagePackageAsync after ConfigureAwait(false) continuations, so it may run on a
    /// thread-pool thread. When null, no progress is reported.
    /// </summary>
    public Action<UpdateProgress>? Progress { get; set; }

    /// <summary>更新暂存根目录。</summary>
    public string WorkRoot => Path.Combine(_install.CacheMetaPath(), Messages.UpdateDirectoryName);

    /// <summary>应用更新的目标根目录。</summary>
    public static string BaseDirectoryPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, Messages.BaseDirectoryRelativePath));

    /// <summary>
    /// 查找带有效更新计划与非空暂存载荷的暂存目录；损坏的暂存目录直接丢弃。
    /// </summary>
    public string? FindValidStagedDirectory()
    {
        try
        {
            if (!Directory.Exists(WorkRoot))
            {
                return null;
            }

            // Returns the first folder that passes every check. The order comes from the file
            // system, so if several folders are valid, this code does not decide which one wins.
            foreach (var candidate in Directory.EnumerateDirectories(WorkRoot))
            {
                // A folder without a plan is skipped but not deleted. This can be a staging run
                // that failed part way, whose downloaded files are reused by a later
                // StagePackageAsync for the same version.
                if (!File.Exists(Path.Combine(candidate, Messages.PlanFileName)))
                {
                    continue;
                }

                var stagingDir = Path.Combine(candidate, Messages.StagingDirectoryName);
                // A plan with a missing or empty payload folder cannot be applied, so the whole
                // candidate folder is removed.
                if (!Directory.Exists(stagingDir) || !Directory.EnumerateFileSystemEntries(stagingDir).Any())
                {
                    _logger.WriteInfo(Messages.StagingMissingPrefix + candidate + Messages.StagingMissingSuffix);
                    try
                    {
                        Directory.Delete(candidate, true);
                    }
                    catch
                    {
                        // 损坏暂存删除失败不影响主流程。
                    }

                    continue;
                }

                try
                {
                    using var stream = File.OpenRead(Path.Combine(candidate, Messages.PlanFileName));
                    // The plan is deserialized only to prove it parses. A JSON null literal also
                    // counts as corrupt, because the thrown JsonException reaches the catch below.
                    if (JsonSerializer.Deserialize<UpdateManifest>(stream) == null)
                    {
                        throw new JsonException(Messages.ManifestEmpty);
                    }
                }
                catch (Exception exception)
                {
                    _logger.WriteWarning(Messages.ManifestCorruptPrefix + candidate + Messages.MessageSeparator() + exception.Message);
                    try
                    {
                        Directory.Delete(candidate, true);
                    }
                    catch
                    {
                        // 损坏暂存删除失败不影响主流程。
                    }

                    continue;
                }

                return candidate;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.WriteWarning(Messages.StagedCheckFailedPrefix + exception.Message);
        }

        return null;
    }

    /// <summary>
    /// 清理暂存根下的残留目录。<paramref name="keepPath"/> 非空时保留该目录。
    /// </summary>
    public void CleanupStaleDirectories(string? keepPath = null)
    {
        try
        {
            if (!Directory.Exists(WorkRoot))
            {
                return;
            }

            foreach (var candidate in Directory.EnumerateDirectories(WorkRoot))
            {
                // Paths are compared as full strings, ignoring case, so keepPath must have the
                // form WorkRoot plus folder name, as returned by FindValidStagedDirectory or
                // StagePackageAsync. With a null keepPath, every subfolder is deleted.
                if (keepPath == null || !string.Equals(candidate, keepPath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Directory.Delete(candidate, true);
                    }
                    catch
                    {
                        // 旧暂存删除失败不影响主流程。
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.WriteWarning(Messages.CleanupFailedPrefix + exception.Message);
        }
    }

    /// <summary>
    /// 读取并删除一次性的待处理结果文件。
    /// </summary>
    public PendingPlan? TakeFailedUpdateReport()
    {
        // The report is read from the updater's folder under BaseDirectoryPath, not from WorkRoot.
        var filePath = Path.Combine(BaseDirectoryPath, Messages.UpdaterDirectoryName, Messages.PendingPlanFileName);
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            var report = JsonSerializer.Deserialize<PendingPlan>(File.ReadAllText(filePath));
            try
            {
                // The file is deleted before returning, so each report is handed out at most once.
                // A file holding JSON null is also deleted, and null is returned.
                File.Delete(filePath);
            }
            catch
            {
                // 删除失败不影响读取结果。
            }

            if (report != null)
            {
                _logger.WriteWarning($"{Messages.PendingPlanPrefix}{report.Version}{Messages.PendingPlanCodeLabel}{report.Attempts}{Messages.DetailSeparator()}{report.Reason}");
            }

            return report;
        }
        catch (Exception exception)
        {
            // A report that cannot be read or parsed is deleted as well, so the same bad file does
            // not produce a warning on every start.
            _logger.WriteWarning(Messages.PendingPlanReadFailedPrefix + filePath + Messages.MessageSeparator() + exception.Message);
            try
            {
                File.Delete(filePath);
            }
            catch
            {
                // 删除失败不影响主流程。
            }

            return null;
        }
    }

    /// <summary>
    /// 查询发布信息并按点分整数逐段比较版本；需要更新时下载并暂存。
    /// </summary>
    public async Task<UpdateResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (_settings.DisableUpdateCheck)
        {
            _logger.WriteInfo(Messages.UpdateCheckDisabled);
            // With checks disabled, the result looks like an up-to-date install and all version
            // fields are null.
            return new UpdateResult(UpdateOutcome.UpToDate, null, null, null, null);
        }

        UpdateInfo? release;
        try
        {
            // Only these three exception types become a Failed result. A cancelled token surfaces
            // as TaskCanceledException, so it also returns Failed instead of throwing.
            release = await _apiClient.GetReleaseAsync(_settings.UpdateChannel, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or ApiException)
        {
            _logger.WriteWarning(Messages.UpdateCheckFailedPrefix + exception.Message);
            return new UpdateResult(UpdateOutcome.Failed, null, null, null, exception.Message);
        }

        if (release == null)
        {
            return new UpdateResult(UpdateOutcome.Failed, null, null, null, Messages.ReleaseInfoEmpty);
        }

        var currentVersion = _settings.ClientVersion;
        // The minimum is checked before the current version. Example: client 1.2, minimum 1.3,
        // current 1.5 gives UpdateRequired. This outcome is returned even when staging fails, with
        // a null path and the stage-failed message.
        if (CompareVersions(currentVersion, release.Minimum) < 0)
        {
            _logger.WriteWarning(Messages.UpdateFoundPrefix + currentVersion + Messages.MinimumVersionLabel + release.Minimum);
            var requiredPath = await StagePackageAsync(release, cancellationToken).ConfigureAwait(false);
            if (requiredPath == null)
            {
                _logger.WriteError(Messages.RequiredUpdateStageFailed, null);
            }

            return new UpdateResult(UpdateOutcome.UpdateRequired, release.Current, release.Minimum, requiredPath, requiredPath == null ? Messages.StageFailedMessage : null);
        }

        // Missing segments count as 0, so client 1.5.0 against current 1.5 compares equal and is
        // up to date.
        if (CompareVersions(currentVersion, release.Current) >= 0)
        {
            return new UpdateResult(UpdateOutcome.UpToDate, release.Current, release.Minimum, null, null);
        }

        // Reached only when the client is at or above the minimum but below current, so the update
        // is optional. A staging failure then yields Failed instead of UpdateRequired.
        var stagingPath = await StagePackageAsync(release, cancellationToken).ConfigureAwait(false);
        return stagingPath == null
            ? new UpdateResult(UpdateOutcome.Failed, release.Current, release.Minimum, null, Messages.StageFailedMessage)
            : new UpdateResult(UpdateOutcome.Staged, release.Current, release.Minimum, stagingPath, null);
    }

    /// <summary>
    /// 下载清单 → 逐文件下载并校验 → 写入更新计划，返回暂存目录；失败返回 null。
    /// </summary>
    private async Task<string?> StagePackageAsync(UpdateInfo release, CancellationToken cancellationToken)
    {
        // If the package source reports no key, staging stops before any network request is made.
        if (!_source.HasAnyKey)
        {
            _logger.WriteError(Messages.PackageSourceUnavailable, null);
            return null;
        }

        if (string.IsNullOrWhiteSpace(release.ManifestUrl))
        {
            _logger.WriteWarning(Messages.ManifestUrlMissing);
            return null;
        }

        string json;
        try
        {
            json = await _httpClient.GetStringAsync(release.ManifestUrl, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            _logger.WriteWarning(Messages.ManifestDownloadFailedPrefix() + exception.Message);
            return null;
        }

        // Parse reports its reason through error. The reason goes to ReportAbortAsync, which only
        // logs it.
        var package = _source.Parse(json, out var error);
        if (package == null)
        {
            await ReportAbortAsync(error, release.Current, cancellationToken).ConfigureAwait(false);
            return null;
        }

        // This is an exact ordinal string match, not CompareVersions. A manifest saying 1.5.0 for
        // a release of 1.5 is rejected here, even though the two compare equal elsewhere.
        if (!string.Equals(package.Version, release.Current, StringComparison.Ordinal))
        {
            _logger.WriteError($"{Messages.ManifestVersionMismatchPrefix}{package.Version}{Messages.ManifestVersionExpectedLabel}{release.Current}{Messages.ManifestVersionMismatchSuffix}", null);
            return null;
        }

        if (!string.IsNullOrEmpty(package.MinimumShellVersion) && CompareVersions(_settings.ClientVersion, package.MinimumShellVersion) < 0)
        {
            _logger.WriteWarning($"{Messages.ShellTooOldPrefix}{_settings.ClientVersion}{Messages.ShellTooOldMiddle}{Messages.ShellTooOldRequiredLabel}{package.MinimumShellVersion}{Messages.ShellTooOldSuffix}");
            return null;
        }

        // The folder is named by the version and reused across attempts. Files already in the
        // staging subfolder are not cleared, and DownloadAndVerifyAsync overwrites them.
        var directory = GetVersionDirectory(package.Version);
        try
        {
            Directory.CreateDirectory(directory);
            // The old plan is removed first, so while this run is in progress or after it fails,
            // FindValidStagedDirectory will not treat the folder as complete.
            DeleteFileQuietly(Path.Combine(directory, Messages.PlanFileName));
            // Files matching the stale-file pattern are removed anywhere below the version folder,
            // including inside the staging subfolder.
            foreach (var staleFile in Directory.EnumerateFiles(directory, Messages.StaleFilePattern, SearchOption.AllDirectories))
            {
                DeleteFileQuietly(staleFile);
            }

            var completed = 0;
            long bytesDone = 0;
            var total = package.Files.Count;
            // Byte totals come from the sizes declared in the manifest, and progress advances one
            // whole file at a time. Example: files of 10 and 30 bytes report 0/40, then 10/40,
            // then 40/40.
            var bytesTotal = package.Files.Sum(file => file.SizeBytes);
            Progress?.Invoke(new UpdateProgress(package.Version, 0, total, 0, bytesTotal));

            foreach (var file in package.Files)
            {
                // Paths are checked one by one as the loop reaches them. An unsafe path found
                // midway deletes the whole version folder, including files already downloaded.
                if (!PackageSource.IsSafeRelativePath(file.RelativePath))
                {
                    _logger.WriteError(Messages.UnsafePathPrefix + file.RelativePath + Messages.UnsafePathSuffix, null);
                    await ReportAbortAsync(Messages.UnsafePathReason, package.Version, cancellationToken).ConfigureAwait(false);
                    Directory.Delete(directory, true);
                    return null;
                }

                // On a download failure, the folder and the finished files stay on disk without a
                // plan, so a later run can reuse them or CleanupStaleDirectories can remove them.
                if (!await TryDownloadAsync(file, Path.Combine(directory, Messages.StagingDirectoryName, file.RelativePath), cancellationToken).ConfigureAwait(false))
                {
                    _logger.WriteWarning($"{Messages.DownloadFailedPrefix}{package.Version}{Messages.DownloadFailedProgressLabel}{completed}{Messages.ProgressSeparator}{total}{Messages.DownloadFailedProgressSuffix}" + Messages.DownloadAbortedSuffix);
                    return null;
                }

                completed++;
                bytesDone += file.SizeBytes;
                Progress?.Invoke(new UpdateProgress(package.Version, completed, total, bytesDone, bytesTotal));
            }

            // Deletion paths are validated only after every file has downloaded. An unsafe entry
            // still discards the whole folder.
            foreach (var deletion in package.Deletions)
            {
                if (!PackageSource.IsSafeRelativePath(deletion))
                {
                    _logger.WriteError(Messages.UnsafeDeletionPrefix + deletion + Messages.UnsafePathSuffix, null);
                    Directory.Delete(directory, true);
                    return null;
                }
            }

            // The plan is written last. Its presence is what marks this folder as ready for
            // FindValidStagedDirectory and LaunchUpdater.
            await WriteManifestAsync(package, directory, cancellationToken).ConfigureAwait(false);
            _logger.WriteInfo($"{Messages.StagedPrefix}{package.Version}{Messages.StagedPathLabel}{directory}{Messages.StagedSuffix}");
            return directory;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.WriteError(Messages.StagingFailedPrefix + exception.Message, null);
            return null;
        }
    }

    /// <summary>
    /// 下载单个文件，最多 <see cref="MaxDownloadAttempts"/> 次尝试：HTTP/网络或校验不匹配重试，
    /// 退避等待 2s、4s；全部用尽返回 false。
    /// </summary>
    public async Task<bool> TryDownloadAsync(PackageEntry entry, string path, CancellationToken cancellationToken)
    {
        // The parent folder of the target is created once, before any attempt. The temporary file
        // is written beside the target in that folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        for (var attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            try
            {
                // False from DownloadAndVerifyAsync means a hash mismatch. That case is logged and
                // falls through to the backoff, just like a thrown error.
                if (await DownloadAndVerifyAsync(entry, path, cancellationToken).ConfigureAwait(false))
                {
                    return true;
                }

                _logger.WriteWarning($"{entry.RelativePath}{Messages.AttemptVerifyFailedLabel}{attempt}{Messages.AttemptSeparator}{MaxDownloadAttempts}");
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
            {
                _logger.WriteWarning($"{entry.RelativePath}{Messages.AttemptFailedLabel}{attempt}{Messages.AttemptSeparator}{MaxDownloadAttempts}{Messages.ErrorSeparator}{exception.Message}");
                // A thrown error on the third attempt ends the method here. The final log line
                // below is reached only when the last attempt failed verification.
                if (attempt == MaxDownloadAttempts)
                {
                    _logger.WriteError($"{Messages.FilePrefix}{entry.RelativePath}{Messages.RetriesExhaustedLabel}{MaxDownloadAttempts}{Messages.DetailSeparator()}{exception.Message}", null);
                    return false;
                }
            }

            if (attempt == MaxDownloadAttempts)
            {
                break;
            }

            // 未达重试上限则退避后继续；退避等待被取消同样整体失败。
            try
            {
                // The wait is attempt × 2 seconds: 2s after attempt 1 and 4s after attempt 2, with
                // no wait after attempt 3.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Once the token is cancelled, this delay throws at once. A cancellation seen
                // during a download therefore ends the retries here with false instead of an
                // exception.
                return false;
            }
        }

        _logger.WriteError($"{Messages.FilePrefix}{entry.RelativePath}{Messages.RetriesExhaustedLabel}{MaxDownloadAttempts}{Messages.RetriesExhaustedSuffix}", null);
        return false;
    }

    /// <summary>
    /// 单次下载尝试：流式读取并同步累积 SHA-256（128KB 缓冲），每次读取设无进度看门狗；
    /// 校验一致后把临时文件移到目标路径，不一致删除临时文件并返回 false。
    /// </summary>
    private async Task<bool> DownloadAndVerifyAsync(PackageEntry entry, string targetPath, CancellationToken cancellationToken)
    {
        // Data goes to a temporary file first, so a failed or mismatched attempt never replaces an
        // existing target.
        var tempPath = targetPath + Messages.TempFileSuffix;
        // Reading only the headers lets the body be streamed in chunks instead of buffered whole
        // in memory.
        using var response = await _blobHttpClient.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which TryDownloadAsync counts as a
        // failed attempt and retries.
        response.EnsureSuccessStatusCode();

        string actual;
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        {
            await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            {
                using var sha256 = SHA256.Create();
                var buffer = new byte[128 * 1024];
                while (true)
                {
                    // A new linked source is created for each read, so the 60-second limit
                    // restarts after every chunk. A slow download that keeps making progress is
                    // not cut off, but a read that stalls is.
                    using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    watchdog.CancelAfter(InactivityTimeout);
                    var read = await input.ReadAsync(buffer, watchdog.Token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    // The hash is fed the same bytes that are written to disk, so the file never
                    // has to be read a second time to verify it.
                    sha256.TransformBlock(buffer, 0, read, null, 0);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }

                sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // Lowercase hex is produced, but the comparison below ignores case either way.
                // Only the hash is checked here, not the declared size.
                actual = Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
            }
        }

        if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.WriteWarning($"{entry.RelativePath}{Messages.HashMismatchLabel}{actual}{Messages.ExpectedLabel}{entry.Sha256}");
            DeleteFileQuietly(tempPath);
            return false;
        }

        // Overwrite is enabled, so a target left by an earlier staging run of the same version is
        // replaced.
        File.Move(tempPath, targetPath, true);
        return true;
    }

    /// <summary>
    /// 单文件无进度（连接无下载进度）超时。
    /// </summary>
    private static readonly TimeSpan InactivityTimeout = TimeSpan.FromSeconds(60);

    /// <summary>文件存在、尺寸相符且哈希一致时返回 true。</summary>
    private static async Task<bool> IsVerifiedAsync(string path, PackageEntry entry, CancellationToken cancellationToken)
    {
        // Only Verified counts. Missing, WrongSize and WrongHash all return false.
        var result = await VerifyFileAsync(path, entry, cancellationToken).ConfigureAwait(false);
        return result.Status == SyncRole.Verified;
    }

    /// <summary>
    /// 校验本地文件：先比较尺寸，再流式计算 SHA-256 与清单比对。
    /// </summary>
    public static async Task<VerifyResult> VerifyFileAsync(string path, PackageEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var info = new FileInfo(path);
        // A missing file and a file that cannot be read both return Missing. A size difference
        // returns WrongSize. A hash difference returns WrongHash. Only Verified means a match.
        if (!info.Exists)
        {
            return new VerifyResult(SyncRole.Missing, entry.SizeBytes, 0L, null);
        }

        long actualSize;
        try
        {
            // The file can vanish or become unreadable between the existence check and reading its
            // length. That is reported as Missing with the error text.
            actualSize = info.Length;
        }
        catch (IOException exception)
        {
            return new VerifyResult(SyncRole.Missing, entry.SizeBytes, 0L, exception.Message);
        }

        // Size is compared before hashing, so a file of the wrong length is rejected without being
        // read.
        if (actualSize != entry.SizeBytes)
        {
            return new VerifyResult(SyncRole.WrongSize, entry.SizeBytes, actualSize, null);
        }

        try
        {
            // The sharing flags let other processes keep writing to or deleting the file while it
            // is hashed.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 128 * 1024, useAsync: true);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            return string.Equals(Convert.ToHexString(hash).ToLowerInvariant(), entry.Sha256, StringComparison.OrdinalIgnoreCase)
                ? new VerifyResult(SyncRole.Verified, entry.SizeBytes, actualSize, null)
                : new VerifyResult(SyncRole.WrongHash, entry.SizeBytes, actualSize, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new VerifyResult(SyncRole.Missing, entry.SizeBytes, actualSize, exception.Message);
        }
    }

    private void DeleteFileQuietly(string path)
    {
        try
        {
            // Only IO and access errors are logged. Other exception types propagate to the caller.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.WriteWarning(Messages.DeleteFailedPrefix + path + Messages.MessageSeparator() + exception.Message);
        }
    }

    /// <summary>写入更新计划：目标目录、暂存目录、文件与删除列表及重启路径。</summary>
    private async Task WriteManifestAsync(UpdatePackage package, string directory, CancellationToken cancellationToken)
    {
        // The plan holds absolute paths for the install and staged roots, plus file and deletion
        // paths relative to them. The relaunch path is an empty string when the process path is
        // unknown.
        var manifest = new UpdateManifest
        {
            Version = package.Version,
            InstallRoot = BaseDirectoryPath,
            StagedFilesRoot = Path.Combine(directory, Messages.StagingDirectoryName),
            Files = package.Files.Select(file => file.RelativePath).ToArray(),
            DeletePaths = package.Deletions,
            RelaunchExecutable = Environment.ProcessPath ?? string.Empty,
        };

        // File.Create truncates any existing plan, so a rewrite fully replaces the old content.
        await using var stream = File.Create(Path.Combine(directory, Messages.PlanFileName));
        await JsonSerializer.SerializeAsync(stream, manifest, PlatformJson.Options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>启动更新程序应用暂存目录中的更新计划，并传入当前进程 ID。</summary>
    public bool LaunchUpdater(string stagingDirectory)
    {
        // The updater must already exist in its folder under BaseDirectoryPath. It is not part of
        // the staged files.
        var updaterPath = Path.Combine(BaseDirectoryPath, Messages.UpdaterDirectoryName, Messages.UpdaterExecutableName);
        if (!File.Exists(updaterPath))
        {
            _logger.WriteError(Messages.UpdaterMissingPrefix + updaterPath + Messages.UpdaterMissingSuffix, null);
            return false;
        }

        try
        {
            // With UseShellExecute off and ArgumentList used, each argument is passed on its own,
            // so a plan path that contains spaces stays one argument.
            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                WorkingDirectory = Path.GetDirectoryName(updaterPath),
                UseShellExecute = false,
                ArgumentList = { Messages.ApplyArgument, Path.Combine(stagingDirectory, Messages.PlanFileName), Messages.ParentProcessArgument },
            };
            // The process ID is formatted with the invariant culture, so the updater always
            // receives plain ASCII digits.
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            // True means only that the process started. Its exit and result are not awaited here.
            Process.Start(startInfo);
            _logger.WriteInfo(Messages.UpdaterStarted);
            return true;
        }
        catch (Exception exception) when (exception is IOException or Win32Exception)
        {
            _logger.WriteError(Messages.UpdaterStartFailedPrefix + exception.Message, null);
            return false;
        }
    }

    private Task ReportAbortAsync(string? reason, string? version, CancellationToken cancellationToken)
    {
        // The method only logs and returns an already completed task. A null reason or version is
        // concatenated as empty text.
        _logger.WriteError(Messages.UpdateAbortedPrefix + reason + Messages.UpdateAbortedVersionLabel + version, null);
        return Task.CompletedTask;
    }

    private string GetVersionDirectory(string version)
    {
        // The version string from the manifest becomes the folder name without any change.
        return Path.Combine(WorkRoot, version);
    }

    /// <summary>按点分整数逐段比较版本号，缺失段视为 0。</summary>
    internal static int CompareVersions(string? left, string? right)
    {
        var leftParts = ParseVersionParts(left);
        var rightParts = ParseVersionParts(right);
        // The loop runs to the longer part list. Example: 1.10 against 1.9 gives [1,10] against
        // [1,9], the second segment gives 10 > 9, and the result is positive. 1.2 against 1.2.0
        // pads with 0 and returns 0.
        for (var index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
        {
            var leftPart = index < leftParts.Length ? leftParts[index] : 0;
            var rightPart = index < rightParts.Length ? rightParts[index] : 0;
            if (leftPart != rightPart)
            {
                // Int32.CompareTo returns the sign of the first differing segment, and callers
                // test only whether the result is below, at or above zero.
                return leftPart.CompareTo(rightPart);
            }
        }

        return 0;
    }

    /// <summary>拆分点分版本号，无法解析的段视为 0。</summary>
    internal static int[] ParseVersionParts(string? value)
    {
        // Null or blank input yields no segments, which compares equal to 0 or 0.0.
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Segments that fail to parse become 0. Example: 1.2-beta gives [1,0], and 1..3 gives
            // [1,0,3]. A leading sign or surrounding whitespace is accepted, so -1 parses as -1.
            return value.Split('.', StringSplitOptions.None)
                .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0)
                .ToArray();
        }

        return Array.Empty<int>();
    }
}
