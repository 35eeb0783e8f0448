using Priritro.Core.Localization;
namespace Priritro.Core.Sftp;

/// <summary>
/// Erreur renvoyée par le serveur dans un paquet <c>SSH_FXP_STATUS</c>. Les
/// codes les plus courants font l'objet d'un message dédié (« fichier ou
/// dossier introuvable » plutôt que « no such file »).
/// </summary>
public sealed class SftpStatusException(
    uint code, string message, string? path) : SftpException(Describe(code, message, path))
{
    /// <summary>Code d'erreur SFTP (<c>SSH_FX_*</c>).</summary>
    public uint Code { get; } = code;

    /// <summary>Vrai si la cause est un fichier ou dossier introuvable.</summary>
    public bool IsNoSuchFile => Code == (uint)SftpStatusCode.NoSuchFile;

    /// <summary>
    /// Builds the exception text from the status code, the server's message and an optional path.
    /// </summary>
    private static string Describe(uint code, string message, string? path)
    {
        // Codes outside the three named cases fall to the default branch. An empty server message
        // there is replaced by a generic text that carries the code.
        string text = (SftpStatusCode)code switch
        {
            SftpStatusCode.NoSuchFile => Core.Localization.L.T("fichier ou dossier introuvable"),
            SftpStatusCode.PermissionDenied => Core.Localization.L.T("permission refusée"),
            SftpStatusCode.OpUnsupported => Core.Localization.L.T("opération non prise en charge par le serveur"),
            _ => message.Length == 0 ? Core.Localization.L.F("erreur SFTP %@", code) : message
        };
        // With a path, the text follows "path : " and keeps its lowercase start.
        if (path is not null)
        {
            return path + " : " + text;
        }
        // Without a path, the first letter is upper-cased. The length test keeps an empty text
        // from being indexed.
        return text.Length == 0 ? text
            : char.ToUpperInvariant(text[0]) + text[1..];
    }
}

/// <summary>
/// L'échange a été abandonné à cause d'une erreur de protocole (paquet mal
/// formé ou tronqué).
/// </summary>
public sealed class SftpProtocolException(string detail)
    : SftpException(Core.Localization.L.F("Erreur de protocole SFTP : %@", detail));

/// <summary>La connexion SFTP est (ou a été) fermée.</summary>
public sealed class SftpClosedException(string detail, bool sftp = true) : SftpException(
    sftp
        ? detail.Length == 0 ? Core.Localization.L.T("La connexion SFTP est fermée.") : Core.Localization.L.F("Connexion SFTP fermée : %@", detail)
        : detail.Length == 0 ? Core.Localization.L.T("La connexion est fermée.") : Core.Localization.L.F("Connexion fermée : %@", detail));
