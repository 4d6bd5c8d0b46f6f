using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace App.Matches;

/// <summary>
/// 已签名的客户端更新包清单：版本、最低外壳版本、文件与删除列表，以及签名。
/// </summary>
public sealed class UpdatePackage
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("minimum_shell_version")]
    public string MinimumShellVersion { get; init; } = string.Empty;

    [JsonPropertyName("files")]
    public IReadOnlyList<PackageEntry> Files { get; init; } = [];

    [JsonPropertyName("deletions")]
    public IReadOnlyList<string> Deletions { get; init; } = [];

    [JsonPropertyName("key_id")]
    public string KeyId { get; init; } = string.Empty;

    [JsonPropertyName("signature")]
    public string Signature { get; init; } = string.Empty;

    /// <summary>
    /// The text the signature covers: one key=value line per field, then one file= line per entry
    /// (path:url:sha256:size) and one delete= line per deletion, in list order, each ending in '\n'.
    /// Signature is never part of it.
    /// </summary>
    public string CanonicalPayload()
    {
        var sb = new StringBuilder(1024);
        sb.Append("version=").Append(Escape(Version)).Append('\n');
        sb.Append("minimum_shell_version=").Append(Escape(MinimumShellVersion)).Append('\n');
        sb.Append("key_id=").Append(Escape(KeyId)).Append('\n');
        foreach (var file in Files)
        {
            sb.Append("file=").Append(Escape(file.RelativePath)).Append(':')
              .Append(Escape(file.Url)).Append(':')
              .Append(Escape(file.Sha256)).Append(':')
              .Append(file.SizeBytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        foreach (var deletion in Deletions)
        {
            sb.Append("delete=").Append(Escape(deletion)).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Fields are ':'-separated, so '%', ':', CR and LF are percent-encoded, '%' first.</summary>
    private static string Escape(string? value) => (value ?? string.Empty)
        .Replace("%", "%25", StringComparison.Ordinal)
        .Replace(":", "%3A", StringComparison.Ordinal)
        .Replace("\r", "%0D", StringComparison.Ordinal)
        .Replace("\n", "%0A", StringComparison.Ordinal);
}

/// <summary>一个更新包文件：相对路径、下载地址、SHA-256 与字节数。</summary>
public sealed class PackageEntry
{
    [JsonPropertyName("relative_path")]
    public string RelativePath { get; init; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }
}
