namespace Priritro.Core;

/// <summary>
/// Identifie l'application : nom du produit et noms des dossiers qu'elle utilise sur le poste.
/// </summary>
public static class AppIdentity
{
    /// <summary>Indique s'il s'agit de l'édition d'essai ; valeur constante.</summary>
    public static bool IsEssai => false;

    /// <summary>Dossier où l'application conserve son coffre et ses réglages sur le poste.</summary>
    public static string DataFolderName => "Priritro";

    /// <summary>Dossier où l'installeur place les fichiers de l'application.</summary>
    public static string InstallFolderName => "Priritro";

    /// <summary>Nom du mutex partagé entre l'installeur et l'application.</summary>
    public static string InstallerMutexName => "PriritroApp";

    /// <summary>Nom du produit, tel qu'il apparaît dans l'interface.</summary>
    public static string ProductName => "Priritro";
}
