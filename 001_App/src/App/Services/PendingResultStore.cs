/*
 * Keeps pending match results as one file per match id in a single directory, with the contents
 * optionally encrypted through LogCipher. Save writes to a temporary file and then moves it over
 * the final name. LoadAll scans the directory, deletes leftover temporary files and invalid
 * entries, and returns only entries that pass its checks. Remove deletes one match's file. All
 * three take the same lock, so they run one at a time across threads that share this instance.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using App.Configuration;
using TorveNo.Shell.Core.Contracts;

namespace App.Services;

public sealed class PendingResultStore
{
    private const string Extension = ".dat";
    private const string TempExtension = ".tmp";
    private readonly string _directory;
    /// <summary>
    /// Only Save reads this flag. ReadEntry decides whether to decrypt by looking for a leading '~'
    /// in the file contents.
    /// </summary>
    private readonly bool _protectEntries;
    private readonly ILogSink _log;
    private readonly object _gate = new();

    public PendingResultStore(string directory, bool protectEntries, ILogSink log)
    {
        _directory = directory;
        _protectEntries = protectEntries;
        _log = log;
    }

    public string StorageDirectory => _directory;

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits with no hyphens, so a match's file is "&lt;32
    /// hex&gt;.dat".
    /// </summary>
    public string GetFilePath(Guid matchId) =>
        System.IO.Path.Combine(_directory, matchId.ToString("N", CultureInfo.InvariantCulture) + Extension);

    public void Save(PendingResultEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var json = JsonSerializer.Serialize(entry, PlatformJson.Options);
        var payload = _protectEntries ? LogCipher.Encrypt(json) : json;
        lock (_gate)
        {
            // This is called on every save, so the directory is recreated if it has been removed
            // since the last write.
            System.IO.Directory.CreateDirectory(_directory);
            var path = GetFilePath(entry.MatchId);
            var tempPath = path + TempExtension;
            // Writing to "<id>.dat.tmp" and then moving it means an interrupted write leaves a
            // .tmp file behind, not a truncated .dat file. LoadAll later deletes that .tmp file.
            System.IO.File.WriteAllText(tempPath, payload, new UTF8Encoding(false));
            System.IO.File.Move(tempPath, path, overwrite: true);
        }
    }

    public IReadOnlyList<PendingResultEntry> LoadAll()
    {
        lock (_gate)
        {
            // A missing directory means there are no pending results; it is not treated as an
            // error.
            if (!System.IO.Directory.Exists(_directory))
                return Array.Empty<PendingResultEntry>();
            var result = new List<PendingResultEntry>();
            string[] paths;
            try
            {
                // The listing is copied into an array before the loop, because the loop deletes
                // files from the same directory.
                paths = System.IO.Directory.EnumerateFiles(_directory).ToArray();
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                _log.WriteWarning("pending result directory scan failed: " + exception.Message);
                return Array.Empty<PendingResultEntry>();
            }
            foreach (var path in paths)
            {
                var name = System.IO.Path.GetFileName(path);
                if (name.EndsWith(Extension + TempExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // This strips both extensions (4 + 4 characters). The temporary file is
                    // deleted only when what remains is a valid match id; any other file is left
                    // alone.
                    var staleId = name[..^(Extension.Length + TempExtension.Length)];
                    if (IsMatchIdFileName(staleId))
                        TryDelete(path);
                    continue;
                }
                if (!name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    continue;
                var embeddedName = name[..^Extension.Length];
                // Files with the ".dat" extension but a non-id name are ignored and not deleted.
                if (!IsMatchIdFileName(embeddedName))
                    continue;
                var entry = ReadEntry(path);
                // An entry is deleted if it is unreadable, has another version, has no report, has
                // an empty account, or belongs to a different match than its file name. The name
                // is lowercased for this comparison because extension matching ignores case, while
                // "N" formatting is always lowercase.
                if (entry == null
                    || entry.Version != PendingResultEntry.CurrentVersion
                    || entry.Report == null
                    || entry.Account == Guid.Empty
                    || entry.MatchId.ToString("N", CultureInfo.InvariantCulture) != embeddedName.ToLowerInvariant())
                {
                    _log.WriteWarning("pending result file " + name + " dropped: invalid payload");
                    TryDelete(path);
                    continue;
                }
                result.Add(entry);
            }
            return result;
        }
    }

    public void Remove(Guid matchId)
    {
        lock (_gate)
            TryDelete(GetFilePath(matchId));
    }

    /// <summary>
    /// Guid.TryParseExact with "N" already requires 32 hex digits; the length test rejects other
    /// strings before the parse is tried.
    /// </summary>
    private static bool IsMatchIdFileName(string candidate) =>
        candidate.Length == 32 && Guid.TryParseExact(candidate, "N", out _);

    private static PendingResultEntry? ReadEntry(string path)
    {
        try
        {
            // Surrounding whitespace and a leading U+FEFF are removed so the '~' check looks at
            // the first real character.
            var raw = System.IO.File.ReadAllText(path, Encoding.UTF8).Trim().TrimStart('\uFEFF');
            var payload = raw.Length > 0 && raw[0] == '~' ? LogCipher.Decrypt(raw) : raw;
            // An empty file, or an empty decryption result, returns null, and LoadAll then deletes
            // the file as invalid.
            if (string.IsNullOrEmpty(payload))
                return null;
            return JsonSerializer.Deserialize<PendingResultEntry>(payload, PlatformJson.Options);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            // Read and parse failures become null. Exceptions of any other type propagate to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// A failed delete is logged, not thrown, so one locked file does not stop a LoadAll scan or a
    /// Remove call.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            _log.WriteWarning("pending result file " + System.IO.Path.GetFileName(path) + " delete failed: " + exception.Message);
        }
    }
}
