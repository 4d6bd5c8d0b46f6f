// STAND-IN for a relay tunnel's HTTP ping endpoint (a tunnel server is an outside server and is not
// rebuilt here). On 127.0.0.1 at the port it is given (or a free one), GET /ping?tunnelver=N answers
// the tunnel's free port instances, comma-separated, from Ports; every request is kept, path and
// query, in Requests. Any other path answers 404.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Stubs;

public sealed class StandInTunnel : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly List<string> _requests = [];

    private StandInTunnel(WebApplication app)
    {
        _app = app;
    }

    public int Port => new Uri(_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

    /// <summary>The port instances /ping lists.</summary>
    public IReadOnlyList<int> Ports { get; set; } = [];

    public IReadOnlyList<string> Requests
    {
        get
        {
            lock (_requests)
            {
                return _requests.ToList();
            }
        }
    }

    public static async Task<StandInTunnel> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var tunnel = new StandInTunnel(app);
        app.Run(async context =>
        {
            lock (tunnel._requests)
            {
                tunnel._requests.Add($"{context.Request.Path}{context.Request.QueryString}");
            }

            if (context.Request.Path != "/ping")
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await context.Response.WriteAsync(string.Join(",", tunnel.Ports)).ConfigureAwait(false);
        });
        await app.StartAsync().ConfigureAwait(false);
        return tunnel;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
