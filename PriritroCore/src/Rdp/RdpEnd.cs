using Priritro.Core.Localization;

namespace Priritro.Core.Rdp;

/// <summary>
/// What ended an RDP connection, and what to tell the user about it.
/// </summary>
/// <param name="Message">An already-translated, user-facing message — <c>null</c> when <see cref="Kind"/> has one of its own (<see cref="RdpEndKind.Ended"/>).</param>
public sealed record RdpEnd(RdpEndKind Kind, string? Message);

/// <summary>
/// Turns a <c>(reason, extendedReason)</c> pair reported by the driver into what to tell the user.
/// </summary>
public static class RdpErrors
{
    const int UserDeclined = 263;
    /// <summary>
    /// Values of extendedReason, matched in ServerClosure. RpcDisconnect (1) is also compared
    /// against reason itself in Describe.
    /// </summary>
    const int RpcDisconnect = 1, RpcLogoff = 2, IdleTimeout = 3, LogonTimeout = 4, OtherConnection = 5;
    const int ServerDenied = 7, ServerDeniedFips = 8, InsufficientPrivileges = 9;
    const int DisconnectByUser = 11, LogoffByUser = 12;

    /// <summary>
    /// Why the <i>other end</i> closed the session, from <i>extendedReason</i>.
    /// <c>null</c> for anything that isn’t such a closure.
    /// </summary>
    public static string? ServerClosure(int extended) => extended switch
    {
        LogoffByUser => L.T("La session a été fermée sur le serveur (fermeture de session de l'utilisateur)."),
        DisconnectByUser => L.T("La session a été déconnectée depuis le serveur."),

        RpcDisconnect => L.T("La session a été déconnectée par un outil d'administration du serveur."),
        RpcLogoff => L.T("La session a été fermée par un outil d'administration du serveur."),
        IdleTimeout => L.T("La session a été fermée après une période d'inactivité (réglage du serveur)."),
        LogonTimeout => L.T("La durée maximale de session fixée par le serveur est atteinte."),
        OtherConnection => L.T("Une autre connexion a repris cette session : vous avez été déconnecté."),

        _ => null,
    };

    /// <param name="description">The server’s own words — shown verbatim when it sent some.</param>
    /// <param name="target">What was being connected to, for the messages built from the reason alone.</param>
    /// <param name="gateway">The RD Gateway when one is in use — see <see cref="GatewayMessage"/>.</param>
    /// <param name="wasConnected">The connection was up and then lost — distinguishes “the network broke under a working session” from “there is no server there.”</param>
    /// <param name="userRequested">The user asked for the disconnect — nothing to report at all, even with a reason attached.</param>
    public static RdpEnd Describe(int reason, int extended, string? description, string target, string? gateway, bool wasConnected, bool userRequested)
    {
        // A description that is blank or only whitespace counts as none, so the fallbacks below
        // take over.
        string? serverText = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

        // The caller already knows it asked.
        if (userRequested || reason == RpcDisconnect) return new(RdpEndKind.Ended, null);

        // The server spoke — and what it said is the answer, whatever `reason` is.
        if (ServerClosure(extended) is { } closed) return new(RdpEndKind.ClosedByServer, closed);

        // Checked ahead of ServerDenied, so the account-rights message wins over the generic
        // refusal.
        if (extended == InsufficientPrivileges)
            return new(RdpEndKind.Failed, L.T("Ce compte n'a pas le droit d'ouvrir une session à distance sur ce serveur (groupe « Utilisateurs du Bureau à distance »)."));

        // The server *told* us.
        if (extended is ServerDenied or ServerDeniedFips)
            return new(RdpEndKind.Failed, L.T("Le serveur a refusé la connexion."));

        // Clean in any state: nobody asked, but nobody's at fault either.
        if (reason is 0 or 2) return new(RdpEndKind.Ended, null);

        // Reason 3 with no extended reason is a clean end. Otherwise only the server's own words
        // are reported, and the message is null when it sent none.
        if (reason == 3) return extended == 0 ? new(RdpEndKind.Ended, null) : new(RdpEndKind.Failed, serverText);

        if (reason == UserDeclined) return new(RdpEndKind.Failed, L.T("Connexion annulée."));

        // The only path that yields CredentialsRejected, so callers can tell a bad password apart
        // from other failures.
        if (Logon.Contains(reason)) return new(RdpEndKind.CredentialsRejected, L.T("Identifiants refusés par le serveur."));
        if (PasswordExpired.Contains(reason)) return new(RdpEndKind.Failed, L.T("Le mot de passe a expiré ou doit être changé."));

        // With a gateway in use, the message points at the gateway instead of the target.
        if (NameNotFound.Contains(reason))
            return new(RdpEndKind.Failed, gateway is null ? L.T("Nom de serveur introuvable.") : GatewayMessage(gateway));

        // Invariant culture keeps the fallback number plain digits in every locale.
        if (Tls.Contains(reason)) return new(RdpEndKind.Failed, L.F("Échec de la négociation TLS : %@", serverText ?? reason.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        // Reasons 0x3000000 to 0x3000FFF take the gateway message whenever a gateway is set,
        // connected or not. Without one, they fall through to the generic message.
        bool isGatewayReason = reason is >= 0x300_0000 and < 0x300_1000;

        // Unreachable codes only mean "no server there" before the connection was up. A drop after
        // connecting falls through to the generic message.
        if ((Unreachable.Contains(reason) && !wasConnected) || isGatewayReason)
        {
            // The RD Gateway *is* the server the user has to check.
            if (gateway is not null) return new(RdpEndKind.Failed, GatewayMessage(gateway));
            if (!isGatewayReason) return new(RdpEndKind.Failed, NotResponding(target));
        }

        // For example, reason 1234 with no description gives "Erreur 1234".
        return new(RdpEndKind.Failed, serverText ?? L.F("Erreur %@", reason.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>What a user needs to hear when the address doesn’t answer at all: check power, the protocol, and the port.</summary>
    public static string NotResponding(string target)
        => L.F("%@ ne répond pas.", target) + L.F(" Vérifiez que l'appareil est allumé, que le Bureau à distance (RDP) y est activé et que le port %lld n'est pas filtré.", PortOf(target));

    /// <summary>
    /// The port a target names after the host — <c>3389</c> when it doesn’t, which is
    /// RDP’s own.
    /// </summary>
    internal static int PortOf(string target)
    {
        // The last colon is taken, so "srv:3390" gives 3390 and "[::1]:3390" gives 3390. "[::1]",
        // "srv:" and "srv:0" all give 3389. NumberStyles.None rejects signs and spaces.
        int colon = target.LastIndexOf(':');

        return colon >= 0 && colon < target.Length - 1
            && target.IndexOf(']', colon) < 0                // "[::1]" — the colon is inside the brackets
            && int.TryParse(target.AsSpan(colon + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port)
            && port is > 0 and <= 65535
                ? port
                : 3389;
    }

    /// <summary>What to tell the user when the RD Gateway, rather than the target, is what didn’t answer.</summary>
    public static string GatewayMessage(string gateway)
        => L.F("La passerelle RD %@ ne répond pas, ou n'a pas pu joindre le serveur. Vérifiez son adresse, votre connexion, puis que le serveur est joignable depuis la passerelle.", gateway);

    /// <summary>
    /// These lists are matched against reason, never against extended.
    /// </summary>
    static readonly int[] Unreachable = [264, 516, 1028, 1796, 2308];
    static readonly int[] NameNotFound = [260, 520, 776, 1288, 1540];
    static readonly int[] Logon = [2055, 2567];
    static readonly int[] PasswordExpired = [3847, 4615];
    static readonly int[] Tls = [1030, 1286, 1542];
}
