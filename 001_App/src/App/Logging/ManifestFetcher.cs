/*
 * Fetches a package's manifest text in two steps. First it asks the release API for the channel's
 * manifest URL, reusing it as-is for the current package or rebasing it onto the requested name.
 * If that probe fails or gives no usable URL, it builds a default URL from the API base. Either
 * URL must be absolute and on a trusted host before any download happens. Every outcome, including
 * probe and download failures, comes back as a FetchResult instead of an exception.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Configuration;
using Localization;

namespace App.Logging;

/// <summary>
/// 名册拉取器: 先向发布接口查询名册地址,查不到时回落到 {ApiBaseUrl}/manifests/{name}/version.json,
/// 仅从受信任主机读取名册原文。
/// </summary>
public sealed class ManifestFetcher : IAsyncFetcher
{
    private readonly ShellApiClient api;
    private readonly HttpClient http;
    private readonly ShellSettings settings;
    private readonly ILogSink logger;

    public ManifestFetcher(ShellApiClient api, HttpClient http, ShellSettings settings, ILogSink logger)
    {
        this.api = api;
        this.http = http;
        this.settings = settings;
        this.logger = logger;
    }

    /// <summary>解析地址 + 读名册;失败不抛,结果里带错误与所用地址。</summary>
    public async Task<FetchResult> FetchAsync(string packageName, CancellationToken cancellationToken)
    {
        // The name is checked before any network call, because it becomes a URL path segment in
        // both the rebased and the default URL.
        if (!IsValidPackageName(packageName))
        {
            return new FetchResult(null, Messages.QuoteMark() + packageName + Messages.InvalidPackageNameSuffix(), null);
        }
        string? manifestUrl = null;
        try
        {
            var release = await api.GetReleaseAsync(settings.UpdateChannel, cancellationToken).ConfigureAwait(false);
            if (release is not null && !string.IsNullOrWhiteSpace(release.ManifestUrl))
            {
                // RebaseManifestUrl can return null for a URL of the wrong shape. In that case
                // manifestUrl stays null and the default URL below is used.
                manifestUrl = string.Equals(release.Current, packageName, StringComparison.Ordinal) ? release.ManifestUrl : RebaseManifestUrl(release.ManifestUrl, packageName);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            logger.WriteWarning(Messages.VersionProbeFailedPrefix() + ex.Message);
        }
        if (manifestUrl == null)
        {
            manifestUrl = settings.ApiBaseUrl.TrimEnd('/') + Messages.ManifestsPathSegment() + packageName + Messages.VersionJsonSuffix();
        }
        // The trust check runs on the final URL whatever its source, so the release API cannot
        // redirect the download to an untrusted host.
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri) || !TrustedHosts.IsTrustedUri(uri))
        {
            logger.WriteError(Messages.UntrustedManifestUrlPrefix() + manifestUrl + Messages.UntrustedManifestUrlSuffix(), null);
            return new FetchResult(null, Messages.UntrustedManifestUrl(), manifestUrl);
        }
        try
        {
            var content = await http.GetStringAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            return new FetchResult(content, null, manifestUrl);
        }
        catch (HttpRequestException ex)
        {
            return new FetchResult(null, Messages.ManifestDownloadFailedPrefix() + ex.Message + Messages.ManifestDownloadFailedSuffix(), manifestUrl);
        }
        catch (TaskCanceledException)
        {
            return new FetchResult(null, Messages.ManifestDownloadTimedOut(), manifestUrl);
        }
    }

    /// <summary>把名册地址倒数第二段替换为给定名称: 仅当地址末段为 version.json 时成立,
    /// 形状不符或名称非法返回 null。</summary>
    public static string? RebaseManifestUrl(string url, string packageName)
    {
        if (!IsValidPackageName(packageName))
        {
            return null;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }
        var segments = uri.AbsolutePath.Split('/');
        if (segments.Length < 3 || !segments[segments.Length - 1].Equals(Messages.VersionJsonFileName(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        segments[segments.Length - 2] = packageName;
        return new UriBuilder(uri) { Path = string.Join('/', segments) }.Uri.ToString();
    }

    /// <summary>名称合法性: 非空、不超过 32 字符、仅 ascii 字母数字与 . -。</summary>
    public static bool IsValidPackageName(string packageName)
    {
        // The 32-char limit and the character set keep the name usable as a single URL path
        // segment.
        if (string.IsNullOrWhiteSpace(packageName) || packageName.Length > 32)
        {
            return false;
        }
        foreach (var ch in packageName)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '.' && ch != '-')
            {
                return false;
            }
        }
        // A final ordinal check rejects any name containing the parent segment, even though dots
        // are otherwise allowed.
        return !packageName.Contains(Messages.ParentSegment(), StringComparison.Ordinal);
    }
}
