/*
 * Gives each failure of the VNC relay a VncFailure kind together with a localized message. Static
 * factories build each kind with fixed text through L.F or L.T, and any port number is formatted
 * with the invariant culture. RfbHandshake throws these, and callers can branch on Kind instead of
 * on the message.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using Priritro.Core.Localization;
using Priritro.Core.Net;
using Priritro.Core.Ssh;

namespace Priritro.Core.Vnc;

/// <summary>
/// A failure of the relay attempt itself, carried as a type so the error screen
/// can say what went wrong rather than re-guess it from the text.
/// </summary>
public sealed class VncRelayException : Exception
{
    /// <summary>
    /// The message is shown to the user as written; inner keeps the underlying exception when there
    /// is one.
    /// </summary>
    public VncRelayException(VncFailure kind, string message, Exception? inner = null)
        : base(message, inner) => Kind = kind;

    /// <summary>
    /// Lets callers tell failures apart by kind; for example, RfbHandshake retries only on
    /// AnonymousTlsOnly.
    /// </summary>
    public VncFailure Kind { get; }

    /// <summary>
    /// Takes an optional inner exception so the original network error is kept with the message.
    /// </summary>
    public static VncRelayException Unreachable(string host, int port, Exception? inner = null) =>
        new(VncFailure.Unreachable,
            L.F("Impossible de joindre %@ (port %@). Vérifiez l'adresse, le port et que le partage d'écran est activé sur cette machine.",
                host, port.ToString(CultureInfo.InvariantCulture)), inner);

    public static VncRelayException Refused(string host, int port, Exception? inner = null) =>
        new(VncFailure.Refused,
            L.F("%@ a refusé la connexion sur le port %@. Aucun serveur VNC n'écoute à cette adresse.",
                host, port.ToString(CultureInfo.InvariantCulture)), inner);

    /// <summary>
    /// Has no inner exception; RfbHandshake raises it when its own server timer, not the caller,
    /// cancelled the read.
    /// </summary>
    public static VncRelayException Timeout(string host, int port) =>
        new(VncFailure.Timeout,
            L.F("%@ ne répond pas sur le port %@ (délai dépassé).",
                host, port.ToString(CultureInfo.InvariantCulture)));

    public static VncRelayException NotRfb(string host, int port) =>
        new(VncFailure.NotRfb,
            L.F("%@ ne répond pas comme un serveur VNC sur le port %@.",
                host, port.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Names no host, so the same exception serves every place where a server read ends early.
    /// </summary>
    public static VncRelayException ServerClosed() =>
        new(VncFailure.ServerClosed, L.T("Le serveur a fermé la connexion."));

    /// <param name="types">Security types the server actually offered.</param>
    public static VncRelayException NoSecurity(IEnumerable<int> types) =>
        new(VncFailure.NoSecurity, L.F("Ce serveur n'offre aucun mode d'identification que l'app sait utiliser (types proposés : %@).", string.Join(", ", types)));

    /// <summary>
    /// RfbHandshake raises this when only subtypes 257 to 259 remain, and also when TLS is disabled
    /// and the server offers nothing but VeNCrypt.
    /// </summary>
    public static VncRelayException AnonymousTlsOnly() =>
        new(VncFailure.AnonymousTlsOnly,
            L.T("Ce serveur n'offre que le chiffrement TLS anonyme (VeNCrypt), que l'app ne sait pas faire. Passez par une passerelle SSH pour chiffrer la connexion."));

    /// <summary>
    /// Takes only the host; the text lists the user's options instead of naming a port.
    /// </summary>
    public static VncRelayException EncryptionRequired(string host) =>
        new(VncFailure.EncryptionRequired,
            L.F("Cette session exige une connexion chiffrée, mais %@ ne propose pas le chiffrement TLS (VeNCrypt) : la connexion est refusée plutôt que de passer en clair. Quelqu'un sur le réseau a peut-être aussi empêché le chiffrement. Activez le chiffrement sur le serveur, passez par une passerelle SSH, ou décochez « Exiger le chiffrement » dans la session.", host));

    /// <summary>
    /// The message blames the certificate, even though RfbHandshake also raises this when the
    /// server answers the TLS subtype with a byte other than 1.
    /// </summary>
    public static VncRelayException TlsRefused(string host, Exception? inner = null) =>
        new(VncFailure.TlsRefused,
            L.F("La connexion sécurisée (TLS) avec %@ a été refusée : certificat non accepté.", host), inner);
}
