using System.Text;
using Priritro.Core.Network;
using Priritro.Core.Localization;

namespace Priritro.Core.Capture;

/// <summary>
/// Reads captured frames and explains what each one is, in plain words.
/// Every function here is total: a truncated length, a name that points
/// into itself, or a field that lies about its own size must never throw,
/// because the bytes come from the local network and can be anything at
/// all.
/// </summary>
public static class PacketDecoder
{
    /// <summary>A host name is at most 253 characters.</summary>
    public const int MaxNameLength = 253;

    /// <summary>Explains one captured frame.</summary>
    public static DecodedPacket Decode(ReadOnlySpan<byte> frame, LinkType link,
        PacketRecord record, int index, double firstTimestamp)
    {
        var packet = new DecodedPacket
        {
            Id = index,
            Time = record.Timestamp - firstTimestamp,
            Timestamp = record.Timestamp,
            OriginalLength = record.OriginalLength,
            Offset = record.Offset,
            CapturedLength = record.CapturedLength
        };

        switch (link)
        {
            case LinkType.Ethernet when frame.Length < 14:
                packet.Info = L.T("Paquet tronqué");
                return packet;

            case LinkType.Ethernet:
                // The EtherType sits after the two six-byte addresses. One VLAN tag (0x8100 or
                // 0x88A8) moves it four bytes on: the inner type is read at 16 and the network
                // header starts at 18 instead of 14. Only one tag is skipped. A frame too short
                // for the tag keeps 0x8100 and is reported as another protocol.
                var kind = Be16(frame, 12);
                var start = 14;
                if (kind is 0x8100 or 0x88A8 && frame.Length >= 18)
                {
                    kind = Be16(frame, 16);
                    start = 18;
                }
                // Ethernet puts the destination address first, at byte 0, and the source at byte
                // 6.
                packet.Source = MacString(frame, 6);
                packet.Destination = MacString(frame, 0);
                DecodeNetwork(frame, start, kind, packet);
                break;

            case LinkType.Loopback when frame.Length < 5:
                packet.Info = L.T("Paquet tronqué");
                return packet;

            case LinkType.Loopback:
                // After the four-byte loopback header, the IP version nibble decides: 6 means
                // IPv6, and any other value is read as IPv4.
                DecodeNetwork(frame, 4, frame[4] >> 4 == 6 ? 0x86DD : 0x0800, packet);
                break;

            case LinkType.RawIp:
                // An empty raw frame keeps only the timing and length fields from the record.
                if (frame.Length < 1) return packet;
                DecodeNetwork(frame, 0, frame[0] >> 4 == 6 ? 0x86DD : 0x0800, packet);
                break;
        }

        return packet;
    }

    // ------------------------------------------------------------- network

    private static void DecodeNetwork(ReadOnlySpan<byte> frame, int start, int kind, DecodedPacket packet)
    {
        switch (kind)
        {
            case 0x0800:
                DecodeIPv4(frame, start, packet);
                break;
            case 0x86DD:
                DecodeIPv6(frame, start, packet);
                break;
            case 0x0806:
                DecodeArp(frame, start, packet);
                break;
            default:
                packet.Transport = Transport.Other;
                packet.Service = L.T("Autre protocole");
                packet.Info = L.T("Protocole réseau 0x%04X");
                packet.Info = packet.Info.Replace("%04X", kind.ToString("X4"));
                break;
        }
    }

    private static void DecodeIPv4(ReadOnlySpan<byte> frame, int start, DecodedPacket packet)
    {
        if (frame.Length < start + 20)
        {
            packet.Info = L.T("Paquet IP tronqué");
            return;
        }

        // Header length is the low nibble counted in four-byte words: 0x45 gives 5 × 4 = 20 bytes,
        // the minimum.
        var ihl = (frame[start] & 0x0F) * 4;
        if (ihl < 20 || frame.Length < start + ihl)
        {
            packet.Info = L.T("En-tête IP invalide");
            return;
        }

        var protocol = frame[start + 9];
        packet.Source = IPv4String(frame, start + 12);
        packet.Destination = IPv4String(frame, start + 16);

        // Only the 13-bit fragment offset is kept. The first piece has offset 0 and is still
        // decoded, because it carries the transport header.
        var fragment = Be16(frame, start + 6) & 0x1FFF;
        // The total length trims link padding: a 40-byte packet in a 60-byte Ethernet frame ends
        // at 14 + 40 = 54. A total that does not reach past the header, or claims more than was
        // captured, falls back to the end of the frame.
        var total = Be16(frame, start + 2);
        var end = start + total;
        if (end <= start + ihl || end > frame.Length)
            end = frame.Length;

        if (fragment != 0)
        {
            // Later pieces carry no header to decode; saying so is more
            // honest than pretending to find one.
            packet.Transport = Transport.Other;
            packet.Service = L.T("Fragment IP");
            packet.Info = L.T("Morceau d'un paquet IP fragmenté");
            return;
        }

        DecodeTransport(protocol, frame, start + ihl, end, packet);
    }

    private static void DecodeIPv6(ReadOnlySpan<byte> frame, int start, DecodedPacket packet)
    {
        if (frame.Length < start + 40)
        {
            packet.Info = L.T("Paquet IPv6 tronqué");
            return;
        }

        packet.Source = IPv6String(frame, start + 8);
        packet.Destination = IPv6String(frame, start + 24);

        var next = frame[start + 6];
        var offset = start + 40;

        // A few optional headers can sit between the IPv6 header and the
        // transport header; each states its own length. Capped, because a
        // chain of them must not walk the whole frame.
        for (var hop = 0; hop < 4; hop++)
        {
            // Hop-by-hop (0), routing (43) and destination options (60) give their length in
            // eight-byte units beyond the first eight: a length byte of 2 skips 24 bytes. After
            // four such headers, whatever number remains is treated as the transport protocol.
            if (next is 0 or 43 or 60)
            {
                if (frame.Length < offset + 2) return;
                var following = frame[offset];
                offset += (frame[offset + 1] + 1) * 8;
                next = following;
                continue;
            }
            break;
        }

        // Any fragment header is reported as a piece, the first one included.
        if (next == 44)
        {
            packet.Transport = Transport.Other;
            packet.Service = L.T("Fragment IP");
            packet.Info = L.T("Morceau d'un paquet IPv6 fragmenté");
            return;
        }

        // The payload length leaves out the 40-byte fixed header, so it counts from start + 40.
        var end = start + 40 + Be16(frame, start + 4);
        if (end <= offset || end > frame.Length) end = frame.Length;
        DecodeTransport(next, frame, offset, end, packet);
    }

    private static void DecodeArp(ReadOnlySpan<byte> frame, int start, DecodedPacket packet)
    {
        packet.Transport = Transport.Arp;
        packet.Service = L.T("Recherche d'appareils (ARP)");
        if (frame.Length < start + 28)
        {
            packet.Info = L.T("Paquet ARP tronqué");
            return;
        }

        // Hardware + protocol address lengths + operation, then
        // sender hardware, sender protocol, target hardware, target protocol.
        var operation = Be16(frame, start + 6);
        // Fixed offsets assume six-byte hardware and four-byte protocol addresses: sender MAC at
        // 8, sender IP at 14, target MAC at 18, target IP at 24. The length fields at 4 and 5 are
        // not consulted.
        var senderIP = IPv4String(frame, start + 14);
        var targetIP = IPv4String(frame, start + 24);
        var senderMac = MacString(frame, start + 8);

        // Even a request names its sender: "who has X, tell Y" puts Y's
        // hardware address in the sender field.
        packet.Source = senderMac;

        // Operation 1 is a request. Every other value is described as a reply.
        if (operation == 1)
        {
            packet.Destination = L.T("Tout le réseau");
            packet.Info = L.F("Qui est %@ ? Répondez à %@", targetIP, senderIP);
        }
        else
        {
            packet.Destination = MacString(frame, start + 18);
            packet.Info = L.F("%@ est à l'adresse %@", senderIP, MacString(frame, start + 8));
        }
    }

    private static void DecodeTransport(byte number, ReadOnlySpan<byte> frame, int start, int end, DecodedPacket packet)
    {
        switch (number)
        {
            case 6:
                DecodeTcp(frame, start, end, packet);
                break;
            case 17:
                DecodeUdp(frame, start, end, packet);
                break;
            case 1:
                DecodeIcmp(frame, start, false, packet);
                break;
            case 58:
                DecodeIcmp(frame, start, true, packet);
                break;
            case 2:
                packet.Transport = Transport.Other;
                packet.Service = L.T("Groupes de diffusion (IGMP)");
                packet.Info = L.T("Gestion des groupes de diffusion");
                break;
            default:
                packet.Transport = Transport.Other;
                packet.Service = L.F("Protocole IP %u", number);
                packet.Info = L.F("Protocole IP numéro %u", number);
                break;
        }
    }

    private static void DecodeIcmp(ReadOnlySpan<byte> frame, int start, bool v6, DecodedPacket packet)
    {
        packet.Transport = Transport.Icmp;
        if (frame.Length < start + 2)
        {
            packet.Info = L.T("Paquet ICMP tronqué");
            return;
        }

        var type = frame[start];
        var code = frame[start + 1];

        if (v6)
        {
            packet.Service = L.T("Diagnostic réseau (ICMPv6)");
            switch (type)
            {
                case 128: packet.Info = L.T("Ping (demande)"); packet.Service = L.T("Ping"); break;
                case 129: packet.Info = L.T("Ping (réponse)"); packet.Service = L.T("Ping"); break;
                case 133: case 134: case 135: case 136:
                    packet.Info = L.T("Découverte des voisins IPv6");
                    packet.Service = L.T("Recherche d'appareils (IPv6)");
                    break;
                case 1: packet.Info = L.T("Destination injoignable"); packet.IsFailure = true; break;
                default: packet.Info = L.F("Message ICMPv6 type %u", type); break;
            }
            return;
        }

        packet.Service = L.T("Diagnostic réseau (ICMP)");
        switch (type)
        {
            case 8: packet.Info = L.T("Ping (demande)"); packet.Service = L.T("Ping"); break;
            case 0: packet.Info = L.T("Ping (réponse)"); packet.Service = L.T("Ping"); break;
            case 3:
                packet.Info = code == 3 ? L.T("Port injoignable : personne n'écoute là") : L.T("Destination injoignable");
                packet.IsFailure = true;
                break;
            case 11: packet.Info = L.T("Délai dépassé en route (traceroute ou boucle)"); break;
            default: packet.Info = L.F("Message ICMP type %u", type); break;
        }
    }

    private static void DecodeUdp(ReadOnlySpan<byte> frame, int start, int end, DecodedPacket packet)
    {
        packet.Transport = Transport.Udp;
        if (frame.Length < start + 8)
        {
            packet.Info = L.T("Paquet UDP tronqué");
            return;
        }

        var source = Be16(frame, start);
        var destination = Be16(frame, start + 2);
        bool Has(int port) => source == port || destination == port;

        packet.SourcePort = source;
        packet.DestinationPort = destination;

        var payloadStart = start + 8;
        // Both bounds are clamped, so the slice is never reversed or past the captured bytes.
        // PayloadLength still follows the end taken from the IP header.
        var first = Math.Min(payloadStart, frame.Length);
        var last = Math.Min(Math.Max(end, payloadStart), frame.Length);
        var payload = frame[first..last];
        packet.PayloadLength = Math.Max(0, end - payloadStart);
        packet.Service = UdpService(source, destination);
        packet.Info = L.F("Port %@ → %@, %lld octets", source, destination, packet.PayloadLength);

        if (Has(53) || Has(5353) || Has(5355))
        {
            // When the bytes on a name port do not parse as DNS, the port summary set above is
            // kept and no further check runs.
            if (ParseDns(payload) is { } message)
                Apply(message, Has(5353), packet);
            return;
        }

        if (Has(67) || Has(68))
        {
            packet.Info = DhcpInfo(payload) ?? L.T("Attribution d'adresse réseau"); return;
        }

        if (Has(123)) { packet.Info = L.T("Mise à l'heure (NTP)"); return; }

        // UDP on port 443 is QUIC (HTTP/3), encrypted from the first byte,
        // so there is nothing more to say.
        if (destination == 443 || source == 443)
            packet.Info = L.F("Web chiffré en QUIC (%lld octets)", packet.PayloadLength);
    }

    private static void DecodeTcp(ReadOnlySpan<byte> frame, int start, int end, DecodedPacket packet)
    {
        packet.Transport = Transport.Tcp;
        if (frame.Length < start + 20)
        {
            packet.Info = L.T("Paquet TCP tronqué");
            return;
        }

        var source = Be16(frame, start);
        var destination = Be16(frame, start + 2);
        bool Has(int port) => source == port || destination == port;

        packet.SourcePort = source;
        packet.DestinationPort = destination;

        // The data offset is the high nibble in four-byte words. A value under 5 is raised to the
        // 20-byte minimum, so the payload never starts inside the fixed header.
        var headerLength = (frame[start + 12] >> 4) * 4;
        var flags = frame[start + 13];
        packet.TcpFlags = flags;

        var payloadStart = start + Math.Max(20, headerLength);
        packet.PayloadLength = Math.Max(0, end - payloadStart);
        var last = Math.Min(end, frame.Length);
        // A header that claims to run past the end leaves the payload empty instead of slicing
        // backwards.
        var payload = payloadStart < last ? frame[payloadStart..last] : default;

        packet.Service = TcpService(source, destination);

        var syn = (flags & 0x02) != 0;
        var ack = (flags & 0x10) != 0;
        var fin = (flags & 0x01) != 0;

        // The flags are FIN 0x01, SYN 0x02, RST 0x04 and ACK 0x10. Reset is tested first, so
        // RST+ACK, the usual refusal, is reported as a failure rather than an acknowledgment. The
        // text chosen here may be replaced below once the payload is recognised.
        if ((flags & 0x04) != 0)
        {
            packet.Info = L.T("Connexion coupée ou refusée (RST)");
            packet.IsFailure = true;
        }
        else if (syn && !ack)
            packet.Info = L.F("Demande d'ouverture de connexion vers le port %@", destination);
        else if (syn && ack)
            packet.Info = L.T("Le serveur accepte la connexion");
        else if (fin)
            packet.Info = L.T("Fermeture de la connexion");
        else if (packet.PayloadLength == 0)
            packet.Info = L.T("Accusé de réception");
        else
            packet.Info = L.F("Données (%lld octets)", packet.PayloadLength);

        if (payload.IsEmpty) return;

        // DNS over TCP carries its two-byte length before an ordinary
        // DNS message, so the same reader can be used afterwards.
        if (Has(53) && payload.Length > 2 && ParseDns(payload[2..]) is { } overTcp)
            Apply(overTcp, false, packet);

        if (ParseTlsClientHello(payload) is { } serverName)
        {
            packet.Name = serverName;
            packet.Info = L.F("Se connecte à %@ (chiffré)", serverName);
            packet.Service = L.T("Web chiffré (HTTPS / TLS)");
            return;
        }

        // What comes back from those sites: the server's certificate
        // arriving still readable, or the markers of an encrypted
        // conversation already under way.
        if (payload.Length > 5 && payload[0] == 22 && payload[1] == 3 && payload[5] == 2)
        { packet.Info = L.T("Réponse du serveur : négociation du chiffrement"); return; }
        // The check above is a handshake record (22) carrying a ServerHello (handshake type 2).
        // Type 23 here is application data. Both require TLS major version byte 3.
        if (payload.Length > 5 && payload[0] == 23 && payload[1] == 3)
        { packet.Info = L.F("Données chiffrées (%lld octets)", packet.PayloadLength); return; }

        if (ParseHttp(payload) is { } web)
        {
            packet.IsCleartext = true;
            packet.Info = web.Summary;
            if (web.Host is { } host) packet.Name = host;
            packet.ExposesPassword = web.ExposesPassword;
            packet.Service = L.T("Web non chiffré (HTTP)");
            return;
        }

        if (payload.StartsWith("SSH-"u8))
        {
            // The banner is capped at 60 bytes and cut at the first CR or LF, so only the version
            // line is shown.
            var banner = payload[..Math.Min(60, payload.Length)];
            var lineEnd = banner.IndexOfAny("\r\n"u8);
            if (lineEnd >= 0) banner = banner[..lineEnd];
            packet.Info = L.F("Début d'une connexion SSH (%@)", HostileText(Encoding.UTF8.GetString(banner), 60));
            packet.Service = L.T("Connexion SSH");
            return;
        }

        if (Has(23))
        {
            packet.IsCleartext = true;
            packet.Info = L.T("Session Telnet (tout est lisible : mots de passe compris)");
            return;
        }

        // Only a segment that begins with USER or PASS is flagged. A password is marked exposed
        // only for PASS; a user name alone counts just as cleartext.
        if (Has(21) && (payload.StartsWith("USER "u8) || payload.StartsWith("PASS "u8)))
        {
            packet.IsCleartext = true;
            packet.ExposesPassword = payload.StartsWith("PASS "u8);
            packet.Info = L.T("FTP en clair : identifiants visibles");
            return;
        }

        if (Has(21))
            packet.IsCleartext = true;
    }

    /// <summary>
    /// Well-known TCP ports and a plain name for the service behind each.
    /// </summary>
    private static string? TcpServiceName(ushort port) => port switch
    {
        20 or 21 => L.T("Transfert de fichiers (FTP)"),
        22 => L.T("Connexion SSH"),
        23 => L.T("Connexion Telnet (non chiffrée)"),
        25 => L.T("Envoi de courrier (SMTP)"),
        53 => L.T("Résolution de noms (DNS)"),
        80 => L.T("Web non chiffré (HTTP)"),
        110 => L.T("Courrier (POP3)"),
        143 => L.T("Courrier (IMAP)"),
        389 => L.T("Annuaire (LDAP)"),
        443 => L.T("Web chiffré (HTTPS / TLS)"),
        445 => L.T("Partage de fichiers Windows (SMB)"),
        465 => L.T("Envoi de courrier (SMTPS)"),
        587 => L.T("Envoi de courrier (SMTP)"),
        636 => L.T("Annuaire (LDAPS)"),
        993 => L.T("Courrier (IMAPS)"),
        995 => L.T("Courrier (POP3S)"),
        1433 => L.T("Base de données (SQL Server)"),
        1883 => L.T("Objets connectés (MQTT)"),
        3306 => L.T("Base de données (MySQL)"),
        3389 => L.T("Bureau à distance (RDP)"),
        5222 => L.T("Messagerie (XMPP)"),
        5432 => L.T("Base de données (PostgreSQL)"),
        5900 => L.T("Bureau à distance (VNC)"),
        6379 => L.T("Base de données (Redis)"),
        8080 => L.T("Web (HTTP, port 8080)"),
        8443 => L.T("Web chiffré (port 8443)"),
        9000 => L.T("Service (port 9000)"),
        548 => L.T("Partage de fichiers Mac (AFP)"),
        139 => L.T("Partage de fichiers Windows (NetBIOS)"),
        5353 => L.T("Découverte d'appareils (Bonjour)"),
        _ => null,
    };

    private static string? UdpServiceName(ushort port) => port switch
    {
        53 => L.T("Résolution de noms (DNS)"),
        67 or 68 => L.T("Attribution d'adresse (DHCP)"),
        123 => L.T("Mise à l'heure (NTP)"),
        137 or 138 => L.T("Noms Windows (NetBIOS)"),
        161 => L.T("Supervision (SNMP)"),
        443 => L.T("Web chiffré (QUIC / HTTP/3)"),
        500 or 4500 => L.T("VPN (IPsec)"),
        1900 => L.T("Découverte d'appareils (UPnP / SSDP)"),
        5353 => L.T("Découverte d'appareils (Bonjour)"),
        5355 => L.T("Noms locaux (LLMNR)"),
        51820 => L.T("VPN (WireGuard)"),
        3478 => L.T("Appels audio / vidéo (STUN)"),
        1194 => L.T("VPN (OpenVPN)"),
        _ => null,
    };

    private static string Service(ushort source, ushort destination,
        Func<ushort, string?> table, string fallback)
    {
        // Check both ports: the destination is usually the well-known one,
        // but an answer from port 53 is still DNS.
        var lower = Math.Min(source, destination);
        // The lower port is tried first, so 80 with 8080 gives plain HTTP, and source 443 to 52344
        // still gives HTTPS.
        var upper = Math.Max(source, destination);
        if (table(lower) is { } known) return known;
        if (table(upper) is { } named) return named;

        // Between two ephemeral ports neither one names the service, so
        // both are shown.
        if (lower >= 49152) return L.F("%@ (ports %@ et %@)", fallback, source, destination);
        // For example, 3000 and 51000 give the fallback with "port 3000", while 50000 and 60000
        // above give both ports.
        return $"{fallback} (port {lower})";
    }

    private static string TcpService(ushort source, ushort destination) =>
        Service(source, destination, TcpServiceName, L.T("Service TCP"));

    private static string UdpService(ushort source, ushort destination) =>
        Service(source, destination, UdpServiceName, L.T("Service UDP"));

    /// <param name="mdns">True for multicast DNS on port 5353, which is
    /// shown as device discovery rather than name resolution.</param>
    private static void Apply(DnsMessage message, bool mdns, DecodedPacket packet)
    {
        packet.Dns = message;
        packet.Service = mdns ? L.T("Découverte d'appareils (Bonjour)") : L.T("Résolution de noms (DNS)");
        packet.Name = message.Question;
        var name = message.Question ?? "?";

        if (!message.IsResponse)
        {
            packet.Info = L.F("Demande l'adresse de %@", name);
            return;
        }

        // Response code 3 means the name does not exist.
        if (message.ResponseCode == 3)
        {
            packet.Info = L.F("Réponse : « %@ » n'existe pas", name);
            packet.IsFailure = true;
            return;
        }

        if (message.ResponseCode != 0)
        {
            packet.Info = L.F("Réponse en erreur pour %@ (code %lld)", name, message.ResponseCode);
            packet.IsFailure = true;
            return;
        }

        // The first address is what the site is actually reached at; later
        // ones are usually CDN alternatives serving the same content.
        var found = message.Answers.FirstOrDefault(a => a.Address.Contains('.') || a.Address.Contains(':'));
        // When no answer holds an address, only the name is reported.
        if (found.Address is not null)
            packet.Info = L.F("%@ se trouve à %@", name, found.Address);
        else
            packet.Info = L.F("Réponse pour %@", name);
    }

    // --------------------------------------------------------------- DNS

    /// <summary>
    /// Reads a DNS message. Returns null when the bytes are not DNS at
    /// all, and what it managed to read when they start fine but end
    /// short. The rest is consumed defensively: a name pointing at itself
    /// or running past the message must end the read, not walk off the end.
    /// </summary>
    public static DnsMessage? ParseDns(ReadOnlySpan<byte> data)
    {
        // Twelve bytes is the fixed header: identifier, flags and four counts.
        if (data.Length < 12) return null;

        var flags = Be16(data, 2);
        var questions = Be16(data, 4);
        var answers = Be16(data, 6);

        // Implausible counts mean this is not a DNS message at all; reading
        // a UDP game packet as one must not invent host names.
        if (questions > 8 || answers > 64) return null;

        // Bit 0x8000 of the flags marks a response. The low four bits are the response code.
        var message = new DnsMessage
        {
            IsResponse = (flags & 0x8000) != 0,
            ResponseCode = flags & 0x0F,
        };

        var offset = 12;
        for (var i = 0; i < questions; i++)
        {
            // Each question is a name followed by four bytes of type and class. A failure on the
            // first question returns null, and a later failure keeps what was read.
            if (!ReadName(data, offset, out var name, out var next) || next + 4 > data.Length)
                return questions > 0 && message.Question is not null ? message : null;
            if (i == 0)
            {
                message.Question = name;
                message.QuestionType = Be16(data, next);
            }
            offset = next + 4;
        }

        if (!message.IsResponse) return message;

        // When aliases are present, the addresses are credited to the name
        // that was asked rather than to the alias they were recorded under.
        var aliases = new Dictionary<string, string>();

        for (var i = 0; i < answers; i++)
        {
            // Each answer is a name, then type, class, TTL and a data length at next + 8, ten
            // bytes in all. Reading stops at the first record that runs past the end, and earlier
            // records are kept.
            if (!ReadName(data, offset, out var owner, out var next) || next + 10 > data.Length) break;
            var type = Be16(data, next);
            var length = Be16(data, next + 8);
            var dataStart = next + 10;
            if (dataStart + length > data.Length) break;

            switch (type)
            {
                // Records whose length does not match the address size are skipped, not misread.
                case 1 when length == 4:
                    message.Answers.Add(new DnsAnswer(owner, IPv4String(data, dataStart)));
                    break;
                case 28 when length == 16:
                    message.Answers.Add(new DnsAnswer(owner, IPv6String(data, dataStart)));
                    break;
                case 5:
                    if (ReadName(data, dataStart, out var target, out _))
                        aliases[owner.ToLowerInvariant()] = target;
                    break;
            }
            offset = dataStart + length;
        }

        // Once any alias record is seen, every address is relabelled with the name that was asked,
        // whatever owner it was recorded under.
        if (aliases.Count > 0 && message.Question is { } asked)
            message.Answers = message.Answers
                .Select(a => new DnsAnswer(asked, a.Address)).ToList();

        return message;
    }

    /// <summary>
    /// Whatever came off the network, as it may be written down or sent
    /// on: printable characters only, and short.
    /// </summary>
    public static string HostileText(string text, int max) =>
        NetworkText.Clean(text, max);

    /// <summary>
    /// Reads a possibly compressed name, following at most ten pointers and
    /// forty labels. The result is cut to a host name's length.
    /// </summary>
    private static bool ReadName(ReadOnlySpan<byte> data, int start, out string name, out int next)
    {
        name = "";
        next = 0;
        var labels = new List<string>();
        var offset = start;
        int? resume = null;
        var jumps = 0;

        while (offset >= 0 && offset < data.Length)
        {
            var length = data[offset];
            if (length == 0)
            {
                name = HostileText(string.Join('.', labels), MaxNameLength);
                next = resume ?? offset + 1;
                return true;
            }

            // Top two bits set means a pointer: a 14-bit offset from the start of the message, so
            // C0 0C jumps to byte 12.
            if ((length & 0xC0) == 0xC0)
            {
                if (offset + 1 >= data.Length) return false;
                // Only the first pointer sets where reading resumes, two bytes past it. Later
                // jumps happen inside the target and leave it unchanged.
                resume ??= offset + 2;
                offset = ((length & 0x3F) << 8) | data[offset + 1];
                if (++jumps > 10) return false;   // a loop, or far too deep
                continue;
            }

            // Length bytes 64 to 191 have one top bit set and are not valid labels, so they end
            // the read, as does a label that runs past the data.
            if (length > 63 || offset + 1 + length > data.Length) return false;
            labels.Add(Encoding.UTF8.GetString(data.Slice(offset + 1, length)));
            offset += 1 + length;
            if (labels.Count > 40) return false;   // no honest name looks like this
        }

        // Running off the end without a zero byte is a failure, never a partial name.
        return false;
    }

    // --------------------------------------------------------------- TLS

    /// <summary>
    /// Reads the requested host name out of a TLS ClientHello, which is
    /// always sent in the clear: the one place an HTTPS connection says
    /// where it is going. This is the full record — five header bytes,
    /// then the hello.
    /// </summary>
    public static string? ParseTlsClientHello(ReadOnlySpan<byte> data)
    {
        // Byte 0 = 22 is a handshake record, byte 1 = 3 the TLS major version, and byte 5 = 1 a
        // ClientHello.
        if (data.Length <= 43 || data[0] != 22 || data[1] != 3 || data[5] != 1) return null;

        // 43 = 5 record header + 4 handshake header + 2 version + 32 random. The byte there is the
        // session identifier length, and the "> 43" test above guarantees it exists.
        var offset = 5 + 38;                       // handshake header + version + random
        if (offset >= data.Length) return null;
        offset += 1 + data[offset];                // session identifier

        if (offset + 2 > data.Length) return null;
        offset += 2 + Be16(data, offset);          // cipher suites

        if (offset + 1 > data.Length) return null;
        offset += 1 + data[offset];                // compression methods

        if (offset + 2 > data.Length) return null;
        // The end of the extensions is capped at the captured bytes, so a declared length larger
        // than the segment cannot carry the loop past it.
        var extensionsEnd = Math.Min(data.Length, offset + 2 + Be16(data, offset));
        offset += 2;

        while (offset + 4 <= extensionsEnd)
        {
            var type = Be16(data, offset);
            var length = Be16(data, offset + 2);
            var body = offset + 4;

            if (type == 0)
            {
                // server name list: one list length, then name type (0 =
                // host) and a length. An unknown type ends the reading:
                // guessing the length from a field it does not describe
                // would just misread what follows.
                if (body + 5 > data.Length || data[body + 2] != 0) return null;
                // The extension body holds the list length at 0–1, the name type at 2, the name
                // length at 3–4 and the name from 5.
                var nameLength = Be16(data, body + 3);
                if (body + 5 + nameLength > data.Length || nameLength <= 0) return null;
                var name = data.Slice(body + 5, nameLength);

                // A TLS extension is bytes from the network, and a host
                // name may not contain control characters or anything
                // outside printable ASCII. Anything else is rejected
                // rather than shown.
                foreach (var b in name)
                    if (b is < 33 or > 126) return null;

                return HostileText(Encoding.ASCII.GetString(name[..Math.Min(name.Length, MaxNameLength)]), MaxNameLength);
            }

            offset = body + length;
        }

        return null;
    }

    // -------------------------------------------------------------- HTTP

    private static readonly string[] HttpMethods =
        { "GET ", "POST ", "PUT ", "HEAD ", "DELETE ", "OPTIONS ", "PATCH " };

    public sealed record HttpInfo(string Summary, string? Host, bool ExposesPassword);

    /// <summary>
    /// A request line and, when there is one, the host it is for. Only
    /// what is at the start of a segment: the rest is body, and scanning
    /// it would call a page's own content a request.
    /// </summary>
    public static HttpInfo? ParseHttp(ReadOnlySpan<byte> payload)
    {
        // Only the first 1200 bytes are decoded. Invalid UTF-8 becomes replacement characters
        // rather than an error.
        var text = Encoding.UTF8.GetString(payload[..Math.Min(1200, payload.Length)]);
        var line = text.IndexOfAny(new[] { '\r', '\n' }) is var cut && cut >= 0 ? text[..cut] : text;

        foreach (var method in HttpMethods)
        {
            // The method must start the first line and " HTTP/" must appear in it, so body text
            // that merely begins with "GET " does not match.
            if (!line.StartsWith(method, StringComparison.Ordinal) || !line.Contains(" HTTP/", StringComparison.Ordinal))
                continue;

            string? host = null;
            // Headers are split on CRLF only, and the first one named host wins.
            foreach (var header in text.Split("\r\n").Skip(1))
            {
                if (header.StartsWith("host:", StringComparison.OrdinalIgnoreCase))
                { host = HostileText(header[5..], MaxNameLength); if (host.Length == 0) host = null; break; }
            }

            var lower = text.ToLowerInvariant();
            // The password markers are searched in the whole decoded text, body included, ignoring
            // case.
            var exposes = lower.Contains("authorization: basic ") || lower.Contains("password=")
                        || lower.Contains("passwd=") || lower.Contains("pwd=");

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var path = parts.Length > 1 ? HostileText(parts[1], 80) : "";
            // Host and path are joined directly, so host h and path /a show as "h/a". Without a
            // Host header only the path follows the method.
            var summary = L.F("Requête web non chiffrée : %@ %@%@", parts.Length > 0 ? parts[0] : "", host ?? "", path);
            return new HttpInfo(summary, host, exposes);
        }

        // "HTTP/1.1 " is nine characters, so line[9..] starts at the status code. The length test
        // requires something beyond "HTTP/1.x NNN".
        if (line.StartsWith("HTTP/1.", StringComparison.Ordinal) && line.Length > 12)
            return new HttpInfo(L.F("Réponse web non chiffrée : %@", HostileText(line[9..], 40)), null, false);
        return null;
    }


    /// <summary>
    /// DHCP is BOOTP with a magic cookie (RFC 2131): the four bytes after
    /// the fixed 236-byte part are 99.130.83.99, and the option that
    /// carries the message type is option 53, one byte long. UDP 67 and
    /// 68 are also used by some software that is not DHCP at all.
    /// </summary>
    private static string? DhcpInfo(ReadOnlySpan<byte> payload)
    {
        // Options begin at 240: the 236 fixed bytes plus the four-byte cookie.
        if (payload.Length <= 241 || payload[236] != 99 || payload[237] != 130
            || payload[238] != 83 || payload[239] != 99) return null;

        var offset = 240;
        while (offset + 2 < payload.Length)
        {
            var option = payload[offset];
            // 255 ends the options, and 0 is a one-byte pad with no length byte.
            if (option == 255) break;
            if (option == 0) { offset++; continue; }
            var length = payload[offset + 1];
            // Message types 4, 7, 8 and any others get the generic wording.
            if (option == 53 && length == 1 && offset + 2 < payload.Length)
                return payload[offset + 2] switch
                {
                    1 => L.T("Un appareil cherche une adresse (DHCP Discover)"),
                    2 => L.T("Le routeur propose une adresse (DHCP Offer)"),
                    3 => L.T("L'appareil demande l'adresse proposée (DHCP Request)"),
                    5 => L.T("Le routeur confirme l'adresse (DHCP ACK)"),
                    6 => L.T("Le routeur refuse (DHCP NAK)"),
                    _ => L.T("Attribution d'adresse (DHCP)"),
                };
            offset += 2 + length;
        }
        return null;
    }

    // ----------------------------------------------------------- helpers

    public static string IPv4String(ReadOnlySpan<byte> data, int offset)
    {
        // An out-of-range offset gives "?", so a short record still yields something to display.
        if (offset < 0 || offset + 4 > data.Length) return "?";
        return $"{data[offset]}.{data[offset + 1]}.{data[offset + 2]}.{data[offset + 3]}";
    }

    public static string IPv6String(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 16 > data.Length) return "?";
        return new System.Net.IPAddress(data.Slice(offset, 16)).ToString();
    }

    public static string MacString(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 6 > data.Length) return "?";
        // 17 characters: six two-digit hex bytes and five colons, as in 00:1a:2b:3c:4d:5e.
        return string.Create(17, data.Slice(offset, 6).ToArray(), (chars, mac) =>
        {
            const string hex = "0123456789abcdef";
            for (var i = 0; i < 6; i++)
            {
                chars[i * 3] = hex[mac[i] >> 4];
                chars[i * 3 + 1] = hex[mac[i] & 0x0F];
                if (i < 5) chars[i * 3 + 2] = ':';
            }
        });
    }

    public static ushort Be16(ReadOnlySpan<byte> data, int offset)
    {
        // Returns 0 instead of throwing when the two bytes are not both present.
        if (offset < 0 || offset + 1 >= data.Length) return 0;
        return (ushort)((data[offset] << 8) | data[offset + 1]);
    }
}
