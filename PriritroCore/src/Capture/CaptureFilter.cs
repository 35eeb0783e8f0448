using System.Globalization;
using System.Net;

namespace Priritro.Core.Capture;

/// <summary>
/// What a capture keeps: one machine (an IP address, or a name this PC can resolve) and/or one
/// port. The empty filter keeps everything.
/// </summary>
public sealed class CaptureFilter
{
    /// <summary>No filter: every packet is captured.</summary>
    public static readonly CaptureFilter All = new();

    /// <summary>A name is resolved once, here; its addresses become the pktmon filters.</summary>
    public CaptureFilter(string? host = null, int? port = null)
    {
        Host = host?.Trim() ?? "";
        Port = port;
        if (Host.Length == 0) return;
        if (IPAddress.TryParse(Host, out var address))
            _addresses = [address];
        else
            try { _addresses = Dns.GetHostAddresses(Host); }
            catch (Exception e) when (e is System.Net.Sockets.SocketException or ArgumentException) { }
    }

    private readonly IPAddress[] _addresses = [];

    public string Host { get; }
    public int? Port { get; }

    /// <summary>A host that resolved to at least one address, and a port between 1 and 65535.</summary>
    public bool IsValid =>
        (Host.Length == 0 || _addresses.Length > 0) && Port is null or (>= 1 and <= 65535);

    /// <summary>
    /// The arguments of each <c>pktmon filter add</c>: one filter per address (pktmon takes one
    /// address per filter), none for the empty filter.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> PktmonFilters
    {
        get
        {
            List<string> port = Port is { } p ? ["-p", p.ToString(CultureInfo.InvariantCulture)] : [];
            if (_addresses.Length == 0)
                return port.Count == 0 ? [] : [port];
            return [.. _addresses.Select(a => (IReadOnlyList<string>)["-i", a.ToString(), .. port])];
        }
    }
}
