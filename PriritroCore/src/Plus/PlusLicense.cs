using System.Security.Cryptography;
using System.Text.Json;
using Priritro.Core.Localization;

namespace Priritro.Core.Plus;

/// <summary>A failure that must be shown to the user.</summary>
public sealed class PlusLicenseException : Exception
{
    public PlusLicenseException(PlusLicenseErrorKind kind) : base(Describe(kind))
    {
        Kind = kind;
    }

    /// <summary>
    /// Lets a caller branch on the kind of failure without parsing the localized message.
    /// </summary>
    public PlusLicenseErrorKind Kind { get; }

    /// <summary>
    /// The catch-all arm gives every remaining kind, including any added later, the message about a
    /// server reply that does not match the request.
    /// </summary>
    private static string Describe(PlusLicenseErrorKind kind) => kind switch
    {
        PlusLicenseErrorKind.Malformed => L.T("Cette clé n'a pas le bon format. Copiez-la en entier, en commençant par « EUKPLUS1. »."),
        PlusLicenseErrorKind.BadSignature => L.T("Cette clé n'est pas valide : elle n'a pas été délivrée par l'auteur d'Priritro."),
        PlusLicenseErrorKind.Unsupported => L.T("Cette clé vient d'une version plus récente d'Priritro. Mettez l'application à jour."),
        PlusLicenseErrorKind.Revoked => L.T("Cette licence a été révoquée (remboursement ou perte). Écrivez à l'auteur."),
        PlusLicenseErrorKind.WrongDevice => L.T("Cette licence a été activée sur un autre PC."),
        _ => L.T("La réponse du serveur ne correspond pas à la demande. Réessayez.")
    };
}

/// <summary>
/// The payload of a Plus licence: commercial code EUKPLUS1, signature, device lock.
///
/// Key  : EUKPLUS1.base64url(JSON payload).base64url(signature)
///
/// Two emissions. The offline code has no nonce and no check-after. The network token carries the requesting device's
/// identifier and the request's nonce, and a check-after date after which it gets re-validated.
/// </summary>
public sealed record PlusPayload(int V, string? Id, string Name, string Issued, string Device, string? Nonce, string? CheckAfter);
