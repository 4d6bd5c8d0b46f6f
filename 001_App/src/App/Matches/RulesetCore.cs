/*
 * Turns rule text into a canonical form and hashes it, then builds a line-based ruleset
 * description from a mode, its fragments and spawn overrides, and hashes that. Normalize strips a
 * UTF-8 byte order mark and splits on LF, CR or CRLF. It drops blank lines and lines whose first
 * non-blank character is a semicolon, trims line ends and joins the rest with single LF
 * characters, so ComputeSha1Hex gives equal hashes for texts that differ only in those respects.
 * The RulesetPart overload of BuildDocument picks the mode and fragments out of a part list and
 * returns the hash of the description, not its text.
 */
using TorveNo.Shell.Core;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace App.Matches
{
    public static class TextNormalizer
    {
        public static string Normalize(ReadOnlySpan<byte> content)
        {
            if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
            {
                content = content[3..];
            }

            var text = Encoding.UTF8.GetString(content);
            var builder = new StringBuilder(text.Length);
            var lineStart = 0;
            // Runs one index past the end so the last line, which has no terminator, is still
            // flushed; for example "k=1 " CRLF ";x" CRLF CRLF "  v=2" yields "k=1" LF "  v=2".
            for (var i = 0; i <= text.Length; i++)
            {
                var atEnd = i == text.Length;
                var current = atEnd ? '\0' : text[i];
                if (atEnd || current == '\n' || current == '\r')
                {
                    AppendMeaningfulLine(builder, text.AsSpan(lineStart, i - lineStart));
                    // A CRLF pair is consumed as one break, while a lone CR still ends a line.
                    if (!atEnd && current == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }

                    lineStart = i + 1;
                }
            }
            return builder.ToString();
        }

        public static string ComputeSha1Hex(ReadOnlySpan<byte> content)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Normalize(content)))).ToLowerInvariant();
        }

        private static void AppendMeaningfulLine(StringBuilder sb, ReadOnlySpan<char> line)
        {
            line = line.TrimEnd();
            if (line.IsEmpty)
            {
                return;
            }

            // Indexing is safe here: after TrimEnd a non-empty line holds a non-whitespace
            // character, so TrimStart leaves at least one, and the leading indentation of kept
            // lines is preserved.
            if (line.TrimStart()[0] == ';')
            {
                return;
            }

            // Separators go only between kept lines, so the output has no trailing LF and is empty
            // when no line survives.
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            sb.Append(line);
        }
    }

    /// <summary>
    /// One resolved part of a ruleset: a fragment, or the game mode when IsMode() is true, with its id
    /// (Id()) and the SHA-1 of its normalized text (Sha1()).
    /// </summary>
    public sealed class RulesetPart(string id, string sha1, bool isMode)
    {
        public string Id() => id;

        public string Sha1() => sha1;

        public bool IsMode() => isMode;
    }

    public static class RulesetDocument
    {
        public const string RulesetFormatTag = "ruleset/2";

        public static bool IsHiddenKey(string key) => key.StartsWith('_');

        public static string BuildDocument(string rulesetId, string modeId, string modeSha1,
            IEnumerable<(string Id, string Sha1)> fragments,
            IReadOnlyDictionary<string, string> spawnOverrides)
        {
            var builder = new StringBuilder(512);
            builder.Append(Localization.Messages.Dj()).Append('\n');
            // Null ids and hashes are written as empty strings instead of throwing.
            builder.Append(Localization.Messages.DK()).Append(rulesetId ?? string.Empty).Append('\n');
            builder.Append(Localization.Messages.Dk()).Append(modeId ?? string.Empty).Append(':').Append(modeSha1 ?? string.Empty).Append('\n');
            // Fragments are written in the order given, so reordering them changes the hash.
            foreach (var (id, sha1) in fragments)
            {
                builder.Append(Localization.Messages.DL()).Append(id).Append(':').Append(sha1).Append('\n');
            }

            if (spawnOverrides is not null)
            {
                // Keys starting with an underscore are left out, and the rest are sorted ordinally
                // so the dictionary's enumeration order cannot change the output.
                foreach (var (key, value) in spawnOverrides.Where(static pair => !IsHiddenKey(pair.Key)).OrderBy(static pair => pair.Key, StringComparer.Ordinal))
                {
                    builder.Append(Localization.Messages.Dl()).Append(key).Append('=').Append(value).Append('\n');
                }
            }
            return builder.ToString();
        }

        public static string ComputeDocumentHash(string rulesetId, string modeId, string modeSha1,
            IEnumerable<(string Id, string Sha1)> fragments,
            IReadOnlyDictionary<string, string> spawnOverrides) =>
            HashText(BuildDocument(rulesetId, modeId, modeSha1, fragments, spawnOverrides));

        public static string HashText(string text) => App.Windowing.FileHashCache.ComputeBytesHash(Encoding.UTF8.GetBytes(text));

        public static string BuildDocument(string rulesetId, IReadOnlyList<RulesetPart> parts, IReadOnlyDictionary<string, string> spawnOverrides)
        {
            ArgumentNullException.ThrowIfNull(parts, Localization.Messages.DM());
            // The first part for which IsMode() is true is taken as the mode; if none matches, the mode
            // id and hash are written as empty.
            var mode = parts.FirstOrDefault(static part => part.IsMode());
            var fragments = parts.Where(static part => !part.IsMode()).Select(static part => (part.Id(), part.Sha1()));
            return ComputeDocumentHash(rulesetId, mode?.Id(), mode?.Sha1(), fragments, spawnOverrides);
        }
    }
}
