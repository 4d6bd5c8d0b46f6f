using System.Text;
using App.Services;
using App.Windowing;
using Localization;

namespace App.Configuration;

/// <summary>
/// Builds a support bundle in a fixed order: a text report, recent logs, then specific root and
/// subfolder files. Local files are removed only when deleteLocalAfterSuccess is set.
/// </summary>
public sealed class SupportBundleCollector
{
    private static readonly string[] ReportedRootFiles = [Messages.JB(), Messages.V(), Messages.Jb(), Messages.JC(), Messages.ij(), Messages.J(), Messages.K(), Messages.j(), Messages.Ja(), Messages.Jc(), Messages.IA(), Messages.Ib(), Messages.Ia(), Messages.iC(), Messages.ic(), Messages.hc(), Messages.hD(), Messages.NL()];
    internal const int MaxListedFiles = 12;
    internal static readonly TimeSpan WriteTimeTolerance = TimeSpan.FromSeconds(2);

    private readonly ShellApiClient _remoteClient;
    private readonly GameInstall _installLayout;
    private readonly ILogSink _log;
    private readonly bool _deleteLocalAfterSuccess;
    private readonly Func<bool> _gameRootMayBeInUse;

    public SupportBundleCollector(
        ShellApiClient remoteClient,
        GameInstall installLayout,
        ILogSink log,
        bool deleteLocalAfterSuccess = false,
        Func<bool>? gameRootMayBeInUse = null)
    {
        _remoteClient = remoteClient;
        _installLayout = installLayout;
        _log = log;
        _deleteLocalAfterSuccess = deleteLocalAfterSuccess;
        // By default, the check for the game being in use asks ProcessDetector. Tests or callers
        // can supply their own check.
        _gameRootMayBeInUse = gameRootMayBeInUse ?? (static () => ProcessDetector.IsRunningOrDuplicate());
    }

    public async Task CollectAsync(Guid bundleId, DateTimeOffset? cutoff, CancellationToken cancellationToken = default)
    {
        // Set only once everything, the uninstaller log last, has been sent; the finally block
        // cleans up local files only then.
        bool collected = false;
        try
        {
            // The report is uploaded first, so a case has its system summary even if a later file
            // upload throws.
            await UploadReportAsync(bundleId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            IReadOnlyList<string> recentFiles = GetRecentFiles(_installLayout.InstallPath(), cutoff, out var count);
            if (count > 0)
            {
                _log.WriteInfo($"{Messages.Tm()}{count}{Messages.TN()}");
            }

            foreach (string item in recentFiles)
            {
                if (await UploadFileAsync(bundleId, Messages.Tn(), item, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                {
                    try
                    {
                        // Renaming an uploaded log with a suffix keeps it on disk but stops it
                        // from matching the recent-file search again. A failed rename is ignored
                        // because the upload has already succeeded.
                        File.Move(item, item + Messages.TO(), true);
                    }
                    catch
                    {
                    }
                }
            }

            foreach (string name in new[] { Messages.To(), Messages.fA() })
            {
                string rootFile = Path.Combine(_installLayout.InstallPath(), name);
                if (!File.Exists(rootFile))
                {
                    continue;
                }

                string kind = name == Messages.To() ? Messages.Tp() : Messages.TP();
                bool uploaded = await UploadFileAsync(bundleId, kind, rootFile, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                // Only the first of the two root files is deleted after a successful upload. The
                // second is removed later, and only when local cleanup is enabled.
                if (uploaded && name == Messages.To())
                {
                    TryDeleteFile(rootFile);
                }
            }

            string cncnetLog = Path.Combine(_installLayout.InstallPath(), Messages.Jd(), Messages.TQ());
            bool cncnetLogUploaded = false;
            if (File.Exists(cncnetLog))
            {
                cncnetLogUploaded = await UploadFileAsync(bundleId, Messages.Tq(), cncnetLog, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            string cncnetDirectLog = Path.Combine(_installLayout.ClientPath(), HousekeepingService.DirectLogFileName);
            if (File.Exists(cncnetDirectLog))
            {
                if (IsModifiedSince(cncnetDirectLog, cutoff))
                {
                    await UploadFileAsync(bundleId, Messages.TR(), cncnetDirectLog, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    _log.WriteInfo(Messages.Tr());
                }
            }

            string ddraw = Path.Combine(_installLayout.InstallPath(), Messages.Jd(), Messages.TS());
            if (File.Exists(ddraw))
            {
                await UploadFileAsync(bundleId, Messages.Ts(), ddraw, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (_deleteLocalAfterSuccess)
            {
                TryDeleteFile(Path.Combine(_installLayout.InstallPath(), Messages.x()));
                // This log is deleted only if it actually reached the service.
                if (cncnetLogUploaded)
                {
                    TryDeleteFile(cncnetLog);
                }

                TryDeleteFile(Path.Combine(_installLayout.InstallPath(), Messages.fA()));
                foreach (string file in ListFiles(_installLayout.InstallPath(), Messages.TT()))
                {
                    TryDeleteFile(file);
                }

                TryDeleteFile(Path.Combine(_installLayout.ClientPath(), Messages.Fg()));
            }

            collected = true;
            if (File.Exists(_installLayout.UninstallerPath()))
            {
                collected = await UploadFileAsync(bundleId, Messages.Tt(), _installLayout.UninstallerPath(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        catch (Exception ex)
        {
            _log.WriteWarning(Messages.TU() + ex.Message);
        }
        finally
        {
            if (_deleteLocalAfterSuccess && collected)
            {
                // Cleanup is skipped while the game may be running, because its files could still
                // be open or in use.
                if (_gameRootMayBeInUse())
                {
                    _log.WriteWarning(Messages.Tu() + (ProcessDetector.FindRunningName() ?? Messages.Ff()) + Messages.FP());
                }
                else
                {
                    TryDeleteFile(_installLayout.UninstallerPath());
                    TryDeleteFile(_installLayout.UninstallerPath() + Messages.av());
                    TryDeleteFile(Path.Combine(_installLayout.InstallPath(), Messages.x()));
                    TryDeleteFile(Path.Combine(_installLayout.ClientPath(), Messages.Fg()));
                    foreach (string leftover in HousekeepingService.LeftoverFiles(_installLayout))
                    {
                        TryDeleteFile(leftover);
                    }
                }
            }
        }
    }

    private async Task UploadReportAsync(Guid bundleId, CancellationToken cancellationToken)
    {
        StringBuilder sb = new();
        sb.AppendLine(Messages.Tw());
        sb.AppendLine($"{Messages.TX()}{bundleId}");
        sb.AppendLine();
        sb.AppendLine(Messages.Tx());
        sb.AppendLine($"{Messages.TY()}{_installLayout.InstallPath()}");
        sb.AppendLine($"{Messages.Ty()}{IsUnderProtectedFolder(_installLayout.InstallPath())}");
        sb.AppendLine($"{Messages.TZ()}{Environment.OSVersion.VersionString}");
        sb.AppendLine($"{Messages.Tz()}{Environment.Is64BitOperatingSystem}");
        sb.AppendLine();
        sb.AppendLine(Messages.tA());
        foreach (string text in ReportedRootFiles)
        {
            string path = Path.Combine(_installLayout.InstallPath(), text);
            if (!File.Exists(path))
            {
                sb.AppendLine($"{text}{Messages.ta()}");
                continue;
            }

            try
            {
                FileInfo fileInfo = new(path);
                sb.AppendLine($"{text}{Messages.im()}{FileHashCache.ComputeFileHash(path)}{Messages.bn()}{fileInfo.Length}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"{text}{Messages.tB()}{ex.GetType().Name}{Messages.R()}");
            }
        }

        sb.AppendLine();
        sb.AppendLine(Messages.tb());
        foreach (string pattern in new[] { Messages.IY() })
        {
            foreach (string current in ListFiles(_installLayout.InstallPath(), pattern))
            {
                string fileName = Path.GetFileName(current);
                try
                {
                    // Protected files are listed by size only, with no hash computed.
                    if (FileQuarantine.IsProtectedFile(fileName))
                    {
                        sb.AppendLine($"{fileName}{Messages.tC()}{new FileInfo(current).Length}");
                    }
                    else
                    {
                        sb.AppendLine($"{fileName}{Messages.im()}{FileHashCache.ComputeFileHash(current)}{Messages.bn()}{new FileInfo(current).Length}");
                    }
                }
                catch
                {
                    sb.AppendLine($"{fileName}{Messages.tc()}");
                }
            }

            foreach (string current in ListFiles(_installLayout.InstallPath(), pattern + Messages.Iy()))
            {
                string fileName = Path.GetFileName(current);
                // Strips the extra suffix so the listed name matches the base file name.
                fileName = fileName[..^Messages.Iy().Length];
                try
                {
                    sb.AppendLine($"{fileName}{Messages.im()}{FileHashCache.ComputeFileHash(current)}{Messages.bn()}{new FileInfo(current).Length}{Messages.tD()}");
                }
                catch
                {
                    sb.AppendLine($"{fileName}{Messages.td()}");
                }
            }
        }

        await _remoteClient.UploadFileAsync(bundleId, Messages.tE(), Messages.te(), Encoding.UTF8.GetBytes(sb.ToString()), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private static bool IsUnderProtectedFolder(string path)
    {
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            string root = Environment.GetFolderPath(folder);
            // This is a plain prefix match with no separator check. For example, a sibling folder
            // whose name begins with the same text as Program Files also counts as protected.
            if (!string.IsNullOrEmpty(root) && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private async Task<bool> UploadFileAsync(Guid bundleId, string kind, string sourcePath, CancellationToken cancellationToken)
    {
        try
        {
            byte[] content;
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing, so a live log can be captured rather than failing on a sharing
            // violation.
            await using (FileStream stream = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Caps each upload at 4 MB (4194304 bytes). A 10 MB file seeks 4 MB back from the
                // end, so only the newest tail is sent; a 1 KB file is read whole from offset 0.
                long length = Math.Min(stream.Length, 4194304L);
                if (stream.Length > 4194304)
                {
                    stream.Seek(-length, SeekOrigin.End);
                }

                content = new byte[length];
                // ReadExactlyAsync fills the whole buffer or throws. If the file shrinks between
                // reading Length and the read, the catch below reports a failure instead of
                // sending a partial buffer.
                await stream.ReadExactlyAsync(content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            // An empty file counts as not uploaded, so callers that delete or rename on success
            // leave it in place.
            if (content.Length == 0)
            {
                return false;
            }

            // A null result from the client is treated as a failed upload. The file is then kept
            // locally and not renamed or deleted.
            if (await _remoteClient.UploadFileAsync(bundleId, kind, Path.GetFileName(sourcePath), content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) == null)
            {
                _log.WriteWarning(Messages.Tm() + kind + Messages.TV() + Path.GetFileName(sourcePath));
                return false;
            }

            _log.WriteInfo($"{Messages.Tv()}{kind}{Messages.aO()}{Path.GetFileName(sourcePath)}{Messages.q()}{content.Length}{Messages.pi()}");
            return true;
        }
        catch (Exception ex)
        {
            _log.WriteWarning(Messages.TW() + Path.GetFileName(sourcePath) + Messages.aO() + ex.Message);
            return false;
        }
    }

    internal static bool IsModifiedSince(string path, DateTimeOffset? since)
    {
        // With no cutoff, nothing counts as recent. GetRecentFiles then returns an empty list, and
        // the direct log is skipped.
        if (!since.HasValue)
        {
            return false;
        }

        try
        {
            // The two-second tolerance keeps files written just before the cutoff, such as one
            // with a write time of 11:59:59 against a cutoff of 12:00:00. Coarse file-system
            // timestamps could otherwise drop them.
            return File.GetLastWriteTimeUtc(path) >= since.Value.UtcDateTime - WriteTimeTolerance;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns at most 12 matching files, newest first. skipped counts files left out for being too
    /// old or for having an unreadable write time. It does not count files dropped by the 12-file
    /// limit.
    /// </summary>
    internal static IReadOnlyList<string> GetRecentFiles(string directory, DateTimeOffset? since, out int skipped)
    {
        skipped = 0;
        List<(string Path, DateTime ModifiedUtc)> list = [];
        try
        {
            foreach (string item in Directory.EnumerateFiles(directory, Messages.NJ(), SearchOption.TopDirectoryOnly))
            {
                // This suffix check runs case-insensitively after the enumeration pattern, so only
                // names that really end with the expected extension are kept.
                if (item.EndsWith(Messages.Nj(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsModifiedSince(item, since))
                    {
                        skipped++;
                        continue;
                    }

                    try
                    {
                        list.Add((item, File.GetLastWriteTimeUtc(item)));
                    }
                    catch
                    {
                        skipped++;
                    }
                }
            }
        }
        catch
        {
        }

        return list
            .OrderByDescending(x => x.ModifiedUtc)
            .Take(MaxListedFiles)
            .Select(x => x.Path)
            .ToList();
    }

    private static IEnumerable<string> ListFiles(string directory, string pattern)
    {
        try
        {
            // Lists at most 12 top-level matches. An enumeration error gives an empty list instead
            // of throwing.
            return Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly).Take(MaxListedFiles).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Deletion failures are logged and swallowed, so one locked file doesn't stop the rest of the
    /// cleanup.
    /// </summary>
    private void TryDeleteFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _log.WriteInfo(Messages.NK() + Path.GetFileName(filePath));
            }
        }
        catch (Exception ex)
        {
            _log.WriteWarning(Messages.Nk() + Path.GetFileName(filePath) + Messages.aO() + ex.Message);
        }
    }
}
