/*
 * Lists this machine's IPv4 addresses as strings, ordered so the address a phone on the same LAN
 * is most likely to reach comes first. Interfaces that are up and are not loopback or tunnel
 * adapters are ranked first by having a usable IPv4 gateway, then by being Ethernet or Wi-Fi, then
 * by not looking like a virtual or VPN adapter. Within each interface, addresses are ranked by
 * private range. Any exception yields an empty list.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TiltTrace.Infrastructure;

public static class BridgeNetworkInfo
{
    public static IReadOnlyList<string> LocalIpv4Addresses()
    {
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up &&
                               item.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
                .OrderByDescending(item => item.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any) && !IPAddress.IsLoopback(g.Address)))
                .ThenByDescending(item => item.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                .ThenBy(item => item.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                                item.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) ||
                                item.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase) ||
                                item.Description.Contains("WSL", StringComparison.OrdinalIgnoreCase) ||
                                item.Description.Contains("vEthernet", StringComparison.OrdinalIgnoreCase) ||
                                item.Description.Contains("NordLynx", StringComparison.OrdinalIgnoreCase) ||
                                item.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var results = new List<string>();
            foreach (var network in interfaces)
            {
                var addresses = network.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address))
                    .Select(u => u.Address)
                    .Where(addr => { var b = addr.GetAddressBytes(); return !(b[0] == 169 && b[1] == 254); })
                    .OrderByDescending(addr => { var b = addr.GetAddressBytes(); return b[0] == 192 && b[1] == 168 ? 3 : b[0] == 10 ? 2 : (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ? 1 : 0; })
                    .Select(addr => addr.ToString());
                results.AddRange(addresses);
            }
            // Distinct keeps the first occurrence, so the ranking above survives duplicate
            // removal.
            return results.Distinct().ToArray();
        }
        catch { return Array.Empty<string>(); }
    }
}
