using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using App.Configuration;
using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 通过 STUN (RFC 5389 binding request) 查询本机在外部看到的地址和端口, 并判断 NAT 映射行为.
/// </summary>
public sealed class HostDiscoveryService(ILogSink log)
{
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingResponse = 0x0101;
    private const ushort MappedAddress = 0x0001;
    private const ushort XorMappedAddress = 0x0020;
    private const uint MagicCookie = 0x2112A442;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Asks every STUN server from the one local port. The first answer gives the external
    /// endpoint; the same mapping from every answering server is endpoint-independent, a different
    /// one symmetric, and a single answer only likely endpoint-independent. Null when none answered.
    /// </summary>
    /// <param name="localPort">本地 UDP 端口</param>
    /// <param name="stunServers">STUN 服务器, 为空时使用内置服务器</param>
    /// <param name="timeout">每个服务器的应答等待时间</param>
    /// <param name="cancellationToken">取消Token</param>
    public async Task<HostDiscoveryResult?> DiscoverAsync(int localPort, IReadOnlyList<HostEndpoint>? stunServers, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, localPort));
        var answers = new List<(HostEndpoint Server, IPEndPoint Mapped)>();
        foreach (var server in stunServers ?? DefaultEndpoints.Get())
        {
            var mapped = await QueryAsync(socket, server, timeout ?? DefaultTimeout, cancellationToken).ConfigureAwait(false);
            if (mapped is not null)
            {
                answers.Add((server, mapped));
            }
        }

        if (answers.Count == 0)
        {
            log.WriteWarning($"STUN: no server answered from local port {localPort}");
            return null;
        }

        var nat = answers.Count == 1 ? NatBehaviour.LikelyEndpointIndependent
            : answers.All(answer => answer.Mapped.Equals(answers[0].Mapped)) ? NatBehaviour.EndpointIndependent
            : NatBehaviour.Symmetric;
        return new HostDiscoveryResult(answers[0].Mapped.Address.ToString(), answers[0].Mapped.Port, localPort, nat, answers[0].Server);
    }

    /// <summary>
    /// One binding request; replies with another transaction id (a late answer to an earlier
    /// server) are skipped. Null when the server cannot be resolved, does not answer in time, or
    /// answers without a mapped IPv4 address.
    /// </summary>
    private async Task<IPEndPoint?> QueryAsync(UdpClient socket, HostEndpoint server, TimeSpan timeout, CancellationToken cancellationToken)
    {
        byte[] request = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        RandomNumberGenerator.Fill(request.AsSpan(8, 12));

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(timeout);
        try
        {
            var address = (await Dns.GetHostAddressesAsync(server.Host, AddressFamily.InterNetwork, wait.Token).ConfigureAwait(false))[0];
            await socket.SendAsync(request, new IPEndPoint(address, server.Port), wait.Token).ConfigureAwait(false);
            while (true)
            {
                var reply = await socket.ReceiveAsync(wait.Token).ConfigureAwait(false);
                if (reply.Buffer.Length >= 20
                    && BinaryPrimitives.ReadUInt16BigEndian(reply.Buffer) == BindingResponse
                    && reply.Buffer.AsSpan(8, 12).SequenceEqual(request.AsSpan(8, 12)))
                {
                    return ReadMappedAddress(reply.Buffer);
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            log.WriteWarning($"STUN {server}: no answer within {timeout.TotalSeconds:0.#} s");
        }
        catch (Exception ex) when (ex is SocketException or IndexOutOfRangeException)
        {
            log.WriteWarning($"STUN {server}: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Walks the attributes after the 20-byte header (each padded to 4 bytes); XOR-MAPPED-ADDRESS
    /// wins over the older MAPPED-ADDRESS.
    /// </summary>
    private static IPEndPoint? ReadMappedAddress(byte[] message)
    {
        IPEndPoint? plain = null;
        int end = Math.Min(message.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(2)));
        for (int offset = 20; offset + 4 <= end;)
        {
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset));
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset + 2));
            var value = message.AsSpan(offset + 4, Math.Min(length, end - offset - 4));
            // Only the IPv4 family (1) is read: the socket asking is an IPv4 one.
            if (value.Length >= 8 && value[1] == 1 && type is XorMappedAddress or MappedAddress)
            {
                byte[] address = value.Slice(4, 4).ToArray();
                int port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
                if (type == XorMappedAddress)
                {
                    // The port is XORed with the cookie's high 16 bits, the address with the whole cookie.
                    for (int i = 0; i < 4; i++)
                    {
                        address[i] ^= (byte)(MagicCookie >> (24 - (8 * i)));
                    }

                    return new IPEndPoint(new IPAddress(address), port ^ (int)(MagicCookie >> 16));
                }

                plain = new IPEndPoint(new IPAddress(address), port);
            }

            offset += 4 + ((length + 3) & ~3);
        }

        return plain;
    }
}

/// <summary>
/// STUN 查询结果: 外部地址和端口、所用本地端口、NAT 行为及应答的服务器.
/// </summary>
public sealed class HostDiscoveryResult(string externalAddress, int externalPort, int localPort, NatBehaviour natBehaviour, HostEndpoint stunServer)
{
    public string GetExternalAddress() => externalAddress;

    public int GetExternalPort() => externalPort;

    public int GetLocalPort() => localPort;

    public NatBehaviour GetNatBehaviour() => natBehaviour;

    public HostEndpoint GetStunServer() => stunServer;
}
