/*
 * Provides the shared request plumbing: the GET and POST helpers build a request, attach the
 * bearer token when asked, send it through the HttpClient and pass the response to
 * EnsureSuccessAsync. EnsureSuccessAsync turns any non-2xx status into a logged ApiException.
 * Successful bodies are read with PlatformJson.Options, the same options used to serialize POST
 * bodies. The method that sends a request owns the response and disposes it after reading.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Localization;
using TorveNo.Shell.Core.Contracts;

namespace App.Configuration;

/// <summary>
/// Transport slice of <c>ShellApiClient</c>: bearer auth header and error-envelope checks.
/// </summary>
public sealed partial class ShellApiClient
{
    private async Task AttachAuthAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The token is read again for each request; a null or empty token sends the request
        // without Authorization and only logs a warning, so the server's status decides what
        // happens next.
        string? token = await _tokens.ReadTextAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token) == false)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        else
        {
            _log.WriteWarning($"Bearer token unavailable for {request.RequestUri}");
        }
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        ApiError? envelope = null;
        try
        {
            // Reads the error envelope; only JSON and NotSupportedException failures (a malformed
            // body or non-JSON content) are swallowed, while other exceptions such as cancellation
            // propagate.
            envelope = await response.Content.ReadFromJsonAsync<ApiError>(PlatformJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Body wasn't JSON; fall through with envelope=null and a synthesised message.
        }

        // Example: a 404 whose envelope has Error "not_found" yields "404: not_found", the
        // separator, then the envelope message; without an envelope a 502 yields "502: " plus the
        // reason phrase, ". URL: " and the request URI.
        string detail = envelope is not null
            ? $"{(int)response.StatusCode}: {envelope.Error}{Messages.ErrorMessageSeparator()}{envelope.Message}"
            : $"{(int)response.StatusCode}: {response.ReasonPhrase}. URL: {response.RequestMessage?.RequestUri}";

        _log.WriteError($"API error {detail}", null!);
        throw new ApiException(response.StatusCode, envelope, detail);
    }

    /// <summary>
    /// Auth is optional only in this GET helper; both POST helpers go through SendPostAsync, which
    /// always attaches the token.
    /// </summary>
    private async Task<T> FetchAsync<T>(string path, bool auth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        if (auth)
        {
            await AttachAuthAsync(req, ct).ConfigureAwait(false);
        }

        using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return await ReadResponseAsync<T>(resp, ct).ConfigureAwait(false);
    }

    private async Task PostAsync<TRequest>(string path, TRequest body, CancellationToken ct)
    {
        using HttpResponseMessage resp = await SendPostAsync(path, body, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct)
    {
        using HttpResponseMessage resp = await SendPostAsync(path, body, ct).ConfigureAwait(false);
        return await ReadResponseAsync<TResponse>(resp, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendPostAsync<TRequest>(string path, TRequest body, CancellationToken ct)
    {
        // The request is disposed when this method returns, but the returned response remains
        // readable and is disposed by the caller.
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: PlatformJson.Options),
        };
        await AttachAuthAsync(req, ct).ConfigureAwait(false);
        return await _http.SendAsync(req, ct).ConfigureAwait(false);
    }

    /// <summary>A non-2xx response ends in ApiException; a 2xx body is read with the platform's JSON options.</summary>
    private async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        // The null-forgiving operator hides the case where the body is a JSON null, which comes
        // back as null typed as T.
        return (await response.Content.ReadFromJsonAsync<T>(PlatformJson.Options, ct).ConfigureAwait(false))!;
    }
}
