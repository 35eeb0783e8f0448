using System.Globalization;
using Priritro.Core.Localization;

namespace Priritro.Core.Capture;

/// Words and texts shared by every front end reading a capture.
public static class CaptureDisplay
{
    /// Other machines seen: broadcasts aside.
    public static int OtherMachines(CaptureAnalysis analysis)
        => analysis.Hosts.Keys.Count(address => address.Length > 0 && !analysis.LocalAddresses.Contains(address));

    /// The summary sentence: duration, packet count, size, machine count.
    public static string SummarySentence(CaptureAnalysis analysis)
    {
        // Excludes this machine's addresses and the empty address.
        int machines = OtherMachines(analysis);
        // The plural form is used only above one. Zero and one read in the singular.
        var format = machines > 1
            ? "Pendant %@, %lld paquets (%@) ont circulé, avec %lld autres machines."
            : "Pendant %@, %lld paquets (%@) ont circulé, avec %lld autre machine.";
        return L.F(format, [CaptureFormat.Duration(analysis.Duration), analysis.Packets, CaptureFormat.Size(analysis.Bytes), machines]);
    }

    /// How long a conversation lasted, less wide than the capture's own duration.
    public static string ShortDuration(double seconds) => seconds < 1 ? "< 1 s" : CaptureFormat.Duration(seconds);

    /// One packet's time, to the millisecond, in seconds from the start of the capture.
    public static string PacketTime(double seconds)
        => seconds.ToString("0.000", CultureInfo.InvariantCulture) + " s";

    /// A machine as the rosters present it: its name first, its address after two spaces.
    public static string HostLabel(CaptureAnalysis analysis, string address)
        => analysis.DisplayName(address) + (analysis.Names.ContainsKey(address) ? "  " + address : "");

    /// The remote end of a conversation, naming it when a name has been learned.
    public static string With(CaptureAnalysis analysis, CaptureAnalysis.Conversation conversation)
    {
        // A name service is shown by its address alone: a name taken from its own answers
        // would read as a label stuck on the wrong thing.
        string? named = IsNameService(conversation) ? null : conversation.Name ?? analysis.Names.GetValueOrDefault(conversation.Remote);
        return $"{named ?? conversation.Remote}{(named is null ? "" : " (" + conversation.Remote + ")")}{Port(conversation.RemotePort)}";
    }

    /// <summary>
    /// Case-sensitive substring tests on the conversation's final service.
    /// </summary>
    static bool IsNameService(CaptureAnalysis.Conversation c) =>
        c.Service.Contains("DNS", StringComparison.Ordinal) ||
        c.Service.Contains("Bonjour", StringComparison.Ordinal) ||
        c.Service.Contains("LLMNR", StringComparison.Ordinal);

    /// One packet's path, address and port on each side.
    public static string FromTo(DecodedPacket packet)
        => L.F("De %@%@  vers  %@%@", packet.Source, Port(packet.SourcePort), packet.Destination, Port(packet.DestinationPort));

    /// <summary>
    /// Invariant culture, so a port never picks up a group separator. No port gives an empty
    /// string.
    /// </summary>
    static string Port(ushort? port) => port is { } p ? $":{p.ToString(CultureInfo.InvariantCulture)}" : "";

    /// Whether a conversation answers a search: its service, endpoints and name, whichever way the
    /// name is known; an empty search matches everything.
    public static bool Matches(CaptureAnalysis analysis, CaptureAnalysis.Conversation conversation, string query)
    {
        // Surrounding spaces are dropped. A query of only spaces matches everything.
        query = query.Trim();
        if (query.Length == 0) return true;
        // Also tries the name learned for the remote address, since the conversation may have kept
        // none of its own.
        return Contains(conversation.Service, query) || Contains(conversation.Remote, query) || Contains(conversation.Local, query)
            || Contains(conversation.Name ?? "", query) || Contains(analysis.Names.GetValueOrDefault(conversation.Remote) ?? "", query);
    }

    public static bool Matches(DecodedPacket packet, string query)
    {
        query = query.Trim();
        if (query.Length == 0) return true;
        return Contains(packet.Info, query) || Contains(packet.Source, query) || Contains(packet.Destination, query)
            || Contains(packet.Service, query) || Contains(packet.Name ?? "", query);
    }

    /// <summary>
    /// Case-insensitive under the current culture, so results can differ between user languages.
    /// </summary>
    static bool Contains(string text, string query) =>
        text.Contains(query, StringComparison.CurrentCultureIgnoreCase);
}
