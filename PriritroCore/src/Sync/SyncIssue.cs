/*
 * Records one sync problem tied to a file, and turns its kind into a localized message for the
 * user. Several kinds share one message.
 */
namespace Priritro.Core.Sync;

/// <summary>
/// Detail defaults to an empty string and Version to 0. Message reads only Kind and DeviceName, so
/// neither Detail nor Version ever reaches the user text.
/// </summary>
public sealed record SyncIssue(
    string File,
    string? DeviceName,
    SyncIssue.IssueKind Kind,
    string Detail = "",
    int Version = 0)
{
    public enum IssueKind
    {
        OtherKey,
        Damaged,
        /// <summary>
        /// Rollback gets the same "refused, could not be verified" message as Damaged and Invalid.
        /// </summary>
        Rollback,
        DuplicateDeviceId,
        NewerFormat,
        Unreadable,
        Invalid,

        /// <summary>Le dépôt ne liste plus de fichiers alors que cet appareil y avait
        /// publié dans cette boîte.</summary>
        BoxEmptied,

        /// <summary>Le fichier dépasse la taille lue par un passage.</summary>
        TooLarge,
    }

    /// <summary>
    /// Unreadable and TooLarge have no arm of their own, so they fall to the default text promising
    /// a reread on the next pass. DuplicateDeviceId puts DeviceName into the message, or the
    /// localized "un fichier" when DeviceName is null.
    /// </summary>
    public string Message => Kind switch
    {
        IssueKind.OtherKey => Priritro.Core.Localization.L.T("Un fichier de synchronisation vient d'une autre clé : il est ignoré. Si la clé a été changée sur un autre appareil, saisissez la nouvelle clé ici."),
        IssueKind.Damaged or IssueKind.Rollback or IssueKind.Invalid =>
            Priritro.Core.Localization.L.T("Un fichier reçu a été refusé car il n'a pas pu être vérifié. Vos données ne sont pas touchées."),
        IssueKind.DuplicateDeviceId =>
            Priritro.Core.Localization.L.F("Deux appareils utilisent le même identifiant (« %@ ») : fichier refusé. Vos données ne sont pas touchées.", DeviceName ?? Priritro.Core.Localization.L.T("un fichier")),
        IssueKind.NewerFormat => Priritro.Core.Localization.L.T("Un fichier vient d'une version plus récente d'Priritro. Mettez l'application à jour."),
        IssueKind.BoxEmptied => Priritro.Core.Localization.L.T("La boîte de synchronisation est vide alors que cet appareil y avait publié. La clé a peut-être été changée sur un autre appareil : saisissez la nouvelle clé. Sinon, republiez ici."),
        _ => Priritro.Core.Localization.L.T("Un fichier de synchronisation n'a pas pu être lu. Il sera relu au prochain passage."),
    };
}
