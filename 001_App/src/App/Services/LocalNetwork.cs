using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace App.Services;

/// <summary>
/// 本机网络信息: 对局使用的 UDP 端口和本机接口地址摘要.
/// </summary>
public static class LocalNetwork
{
    /// <summary>
    /// A UDP port that is free on this machine now: the system picks it for a socket that is then
    /// closed, so discovery can map the same port the game will use.
    /// </summary>
    public static int GetGamePort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The IPv4 addresses of the interfaces that are up, loopback left out, joined by commas.
    /// </summary>
    public static string GetInterfaceSummary()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(unicast => unicast.Address.ToString())
            .ToArray();
        return addresses.Length == 0 ? "none" : string.Join(",", addresses);
    }
}
