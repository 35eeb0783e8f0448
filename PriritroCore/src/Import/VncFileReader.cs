using System.Globalization;
using System.Net;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Vnc;

namespace Priritro.Core.Import;

/// <summary>
/// Reads .vnc connection files : Host, Port, UserName, FriendlyName and ViewOnly, sections
/// ignored. A saved password or proxy is reported and not kept.
/// </summary>
public static class VncFileReader
{
    public static ParsedImport Read(IEnumerable<string> paths, string rootFolder) =>
        RdpFileReader.ReadFiles(paths, rootFolder, new RdpFileReader.State
        {
            Extension = ".vnc",
            Parser = (data, name, folder, result) => Parse(data, name, folder, result),
            NothingFound = () => L.T("Aucun fichier .vnc trouvé."),
        });

    /// <summary>The key/value pairs of a .vnc file, keys lower-cased, sections ignored.</summary>
    public static Dictionary<string, string> Settings(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in ImportText.Lines(text))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';') || line.StartsWith('['))
            {
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals > 0)
            {
                values.TryAdd(line[..equals].Trim().ToLowerInvariant(), line[(equals + 1)..].Trim());
            }
        }
        return values;
    }

    public static Session? Parse(ReadOnlySpan<byte> data, string name, string folder, ParsedImport result)
    {
        var values = Settings(ImportText.Decode(data));
        string Text(string key) => values.TryGetValue(key, out var value) ? value.Trim() : "";
        var (host, port) = SplitHost(Text("host"));
        if (host.Length == 0)
        {
            return null;
        }
        var session = Session.New(SessionType.Vnc, folder);
        var friendly = ImportNames.CleanName(Text("friendlyname"));
        if (friendly.Length > 0)
        {
            name = friendly;
        }
        session.Name = name;
        session.Host = host;
        var serverPort = int.TryParse(Text("port"), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 65535 ? parsed : (int?)null;
        session.Port = port ?? serverPort ?? 5900;
        session.Username = Text("username");
        if (Text("viewonly") is "1" or "true" or "True")
        {
            new VncOptions { ViewOnly = true }.Write(session);
        }
        if (values.ContainsKey("password"))
        {
            result.Warn(L.F("%@ : le mot de passe enregistré n'est pas repris (le client VNC d'origine le chiffre avec une clé connue de tous).", name));
        }
        if (Text("proxyserver").Length > 0 || Text("proxyhost").Length > 0)
        {
            result.Warn(L.F("%@ : le serveur mandataire du fichier n'est pas repris (utilisez une passerelle SSH).", name));
        }
        return session;
    }

    /// <summary>Splits a host that carries its port : host:port, host::port or host:display.</summary>
    public static (string Host, int? Port) SplitHost(string address)
    {
        var trimmed = address.Trim();
        // a bare IPv6 address contains colons of its own
        if (!trimmed.StartsWith('[') && trimmed.Contains(':') && IPAddress.TryParse(trimmed, out var ip6) &&
            ip6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return (trimmed, null);
        }
        var doubleColon = trimmed.IndexOf("::", StringComparison.Ordinal);
        if (doubleColon > 0 && !trimmed.StartsWith('[') && trimmed.Count(c => c == ':') == 2 &&
            int.TryParse(trimmed[(doubleColon + 2)..], NumberStyles.None, CultureInfo.InvariantCulture, out var exactPort) && exactPort is >= 1 and <= 65535)
        {
            return (trimmed[..doubleColon], exactPort);
        }
        var colon = trimmed.LastIndexOf(':');
        if (colon > 0 && (trimmed.Count(c => c == ':') == 1 || (trimmed.StartsWith('[') && trimmed.IndexOf(']') == colon - 1)) &&
            int.TryParse(trimmed[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            var host = trimmed[..colon].Trim(['[', ']']);
            if (host.Length == 0)
            {
                return ("", null);
            }
            if (number < 100)
            {
                return (host, 5900 + number);
            }
            if (number > 65535)
            {
                return (host, null);
            }
            return (host, number);
        }
        return (trimmed.Trim(['[', ']']), null);
    }
}
