/*
 * Lists the three permission-change scopes in a fixed order and gives each a localized label, plus
 * the warning for a change reaching files and directories alike.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Sftp;

public static class PermissionScopes
{
    /// <summary>
    /// How far a permission change goes beyond what's selected.
    /// </summary>
    public static readonly PermissionScope[] All =
    [
        PermissionScope.None,
        PermissionScope.Directories,
        PermissionScope.All,
    ];

    /// <summary>
    /// Any scope besides None and Directories, PermissionScope.All included, takes the default arm.
    /// </summary>
    public static string Label(this PermissionScope scope) => scope switch
    {
        PermissionScope.None => L.T("Seulement cet élément"),
        PermissionScope.Directories => L.T("Et tous les sous-dossiers"),
        _ => L.T("Et tout son contenu (fichiers et dossiers)"),
    };

    /// <summary>
    /// The two fragments are translated separately; the first ends with a space so the joined
    /// sentences stay apart.
    /// </summary>
    public static string AllWarning() =>
        L.T("Les mêmes droits seront donnés aux fichiers et aux dossiers : retirer « exécution » aux dossiers les rendrait inaccessibles. ") +
        L.T("Pour des droits différents, appliquez d'abord aux dossiers, puis aux fichiers.");
}
