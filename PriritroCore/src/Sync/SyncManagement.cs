namespace Priritro.Core.Sync;

/// <summary>Échec d'une opération de gestion du groupe de synchronisation.</summary>
public sealed class SyncManagementException(SyncManagementError error)
    : Exception(error.ToString())
{
    /// <summary>
    /// The base message is only the enum name and is not localized. Callers should branch on Error.
    /// </summary>
    public SyncManagementError Error { get; } = error;
}

/// <summary>Le compteur de synchronisation a atteint sa valeur maximale : le fichier de
/// l'appareil ne peut plus être écrit.</summary>
public sealed class SyncCounterExhaustedException()
    : Exception(Priritro.Core.Localization.L.T("Le compteur de synchronisation est au maximum : le fichier de cet appareil ne peut plus être écrit. Arrêtez puis réactivez la synchronisation."));
