using Priritro.Core.Localization;

namespace Priritro.Core.Vnc;

/// <summary>How a session's current story ended, stated in user terms.</summary>
public sealed record VncEnd(VncEndKind Kind, string Message)
{
    /// <summary>Only a session that was actually running is worth relaunching.</summary>
    public bool CanAutoReconnect => Kind == VncEndKind.Lost;
}

/// <summary>
/// Turns a session end into one user-facing story. An end named only by how it
/// felt ("détachée") taught nothing; the decision is pure so each branch is testable.
/// </summary>
public static class VncErrors
{
    /// <summary>Whether a refusal is the cutoff that arms the banner, rather than a
    /// mere wrong password — whose dialogue the bluntness of the retry button must not taint.</summary>
    public static bool IsTooManyFailures(string? reason) =>
        reason is not null
        && (reason.Contains("too many", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("trop de", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("blacklist", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("locked", StringComparison.OrdinalIgnoreCase));

    /// <param name="securityFailed">The session ended on a rejected credential rather than
    /// a cut connection.</param>
    /// <param name="securityReason">The peer's own words for the refusal, the basis of
    /// the too-many-failures branch.</param>
    /// <param name="endedByServer">An established session that ended from the far side,
    /// as a normal peer does, rather than by being cut, timed out or reset.</param>
    public static VncEnd Describe(bool wasConnected, bool userDisconnect, bool securityFailed,
        string? securityReason, VncRelayException? relayFailure, bool endedByServer, string target)
    {
        // The relay itself failed: its message is the story, whether the first
        // negotiation or an already running session was interrupted.
        if (relayFailure is not null)
            return new VncEnd(wasConnected ? VncEndKind.Lost : VncEndKind.Failed, relayFailure.Message);
        // The peer's answer is definitive: it stopped, regardless of whether a connection existed.
        if (securityFailed)
        {
            // Matching is case-insensitive on English and French phrases, and a null or unmatched
            // reason reads as a plain rejection. This branch runs before the user-disconnect
            // check, so a refusal is reported even if the user also disconnected.
            if (IsTooManyFailures(securityReason))
                return new VncEnd(VncEndKind.TooManyFailures,
                    L.F("%@ bloque les nouveaux essais après trop d'échecs d'identification. Patientez un moment, puis réessayez.", target));
            // Neither kind is Lost, so CanAutoReconnect stays false and a rejected password never
            // triggers an automatic retry.
            return new VncEnd(VncEndKind.CredentialsRejected,
                L.F("Mot de passe refusé par %@.", target));
        }
        // The user pressed "Déconnecter" — the session ended as they asked, not a failure.
        if (userDisconnect) return new VncEnd(VncEndKind.Ended, "");
        // No screen ever came: never succeeded, or lost before the first one.
        if (!wasConnected)
            return new VncEnd(VncEndKind.Failed,
                L.F("La connexion à %@ n'a pas pu s'ouvrir.", target));
        // A running session ended on its own: closed by the far side, or cut.
        return endedByServer
            ? new VncEnd(VncEndKind.Lost, L.F("%@ a fermé la connexion.", target))
            : new VncEnd(VncEndKind.Lost, L.F("La connexion avec %@ a été coupée.", target));
    }
}
