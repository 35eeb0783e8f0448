/*
 * Turns team failures into exceptions whose message is user-facing text chosen from a TeamError
 * value, with an invitation-code defect refining one case. TeamException keeps the error, the
 * optional code defect and a free-form detail as properties, so callers can branch on Error while
 * showing Message. TeamInviteCodeException carries only a code defect and uses its enum name as
 * message.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Team;

public sealed class TeamException : System.Exception
{
    /// <summary>
    /// Drives the message choice; a value with no case in MessageOf falls back to its enum name as
    /// the message.
    /// </summary>
    public TeamError Error { get; }
    /// <summary>
    /// Only matters for InvitationCode: there NotEightCharacters selects the length message, and
    /// any other value, null included, selects the invalid-character message.
    /// </summary>
    public TeamInviteCodeError? Code { get; }
    /// <summary>Précision facultative sur l'erreur.</summary>
    public string? Detail { get; }

    /// <summary>
    /// The base message is computed from error and code alone; detail is kept aside and never
    /// appears in Message.
    /// </summary>
    public TeamException(TeamError error, TeamInviteCodeError? code = null, string? detail = null)
        : base(MessageOf(error, code))
    {
        Error = error;
        Code = code;
        Detail = detail;
    }

    /// <summary>Message clair pour l'utilisateur, selon l'erreur et, pour une invitation, le défaut du code.</summary>
    public static string MessageOf(TeamError error, TeamInviteCodeError? code = null) => error switch
    {
        TeamError.InvalidName => L.T("Ce nom n'est pas valable (1 à 48 caractères, sans caractère de contrôle)."),
        TeamError.NotAllowed => L.T("Votre rôle ne permet pas cette action."),
        TeamError.ReadOnly => L.T("Votre rôle ne permet pas de modifier ce dossier."),
        TeamError.NotAMember => L.T("Vous n'avez pas accès à ce dossier."),
        TeamError.NeedsLicense => L.T("Le coffre d'équipe est réservé à Priritro+."),
        TeamError.FolderUnreachable => L.T("Ce dossier est introuvable sur cet ordinateur."),
        TeamError.UnknownMember => L.T("Ce membre n'existe plus dans le dossier."),
        TeamError.AlreadyMember => L.T("Cette personne a déjà accès à ce dossier."),
        TeamError.CannotChangeOwner => L.T("L'administrateur ne peut pas être retiré. Nommez d'abord un autre administrateur."),
        TeamError.Keychain => L.T("Impossible d'enregistrer vos clés dans le Trousseau."),
        TeamError.Conflict => L.T("Quelqu'un a modifié le dossier en même temps. Rien n'est perdu : réessayez."),
        TeamError.InvalidItem => L.T("Cet élément n'est pas valable."),
        TeamError.Unavailable => L.T("Les clés de ce dossier ne sont pas disponibles. Réessayez dans un instant."),
        TeamError.InvitationCode => code == TeamInviteCodeError.NotEightCharacters
            ? L.T("Ce code doit avoir 8 caractères. Copiez-le en entier.")
            : L.T("Ce code contient un caractère qui n'existe pas. Vérifiez-le."),
        TeamError.InvitationUnknown => L.T("Cette invitation n'existe plus."),
        TeamError.InvitationUsed => L.T("Ce code a déjà servi. Créez-en un nouveau."),
        TeamError.InvitationExpired => L.T("Ce code a expiré. Créez-en un nouveau."),
        TeamError.AlreadyRequested => L.T("Vous avez déjà envoyé une demande avec ce code."),
        TeamError.NoSuccessor => L.T("Vous êtes seul dans ce dossier : il n'y a personne à qui passer l'administration."),
        TeamError.RestoredCopy => L.T("Ce dossier a été restauré depuis une copie de cet ordinateur. Un administrateur doit d'abord le mettre à jour avant que vous puissiez y ajouter ou modifier quoi que ce soit."),
        _ => error.ToString(),
    };
}

/// <summary>Erreur propre à un code d'invitation.</summary>
public sealed class TeamInviteCodeException : System.Exception
{
    public TeamInviteCodeError Error { get; }

    /// <summary>
    /// Message is the enum member's name, not user-facing text, unlike TeamException.
    /// </summary>
    public TeamInviteCodeException(TeamInviteCodeError error) : base(error.ToString()) => Error = error;
}
