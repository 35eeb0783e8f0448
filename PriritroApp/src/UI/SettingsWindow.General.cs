/*
 * Builds the General settings page and the form helpers that settings pages share. NewFormPage
 * puts a fresh scrollable stack into the window body and stores it in _page. Group appends a
 * titled, rounded card to that stack and returns a Card over the card's rows panel. Row,
 * ToggleRow, Picker, Stepper and FontPicker build the rows that go into those cards. Each control
 * writes through a setter delegate and then calls Changed; most General-page toggles also call
 * SettingsStore.Save themselves. The appearance and sidebar pickers forward to a
 * GeneralPageActions object that is built only after every row it reads exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using Priritro.App.Services;
using Priritro.App.UI.Sheets;
using Priritro.Core.Settings;
using Priritro.Core.Vault;

namespace Priritro.App.UI;

/// <summary>Préférences dans le langage des feuilles Priritro.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Groups are built top to bottom in display order, because each Group call appends to _page at
    /// once.
    /// </summary>
    void BuildGeneral()
    {
        // This must run first: Group and Footer dereference _page, and each later row lands in
        // whatever stack _page holds at that moment.
        NewFormPage();
        // Created at the end of the page, once the rows it reads exist; the pickers call it only
        // when the user changes them.
        GeneralPageActions? actions = null;

        var appearance = Group(Priritro.Core.Localization.L.T("Apparence"));
        // Picker assigns SelectedItem before it subscribes to SelectionChanged. So building the
        // picker never invokes this lambda while actions is still null; only a later user choice
        // does.
        appearance.Add(Row(
            Priritro.Core.Localization.L.T("Mode"),
            Picker("AppearanceBox", _settings.Appearance,
                v => actions!.ChangeAppearance(v),
                (Priritro.Core.Localization.L.T("Suivre le système"), "system"),
                (Priritro.Core.Localization.L.T("Clair"), "light"),
                (Priritro.Core.Localization.L.T("Sombre"), "dark"))));
        appearance.Add(Row(
            Priritro.Core.Localization.L.T("Fond de la barre latérale"),
            Picker("SidebarBackgroundBox", _settings.SidebarBackground,
                v => actions!.ChangeSidebarBackground(v),
                (Priritro.Core.Localization.L.T("Graphite"), "graphite"), (Priritro.Core.Localization.L.T("Eucalyptus"), "eucalyptus"), (Priritro.Core.Localization.L.T("Nuit"), "night"))));

        var startup = Group(Priritro.Core.Localization.L.T("Au lancement"));
        // The two help texts are joined with a space into a single tooltip. The setter writes the
        // flag and saves the settings immediately.
        startup.Add(ToggleRow(Priritro.Core.Localization.L.T("Proposer les mises à jour au lancement"), _settings.AutoCheckUpdates,
            v => { _settings.AutoCheckUpdates = v; SettingsStore.Save(_settings); },
            Priritro.Core.Localization.L.T("À chaque lancement, Priritro lit la liste des versions sur son site (une requête, sans information sur votre PC), même si ce réglage est décoché : c'est ce qui permet de signaler une version devenue trop ancienne. Ce réglage décide seulement si une nouvelle version vous est proposée. Rien n'est installé sans votre accord.") +
            " " + Priritro.Core.Localization.L.T("Au tout premier lancement, Priritro signale à son auteur qu'un PC de plus l'utilise : le numéro de version, rien d'autre."), name: "UpdatesSwitch"));
        // NewsService is told of the new value in the same click, right after the save, instead of
        // on the next launch.
        startup.Add(ToggleRow(Priritro.Core.Localization.L.T("Recevoir les nouvelles d'Priritro"), _settings.ReceiveNews,
            v => { _settings.ReceiveNews = v; SettingsStore.Save(_settings); NewsService.Shared.SetEnabled(v); },
            Priritro.Core.Localization.L.T("Une requête vers le site d'Priritro, sans information sur votre PC, pour afficher ses nouvelles en bas à gauche de la fenêtre. Décoché, aucune requête n'est faite."),
            name: "NewsSwitch"));
        startup.Add(ToggleRow(Priritro.Core.Localization.L.T("Rouvrir les onglets de la dernière fois"), _settings.RestoreTabs,
            v => { _settings.RestoreTabs = v; SettingsStore.Save(_settings); },
            Priritro.Core.Localization.L.T("Les sessions SSH se reconnectent toutes ensemble (l'agent peut demander une approbation par session). Les pages web, le FTP et le S3 sont rouverts ; les outils, l'éditeur et le VNC ne le sont pas."),
            name: "RestoreTabsSwitch"));

        var terminalGeneral = Group(Priritro.Core.Localization.L.T("Terminal"));
        // The setter writes and saves only the flag.
        terminalGeneral.Add(ToggleRow(Priritro.Core.Localization.L.T("Colorer les mots-clés dans le terminal"), _settings.HighlightKeywords,
            v => { _settings.HighlightKeywords = v; SettingsStore.Save(_settings); },
            Priritro.Core.Localization.L.T("Erreurs en rouge, alertes en jaune, réussites en vert, adresses IP en cyan. Sans effet sur les programmes qui colorent déjà leur sortie ni sur vim, htop, less…"), name: "KeywordsSwitch"));

        var connections = Group(Priritro.Core.Localization.L.T("Connexions"));
        var user = FormField("DefaultUserBox", _settings.DefaultUsername);
        user.TextChanged += (_, _) =>
        {
            // Both the SSH and the cloud default user name get the same trimmed text, so an edit
            // here keeps them equal. TextChanged fires on every keystroke, and this path calls
            // SaveSoon rather than SettingsStore.Save.
            _settings.DefaultUsername = user.Text.Trim();
            _settings.DefaultCloudUsername = user.Text.Trim();
            SaveSoon();
        };
        connections.Add(Row(Priritro.Core.Localization.L.T("Utilisateur par défaut"), WithPlaceholder(user, Priritro.Core.Localization.L.T("aucun"))));
        // Le nombre d'essais ne compte que si la reconnexion est activée.
        UIElement? attempts = null;
        // attempts is still null when this toggle is created. The lambda reads it at click time,
        // after the stepper row below has been assigned, and the null check covers any earlier
        // call.
        connections.Add(ToggleRow(Priritro.Core.Localization.L.T("Se reconnecter si la connexion tombe"), _settings.AutoReconnect,
            v => { _settings.AutoReconnect = v; SettingsStore.Save(_settings);
                   if (attempts is not null) attempts.Visibility = v ? Visibility.Visible : Visibility.Collapsed; },
            Priritro.Core.Localization.L.T("Seulement quand la connexion tombe (pas après « exit » ou Ctrl+D) : attente de 3, 5, 10 puis 15 s entre les essais, une touche annule."), name: "ReconnectSwitch"));
        // Stepper works in doubles and clamps each step to the range from 1 to
        // MaxReconnectAttempts. Steps are ±1 from a whole number, so the cast to int loses
        // nothing.
        attempts = connections.Add(Stepper(
            () => Priritro.Core.Localization.L.Pick($"{_settings.AutoReconnectAttempts} tentatives", $"{_settings.AutoReconnectAttempts} attempts"),
            () => _settings.AutoReconnectAttempts,
            v => _settings.AutoReconnectAttempts = (int)v, 1, AppSettings.MaxReconnectAttempts, "Attempts"));
        // The starting visibility mirrors the saved toggle, so the count is hidden while
        // reconnection is off.
        attempts.Visibility = _settings.AutoReconnect
            ? Visibility.Visible : Visibility.Collapsed;
        connections.Add(ToggleRow(Priritro.Core.Localization.L.T("Lancer le serveur X11 pour les sessions X11"), _settings.LaunchXServerForX11,
            v => { _settings.LaunchXServerForX11 = v; SettingsStore.Save(_settings); },
            name: "X11LaunchSwitch"));
        connections.Add(X11ServerStatusRow());

        var sessions = Group(Priritro.Core.Localization.L.T("Sessions"));
        sessions.Add(ToggleRow(Priritro.Core.Localization.L.T("Ouvrir le navigateur SFTP avec chaque session SSH"), _settings.AutoOpenSftp,
            v => { _settings.AutoOpenSftp = v; SettingsStore.Save(_settings); },
            name: "SftpSwitch"));
        // Valeur de départ du menu « … » de l'onglet : chaque onglet peut
        // changer de mode, et le choix est mémorisé dans la session.
        sessions.Add(ToggleRow(Priritro.Core.Localization.L.T("Suivre le dossier courant du shell"), _settings.FollowShellDirectory,
            v => { _settings.FollowShellDirectory = v; SettingsStore.Save(_settings); },
            Priritro.Core.Localization.L.T("Valeur de départ du choix « Suivre le dossier du terminal » du menu « … » du panneau Fichiers, que vous pouvez changer pour chaque onglet. Le dossier est lu par SFTP (serveurs Linux), sans rien écrire dans le terminal ni sur le serveur."),
            name: "FollowSwitch"));
        sessions.Add(ToggleRow(Priritro.Core.Localization.L.T("Afficher le monitoring avec chaque session SSH"), _settings.MonitoringByDefault,
            v => { _settings.MonitoringByDefault = v; SettingsStore.Save(_settings); },
            Priritro.Core.Localization.L.T("CPU, mémoire, disque et réseau sous le terminal (serveurs Linux et macOS). Le bouton Monitoring du ruban l'affiche ou le masque pour un onglet."),
            name: "MonitoringSwitch"));
        sessions.Add(ToggleRow(Priritro.Core.Localization.L.T("Demander avant de fermer un onglet actif"), _settings.ConfirmOnCloseTab,
            v => { _settings.ConfirmOnCloseTab = v; SettingsStore.Save(_settings); },
            name: "ConfirmCloseSwitch"));

        // — Coffre : verrouillage automatique après une inactivité, et
        //   changement du mot de passe maître / création d'une clé de
        //   secours (chacune remplace l'ancienne).
        var vault = Group(Priritro.Core.Localization.L.T("Coffre"));
        // Worked example: a stored value of 45 is not in this list, so it is appended and sorted,
        // giving 1, 5, 10, 15, 30, 45, 60, 120, 240. The current setting therefore stays
        // selectable.
        int[] idleChoices = [1, 5, 10, 15, 30, 60, 120, 240];
        if (!idleChoices.Contains(_settings.VaultIdleLockMinutes))
            idleChoices = [.. idleChoices.Append(_settings.VaultIdleLockMinutes).Order()];
        var inv = CultureInfo.InvariantCulture;
        var lockChoices = new List<(string, string)>();
        // Minute values are written with the invariant culture, so they are plain digit strings
        // that the handler's int.TryParse reads back.
        lockChoices.AddRange(idleChoices.Select(m => (Priritro.Core.Localization.L.Pick($"après {m} min", $"after {m} min"), m.ToString(inv))));
        // These keyword values do not parse as integers, so the handler stores them through
        // VaultLockModeValue instead of as minutes.
        lockChoices.Add(((Priritro.Core.Localization.L.T("Jamais")), "jamais"));
        lockChoices.Add(((Priritro.Core.Localization.L.T("Au redémarrage de l'app")), "app"));
        lockChoices.Add(((Priritro.Core.Localization.L.T("Au redémarrage de l'ordinateur")), "ordinateur"));
        lockChoices.Add(((Priritro.Core.Localization.L.T("Au redémarrage de l'app ou de l'ordinateur")), "app-ou-ordinateur"));

        // The initial value is the minute count when the mode is IdleMinutes, and the stored
        // keyword otherwise. If neither matches an item, Picker only shows the first entry and
        // writes nothing.
        var idleBox = Picker("IdleBox",
            _settings.VaultLockMode == VaultLockMode.IdleMinutes
                ? _settings.VaultIdleLockMinutes.ToString(inv) : _settings.VaultLockModeValue,
            v =>
            {
                // A minute count is the inactivity mode with those minutes; a keyword is the mode.
                if (int.TryParse(v, NumberStyles.None, inv, out int minutes))
                {
                    // NumberStyles.None rejects signs and spaces, so only bare digits such as "30"
                    // count as minutes. For "30" the mode becomes IdleMinutes and the minutes
                    // become 30. Any other string is treated as a keyword.
                    _settings.VaultLockMode = VaultLockMode.IdleMinutes;
                    _settings.VaultIdleLockMinutes = minutes;
                }
                else _settings.VaultLockModeValue = v;
            },
            [.. lockChoices]);
        // The same help text appears on the picker itself and on the info icon beside its label.
        idleBox.ToolTip = VaultLockHelp;
        vault.Add(Row(LabelWithInfo(Priritro.Core.Localization.L.T("Verrouiller le coffre"), VaultLockHelp, "VaultLockInfo"), idleBox));

        // Both buttons go through ChangeVault and differ only in the dialog purpose they pass.
        var vaultButtons = new StackPanel { Orientation = Orientation.Horizontal };
        var changePassword = PushButton(Priritro.Core.Localization.L.T("Changer le mot de passe maître…"), "ChangePasswordButton");
        changePassword.Click += (_, _) => ChangeVault(VaultWindow.Purpose.UnlockAndChangePassword);
        var newRecovery = PushButton(Priritro.Core.Localization.L.T("Nouvelle clé de secours…"), "NewRecoveryKeyButton");
        newRecovery.Margin = new Thickness(8, 0, 0, 0);
        newRecovery.Click += (_, _) => ChangeVault(VaultWindow.Purpose.NewRecoveryKey);
        vaultButtons.Children.Add(changePassword);
        vaultButtons.Children.Add(newRecovery);
        var vaultStack = new StackPanel();
        vaultStack.Children.Add(vaultButtons);
        // This is a field so that ChangeVault can fill it and reveal it after a dialog reports a
        // change. It starts collapsed.
        _vaultInfo = new TextBlock
        {
            Foreground = AppTheme.Brush("AccentBrush"), FontSize = Typo.Callout,
            Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed
        };
        vaultStack.Children.Add(_vaultInfo);
        vault.Add(vaultStack);

        // Aide
        var help = Group(Priritro.Core.Localization.L.T("Aide"));
        var helpButtons = new WrapPanel();
        // A local function that captures helpButtons. The 8-unit right and bottom margins keep
        // buttons apart when the WrapPanel moves them to a new line.
        void AddHelpButton(string label, string name, Action open)
        {
            var button = PushButton(label, name);
            button.Margin = new Thickness(0, 0, 8, 8);
            button.Click += (_, _) => open();
            helpButtons.Children.Add(button);
        }
        AddHelpButton(Priritro.Core.Localization.L.T("Raccourcis clavier"), "HelpShortcutsButton", () => new ShortcutsWindow().ShowDialog());
        // The Owner cast succeeds only when this window is owned by a MainWindow; otherwise the
        // click does nothing.
        AddHelpButton(Priritro.Core.Localization.L.T("Bienvenue dans Priritro…"), "HelpWelcomeButton", () => (Owner as MainWindow)?.ShowWelcome());
        AddHelpButton(Priritro.Core.Localization.L.T("À propos d'Priritro"), "HelpAboutButton", () => new AboutWindow().ShowDialog());
        AddHelpButton(Priritro.Core.Localization.L.T("Rechercher les mises à jour…"), "HelpUpdatesButton", () => new UpdateWindow().ShowDialog());
        AddHelpButton("Priritro+", "HelpPlusButton", () => new WalletWindow(_vault, _settings).ShowDialog());
        help.Add(helpButtons);
        // Built last, once user, the stepper row and helpButtons all exist. attempts holds what
        // connections.Add returned for the stepper row and is cast back to FrameworkElement.
        actions = new GeneralPageActions(this, user, (FrameworkElement)attempts, inv, helpButtons);
    }


    // Coffre : changer le mot de passe maître ou la clé de secours. On vide
    // d'abord le minuteur de sauvegarde pour ne pas l'écraser avec une
    // valeur périmée.
    void ChangeVault(VaultWindow.Purpose purpose)
    {
        if (_saveTimer.IsEnabled) Flush();
        // ShowDialog blocks until the vault window closes, so w.Changed is read only after the
        // user has finished.
        var w = new VaultWindow(_vault, purpose, this);
        w.ShowDialog();
        // _vaultInfo is set only by BuildGeneral, so the confirmation appears only while the
        // General page is the one that was built.
        if (w.Changed && _vaultInfo is not null)
        {
            _vaultInfo.Text = purpose == VaultWindow.Purpose.NewRecoveryKey
                ? Priritro.Core.Localization.L.T("Nouvelle clé de secours créée ; l'ancienne ne marche plus.")
                : Priritro.Core.Localization.L.T("Mot de passe maître changé.");
            _vaultInfo.Visibility = Visibility.Visible;
        }
    }


    // Une page = un formulaire scrollable de sections arrondies.
    void NewFormPage()
    {
        // Each call creates a new stack and replaces Body.Content, so the controls of the previous
        // page are dropped. Horizontal scrolling is disabled so rows size to the window width.
        // Focusable is false so the viewer itself takes no tab stop.
        _page = new StackPanel { Margin = new Thickness(20, 21, 20, 20) };
        Body.Content = new ScrollViewer
        {
            Style = (Style)FindResource("Sheet.ScrollViewer"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _page,
            Focusable = false,
        };
    }

    // En-tête de section, puce optionnelle à sa droite.
    Card Group(string? title, FrameworkElement? headerExtra = null)
    {
        // A group with no title adds no header text and goes straight to the card.
        if (title is not null)
        {
            // Computed before anything is added, so only a header that is the very first element
            // of the page gets a zero top margin.
            bool first = _page!.Children.Count == 0;
            var header = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Bold,
                Foreground = AppTheme.Brush("Mac.SheetLabel"),
                LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                // gap(11) + courbe du panneau (~20) avant chaque titre,
                // hors première section : visuellement entre les deux.
                Margin = new Thickness(RowPadding, first ? 0 : HeaderGap, RowPadding, 9)
            };
            if (headerExtra is null) _page.Children.Add(header);
            else
            {
                var hdr = new StackPanel { Orientation = Orientation.Horizontal };
                hdr.Children.Add(header);
                // With an extra element beside it, the header keeps a 6-unit right margin. The
                // extra gets the same top gap, so both sit on one baseline row.
                header.Margin = new Thickness(RowPadding, first ? 0 : HeaderGap, 6, 9);
                headerExtra.Margin = new Thickness(0, first ? 0 : HeaderGap, 0, 9);
                headerExtra.VerticalAlignment = VerticalAlignment.Center;
                hdr.Children.Add(headerExtra);
                _page.Children.Add(hdr);
            }
        }
        var rows = new StackPanel();
        // A titleless card that follows other content takes HeaderGap itself, because no header
        // above it supplies the spacing.
        var surface = new Grid
        {
            Margin = new Thickness(0, title is null && _page!.Children.Count > 0 ? HeaderGap : 0, 0, 0)
        };
        // The Border and the rows share one Grid cell. The Border is added first, so it draws
        // behind the rows as the card background.
        surface.Children.Add(new Border
        {
            Background = AppTheme.Brush("Settings.Group"),
            BorderBrush = AppTheme.Brush("Settings.GroupBorder"), BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(6), UseLayoutRounding = false,
        });
        surface.Children.Add(rows);
        _page!.Children.Add(surface);
        // Callers add rows to the returned Card, which wraps the inner rows panel rather than the
        // surface grid.
        return new Card(rows);
    }

    void Footer(string text)
    {
        // Footer text is appended straight to the page, outside any card, aligned right under the
        // last group.
        _page!.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = AppTheme.Brush("Mac.SheetLabel"), TextAlignment = TextAlignment.Right,
            LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Margin = new Thickness(RowPadding, RowPadding, RowPadding, 0)
        });
    }

    /// <summary>
    /// The 16-unit right margin keeps a gap between a label and the control docked next to it.
    /// </summary>
    static TextBlock Label(string text) => new()
    {
        Text = text, Foreground = AppTheme.Brush("Mac.SheetLabel"), VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 16, 0)
    };

    // Intitulé + icône d'info-bulle
    static StackPanel LabelWithInfo(string label, string help, string? name)
    {
        var t = Label(label);
        // The margin is cleared because the info icon after it supplies the 16-unit gap to the
        // control.
        t.Margin = new Thickness(0);

        var info = new SfSymbol
        {
            Symbol = "info.circle", Width = 12, Height = 12,
            Margin = new Thickness(6, 1, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = help,
        };
        // A resource reference rather than a fixed brush, so the icon fill follows a later theme
        // change.
        info.SetResourceReference(Shape.FillProperty, "Mac.SheetSecondary");
        ToolTipService.SetInitialShowDelay(info, 150);
        if (name is not null)
            info.Name = name;
        // The help text is also exposed through UI Automation, not only through the tooltip.
        AutomationProperties.SetHelpText(info, help);

        // A transparent background makes the whole panel hit-testable, including the gaps between
        // the text and the icon.
        var lab = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent
        };
        lab.Children.Add(t);
        lab.Children.Add(info);
        return lab;
    }

    /// <summary>
    /// Wrapping with a 420-unit MaxWidth keeps long values from widening the row; the text is
    /// aligned right against the edge.
    /// </summary>
    TextBlock Value(string text, bool small = false) => new()
    {
        Text = text, Foreground = AppTheme.Brush("Mac.SheetSecondary"),
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = small ? 11 : 13, TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Right, MaxWidth = 420
    };

    static DockPanel Row(string label, FrameworkElement control)
        => Row(Label(label), control);

    // Texte d'aide du verrouillage du coffre (commun à l'info-bulle du
    // réglage et à la liste déroulante elle-même).
    static string VaultLockHelp => Priritro.Core.Localization.L.T("Au redémarrage de l'ordinateur (par défaut) : le mot de passe est demandé une fois après chaque démarrage de Windows ; d'ici là, le coffre reste ouvert, même quand Windows se verrouille ou se met en veille, et Priritro le rouvre seul à chaque lancement (sa clé est gardée, chiffrée par Windows pour votre compte). Au redémarrage de l'app : le mot de passe est demandé à chaque lancement (l'arrêt de l'ordinateur ferme aussi l'app). Jamais : la clé est gardée même après un redémarrage. Après une inactivité : comme avant, le coffre se verrouille aussi quand Windows se verrouille ou se met en veille. « Verrouiller » dans le menu marche toujours et fait redemander le mot de passe au prochain lancement.");

    // Libellé à gauche, contrôle à droite.
    static DockPanel Row(FrameworkElement left, FrameworkElement right)
    {
        // With LastChildFill, the child added last takes the remaining width. The branch below
        // decides which side that is.
        var row = new DockPanel { LastChildFill = true, Background = Brushes.Transparent };
        right.VerticalAlignment = VerticalAlignment.Center;
        // Un champ texte (« Hôte FTP », « Port » d'un outil…) prend toute la
        // largeur après le libellé ; une puce ou un réglage reste collé à
        // droite. Le FrameworkElement.Tag signale un champ.
        if (right.Tag is FieldTag)
        {
            // Field case: the label is docked left and the field, added last, stretches across the
            // rest of the row.
            DockPanel.SetDock(left, Dock.Left);
            row.Children.Add(left);
            row.Children.Add(right);
        }
        else
        {
            // Other controls: the control is docked right and added first, and the label, added
            // last, fills the rest, so the control stays against the right edge.
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            row.Children.Add(left);
        }
        return row;
    }

    Button PushButton(string text, string? name = null)
    {
        var b = new Button { Content = text, Style = (Style)FindResource("SettingsButton") };
        if (name is not null) b.Name = name;
        return b;
    }

    // Champ texte de formulaire.
    TextBox FormField(string name, string text)
    {
        return new TextBox
        {
            Style = (Style)FindResource("Sheet.FormTextBox"),
            Text = text, Name = name, HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    // Réglage sans effet : ses contrôles sont désactivés et grisés.
    T Unavailable<T>(T element, string? help) where T : FrameworkElement
    {
        // A disabled element gets a tooltip made of the help text, a blank line, then
        // NotAvailable. ShowOnDisabled makes that tooltip appear despite IsEnabled being false.
        element.IsEnabled = false;
        element.ToolTip = help is null ? NotAvailable : help + "\n\n" + NotAvailable;
        ToolTipService.SetShowOnDisabled(element, true);
        Dim(element);
        return element;
    }

    void Dim(object node)
    {
        // Walks the logical tree. TextBlocks get the tertiary brush, TextBoxes drop to 45%
        // opacity, other controls are left untouched, and panels recurse into their children. The
        // TextBox test must stay before the Control test, because a TextBox is a Control and would
        // otherwise match that branch first.
        if (node is TextBlock t) t.Foreground = AppTheme.Brush("Mac.SheetTertiary");
        else if (node is TextBox tb) tb.Opacity = 0.45;
        else if (node is Control) { }
        else if (node is DependencyObject d)
            foreach (var child in LogicalTreeHelper.GetChildren(d)) Dim(child);
    }

    // Interrupteur.
    DockPanel ToggleRow(string label, bool value, Action<bool> set, string? help = null,
        bool available = true, string? name = null)
    {
        // The check box is styled as a switch. Its state, not its label, is what the setter
        // receives.
        var box = new CheckBox
        {
            Style = (Style)FindResource("Switch"), IsChecked = value,
        };
        if (name is not null) box.Name = name;
        // État pour lecteurs d'écran autrement que par la couleur.
        AutomationProperties.SetName(box, label);
        // Click is raised by user interaction, not by assigning IsChecked, so setting the initial
        // value above calls neither set nor Changed.
        box.Click += (_, _) => { set(box.IsChecked == true); Changed(); };
        // The info icon is shown only for an available row with help. An unavailable row shows its
        // help in the Unavailable tooltip instead.
        var row = help is not null && available
            ? Row(LabelWithInfo(label, help, null), box) : Row(label, box);
        if (!available) return Unavailable(row, help);
        if (help is not null)
        {
            // The whole row carries the help tooltip as well, so it appears anywhere on the row
            // and not only over the icon.
            row.ToolTip = help;
            ToolTipService.SetShowOnDisabled(row, true);
        }
        return row;
    }

    // Menu déroulant.
    ComboBox Picker(string name, string selected, Action<string> set,
        params (string Label, string Value)[] items)
    {
        // Each item shows the label and keeps the stored value in Tag. Selection and the change
        // handler compare against Tag only.
        var box = new ComboBox { Style = (Style)FindResource("SettingsPopUp"), Name = name };
        foreach (var (label, value) in items)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        // If no Tag equals selected, the first item is shown. For example, an unknown sidebar
        // value displays Graphite without being saved. items must be non-empty for this fallback
        // to work.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == selected) ?? box.Items[0];
        box.SelectionChanged += (_, _) =>
        {
            // selected is captured and updated here, so choosing the value already in effect calls
            // neither set nor Changed.
            if (box.SelectedItem is ComboBoxItem { Tag: string v } && v != selected)
            { selected = v; set(v); Changed(); }
        };
        return box;
    }


    // Police : liste des polices à chasse fixe, chacune rendue dans sa
    // propre police.
    ComboBox FontPicker(string name, string current, Action<string> set)
    {
        // Each entry is drawn in its own font family, so the list previews every font.
        var box = new ComboBox { Style = (Style)FindResource("SettingsPopUp"), Name = name };
        foreach (var f in MonospaceFonts.Names)
        {
            box.Items.Add(new ComboBoxItem
            {
                Content = f, Tag = f,
                FontFamily = MonospaceFonts.Family(f),
            });
        }
        // The current name goes through Resolve and is matched case-insensitively. If nothing
        // matches, the box starts with no selection.
        var resolved = MonospaceFonts.Resolve(current);
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string?)i.Tag, resolved, StringComparison.OrdinalIgnoreCase));
        box.SelectionChanged += (_, _) =>
        {
            // Unlike Picker, there is no comparison with the previous value: any selection change
            // calls set and Changed.
            if (box.SelectedItem is ComboBoxItem { Tag: string f })
            {
                set(f);
                Changed();
            }
        };
        return box;
    }

    // Contrôle − valeur + : boutons arrondis rapprochés (capsule partagée),
    // ne répétant plus à la valeur limite.
    DockPanel Stepper(Func<string> label, Func<double> get, Action<double> set,
        double min, double max, string name)
    {
        // refresh is declared as null first because the Spin callback needs to refer to it before
        // it is assigned two statements later.
        var text = Label(label());
        Panel spinner;
        Action? refresh = null;
        (spinner, var minus, var plus) =
            SheetParts.Spin(delta => { set(Math.Max(min, Math.Min(max, get() + delta))); Changed(); refresh?.Invoke(); },
                name + "Minus", name + "Plus", text.Text);
        // Re-reads the label and re-enables the buttons from the clamped value. Worked example
        // with min 1 and max 10 at value 10: a +1 step gives Math.Min(10, 11) = 10, and plus
        // becomes disabled.
        refresh = () =>
        {
            text.Text = label();
            minus.IsEnabled = get() > min;
            plus.IsEnabled = get() < max;
        };
        AutomationProperties.SetName(minus, Priritro.Core.Localization.L.T("Réduire"));
        AutomationProperties.SetName(plus, Priritro.Core.Localization.L.T("Augmenter"));
        // The same enablement rule as refresh, applied once at build time, so a value already at a
        // limit starts with that button disabled.
        minus.IsEnabled = get() > min;
        plus.IsEnabled = get() < max;
        var row = Row(text, spinner);
        // Rangée entière focalisable : le FocusVisual entoure la pastille
        // comme pour les autres contrôles (flèches ou −/+ pour modifier).
        row.Focusable = true;
        // The whole row takes focus so that it can receive the KeyDown handling below.
        row.FocusVisualStyle = (Style)FindResource("Fluent.FocusVisual");
        row.KeyDown += (_, e) =>
        {
            // Right, Up and the numpad plus add 1; Left, Down and the numpad minus subtract 1. Any
            // other key returns early and stays unhandled, so it keeps its normal behaviour.
            int delta = e.Key is Key.Right or Key.Up or Key.Add ? 1
                : e.Key is Key.Left or Key.Down or Key.Subtract ? -1 : 0;
            if (delta == 0) return;
            set(Math.Max(min, Math.Min(max, get() + delta))); Changed();
            refresh();
            // Marking the key handled keeps arrow keys from also scrolling the page or moving
            // focus.
            e.Handled = true;
        };
        // The automation name is the label text at build time; later refresh calls do not update
        // it.
        AutomationProperties.SetName(row, text.Text);
        return row;
    }
}
