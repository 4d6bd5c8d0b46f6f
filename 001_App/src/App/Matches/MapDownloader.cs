using System.Security.Cryptography;
using System.Text;
using App.Windowing;
using Localization;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Rules;

namespace App.Matches;

/// <summary>
/// Ensures the requested map (by SHA1) is available locally. Downloads it
/// from the spawn payload URL if missing. Aborts
/// (<see cref="AbortReason.MapMissing"/>) when the map cannot be obtained.
/// </summary>
public sealed class MapDownloader
{
    private readonly GameInstall install;
    private readonly FileHashCache hashCache;
    /// <summary>
    /// Initializes a new instance of the <see cref="MapDownloader"/> class.
    /// </summary>
    public MapDownloader(GameInstall install, FileHashCache hashCache)
    {
        this.install = install;
        this.hashCache = hashCache;
    }

    /// <summary>
    /// Verifies the map is present locally. If the SHA1 matches an existing
    /// map file the call returns immediately. Otherwise the file is
    /// downloaded from <c>MapDownload.Url</c> into the download folder and
    /// verified again.
    /// </summary>
    public async Task<string> DownloadMapAsync(SpawnPayload payload, Action<string> report = default(Action<string>), System.Threading.CancellationToken cancellation = default)
    {
        // This is the expected SHA1 of the map and is reused for lookup, verification and every
        // abort message.
        string expectedSha1 = payload.Settings.MapSHA1;
        string file = this.FindLocalMap(expectedSha1);
        string result;
        if (file != null)
        {
            result = file;
        }
        else
        {
            if (payload.MapDownload == null)
            {
                throw new SessionAbortException(new StringBuilder().Append(Messages.PH())
                    .Append(expectedSha1)
                    .Append(Messages.Ph())
                    .ToString(), AbortReason.MapMissing);
            }

            report?.Invoke(new StringBuilder()
                .Append(Messages.PI())
                .Append(payload.MapDownload.FileName)
                .ToString());
            string folder = Path.Combine(this.install.MapsPath(), Messages.JF());
            string mapPath = Path.Combine(folder, payload.MapDownload.FileName);
            // The trailing separator stops a sibling folder sharing the prefix, such as a folder
            // whose name only starts with the download folder's name, from passing the containment
            // check.
            string fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            // A file name carrying ".." or a rooted path resolves outside the download folder and
            // aborts the session before anything is written.
            if (!Path.GetFullPath(mapPath).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new SessionAbortException(new StringBuilder().Append(Messages.PH())
                    .Append(expectedSha1)
                    .Append(Messages.Ph())
                    .ToString(), AbortReason.MapMissing);
            }

            // The file name may hold subfolders, so the file's own parent is created rather than
            // only the download folder.
            Directory.CreateDirectory(Path.GetDirectoryName(mapPath)!);

            using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
            {
                byte[] response = await httpClient.GetByteArrayAsync(payload.MapDownload.Url, cancellation).ConfigureAwait(false);

                // The whole map is held in memory and written in one call, so a cancelled or
                // failed request leaves no partial file from this step.
                await File.WriteAllBytesAsync(mapPath, response, cancellation).ConfigureAwait(false);
            }

            // The hash is computed fresh from the file just written rather than read from the
            // cache, whose entry for that path could be older than this download.
            string actualSha1 = FileHashCache.ComputeFileHash(mapPath);
            if (!string.Equals(actualSha1, expectedSha1, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatching file is removed so a later lookup cannot find it and a retry
                // starts clean.
                File.Delete(mapPath);
                throw new SessionAbortException(new StringBuilder()
                    .Append(Messages.Pi())
                    .Append(actualSha1)
                    .Append(Messages.PJ())
                    .Append(expectedSha1)
                    .Append(Messages.at())
                    .ToString(), AbortReason.MapHashMismatch);
            }

            report?.Invoke(new StringBuilder()
                .Append(Messages.Pj())
                .Append(payload.MapDownload.FileName)
                .ToString());
            result = mapPath;
        }

        return result;
    }

    /// <summary>
    /// Searches the profile folder recursively for a map file whose SHA1
    /// matches. Returns the absolute file path on hit, or null.
    /// </summary>
    public string FindLocalMap(string sha1)
    {
        string result;
        // A null or empty hash never matches anything, so the search is skipped, as it is when the
        // profile folder does not exist.
        if (string.IsNullOrEmpty(sha1) || !Directory.Exists(this.install.MapsPath()))
        {
            result = null!;
        }
        else
        {
            // The list is taken in full first, and the search covers all subfolders, so maps in
            // the download folder are found on later calls.
            string[] files = Directory.EnumerateFiles(this.install.MapsPath(), Messages.CK(), SearchOption.AllDirectories).ToArray();

            foreach (string text in files)
            {
                string extension = Path.GetExtension(text);
                // The cheap extension test runs first, so only files with one of the three
                // accepted extensions reach the hash lookup.
                if ((extension.Equals(Messages.Ck(), System.StringComparison.OrdinalIgnoreCase)
                     || extension.Equals(Messages.CL(), System.StringComparison.OrdinalIgnoreCase)
                     || extension.Equals(Messages.Cl(), System.StringComparison.OrdinalIgnoreCase))
                    && string.Equals(this.hashCache.GetCachedFileHash(text), sha1, System.StringComparison.OrdinalIgnoreCase))
                {
                    result = text;
                    // The first match in enumeration order wins, so if several files share the
                    // hash, which path comes back depends on the file system.
                    return result;
                }
            }

            result = null!;
        }

        return result;
    }
}
