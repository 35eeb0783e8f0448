using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Priritro.Core.Network;

/// <summary>An IPv4 address of this machine and the broadcast address of its subnet, when it has one.</summary>
public sealed record LocalIPv4(IPAddress Address, string? Broadcast);

/// <summary>This machine's IPv4 networks, the routes a Wake-on-LAN packet can leave by.</summary>
public static class LocalNetwork
{
    /// <summary>
    /// Interfaces that are up, loopback and tunnels aside. A /31 or /32 has no broadcast. An
    /// interface that cannot be read is skipped.
    /// </summary>
    public static IReadOnlyList<LocalIPv4> Networks()
    {
        List<LocalIPv4> networks = [];
        NetworkInterface[] interfaces;
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return networks; }
        foreach (var nic in interfaces)
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            try
            {
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var prefix = unicast.PrefixLength;
                    string? broadcast = null;
                    if (prefix is > 0 and < 31)
                    {
                        var bytes = unicast.Address.GetAddressBytes();
                        BinaryPrimitives.WriteUInt32BigEndian(bytes, BinaryPrimitives.ReadUInt32BigEndian(bytes) | uint.MaxValue >> prefix);
                        broadcast = new IPAddress(bytes).ToString();
                    }
                    networks.Add(new LocalIPv4(unicast.Address, broadcast));
                }
            }
            catch (NetworkInformationException) { }
        }
        return networks;
    }
}
