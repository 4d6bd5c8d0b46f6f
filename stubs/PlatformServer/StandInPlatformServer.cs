// STAND-IN for the platform server, which is a game's server and is not rebuilt here.
// It answers the paths the shell's clients call, on 127.0.0.1, from what it is given:
// - GET of a path serves DATA/<path> or DATA/<path>.json, documents and files the caller placed;
// - POST and PUT of a path store the body under DATA/_posted/<path>/ and answer DATA/<path>.json, or {};
// - DATA/<path>.status (a status code, then an error code on the next line) makes it refuse that path;
// - uploads to /api/v1/matches/{id}/files are stored and listed back, with sizes and SHA-1s computed
//   from the bytes, and served again from /api/v1/files/{id};
// - /api/v1/status gives its own clock (shifted by ClockOffset) as server_time;
// - every request is logged to DATA/_requests.log as "METHOD path?query bearer-token".
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Stubs;

public sealed class StandInPlatformServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _gate = new();

    private StandInPlatformServer(WebApplication app, string dataDirectory)
    {
        _app = app;
        DataDirectory = dataDirectory;
    }

    public string DataDirectory { get; }

    public string Url => _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>Added to this machine's clock in the server_time of /api/v1/status.</summary>
    public TimeSpan ClockOffset { get; set; }

    /// <summary>Starts on 127.0.0.1 at the given port, or at a free one when it is 0.</summary>
    public static async Task<StandInPlatformServer> StartAsync(string dataDirectory, int port = 0)
    {
        Directory.CreateDirectory(dataDirectory);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new StandInPlatformServer(app, Path.GetFullPath(dataDirectory));
        app.Run(server.HandleAsync);
        await app.StartAsync().ConfigureAwait(false);
        return server;
    }

    /// <summary>Places a document or file that GET of <paramref name="path"/> serves.</summary>
    public void Put(string path, string content) => Write(PathOf(path), System.Text.Encoding.UTF8.GetBytes(content));

    public void Put(string path, byte[] content) => Write(PathOf(path), content);

    /// <summary>Makes the server refuse <paramref name="path"/> with this status until <see cref="Accept"/>.</summary>
    public void Refuse(string path, int status, string error) => Put(path + ".status", $"{status}\n{error}");

    public void Accept(string path) => File.Delete(PathOf(path + ".status"));

    /// <summary>The bodies posted to <paramref name="path"/>, oldest first.</summary>
    public IReadOnlyList<string> Posted(string path)
    {
        string folder = Path.Combine(DataDirectory, "_posted", Relative(path));
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Order(StringComparer.Ordinal).Select(File.ReadAllText).ToList()
            : [];
    }

    /// <summary>The request log, one line a request.</summary>
    public IReadOnlyList<string> Requests()
    {
        string log = Path.Combine(DataDirectory, "_requests.log");
        lock (_gate)
        {
            return File.Exists(log) ? File.ReadAllLines(log) : [];
        }
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private async Task HandleAsync(HttpContext context)
    {
        HttpRequest request = context.Request;
        string path = request.Path.Value ?? "/";
        string token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty, StringComparison.Ordinal);
        lock (_gate)
        {
            File.AppendAllText(Path.Combine(DataDirectory, "_requests.log"), $"{request.Method} {path}{request.QueryString} {token}\n");
        }

        string refusal = PathOf(path + ".status");
        if (File.Exists(refusal))
        {
            string[] lines = File.ReadAllLines(refusal);
            await ErrorAsync(context, int.Parse(lines[0]), lines.Length > 1 ? lines[1] : "refused").ConfigureAwait(false);
            return;
        }

        string[] segments = path.Trim('/').Split('/');
        bool isMatchFiles = segments is ["api", "v1", "matches", _, "files"];

        if (HttpMethods.IsGet(request.Method) && path == "/api/v1/status")
        {
            await context.Response.WriteAsJsonAsync(new JsonObject
            {
                ["api"] = "ok",
                ["server_time"] = DateTimeOffset.UtcNow + ClockOffset,
            }).ConfigureAwait(false);
        }
        else if (HttpMethods.IsGet(request.Method) && isMatchFiles)
        {
            await context.Response.WriteAsJsonAsync(new JsonObject { ["items"] = ReadIndex(segments[3]) }).ConfigureAwait(false);
        }
        else if (HttpMethods.IsPost(request.Method) && isMatchFiles && request.HasFormContentType)
        {
            await UploadAsync(context, segments[3], token).ConfigureAwait(false);
        }
        else if (HttpMethods.IsGet(request.Method))
        {
            string? file = new[] { PathOf(path), PathOf(path) + ".json" }.FirstOrDefault(File.Exists);
            if (file is null)
            {
                await ErrorAsync(context, StatusCodes.Status404NotFound, "not_found").ConfigureAwait(false);
                return;
            }

            context.Response.ContentType = file.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
            await context.Response.SendFileAsync(file).ConfigureAwait(false);
        }
        else
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body).ConfigureAwait(false);
            string folder = Path.Combine(DataDirectory, "_posted", Relative(path));
            lock (_gate)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, $"{Directory.GetFiles(folder).Length:D6}.json"), body.ToArray());
            }

            string answer = PathOf(path) + ".json";
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(File.Exists(answer) ? File.ReadAllText(answer) : "{}").ConfigureAwait(false);
        }
    }

    private async Task UploadAsync(HttpContext context, string matchId, string token)
    {
        IFormCollection form = await context.Request.ReadFormAsync().ConfigureAwait(false);
        IFormFile upload = form.Files[0];
        using var content = new MemoryStream();
        await upload.CopyToAsync(content).ConfigureAwait(false);
        byte[] bytes = content.ToArray();
        var id = Guid.NewGuid();
        string sha1 = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        Write(PathOf($"/api/v1/files/{id}"), bytes);

        var entry = new JsonObject
        {
            ["id"] = id,
            ["kind"] = form["kind"].ToString(),
            ["file_name"] = upload.FileName,
            ["size_bytes"] = bytes.Length,
            ["sha1"] = sha1,
            ["uploaded_by"] = SubjectOf(token),
        };
        lock (_gate)
        {
            JsonArray index = ReadIndex(matchId);
            index.Add(entry);
            Write(IndexPath(matchId), System.Text.Encoding.UTF8.GetBytes(index.ToJsonString()));
        }

        await context.Response.WriteAsJsonAsync(new JsonObject { ["artifact_id"] = id, ["sha1"] = sha1 }).ConfigureAwait(false);
    }

    private JsonArray ReadIndex(string matchId)
    {
        string index = IndexPath(matchId);
        return File.Exists(index) ? JsonNode.Parse(File.ReadAllText(index))!.AsArray() : [];
    }

    private string IndexPath(string matchId) => Path.Combine(DataDirectory, "_uploads", matchId + ".json");

    /// <summary>The token's "sub" claim, or the empty Guid when there is none.</summary>
    private static Guid SubjectOf(string token)
    {
        string[] parts = token.Split('.');
        if (parts.Length != 3)
        {
            return Guid.Empty;
        }

        try
        {
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var claims = JsonDocument.Parse(Convert.FromBase64String(payload));
            return claims.RootElement.TryGetProperty("sub", out JsonElement sub) && Guid.TryParse(sub.GetString(), out Guid id) ? id : Guid.Empty;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return Guid.Empty;
        }
    }

    private static Task ErrorAsync(HttpContext context, int status, string error)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new JsonObject { ["error"] = error, ["message"] = $"stand-in refused with {status}" });
    }

    private static string Relative(string path) => path.Trim('/').Replace('/', Path.DirectorySeparatorChar);

    private string PathOf(string path) => Path.Combine(DataDirectory, Relative(path));

    private void Write(string file, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
    }
}
