/*
 * Hashes files and byte buffers with SHA-1 as lowercase hex, and keeps per-path file hashes in a
 * dictionary shared by all callers of one instance and guarded by a lock. GetCachedFileHash reuses
 * a stored hash only while the file's last write time and length match what was recorded.
 * Otherwise it rehashes through ComputeFileHash and stores the new result. BuildReport gathers
 * these hashes for the install's files and the running executable, adds the version string and the
 * operating system version, and returns them as a FingerprintReport.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using App.Configuration;

namespace App.Windowing;

/// <summary>
/// File and binary hashing utilities. File hashes are cached and reused while the
/// file's last write time and length stay the same.
/// </summary>
public sealed class FileHashCache
{
    /// <summary>
    /// Holds one cached result: the file's last write time and length at the moment it was hashed,
    /// plus the hex hash itself. Equality compares all three fields.
    /// </summary>
    private struct CacheEntry : IEquatable<CacheEntry>
    {
        public CacheEntry(DateTime lastWriteUtc, long length, string hash)
        {
            SetLastWriteUtc(lastWriteUtc);
            SetLength(length);
            SetHash(hash);
        }

        public static bool operator !=(CacheEntry left, CacheEntry right)
        {
            return !(left == right);
        }

        public static bool operator ==(CacheEntry left, CacheEntry right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Mixes the three field hash codes with a fixed multiplier, so entries that differ in
            // any field tend to get different codes. A null hash contributes zero through the
            // default comparer.
            return (EqualityComparer<DateTime>.Default.GetHashCode(lastWriteUtc) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(length)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(hash);
        }

        public override bool Equals(object obj)
        {
            // Only a boxed CacheEntry can match, so any other type or null gives false.
            return obj is CacheEntry && Equals((CacheEntry)obj);
        }

        public bool Equals(CacheEntry other)
        {
            return EqualityComparer<DateTime>.Default.Equals(lastWriteUtc, other.lastWriteUtc) && EqualityComparer<long>.Default.Equals(length, other.length) && EqualityComparer<string>.Default.Equals(hash, other.hash);
        }

        public void Deconstruct(out DateTime lastWriteUtc, out long length, out string hash)
        {
            lastWriteUtc = GetLastWriteUtc();
            length = GetLength();
            hash = GetHash();
        }

        public DateTime GetLastWriteUtc()
        {
            return lastWriteUtc;
        }

        public void SetLastWriteUtc(DateTime value)
        {
            lastWriteUtc = value;
        }

        public long GetLength()
        {
            return length;
        }

        public void SetLength(long value)
        {
            length = value;
        }

        public string GetHash()
        {
            return hash;
        }

        public void SetHash(string value)
        {
            hash = value;
        }

        /// <summary>
        /// Builds the text from message fragments around the field values. Since PrintMembers
        /// always returns true, a space is always added before the closing brace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder value = new StringBuilder();
            value.Append(global::Localization.Messages.SC());
            value.Append(global::Localization.Messages.L());
            if (PrintMembers(value))
            {
                value.Append(' ');
            }
            value.Append('}');
            return value.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(global::Localization.Messages.Sc());
            builder.Append(GetLastWriteUtc().ToString());
            builder.Append(global::Localization.Messages.SD());
            builder.Append(GetLength().ToString());
            builder.Append(global::Localization.Messages.Sd());
            builder.Append(GetHash());
            return true;
        }

        private DateTime lastWriteUtc;

        private long length;

        private string hash;
    }

    /// <summary>
    /// Keyed by full path with case-insensitive comparison, so spellings that differ only in letter
    /// case, such as "C:\Data\a.bin" and "c:\data\A.BIN", share one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards every read and write of cache, since the dictionary itself is not thread-safe.
    /// </summary>
    private readonly object cacheLock = new object();

    public string GetCachedFileHash(string path)
    {
        FileInfo fileInfo = new FileInfo(path);
        // A missing path returns null instead of throwing; BuildReport and GetExecutableHash turn
        // that into an empty string.
        if (!fileInfo.Exists)
        {
            return null;
        }
        lock (cacheLock)
        {
            // A hit needs both the timestamp and the length to match. For example, a file
            // rewritten with the same length but a newer write time is hashed again.
            if (cache.TryGetValue(fileInfo.FullName, out var value) && value.GetLastWriteUtc() == fileInfo.LastWriteTimeUtc && value.GetLength() == fileInfo.Length)
            {
                return value.GetHash();
            }
        }
        // Hashing runs outside the lock so slow reads do not block other lookups. Two callers that
        // miss on the same path may each hash it, and the later store replaces the earlier one.
        string text = ComputeFileHash(fileInfo.FullName);
        lock (cacheLock)
        {
            // Stores the time and length read before hashing, paired with the new hash.
            cache[fileInfo.FullName] = new CacheEntry(fileInfo.LastWriteTimeUtc, fileInfo.Length, text);
        }
        return text;
    }

    /// <summary>
    /// Computes the SHA-1 hash of a file on disk using streaming I/O.
    /// Opens with ReadWrite sharing to handle locked executables.
    /// Should be run on a background thread - blocks on sequential I/O.
    /// </summary>
    public static string ComputeFileHash(string path)
    {
        using FileStream source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // SHA-1 yields 20 bytes, so the result is always 40 lowercase hex characters.
        return Convert.ToHexString(SHA1.HashData(source)).ToLowerInvariant();
    }

    /// <summary>
    /// Computes the SHA-1 hash of an in-memory byte span.
    /// </summary>
    public static string ComputeBytesHash(ReadOnlySpan<byte> data)
    {
        // Output has the same form as ComputeFileHash, so a file's hash and the hash of its bytes
        // held in memory compare equal as strings.
        return Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Builds the fingerprint report from the hashes of the installation's files,
    /// the running executable, the version and the operating system.
    /// </summary>
    public FingerprintReport BuildReport(GameInstall install, IVersionSource versionSource, string label)
    {
        // Each missing file becomes an empty string rather than null, so every hash field in the
        // report is non-null.
        string sourceHash = GetCachedFileHash(install.LocalCopyPath()) ?? string.Empty;
        string archiveHash = GetCachedFileHash(install.ArchivePath()) ?? string.Empty;
        string contentHash = GetCachedFileHash(install.LanguagePath()) ?? string.Empty;
        string executableHash = GetExecutableHash();
        string gameExecutableHash = GetCachedFileHash(install.ExecutablePath()) ?? string.Empty;
        string settingsHash = GetCachedFileHash(install.SettingsPath()) ?? string.Empty;
        string resourceHash = GetCachedFileHash(install.ConfigPath()) ?? string.Empty;
        string platform = versionSource.GetVersion();
        string osVersion = Environment.OSVersion.VersionString;
        FingerprintReport report = new FingerprintReport
        {
            SourceHash = sourceHash,
            ContentHash = contentHash,
            ExecutableHash = executableHash,
            GameExecutableHash = gameExecutableHash,
            SettingsHash = settingsHash,
            ResourceHash = resourceHash,
            Platform = platform,
            OsVersion = osVersion,
            Label = label,
        };
        // The archive hash goes through SetExtra because the report has no init property for it.
        report.SetExtra(archiveHash);
        return report;
    }

    /// <summary>
    /// Computes SHA-1 of the running executable using Environment.ProcessPath.
    /// Falls back to the entry assembly location if ProcessPath is unavailable.
    /// </summary>
    public string GetExecutableHash()
    {
        string path = Environment.ProcessPath;
        // Falls back when ProcessPath is null, is empty, or names a file that does not exist.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            path = Assembly.GetEntryAssembly()?.Location;
        }
        // Returns an empty string when neither path yields an existing file. The executable's hash
        // also goes through the cache, so repeated calls reuse it.
        return (!string.IsNullOrEmpty(path) && File.Exists(path)) ? (GetCachedFileHash(path) ?? string.Empty) : string.Empty;
    }
}
