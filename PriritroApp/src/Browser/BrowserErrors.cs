/*
 * Turns WebView2 navigation error statuses and download interrupt reasons into sentences for the
 * user, each built from French text passed through L.T or L.F. Message folds several low-level
 * statuses into one shared sentence, and only the Unknown status can grow by appending further
 * hints. Interrupt groups download reasons in the same way. Its fallback arm returns the bare enum
 * name without passing it through L.T, so a reason such as FileTooLarge comes back as that exact
 * word. The two methods share no state and can be called in any order.
 */
using Priritro.Core.Localization;
using Microsoft.Web.WebView2.Core;

namespace Priritro.App.Browser;

/// <summary>
/// Erreurs de chargement et de téléchargement mises en français.
/// </summary>
internal static class BrowserErrors
{
    public static string Message(CoreWebView2WebErrorStatus status, bool secure = false)
    {
        // Faute de page d'erreur, c'est la phrase qui porte l'explication.
        string server = L.T("Impossible de se connecter au serveur.");
        // n'est rajouté qu'aux échecs de connexion, jamais aux erreurs de certificat.
        string https = L.T(" Si le site n'utilise pas HTTPS, essayez avec http:// devant l'adresse.");
        // No status appears in two arms, so arm order only matters for the discard arm; any status
        // not named above, such as OperationCanceled, ends there and its enum name is passed to
        // L.F with the template.
        return status switch
        {
            CoreWebView2WebErrorStatus.Unknown => L.T("Impossible de se connecter au serveur.")
                                                  + L.T(" Vérifiez l'adresse, le port, et que le service est démarré.")
                                                  + (secure ? https : ""),
            CoreWebView2WebErrorStatus.HostNameNotResolved => L.T("Le serveur est introuvable (nom d'hôte inconnu)."),
            CoreWebView2WebErrorStatus.ServerUnreachable or CoreWebView2WebErrorStatus.CannotConnect => server,
            CoreWebView2WebErrorStatus.Timeout => L.T("Le serveur n'a pas répondu à temps."),
            CoreWebView2WebErrorStatus.ConnectionAborted or CoreWebView2WebErrorStatus.ConnectionReset
                                                  or CoreWebView2WebErrorStatus.Disconnected
                => L.T("La connexion au serveur a été interrompue."),
            CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
                or CoreWebView2WebErrorStatus.CertificateExpired
                or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors
                or CoreWebView2WebErrorStatus.CertificateRevoked
                or CoreWebView2WebErrorStatus.CertificateIsInvalid
                => L.T("Le certificat du serveur n'est pas valide."),
            CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse
                => L.T("Le serveur a envoyé une réponse invalide."),
            CoreWebView2WebErrorStatus.RedirectFailed
                => L.T("La redirection a échoué."),
            CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired
                or CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired
                => L.T("Le site demande un identifiant."),
            _ => L.F("Erreur inconnue (%@).", status.ToString()),
        };
    }

    /// <summary>Motif d'interruption d'un téléchargement, en français.</summary>
    public static string Interrupt(CoreWebView2DownloadInterruptReason reason) => reason switch
    {
        CoreWebView2DownloadInterruptReason.NetworkFailed or CoreWebView2DownloadInterruptReason.NetworkTimeout
            or CoreWebView2DownloadInterruptReason.NetworkDisconnected
            or CoreWebView2DownloadInterruptReason.NetworkServerDown => L.T("La connexion au serveur a été interrompue."),
        CoreWebView2DownloadInterruptReason.FileAccessDenied => L.T("Accès refusé au dossier Téléchargements."),
        CoreWebView2DownloadInterruptReason.FileNoSpace => L.T("Il n'y a plus assez de place sur le disque."),
        CoreWebView2DownloadInterruptReason.FileMalicious
            or CoreWebView2DownloadInterruptReason.FileBlockedByPolicy
            or CoreWebView2DownloadInterruptReason.FileSecurityCheckFailed => L.T("Windows a bloqué ce fichier (SmartScreen ou règle de sécurité)."),
        CoreWebView2DownloadInterruptReason.UserCanceled
            or CoreWebView2DownloadInterruptReason.UserShutdown
            => L.T("Téléchargement annulé."),
        _ => reason.ToString(),
    };
}
