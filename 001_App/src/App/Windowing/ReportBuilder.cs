/*
 * Turns a preflight trace and an optional provenance snapshot into size-limited JSON for an error
 * log, and merges two JSON payloads under a char cap. It also builds a one-line summary of present
 * and missing files. None of these methods touch files or the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Localization;

namespace App.Windowing;

/// <summary>
/// 把一次"游戏环境未就绪"的整体检查快照翻译成**错误日志正文**。
/// <para><b>纯函数、无 IO</b>: <see cref="BuildLimitedJson"/> 拼正文 + 限长,
/// <see cref="BuildSummary"/> 给出 provenance 单行摘要。</para>
/// </summary>
public static class ReportBuilder
{
    public const string GameFilesFolder = "game_files";
    /// <summary>
    /// Caps the failed-check list and both snapshot file lists, while the count fields keep the
    /// true totals.
    /// </summary>
    private const int CheckListCap = 40;

    /// <summary>快照 → 错误日志正文。先写带 checks 明细的完整版本,超过 <paramref name="maxChars"/>
    /// 则改写不带明细的精简版本;仍超限则返回 null。</summary>
    public static string? BuildLimitedJson(
        PreflightTrace? trace, DateTime? asOf = null, ProvenanceSnapshot? snapshot = null, DateTime? manifestGeneratedAt = null,
        int maxChars = 6144)
    {
        // Only when both inputs are absent is there nothing to report. With just a snapshot, the
        // trace fields fall back to null or 0.
        if (trace is null && snapshot is null)
        {
            return null;
        }
        // For example, with maxChars 6144, a full report of 7000 chars is rebuilt without checks.
        // A 5000-char result is returned, and one still over 6144 gives null.
        var json = BuildJson(full: true);
        if (json.Length <= maxChars)
        {
            return json;
        }
        json = BuildJson(full: false);
        return json.Length <= maxChars ? json : null;

        // A local function that reuses the outer parameters. The full and compact versions differ
        // only in checks and the truncated flag, and both still include the capped snapshot lists.
        string BuildJson(bool full)
        {
            var root = new Dictionary<string, object?>();
            root[Messages.ReportKey()] = new
            {
                kind = Messages.ReportKind(),
                asOf,
                phase = trace?.Phase,
                verdict = trace?.Verdict,
                attempt = trace?.Attempt ?? 0,
                passedCount = trace?.Passed.Count ?? 0,
                failedCount = trace?.Failed.Count ?? 0,
                manifestVerified = trace?.ManifestVerified,
                manifestUrl = trace?.ManifestUrl,
                cacheValid = trace?.CacheValid,
                offline = trace?.Offline,
                missingKinds = trace?.MissingKinds,
                skippedKinds = trace?.SkippedKinds,
                reason = trace?.Reason,
                checks = full ? BuildChecks(trace) : null,
                truncated = full ? null : (object?)true,
                snapshot = snapshot is null ? null : new
                {
                    manifestGeneratedAt,
                    remoteFetched = snapshot.RemoteFetched,
                    source = snapshot.Source,
                    verified = snapshot.Verified,
                    files = snapshot.Files.Take(CheckListCap).ToArray(),
                    fileCount = snapshot.Files.Count,
                    missing = snapshot.Missing.Take(CheckListCap).Select(static m => new { path = m.Path, reason = m.Reason }).ToArray(),
                    missingCount = snapshot.Missing.Count,
                    note = snapshot.Note,
                },
            };
            return JsonSerializer.Serialize(root, TorveNo.Shell.Core.Contracts.PlatformJson.Options);
        }
    }

    private static object?[]? BuildChecks(PreflightTrace? trace)
    {
        if (trace is null)
        {
            return null;
        }
        // Only checks whose status differs from the passed status are listed, at most 40, so
        // passing checks never take up report space.
        return trace.Checks.Where(static c => c.Status != Messages.CheckStatusPassed()).Take(CheckListCap).Select(
                static c => (object?)new { name = c.Name, status = c.Status, detail = c.Detail, expected = c.Expected, actual = c.Actual, required = c.Required, sizeBytes = c.SizeBytes, presentSizeBytes = c.PresentSizeBytes, reasonCode = c.ReasonCode })
            .ToArray();
    }

    /// <summary>两个结构化载荷 JSON → context 文本:两者都是对象时合并(同名键以第一个为准),
    /// 否则回落到单段,最终封顶 maxChars。</summary>
    public static string? MergeJson(string? json1, string? json2, int maxChars = 16384)
    {
        // A blank input means the other input is used alone, still subject to the cap.
        if (string.IsNullOrWhiteSpace(json1))
        {
            return Cap(json2, maxChars);
        }
        if (string.IsNullOrWhiteSpace(json2))
        {
            return Cap(json1, maxChars);
        }
        try
        {
            using var first = JsonDocument.Parse(json1);
            using var second = JsonDocument.Parse(json2);
            // Keys are merged only when both roots are objects. Otherwise json1 wins if it fits,
            // then json2.
            if (first.RootElement.ValueKind != JsonValueKind.Object || second.RootElement.ValueKind != JsonValueKind.Object)
            {
                return Cap(json1, maxChars) ?? Cap(json2, maxChars);
            }
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var property in first.RootElement.EnumerateObject())
                {
                    property.WriteTo(writer);
                }
                foreach (var property in second.RootElement.EnumerateObject())
                {
                    // On a shared key the first payload wins. For example, {"a":1,"b":2} and
                    // {"b":3,"c":4} merge into {"a":1,"b":2,"c":4}.
                    if (!first.RootElement.TryGetProperty(property.Name, out _))
                    {
                        property.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }
            var s = Encoding.UTF8.GetString(stream.ToArray());
            // A merge that is too long falls back to json2 alone first, then json1.
            return s.Length <= maxChars ? s : Cap(json2, maxChars) ?? Cap(json1, maxChars);
        }
        catch (JsonException)
        {
            // Either payload failing to parse gives the same fallback order as the non-object
            // case.
            return Cap(json1, maxChars) ?? Cap(json2, maxChars);
        }
    }

    /// <summary>
    /// Returns null instead of cutting text, so callers never get broken JSON.
    /// </summary>
    private static string? Cap(string? s, int maxChars) =>
        string.IsNullOrWhiteSpace(s) || s.Length > maxChars ? null : s;

    /// <summary>provenance 单行摘要: 文件数、缺失数及前 12 个缺失文件。纯查表无 IO。</summary>
    public static string BuildSummary(ProvenanceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot, Messages.SnapshotParamName());
        // For example, 15 missing entries list the first 12 as "name(reason)" and then a note for
        // the 3 more.
        var missingList = snapshot.Missing.Count is 0
            ? Messages.NoMissingFiles()
            : string.Join(Messages.ListSeparator(), snapshot.Missing.Take(12).Select(static m => FileName(m.Path) + Messages.OpenParen() + m.Reason + Messages.CloseParen()))
              + (snapshot.Missing.Count > 12 ? Messages.MoreItemsPrefix() + (snapshot.Missing.Count - 12) + Messages.MoreItemsSuffix() : string.Empty);
        return Messages.SummaryFilesPrefix() + snapshot.Files.Count + Messages.SummaryMissingPrefix() + snapshot.Missing.Count + Messages.SummaryMissingListPrefix() + missingList + Messages.SummarySuffix();
    }

    private static string FileName(string path)
    {
        // Only '/' is treated as a separator. A path using backslashes is shown in full.
        var slash = path.LastIndexOf('/');
        return slash < 0 ? path : path[(slash + 1)..];
    }
}
