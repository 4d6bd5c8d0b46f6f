/*
 * Repairs game files against a manifest: RepairAsync pairs catalog items with manifest entries,
 * then sorts the matches by category. Managed entries are re-applied in one batch from the payload
 * root through the catalog, and each is then checked by hash against the install. Recoverable
 * entries are searched for across resolved source locations and, failing that, fetched by hash
 * through the optional fetchBlob delegate; a candidate that is accepted is installed by
 * CopyIntoPlace. Each outcome becomes a ReleaseInfo, requested paths that got no answer are added
 * last, and BuildReport folds the whole list into one ReleaseReport with a summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using App.Matches;
using Localization;

namespace App.Windowing
{
    /// <summary>
    /// Restores flagged game files from legitimate sources. A file is only replaced by bytes whose
    /// hash matches one of the manifest's accepted versions: the bytes are copied to a temp
    /// sibling, the temp is hash-verified, and it is moved into place with one overwrite.
    /// A failed transfer or a mismatched hash never clobbers the file already on disk.
    /// </summary>
    public sealed class PayloadRepairer
    {
        public const string BackupSuffix = ".before-ironcurtain";

        public const string StatusRepaired = "repaired";
        public const string StatusNoLegitimateSource = "no_legitimate_source";
        public const string StatusNoGameInstalled = "no_game_installed";
        public const string StatusNotInPayload = "not_in_payload";
        public const string StatusAlreadyShipped = "already_shipped_version";
        public const string StatusPlayerOwned = "player_owned";
        public const string StatusRefused = "refused";
        public const string StatusGameRunning = "game_running";
        public const string StatusCopyFailed = "copy_failed";
        public const string StatusVerifyFailed = "verify_failed";
        public const string StatusAccessDenied = "access_denied";
        public const string StatusInUse = "in_use";

        private readonly GameInstall game;
        private readonly FileSystemAccess catalog;
        private readonly InstallLocation sourceIndex;
        private readonly ILogSink log;
        /// <summary>
        /// Consulted once per RepairAsync call; a true result only writes an info line, and repair
        /// still goes ahead.
        /// </summary>
        private readonly Func<bool> gameIsRunning;
        /// <summary>
        /// Called with the accepted SHA-1, a temp path and the token; RepairFileAsync treats a
        /// false return as a rejected attempt and deletes the temp path afterwards either way.
        /// </summary>
        private readonly Func<string, string, CancellationToken, Task<bool>>? fetchBlob;

        /// <param name="gameIsRunning">
        /// Reports whether the game is running. Defaults to the real process check; tests inject a constant.
        /// </param>
        /// <param name="fetchBlob">
        /// Fetches one blob, by its hash, into a temp path. When null, no download is attempted.
        /// </param>
        public PayloadRepairer(GameInstall game, FileSystemAccess catalog, InstallLocation sourceIndex, ILogSink log, Func<bool>? gameIsRunning = null,
            Func<string, string, CancellationToken, Task<bool>>? fetchBlob = null)
        {
            // Each required dependency is checked here, so the later methods use these fields
            // without null checks of their own.
            this.game = game ?? throw new ArgumentNullException(Messages.s());
            this.catalog = catalog ?? throw new ArgumentNullException(Messages.g());
            this.sourceIndex = sourceIndex ?? throw new ArgumentNullException(Messages.LL());
            this.log = log ?? throw new ArgumentNullException(Messages.T());
            // When no check is injected, the ProcessDetector.IsAnyRunning method group is used.
            this.gameIsRunning = gameIsRunning ?? ProcessDetector.IsAnyRunning;
            this.fetchBlob = fetchBlob;
        }

        /// <summary>
        /// Repairs the requested paths (<paramref name="only"/>), or — when null or empty — every
        /// catalog item that maps to a manifest entry.
        /// </summary>
        public async Task<ReleaseReport> RepairAsync(Manifest manifest, CatalogInventory inventory,
            IReadOnlyList<string>? only = null, IReadOnlyList<string>? playerSuppliedSources = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(manifest, Messages.ao());
            ArgumentNullException.ThrowIfNull(inventory, Messages.Ew());

            // A running game is only logged. Locked files are handled later by the per-file
            // CanOpenForWrite probe, which turns them into held results.
            if (gameIsRunning())
            {
                log.WriteInfo(Messages.sD());
            }

            // Matches leave out manifest entries with unsafe paths and catalog items of other
            // kinds; see ResolveMatches.
            List<FileMatch> matches = ResolveMatches(manifest, inventory, only);
            var results = new List<ReleaseInfo>(matches.Count);

            // Managed matches are entries in the Messages.kS() or Messages.ko() category. They go
            // to VerifyManagedAsync, which re-applies them from the payload as one batch.
            List<FileMatch> managed = matches
                .Where(m => m.Manifest.Category == Messages.kS() || m.Manifest.Category == Messages.ko())
                .ToList();
            if (managed.Count > 0)
            {
                results.AddRange(await VerifyManagedAsync(managed, cancellationToken).ConfigureAwait(false));
            }

            // Recoverable matches are entries in the Messages.MS() category plus primary entries,
            // which are skippable entries of the Messages.Kj() category.
            List<FileMatch> recoverable = matches
                .Where(m => m.Manifest.Category == Messages.MS() || IsPrimaryEntry(m.Manifest))
                .ToList();
            // Stays empty unless sources are actually resolved, so the report lists no sources
            // when nothing was recoverable or a required file failed its check.
            IReadOnlyList<SourceLocation> sources = Array.Empty<SourceLocation>();
            if (recoverable.Count > 0)
            {
                // Precondition for every recoverable file: each RequiredFiles path must be in the
                // manifest, on disk, readable and of an accepted hash. Otherwise no recoverable
                // file is touched, and each one gets a failure result that carries the reason.
                string? missing = FindMissingRequiredFile(manifest, inventory);
                if (missing != null)
                {
                    log.WriteWarning(Messages.sd() + missing);
                    foreach (FileMatch match in recoverable)
                    {
                        results.Add(new ReleaseInfo(match.Source.GetName(), false, Messages.sE(), null, null,
                            Messages.se() + missing + Messages.sF()));
                    }
                }
                else
                {
                    // Sources are resolved with the install path as the only base, plus any
                    // player-supplied roots. Because of that, RepairFileAsync has to skip
                    // candidates that resolve to the destination itself.
                    sources = sourceIndex.ResolveSources([game.InstallPath()], playerSuppliedSources);
                    foreach (FileMatch match in recoverable)
                    {
                        // Cancellation is checked between files, so a file that is already being
                        // repaired finishes before the exception is thrown.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Files are awaited one after another, never in parallel.
                        results.Add(await RepairFileAsync(match, sources, cancellationToken).ConfigureAwait(false));
                    }
                }
            }

            // Entries in the Messages.Kj() category that are not skippable are neither managed nor
            // recoverable. Each is reported as not repaired with Messages.Kj() as its status, and
            // BuildReport does not count that status as a failure.
            foreach (FileMatch match in matches.Where(m => m.Manifest.Category == Messages.Kj() && !IsPrimaryEntry(m.Manifest)))
            {
                results.Add(new ReleaseInfo(match.Source.GetName(), false, Messages.Kj(), null, null, Messages.sf()));
            }

            // Runs last because it needs every earlier result's title to know which requested
            // paths were already answered.
            results.AddRange(ReportUnresolvedRequests(manifest, only, results));
            return BuildReport(results, sources);
        }

        /// <summary>
        /// Re-applies managed files from the payload root into the install through
        /// catalog.ApplyAsync, then classifies each file by comparing hashes taken before and after
        /// the apply. Files that cannot be opened for write are held back and appended after all
        /// other results.
        /// </summary>
        private async Task<List<ReleaseInfo>> VerifyManagedAsync(IReadOnlyList<FileMatch> matches, CancellationToken cancellationToken)
        {
            var held = new List<ReleaseInfo>();
            var writable = new List<FileMatch>(matches.Count);
            foreach (FileMatch match in matches)
            {
                // Manifest paths use forward slashes; they are converted to the platform separator
                // before being joined with the install path.
                if (CanOpenForWrite(Path.Combine(game.InstallPath(), match.Manifest.Path.Replace('/', Path.DirectorySeparatorChar))))
                {
                    writable.Add(match);
                }
                else
                {
                    log.WriteWarning(Messages.Lp() + match.Manifest.Path + Messages.sG());
                    held.Add(new ReleaseInfo(match.Source.GetName(), false, Messages.kh(), null, null,
                        Path.GetFileName(match.Manifest.Path) + Messages.sg()));
                }
            }
            // From here on only writable matches are applied and checked.
            matches = writable;

            var results = new List<ReleaseInfo>(matches.Count);
            // The set passed to ApplyAsync holds forward-slash paths compared case-insensitively,
            // so Data\A.bin and data/a.bin collapse into one entry.
            var requested = new HashSet<string>(
                matches.Select(m => m.Manifest.Path.Replace('\\', '/')),
                StringComparer.OrdinalIgnoreCase);
            // Filled before ApplyAsync runs. A file that already matched its payload copy before
            // the apply is reported as not repaired, with status Messages.si() and an error log,
            // rather than as a success.
            var alreadyIdentical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileMatch match in matches)
            {
                string relative = match.Manifest.Path.Replace('/', Path.DirectorySeparatorChar);
                if (FilesIdentical(Path.Combine(catalog.PayloadRoot(), relative), Path.Combine(game.InstallPath(), relative)))
                {
                    alreadyIdentical.Add(match.Manifest.Path.Replace('\\', '/'));
                }
            }

            // One batch apply covers every writable path; the returned record lists per-file
            // failures, which are looked up below.
            ReplayRecord record = await catalog.ApplyAsync(requested, cancellationToken).ConfigureAwait(false);

            foreach (FileMatch match in matches)
            {
                string relativePath = match.Manifest.Path.Replace('\\', '/');
                string relative = relativePath.Replace('/', Path.DirectorySeparatorChar);
                string payloadFile = Path.Combine(catalog.PayloadRoot(), relative);
                string installedFile = Path.Combine(game.InstallPath(), relative);

                // A missing payload file is reported first, ahead of the identical and failure
                // checks.
                if (!File.Exists(payloadFile))
                {
                    results.Add(new ReleaseInfo(match.Source.GetName(), false, Messages.sH(), null, null, Messages.sh()));
                }
                else if (alreadyIdentical.Contains(relativePath))
                {
                    log.WriteError(Messages.Lp() + relativePath + Messages.sI(), null);
                    results.Add(new ReleaseInfo(match.Source.GetName(), false, Messages.si(), null, null, Messages.sJ()));
                }
                else
                {
                    // Failure paths are normalized to forward slashes and compared
                    // case-insensitively to find this file's entry; the first match wins.
                    InstalledFile? failure = record.GetFailures().FirstOrDefault(f =>
                        f.GetRelativePath().Replace('\\', '/').Equals(relativePath, StringComparison.OrdinalIgnoreCase));
                    if (failure != null)
                    {
                        // ClassifyFailure picks the status from the reason's prefix, and the raw
                        // reason is kept in the detail.
                        results.Add(new ReleaseInfo(match.Source.GetName(), false, ClassifyFailure(failure.GetReason()), Messages.sj(), null,
                            Messages.sK() + failure.GetReason() + Messages.Ks()));
                    }
                    else if (!FilesIdentical(payloadFile, installedFile))
                    {
                        // No failure was recorded, yet the hashes still differ after the apply, so
                        // this is reported with status Messages.kg().
                        results.Add(new ReleaseInfo(match.Source.GetName(), false, Messages.kg(), Messages.sj(), null, Messages.sk()));
                    }
                    else
                    {
                        // Success needs both conditions: no recorded failure, and an installed
                        // hash equal to the payload's hash.
                        results.Add(new ReleaseInfo(match.Source.GetName(), true, Messages.Ls(), Messages.sj(), null, Messages.sL()));
                    }
                }
            }

            results.AddRange(held);
            return results;
        }

        /// <summary>
        /// Probes a path by opening it for write and closing it at once; nothing is written. A
        /// missing file counts as writable because it can be created. IO and access errors return
        /// false, and other exceptions propagate.
        /// </summary>
        private static bool CanOpenForWrite(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return true;
                }

                // FileShare.ReadWrite lets the probe coexist with other handles that allow
                // sharing, so it fails when a handle denies sharing or access is refused.
                using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds an accepted copy of one recoverable file and installs it. Local sources are tried
        /// first, in the given order, and then one download per accepted version if fetchBlob is
        /// set. The first candidate whose size and SHA-1 both match goes to CopyIntoPlace, and
        /// every rejection adds a reason used in the final warning.
        /// </summary>
        private async Task<ReleaseInfo> RepairFileAsync(FileMatch match, IReadOnlyList<SourceLocation> sources, CancellationToken cancellationToken)
        {
            // Checked before any search, so a locked destination costs no hashing or downloading.
            if (!CanOpenForWrite(Path.Combine(game.InstallPath(), match.Manifest.Path.Replace('/', Path.DirectorySeparatorChar))))
            {
                log.WriteWarning(Messages.Lp() + match.Manifest.Path + Messages.sG());
                return new ReleaseInfo(match.Source.GetName(), false, Messages.kh(), null, null,
                    Path.GetFileName(match.Manifest.Path) + Messages.sg());
            }

            FileEntry entry = match.Manifest;
            string destination = Path.Combine(game.InstallPath(), entry.Path.Replace('/', Path.DirectorySeparatorChar));
            // With no accepted versions nothing can be verified, so the method returns status
            // Messages.sl() without looking at any source.
            if (entry.Accept.Count == 0)
            {
                return new ReleaseInfo(match.Source.GetName(), false, Messages.sl(), null, null, Messages.sM());
            }

            // A payload copy existing on this path is only logged as an error; the repair
            // continues.
            if (File.Exists(Path.Combine(catalog.PayloadRoot(), entry.Path.Replace('/', Path.DirectorySeparatorChar))))
            {
                log.WriteError(Messages.sm() + entry.Path + Messages.sN(), null);
            }

            var rejected = new List<string>();
            foreach (SourceLocation source in sources)
            {
                string candidate = Path.Combine(source.GetRoot(), entry.Path.Replace('/', Path.DirectorySeparatorChar));
                // The install path is itself among the sources, so a candidate that resolves to
                // the destination is skipped.
                if (SamePath(candidate, destination))
                {
                    continue;
                }

                var info = new FileInfo(candidate);
                if (!info.Exists)
                {
                    continue;
                }

                long size;
                try
                {
                    // Length can throw if the file disappeared after the Exists check; that source
                    // is then skipped without recording a reason.
                    size = info.Length;
                }
                catch (IOException)
                {
                    continue;
                }

                // Size is a cheap filter before hashing. For example, a 10-byte candidate checked
                // against accepted sizes 8 and 12 is rejected without being read.
                if (!entry.Accept.Any(a => a.Size == size))
                {
                    rejected.Add(source.GetRoot() + Messages.sn());
                    continue;
                }

                string hash;
                try
                {
                    hash = FileHashCache.ComputeFileHash(candidate);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    rejected.Add(source.GetRoot() + Messages.hz());
                    continue;
                }

                // The comparison is case-insensitive, so hex digests in either case match.
                SourceFile? accepted = entry.Accept.FirstOrDefault(a => a.Sha1.Equals(hash, StringComparison.OrdinalIgnoreCase));
                if (accepted == null)
                {
                    rejected.Add(source.GetRoot() + Messages.sO());
                    continue;
                }

                // The first source that passes wins. CopyIntoPlace's result is returned even when
                // it reports a failure, and later sources are not tried.
                return CopyIntoPlace(match, candidate, destination, hash, accepted, source);
            }

            // Reached only when no local source was accepted.
            if (fetchBlob != null)
            {
                foreach (SourceFile accepted in entry.Accept)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The temp name contains the lowercased SHA-1, so each accepted version gets
                    // its own temp file.
                    string tempPath = Path.Combine(Path.GetTempPath(), Messages.so() + accepted.Sha1.ToLowerInvariant() + Messages.oO());
                    try
                    {
                        // A false return records a rejection and moves on to the next accepted
                        // version.
                        if (!await fetchBlob(accepted.Sha1, tempPath, cancellationToken).ConfigureAwait(false))
                        {
                            rejected.Add(Messages.sP());
                            continue;
                        }

                        // The downloaded bytes are hashed again, so a blob whose content differs
                        // from the requested hash is not installed.
                        string hash = FileHashCache.ComputeFileHash(tempPath);
                        if (!hash.Equals(accepted.Sha1, StringComparison.OrdinalIgnoreCase))
                        {
                            rejected.Add(Messages.sp());
                            continue;
                        }

                        // A null source selects the Messages.Lo() description and a null source
                        // root in CopyIntoPlace.
                        return CopyIntoPlace(match, tempPath, destination, hash, accepted, null);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
                    {
                        // Only IO, access and HTTP errors are caught here; the exception's type
                        // name, not its message, goes into the rejection.
                        rejected.Add(Messages.sQ() + ex.GetType().Name + Messages.R());
                    }
                    finally
                    {
                        // Runs after CopyIntoPlace has finished reading the temp, so deleting it
                        // cannot affect the result that is returned.
                        try
                        {
                            if (File.Exists(tempPath))
                            {
                                File.Delete(tempPath);
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }

            // At most four rejection reasons go into the detail; an empty list uses Messages.sR()
            // instead.
            string detail = rejected.Count == 0
                ? Messages.sR()
                : Messages.sq() + string.Join(Messages.jf(), rejected.Take(4)) + Messages.at();
            log.WriteWarning(Messages.sr() + entry.Path + Messages.jf() + detail);
            // BuildReport picks out results with status Messages.lE() by that value and names them
            // in its summary.
            return new ReleaseInfo(match.Source.GetName(), false, Messages.lE(), null, null,
                Path.GetFileName(entry.Path) + Messages.sS() + Messages.ss() + detail + Messages.bK() + Messages.sT());
        }

        /// <summary>
        /// Checks each RequiredFiles path in order and returns the first problem as a reason
        /// string, or null when all pass. A file passes only when the manifest has an entry for it
        /// with accepted versions, the file exists under the install path, and its hash is one of
        /// the accepted ones.
        /// </summary>
        private string? FindMissingRequiredFile(Manifest manifest, CatalogInventory inventory)
        {
            foreach (string required in RequiredFiles)
            {
                // Manifest paths go through NormalizeRel, so backslashes or a leading slash still
                // match.
                FileEntry? entry = manifest.Files.FirstOrDefault(e => NormalizeRel(e.Path).Equals(required, StringComparison.OrdinalIgnoreCase));
                if (entry == null || entry.Accept.Count == 0)
                {
                    return required + Messages.Ll();
                }

                string path = Path.Combine(game.InstallPath(), required);
                if (!File.Exists(path))
                {
                    return required + Messages.LM();
                }

                // An inventory checksum is reused when the matching item is hidden and has a
                // non-empty checksum; otherwise the file is hashed from disk.
                string? hash = inventory.Items.FirstOrDefault(item =>
                    NormalizeRel(item.GetName()).Equals(required, StringComparison.OrdinalIgnoreCase)
                    && item.IsHidden()
                    && !string.IsNullOrEmpty(item.Checksum))?.Checksum;
                try
                {
                    if (hash == null)
                    {
                        hash = FileHashCache.ComputeFileHash(path);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return required + Messages.Lm() + ex.GetType().Name + Messages.Ks();
                }

                // The hash from either route is compared case-insensitively against every accepted
                // SHA-1.
                if (!entry.Accept.Any(a => a.Sha1.Equals(hash, StringComparison.OrdinalIgnoreCase)))
                {
                    return required + Messages.LN();
                }
            }

            return null;
        }

        /// <summary>
        /// Example: \Data\x.bin becomes /Data/x.bin after the replace and Data/x.bin after the
        /// trim.
        /// </summary>
        private static string NormalizeRel(string p) => p.Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// Copies <paramref name="sourcePath"/> into <paramref name="destinationPath"/> via a temp
        /// sibling, re-verifies the hash, backs up the original, then moves the temp into place.
        /// </summary>
        private ReleaseInfo CopyIntoPlace(FileMatch match, string sourcePath, string destinationPath,
            string expectedHash, SourceFile accepted, SourceLocation? source)
        {
            // Local sources are described by DescribeKind plus their root; a null source uses
            // Messages.Lo().
            string sourceDesc = source is null
                ? Messages.Lo()
                : Messages.Ln() + DescribeKind(source.GetKind()) + Messages.LO() + source.GetRoot();
            string? sourceRoot = source?.GetRoot();
            // The temp sits beside the destination, so the final File.Move stays within one
            // directory.
            string tempPath = destinationPath + Messages.LP();

            try
            {
                // The destination's directory may not exist yet when the file is missing, so it is
                // created first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
                // overwrite: true replaces any leftover temp with the same name.
                File.Copy(sourcePath, tempPath, overwrite: true);

                // Hashing the temp rather than the source catches bytes that changed between the
                // caller's hash and the copy.
                if (!FileHashCache.ComputeFileHash(tempPath).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    log.WriteError(Messages.Lp() + match.Source.GetName() + Messages.LQ() + sourceDesc + Messages.Lq(), null);
                    return new ReleaseInfo(match.Source.GetName(), false, Messages.kg(), sourceRoot, null, Messages.LR());
                }

                // The backup is taken before the move, so it holds the pre-repair file. A failed
                // backup yields null and the move still happens.
                string? backup = BackUpOriginal(destinationPath);
                // If the move throws, the catch reports the failure and the finally block removes
                // the temp.
                File.Move(tempPath, destinationPath, overwrite: true);
                log.WriteInfo(Messages.Lr() + match.Source.GetName() + Messages.LS() + sourceDesc + Messages.q() + accepted.Edition + Messages.R());
                return new ReleaseInfo(match.Source.GetName(), true, Messages.Ls(), sourceRoot, accepted.Edition,
                    (source is null ? Messages.Lt() : Messages.LT()) + sourceDesc
                    + (backup == null ? Messages.at() : Messages.LU() + Path.GetFileName(backup) + Messages.at()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // UnauthorizedAccessException gives status Messages.kH(); every other caught IO
                // error gives Messages.kh().
                string kind = ex is UnauthorizedAccessException ? Messages.kH() : Messages.kh();
                log.WriteWarning(Messages.Lu() + match.Source.GetName() + Messages.aO() + kind + Messages.aO() + ex.Message);
                return new ReleaseInfo(match.Source.GetName(), false, kind, sourceRoot, null, Messages.LV() + ex.Message);
            }
            finally
            {
                // Runs on every exit. After a successful move the temp no longer exists, so
                // nothing is removed. Any delete error is swallowed so that it cannot replace the
                // method's result.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Keeps one backup per file: an existing backup is returned untouched, so repeated repairs
        /// never overwrite the first saved copy. Returns null when there is no original or the copy
        /// fails.
        /// </summary>
        private string? BackUpOriginal(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string backup = path + Messages.Lv();
            try
            {
                if (File.Exists(backup))
                {
                    return backup;
                }

                File.Copy(path, backup);
                return backup;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.WriteWarning(Messages.LW() + Path.GetFileName(path) + Messages.aO() + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Pairs catalog items with manifest entries by forward-slash path, case-insensitively.
        /// Only items whose GetPath() equals Messages.KJ(), Messages.Lw() or Messages.LX() are
        /// considered, and when requests are given, only requested paths pass.
        /// </summary>
        private List<FileMatch> ResolveMatches(Manifest manifest, CatalogInventory inventory, IReadOnlyList<string>? only)
        {
            var entries = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry entry in manifest.Files)
            {
                // Entries that fail PackageSource.IsSafeRelativePath are dropped. A later entry
                // with the same normalized path replaces an earlier one.
                if (PackageSource.IsSafeRelativePath(entry.Path))
                {
                    entries[entry.Path.Replace('\\', '/')] = entry;
                }
            }

            // Null requests become empty strings instead of throwing; a null or empty list means
            // no filtering at all.
            HashSet<string>? requested = only != null && only.Count > 0
                ? new HashSet<string>(only.Select(p => (p ?? string.Empty).Trim().Replace('\\', '/')), StringComparer.OrdinalIgnoreCase)
                : null;

            var matches = new List<FileMatch>();
            foreach (CatalogItem item in inventory.Items)
            {
                string kind = item.GetPath();
                if (kind != Messages.KJ() && kind != Messages.Lw() && kind != Messages.LX())
                {
                    continue;
                }

                string path = item.GetName().Replace('\\', '/');
                if (requested != null && !requested.Contains(path))
                {
                    continue;
                }

                // Catalog items without a manifest entry are logged and skipped. If they were
                // requested, ReportUnresolvedRequests answers them later, because no result
                // carries their title.
                if (!entries.TryGetValue(path, out FileEntry? entry))
                {
                    log.WriteWarning(Messages.Lx() + item.GetName() + Messages.kk());
                }
                else
                {
                    matches.Add(new FileMatch(entry, item));
                }
            }

            return matches;
        }

        /// <summary>
        /// Adds one result for each non-blank requested path that no earlier result answered. Known
        /// manifest paths get status Messages.LY() and unknown ones Messages.kL(). The answered set
        /// is not updated inside the loop, so a path requested twice gets two results.
        /// </summary>
        private static List<ReleaseInfo> ReportUnresolvedRequests(Manifest manifest, IReadOnlyList<string>? only, List<ReleaseInfo> results)
        {
            var unresolved = new List<ReleaseInfo>();
            if (only == null || only.Count <= 0)
            {
                return unresolved;
            }

            // Results are keyed by their title, which for matched files is the catalog item's
            // name, with forward slashes as in the requests.
            var reported = new HashSet<string?>(results.Select(r => r.Title?.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
            var known = new HashSet<string>(manifest.Files.Select(e => e.Path.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
            foreach (string requested in only)
            {
                string path = (requested ?? string.Empty).Trim().Replace('\\', '/');
                if (path.Length != 0 && !reported.Contains(path))
                {
                    unresolved.Add(new ReleaseInfo(path, false,
                        known.Contains(path) ? Messages.LY() : Messages.kL(), null, null,
                        known.Contains(path) ? Messages.LZ() : Messages.Ly()));
                }
            }

            return unresolved;
        }

        /// <summary>
        /// Counts repaired results and failures; statuses Messages.LY() and Messages.Kj() are not
        /// counted as failures. The report succeeds only when nothing failed, and its last flag is
        /// true when at least one file was repaired.
        /// </summary>
        private ReleaseReport BuildReport(IReadOnlyList<ReleaseInfo> results, IReadOnlyList<SourceLocation> sources)
        {
            int repaired = results.Count(r => r.Repaired);
            List<ReleaseInfo> unsourced = results.Where(r => r.Status == Messages.lE()).ToList();
            int failed = results.Count(r => !r.Repaired && r.Status != Messages.LY() && r.Status != Messages.Kj());

            // Example: two repaired files and one unsourced file give failed = 1 and unsourced =
            // 1. The second branch is taken, which names that file and appends the two repaired
            // files. At most five unsourced names are listed.
            string summary = failed == 0
                ? repaired == 0 ? Messages.lb() : Messages.kB() + CountFiles(repaired) + Messages.at()
                : unsourced.Count > 0
                    ? CountFiles(unsourced.Count) + Messages.bK() + Verb(unsourced.Count) + Messages.la()
                        + string.Join(Messages.cL(), unsourced.Take(5).Select(r => Path.GetFileName(r.Title)))
                        + Messages.lB() + (repaired > 0 ? Messages.bK() + CountFiles(repaired) + Messages.lA() : string.Empty)
                    : CountFiles(failed) + Messages.Lz() + (repaired > 0 ? Messages.jf() + CountFiles(repaired) + Messages.lA() : Messages.at());

            log.WriteInfo(Messages.lC() + repaired + Messages.lc() + failed + Messages.lD() + Messages.bk() + unsourced.Count + Messages.ld());
            // The reason is null on success, Messages.lE() when any result was unsourced, and
            // Messages.kF() otherwise.
            return new ReleaseReport(failed == 0, results, sources, summary,
                failed == 0 ? null : unsourced.Count > 0 ? Messages.lE() : Messages.kF(),
                repaired > 0);
        }

        /// <summary>
        /// Maps an apply failure reason to a status by ordinal prefix, tested in the order kH, kh,
        /// kg, le; anything else gets Messages.kG(). The first prefix that matches wins.
        /// </summary>
        private static string ClassifyFailure(string reason)
        {
            if (reason.StartsWith(Messages.kH(), StringComparison.Ordinal))
            {
                return Messages.kH();
            }
            if (reason.StartsWith(Messages.kh(), StringComparison.Ordinal))
            {
                return Messages.kh();
            }
            if (reason.StartsWith(Messages.kg(), StringComparison.Ordinal))
            {
                return Messages.kg();
            }
            if (reason.StartsWith(Messages.le(), StringComparison.Ordinal))
            {
                return Messages.le();
            }
            return Messages.kG();
        }

        /// <summary>
        /// True only when both files exist and their hashes match. An IO or access error counts as
        /// different, so an unreadable file is never reported as identical.
        /// </summary>
        private static bool FilesIdentical(string first, string second)
        {
            try
            {
                return File.Exists(first) && File.Exists(second)
                    && FileHashCache.ComputeFileHash(first).Equals(FileHashCache.ComputeFileHash(second), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively. A path that cannot be resolved counts as
        /// different, so that candidate is not skipped.
        /// </summary>
        private static bool SamePath(string first, string second)
        {
            try
            {
                return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// A count of 1 gives Messages.lf(); any other count, including 0, is placed in front of
        /// Messages.lF().
        /// </summary>
        private static string CountFiles(int count)
        {
            if (count != 1)
            {
                return count + Messages.lF();
            }
            return Messages.lf();
        }

        /// <summary>
        /// Singular form for exactly one file, plural form otherwise.
        /// </summary>
        private static string Verb(int count)
        {
            if (count != 1)
            {
                return Messages.lG();
            }
            return Messages.lg();
        }

        /// <summary>
        /// Enum values not listed here fall through to Messages.lJ().
        /// </summary>
        private static string DescribeKind(ProbeKind kind)
        {
            switch (kind)
            {
                case ProbeKind.Unset:
                    return Messages.lH();
                case ProbeKind.Pending:
                    return Messages.lh();
                case ProbeKind.Found:
                    return Messages.lI();
                case ProbeKind.Missing:
                    return Messages.li();
                default:
                    return Messages.lJ();
            }
        }

        /// <summary>
        /// FindMissingRequiredFile checks these in order. Each is joined directly to the install
        /// path and matched against manifest and inventory names after NormalizeRel.
        /// </summary>
        public static readonly IReadOnlyList<string> RequiredFiles = [Messages.Ib(), Messages.IA()];

        /// <summary>
        /// RepairAsync treats such an entry as recoverable, while non-skippable entries of the same
        /// category are only reported.
        /// </summary>
        internal static bool IsPrimaryEntry(FileEntry entry)
        {
            return entry.Category == Messages.Kj() && entry.IsSkippable;
        }

        /// <summary>
        /// Pairs a manifest entry with the catalog item it was matched from; the item's name
        /// becomes each result's title.
        /// </summary>
        private readonly record struct FileMatch(FileEntry Manifest, CatalogItem Source);
    }
}
