/*
 * Accumulates statistics from decoded packets passed one at a time to Add: totals, per-host,
 * per-service and per-conversation counters, names learned for addresses, and counts of resets,
 * unreachable messages, failed DNS lookups and cleartext or password-exposing traffic. Add updates
 * the shared dictionaries in place. The ordered read-side properties build fresh lists from that
 * state on each access. The LocalAddresses set, fixed at construction, decides which end of a
 * conversation is local and which address displays as "Ce PC". Names are looked up at read time,
 * so a name learned after a host first appeared still shows.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Capture;

/// Everything learned about a capture: who talked to whom, how much, and a few findings.
/// It gathers the decoded packets rather than keeping them, so an explorer can read back
/// tens of thousands of packets without every one of them staying in memory.
public sealed class CaptureAnalysis
{
    /// Addresses belonging to this machine.
    public HashSet<string> LocalAddresses { get; }

    /// <summary>
    /// A null argument gives an empty set, and duplicate addresses collapse into one entry.
    /// </summary>
    public CaptureAnalysis(IEnumerable<string>? localAddresses = null)
        => LocalAddresses = [.. localAddresses ?? []];

    /// <summary>
    /// Keyed by the sorted endpoint pair plus the transport name, as built in Add.
    /// </summary>
    readonly Dictionary<string, Conversation> _conversations = new(StringComparer.Ordinal);
    /// <summary>
    /// Can hold an entry for the empty address, because Add credits bytes to the source even when
    /// it is empty.
    /// </summary>
    readonly Dictionary<string, Host> _hosts = new(StringComparer.Ordinal);
    readonly Dictionary<string, ServiceStat> _services = new(StringComparer.Ordinal);
    /// <summary>
    /// Each new name for an address overwrites the previous one, so the last one seen wins.
    /// </summary>
    readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);       // address → name
    readonly Dictionary<string, int> _seenNames = new(StringComparer.Ordinal);       // name → packets
    readonly Dictionary<string, int> _dnsFailures = new(StringComparer.Ordinal);     // name → refusals
    /// <summary>
    /// Keyed by the address ServerAddress picks; the value counts cleartext packets sent to or from
    /// that server.
    /// </summary>
    readonly Dictionary<string, int> _cleartextHosts = new(StringComparer.Ordinal);  // who gets them
    /// <summary>
    /// Only server addresses, with no counts; Findings reports them by display name.
    /// </summary>
    readonly HashSet<string> _passwordHosts = new(StringComparer.Ordinal);

    public int Packets { get; private set; }
    public long Bytes { get; private set; }
    /// <summary>
    /// Stays null until the first packet arrives, then keeps that packet's Timestamp.
    /// </summary>
    public double? FirstTimestamp { get; private set; }
    /// <summary>
    /// Kept as the maximum packet Time, so a packet arriving out of order never shortens the
    /// capture.
    /// </summary>
    public double LastTime { get; private set; }
    public int Resets { get; private set; }
    public int Unreachable { get; private set; }
    public bool TelnetOrFtp { get; private set; }

    /// How long the capture covers.
    public double Duration => LastTime;
    /// <summary>
    /// These views read the live dictionaries, so their contents change as Add runs.
    /// </summary>
    public IReadOnlyDictionary<string, Conversation> Conversations => _conversations;
    public IReadOnlyDictionary<string, Host> Hosts => _hosts;
    public IReadOnlyDictionary<string, ServiceStat> Services => _services;
    public IReadOnlyDictionary<string, string> Names => _names;
    public IReadOnlyDictionary<string, int> SeenNames => _seenNames;
    public IReadOnlyDictionary<string, int> DnsFailures => _dnsFailures;
    public IReadOnlyDictionary<string, int> CleartextHosts => _cleartextHosts;

    public sealed class Conversation
    {
        /// <summary>
        /// For a source "a:5000" and a destination "b:443", ordinal order gives "a:5000 &lt;-&gt;
        /// b:443" followed by the transport name, in either direction.
        /// </summary>
        public required string Id { get; init; }          // "a... <-> b:443" (sorted) + transport
        public required string Service { get; set; }
        public Transport Transport { get; init; }
        public required string Local { get; init; }
        public required string Remote { get; init; }
        public ushort? RemotePort { get; init; }
        public int Packets { get; set; }
        public long Bytes { get; set; }
        public long SentBytes { get; set; }
        public long ReceivedBytes { get; set; }
        public double FirstTime { get; init; }
        public double LastTime { get; set; }
        public string? Name { get; set; }       // the remote's name, when one was seen
        public int Failures { get; set; }
        public bool Cleartext { get; set; }
        /// How long the conversation lasted.
        public double Duration => Math.Max(0, LastTime - FirstTime);
    }

    public sealed class Host
    {
        public required string Id { get; init; }
        public int Packets { get; set; }
        public long Bytes { get; set; }
        public string? Name { get; set; }
    }

    public sealed class ServiceStat
    {
        public required string Id { get; init; }
        public int Packets { get; set; }
        public long Bytes { get; set; }
        public int Conversations { get; set; }
    }

    /// <summary>
    /// Declaration order matters: Findings sorts on it, so Problem comes before Warning and Warning
    /// before Info.
    /// </summary>
    public enum FindingLevel { Info, Warning, Problem }

    public sealed record Finding(string Id, FindingLevel Level, string Text);

    // --- building ------------------------------------------------------------------

    public void Add(DecodedPacket packet)
    {
        // Only the first packet sets this, because ??= skips assignment once it holds a value.
        FirstTimestamp ??= packet.Timestamp;
        Packets++;
        Bytes += packet.OriginalLength;
        LastTime = Math.Max(LastTime, packet.Time);

        // Names: a DNS answer gives one, anything else that carries one is attributed
        // to the remote end of the packet.
        if (packet.Dns is { } dns)
            foreach (var answer in dns.Answers)
                _names[answer.Address] = answer.Name;
        // Names in DNS packets are not credited to the packet's remote end, because the answers
        // above already map each address to a name.
        if (packet.Name is not null && packet.Dns is null)
        {
            var remote = RemoteEndpoint(packet);
            if (remote is not null) _names[remote] = packet.Name;
        }
        // Counts every packet that carries a name, DNS packets included, for TopNames.
        if (packet.Name is not null)
            _seenNames[packet.Name] = _seenNames.GetValueOrDefault(packet.Name) + 1;

        // Both ends get a packet count, but the empty address is skipped here.
        foreach (var address in new[] { packet.Source, packet.Destination })
            if (address.Length != 0) HostFor(address).Packets++;
        HostFor(packet.Source).Bytes += packet.OriginalLength;

        // Creates the service's entry on its first packet, then adds to it.
        if (!_services.TryGetValue(packet.Service, out var serviceStat))
            _services[packet.Service] = serviceStat = new ServiceStat { Id = packet.Service };
        serviceStat.Packets++;
        serviceStat.Bytes += packet.OriginalLength;

        string sourceEndpoint = Endpoint(packet.Source, packet.SourcePort);
        string destinationEndpoint = Endpoint(packet.Destination, packet.DestinationPort);
        // Sorted, so a connection seen in both directions is one conversation.
        string id = (string.CompareOrdinal(sourceEndpoint, destinationEndpoint) <= 0
                ? $"{sourceEndpoint} <-> {destinationEndpoint}"
                : $"{destinationEndpoint} <-> {sourceEndpoint}")
            + " " + DecodedPacket.TransportName(packet.Transport);
        if (!_conversations.TryGetValue(id, out var conversation))
        {
            bool sourceIsLocal = LocalAddresses.Contains(packet.Source);
            // When both ends are local, the source stays local. When neither end is local, the
            // source is also treated as local and the destination as remote.
            bool destinationIsLocal = LocalAddresses.Contains(packet.Destination) && !sourceIsLocal;
            _conversations[id] = conversation = new Conversation
            {
                Id = id,
                Service = packet.Service,
                Transport = packet.Transport,
                Local = destinationIsLocal ? packet.Destination : packet.Source,
                Remote = destinationIsLocal ? packet.Source : packet.Destination,
                RemotePort = destinationIsLocal ? packet.SourcePort : packet.DestinationPort,
                FirstTime = packet.Time,
            };
        }
        conversation.Packets++;
        conversation.Bytes += packet.OriginalLength;
        // Local is one end of the first packet, so a packet from Local counts as sent and every
        // other packet counts as received.
        if (packet.Source == conversation.Local) conversation.SentBytes += packet.OriginalLength;
        else conversation.ReceivedBytes += packet.OriginalLength;
        // Overwritten rather than kept as a maximum, so it holds the time of the last packet
        // added.
        conversation.LastTime = packet.Time;
        // The first non-null name sticks, and later names never replace it.
        conversation.Name ??= packet.Name;
        if (packet.IsFailure) conversation.Failures++;
        if (packet.IsCleartext) conversation.Cleartext = true;
        // The service label moves to the latest HTTP-family name, so a conversation first seen
        // under another label can end up counted under HTTP in TopServices.
        if (packet.Service.Contains("HTTPS", StringComparison.Ordinal) || packet.Service.Contains("HTTP", StringComparison.Ordinal))
            conversation.Service = packet.Service;   // the clearest name reached

        // Bit 0x04 of the TCP flags is RST; each packet with it set counts once.
        if (packet.TcpFlags is { } flags && (flags & 0x04) != 0) Resets++;   // RST
        if (packet.Transport == Transport.Icmp && packet.IsFailure) Unreachable++;

        // DNS response code 3 means the name does not exist. Failures are counted per queried
        // name, and only when the question is present.
        if (packet.Dns is { IsResponse: true, ResponseCode: 3 } failed && failed.Question is { } unknown)
            _dnsFailures[unknown] = _dnsFailures.GetValueOrDefault(unknown) + 1;

        if (packet.IsCleartext)
        {
            // Cleartext is charged to the serving end, whichever way the packet went.
            string server = ServerAddress(packet);
            _cleartextHosts[server] = _cleartextHosts.GetValueOrDefault(server) + 1;
            if (packet.Service.Contains("Telnet", StringComparison.Ordinal) || packet.Service.Contains("FTP", StringComparison.Ordinal))
                TelnetOrFtp = true;
        }
        if (packet.ExposesPassword)
            _passwordHosts.Add(ServerAddress(packet));
    }

    /// <summary>
    /// Creates the host's entry the first time an address is seen.
    /// </summary>
    Host HostFor(string address)
        => _hosts.TryGetValue(address, out var host) ? host : _hosts[address] = new Host { Id = address };

    static string Endpoint(string address, ushort? port)
        => port is { } p ? $"{address}:{p}" : address;

    /// The machine providing the service, whichever way the packet went: the end with
    /// the lower port, or the destination when the ports don't tell.
    static string ServerAddress(DecodedPacket packet)
    {
        // Source port 51000 to destination port 443 gives the destination, because 443 is lower.
        // Equal ports also give the destination.
        if (packet.SourcePort is { } s && packet.DestinationPort is { } d)
            return d > s ? packet.Source : packet.Destination;
        return packet.Destination;
    }

    /// The distant end of a packet, for naming an address with what it said of itself.
    string? RemoteEndpoint(DecodedPacket packet)
        => LocalAddresses.Contains(packet.Source) ? packet.Destination
            : LocalAddresses.Contains(packet.Destination) ? packet.Source
            : packet.Destination.Length > 0 ? packet.Destination : null;

    /// "Ce PC" for this machine, its name when one has been seen, otherwise the address.
    public string DisplayName(string address)
        => LocalAddresses.Contains(address) ? L.T("Ce PC")
            : _names.TryGetValue(address, out var name) ? name : address;

    // --- what an explorer wants, already ordered -----------------------------------

    /// Conversations, biggest first.
    public IReadOnlyList<Conversation> SortedConversations
        => [.. _conversations.Values.OrderByDescending(c => c.Bytes).ThenBy(c => c.Id, StringComparer.Ordinal)];

    /// The machines, busiest first, without the empty "no address" entry.
    public IReadOnlyList<Host> TopHosts
        => [.. _hosts.Values
            .Where(h => h.Id.Length > 0)
            .OrderByDescending(h => h.Bytes)
            .ThenBy(h => h.Id, StringComparer.Ordinal)
            .Take(8)
            .Select(h => new Host
            {
                Id = h.Id, Packets = h.Packets, Bytes = h.Bytes,
                Name = LocalAddresses.Contains(h.Id) ? L.T("Ce PC") : _names.GetValueOrDefault(h.Id),
            })];

    /// The protocols, busiest first, with how many conversations each one appeared in.
    public IReadOnlyList<ServiceStat> TopServices
    {
        get
        {
            // Counts conversations by their current Service. That label can move to an HTTP name
            // after creation, so a service with packets can show zero conversations here.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var conversation in _conversations.Values)
                counts[conversation.Service] = counts.GetValueOrDefault(conversation.Service) + 1;
            // Takes the top eight by bytes, ties broken by name. New ServiceStat objects are
            // returned, leaving the stored counters untouched.
            return [.. _services.Values
                .OrderByDescending(s => s.Bytes)
                .ThenBy(s => s.Id, StringComparer.Ordinal)
                .Take(8)
                .Select(s => new ServiceStat { Id = s.Id, Packets = s.Packets, Bytes = s.Bytes, Conversations = counts.GetValueOrDefault(s.Id) })];
        }
    }

    /// Names, remembered while reading, busiest first.
    public IReadOnlyList<(string Name, int Packets)> TopNames
        => [.. _seenNames
            .OrderByDescending(p => p.Value)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Take(12)
            .Select(p => (p.Key, p.Value))];

    /// What the capture shows worth a second look, most striking first.
    public IReadOnlyList<Finding> Findings
    {
        // Each call rebuilds the findings from the counters gathered so far.
        get
        {
            var findings = new List<Finding>();
            // Mapping through DisplayName merges addresses that share a name and turns this
            // machine into "Ce PC".
            var exposed = new HashSet<string>(_passwordHosts.Select(DisplayName), StringComparer.Ordinal);
            // The message names at most three servers, in ordinal order.
            if (exposed.Count > 0)
                findings.Add(new Finding("password", FindingLevel.Problem, L.F(
                    "Un mot de passe semble circuler en clair vers %@. N'importe qui sur le chemin peut le lire : utilisez la version chiffrée (HTTPS) de ce service.",
                    string.Join(", ", exposed.Order(StringComparer.Ordinal).Take(3)))));
            // Set during Add when a cleartext packet's service mentions Telnet or FTP.
            if (TelnetOrFtp)
                findings.Add(new Finding("telnet", FindingLevel.Problem,
                    L.T("Du Telnet ou du FTP non chiffré a été vu : tout ce qui y passe (identifiants compris) est lisible. Préférez SSH / SFTP.")));
            // Packet counts are summed per display name, so several addresses sharing a name
            // appear once.
            var cleartext = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (address, count) in _cleartextHosts)
            {
                string name = DisplayName(address);
                // Servers already named in the password finding are left out, so the same name is
                // not reported twice.
                if (!exposed.Contains(name)) cleartext[name] = cleartext.GetValueOrDefault(name) + count;
            }
            if (cleartext.Count > 0)
            {
                // The three busiest names by cleartext packets, ties broken alphabetically.
                var names = cleartext.OrderByDescending(p => p.Value)
                    .ThenBy(p => p.Key, StringComparer.Ordinal)
                    .Take(3);
                findings.Add(new Finding("http", FindingLevel.Warning, L.F(
                    "Des échanges non chiffrés (HTTP) ont été vus vers %@. Leur contenu est lisible par tous ceux qui sont sur le chemin.",
                    string.Join(", ", names.Select(p => p.Key)))));
            }
            // Eleven or more resets make this a Problem; one to ten make it a Warning.
            if (Resets > 0)
                findings.Add(new Finding("rst", Resets > 10 ? FindingLevel.Problem : FindingLevel.Warning,
                    L.F("%lld connexion(s) coupée(s) ou refusée(s) (RST). Un service arrêté, un pare-feu ou un serveur qui plante donnent ceci.", Resets)));
            if (Unreachable > 0)
                findings.Add(new Finding("icmp", FindingLevel.Warning,
                    L.F("%lld message(s) « injoignable » : une machine ou un port n'a pas répondu.", Unreachable)));
            // Lists up to four failed names alphabetically, not by how often they failed.
            if (_dnsFailures.Count > 0)
                findings.Add(new Finding("dns", FindingLevel.Warning, L.F(
                    "Noms introuvables (DNS) : %@. Une faute de frappe ou un nom qui n'existe plus.",
                    string.Join(", ", _dnsFailures.Keys.Order(StringComparer.Ordinal).Take(4)))));
            // OrderByDescending is a stable sort, so findings of the same level keep the order
            // they were added in.
            return [.. findings.OrderByDescending(f => f.Level)];
        }
    }
}
