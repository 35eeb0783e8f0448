/*
 * Builds a settings window whose sidebar tabs are radio buttons, and rebuilds the page of the
 * selected tab from scratch each time a tab is shown. Show is the single switching path: keyboard
 * shortcuts, tab clicks and the constructor all go through it, and it updates Current,
 * _lastSection and _generation before calling the page builder. Edits are written into the
 * settings object taken from the vault and saved through a 400 ms debounce timer, which is flushed
 * on close if a save is still pending. The SSH page hands agent probing to an AgentPage that
 * carries the generation number, so a probe finishing after a rebuild can drop its result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Priritro.App;
using Priritro.App.Services;
using Priritro.App.Terminal;
using Priritro.Core.Settings;
using Priritro.Core.Ssh;
using Priritro.Core.Terminal;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Settings window, one page per tab: General, Terminal, SSH, Editor,
/// Shortcuts, Synchronization and Credits.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly Dictionary<string, ToggleButton> _components = [];
    /// <summary>
    /// Debounce timer for saving: Changed restarts it, and its Tick calls Flush.
    /// </summary>
    private readonly DispatcherTimer _saveTimer
        = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Step takes its tab order from this dictionary's keys, which the constructor adds once each
    /// in sidebar order.
    /// </summary>
    private readonly Dictionary<Section, RadioButton> _tabs = [];
    private StackPanel _page = new();
    private static string NotAvailable => L.T("Pas encore disponible dans la version Windows.");
    /// <summary>
    /// Tab labels by section, reused by Show as the page title.
    /// </summary>
    private readonly Dictionary<Section, string> _labels = [];

    public SettingsWindow(Window owner, VaultSession vault)
    {
        Owner = owner;
        _vault = vault;
        _settings = vault.Settings;
        // Runs before anything touches named XAML elements such as Tabs, VersionText, PageTitle or
        // PageFrame.
        InitializeComponent();
        TitleBar.Install(this);
        Title = L.T("Réglages");

        _saveTimer.Tick += (_, _) => Flush();

        // The order of these calls sets both the sidebar order and the wrap-around order used by
        // Step.
        AddTab(Section.General, L.T("Général"), "gearshape.fill", "Sys.GrayBrush");
        AddTab(Section.Terminal, L.T("Terminal"), "apple.terminal.fill", "Sys.GrayBrush");
        AddTab(Section.Ssh, "SSH", "key.fill", "Sys.GreenBrush");
        AddTab(Section.Editor, L.T("Éditeur"), "doc.text", "Sys.CyanBrush");
        AddTab(Section.Shortcuts, L.T("Raccourcis"), "keyboard", "Sys.PurpleBrush");
        AddTab(Section.Sync, L.T("Synchronisation"), "arrow.triangle.2.circlepath", "Sys.OrangeBrush");
        AddTab(Section.Credits, L.T("Crédits"), "info.circle", "Sys.BlueBrush");

        VersionText.Text = $"Priritro {AppInfo.VersionLabel}";

        // Ctrl+Tab / Ctrl+Shift+Tab switch tabs, wherever the keyboard focus is.
        PreviewKeyDown += (_, e) =>
        {
            // The window's PreviewKeyDown tunnels before any child sees the key, so a focused text
            // box cannot consume Ctrl+Tab first.
            if (e.Key != Key.Tab || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                return;
            }

            // Focus stays where it was, so typing in a field can continue after the switch.
            Step(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : +1, focus: false);
            e.Handled = true;
        };
        // Up and Down move between tabs in the tab list.
        Tabs.PreviewKeyDown += (_, e) =>
        {
            // Only unmodified arrows move between tabs, so Shift+arrow and other combinations keep
            // their usual meaning.
            if (e.Key is not (Key.Down or Key.Up)
                || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            // Focus moves onto the new tab, so the next arrow press still reaches this handler on
            // Tabs.
            Step(e.Key == Key.Down ? +1 : -1, focus: true);
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            // An Escape already handled by a child control does not also close the window.
            if (e.Key == Key.Escape && !e.Handled)
            {
                Close();
            }
        };

        SetUpSync(owner);
        // Opens on _lastSection, which Show updates on every switch.
        Show(_lastSection);
    }

    /// <summary>
    /// Restarting the timer pushes the save back. For example, three edits 100 ms apart lead to a
    /// single save 400 ms after the last one.
    /// </summary>
    private void Changed()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Writes the pending changes.</summary>
    private void Flush()
    {
        // Stopping first keeps a pending Tick from saving a second time after an explicit flush.
        _saveTimer.Stop();
        // While the vault is locked nothing is written, and the edits stay only in _settings.
        if (!_vault.IsUnlocked)
        {
            return;
        }

        // The pinned tools are taken from the vault's current settings right before saving, so the
        // saved value is the vault's rather than one edited on these pages.
        _settings.PinnedTools = _vault.Settings.PinnedTools;
        _vault.SaveSettings(_settings);
    }

    protected override void OnClosed(EventArgs e)
    {
        // A running timer means an edit has not been saved yet, so it is written now instead of
        // being lost with the window.
        if (_saveTimer.IsEnabled)
        {
            Flush();
        }

        TearDownSync();
        base.OnClosed(e);
    }

    private void AddTab(Section section, string label, string symbol, string tintKey)
    {
        // Each tab has a coloured tile.
        var tile = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new SfSymbol
            {
                Symbol = symbol, Width = 12, Height = 12,
                Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // A resource reference rather than a fixed brush, so the tile follows a theme change.
        tile.SetResourceReference(Border.BackgroundProperty, tintKey);

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(tile);
        content.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(9, 0, 0, 1),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // All tabs share one group name, so checking one unchecks the rest. The element name is
        // built from the section, for example Section.Ssh gives "SshTab".
        var button = new RadioButton
        {
            Style = (Style)FindResource("SettingsNav"),
            Content = content,
            GroupName = "SettingsTabs",
            Name = $"{section}Tab",
        };
        // The content is a panel, so the label is set explicitly as the accessible name.
        AutomationProperties.SetName(button, label);
        // Show sets IsChecked on every tab itself, and the _switching guard keeps that from
        // raising a second, nested Show.
        button.Checked += (_, _) => { if (!_switching) Show(section); };
        _tabs[section] = button;
        _labels[section] = label;
        Tabs.Children.Add(button);
    }

    /// <summary>Moves the selection by one tab, wrapping around.</summary>
    private void Step(int delta, bool focus)
    {
        var all = _tabs.Keys.ToList();
        // C# % keeps the sign of the dividend, so Count is added before the second modulo. For
        // example, with seven tabs and Current at index 0, a delta of -1 gives ((0 - 1) % 7 + 7) %
        // 7 = 6, the Credits tab.
        var target = all[((all.IndexOf(Current) + delta) % all.Count + all.Count) % all.Count];
        Show(target);
        if (focus)
        {
            _tabs[target].Focus();
        }
    }

    /// <summary>Shows the page of the selected tab.</summary>
    public void Show(Section section)
    {
        Current = section;
        _lastSection = section;
        if (section != Section.Shortcuts)
        {
            // Recording state is dropped whenever a page other than Shortcuts is shown.
            _recording = null;
        }

        // Each build gets a new number, so objects created for an earlier build of a page can tell
        // that they are stale.
        _generation++;
        _switching = true;
        foreach (var (tabSection, tab) in _tabs)
        {
            tab.IsChecked = tabSection == section;
        }
        PageTitle.Text = _labels[section];
        // The Credits page takes the tab box background, the others the
        // content background.
        PageFrame.SetResourceReference(Panel.BackgroundProperty, section == Section.Credits
            ? "Settings.TabBox"
            : "Settings.Content");
        _switching = false;
        // Every switch rebuilds the page, so values shown always come from the current settings.
        switch (section)
        {
            case Section.Ssh: BuildSsh(); break;
            case Section.Terminal: BuildTerminal(); break;
            case Section.Editor: BuildEditor(); break;
            case Section.Shortcuts: BuildShortcuts(); break;
            case Section.General: BuildGeneral(); break;
            case Section.Sync: BuildSync(); break;
            case Section.Credits: BuildCredits(); break;
        }
    }

    // ----- Tabs -----

    private void BuildSsh()
    {
        // Starts an empty page for the groups and rows that follow.
        NewFormPage();

        var agent = Group(L.T("Clés et agent"));
        // The picker stores "system" or "custom" in AgentSocket.
        var socket = Picker("AgentBox", _settings.AgentSocket, v => _settings.AgentSocket = v,
        [
            (L.T("Agent de Windows"), "system"),
            (L.T("Canal personnalisé"), "custom"),
        ]);
        agent.Add(Row(LabelWithInfo(
            L.T("Agent SSH"),
            L.T("Bitwarden et 1Password se branchent sur le canal de l'agent de Windows : « Agent de Windows » les couvre aussi. Si ~/.ssh/config a une ligne IdentityAgent, Priritro la suit."),
            "AgentInfo"), socket));
        // Read once when the page is built, and it decides whether the pipe path rows and the
        // footer exist.
        bool isCustom = _settings.AgentSocket == "custom";
        // The custom pipe box and its warning, checked by the agent page's pipe field below.
        TextBox? pipePath = null;
        TextBlock? pipeWarning = null;
        if (isCustom)
        {
            var path = FormField("AgentPipeBox", _settings.CustomAgentSocketPath);
            var warning = new TextBlock
            {
                Foreground = AppTheme.Brush("WarningBrush"),
                FontSize = Typo.Callout,
                Margin = new Thickness(0, 4, 0, 0),
            };
            (pipePath, pipeWarning) = (path, warning);
            var pipeRows = new StackPanel();
            pipeRows.Children.Add(Row(L.T("Chemin du canal"), WithPlaceholder(path, @"\\.\pipe\…")));
            pipeRows.Children.Add(warning);
            agent.Add(pipeRows);
        }
        agent.Add(ToggleRow(
            L.T("Transférer l'agent aux nouvelles sessions"),
            _settings.DefaultAgentForwarding,
            v => _settings.DefaultAgentForwarding = v,
            name: "ForwardAgentSwitch"));
        if (isCustom)
        {
            Footer(L.T("Cet agent est utilisé pour toutes les connexions, y compris quand l'agent est transféré."));
        }

        var status = Group(L.T("État de l'agent"));
        var agentValue = Value("");
        var pipeValue = Value("");
        var agentLine = status.Add(Row("Agent", agentValue));
        var pipeLabel = Label(L.T("Canal"));
        pipeLabel.FontSize = Typo.Subheadline;
        var pipeLine = status.Add(Row(pipeLabel, pipeValue));
        // Both lines stay hidden until a probe has something to show in them.
        agentLine.Visibility = pipeLine.Visibility = Visibility.Collapsed;
        var summary = new TextBlock
        {
            Foreground = AppTheme.Brush("Mac.SheetSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        var test = PushButton(L.T("Tester l'agent"), "TestAgentButton");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(test);
        buttons.Children.Add(summary);

        var details = new StackPanel { Visibility = Visibility.Collapsed };
        var fingerprints = new TextBox
        {
            Style = (Style)FindResource("PlainTextBox"),
            IsReadOnly = true,
            FontFamily = (FontFamily)FindResource("MonoFont"),
            FontSize = Typo.MonoSmall,
            Foreground = AppTheme.Brush("Mac.SheetLabel"),
            Background = Brushes.Transparent,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Name = "FingerprintsBox",
        };
        var explanation = new TextBlock
        {
            FontSize = Typo.Callout,
            Margin = new Thickness(0, 8, 0, 0),
        };
        details.Children.Add(fingerprints);
        details.Children.Add(explanation);

        status.Add(buttons);
        var detailsLine = status.Add(details);
        // The wrapper returned by Add is hidden as well as the inner panel, so no empty row shows
        // before a test.
        detailsLine.Visibility = Visibility.Collapsed;

        // The agent page probes the agent this page shows and fills these rows; the build number
        // it keeps lets a late probe drop its result once the page has been rebuilt.
        var page = new AgentPage(this, test, isCustom, _generation, summary, agentValue, pipeValue,
            agentLine, pipeLine, fingerprints, explanation, details, detailsLine);
        test.Click += page.Test;
        // Only present in custom mode. Validate runs once at once so the warning matches the
        // stored path before any typing.
        if (pipePath is not null && pipeWarning is not null)
        {
            var pipeField = new AgentPipeField(page, pipePath, pipeWarning);
            pipePath.TextChanged += pipeField.PathChanged;
            pipeField.Validate();
        }
        // A probe starts on every build of the page, without waiting for the test button.
        page.Probe();
    }

    private void BuildTerminal()
    {
        NewFormPage();
        var appearance = Group(L.T("Apparence"));
        // The stored theme goes through Find, so the picker starts on an Id from
        // TerminalThemes.All. Each option shows the localised French name and stores the Id.
        var theme = Picker("ThemeBox", TerminalThemes.Find(_settings.Theme).Id,
            v => _settings.Theme = v,
            TerminalThemes.All.Select(t => (L.T(t.FrenchName), t.Id)).ToArray());
        appearance.Add(Row(L.T("Thème"), theme));
        // Font and size in points.
        appearance.Add(Row(L.T("Police"), FontPicker("FontBox", _settings.FontName, v => _settings.FontName = v)));
        // The label casts the size to int, so 13.5 shows as "13 pt". The stepper stays within the
        // MinFontSize to MaxFontSize range.
        appearance.Add(Stepper(
            () => L.F("Taille : %lld pt", (int)_settings.FontSize),
            () => _settings.FontSize, v => _settings.FontSize = v,
            AppSettings.MinFontSize, AppSettings.MaxFontSize, name: "FontSize"));

        var copyPaste = Group(L.T("Copier / coller"));
        copyPaste.Add(ToggleRow(
            L.T("Envoyer Ctrl+C et Ctrl+V au serveur"),
            _settings.SendCtrlCVToServer,
            v => _settings.SendCtrlCVToServer = v,
            L.T("Sinon, Ctrl+C copie la sélection (sans sélection, il interrompt le programme) et Ctrl+V colle. Ctrl+Maj+C et Ctrl+Maj+V copient et collent toujours."),
            true, "SendCtrlCVSwitch"));
        copyPaste.Add(ToggleRow(
            L.T("Copier à la sélection"),
            _settings.CopyOnSelect,
            v => _settings.CopyOnSelect = v,
            L.T("Le texte sélectionné à la souris est copié aussitôt."),
            true, "CopyOnSelectSwitch"));
        copyPaste.Add(Row(L.T("Clic droit"), Picker("RightClickBox",
            _settings.TerminalRightClick, v => _settings.TerminalRightClick = v,
            [
                (L.T("Copier ou coller"), "copyPaste"),
                (L.T("Menu"), "menu"),
                (L.T("Coller"), "paste"),
            ])));
        copyPaste.Add(ToggleRow(
            L.T("Coller avec le clic du milieu"),
            _settings.MiddleClickPaste,
            v => _settings.MiddleClickPaste = v,
            name: "MiddleClickSwitch"));
        copyPaste.Add(ToggleRow(
            L.T("Confirmer le collage de plusieurs lignes"),
            _settings.ConfirmMultilinePaste,
            v => _settings.ConfirmMultilinePaste = v,
            L.T("Sauf si le programme demande le collage encadré : les lignes arrivent alors d'un bloc, sans être exécutées."),
            true, "ConfirmPasteSwitch"));
        Footer(L.T("« Copier ou coller » : le clic droit copie la sélection s'il y en a une, sinon il colle, comme dans le Terminal Windows."));

        var suggestions = Group(L.T("Suggestions"));
        // When switched off, the toggle shows false, is disabled and has a no-op setter, so the
        // stored AutocompleteEnabled value is left untouched.
        if (TerminalAutocomplete.SwitchedOffOnWindows)
        {
            // Switched off for now: the control is shown but cannot be turned on.
            var autocomplete = ToggleRow(
                L.T("Suggérer la suite de la commande (désactivé pour le moment)"),
                false, _ => { }, name: "AutocompleteSwitch");
            autocomplete.IsEnabled = false;
            suggestions.Add(autocomplete);
        }
        else
        {
            suggestions.Add(ToggleRow(
                L.T("Suggérer la suite de la commande"),
                _settings.AutocompleteEnabled,
                v => _settings.AutocompleteEnabled = v,
                name: "AutocompleteSwitch"));
        }
        suggestions.Add(ToggleRow(
            L.T("Mémoriser les commandes tapées"),
            _settings.RememberCommands,
            v => _settings.RememberCommands = v,
            name: "RememberSwitch"));
        var history = TerminalHistory.For(_vault);
        // With no history the count is 0, and the clear button below is disabled.
        int historyCount = history?.Count ?? 0;
        var countLabel = Value(L.F("%lld commande%@", historyCount, AppInfo.PluralS(historyCount)));
        countLabel.Name = "HistoryCount";
        suggestions.Add(Row(L.T("Historique"), countLabel));
        var clear = PushButton(L.T("Effacer l'historique…"), "ClearHistoryButton");
        clear.IsEnabled = historyCount > 0;
        clear.Click += (_, _) =>
        {
            // Nothing is cleared if there is no history or the user declines the confirmation.
            if (history is null || !Dialog.Confirm(this,
                    L.T("Effacer l'historique des commandes ?"),
                    L.T("Les suggestions repartiront de zéro. Cela ne touche pas à l'historique de vos shells."),
                    L.T("Effacer"), destructive: true))
            {
                return;
            }

            history.Clear();
            TerminalHistory.Flush();
            // Rebuilding the page refreshes the count to zero and disables the button.
            Show(Section.Terminal);
        };
        suggestions.Add(clear);
        Footer(L.T("→ accepte, Alt+→ prend un mot, Échap cache. Les commandes contenant un mot de passe ou un jeton, ou commençant par une espace, ne sont jamais mémorisées."));
    }
}
