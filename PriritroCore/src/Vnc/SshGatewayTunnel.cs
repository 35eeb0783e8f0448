using Priritro.Core.Sessions;
using Priritro.Core.Ssh;

namespace Priritro.Core.Vnc;

/// <summary>A jump host that cannot be used as an SSH gateway.</summary>
public sealed class SshGatewayException(string message) : Exception(message);

/// <summary>The SSH gateway that carries a VNC or RDP connection.</summary>
public static class SshGatewayTunnel
{
    /// <summary>
    /// The SSH session of the gateway named by a jump host list (<c>[user@]host[:port]</c>, comma
    /// separated): the last hop, the one that reaches the target, reached through the others.
    /// </summary>
    public static Session GatewaySession(string jumpHost, string? extraArguments)
    {
        var hops = jumpHost.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (hops.Length == 0)
            throw new SshGatewayException(Localization.L.T("Aucune passerelle SSH n'est renseignée."));
        var last = hops[^1];
        var (host, port) = KnownHosts.JumpHosts(last)[0];
        if (host.Length == 0 || port is <= 0 or > 65535)
            throw new SshGatewayException(Localization.L.F("Passerelle SSH invalide : %@", last));
        var session = Session.New(SessionType.Ssh, "");
        session.Host = host;
        session.Port = port;
        var at = last.LastIndexOf('@');
        session.Username = at > 0 ? last[..at] : "";
        session.Ssh.JumpHost = string.Join(",", hops[..^1]);
        session.Ssh.ExtraArguments = extraArguments ?? "";
        return session;
    }

    /// <summary>
    /// The SSH connection of the gateway, dialled. A gateway has no password of its own in the
    /// vault: its questions (host key, password) go to <paramref name="prompts"/>. The caller
    /// disposes it when the connection it carries ends.
    /// </summary>
    public static async Task<SessionConnection> ConnectAsync(string jumpHost, string? extraArguments, ISshPrompts prompts, CancellationToken token)
    {
        var gateway = SessionConnection.For(GatewaySession(jumpHost, extraArguments), () => null, prompts);
        try
        {
            await gateway.ConnectAsync(token).ConfigureAwait(false);
        }
        catch
        {
            await gateway.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return gateway;
    }

    /// <summary>The relay's connector to the VNC server <paramref name="host"/>:<paramref name="port"/> as the gateway reaches it.</summary>
    public static Func<CancellationToken, Task<Stream>> Connector(SessionConnection gateway, string host, int port)
        => async token =>
        {
            try
            {
                var client = await gateway.ConnectAsync(token).ConfigureAwait(false);
                return await client.OpenTcpConnectionAsync(host, port, token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is Tmds.Ssh.SshException or SshConnectException)
            {
                throw VncRelayException.Unreachable(host, port, e);
            }
        };
}
