/*
 * The Editor and Shortcuts pages of the settings window are built here, each starting from a fresh
 * form page filled with groups. Every control writes its new value into a section of _settings
 * (Editor, FileOpen or Shortcuts) and calls Changed(). Many then call BuildForm, which rebuilds
 * the Editor page with its scroll kept, so labels, captions and the preview show the new value.
 * AssociationTable edits FileOpenPolicy.Rules, whose keys are "ext:" plus an extension, and
 * redraws through the rebuild callback it is given. BuildShortcuts hooks the window's key handlers
 * once, then lists the assignable actions by section, the editor's fixed keys, and a footer with
 * the last message and the reset button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Priritro.App.Editor;
using Priritro.Core.Editor;
using Priritro.Core.Localization;
using Priritro.Core.Settings;

namespace Priritro.App.UI;

public partial class SettingsWindow
{
    void BuildEditor()
    {
        // Starts an empty page, so each rebuild lays out every group again from the current
        // settings.
        NewFormPage();
        // The picker and toggle callbacks below capture these two objects and write into them
        // directly.
        var options = _settings.Editor;
        var open = _settings.FileOpen;

        // How a file from the SFTP browser is opened.
        var behavior = Group(L.T("Ouverture des fichiers du navigateur SFTP"));
        // Whether the default is an external application with a known path.
        var defaultMatches = open.DefaultChoice.Kind == "app"
                             && !string.IsNullOrEmpty(open.DefaultChoice.AppPath);
        // When an application with a path is already the default, the "app" entry shows that
        // application's label. Otherwise it shows a generic entry, and picking it opens the
        // program chooser.
        var templateLabel = defaultMatches
            ? FileOpenRules.Label(open.DefaultChoice)
            : L.T("Une autre application…");
        // The preselected key is "app" when the default matches. Otherwise it is the stored Kind,
        // for example "builtIn" or "system".
        behavior.Add(Row(L.T("Ouvrir par défaut avec"), Picker(
            "OpenWithBox", defaultMatches ? "app" : open.DefaultChoice.Kind,
            choice =>
            {
                // Re-selecting "app" keeps the current application when it has a path. Otherwise
                // the program chooser asks for one; cancelling it keeps the current choice.
                string? path = null;
                // The assignment inside the condition means the chooser opens only when "app" is
                // picked and no application is set yet. For example, with builtIn as the default,
                // picking the app entry opens the chooser. If it is cancelled and returns null,
                // BuildForm puts the picker back on the stored choice, and Changed is not called.
                if (choice == "app" && !defaultMatches && (path = EditorSheets.ChooseProgram(this)) is null)
                {
                    BuildForm();
                    return;
                }
                // Re-picking "app" while an application is set keeps a clone of the current
                // choice. A newly chosen program replaces it through FileOpenRules.App.
                open.DefaultChoice = choice switch
                {
                    "builtIn" => FileOpenRules.BuiltIn,
                    "system" => FileOpenRules.SystemDefault,
                    "app" => defaultMatches
                        ? open.DefaultChoice.Clone()
                        : FileOpenRules.App(path!),
                    _ => null!,
                };
                // HasChosen switches the caption below from the "not yet chosen" text to the "used
                // for all files" text.
                open.HasChosen = true;
                Changed();
                BuildForm();
            },
            (L.T("Éditeur d'Priritro"), "builtIn"),
            (L.T("Application par défaut du système"), "system"),
            (templateLabel, "app"))));
        // The change link exists only when an application is already the default. In that case the
        // picker's "app" entry keeps the current application and never opens the chooser.
        if (defaultMatches)
        {
            var change = new Button { Content = L.T("Changer d'application…") };
            change.Style = (Style)FindResource("Link");
            change.HorizontalAlignment = HorizontalAlignment.Left;
            change.Name = "ChangeAppButton";
            change.Click += async (_, _) =>
            {
                // A cancelled chooser returns null and leaves the default and HasChosen untouched.
                var path = EditorSheets.ChooseProgram(this);
                if (path is null) return;
                open.DefaultChoice = FileOpenRules.App(path);
                open.HasChosen = true;
                Changed();
                BuildForm();
            };
            behavior.Add(change);
        }
        // The caption depends on HasChosen, so the rebuild after any choice updates it.
        behavior.Add(EditorCaption(open.HasChosen
            ? L.T("Choix utilisé pour tous les fichiers. Clic droit › Ouvrir avec… sur un fichier le retient pour ce type de fichier (tableau ci-dessous).")
            : L.T("Pas encore choisi : Priritro posera la question une seule fois, à la première ouverture d'un fichier.")));
        // BuildForm is passed as the rebuild callback, so adding, changing or removing a rule
        // redraws the whole Editor page.
        behavior.Add(AssociationTable(open, BuildForm));
        behavior.Add(EditorCaption(L.T("Avec une autre application, le fichier est renvoyé sur le serveur à chaque enregistrement.")));

        // Appearance, opened by the live preview.
        var appearance = Group(L.T("Apparence"));
        // The preview is built from the same options object, so each rebuild after an appearance
        // change shows the new values.
        appearance.Add(BuildEditorPreview(options));

        // A theme change rebuilds the page, and the new preview is painted with the new theme.
        appearance.Add(Row(L.T("Thème"), Picker(
            "EditorThemeBox", options.Theme,
            choice =>
            {
                options.Theme = choice;
                Changed();
                BuildForm();
            },
            EditorOptions.Themes.Select(theme => (EditorThemes.Label(theme), theme)).ToArray())));
        appearance.Add(Row(L.T("Police"), FontPicker("EditorFontBox", options.FontName, name =>
        {
            options.FontName = name;
            Changed();
            BuildForm();
        })));
        // The first delegate gives the shown text, for example "13 pt". The second gives the
        // current value, and the third stores a new one. The value stays within
        // EditorOptions.MinFontSize and EditorOptions.MaxFontSize.
        appearance.Add(Stepper(() => options.FontSize + " pt",
            () => options.FontSize,
            value =>
            {
                options.FontSize = value;
                Changed();
                BuildForm();
            }, EditorOptions.MinFontSize, EditorOptions.MaxFontSize, "EditorFontSize"));
        // These appearance toggles rebuild the page so the preview follows them. The editing and
        // on-save toggles further down only call Changed, because nothing on the page shows their
        // values.
        appearance.Add(ToggleRow(L.T("Numéros de ligne"), options.LineNumbers,
            v => { options.LineNumbers = v; Changed(); BuildForm(); }, name: "EditorLineNumbers"));
        appearance.Add(ToggleRow(L.T("Surligner la ligne du curseur"), options.HighlightCurrentLine,
            v => { options.HighlightCurrentLine = v; Changed(); BuildForm(); }, name: "EditorCurrentLine"));
        appearance.Add(ToggleRow(L.T("Coloration syntaxique"), options.SyntaxHighlighting,
            v => { options.SyntaxHighlighting = v; Changed(); BuildForm(); }, name: "EditorSyntax"));

        // Editing behaviour.
        var editing = Group(L.T("Édition"));
        // Picker keys are invariant-culture strings of EditorOptions.TabWidths, and the same
        // culture parses them back. For example, 4 becomes "4" and then 4 again, whatever the
        // user's number format is.
        editing.Add(Row(L.T("Largeur d'une tabulation"), Picker(
            "TabWidthBox", options.TabWidth.ToString(System.Globalization.CultureInfo.InvariantCulture),
            choice =>
            {
                options.TabWidth = int.Parse(choice, System.Globalization.CultureInfo.InvariantCulture);
                Changed();
            },
            EditorOptions.TabWidths
                .Select(width => (L.F("%lld espaces", width), width.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                .ToArray())));
        editing.Add(ToggleRow(L.T("La touche Tab insère des espaces"), options.InsertSpaces,
            v => { options.InsertSpaces = v; Changed(); }, name: "EditorInsertSpaces"));
        editing.Add(ToggleRow(L.T("Indentation automatique à la ligne suivante"), options.AutoIndent,
            v => { options.AutoIndent = v; Changed(); }, name: "EditorAutoIndent"));
        editing.Add(ToggleRow(L.T("Retour à la ligne automatique"), options.WordWrap,
            v => { options.WordWrap = v; Changed(); }, name: "EditorWordWrap"));
        editing.Add(EditorCaption(L.T("Raccourcis : Ctrl+S enregistre, Ctrl+F cherche, Ctrl+H remplace, " +
                                      "Ctrl+G va à une ligne, Ctrl+/ commente, Ctrl+] et Ctrl+[ indentent, " +
                                      "Ctrl+= et Ctrl+− changent la taille.")));

        // These options act when a file is saved in the built-in editor.
        var onSave = Group(L.T("À l'enregistrement"));
        onSave.Add(ToggleRow(L.T("Supprimer les espaces en fin de ligne"), options.TrimTrailingWhitespaceOnSave,
            v => { options.TrimTrailingWhitespaceOnSave = v; Changed(); }, name: "EditorTrim"));
        onSave.Add(ToggleRow(L.T("Terminer le fichier par un retour à la ligne"), options.EnsureFinalNewlineOnSave,
            v => { options.EnsureFinalNewlineOnSave = v; Changed(); }, name: "EditorFinalNewline"));
        onSave.Add(EditorCaption(L.T("L'encodage et le type de fin de ligne (LF ou CRLF) du fichier sont conservés. ") +
                                 L.T("Si le fichier a changé sur le serveur depuis son ouverture, Priritro demande " +
                                     "avant d'écraser.")));
    }

    /// <summary>A wrapping secondary caption at the caption size.</summary>
    TextBlock EditorCaption(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("Secondary"),
        FontSize = Typo.Caption,
        Margin = new Thickness(0, 1, 0, 1),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A wrapping secondary caption at the callout size.</summary>
    TextBlock Caption(string text) => new()
    {
        Text = text, Style = (Style)FindResource("Secondary"),
        FontSize = Typo.Callout,
        Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The per-extension associations editor: a header with an "Ajouter" button,
    /// then one row per rule with its picker and a remove button.
    /// </summary>
    StackPanel AssociationTable(FileOpenPolicy open, Action rebuild)
    {
        // The panel and its buttons carry names, and rows get names built from their keys, so each
        // element can be found by name.
        var panel = new StackPanel { Name = "AssociationTable" };
        var header = new DockPanel { Margin = new Thickness(0, -3, 0, 2) };
        var add = new Button();
        add.Style = (Style)FindResource("Session.IconButton");
        add.Name = "AddAssociationButton";
        add.Padding = new Thickness(4, 2, 1.5, 2);
        var plus = new SfSymbol
        {
            Symbol = "plus", Width = 11, Height = 11,
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // The glyph takes its fill by resource reference, so it follows theme changes without a
        // rebuild.
        plus.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SecondaryTextBrush");
        add.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(4, 2, 0, 2),
            Children =
            {
                plus,
                new TextBlock { Text = L.T("Ajouter"), Foreground = AppTheme.Brush("SecondaryTextBrush") },
            },
        };
        AutomationProperties.SetName(add, L.T("Ajouter"));
        // Adds a rule for a typed extension (leading dot and case ignored), starting
        // from the default choice, or the built-in editor when that is not usable.
        add.Click += async (_, _) =>
        {
            var raw = await EditorSheets.PromptAsync(this,
                L.T("Nouvelle association"),
                L.T("Extension du type de fichier (ex. conf, log, yml) :"));
            if (raw is null) return;
            // Dots and spaces are trimmed from both ends, then the text is lower-cased. For
            // example, " .YML " becomes "yml" and the key "ext:yml".
            var kind = raw.Trim('.', ' ').ToLowerInvariant();
            // Empty input, input longer than 32 characters, or input holding a control character,
            // '/', ':' or '\' is dropped without any message.
            if (kind.Length == 0 || kind.Length > 32
                || kind.Any(c => char.IsControl(c) || c is '/' or ':' or '\\')) return;
            var key = "ext:" + kind;
            // Never overwrites an existing rule.
            if (!open.Rules.ContainsKey(key))
            {
                // A new rule starts as a clone of the default choice when FileOpenRules.IsUsable
                // accepts it, otherwise as the built-in editor.
                open.Rules[key] = FileOpenRules.IsUsable(open.DefaultChoice)
                    ? open.DefaultChoice.Clone()
                    : FileOpenRules.BuiltIn;
            }
            // Changed and rebuild run even when the key was already present and nothing was added.
            Changed();
            rebuild();
        };
        DockPanel.SetDock(add, Dock.Right);
        header.Children.Add(add);
        header.Children.Add(new TextBlock
        {
            Text = L.T("Associations de fichiers"), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(header);
        // With no rules, only the header with the add button and a hint are shown, without column
        // titles.
        if (open.Rules.Count == 0)
        {
            panel.Children.Add(EditorCaption(L.T("Aucune pour l'instant : elles apparaissent ici quand " +
                                                 "vous choisissez « Ouvrir avec… » sur un fichier.")));
            return panel;
        }
        var tableHeader = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        tableHeader.Children.Add(new TextBlock
        {
            Text = L.T("Type de fichier"), Width = 120, FontSize = Typo.Subheadline,
            Foreground = AppTheme.Brush("SecondaryTextBrush"),
        });
        tableHeader.Children.Add(new TextBlock
        {
            Text = L.T("Ouvrir avec"), FontSize = Typo.Subheadline,
            Foreground = AppTheme.Brush("SecondaryTextBrush"),
        });
        panel.Children.Add(tableHeader);
        // Rows are sorted by their display key with ordinal comparison, so their order is the same
        // on every rebuild whatever order the dictionary keeps.
        foreach (var (key, value) in open.Rules
                     .OrderBy(r => FileOpenRules.DisplayKey(r.Key), StringComparer.Ordinal)
                     .ToList())
        {
            var inset = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var remove = new Button();
            remove.Style = (Style)FindResource("Session.IconButton");
            remove.Width = 22; remove.Height = 22;
            remove.ToolTip = L.T("Supprimer l'association : Priritro redemandera à la prochaine ouverture");
            var trash = new SfSymbol { Symbol = "trash", Width = 11, Height = 12, Stretch = Stretch.Fill };
            trash.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Sys.RedBrush");
            remove.Content = trash;
            AutomationProperties.SetName(remove, L.T("Supprimer l'association : Priritro redemandera à la prochaine ouverture"));
            remove.Click += (_, _) =>
            {
                // The handler removes the rule through the key captured for this row, then
                // redraws.
                open.Rules.Remove(key);
                Changed();
                rebuild();
            };
            DockPanel.SetDock(remove, Dock.Right);
            inset.Children.Add(remove);
            inset.Children.Add(new TextBlock
            {
                Text = FileOpenRules.DisplayKey(key),
                FontFamily = (FontFamily)FindResource("MonoFont"), Width = 120,
                VerticalAlignment = VerticalAlignment.Center,
            });
                var usable = FileOpenRules.IsUsable(value);
                var label = FileOpenRules.Label(value);
                // The picker opens on the rule's own kind. An "app" entry is added only when the
                // rule names an application.
                var selected = value.Kind == "app" ? "app" : value.Kind;
                var items = new List<(string Label, string Key)>
                {
                    (L.T("Éditeur d'Priritro"), "builtIn"),
                    (L.T("Application par défaut du système"), "system"),
                };
                // An application that is not usable keeps its entry, marked "(introuvable)"
                // through the %@ placeholder, and the row is drawn in red below.
                if (value.Kind == "app")
                    items.Add((usable
                        ? label
                        : L.F("%@ (introuvable)", label), "app"));
                // "other" always opens the program chooser, including for a rule that is already
                // an application.
                items.Add((L.T("Autre programme…"), "other"));
                // The picker's name comes from the key with ':' and '.' replaced by '_'. For
                // example, "ext:yml" gives "Association_ext_yml".
                var row = Picker($"Association_{key.Replace(':', '_').Replace('.', '_')}", selected, choice =>
                {
                    // Picking the existing "app" entry matches no case, so the rule stays as it
                    // is. Cancelling the chooser under "other" also leaves it as it is, and the
                    // rebuild puts the picker back on the stored kind.
                    switch (choice)
                    {
                        case "builtIn":
                            open.Rules[key] = FileOpenRules.BuiltIn;
                            break;
                        case "system":
                            open.Rules[key] = FileOpenRules.SystemDefault;
                            break;
                        case "other":
                            var path = EditorSheets.ChooseProgram(this);
                            if (path is not null) open.Rules[key] = FileOpenRules.App(path);
                            break;
                    }
                    Changed();
                    rebuild();
                }, items.ToArray());
                // An application that can no longer be found is shown in red.
                if (!usable)
                    row.Foreground = AppTheme.Brush("Sys.RedBrush");
                row.HorizontalAlignment = HorizontalAlignment.Left;
                inset.Children.Add(row);
            panel.Children.Add(inset);
        }
        return panel;
    }

    /// <summary>
    /// A live preview of the editor settings on a short nginx configuration sample,
    /// repainted when the theme changes.
    /// </summary>
    Border BuildEditorPreview(EditorOptions options)
    {
        // The sample goes through L.T, so a translation can change its length. The kinds array
        // below is sized from the text actually shown.
        var sample = L.T("# Exemple de configuration\nserver {\n    listen 443 ssl;\n    server_name exemple.fr;\n    location / { proxy_pass http://127.0.0.1:8080; }\n}");
        var text = new TextBlock
        {
            FontFamily = MonospaceFonts.Family(MonospaceFonts.Resolve(options.FontName)),
            FontSize = options.FontSize,
            TextWrapping = TextWrapping.NoWrap,
            Name = "EditorPreviewText",
        };
        var stroke = new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12.5, 5, 8, 8),
            BorderThickness = new Thickness(1),
        };
        var border = new Border
        {
            Child = stroke, Height = 138,
            CornerRadius = new CornerRadius(6), ClipToBounds = true,
            Margin = new Thickness(0, -0.5, 0, 1),
        };
        // Token kind per character of the sample, when syntax colouring is on.
        var kinds = new TokenKind?[sample.Length];
        // Tokens fill the kinds array only when syntax colouring is on. Otherwise every entry
        // stays null. Each token marks the positions Start up to Start + Length - 1.
        if (options.SyntaxHighlighting)
        {
            foreach (var token in SyntaxHighlighter.Tokens(sample, EditorSyntax.Language("nginx")))
                for (var i = token.Start; i < token.Start + token.Length; i++)
                    kinds[i] = token.Kind;
        }
        // The preview gets the text block, the sample, its per-character kinds and both borders,
        // and Refresh paints them for the current theme.
        var preview = new EditorPreview(options, text, sample, kinds, border, stroke);
        preview.Refresh();
        // A theme change repaints the preview.
        AppTheme.Follow(border, preview.Refresh);
        return border;
    }

    // --- Shortcut recorder ---------------------------------------------

    /// <summary>
    /// The action currently being re-assigned, or null when none is recording.
    /// </summary>
    public Priritro.Core.Settings.ShortcutAction? RecordingShortcut => _recording;

    /// <summary>
    /// The message shown on the shortcut page about the last change, or null.
    /// </summary>
    public string? ShortcutMessage => _shortcutMessage;

    /// <summary>
    /// The shortcuts page: one group per section of assignable actions, the
    /// editor's fixed keys, then the last message, help and the reset button.
    /// </summary>
    void BuildShortcuts()
    {
        // BuildShortcuts runs on each rebuild of the page. The flag attaches the key and
        // deactivation handlers only once per window, so a keystroke is handled once.
        if (!_shortcutKeysHooked)
        {
            // The recorder listens to the dialog's own keyboard input.
            _shortcutKeysHooked = true;
            PreviewKeyDown += OnShortcutKey;
            // Switching to another window ends any recording in progress.
            Deactivated += (_, _) => StopRecording();
        }

        NewFormPage();
        var shortcuts = _settings.Shortcuts;
        // Each card shows the actions of one section, in the order ShortcutAction.All gives them.
        foreach (var section in ShortcutAction.Sections)
        {
            var card = Group(Priritro.Core.Localization.L.T(section));
            foreach (var action in ShortcutAction.All.Where(a => a.Section == section))
                card.Add(ShortcutRow(shortcuts, action));
        }

        // The editor's own keystrokes, which cannot be reassigned.
        var shift = Priritro.Core.Localization.L.T("Maj");

        var editor = Group(Priritro.Core.Localization.L.T("Dans l'éditeur (fixes)"));
        // These rows are text only. The Shift name comes from L.T, so the combos use the localized
        // key name.
        foreach (var (combo, caption) in new (string Combo, string Label)[]
        {
            ("Ctrl+Z  Ctrl+Y", Priritro.Core.Localization.L.T("Annuler, rétablir")),
            ("Ctrl+/", Priritro.Core.Localization.L.T("Commenter ou décommenter les lignes")),
            ("Ctrl+]  Ctrl+[", Priritro.Core.Localization.L.T("Indenter, désindenter")),
            ("Ctrl+G", Priritro.Core.Localization.L.T("Aller à la ligne…")),
            ("F3  " + shift + "+F3", Priritro.Core.Localization.L.T("Occurrence suivante, précédente")),
            ("Ctrl+F3", Priritro.Core.Localization.L.T("Chercher la sélection")),
            ("Alt+↑  Alt+↓", Priritro.Core.Localization.L.T("Déplacer la ligne")),
            (shift + "+Alt+↑  " + shift + "+Alt+↓", Priritro.Core.Localization.L.T("Dupliquer la ligne")),
            ("Ctrl+" + shift + "+K", Priritro.Core.Localization.L.T("Supprimer la ligne")),
            ("Ctrl+" + Priritro.Core.Localization.L.T("Entrée"), Priritro.Core.Localization.L.T("Insérer une ligne dessous")),
        })
        {
            var span = new DockPanel();
            span.Children.Add(new TextBlock
            {
                Text = combo, FontFamily = (FontFamily)FindResource("MonoFont"),
                FontSize = Typo.MonoCallout, Width = 190, VerticalAlignment = VerticalAlignment.Center,
            });
            span.Children.Add(new TextBlock
            {
                Text = caption, Foreground = AppTheme.Brush("SecondaryTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            editor.Add(span);
        }

        // The page's footer: the message of the last change, help and the reset.
        var footer = Group(null);
        // The orange banner appears only while a message from the last change is set.
        if (_shortcutMessage is { } message)
        {
            var banner = new DockPanel { Name = "ShortcutMessage" };
            var warning = new SfSymbol
            {
                Symbol = "exclamationmark.triangle.fill", Width = 13, Height = 12,
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            warning.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Sys.OrangeBrush");
            DockPanel.SetDock(warning, Dock.Left);
            banner.Children.Add(warning);
            banner.Children.Add(new TextBlock
            {
                Text = message, FontSize = Typo.Callout,
                Foreground = AppTheme.Brush("Sys.OrangeBrush"),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            });
            footer.Add(banner);
        }

        var help = new StackPanel();
        help.Children.Add(EditorCaption(Priritro.Core.Localization.L.T("Cliquez sur un raccourci, puis tapez la nouvelle combinaison (avec Ctrl et Maj). Échap annule.")));
        help.Children.Add(EditorCaption(Priritro.Core.Localization.L.T("Dans le terminal, Ctrl+lettre et Alt+lettre restent au shell : " +
                                        "les raccourcis de l'app utilisent Ctrl et Maj ensemble, comme dans Windows Terminal.")));
        footer.Add(help);

        var reset = new Button { Content = Priritro.Core.Localization.L.T("Tout réinitialiser"), Style = (Style)FindResource("SettingsButton"), Name = "ResetShortcutsButton", HorizontalAlignment = HorizontalAlignment.Left };
        reset.Foreground = AppTheme.Brush("DangerBrush");
        // The reset is greyed out while every shortcut already has its default.
        reset.IsEnabled = !shortcuts.IsDefault;
        reset.Click += (_, _) =>
        {
            // The message and the recording state are cleared before ShortcutsChanged, so the
            // rebuilt page shows no banner and no row still waiting for a key.
            _settings.Shortcuts.ResetAll();
            _shortcutMessage = null;
            _recording = null;
            ShortcutsChanged();
        };
        footer.Add(reset);
    }
}
