namespace Priritro.Core.Capture;

/// <summary>Link types, pcap (LINKTYPE_*) and pcapng (IDB) code tables.</summary>
public static class LinkTypes
{
    /// <summary>
    /// Unlisted codes give Unsupported, which the reader either rejects or skips.
    /// </summary>
    public static LinkType From(uint value) => value switch
    {
        1 => LinkType.Ethernet,
        0 or 108 => LinkType.Loopback,    // Null/Loopback and its BSD code 108
        12 or 101 or 228 or 229 => LinkType.RawIp,
        _ => LinkType.Unsupported
    };
}
