using System.Net;
using System.Net.Sockets;

namespace App.Services;

/// <summary>
/// Relays the game's UDP traffic through the match's tunnel: the game sends to a local loopback
/// port, and the relay passes each datagram on to the tunnel and, when it conducts, the tunnel's
/// datagrams back to the game. It runs until it is disposed.
/// </summary>
public sealed class TunnelRelay : IDisposable
{
    private readonly UdpClient _game;
    private readonly UdpClient _tunnel;
    private readonly IPEndPoint _tunnelEndPoint;
    private readonly Action<string> _onError;
    private IPEndPoint? _gameEndPoint;
    private volatile bool _closed;

    private TunnelRelay(IPEndPoint tunnelEndPoint, Action<string> onError)
    {
        _tunnelEndPoint = tunnelEndPoint;
        _onError = onError;
        _game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _tunnel = new UdpClient(0, tunnelEndPoint.AddressFamily);
        LocalEndPoint = (IPEndPoint)_game.Client.LocalEndPoint!;
    }

    /// <summary>Where the game sends to.</summary>
    public IPEndPoint LocalEndPoint { get; }

    /// <summary>
    /// A running relay to the tunnel at host:port, or null, with the reason given to
    /// <paramref name="onError"/>, when the address is not one or the relay cannot bind. KCP
    /// transport is not relayed here. Errors while relaying also go to <paramref name="onError"/>.
    /// </summary>
    public static TunnelRelay? Create(string host, int port, bool kcp, Action<string> onError, bool conduct)
    {
        if (kcp)
        {
            onError("the relay does not carry KCP transport");
            return null;
        }
        if (!IPAddress.TryParse(host, out var address) || port is <= 0 or > IPEndPoint.MaxPort)
        {
            onError($"{host}:{port} is not a tunnel address");
            return null;
        }

        try
        {
            var relay = new TunnelRelay(new IPEndPoint(address, port), onError);
            _ = relay.PumpAsync(relay._game, datagram =>
            {
                relay._gameEndPoint = datagram.RemoteEndPoint;
                return relay._tunnel.SendAsync(datagram.Buffer, relay._tunnelEndPoint);
            });
            if (conduct)
            {
                _ = relay.PumpAsync(relay._tunnel, datagram => relay._gameEndPoint is { } game
                    ? relay._game.SendAsync(datagram.Buffer, game)
                    : ValueTask.FromResult(0));
            }
            return relay;
        }
        catch (SocketException ex)
        {
            onError(ex.Message);
            return null;
        }
    }

    /// <summary>Closes both sockets; the relay stops.</summary>
    public void Dispose()
    {
        _closed = true;
        _game.Dispose();
        _tunnel.Dispose();
    }

    private async Task PumpAsync(UdpClient from, Func<UdpReceiveResult, ValueTask<int>> forward)
    {
        while (true)
        {
            try
            {
                await forward(await from.ReceiveAsync().ConfigureAwait(false)).ConfigureAwait(false);
            }
            catch (Exception) when (_closed)
            {
                return;
            }
            catch (SocketException ex)
            {
                _onError(ex.Message);
            }
        }
    }
}
