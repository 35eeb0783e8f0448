using System;
using System.Net;
using Priritro.Core.Rdp;

namespace Priritro.Core.Vnc;

/// <summary>
/// Whether the relay-to-server half of a VNC session is already confidential
/// because it rides inside an SSH tunnel. Only a target that is loopback or
/// the gateway itself counts as covered end to end.
/// </summary>
public static class VncPath
{
    /// <summary>
    /// A blank or whitespace-only jump host means no tunnel at all.
    /// </summary>
    public static VncPathProtection Protection(string targetHost, string jumpHost)
    {
        if (jumpHost.Trim().Length == 0)
        {
            return VncPathProtection.Direct;
        }

        var target = Bare(targetHost);
        if (target.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(target, out var address) && IPAddress.IsLoopback(address)))
        {
            return VncPathProtection.WholePath;
        }

        string gateway;
        try
        {
            // The gateway host comes from the jump host spec, compared in the same bare form as
            // the target.
            gateway = Bare(SshGatewayTunnel.GatewaySession(jumpHost, null).Host);
        }
        catch (SshGatewayException)
        {
            // An unusable jump host proves nothing about the rest of the path.
            return VncPathProtection.GatewayOnly;
        }

        // The length check stops an empty target from matching an empty gateway name.
        return target.Length > 0
            && string.Equals(target, gateway, StringComparison.OrdinalIgnoreCase)
                ? VncPathProtection.WholePath
                : VncPathProtection.GatewayOnly;
    }

    /// <summary>True when encrypted VNC is both required and not the path's job.</summary>
    public static bool RequiresTls(bool requireEncryption, string targetHost, string jumpHost)
        => requireEncryption && Protection(targetHost, jumpHost) != VncPathProtection.WholePath;

    // Hosts may carry a trailing dot or IPv6 brackets.
    private static string Bare(string host)
    {
        // "[::1]" becomes "::1" and "gw." becomes "gw", so both spellings compare equal.
        var trimmed = host.Trim().TrimEnd('.');
        return trimmed.StartsWith('[') && trimmed.EndsWith(']')
            ? trimmed[1..^1]
            : trimmed;
    }
}
