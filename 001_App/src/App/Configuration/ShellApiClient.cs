/*
 * Wraps an HttpClient for the platform API. Reads go through FetchAsync and posts go through
 * PostAsync or SendPostAsync, while several methods build their request inline to change how
 * failures are handled. Failures are either thrown (mostly ApiException from EnsureSuccessAsync)
 * or caught and reduced to false, null or a logged warning. The methods share only the HttpClient,
 * the token provider and the log sink. Match files are found by listing a match's files and
 * filtering by kind and uploader, then checked by SHA-1 or streamed to disk. The two guarded
 * submit methods read the token once, compare its identity with expected values and send that same
 * token.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using App.Matches;
using App.Services;
using App.Windowing;
using Localization;
using TorveNo.Shell.Core.Contracts;
using TorveNo.Shell.Core.Net;

namespace App.Configuration;

/// <summary>
/// Typed client for the platform API. The bearer token is resolved on every call
/// (so token rotation takes effect immediately).
/// </summary>
public sealed partial class ShellApiClient
{
    /// <summary>
    /// Relative paths used below resolve against this client's BaseAddress, which the constructor
    /// checks.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies the bearer token text; a null or empty read means the request goes out without an
    /// Authorization header.
    /// </summary>
    private readonly IStringProvider _tokens;
    private readonly ILogSink _log;

    public ShellApiClient(HttpClient http, IStringProvider tokens, ILogSink log, bool skipBaseUrlSafeCheck = false)
    {
        // The null check runs before BaseAddress is read, so a null client gives
        // ArgumentNullException rather than the host error.
        ArgumentNullException.ThrowIfNull(http);
        // The host check runs once, at construction; passing skipBaseUrlSafeCheck bypasses it.
        if (!skipBaseUrlSafeCheck && !TrustedHosts.IsTrustedUri(http.BaseAddress))
        {
            throw new InvalidOperationException(
                $"HttpClient BaseAddress '{http.BaseAddress}' is not safe to send bearer tokens to. " +
                $"Refuse to send Authorization to non-{TrustedHosts.Domain}/localhost destinations.");
        }
        _http = http;
        _tokens = tokens;
        _log = log;
    }

    /// <summary>
    /// Startup probe: issues a plain GET and returns true for any 2xx response,
    /// false for other status codes and for transport failures or timeouts.
    /// </summary>
    public async Task<bool> CheckConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage resp = await _http.GetAsync("/api/v1/agents/me", ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both the HttpClient timeout and cancellation of ct, so
            // a cancelled probe also returns false instead of throwing.
            return false;
        }
    }

    public Task<UpdateInfo> GetReleaseAsync(string channel = "stable", CancellationToken ct = default)
    {
        // The channel is escaped as a data string, so "beta 2" is sent as "beta%202"; the request
        // is anonymous and a non-2xx status throws ApiException.
        return FetchAsync<UpdateInfo>(Messages.ReleasePath() + Uri.EscapeDataString(channel), false, ct);
    }

    public Task<ServerStatus> GetStatusAsync(CancellationToken ct = default)
    {
        return FetchAsync<ServerStatus>(Messages.StatusPath(), false, ct);
    }

    public Task<VersionCheck> CheckVersionAsync(FingerprintReport report, CancellationToken ct = default)
    {
        // The anonymous object is serialized with PlatformJson.Options, so property names come
        // from the member names (with Extra renamed from GetExtra()) under those options' naming
        // rules.
        return PostAsync<object, VersionCheck>(Messages.VersionCheckPath(), new
        {
            report.SourceHash,
            Extra = report.GetExtra(),
            report.ContentHash,
            report.ExecutableHash,
            report.Platform,
            report.OsVersion,
            report.Label,
        }, ct);
    }

    // ------------------------------------------------------------------
    // Tunnels
    // ------------------------------------------------------------------

    /// <summary>
    /// Lists the registered tunnels. An empty list is returned when the
    /// response carries none.
    /// </summary>
    /// <param name="region">
    /// Optional region filter passed to the server. Null = show all regions.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<IReadOnlyList<Tunnel>> GetTunnelsAsync(
        string? region = null,
        CancellationToken ct = default)
    {
        // When region is supplied, attach a `?region=XX` query — server
        // filters server-side.
        string path = region == null
            ? "/api/v1/tunnels"
            : "/api/v1/tunnels?region=" + Uri.EscapeDataString(region);
        // A non-2xx status throws ApiException; only a successful but empty or null payload is
        // turned into an empty list.
        TunnelList? payload = await FetchAsync<TunnelList>(path, false, ct).ConfigureAwait(false);
        // Items defaults to an empty array, but a JSON null for items would still set it to null,
        // and this coalesce covers that case as well.
        return payload?.Items ?? Array.Empty<Tunnel>();
    }

    /// <summary>
    /// Returns the host/port endpoints served by the platform; falls back to the
    /// built-in defaults when the response carries none.
    /// </summary>
    public async Task<IReadOnlyList<HostEndpoint>> GetRegionsAsync(
        CancellationToken ct = default)
    {
        // The endpoint list is fetched anonymously; each entry maps one-to-one to a HostEndpoint.
        var payload = await FetchAsync<TunnelRegionList>("/api/v1/tunnels/options", false, ct).ConfigureAwait(false);
        // A missing or empty items list falls back to the built-in endpoints.
        IReadOnlyList<HostEndpoint>? endpoints = payload?.Items?
            .Select(e => new HostEndpoint(e.Host, e.Port))
            .ToArray();
        // Example: "items": [] or a null payload returns DefaultEndpoints.Get(), while one entry
        // with a host and port returns a single-element array.
        return endpoints is { Count: > 0 } ? endpoints : DefaultEndpoints.Get();
    }

    // ------------------------------------------------------------------
    // Sessions
    // ------------------------------------------------------------------

    public Task AcceptSessionAsync(Guid matchId, CancellationToken ct = default)
    {
        // Authenticated POST through PostAsync; a non-2xx status throws ApiException.
        return PostAsync<AcceptBody>($"/api/v1/matches/{matchId}{Messages.AcceptSuffix()}", new AcceptBody(), ct);
    }

    public Task<SpawnPayload> GetSpawnPayloadAsync(Guid matchId, CancellationToken ct = default)
    {
        // Reads the SpawnSuffix endpoint; the overload taking refresh reads the SpawnWaitSuffix
        // endpoint, so the two return payloads from different paths.
        return FetchAsync<SpawnPayload>($"/api/v1/matches/{matchId}{Messages.SpawnSuffix()}", true, ct);
    }

    /// <summary>
    /// Builds the request inline instead of using PostAsync, so a non-2xx status is logged and
    /// returned as false rather than thrown as ApiException.
    /// </summary>
    public async Task<bool> WaitForSpawnAsync(Guid matchId, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, $"/api/v1/matches/{matchId}{Messages.SpawnReadySuffix()}")
            {
                Content = JsonContent.Create(new { }, options: PlatformJson.Options),
            };
            await AttachAuthAsync(req, ct).ConfigureAwait(false);

            using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.WriteWarning($"{Messages.SpawnReadyFailed()}{matchId}{Messages.StatusSeparator()}{(int)resp.StatusCode}");
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Cancelling ct raises TaskCanceledException and also lands here as false; exceptions
            // of other types, such as those from reading the token, propagate.
            _log.WriteWarning($"{Messages.SpawnReadyFailed()}{matchId}{Messages.MessageSeparator()}{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Best effort: any failure is logged and swallowed except OperationCanceledException, which
    /// includes HttpClient timeouts and therefore propagates to the caller.
    /// </summary>
    public async Task LeaveSessionAsync(Guid matchId, CancellationToken ct = default)
    {
        try
        {
            await PostAsync($"/api/v1/matches/{matchId}{Messages.LeaveSuffix()}", new { }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.WriteWarning($"{Messages.LeaveFailed()}{matchId}{Messages.FailureSeparator()}{ex.Message}");
        }
    }

    /// <summary>
    /// Unlike LeaveSessionAsync, this catch has no filter, so cancellation and timeouts are also
    /// logged and the task completes normally.
    /// </summary>
    public async Task ReleaseSessionAsync(Guid matchId, CancellationToken ct = default)
    {
        try
        {
            await PostAsync($"/api/v1/matches/{matchId}{Messages.ReleaseSuffix()}", new { }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.WriteWarning($"{Messages.ReleaseFailed()}{matchId}{Messages.FailureSeparator()}{ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Match files
    // ------------------------------------------------------------------

    /// <summary>
    /// Picks a file of the given kind, preferring a non-empty upload by a known
    /// player, then any upload by a known player, then the first match.
    /// </summary>
    public async Task<Guid?> FindFileIdAsync(Guid matchId, string kind, CancellationToken ct = default)
    {
        // A non-2xx status on the listing throws ApiException here; only a successful reply
        // without items returns null.
        FileList? list = await FetchAsync<FileList>($"/api/v1/matches/{matchId}{Messages.FilesSuffix()}", true, ct)
            .ConfigureAwait(false);
        if (list?.Items == null)
        {
            return null;
        }

        // Kind matching ignores case, so "Replay" and "replay" select the same entries.
        List<FileEntry> matches = list.Items
            .Where(f => string.Equals(f.Kind, kind, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count == 0)
        {
            return null;
        }

        // Example: entries A (UploadedBy empty, 10 bytes), B (uploader set, 0 bytes) and C
        // (uploader set, 5 bytes) pick C; without C they pick B; with only A they pick A.
        FileEntry pick = matches.FirstOrDefault(f => f.UploadedBy != Guid.Empty && f.SizeBytes > 0)
            ?? matches.FirstOrDefault(f => f.UploadedBy != Guid.Empty)
            ?? matches[0];
        return pick.Id;
    }

    /// <summary>
    /// True when the local file's SHA-1 equals the one the server recorded for
    /// the given kind and uploader.
    /// </summary>
    public async Task<bool> VerifyCachedFileAsync(Guid matchId, string kind, Guid uploadedBy, string path, CancellationToken ct = default)
    {
        // The existence check comes first, so a missing local file costs no request.
        if (!File.Exists(path))
        {
            return false;
        }

        FileList? list = await FetchAsync<FileList>($"/api/v1/matches/{matchId}{Messages.FilesSuffix()}", true, ct)
            .ConfigureAwait(false);
        // Only the first entry matching both kind and uploader is compared; later duplicates are
        // ignored.
        FileEntry? entry = list?.Items?.FirstOrDefault(f =>
            string.Equals(f.Kind, kind, StringComparison.OrdinalIgnoreCase) && f.UploadedBy == uploadedBy);
        string? expected = entry?.Sha1;
        // No recorded hash counts as a mismatch, so the file is not hashed at all.
        if (string.IsNullOrEmpty(expected))
        {
            return false;
        }

        try
        {
            await using FileStream stream = File.OpenRead(path);
            byte[] hash = await SHA1.HashDataAsync(stream, ct).ConfigureAwait(false);
            // Convert.ToHexString yields uppercase hex, and the case-insensitive comparison lets a
            // lowercase server hash match.
            return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors while hashing become false; an ApiException from the
            // listing propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// True when the local file's SHA-1 equals any SHA-1 the server recorded for
    /// the given kind.
    /// </summary>
    public async Task<bool> VerifyCachedFileSetAsync(Guid matchId, string kind, string path, CancellationToken ct = default)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        FileList? list = await FetchAsync<FileList>($"/api/v1/matches/{matchId}{Messages.FilesSuffix()}", true, ct)
            .ConfigureAwait(false);
        // Entries of the kind with an empty Sha1 are dropped, and the OrdinalIgnoreCase comparer
        // lets the uppercase local hex match lowercase stored values.
        var expected = new HashSet<string>(
            (list?.Items ?? new List<FileEntry>())
                .Where(f => string.Equals(f.Kind, kind, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(f.Sha1))
                .Select(f => f.Sha1!),
            StringComparer.OrdinalIgnoreCase);
        // With no hash recorded for the kind, the file is treated as unverified without reading
        // it.
        if (expected.Count == 0)
        {
            return false;
        }

        try
        {
            await using FileStream stream = File.OpenRead(path);
            byte[] hash = await SHA1.HashDataAsync(stream, ct).ConfigureAwait(false);
            return expected.Contains(Convert.ToHexString(hash));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public async Task<Guid?> FindFileIdByKindAsync(Guid matchId, string kind, Guid uploadedBy, CancellationToken ct = default)
    {
        // A non-2xx status on the listing throws ApiException.
        FileList? list = await FetchAsync<FileList>($"/api/v1/matches/{matchId}{Messages.FilesSuffix()}", true, ct)
            .ConfigureAwait(false);
        // Uses the same kind-and-uploader filter as VerifyCachedFileAsync and returns the first
        // match's id, or null when the items or a match are absent.
        return list?.Items?.FirstOrDefault(f =>
            string.Equals(f.Kind, kind, StringComparison.OrdinalIgnoreCase) && f.UploadedBy == uploadedBy)?.Id;
    }

    /// <summary>
    /// Downloads a stored file to <paramref name="path"/>. On failure or an empty
    /// body the partial file is deleted and false is returned.
    /// </summary>
    public async Task<bool> DownloadFileAsync(Guid fileId, string path, CancellationToken ct = default)
    {
        // ok stays false on every early return and exception, so the finally block deletes
        // whatever this call wrote to path; a copy it never opened is kept.
        bool ok = false;
        // Set just before File.Create, so if File.Create itself throws, the delete in the finally
        // block is still attempted.
        bool written = false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{Messages.FileDownloadPath()}{fileId}");
            await AttachAuthAsync(req, ct).ConfigureAwait(false);

            using HttpResponseMessage resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }

            written = true;
            await using FileStream file = File.Create(path);
            await resp.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            await file.FlushAsync(ct).ConfigureAwait(false);
            // Example: a 200 reply with a 0-byte body leaves ok false, so the new empty file is
            // deleted and the method returns false.
            ok = file.Length > 0;
            return ok;
        }
        catch
        {
            // This bare catch also takes cancellation and token-read failures, so every error ends
            // as false rather than an exception.
            return false;
        }
        finally
        {
            if (!ok && written)
            {
                try
                {
                    // Errors from the delete are swallowed so that they cannot replace the
                    // method's false result.
                    File.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Unlike DownloadFileAsync, an empty body still returns true, and a file interrupted mid-copy
    /// is not removed.
    /// </summary>
    public async Task<bool> DownloadTextAsync(string name, string path, CancellationToken ct = default)
    {
        try
        {
            // name is appended to the path without escaping.
            using var req = new HttpRequestMessage(HttpMethod.Get, Messages.TextDownloadPath() + name);
            await AttachAuthAsync(req, ct).ConfigureAwait(false);

            using HttpResponseMessage resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }

            // The parent directory is created first, so a download into a fresh cache folder
            // works.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using FileStream file = File.Create(path);
            await resp.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public Task<SpawnPayload> GetSpawnPayloadAsync(Guid matchId, bool refresh = false, CancellationToken ct = default)
    {
        return FetchAsync<SpawnPayload>(
            $"/api/v1/matches/{matchId}{Messages.SpawnWaitSuffix()}{(refresh ? Messages.SpawnWaitQuery() : string.Empty)}",
            true, ct);
    }

    // ------------------------------------------------------------------
    // Results
    // ------------------------------------------------------------------

    public Task<ReconcileStatus> SubmitResultAsync(Guid matchId, MatchReport report, CancellationToken ct = default)
    {
        // This unguarded overload attaches whatever token is current at send time through
        // AttachAuthAsync.
        return PostAsync<MatchReport, ReconcileStatus>($"/api/v1/matches/{matchId}{Messages.ResultSuffix()}", report, ct);
    }

    public async ValueTask<UserSession?> GetIdentityAsync(CancellationToken ct = default)
    {
        // No request is sent; the identity is parsed from the token currently held by the
        // provider.
        string? token = await _tokens.ReadTextAsync(ct).ConfigureAwait(false);
        return JwtReader.GetIdentity(token);
    }

    /// <summary>
    /// Submits a match report with the current token, refusing to send it when the
    /// token's user or session differs from the expected ones.
    /// </summary>
    public async Task<ReconcileStatus> SubmitResultAsync(Guid matchId, MatchReport report, Guid expectedUserId, Guid? expectedSessionId, CancellationToken ct = default)
    {
        // The token is read once and used for both the check and the header, so the identity that
        // was compared is the identity that gets sent.
        string? token = await _tokens.ReadTextAsync(ct).ConfigureAwait(false);
        Guid? userId = JwtReader.GetUserId(token);
        Guid? sessionId = JwtReader.GetSessionId(token);
        // Both values must match exactly: an expected session of null with a token that carries a
        // session id also throws.
        if (userId != expectedUserId || sessionId != expectedSessionId)
        {
            throw new TokenMismatchException(expectedUserId, userId, expectedSessionId, sessionId);
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/matches/{matchId}{Messages.ResultSuffix()}")
        {
            Content = JsonContent.Create(report, options: PlatformJson.Options),
        };
        // The header is set directly instead of through AttachAuthAsync, which would read the
        // token a second time.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadResponseAsync<ReconcileStatus>(resp, ct).ConfigureAwait(false);
    }

    public async Task<ArtifactInfo> UploadFileAsync(Guid matchId, string kind, string fileName, byte[] content, CancellationToken ct = default)
    {
        // The form carries the file bytes under the file field with fileName as its name and kind
        // as a separate string field.
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue(Messages.OctetStreamMediaType());
        form.Add(file, Messages.FileFieldName(), fileName);
        form.Add(new StringContent(kind), Messages.KindFieldName());

        using var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/matches/{matchId}{Messages.FilesSuffix()}")
        {
            Content = form,
        };
        await AttachAuthAsync(req, ct).ConfigureAwait(false);

        using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // A 413 is handled before ReadResponseAsync: it is logged with the byte count and the
        // method returns null despite the non-nullable return type, while other non-2xx statuses
        // throw ApiException.
        if (resp.StatusCode == HttpStatusCode.RequestEntityTooLarge)
        {
            _log.WriteWarning($"{Messages.UploadTooLarge()}{matchId}{Messages.UploadTooLargeSize()}{content.Length}{Messages.UploadTooLargeTail()}");
            return null!;
        }
        return await ReadResponseAsync<ArtifactInfo>(resp, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Diagnostics
    // ------------------------------------------------------------------

    public Task SubmitDiagnosticsAsync(DiagnosticReport report, CancellationToken ct = default)
    {
        // Goes through PostAsync, so a missing token only logs a warning and the report is still
        // sent.
        return PostAsync<DiagnosticReport>(Messages.DiagnosticsPath(), report, ct);
    }

    public async Task SubmitDiagnosticsAsync(DiagnosticReport report, Guid? expectedUserId, CancellationToken ct = default)
    {
        string? token = await _tokens.ReadTextAsync(ct).ConfigureAwait(false);
        // A null expectedUserId skips the identity check entirely.
        if (expectedUserId is Guid expected)
        {
            Guid? userId = JwtReader.GetUserId(token);
            if (userId != expected)
            {
                // Thrown before any request is built, so nothing is sent under a different user's
                // token.
                throw new SessionTokenException(expected, userId);
            }
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, Messages.DiagnosticsPath())
        {
            Content = JsonContent.Create(report, options: PlatformJson.Options),
        };
        // A missing token sends the report without Authorization, and unlike AttachAuthAsync no
        // warning is logged.
        if (!string.IsNullOrEmpty(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Chunked transfer
    // ------------------------------------------------------------------

    /// <summary>
    /// Uploads one chunk at <paramref name="offset"/>. Returns the length the server
    /// reports, or null on any failure.
    /// </summary>
    public async Task<long?> UploadChunkAsync(Guid sessionId, long offset, ReadOnlyMemory<byte> content, CancellationToken ct = default, string kind = "icx")
    {
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post,
                $"{Messages.ChunksPath()}{sessionId}{Messages.ChunkOffsetSegment()}{offset.ToString(CultureInfo.InvariantCulture)}{Messages.ChunkKindSegment()}{kind}")
            {
                Content = new ReadOnlyMemoryContent(content),
            };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(Messages.OctetStreamMediaType());
            await AttachAuthAsync(req, ct).ConfigureAwait(false);

            using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-2xx status returns null without logging; only exceptions are logged.
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            UploadResult? result = await ReadResponseAsync<UploadResult>(resp, ct).ConfigureAwait(false);
            // A successful reply with a null body also gives null.
            return result?.Length;
        }
        catch (Exception ex)
        {
            _log.WriteWarning($"{Messages.ChunkUploadFailed()}{sessionId}{Messages.MessageSeparator()}{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Downloads the chunk at <paramref name="offset"/>; transfer state is read from
    /// the response headers, with defaults when a header is absent or malformed.
    /// </summary>
    public async Task<ChunkRef> DownloadChunkAsync(Guid sessionId, long offset, CancellationToken ct = default, string kind = "icx", int attempt = 0)
    {
        // Example: attempt 0 adds nothing, while attempt 2 appends AttemptQuery followed by "2".
        string retry = attempt > 0
            ? Messages.AttemptQuery() + attempt.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"{Messages.ChunksPath()}{sessionId}{Messages.ChunkOffsetSegment()}{offset.ToString(CultureInfo.InvariantCulture)}{Messages.ChunkKindSegment()}{kind}{retry}");
        await AttachAuthAsync(req, ct).ConfigureAwait(false);

        using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // This throws InvalidOperationException carrying the status code, not ApiException,
            // and nothing in this method catches it.
            throw new InvalidOperationException($"{Messages.ChunkDownloadFailed()}{(int)resp.StatusCode}");
        }

        // The whole chunk is buffered in memory before the headers are read.
        byte[] data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // Example with no headers: offset 4096 and a 1024-byte body give next offset 5120, length
        // 5120, flag true and limit -1.
        return new ChunkRef(
            data,
            ReadHeader(Messages.OffsetHeader(), offset + data.Length),
            ReadHeader(Messages.LengthHeader(), offset + data.Length),
            ReadHeader(Messages.FlagHeader(), 1L) == 1L,
            ReadHeader(Messages.LimitHeader(), -1L));

        // Only the first value of a header is parsed; a missing header or a non-integer value
        // returns the fallback.
        long ReadHeader(string name, long fallback)
        {
            if (!resp.Headers.TryGetValues(name, out IEnumerable<string>? values)
                || !long.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
            {
                return fallback;
            }
            return value;
        }
    }

    public Task<ReleaseChannel> GetCacheReleaseAsync(CancellationToken ct = default)
    {
        // Anonymous GET; a non-2xx status throws ApiException.
        return FetchAsync<ReleaseChannel>(Messages.CachedPath(), false, ct);
    }

    /// <summary>
    /// Plain unauthenticated GET; returns the body text, or null on a non-2xx
    /// response, transport failure or timeout.
    /// </summary>
    public async Task<string?> ReadTextAsync(string url, CancellationToken ct = default)
    {
        try
        {
            // No token is attached; an absolute url is sent as given, while a relative one
            // resolves against the base address.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }
            return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Envelope for the match files listing — <c>{ "items": [ … ] }</c>.
    /// </summary>
    private sealed class FileList
    {
        [JsonPropertyName("items")]
        public List<FileEntry>? Items { get; set; }
    }

    /// <summary>
    /// Missing fields deserialize to defaults, an empty Guid for UploadedBy and 0 for SizeBytes,
    /// which FindFileIdAsync ranks as an unknown uploader and an empty file.
    /// </summary>
    private sealed class FileEntry
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("kind")]
        public string? Kind { get; set; }

        [JsonPropertyName("from_host")]
        public bool FromHost { get; set; }

        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("uploaded_by")]
        public Guid UploadedBy { get; set; }

        [JsonPropertyName("sha1")]
        public string? Sha1 { get; set; }
    }

    /// <summary>
    /// Internal envelope for the tunnels response shape —
    /// <c>{ "items": [ … ] }</c>.
    /// </summary>
    private sealed class TunnelList
    {
        /// <summary>
        /// Defaults to empty when "items" is absent from the reply.
        /// </summary>
        [JsonPropertyName("items")]
        public IReadOnlyList<Tunnel> Items { get; init; } = Array.Empty<Tunnel>();
    }

    /// <summary>
    /// Internal envelope for the endpoints response shape —
    /// <c>{ "items": [ { "host": …, "port": … } ] }</c>.
    /// </summary>
    private sealed class TunnelRegionList
    {
        /// <summary>
        /// Defaults to empty when "items" is absent, which makes GetRegionsAsync fall back to the
        /// built-in endpoints.
        /// </summary>
        [JsonPropertyName("items")]
        public IReadOnlyList<Entry> Items { get; init; } = Array.Empty<Entry>();

        /// <summary>
        /// An entry missing host or port keeps an empty Host or Port 0 and is still passed on as a
        /// HostEndpoint.
        /// </summary>
        internal sealed class Entry
        {
            [JsonPropertyName("host")]
            public string Host { get; init; } = string.Empty;

            [JsonPropertyName("port")]
            public int Port { get; init; }
        }
    }
}
