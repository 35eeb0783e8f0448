namespace Priritro.Core.Capture;

/// <summary>
/// Caught by the UI: the message is readable and shown as is, and the reader stops the file (one bad
/// header can desynchronize everything that follows).
/// </summary>
public sealed class PcapReadException(PcapErrorKind kind, uint linkCode = 0)
    : Exception(MessageFor(kind, linkCode))
{
    /// <summary>
    /// Lets callers branch on the failure without parsing the localized message.
    /// </summary>
    public PcapErrorKind Kind { get; } = kind;

    /// <summary>
    /// linkCode appears only in the UnsupportedLink text; every kind other than NotPcap and
    /// UnsupportedLink falls back to the damaged-file message.
    /// </summary>
    private static string MessageFor(PcapErrorKind kind, uint linkCode) => kind switch
    {
        PcapErrorKind.NotPcap => Localization.L.T("Ce fichier n'est pas une capture réseau (formats .pcap et .pcapng : tcpdump, Wireshark, pktmon…)."),
        PcapErrorKind.UnsupportedLink => Localization.L.F("Ce type de capture (code %u) n'est pas pris en charge : utilisez une capture d'une carte Wi-Fi ou Ethernet.", linkCode),
        _ => Localization.L.T("Ce fichier de capture est abîmé : il contient des tailles impossibles.")
    };
}
