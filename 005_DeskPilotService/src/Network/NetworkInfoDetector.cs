using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DeskPilot.Service.Network;

/// <summary>
/// Finds the primary adapter: up, not loopback or tunnel, with an IPv4 address and a gateway.
/// </summary>
public sealed class NetworkInfoDetector
{
    /// <summary>
    /// The adapter's MAC as AA-BB-CC-DD-EE-FF and the broadcast address of its IPv4 subnet; null
    /// when no adapter qualifies.
    /// </summary>
    public (string MacAddress, string BroadcastAddress)? DetectPrimary()
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            var properties = adapter.GetIPProperties();
            var address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            var mac = adapter.GetPhysicalAddress().GetAddressBytes();
            if (address is null || mac.Length != 6
                || !properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            {
                continue;
            }

            var ip = address.Address.GetAddressBytes();
            var mask = address.IPv4Mask.GetAddressBytes();
            var broadcast = new byte[4];
            for (var i = 0; i < 4; i++)
            {
                broadcast[i] = (byte)(ip[i] | ~mask[i]);
            }

            return (string.Join("-", mac.Select(b => b.ToString("X2"))), new IPAddress(broadcast).ToString());
        }

        return null;
    }
}
