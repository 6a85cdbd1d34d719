using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DeskPilot.Service.Network;

/// <summary>
/// Sends the Wake-on-LAN magic packet: 6 bytes of 0xFF, then the MAC 16 times, by UDP to port 9.
/// </summary>
public sealed class WakeOnLanSender
{
    public const int Port = 9;

    public async Task SendAsync(string macAddress, string broadcastAddress, CancellationToken cancellationToken)
    {
        var mac = PhysicalAddress.Parse(macAddress).GetAddressBytes();
        var packet = new byte[6 + (16 * mac.Length)];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (var i = 0; i < 16; i++)
        {
            mac.CopyTo(packet, 6 + (i * mac.Length));
        }

        using var udp = new UdpClient { EnableBroadcast = true };
        await udp.SendAsync(packet, new IPEndPoint(IPAddress.Parse(broadcastAddress), Port), cancellationToken).ConfigureAwait(false);
    }
}
