/*
 * Builds the palette's rows. `ActionItems` turns one `PaletteActionState` snapshot into an ordered
 * list: new session, the terminal tool, the split toggle, the remaining tools, one row per macro,
 * one row per idle tunnel, then the file, view and help actions added through the local
 * `AddAction` helper. `ActionId` supplies the key that follows "action:" in those helper-built
 * ids. `SettingsItems` needs no state and returns a fixed list of nine rows, each opening a
 * Settings tab or a credits page. Each id is prefixed with its kind ("action:", "tool:", "macro:",
 * "tunnel:", "settings:"), so rows from different sources never share an id.
 */
using Priritro.Core.Localization;
using Priritro.Core.Settings;

namespace Priritro.Core.Palette;

/// <summary>Walks each <c>Palette*Provider</c>'s source of truth to build a <see cref="PaletteCatalog"/>.
/// Single home of the hand-curated titles, symbols, tints, keywords and shortcuts.</summary>
public static class PaletteCatalogBuilder
{
    /// <summary>Returns the action rows. <paramref name="state"/> is an immutable snapshot of the
    /// live state, so the row layout (localized titles, tool and macro rows, etc.) can be computed
    /// off the UI thread.</summary>
    public static IReadOnlyList<PaletteItem> ActionItems(PaletteActionState state)
    {
        // Rows are appended in the order they are listed below, and the list is returned as built.
        var items = new List<PaletteItem>();

        // Reuse the hand-curated title/icon/tint/shortcut from the menus, don't reinvent them.
        items.Add(new PaletteItem("action:newSession", PaletteGroup.Actions, new PaletteCommand.Action(PaletteAction.NewSession), L.T("Nouvelle session…"), "plus.rectangle.on.rectangle")
        {
            Trailing = L.T("Sessions"), TintKey = "Sys.Blue",
            Keywords = ["créer", "ajouter", "serveur", "new", "add"], Shortcut = ShortcutAction.NewSession
        });
        // `ToolItem` returns null when the snapshot has no "terminal" tool, and the row is then
        // skipped. The later tool pass filters out "terminal", so this row is not added twice.
        if (ToolItem("terminal") is { } terminal) items.Add(terminal);

        // The title follows the current state: while `MosaicActive` is true, the row offers to
        // leave the split instead of entering it.
        items.Add(new PaletteItem("action:split", PaletteGroup.Actions, new PaletteCommand.Action(PaletteAction.ToggleSplit),
            state.MosaicActive ? L.T("Quitter le split") : L.T("Split (mosaïque)"), "rectangle.split.2x2.fill")
        {
            Trailing = L.T("Onglets"), TintKey = "Sys.Purple",
            Keywords = ["mosaïque", "côte à côte", "plusieurs terminaux", "grille", "mosaic", "tiles"],
            Shortcut = ShortcutAction.ToggleSplit
        });

        // Every other local tool contributes its own menu title and symbol.
        items.AddRange(state.Tools.Select(t => t.Id).Where(id => id != "terminal").Select(ToolItem)
            .OfType<PaletteItem>());

        // One row per saved macro.
        foreach (var m in state.Macros)
            items.Add(new PaletteItem("macro:" + m.Id, PaletteGroup.Actions, new PaletteCommand.RunMacro(m.Id), L.F("Macro : %@", m.Name), "record.circle")
            {
                Trailing = L.T("Macros"), TintKey = "Sys.Red",
                Keywords = ["macro", "lancer", "rejouer", "run"]
            });
        // Only idle tunnels get a row, each starting its tunnel by id. The tunnel's `Summary`
        // becomes the subtitle.
        foreach (var t in state.IdleTunnels)
            items.Add(new PaletteItem("tunnel:" + t.Id, PaletteGroup.Actions, new PaletteCommand.StartTunnel(t.Id), L.F("Tunnel : %@", t.DisplayName), "arrow.triangle.swap")
            {
                Subtitle = t.Summary, Trailing = L.T("Démarrer"), TintKey = "Sys.Teal",
                Keywords = ["tunnel", "démarrer", "redirection", "ssh", "start", "port forwarding"]
            });

        // This localized label is looked up once and reused as the trailing text of the five
        // import/export rows below.
        var fileGroup = L.T("Fichier");
        // The id is "action:" plus `ActionId(id)`, so the `ActionId` table decides every id built
        // here. Missing keywords become an empty array rather than null, and the shortcut stays
        // null unless one is passed.
        void AddAction(PaletteAction id, string title, string symbol, string tint, string family,
                 string[]? keywords = null, ShortcutAction? shortcut = null)
            => items.Add(new PaletteItem("action:" + ActionId(id), PaletteGroup.Actions, new PaletteCommand.Action(id), title, symbol)
            {
                Trailing = family, TintKey = tint, Keywords = keywords ?? System.Array.Empty<string>(), Shortcut = shortcut
            });

        // For example, `ImportMobaXterm` gives the id "action:importMobaXterm", the "Fichier"
        // trailing text and three keywords.
        AddAction(PaletteAction.ImportMobaXterm, L.T("Importer mes sessions de MobaXterm…"), "square.and.arrow.down.fill", "AccentColor", fileGroup, ["importer", "import", "moba"]);
        AddAction(PaletteAction.ImportTermius, L.T("Importer mes sessions de Termius…"), "square.and.arrow.down.fill", "AccentColor", fileGroup, ["importer", "import"]);
        AddAction(PaletteAction.ImportRdp, L.T("Importer des sessions RDP (.rdp, dossier ou .zip)…"), "square.and.arrow.down.fill", "AccentColor", fileGroup, ["importer", "import", "bureau à distance"]);
        AddAction(PaletteAction.ImportArchive, L.T("Importer un fichier .priritro…"), "square.and.arrow.down.fill", "AccentColor", fileGroup, ["importer", "import", "sauvegarde"]);
        AddAction(PaletteAction.ExportSessions, L.T("Exporter mes sessions (.priritro)…"), "arrow.up.doc", "AccentColor", fileGroup, ["exporter", "export", "sauvegarde"]);

        var viewGroup = L.T("Présentation");
        // As with split, the title reflects the current state: it reads "hide" while
        // `SidebarVisible` is true and "show" otherwise.
        AddAction(PaletteAction.ToggleSidebar, state.SidebarVisible ? L.T("Masquer la barre latérale") : L.T("Afficher la barre latérale"),
            "list.bullet.rectangle.fill", "Sys.Gray", viewGroup, ["panneau", "sessions", "fichiers", "sidebar"], ShortcutAction.ToggleSidebar);
        // This row's trailing text is the "Onglets" family used by the split row, not the view
        // group label.
        AddAction(PaletteAction.ShowHome, L.T("Accueil"), "house.fill", "Sys.Gray", L.T("Onglets"), ["reprendre", "favoris", "home"], ShortcutAction.Home);
        AddAction(PaletteAction.LockVault, L.T("Verrouiller le coffre"), "lock.fill", "Sys.Gray", L.T("Coffre"), ["cadenas", "mot de passe maître", "lock", "vault"], ShortcutAction.LockVault);

        var helpGroup = L.T("Aide");
        AddAction(PaletteAction.ShortcutsHelp, L.T("Raccourcis clavier"), "keyboard", "Sys.Blue", helpGroup, ["aide", "touches", "help", "shortcuts"]);
        AddAction(PaletteAction.Welcome, L.T("Bienvenue dans Priritro…"), "sparkles.fill", "Sys.Blue", helpGroup, ["bienvenue", "premier lancement", "welcome"]);
        AddAction(PaletteAction.About, L.T("À propos d'Priritro"), "info.circle", "Sys.Blue", helpGroup, ["version", "crédits", "about"]);
        AddAction(PaletteAction.CheckForUpdates, L.T("Rechercher les mises à jour…"), "arrow.down.circle.fill", "Sys.Blue", helpGroup, ["version", "mise à jour"]);
        // This title is a literal and does not go through `L.T`, so it is shown unchanged in every
        // language.
        AddAction(PaletteAction.PlusPage, "Priritro+", "leaf.fill", "AccentColor", helpGroup, ["licence", "soutien"]);

        // `ToolItem` is a local function declared after this return. C# lets it be called earlier
        // in the method, and it reads `state` from the enclosing scope.
        return items;

        // The hand-curated local tool metadata, from the menu's single source of truth.
        PaletteItem? ToolItem(string id)
        {
            // If several tools share an id, only the first one in `state.Tools` is used.
            var tool = state.Tools.FirstOrDefault(t => t.Id == id);
            // An unknown id yields no row, and the callers drop that null (`OfType`, or the
            // pattern test at the terminal row).
            if (tool == null) return null;

            // The group header names the menu the tool lives in, the title its own menu name.
            var family = tool.Group is { } menuName ? L.F("Outils › %@", menuName) : L.T("Outils");
            // The trailing family is "Outils › <menu>" when the tool has a `Group`, and "Outils"
            // otherwise. The "tunnels" tool gets a fixed localized title instead of its
            // `MenuTitle`. Only "terminal" gets keywords and the `NewLocalTerminal` shortcut;
            // every other tool gets none.
            return new PaletteItem("tool:" + id, PaletteGroup.Actions, new PaletteCommand.Tool(id),
                id == "tunnels" ? L.T("Tunnels SSH…") : tool.MenuTitle, tool.Symbol)
            {
                Trailing = family, TintKey = tool.TintKey,
                // "Terminal" == "local terminal" in our menus.
                Keywords = id == "terminal" ? ["shell", "console", "local", "terminal"] : System.Array.Empty<string>(),
                Shortcut = id == "terminal" ? ShortcutAction.NewLocalTerminal : null
            };
        }
    }

    /// <summary>
    /// Gives the id key for each action. `About`, and any value not listed, falls to the default
    /// arm "about". For example, `ToggleSplit` maps to "split", which matches the literal
    /// "action:split" id used above.
    /// </summary>
    public static string ActionId(PaletteAction action) => action switch
    {
        PaletteAction.NewSession => "newSession",
        PaletteAction.ImportMobaXterm => "importMobaXterm",
        PaletteAction.ImportTermius => "importTermius",
        PaletteAction.ImportRdp => "importRDP",
        PaletteAction.ImportArchive => "importArchive",
        PaletteAction.ExportSessions => "exportSessions",
        PaletteAction.ToggleSplit => "split",
        PaletteAction.ToggleSidebar => "toggleSidebar",
        PaletteAction.ShowHome => "home",
        PaletteAction.ShortcutsHelp => "shortcutsHelp",
        PaletteAction.CheckForUpdates => "checkUpdates",
        PaletteAction.PlusPage => "plus",
        PaletteAction.LockVault => "lockVault",
        PaletteAction.Welcome => "welcome",
        _ => "about",
    };

    /// <summary>
    /// Returns the same nine rows on every call. Five rows open main tabs through `OfTab`, with SSH
    /// 2, Terminal 1, Editor 3, Shortcuts 4 and General 0. Four rows open credits pages through
    /// `OfCredits`.
    /// </summary>
    public static IReadOnlyList<PaletteItem> SettingsItems()
    {
        // Every settings row gets a "settings:" id, the "Réglages" trailing text and a gray tint.
        // The `detail` argument becomes the subtitle.
        PaletteItem Page(string id, string title, string detail, string symbol, PaletteSettingsPage page, string[] keywords) => new(
            "settings:" + id, PaletteGroup.Settings, new PaletteCommand.Settings(page), title, symbol)
        { Subtitle = detail, Trailing = L.T("Réglages"), TintKey = "Sys.Gray", Keywords = keywords };

        // The four credits rows use this "Crédits" label as their subtitle in place of a
        // description.
        var creditsGroup = L.T("Crédits");
        return
        [
            Page("ssh", "SSH", L.T("Agent SSH, clés, transfert de l'agent"), "key.fill", PaletteSettingsPage.OfTab(2), ["agent", "clés", "keys", "pageant", "forwarding"]),
            Page("terminal", L.T("Terminal"), L.T("Thème, police, taille, suggestions de commandes"), "apple.terminal", PaletteSettingsPage.OfTab(1), ["thème", "theme", "couleurs", "police", "font", "taille", "suggestions", "historique", "history"]),
            Page("editor", L.T("Éditeur"), L.T("Options de l'éditeur de texte"), "doc.text", PaletteSettingsPage.OfTab(3), ["texte", "editor", "coloration", "indentation"]),
            Page("shortcuts", L.T("Raccourcis"), L.T("Changer les raccourcis clavier"), "keyboard", PaletteSettingsPage.OfTab(4), ["clavier", "keyboard", "shortcuts", "touches", "palette"]),
            Page("general", L.T("Général"), L.T("Apparence, mises à jour, connexions, sessions"), "gearshape", PaletteSettingsPage.OfTab(0), ["apparence", "mises à jour", "connexions", "reconnexion", "navigateur sftp", "monitoring", "onglets", "lancement", "general", "updates"]),
            Page("about", L.T("À propos"), creditsGroup, "info.circle", PaletteSettingsPage.OfCredits(PaletteCreditsPage.About), ["version", "crédits", "about"]),
            Page("license", L.T("Licence"), creditsGroup, "doc.text", PaletteSettingsPage.OfCredits(PaletteCreditsPage.License), ["licence", "conditions", "license"]),
            Page("security", L.T("Sécurité et confidentialité"), creditsGroup, "lock.shield", PaletteSettingsPage.OfCredits(PaletteCreditsPage.Security), ["sécurité", "confidentialité", "données", "security", "privacy"]),
            Page("components", L.T("Composants et licences tierces"), creditsGroup, "shippingbox", PaletteSettingsPage.OfCredits(PaletteCreditsPage.Components), ["composants", "licences", "tiers", "components"]),
        ];
    }
}
