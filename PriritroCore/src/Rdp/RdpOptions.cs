/*
 * Holds one session's RDP settings and moves them between the session's "rdp" JSON object and
 * typed properties. From reads each known key, falling back to the class defaults when a key is
 * missing or has the wrong JSON type. WriteTo rewrites only the known keys into the existing
 * object, so keys this class does not know survive a round trip. Static helpers parse and label
 * resolution, audio and gateway-mode values, and EffectivePort and GatewayEndpoint derive the port
 * and gateway address to connect to. Clone gives an independent copy that can be edited without
 * touching the original.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Priritro.Core.Import;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Rdp;

/// <summary>
/// The initializers below are the defaults From falls back on, since each read passes the freshly
/// constructed value as its fallback.
/// </summary>
public sealed class RdpOptions
{
    public bool CommandAsControl { get; set; } = true;
    public bool UseNla { get; set; } = true;
    public string Domain { get; set; } = "";
    public string Gateway { get; set; } = "";

    /// <summary>
    /// One of <see cref="Resolutions"/> — <c>"fitWindow"</c> or <c>"WxH"</c>.
    /// </summary>
    public string Resolution { get; set; } = "fitWindow";

    public bool Retina { get; set; }

    public bool FullScreen { get; set; }
    public bool MultiMonitor { get; set; }

    public bool RedirectClipboard { get; set; } = true;
    public bool RedirectDrives { get; set; }
    public bool RedirectPrinters { get; set; }
    public RdpAudio Audio { get; set; }

    public bool AdminConsole { get; set; }
    public bool AutoReconnect { get; set; } = true;

    /// <summary>
    /// Keeps the remote session from going idle. Off by default, and only written when on.
    /// </summary>
    public bool AntiIdle { get; set; }
    public bool AllowLegacySecurity { get; set; }
    public bool RestrictedAdmin { get; set; }
    public bool EntraId { get; set; }
    public bool RedirectSmartCards { get; set; }

    public RdpGatewayMode GatewayMode { get; set; }
    public bool GatewaySeparateCredentials { get; set; }
    public string GatewayUser { get; set; } = "";
    public string GatewayDomain { get; set; } = "";

    public string StartProgram { get; set; } = "";
    public string StartDirectory { get; set; } = "";
    public string LoadBalanceInfo { get; set; } = "";
    public string HyperVMachineId { get; set; } = "";

    public List<string> SharedFolders { get; set; } = [];

    public bool SmoothGraphics { get; set; } = true;

    public const string FitWindow = "fitWindow";

    /// <summary>
    /// FitWindow comes first; the other entries use the same "WxH" form that ResolutionSize parses,
    /// and From does not check a stored resolution against this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Resolutions =
    [
        FitWindow, "800x600", "1024x768", "1280x720", "1280x800", "1280x1024",
        "1366x768", "1440x900", "1600x900", "1600x1200", "1680x1050",
        "1920x1080", "1920x1200", "2560x1080", "2560x1440", "3440x1440", "3840x2160",
    ];

    /// <summary>
    /// Drops the leading <c>r</c> of a resolution written as <c>"r2560x1440"</c>.
    /// </summary>
    public static string NormalizeResolution(string raw)
        => raw.StartsWith('r') ? raw[1..] : raw;

    /// <summary>The width and height of a <c>"WxH"</c> resolution — <c>null</c> for anything else, <see cref="FitWindow"/> included.</summary>
    public static (int Width, int Height)? ResolutionSize(string raw)
    {
        // "1920x1080" splits into two parts and parses to (1920, 1080); "fitWindow" has no 'x', so
        // it yields one part and gives null.
        var parts = raw.Split('x');

        // NumberStyles.None rejects signs, spaces and thousands separators, so "-800x600" or "
        // 800x600" give null, and the positive check turns "0x600" away as well.
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int w)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int h)
            && w > 0 && h > 0
                ? (w, h)
                : null;
    }

    /// <summary>
    /// Any string ResolutionSize rejects, malformed ones included, is labelled as fit-to-window.
    /// </summary>
    public static string ResolutionLabel(string raw)
        => ResolutionSize(raw) is var (w, h) ? $"{w} × {h}" : L.T("Adapter à la fenêtre");

    /// <summary>
    /// RdpAudio.None and any value outside the two named cases get the "no sound" label.
    /// </summary>
    public static string AudioLabel(RdpAudio audio) => audio switch
    {
        RdpAudio.Local => L.T("Jouer sur ce PC"),
        RdpAudio.Remote => L.T("Jouer sur le serveur"),
        _ => L.T("Pas de son"),
    };

    /// <summary>
    /// Every mode other than Always is labelled as the except-local-addresses mode.
    /// </summary>
    public static string GatewayModeLabel(RdpGatewayMode mode) => mode switch
    {
        RdpGatewayMode.Always => L.T("Toujours"),
        _ => L.T("Sauf pour les adresses du réseau local"),
    };

    /// <summary>Whether any of the enterprise options is set.</summary>
    public bool UsesEnterpriseOptions
        => Gateway.Trim().Length > 0 || EntraId || RestrictedAdmin || AllowLegacySecurity || StartProgram.Length > 0 || LoadBalanceInfo.Length > 0 || HyperVMachineId.Length > 0;

    /// <summary>2179, the Hyper-V console port, when a Hyper-V machine is asked for at the default port; otherwise the session’s port, 3389 when it has none.</summary>
    public int EffectivePort(int sessionPort)
    {
        // A port of zero or less counts as unset. With a Hyper-V machine id set, port 0 becomes
        // 3389 and then 2179; an explicit 3389 also becomes 2179, while 3390 stays 3390.
        int port = sessionPort > 0 ? sessionPort : 3389;

        return HyperVMachineId.Length > 0 && port == 3389 ? 2179 : port;
    }

    // ---- RD Gateway endpoint ---------------------------------------------------

    /// <summary>
    /// The gateway’s host and port, without resolving it — 443 when no port is given.
    /// </summary>
    public (string Host, int Port)? GatewayEndpoint
    {
        get
        {
            string g = Gateway.Trim();

            if (g.Length == 0) return null;

            // The last colon is taken as the port separator.
            int colon = g.LastIndexOf(':');

            // "gw:8443" gives ("gw", 8443) and "gw" gives ("gw", 443). A text starting with '[', a
            // non-numeric or out-of-range port, or a leading colon keeps the whole trimmed text as
            // the host with 443.
            return colon > 0 && !g.StartsWith('[') && int.TryParse(g.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535
                ? (g[..colon], port)
                : (g, 443);
        }
    }

    // ---- JSON I/O, keeping unknown keys intact ----------------------------------

    public static RdpOptions Read(Session session) => From(RdpJson.Read(session));

    /// <summary>
    /// Reads a JSON object (the <c>"rdp"</c> part), ignoring anything it does not recognize.
    /// </summary>
    public static RdpOptions From(JsonObject? rdp)
    {
        // Yields the fallback when the object is null, the key is absent, or the value is not a
        // JSON boolean.
        bool B(string key, bool fallback) => rdp?[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
        // Besides a missing or non-string value, a JSON null also falls back, so string properties
        // never end up null.
        string S(string key, string fallback) => rdp?[key] is JsonValue v && v.TryGetValue<string>(out var s) && s is not null ? s : fallback;

        var o = new RdpOptions();
        // With no object, the new instance keeps every default.
        if (rdp is null) return o;

        o.CommandAsControl = B("commandAsControl", o.CommandAsControl);
        o.UseNla = B("useNLA", o.UseNla);
        o.Domain = S("domain", o.Domain);
        o.Gateway = S("gateway", o.Gateway);
        // Normalizing on read means a stored "r2560x1440" comes back as "2560x1440" and is written
        // back in that form.
        o.Resolution = NormalizeResolution(S("resolution", o.Resolution));
        o.FullScreen = B("fullScreen", o.FullScreen);
        o.MultiMonitor = B("multiMonitor", o.MultiMonitor);
        o.RedirectClipboard = B("redirectClipboard", o.RedirectClipboard);
        o.RedirectDrives = B("redirectDrives", o.RedirectDrives);
        o.RedirectPrinters = B("redirectPrinters", o.RedirectPrinters);
        // Only "remote" and "none" are recognized; any other string, or a missing key, gives
        // Local.
        o.Audio = S("audio", "local") switch { "remote" => RdpAudio.Remote, "none" => RdpAudio.None, _ => RdpAudio.Local };
        o.AdminConsole = B("adminConsole", o.AdminConsole);
        o.AutoReconnect = B("autoReconnect", o.AutoReconnect);
        o.AntiIdle = B("antiIdle", o.AntiIdle);
        o.AllowLegacySecurity = B("allowLegacySecurity", o.AllowLegacySecurity);
        o.RestrictedAdmin = B("restrictedAdmin", o.RestrictedAdmin);
        o.EntraId = B("entraID", o.EntraId);
        o.RedirectSmartCards = B("redirectSmartCards", o.RedirectSmartCards);
        // Any value other than "exceptLocal" gives Always.
        o.GatewayMode = S("gatewayMode", "always") == "exceptLocal" ? RdpGatewayMode.ExceptLocal : RdpGatewayMode.Always;
        o.GatewaySeparateCredentials = B("gatewaySeparateCredentials", o.GatewaySeparateCredentials);
        o.GatewayUser = S("gatewayUser", o.GatewayUser);
        o.GatewayDomain = S("gatewayDomain", o.GatewayDomain);
        o.StartProgram = S("startProgram", o.StartProgram);
        o.StartDirectory = S("startDirectory", o.StartDirectory);
        o.LoadBalanceInfo = S("loadBalanceInfo", o.LoadBalanceInfo);
        o.HyperVMachineId = S("hyperVMachineID", o.HyperVMachineId);
        // ToList makes a new list for this instance rather than sharing one.
        o.SharedFolders = RdpJson.Texts(rdp, "sharedFolders").ToList();
        o.Retina = B("retina", o.Retina);
        o.SmoothGraphics = B("smoothGraphics", o.SmoothGraphics);

        return o;
    }

    /// <summary>
    /// Writes the options back into <paramref name="session"/>, replacing the
    /// known keys and leaving every other key as it was.
    /// </summary>
    public void WriteTo(Session session)
    {
        // Starting from the session's existing object is what keeps unknown keys;
        // RdpJson.Defaults() is used only when the session has none.
        var rdp = RdpJson.Read(session) ?? RdpJson.Defaults();

        rdp["commandAsControl"] = CommandAsControl;
        rdp["useNLA"] = UseNla;
        rdp["domain"] = Domain;
        rdp["gateway"] = Gateway;
        rdp["resolution"] = Resolution;
        rdp["fullScreen"] = FullScreen;
        rdp["multiMonitor"] = MultiMonitor;
        rdp["redirectClipboard"] = RedirectClipboard;
        rdp["redirectDrives"] = RedirectDrives;
        rdp["redirectPrinters"] = RedirectPrinters;
        rdp["audio"] = Audio switch { RdpAudio.Remote => "remote", RdpAudio.None => "none", _ => "local" };
        rdp["adminConsole"] = AdminConsole;
        rdp["autoReconnect"] = AutoReconnect;
        // The key is removed when off, so a disabled AntiIdle leaves no entry at all rather than a
        // false one.
        if (AntiIdle) rdp["antiIdle"] = true; else rdp.Remove("antiIdle");
        rdp["allowLegacySecurity"] = AllowLegacySecurity;
        rdp["restrictedAdmin"] = RestrictedAdmin;
        rdp["entraID"] = EntraId;
        rdp["redirectSmartCards"] = RedirectSmartCards;
        rdp["gatewayMode"] = GatewayMode == RdpGatewayMode.ExceptLocal ? "exceptLocal" : "always";
        rdp["gatewaySeparateCredentials"] = GatewaySeparateCredentials;
        rdp["gatewayUser"] = GatewayUser;
        rdp["gatewayDomain"] = GatewayDomain;
        rdp["startProgram"] = StartProgram;
        rdp["startDirectory"] = StartDirectory;
        rdp["loadBalanceInfo"] = LoadBalanceInfo;
        rdp["hyperVMachineID"] = HyperVMachineId;
        // The whole array is replaced, so folders removed from the list disappear from the JSON
        // too.
        rdp["sharedFolders"] = new JsonArray(SharedFolders.Select(f => JsonValue.Create(f)).ToArray());
        rdp["retina"] = Retina;
        rdp["smoothGraphics"] = SmoothGraphics;

        // Nothing reaches the session until this call, so an exception above leaves it unchanged.
        RdpJson.Write(session, rdp);
    }

    public RdpOptions Clone()
    {
        // MemberwiseClone copies the strings, booleans and enums by value; SharedFolders is the
        // one mutable reference, so it gets its own list to keep edits to the copy from reaching
        // the original.
        var copy = (RdpOptions)MemberwiseClone();
        copy.SharedFolders = [.. SharedFolders];
        return copy;
    }
}
