/*
 * Turns each TunnelKind into a localized display label, long or short; any kind other than Local
 * or Remote falls to the dynamic SOCKS case.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Tunnels;

public static class TunnelKindInfo
{
    public static string Label(this TunnelKind kind) =>
        kind switch
        {
            TunnelKind.Local => L.T("Redirection de port locale"),
            TunnelKind.Remote => L.T("Redirection de port distante"),
            _ => L.T("Redirection dynamique (proxy SOCKS)"),
        };

    /// <summary>
    /// Unlike the other short labels, "SOCKS" is returned without passing through L.T.
    /// </summary>
    public static string ShortLabel(this TunnelKind kind) =>
        kind switch
        {
            TunnelKind.Local => L.T("Local"),
            TunnelKind.Remote => L.T("Distant"),
            _ => "SOCKS",
        };
}
