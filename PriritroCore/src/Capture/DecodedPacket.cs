using System.Net.Sockets;
using Priritro.Core.Localization;

namespace Priritro.Core.Capture;

/// <summary>
/// One packet, decoded into the pieces the window shows: the row in the list,
/// the protocol tree, and the service and password warnings. A packet is only
/// held as an offset and a length into the capture, so the list stays cheap
/// even when a file holds a hundred thousand packets.
/// </summary>
public sealed class DecodedPacket
{
    public int Id { get; init; }

    /// <summary>Seconds since the first packet of the capture.</summary>
    public double Time { get; init; }

    /// <summary>When the packet was received.</summary>
    public double Timestamp { get; init; }
    /// <summary>
    /// OriginalLength is the length on the wire. CapturedLength is how many bytes the capture kept,
    /// and may be smaller.
    /// </summary>
    public int OriginalLength { get; init; }
    /// <summary>
    /// Offset and CapturedLength index the session's capture buffer. BytesOf range-checks them.
    /// </summary>
    public int Offset { get; init; }
    public int CapturedLength { get; init; }

    // Decoded fields.
    public Transport Transport { get; set; } = Transport.Other;
    public string Source { get; set; } = "";
    public string Destination { get; set; } = "";
    public ushort? SourcePort { get; set; }
    public ushort? DestinationPort { get; set; }
    public byte? TcpFlags { get; set; }
    public int PayloadLength { get; set; }

    /// <summary>The service.</summary>
    public string Service { get; set; } = "";
    /// <summary>The Info column.</summary>
    public string Info { get; set; } = "";
    /// <summary>The protocol name.</summary>
    public string? Name { get; set; }

    public DnsMessage? Dns { get; set; }
    public bool IsCleartext { get; set; }
    public bool ExposesPassword { get; set; }
    public bool IsFailure { get; set; }

    /// <summary>What the Protocol column shows: TCP, UDP, ICMP, ARP or Autre.</summary>
    public string ProtocolLabel => Transport is not Transport.Other ? TransportName(Transport) : L.T("Autre");

    /// <summary>
    /// Not localized: protocol names are the same in every language.
    /// </summary>
    public static string TransportName(Transport transport) => transport switch
    {
        Transport.Tcp => "TCP",
        Transport.Udp => "UDP",
        Transport.Icmp => "ICMP",
        Transport.Arp => "ARP",
        _ => "Autre",
    };
}
