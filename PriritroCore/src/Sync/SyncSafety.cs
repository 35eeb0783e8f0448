using System.Text.Json.Nodes;
using Priritro.Core.Import;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;

namespace Priritro.Core.Sync;

/// <summary>
/// One safety rule for everything that reaches the sessions through the
/// mirror, applied the same to every folder and every peer.
///
/// The folder is not a permission system: anyone who can write to it could
/// have written the sessions by hand, so what is received has to behave no
/// better than an imported file would.
/// </summary>
public static class SyncSafety
{
    // RDP settings a received session may not choose for itself: where this
    // device already has the same session, its own values are kept, and
    // otherwise the key is removed.
    private static readonly string[] RdpKeptKeys =
    [
        "redirectDrives", "sharedFolders", "redirectPrinters",
        "gateway", "gatewaySeparateCredentials", "gatewayUser", "gatewayDomain",
        "redirectSmartCards", "startProgram", "startDirectory",
        "allowLegacySecurity", "useNLA",
    ];

    /// <summary>
    /// Is this the loopback address of this machine, spelled as a name, as
    /// IPv6 or as any 127.x.x.x address.
    /// </summary>
    public static bool IsLoopbackAddress(string host)
    {
        // Trimmed and lowercased first, so " LocalHost " matches.
        string h = host.Trim().ToLowerInvariant();
        if (h is "localhost" or "::1" or "[::1]") return true;
        string[] octets = h.Split('.');
        return octets.Length == 4 && octets[0] == "127"
            && octets.All(p => p.Length is 1 or 2 or 3 && p.All(char.IsAsciiDigit)
                && int.Parse(p, System.Globalization.CultureInfo.InvariantCulture) <= 255);
    }

    /// <summary>
    /// Reasons a received session needs a closer look: those an import would
    /// give (see <see cref="ImportSafety.RiskyOptions"/>), plus a macro
    /// replayed when the session opens.
    /// </summary>
    public static List<string> RiskyOptions(Session session)
    {
        var reasons = ImportSafety.RiskyOptions(session);
        if (session.StartupMacroId is not null)
            reasons.Add(L.T("macro rejouée à l'ouverture de la session"));
        return reasons;
    }

    /// <summary>
    /// What a received session may become here. It is first neutralized the
    /// way an import would be (see <see cref="ImportSafety.Neutralized"/>).
    ///
    /// Where this device already has the same session — the same address,
    /// protocol and port — its own choices survive rather than the item's:
    ///
    /// - RemoteCommand, for terminal sessions.
    /// - ExtraArguments, agent forwarding and X11 forwarding.
    /// - StartupMacroId.
    /// - A network private key path, only when both sides name the same one.
    /// - The RDP settings in RdpKeptKeys.
    /// </summary>
    public static Session Restricted(Session received, Session? local)
    {
        // Neutralizing comes first, so every later step overlays this device's values on an
        // import-safe copy. With no matching local session, that copy is the result.
        Session safe = ImportSafety.Neutralized(received);
        if (local is not null && SameDestination(local, received))
        {
            // RemoteCommand is carried over only for these types. The forwarding options and
            // ExtraArguments below are carried over for every type.
            if (safe.Type is SessionType.Ssh or SessionType.Telnet or SessionType.Shell)
                safe.Ssh.RemoteCommand = local.Ssh.RemoteCommand;
            safe.Ssh.ExtraArguments = local.Ssh.ExtraArguments;
            safe.Ssh.AgentForwarding = local.Ssh.AgentForwarding;
            safe.Ssh.X11Forwarding = local.Ssh.X11Forwarding;
            // This also clears a received macro when the local session has none.
            safe.StartupMacroId = local.StartupMacroId;
            // A network key path survives only when the local session already names that exact
            // path. Otherwise the neutralized value stands.
            if (SessionSafety.IsNetworkPath(received.Ssh.PrivateKeyPath)
                && local.Ssh.PrivateKeyPath == received.Ssh.PrivateKeyPath)
                safe.Ssh.PrivateKeyPath = received.Ssh.PrivateKeyPath;

            // RDP keys are touched only when the neutralized copy has RDP settings. With no local
            // settings, every kept key is removed.
            JsonObject? grants = RdpJson.Read(safe);
            if (grants is not null)
            {
                JsonObject? mine = RdpJson.Read(local);
                foreach (string key in RdpKeptKeys)
                    if (mine is not null && mine.TryGetPropertyValue(key, out var value))
                        grants[key] = value?.DeepClone();
                    else
                        grants.Remove(key);
                RdpJson.Write(safe, grants);
            }
        }

        // A shell session never keeps a startup macro, not even this
        // device's own.
        if (safe.Type == SessionType.Shell)
            safe.StartupMacroId = null;
        return safe;
    }

    /// <summary>
    /// The same host, the same kind of connection and the same port: the
    /// case where what this device already trusts about a session still has
    /// something to do with what is arriving.
    /// </summary>
    public static bool SameDestination(Session a, Session b)
        => a.Type == b.Type && a.Port == b.Port
            && string.Equals(a.Host.Trim(), b.Host.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The same session, compared by its JSON rendering rather than property
    /// by property.
    /// </summary>
    public static bool SameSession(Session a, Session b) => SyncValue.Parse(a.ToJson()).Equals(SyncValue.Parse(b.ToJson()));
}
