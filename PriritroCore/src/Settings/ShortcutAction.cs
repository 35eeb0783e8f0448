/*
 * Defines the fixed catalogue of rebindable actions, each pairing a persisted id with a section, a
 * French label, an optional default combination and a scope. ShortcutMap keys its overrides and
 * cleared entries by the id, and walks All whenever it resolves a keystroke or looks for the
 * action that already holds a combination. The section constants are display names and are passed
 * through L.T like the labels. Labels are translated on read, except MultiExec's.
 */
using Priritro.Core.Localization;

namespace Priritro.Core.Settings;

/// <summary>
/// A rebindable keyboard shortcut. <see cref="Id"/> is persisted in settings — keep it stable across versions.
/// </summary>
public sealed record ShortcutAction(string Id, string Section, string Label, KeyCombo? DefaultCombo, ShortcutScope Scope)
{
    public const string Sessions = "Sessions";
    public const string Tabs = "Onglets";
    public const string EditorSection = "Éditeur";
    public const string View = "Recherche et affichage";
    public const string Vault = "Coffre";

    /// <summary>
    /// Gives the order of the sections; every section constant used below appears here once.
    /// </summary>
    public static readonly IReadOnlyList<string> Sections =
    [
        Sessions, Tabs, EditorSection, View, Vault,
    ];

    /// <summary>
    /// Both helpers go through KeyCombo.Of, so the key is lower-cased before it becomes a default.
    /// </summary>
    private static KeyCombo CtrlShift(string key) => KeyCombo.Of(key, ctrl: true, shift: true);
    private static KeyCombo Ctrl(string key) => KeyCombo.Of(key, ctrl: true);

    public static readonly ShortcutAction NewSession   = new("newSession",   Sessions, "Nouvelle session",               CtrlShift("n"), ShortcutScope.App);
    public static readonly ShortcutAction NewLocalTerminal = new("newLocalTerminal", Sessions, "Nouveau terminal local", CtrlShift("t"), ShortcutScope.App);
    /// <summary>
    /// The stored id stays quickConnect while the member is CommandPalette. ShortcutMap looks
    /// overrides up by id, so renaming it would make a saved override for this action stop
    /// applying.
    /// </summary>
    public static readonly ShortcutAction CommandPalette    = new("quickConnect",    Sessions, "Palette de commandes",           CtrlShift("q"), ShortcutScope.App);
    public static readonly ShortcutAction PasswordManager = new("passwordManager", Sessions, "Gestionnaire de mots de passe", CtrlShift("p"), ShortcutScope.App);
    public static readonly ShortcutAction KeyManager      = new("keyManager",      Sessions, "Gestionnaire de clés SSH",      CtrlShift("k"), ShortcutScope.App);
    public static readonly ShortcutAction LockVault       = new("lockVault",       Vault, "Verrouiller le coffre",             CtrlShift("l"), ShortcutScope.App);

    public static readonly ShortcutAction CloseTab        = new("closeTab",        Tabs, "Fermer l'onglet",                    CtrlShift("w"), ShortcutScope.App);
    public static readonly ShortcutAction RestartSession  = new("restartSession",  Tabs, "Relancer la session",                CtrlShift("r"), ShortcutScope.App);
    /// <summary>
    /// Ctrl with tab and no Shift passes ShortcutMap.Check only because tab is among the keys Ctrl
    /// alone may take.
    /// </summary>
    public static readonly ShortcutAction NextTab         = new("nextTab",         Tabs, "Onglet suivant",                     Ctrl("tab"), ShortcutScope.App);
    public static readonly ShortcutAction PreviousTab     = new("previousTab",     Tabs, "Onglet précédent",                   CtrlShift("tab"), ShortcutScope.App);
    public static readonly ShortcutAction Home            = new("home",            Tabs, "Accueil",                            CtrlShift("1"), ShortcutScope.App);
    public static readonly ShortcutAction DetachTab       = new("detachTab",       Tabs, "Détacher l'onglet dans une fenêtre", CtrlShift("d"), ShortcutScope.App);
    // Unbound by default.
    public static readonly ShortcutAction ToggleSplit     = new("toggleSplit",     Tabs, "Split (mosaïque)",                   null, ShortcutScope.App);
    public static readonly ShortcutAction MultiExec       = new("multiExec",       Tabs, "MultiExec",                          CtrlShift("m"), ShortcutScope.App);

    public static readonly ShortcutAction OpenFileInEditor = new("openFileInEditor", EditorSection, "Ouvrir un fichier dans l'éditeur", CtrlShift("o"), ShortcutScope.App);
    /// <summary>
    /// Editor scope lets a plain Ctrl letter through Check, which app-scoped actions are refused as
    /// a shell key.
    /// </summary>
    public static readonly ShortcutAction Save            = new("save",            EditorSection, "Enregistrer le fichier", Ctrl("s"), ShortcutScope.Editor);
    public static readonly ShortcutAction SaveAll         = new("saveAll",         EditorSection, "Tout enregistrer",       CtrlShift("s"), ShortcutScope.Editor);

    public static readonly ShortcutAction Find            = new("find",            View, "Rechercher",              CtrlShift("f"), ShortcutScope.App);
    public static readonly ShortcutAction FindInEditor    = new("findInEditor",    View, "Rechercher dans l'éditeur", Ctrl("f"), ShortcutScope.Editor);
    public static readonly ShortcutAction Replace         = new("replace",         View, "Rechercher et remplacer", Ctrl("h"), ShortcutScope.Editor);
    /// <summary>
    /// SameAs and Matches treat + as =, so Ctrl and + also triggers this, and assigning Ctrl with +
    /// elsewhere conflicts with it.
    /// </summary>
    public static readonly ShortcutAction ZoomIn          = new("zoomIn",          View, "Agrandir le texte",        Ctrl("="), ShortcutScope.App);
    public static readonly ShortcutAction ZoomOut         = new("zoomOut",         View, "Réduire le texte",         Ctrl("-"), ShortcutScope.App);
    public static readonly ShortcutAction ZoomReset       = new("zoomReset",       View, "Taille du texte par défaut", Ctrl("0"), ShortcutScope.App);
    public static readonly ShortcutAction ToggleSidebar   = new("toggleSidebar",   View, "Afficher ou masquer la barre latérale", CtrlShift("b"), ShortcutScope.App);

    /// <summary>
    /// ShortcutMap.Find and Owner scan in this order and stop at the first hit, so where two
    /// actions resolve to the same combination, the earlier one wins. An action left out of this
    /// list is never matched and has no stored entry looked up. ToggleSidebar sits among the tab
    /// actions here although its section is View.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutAction> All =
    [
        NewSession, NewLocalTerminal, CommandPalette, PasswordManager, KeyManager, LockVault,
        CloseTab, RestartSession, NextTab, PreviousTab, Home, DetachTab, ToggleSplit, MultiExec, ToggleSidebar,
        OpenFileInEditor, Save, SaveAll,
        Find, FindInEditor, Replace, ZoomIn, ZoomOut, ZoomReset,
    ];

    /// <summary>True if the shortcut also works in the editor: the editor's own shortcuts and the text size.</summary>
    public bool WorksInEditor =>
        Scope == ShortcutScope.Editor || this == ZoomIn || this == ZoomOut || this == ZoomReset;

    /// <summary>
    /// Returns null for an id not in All, such as one read from a settings file written by another
    /// version.
    /// </summary>
    public static ShortcutAction? ById(string id) => All.FirstOrDefault(a => a.Id == id);

    /// <summary>The localized label for UI display; MultiExec keeps its name.</summary>
    public string LocalizedLabel => Id switch
    {
        "multiExec" => Label,
        _           => L.T(Label),
    };
}
