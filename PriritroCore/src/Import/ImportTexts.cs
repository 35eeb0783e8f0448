/*
 * Holds the titles, messages, suggested file name and picker extension lists for the import and
 * export dialogs; each text is a property that passes a French string to L.T or L.F on every read,
 * so nothing is cached, and only SuggestedFileName and PickerTitle take an argument.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Import;

/// <summary>
/// Titles, messages, suggested names and picker extensions for the import and export dialogs.
/// </summary>
public static class ImportTexts
{
    public static string ExportTitle => L.T("Exporter les sessions");
    /// <summary>
    /// This promise depends on ImportSafety.StripSecrets, which drops secret-named keys from
    /// session extras, so the two must stay in agreement.
    /// </summary>
    public static string ExportMessage => L.T("Les mots de passe ne sont jamais exportés : ils restent dans le coffre de ce PC.");
    /// <summary>
    /// A null or empty folder name falls back to the default name. The extension is always
    /// appended, so "Prod" becomes "Prod.priritro".
    /// </summary>
    public static string SuggestedFileName(string? folderName = null) =>
        (string.IsNullOrEmpty(folderName) ? L.T("Sessions Priritro") : folderName) + ".priritro";
    public static string NothingToExportTitle => L.T("Rien à exporter");
    public static string NothingToExportMessage => L.T("Il n'y a aucune session à exporter.");
    public static string ExportDoneTitle => L.T("Export terminé");
    public static string ExportFailedTitle => L.T("Export impossible");
    public static string ImportFailedTitle => L.T("Import impossible");

    /// <summary>
    /// Extensions carry no leading dot; the first one matches the ".priritro" that
    /// SuggestedFileName appends.
    /// </summary>
    public static readonly string[] ArchiveExtensions = new[] { "priritro", "eucalyptus" };
    public static string ArchivePickerTitle => L.T("Importer des sessions");
    /// <summary>
    /// "priritro" is passed as a format argument rather than written into the key, so the extension
    /// is kept out of the string handed to L.F.
    /// </summary>
    public static string ArchivePickerMessage => L.F("Choisissez un fichier .%@", "priritro");

    /// <summary>
    /// The source name fills the %@ placeholder, so one key can serve several importers.
    /// </summary>
    public static string PickerTitle(string source) => L.F("Importer des sessions %@", source);
    public static readonly string[] MobaXtermExtensions = new[] { "ini", "mxtsessions" };
    public static string MobaXtermPickerMessage => L.T("Choisissez MobaXterm.ini ou un export .mxtsessions");
    public static string MobaXtermAgentForwarding => L.T("Activer l'agent forwarding sur les sessions SSH importées");

    public static readonly string[] TermiusExtensions = new[] { "csv", "tsv", "txt", "conf", "config" };
    /// <summary>
    /// The message is two keys joined, the first ending in a space, so each half is looked up on
    /// its own.
    /// </summary>
    public static string TermiusPickerMessage =>
        L.T("Choisissez un fichier CSV (modèle d'import de Termius) ou une configuration OpenSSH ") +
        L.T("(« termius export-ssh-config », ou ~/.ssh/config). Les mots de passe ne sont pas repris.");

    public static string RdpPickerTitle => L.T("Importer des sessions RDP");
    /// <summary>
    /// "zip" is in both the RDP and VNC lists, so a .zip extension alone doesn't tell which
    /// importer a file is for.
    /// </summary>
    public static readonly string[] RdpExtensions = new[] { "rdp", "zip" };
    public static string RdpPickerMessage =>
        L.T("Choisissez des fichiers .rdp, un dossier (tous les .rdp qu'il contient sont importés, sous-dossiers compris) ou une archive .zip.");
    public static string RdpPickerButton => L.T("Importer");

    public static string VncPickerTitle => L.T("Importer des sessions VNC");
    public static readonly string[] VncExtensions = new[] { "vnc", "zip" };
    public static string VncPickerMessage =>
        L.T("Choisissez des fichiers .vnc, un dossier (tous les .vnc qu'il contient sont importés, sous-dossiers compris) ou une archive .zip.");
}
