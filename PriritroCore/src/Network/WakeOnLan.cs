/*
 * Turns a MAC address into a Wake-on-LAN magic packet and sends it over UDP broadcast. ParseMac
 * and Format convert between text and six bytes, MagicPacket builds the payload, Routes picks
 * source addresses and destinations, and Send delivers one copy per route. Send groups routes by
 * source so each source address gets one socket, and it reports problems in its Outcome instead of
 * throwing.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Priritro.Core.Network;

using static Priritro.Core.Localization.L;

public static partial class WakeOnLan
{
    public const ushort Port = 9;

    public const string GeneralBroadcast = "255.255.255.255";

    public sealed record Route(IPAddress? From, string To);

    public static byte[]? ParseMac(string text)
    {
        // Separators are removed anywhere in the text, so "AA-BB-CC-DD-EE-FF", "aabb.ccdd.eeff"
        // and "aa:bb:cc:dd:ee:ff" all reduce to twelve hex digits; any other length or a non-hex
        // character yields null.
        var hex = new string(
            text.Trim().Where(static c => c is not (' ' or '-' or '.' or ':')).ToArray());
        if (hex.Length != 12 || !hex.All(char.IsAsciiHexDigit)) return null;

        var mac = new byte[6];
        for (var i = 0; i < 6; i++)
            mac[i] = byte.Parse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        return mac;
    }

    /// <summary>
    /// Lowercase pairs joined by colons, e.g. bytes AA BB CC DD EE FF give "aa:bb:cc:dd:ee:ff".
    /// </summary>
    public static string Format(byte[] mac)
        => string.Join(':', mac.Select(static b => b.ToString("x2", CultureInfo.InvariantCulture)));

    public static byte[] MagicPacket(byte[] mac)
    {
        if (mac.Length != 6)
            throw new ArgumentException("Adresse MAC de 6 octets attendue.", nameof(mac));

        // Six 0xFF bytes, then sixteen copies of the MAC: 6 + 16 × 6 = 102 bytes.
        var packet = new byte[6 + 16 * 6];
        Array.Fill<byte>(packet, 0xFF, 0, 6);

        for (var i = 0; i < 16; i++)
            mac.CopyTo(packet, 6 + i * 6);

        return packet;
    }

    public static IReadOnlyList<Route> Routes(string broadcast, IReadOnlyList<LocalIPv4> networks)
    {
        // A non-blank explicit broadcast replaces the local networks and is sent without binding a
        // source address.
        if (broadcast.Trim().Length > 0)
            return [new Route(From: null, To: broadcast.Trim())];

        List<Route> routes = [];

        foreach (var network in networks)
        {
            // Each network adds its directed subnet broadcast when known, plus the general
            // broadcast, both sent from its own address; record equality skips duplicates. Two
            // networks without a subnet broadcast give two general routes, one per source.
            if (network.Broadcast is { } subnet &&
                !routes.Contains(new Route(network.Address, subnet)))
                routes.Add(new Route(network.Address, subnet));

            // Le broadcast directed est la norme, mais de nombreux matériels
            // et pare-feux ne l'acceptent pas, alors que le général passe.
            if (!routes.Contains(new Route(network.Address, GeneralBroadcast)))
                routes.Add(new Route(network.Address, GeneralBroadcast));
        }

        // With no network at all, one unbound general broadcast remains.
        if (routes.Count == 0)
            routes.Add(new Route(From: null, To: GeneralBroadcast));

        return routes;
    }

    public sealed record Outcome(
        int Sent,
        IReadOnlyList<string> Failures,
        IReadOnlyList<string> Log);

    public static Outcome Send(byte[] mac, IReadOnlyList<Route> routes, ushort port = Port)
    {
        if (mac.Length != 6)
            return new Outcome(0, [T("Adresse MAC invalide.")], []);

        var packet = MagicPacket(mac);
        var sent = 0;
        List<string> failures = [];
        List<string> log = [];

        // A null key gives an unbound socket; otherwise the socket binds to that address with an
        // ephemeral port. If opening fails, every route of the group is skipped under a single
        // failure.
        foreach (var group in routes.GroupBy(static r => r.From))
        {
            Socket socket;

            try
            {
                socket = new Socket(
                    AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                { EnableBroadcast = true };

                if (group.Key is { } from)
                    socket.Bind(new IPEndPoint(from, 0));
            }
            catch (SocketException e)
            {
                failures.Add(F("Impossible d'ouvrir le réseau (%@).", e.Message));
                continue;
            }

            using (socket)
            {
                foreach (var route in group)
                {
                    if (!IsIPv4(route.To) ||
                        !IPAddress.TryParse(route.To, out var address))
                    {
                        failures.Add(F("%@ : adresse invalide", route.To));
                        continue;
                    }

                    try
                    {
                        // Only a send reporting the full packet length counts; a shorter one is
                        // recorded with the expected length.
                        if (socket.SendTo(packet, new IPEndPoint(address, port)) == packet.Length)
                        {
                            sent++;
                            log.Add($"{group.Key?.ToString() ?? "*"} → {route.To}:{port}");
                        }
                        else
                        {
                            failures.Add($"{route.To} : {packet.Length}");
                        }
                    }
                    catch (SocketException e)
                    {
                        failures.Add($"{route.To} : {e.Message}");
                    }
                }
            }
        }

        return new Outcome(sent, failures, log);
    }
}
