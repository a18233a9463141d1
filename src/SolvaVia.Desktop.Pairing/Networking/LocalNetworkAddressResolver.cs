/*
 * Chooses the IPv4 address the Desktop advertises to a phone on the same LAN. Up Ethernet and
 * Wi-Fi interfaces are narrowed to their private or link-local IPv4 unicast addresses, which are
 * then ranked.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SolvaVia.Desktop.Pairing.Networking;

// Resolves a private IPv4 address on an up Ethernet or Wi-Fi interface — never loopback,
// always IPv4 — preferring interfaces with a gateway and non-APIPA addresses.
public static class LocalNetworkAddressResolver
{
    public static IPAddress GetPrimaryLanAddress()
    {
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .Select(nic => new
            {
                Properties = nic.GetIPProperties(),
                IsPreferredType = nic.NetworkInterfaceType is NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.Ethernet
            })
            .SelectMany(candidate => candidate.Properties.UnicastAddresses
                .Where(address => IsPrivateLanAddress(address.Address))
                .Select(address => new
                {
                    address.Address,
                    HasGateway = candidate.Properties.GatewayAddresses.Any(gateway =>
                        gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !gateway.Address.Equals(IPAddress.Any)),
                    candidate.IsPreferredType
                }))
            .OrderByDescending(candidate => candidate.HasGateway)
            .ThenByDescending(candidate => candidate.IsPreferredType)
            .ThenBy(candidate => candidate.Address.GetAddressBytes()[0] == 169 ? 1 : 0)
            .ToArray()
            .FirstOrDefault()?.Address;

        return address
            ?? throw new InvalidOperationException("No phone-reachable private LAN IPv4 address is available.");
    }

    internal static bool IsPrivateLanAddress(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
        {
            return false;
        }

        var octets = address.GetAddressBytes();
        return octets[0] == 10
            || octets[0] == 172 && octets[1] is >= 16 and <= 31
            || octets[0] == 192 && octets[1] == 168
            || octets[0] == 169 && octets[1] == 254;
    }
}
