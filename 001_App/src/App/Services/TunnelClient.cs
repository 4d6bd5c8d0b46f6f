/*
 * Fetches a list of numbers from a tunnel endpoint over HTTP and parses a text list of tunnels.
 * ParseTunnels turns semicolon-separated lines into Tunnel records. FetchValidPortsAsync asks one
 * version-2 tunnel for a comma-separated list of positive integers, and it logs and returns null
 * when the request fails or too few values come back.
 */
using System.Globalization;
using App.Configuration;
using TorveNo.Shell.Core.Net;

namespace App.Services;

public sealed class TunnelClient
{
    private readonly HttpClient _http;
    private readonly ILogSink _log;

    public TunnelClient(HttpClient http, ILogSink log)
    {
        _http = http;
        _log = log;
    }

    public async Task<IReadOnlyList<int>?> FetchValidPortsAsync(
        Tunnel tunnel, int minCount, CancellationToken cancellationToken = default)
    {
        if (tunnel.Version != 2)
        {
            throw new NotSupportedException($"隧道 {tunnel.Name} 是 v{tunnel.Version} 不支持版本查询");
        }
        // A set RequestUrl replaces the built URL entirely, and the version is then not sent.
        string url = tunnel.RequestUrl
            ?? string.Create(CultureInfo.InvariantCulture, $"http://{tunnel.Host}:{tunnel.Port}/ping?tunnelver={tunnel.Version}");

        try
        {
            string text = await _http.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            // Unparseable entries map to -1 and are dropped along with zero and negatives, so "5,
            // x,0,7" yields [5, 7].
            int[] inst = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1)
                .Where(n => n > 0)
                .ToArray();
            // Null therefore means either a failed request or too few values.
            if (inst.Length < minCount)
            {
                _log.WriteWarning($"隧道 {tunnel.Name} 可用实例数 {inst.Length} < 需求 {minCount}");
                return null;
            }
            return inst;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _log.WriteWarning($"隧道 {tunnel.Name} 查询实例列表失败: {ex.Message}");
            return null;
        }
    }

    public static IReadOnlyList<Tunnel> ParseTunnels(string text)
    {
        var tunnels = new List<Tunnel>();
        foreach (var rawLine in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string line = rawLine.Trim();
            // Lines are trimmed first, so CRLF input parses correctly, and lines starting with $
            // are skipped.
            if (line.Length == 0 || line.StartsWith("$", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string[] parts = line.Split(';');
            // Fields 4, 8 and 9 are not read. For example, "h:80;CN;EU;n;x;3;10;2;a;b;2" gives
            // port 80, 3 of 10 clients, official, version 2.
            if (parts.Length < 11)
            {
                continue;
            }
            string[] hp = parts[0].Split(':');
            // Field 0 must be host:port with exactly one colon, so a host that contains its own
            // colon is skipped.
            if (hp.Length != 2 || !int.TryParse(hp[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            {
                continue;
            }
            tunnels.Add(new Tunnel
            {
                Host = hp[0],
                Port = port,
                Country = parts[1],
                Name = parts[3],
                ClientsInUse = ParseIntOrZero(parts[5]),
                MaxClients = ParseIntOrZero(parts[6]),
                IsOfficial = ParseIntOrZero(parts[7]) == 2,
                Version = ParseIntOrZero(parts[10]),
                Region = parts[2],
                IsHealthy = true,
            });
        }
        return tunnels;
    }

    /// <summary>
    /// Returns 0 for empty, non-numeric or out-of-range text, so a bad count field reads as zero
    /// and the line is kept.
    /// </summary>
    internal static int ParseIntOrZero(string s) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
}
