/*
 * Checks each file listed in a manifest against the install folder and builds a report.
 * VerifyAsync walks the manifest and sends each entry through VerifyEntryAsync, which checks
 * existence, size and hash, and may go through ComputeHashAsync and BuildMismatchRow before
 * BuildRow makes the row. CollectExtras then adds top-level files that the manifest does not list
 * but a file family glob matches. BuildReport turns all rows into status lists, an overall status
 * and a summary. The hash cache is shared across all calls in a run and is saved once, after both
 * passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using App.Matches;
using Localization;

namespace App.Windowing
{
    /// <summary>
    /// Verifies installed files against a manifest (size and hash) and builds an integrity report.
    /// </summary>
    public sealed class IntegrityChecker2
    {
        public const string StatusOk = "ok";

        public const string StatusMissing = "missing";

        public const string StatusModified = "modified";

        public const string StatusCorrupt = "corrupt";

        public const string StatusUnknown = "unknown";

        /// <summary>
        /// StatusSuccess holds the same text as StatusOk, so the two cannot be told apart by value.
        /// </summary>
        public const string StatusSuccess = "ok";

        public const string StatusProblems = "problems";

        public const string StatusCouldNotCheck = "could_not_check";

        private readonly GameInstall gameInstall;
        private readonly ILogSink logSink;
        /// <summary>
        /// Hash cache keyed by absolute path, length and last-write time. It is read only in
        /// Unowned mode, but every new hash is written to it.
        /// </summary>
        private readonly CacheBase cache;

        public IntegrityChecker2(
            GameInstall gameInstall,
            ILogSink logSink,
            CacheBase cache = null)
        {
            this.gameInstall = gameInstall ?? throw new System.ArgumentNullException(nameof(gameInstall));
            this.logSink = logSink ?? throw new System.ArgumentNullException(nameof(logSink));
            // When no cache is given, a new FileHashCache built with null is used, so cache is
            // never null in the methods below.
            this.cache = cache ?? new global::Caching.FileHashCache(null);
        }

        /// <summary>
        /// Checks every manifest file, adds unlisted files that match a known file family,
        /// saves the hash cache and returns the report.
        /// </summary>
        /// <param name="mode">
        /// When <see cref="OwnershipState.Unowned"/>, cached hashes are reused and non-asset files are checked by size only.
        /// </param>
        public async Task<CatalogInventory> VerifyAsync(
            Manifest manifest,
            OwnershipState mode = OwnershipState.Unowned,
            System.Threading.CancellationToken cancellationToken = default)
        {
            System.ArgumentNullException.ThrowIfNull(manifest);
            var run = System.Diagnostics.Stopwatch.StartNew();
            // The extra 16 slots leave room for the rows CollectExtras appends, so the list need
            // not grow for a few extras.
            var rows = new System.Collections.Generic.List<CatalogItem>(
                manifest.Files.Count + 16);
            // The set compares case-insensitively, so "Data.pak" and "data.PAK" count as the same
            // manifest name when extras are checked.
            var knownFileNames = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            int okN = 0;
            int nonOkN = 0;
            long totalInstalledBytes = 0;
            foreach (FileEntry item in manifest.Files)
            {
                // Cancellation is checked once per entry. A cancel mid-run throws here, so
                // cache.SaveAsync below is never reached and no report is built.
                cancellationToken.ThrowIfCancellationRequested();
                // An entry with an unsafe path is logged and dropped. It gets no row and is not
                // added to knownFileNames, and the rest of the manifest is still checked.
                if (!PackageSource.IsSafeRelativePath(item.Path))
                {
                    logSink.WriteError(
                        string.Concat(Messages.InvalidPathPrefix(), item.Path, Messages.InvalidPathSuffix()),
                        null);
                    continue;
                }

                // The name is recorded before verification, so a listed file is never reported
                // again as an extra, whatever its result.
                knownFileNames.Add(NormalizePath(item.Path));
                CatalogItem row = await VerifyEntryAsync(item, manifest, mode, cancellationToken)
                    .ConfigureAwait(false);
                rows.Add(row);
                // An ok row counts as ok and adds its size to totalInstalledBytes, whether it was
                // hashed or passed on size alone. Every other row but a missing one is not ok.
                if (row.GetPath() == Messages.Ok())
                {
                    okN++;
                    totalInstalledBytes += row.GetSize();
                }
                else if (row.GetPath() != Messages.Missing())
                {
                    nonOkN++;
                }
            }

            System.Collections.Generic.List<CatalogItem> extras =
                CollectExtras(manifest, knownFileNames, cancellationToken);
            rows.AddRange(extras);
            // The cache is saved only after both passes, so hashes from this run are kept even
            // when the report shows problems.
            await cache.SaveAsync(cancellationToken).ConfigureAwait(false);
            run.Stop();
            // The stopwatch stops before the report is built, so the elapsed time covers checking
            // and cache saving but not summarising.
            CatalogInventory report = BuildReport(manifest, mode, rows, okN, nonOkN, totalInstalledBytes, run.ElapsedMilliseconds);
            logSink.WriteInfo(
                $"{Messages.ScanLogPrefix()}{manifest.Revision}{Messages.ScanLogStatus()}{report.Status}{Messages.Separator()}{report.ItemCount}{Messages.ScanLogItems()}{Messages.ScanLogOkLabel()}{okN}{Messages.ScanLogNotOk()}{nonOkN}{Messages.ScanLogMissing()}{report.Missing.Count}{Messages.ScanLogModified()}{report.Modified.Count}{Messages.ScanLogCorrupt()}{report.Corrupt.Count}{Messages.ScanLogProblems()}{report.ProblemPaths.Count}{Messages.ScanLogElapsed()}{run.ElapsedMilliseconds}{Messages.ScanLogEnd()}");
            return report;
        }

        private async Task<CatalogItem> VerifyEntryAsync(
            FileEntry item,
            Manifest manifest,
            OwnershipState mode,
            System.Threading.CancellationToken cancellationToken)
        {
            // Enforcement is resolved from the entry's own setting and the manifest ceiling, and
            // is copied into every row this method returns.
            string enforcement =
                EnforcementResolver.Resolve(item.Enforce, manifest.EnforcementCeiling);
            // Manifest paths use '/' and are rebuilt with the platform separator under the install
            // path.
            string absoluteFilePath = System.IO.Path.Combine(
                gameInstall.InstallPath(),
                item.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));

            var fi = new System.IO.FileInfo(absoluteFilePath);
            if (!fi.Exists)
            {
                // An absent file with MayBeAbsent set counts as ok with size 0. Otherwise it
                // becomes a missing row.
                return item.MayBeAbsent
                    ? BuildRow(
                        item,
                        enforcement,
                        Messages.Ok(),
                        0,
                        null,
                        null,
                        null,
                        Messages.DetailOptionalAbsent())
                    : BuildRow(
                        item,
                        enforcement,
                        Messages.Missing(),
                        0,
                        null,
                        null,
                        null,
                        Messages.DetailMissing());
            }

            long actual;
            System.DateTime actualUtc;
            // Length and write time are read in a guarded block because the file can vanish or be
            // locked after the Exists check. FileNotFoundException derives from IOException, so it
            // lands in the catch below as a corrupt row.
            try
            {
                actual = fi.Length;
                actualUtc = fi.LastWriteTimeUtc;
            }
            catch (System.IO.IOException ex)
            {
                return BuildRow(
                    item,
                    enforcement,
                    Messages.Corrupt(),
                    0,
                    null,
                    null,
                    null,
                    Messages.DetailReadErrorPrefix() + ex.Message);
            }

            // An empty file is corrupt only if some accepted source has a non-zero size. For
            // example, accepted sizes {0, 1024} with actual 0 give corrupt, while accepted sizes
            // {0} let the check continue. This runs before the ignore policy, so even ignored
            // files are caught when empty.
            if (actual == 0
                && item.Accept.Any(s => s.Size > 0))
            {
                return BuildRow(
                    item,
                    enforcement,
                    Messages.Corrupt(),
                    0,
                    null,
                    null,
                    null,
                    Messages.DetailEmptyFile());
            }

            // An ignored entry is ok with no hash taken, though its size still adds to the ok byte
            // total.
            if (item.Policy == Messages.PolicyIgnore())
            {
                return BuildRow(
                    item,
                    enforcement,
                    Messages.Ok(),
                    actual,
                    null,
                    null,
                    null,
                    Messages.DetailIgnored());
            }

            // With no accepted sources there is nothing to compare against. The hash is still
            // taken, and may be cached, so the row shows it, but the status is unknown. A failed
            // hash leaves sha null here rather than making the row corrupt.
            if (item.Accept.Count == 0)
            {
                string sha = await ComputeHashAsync(
                        item,
                        absoluteFilePath,
                        actual,
                        actualUtc,
                        mode,
                        cancellationToken)
                    .ConfigureAwait(false);
                return BuildRow(
                    item,
                    enforcement,
                    Messages.Unknown(),
                    actual,
                    sha,
                    null,
                    null,
                    Messages.DetailNoReferenceHash());
            }

            // sizeAccepted is worked out once because it serves both the size-only branch and the
            // choice of mismatch detail at the end.
            bool sizeAccepted =
                item.Accept.Any(s => s.Size == actual);
            // In Unowned mode, entries whose SimRole is not an asset kind are judged by size alone
            // and never hashed.
            if (mode == OwnershipState.Unowned
                && !AssetKinds.IsAssetKind(item.SimRole))
            {
                return sizeAccepted
                    ? BuildRow(
                        item,
                        enforcement,
                        Messages.Ok(),
                        actual,
                        null,
                        null,
                        null,
                        Messages.DetailSizeMatches())
                    : BuildMismatchRow(
                        item,
                        manifest,
                        enforcement,
                        actual,
                        null,
                        Messages.DetailSizeMismatch());
            }

            string actualSha = await ComputeHashAsync(
                    item,
                    absoluteFilePath,
                    actual,
                    actualUtc,
                    mode,
                    cancellationToken)
                .ConfigureAwait(false);
            // A null hash means ComputeHashAsync caught an I/O or access error, which is reported
            // as a corrupt row.
            if (actualSha is null)
            {
                return BuildRow(
                    item,
                    enforcement,
                    Messages.Corrupt(),
                    actual,
                    null,
                    null,
                    null,
                    Messages.DetailHashFailed());
            }

            // Hashes are compared case-insensitively, so upper- and lower-case hex digests match.
            // The first accepted source with that hash gives the edition.
            SourceFile match = item.Accept.FirstOrDefault(
                    s => s.Sha1.Equals(actualSha, System.StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return BuildRow(
                    item,
                    enforcement,
                    Messages.Ok(),
                    actual,
                    actualSha,
                    match.Edition,
                    null,
                    Messages.DetailAcceptedPrefix() + DescribeEdition(match.Edition) + Messages.DetailAcceptedSuffix());
            }

            // Reached when no accepted hash matched. Matching size but a different hash gives a
            // detail text apart from a plain mismatch.
            return BuildMismatchRow(
                item,
                manifest,
                enforcement,
                actual,
                actualSha,
                sizeAccepted
                    ? Messages.DetailSameSizeHashMismatch()
                    : Messages.DetailHashMismatch());
        }

        private static CatalogItem BuildMismatchRow(
            FileEntry item,
            Manifest manifest,
            string enforcement,
            long length,
            string sha1,
            string detail)
        {
            // The hash is looked up in the entry's known foreign sources only when a hash was
            // taken. Size-only mismatches pass null and never match a foreign edition.
            SourceFile known = sha1 is null
                ? null
                : item.KnownForeign.FirstOrDefault(
                    s => s.Sha1.Equals(sha1, System.StringComparison.OrdinalIgnoreCase));
            // Under the advisory policy a mismatch becomes unknown rather than modified, so it
            // does not count as a problem in BuildReport.
            if (item.Policy == Messages.PolicyAdvisory())
            {
                return BuildRow(
                    item,
                    enforcement,
                    Messages.Unknown(),
                    length,
                    sha1,
                    null,
                    known?.Edition,
                    known is not null
                        ? Messages.DetailForeignPrefix() + DescribeEdition(known.Edition) + Messages.DetailForeignSuffix()
                        : Messages.DetailUnrecognized());
            }

            // In all other cases the row is modified. A recognised foreign edition replaces the
            // caller's detail text with one naming that edition.
            return BuildRow(
                item,
                enforcement,
                Messages.Modified(),
                length,
                sha1,
                null,
                known?.Edition,
                known is not null
                    ? Messages.DetailOtherEditionPrefix() + DescribeEdition(known.Edition) + Messages.DetailOtherEditionSuffix()
                    : detail);
        }

        private async Task<string> ComputeHashAsync(
            FileEntry item,
            string absoluteFilePath,
            long length,
            System.DateTime actualUtc,
            OwnershipState mode,
            System.Threading.CancellationToken cancellationToken)
        {
            // The cache is consulted only in Unowned mode and only when path, length and write
            // time all match. Owned mode always rehashes the file.
            if (mode == OwnershipState.Unowned
                && cache.TryGetHash(
                    absoluteFilePath,
                    length,
                    actualUtc,
                    out string cached))
            {
                return cached;
            }

            try
            {
                // Hashing runs on the thread pool. The token only stops the task if it has not
                // started yet, not once hashing is under way.
                string actualSha = await System.Threading.Tasks
                    .Task.Run(() => FileHashCache.ComputeFileHash(absoluteFilePath), cancellationToken)
                    .ConfigureAwait(false);
                // A fresh hash is stored in every mode, so a later Unowned run can reuse it.
                cache.Store(
                    absoluteFilePath,
                    length,
                    actualUtc,
                    actualSha);

                return actualSha;
            }
            catch (System.Exception ex) when (
                ex is System.IO.IOException
                || ex is System.UnauthorizedAccessException)
            {
                logSink.WriteWarning(
                    Messages.HashFailedPrefix() + item.Path
                    + Messages.Separator() + ex.Message);
                return null;
            }
        }

        private System.Collections.Generic.List<CatalogItem> CollectExtras(
            Manifest manifest,
            System.Collections.Generic.HashSet<string> knownFileNames,
            System.Threading.CancellationToken cancellationToken)
        {
            var result = new System.Collections.Generic.List<CatalogItem>();
            // With no file families, no unlisted file can match, so the folder is not even listed.
            if (manifest.Families.Count == 0)
            {
                return result;
            }

            string[] archiveFiles;
            try
            {
                // Only the top level of the install folder is searched, with the search pattern
                // from Messages. Files in subfolders are never reported as extras.
                archiveFiles = System.IO.Directory.GetFiles(
                    gameInstall.InstallPath(),
                    Messages.ArchiveSearchPattern(),
                    System.IO.SearchOption.TopDirectoryOnly);
            }
            catch (System.Exception ex) when (
                ex is System.IO.IOException
                || ex is System.UnauthorizedAccessException)
            {
                // A failure to list the folder is logged as a warning and gives no extras, rather
                // than failing the whole check.
                logSink.WriteWarning(
                    Messages.EnumerateFailedPrefix()
                    + ex.Message);
                return result;
            }

            foreach (string path in archiveFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string fileName = System.IO.Path.GetFileName(path);
                // Only the bare file name is looked up. A manifest path with a folder, such as
                // "sub/x.pak", is not the same key, so it does not hide a top-level "x.pak".
                if (knownFileNames.Contains(NormalizePath(fileName)))
                {
                    continue;
                }

                // The first family whose glob matches wins, so the order of families in the
                // manifest decides category, policy and default action.
                FileFamily match = manifest.Families.FirstOrDefault(
                    g => MatchesGlob(g.Glob, fileName));
                if (match is null)
                {
                    continue;
                }

                // If the size cannot be read, the extra row keeps size 0 and is still added.
                long sz = 0;
                try
                {
                    sz = new System.IO.FileInfo(path).Length;
                }
                catch (System.IO.IOException)
                {
                }

                // Extra rows are built here rather than in BuildRow. They take their status,
                // category, policy, role and default action from the family, are marked not
                // hashed, have an expected size of 0 and carry no hash or edition. Both trailing
                // flags are false.
                result.Add(
                    new CatalogItem(
                        fileName,
                        Messages.Unknown(),
                        match.Category,
                        match.Policy,
                        match.SimRole,
                        EnforcementResolver.Resolve(match.Enforce, manifest.EnforcementCeiling),
                        false,
                        sz,
                        0,
                        null,
                        null,
                        null,
                        false,
                        false,
                        Messages.ExtraFileWhy(),
                        Messages.ExtraFileDetail(),
                        match.DefaultAction));
            }

            return result;
        }

        /// <summary>Minimal wildcard match supporting * and ? anywhere.</summary>
        internal static bool MatchesGlob(
            string glob,
            string file)
        {
            // A null or empty glob matches nothing, so a family without a glob never claims a
            // file.
            if (string.IsNullOrEmpty(glob))
            {
                return false;
            }

            return MatchesPattern(glob, 0, file, 0);
        }

        private CatalogInventory BuildReport(
            Manifest manifest,
            OwnershipState mode,
            System.Collections.Generic.IReadOnlyList<CatalogItem> combined,
            int okN,
            int nonOkN,
            long totalInstalledBytes,
            long elapsedMs)
        {
            // Rows are grouped by comparing the stored status with each status string. Missing,
            // modified and corrupt lists hold row names, while unknown rows are kept whole.
            System.Collections.Generic.List<string> missing = combined
                .Where(i => i.GetPath() == Messages.Missing())
                .Select(i => i.GetName()).ToList();
            System.Collections.Generic.List<string> modified = combined
                .Where(i => i.GetPath() == Messages.Modified())
                .Select(i => i.GetName()).ToList();
            System.Collections.Generic.List<string> corrupt = combined
                .Where(i => i.GetPath() == Messages.Corrupt())
                .Select(i => i.GetName()).ToList();
            System.Collections.Generic.List<CatalogItem> unknownRows = combined
                .Where(i => i.GetPath() == Messages.Unknown()).ToList();
            // problemPaths holds the names of rows whose IsReadOnly() is true. Only its first five
            // names reach the summary.
            System.Collections.Generic.List<string> problemPaths = combined
                .Where(i => i.IsReadOnly())
                .Select(i => i.GetName())
                .ToList();
            // Unknown rows, including every extra, do not make the result bad. Only missing,
            // modified or corrupt rows do.
            var allGood = missing.Count == 0
                && modified.Count == 0
                && corrupt.Count == 0;
            int problems = missing.Count + modified.Count + corrupt.Count;
            // An empty manifest gives could-not-check before any other test, so it is never
            // reported as ok.
            string status = manifest.Files.Count == 0
                ? Messages.CouldNotCheck()
                : allGood
                    ? Messages.Ok()
                    : Messages.Problems();

            string summary;
            // The Messages values are not compile-time constants, so the cases use when guards
            // instead of constant labels.
            switch (status)
            {
                case var _ when status == Messages.CouldNotCheck():
                    summary = Messages.SummaryNoFiles();
                    break;
                case var _ when status == Messages.Ok():
                    // The status can be ok while some rows are not ok, for example unknown rows.
                    // Then the summary shows both counts.
                    if (nonOkN > 0)
                    {
                        summary =
                            $"{Messages.SummaryCheckedPrefix()}{combined.Count}{Messages.SummaryOkInfix()}{
                                okN}{Messages.SummaryNotOkInfix()}{
                                nonOkN}{Messages.SummaryNotOkSuffix()}";
                    }
                    else
                    {
                        summary =
                            $"{Messages.SummaryCheckedPrefix()}{combined.Count}{Messages.SummaryAllOkInfix()}{
                                okN}{Messages.SummaryAllOkSuffix()}";
                    }

                    break;

                default:
                    // This branch runs only when some row is missing, modified or corrupt, so
                    // problems is at least 1. For example, 2 missing and 1 corrupt gives a count
                    // of 3 followed by the two non-zero parts.
                    summary = DescribeProblemCount(problems)
                        + Messages.SummaryProblemsInfix()
                        + string.Join(Messages.ListSeparator(), DescribeIssueCounts())
                        + Messages.CloseParen()
                        + (problemPaths.Count > 0
                            ? Messages.SummaryProblemPathsPrefix() + string.Join(Messages.ListSeparator(), problemPaths.Take(5)) + Messages.SummaryProblemPathsSuffix()
                            : Messages.SummaryNoProblemPaths());
                    break;
            }

            return new CatalogInventory(
                allGood && status == Messages.Ok(),
                status,
                manifest.Revision,
                mode == OwnershipState.Owned
                    ? Messages.ModeOwned()
                    : Messages.ModeUnowned(),
                combined.Count,
                okN,
                nonOkN,
                totalInstalledBytes,
                elapsedMs,
                combined,
                missing,
                modified,
                corrupt,
                unknownRows,
                problemPaths,
                problemPaths.Count == 0,
                summary);

            // A local function, so it reads the lists built above. Zero counts are left out, so at
            // most three parts are joined.
            System.Collections.Generic.List<string> DescribeIssueCounts()
            {
                var parts = new System.Collections.Generic.List<string>(
                    3);
                if (missing.Count > 0)
                {
                    parts.Add(
                        $"{missing.Count}{Messages.MissingCountSuffix()}");
                }

                if (modified.Count > 0)
                {
                    parts.Add(
                        $"{modified.Count}{Messages.ModifiedCountSuffix()}");
                }

                if (corrupt.Count > 0)
                {
                    parts.Add(
                        $"{corrupt.Count}{Messages.CorruptCountSuffix()}");
                }

                return parts;
            }
        }

        private static CatalogItem BuildRow(
            FileEntry item,
            string enforcement,
            string status,
            long length,
            string sha1,
            string edition = null,
            string foreign = null,
            string detail = null)
        {
            // Only missing, modified and corrupt rows are flagged. A flagged row is marked for the
            // strict setting only when enforcement equals the strict text, and marked for skipping
            // only when the entry is skippable.
            bool flagged =
                status == Messages.Missing()
                || status == Messages.Modified()
                || status == Messages.Corrupt();
            return new CatalogItem(
                item.Path,
                status,
                item.Category,
                item.Policy,
                item.SimRole,
                enforcement,
                sha1 is not null,
                length,
                item.Accept.Count > 0
                    ? item.Accept[0].Size
                    : 0,
                sha1,
                edition,
                foreign,
                flagged
                    && enforcement == Messages.EnforcementStrict(),
                flagged
                    && item.IsSkippable,
                item.Why,
                detail,
                null);
        }

        private static string NormalizePath(
            string p)
        {
            // Backslashes become '/' and surrounding spaces are trimmed. Case is left alone, since
            // the set in VerifyAsync already ignores it.
            return p.Replace('\\', '/').Trim();
        }

        private static string DescribeProblemCount(
            int problems)
        {
            // Exactly one problem uses its own phrase. Any other count is written as the number
            // plus a suffix.
            return problems != 1
                ? $"{problems}{Messages.ProblemCountSuffix()}"
                : Messages.SingleProblem();
        }

        private static string DescribeEdition(
            string edition)
        {
            // A null, empty or whitespace edition is shown as the unknown-edition text.
            return string.IsNullOrWhiteSpace(edition)
                ? Messages.UnknownEdition()
                : edition;
        }

        internal static bool MatchesPattern(
            string p,
            int pi,
            string f,
            int fi)
        {
            // Walks the pattern and the name side by side. Characters are compared after
            // ToLowerInvariant, so the match ignores case, and '?' takes exactly one character.
            while (pi < p.Length)
            {
                char pc = p[pi];
                if (pc == '*')
                {
                    // A run of stars acts as one star. A star at the end of the pattern matches
                    // the rest of the name, even if nothing is left.
                    while (pi < p.Length && p[pi] == '*')
                    {
                        pi++;
                    }

                    if (pi == p.Length)
                    {
                        return true;
                    }

                    // Every split point from fi up to the end is tried in turn, and each one
                    // backtracks through a recursive call. For example, "*.pak" against "a.pak"
                    // fails at 0 and succeeds at 1.
                    for (int i = fi; i <= f.Length; i++)
                    {
                        if (MatchesPattern(p, pi, f, i))
                        {
                            return true;
                        }
                    }

                    return false;
                }

                // A literal or '?' with no character left to match fails.
                if (fi >= f.Length)
                {
                    return false;
                }

                if (pc != '?'
                    && char.ToLowerInvariant(pc)
                    != char.ToLowerInvariant(f[fi]))
                {
                    return false;
                }

                pi++;
                fi++;
            }

            // Once the pattern is used up, the match holds only if the whole name was consumed.
            // For example, "a?" fails against "abc".
            return fi == f.Length;
        }
    }
}
