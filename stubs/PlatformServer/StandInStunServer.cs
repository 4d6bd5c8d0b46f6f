// STAND-IN for a public STUN server (the ones ShellSettings.StunServers names), which is an outside
// server and is not rebuilt here. It answers RFC 5389 binding requests on 127.0.0.1 at the port it is
// given (or a free one) with a binding response whose XOR-MAPPED-ADDRESS is the address and port the
// request came from, plus MappedPortShift: a shift other than 0 stands in for a symmetric NAT, which
// maps each destination to another port. Anything that is not a binding request is ignored.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Stubs;

public sealed class StandInStunServer : IAsyncDisposable
{
    private const uint MagicCookie = 0x2112A442;
    private readonly UdpClient _socket;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    private StandInStunServer(int port)
    {
        _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _loop = Task.Run(AnswerAsync);
    }

    public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

    /// <summary>"127.0.0.1:port", the form ShellSettings.StunServers holds.</summary>
    public string Endpoint => $"127.0.0.1:{Port}";

    /// <summary>Added to the port reported back.</summary>
    public int MappedPortShift { get; set; }

    public static StandInStunServer Start(int port = 0) => new(port);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _socket.Dispose();
        await _loop.ConfigureAwait(false);
    }

    private async Task AnswerAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try
            {
                request = await _socket.ReceiveAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            byte[] query = request.Buffer;
            if (query.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(query) != 0x0001 || BinaryPrimitives.ReadUInt32BigEndian(query.AsSpan(4)) != MagicCookie)
            {
                continue;
            }

            // Header: binding response, 12 bytes of attributes, the cookie and the request's transaction id;
            // then XOR-MAPPED-ADDRESS (type 0x0020, length 8): reserved, family 1 (IPv4), port, address.
            byte[] answer = new byte[32];
            BinaryPrimitives.WriteUInt16BigEndian(answer, 0x0101);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(2), 12);
            query.AsSpan(4, 16).CopyTo(answer.AsSpan(4));
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(20), 0x0020);
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(22), 8);
            answer[25] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(26), (ushort)((request.RemoteEndPoint.Port + MappedPortShift) ^ (MagicCookie >> 16)));
            uint address = BinaryPrimitives.ReadUInt32BigEndian(request.RemoteEndPoint.Address.MapToIPv4().GetAddressBytes());
            BinaryPrimitives.WriteUInt32BigEndian(answer.AsSpan(28), address ^ MagicCookie);
            await _socket.SendAsync(answer, request.RemoteEndPoint).ConfigureAwait(false);
        }
    }
}
