using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Priritro.App.Editor;
using Priritro.App.Rdp;
using Priritro.App.Services;
using Priritro.App.Sftp;
using Priritro.App.Terminal;
using Priritro.App.UI;
using Priritro.Core.Localization;
using Priritro.Core.Network;
using Priritro.App.Vnc;
using Priritro.Core.Settings;
using Priritro.Core.Tunnels;

namespace Priritro.App.UI;

public partial class MainWindow : Window
{
    // =====================================================================
    // Onglets — terminaux, RDP, transferts de fichiers et éditeurs.
    // =====================================================================

    /// <summary>Ordre des onglets : terminaux, RDP, transferts de fichiers,
    /// éditeurs, triés par leur clé d'ordre. Utilisé par « Onglet suivant » /
    /// « Onglet précédent ». Un onglet détaché n'y figure que sur demande
    /// explicite.</summary>
    private List<object> TabOrder(bool includeDetached = false, bool includeEditors = true)
    {
        // Terminals, RDP and file tabs are always listed; editors are added only when
        // includeEditors is set. Concatenation order matters only where OrderKey gives a tie.
        IEnumerable<(int Number, object Tab)> sessionTabs = _tabs.Select(t => (t.Number, (object)t))
            .Concat(_rdpTabs.Select(r => (r.Number, (object)r)))
            .Concat(_fileTabs.Select(f => (f.Number, (object)f)));
        // When includeEditors is false, an empty sequence keeps the concatenation uniform.
        IEnumerable<(int Number, object Tab)> edits = includeEditors ? _editors.Select(e => (e.Number, (object)e)) : [];
        return sessionTabs.Concat(edits)
            .Where(p => includeDetached || p.Tab is not IDetachableTab det || !IsDetached(det))
            .OrderBy(p => OrderKey(p.Tab, p.Number))
            .Select(p => p.Tab)
            .ToList();
    }

    /// <summary>Sélectionne un onglet quel que soit son type ; null ramène à
    /// l'accueil.</summary>
    private void SelectAny(object? tab)
    {
        // The first matching case wins, so a type that implements several of these goes to the
        // earliest one. Any other type, and null, falls through to Select as a null terminal,
        // which means home.
        switch (tab)
        {
            case IPageTab rdp: SelectRdp(rdp); break;
            case EditorTab editor: SelectEditor(editor); break;
            case FileSessionTab files: SelectFileSession(files); break;
            default: Select(tab as TerminalTab); break;
        }
    }

    /// <summary>Avance de <paramref name="step"/> dans l'ordre des onglets ;
    /// l'accueil occupe la place après le dernier onglet.</summary>
    private void SelectRelativeAll(int step)
    {
        List<object> order = TabOrder();
        if (order.Count == 0)
            return;
        // If more than one selection is set, RDP wins over editor, then file, then terminal.
        object? current = (object?)_selectedRdp ?? (object?)_selectedEditor ?? (object?)_selectedFile ?? _selected;
        // The extra slot is home, at index order.Count. A current tab missing from the list (null,
        // or detached) gives -1, which is the same slot modulo slots.
        int slots = order.Count + 1;
        // C# % keeps the sign of the dividend, so this can be negative. For 3 tabs (slots 4),
        // going back from home gives (-1 - 1) % 4 = -2.
        int index = ((current is null ? -1 : order.IndexOf(current)) + step) % slots;
        // This wraps into 0..slots-1. The example gives (-2 + 4) % 4 = 2, the last tab, while
        // stepping forward from index 2 gives 3, which is home.
        index = (index + slots) % slots;
        SelectAny(index == order.Count ? null : order[index]);
    }

    /// <summary>Remplit le menu contextuel d'un onglet de bureau distant.</summary>
    private void FillRdpMenu(ContextMenu menu, IPageTab tab)
    {
        void Add(string header, Action run, bool enabled)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }

        // The menu may be filled again, so it is cleared first to avoid duplicate items.
        menu.Items.Clear();
        if (tab is RdpTab rdp)
        {
            // Restart is enabled only while the session is not running.
            Add(L.T("Relancer la session"), tab.Restart, !tab.IsRunning);
            var antiIdle = new MenuItem
            {
                Header = L.T("Rester actif (anti-AFK)"),
                IsCheckable = true,
                IsChecked = rdp.AntiIdle,
                ToolTip = RdpAntiIdleHelp,
            };
            // A checkable MenuItem flips IsChecked before raising Click, so this stores the new
            // state.
            antiIdle.Click += (_, _) => rdp.AntiIdle = antiIdle.IsChecked;
            menu.Items.Add(antiIdle);
        }
        Add(L.T("Dupliquer l'onglet"), () => DuplicateTab(tab), true);
        if (tab is IDetachableTab detachable)
            DetachTabMenu(detachable, Add);
        menu.Items.Add(new Separator());
        Add(L.T("Fermer"), () => CloseRdpTab(tab), true);
        // This is disabled when there is no other tab to close.
        Add(L.T("Fermer les autres onglets"), () => _ = CloseOtherTabsAsync(tab), HasOtherTabs(tab));
    }

    internal static string RdpAntiIdleHelp =>
        L.T("Bouge la souris du serveur d'un pixel chaque minute, même quand Priritro est réduit ou en arrière-plan, pour que la session ne soit pas fermée pour inactivité.");

    public ContextMenu RdpMenuFor(IPageTab tab)
    {
        var menu = new ContextMenu();
        FillRdpMenu(menu, tab);
        return menu;
    }

    private void ShutdownRdpTabs()
    {
        foreach (IPageTab tab in _rdpTabs)
            tab.Shutdown();
    }

    public Button LockButton => Ribbon.LockButton;

    private void SetUpRibbon()
    {
        Ribbon.SessionClicked += () => Edit(null);
        Ribbon.LockClicked += () => OnLock(this, new RoutedEventArgs());
        Ribbon.SettingsClicked += OpenSettings;
        Ribbon.ToolsMenu = ToolsMenuEntries;
        Ribbon.PaletteClicked += ShowCommandPalette;
        SetUpPinnedTools();
        SetUpPlus();
    }

    private void RefreshRibbonState()
    {
        // The count covers all four tab kinds, detached ones included.
        Status.TabCountValue = _tabs.Count + _editors.Count + _rdpTabs.Count + _fileTabs.Count;
        // Monitoring follows only the selected terminal. With none selected, both flags are off.
        Ribbon.MonitoringAvailable = _selected?.MonitoringAvailable ?? false;
        Ribbon.MonitoringOn = _selected?.MonitoringOn ?? false;
    }

    /// <summary>Le catalogue des outils : terminal local, tunnels (badge quand
    /// des tunnels sont actifs), mots de passe, clés SSH, scanner, capture,
    /// Wake-on-LAN, puis les outils réseau — ping, traceroute, DNS, ports.</summary>
    private IReadOnlyList<RibbonTool> Tools()
    {
        // This is read once per build; the catalogue is rebuilt on every call, so the title and
        // badge reflect the count at that moment.
        int active = TunnelRunner.ActiveCount;
        string net = L.T("Réseau");
        // Order is relied on. ToolsMenuEntries takes index 0 as the local terminal and the next
        // six as the main tools; only the network entries carry Group.
        return
        [
            new("terminal", L.T("Terminal local"), L.T("Terminal"), "terminal.fill", "Sys.Green",
                OpenLocalTerminal, null, false, 21, 19),
            new("tunnels", active > 0 ? L.F("Tunnels SSH… (%lld actif%@)", active, AppInfo.PluralS(active))
                    : L.T("Tunnels SSH…"), L.T("Tunnels"), "arrow.triangle.swap", "Sys.Teal", OpenTunnels,
                Highlighted: active > 0),
            new("passwords", L.T("Mots de passe…"), L.T("Mots de passe"),
                "lock.rectangle.stack.fill", "Sys.Yellow", OpenCredentials),
            new("keys", L.T("Clés SSH…"), L.T("Clés SSH"),
                "key.fill", "Sys.Orange", OpenSshKeys),
            new("scanner", L.T("Scanner réseau…"), L.T("Scanner"),
                "dot.radiowaves.left.and.right", "Sys.Cyan", OpenScanner, null, false, 22, 20),
            new("capture", L.T("Capture du réseau…"), L.T("Capture"),
                "waveform.path.ecg", "Sys.Red", OpenCapture),
            new("wol", L.T("Réveiller une machine (Wake-on-LAN)…"), L.T("Réveil"),
                "power.circle.fill", "Sys.Green", OpenWakeOnLan),
            new("ping", L.T("Ping…"), L.T("Ping"), "wave.3.right.circle.fill", "Sys.Blue",
                () => RunNetworkTool(NetworkTools.Tool.Ping), Group: net),
            new("traceroute", L.T("Traceroute…"), L.T("Traceroute"),
                "point.topleft.down.to.point.bottomright.curvepath.fill", "Sys.Indigo",
                () => RunNetworkTool(NetworkTools.Tool.Traceroute), Group: net),
            new("dns", L.T("Résolution DNS…"), "DNS",
                "globe", "Sys.Mint", () => RunNetworkTool(NetworkTools.Tool.Lookup),
                Group: net),
            new("ports", L.T("Ports à l'écoute"), L.T("Ports"),
                "list.bullet.rectangle.fill", "Sys.Purple", () => RunNetworkTool(NetworkTools.Tool.Ports),
                Group: net),
        ];
    }

    /// <summary>Le menu Outils, depuis le même catalogue que les boutons :
    /// terminal local, ouverture d'un fichier dans l'éditeur, les outils, le
    /// sous-menu Réseau et « Épingler dans la barre ».</summary>
    private IReadOnlyList<RibbonMenuEntry> ToolsMenuEntries()
    {
        RibbonMenuEntry Item(RibbonTool tool)
            => tool.Run is { } run
                ? new RibbonMenuEntry(tool.MenuTitle, run)
                : RibbonMenuEntry.NotPorted(tool.MenuTitle);
        var tools = Tools();
        // This is a snapshot used only for the check marks. The click handler toggles against the
        // settings current at click time.
        ISet<string> pinned = _settings.PinnedTools.ToHashSet();
        List<RibbonMenuEntry> entries =
        [
            Item(tools[0]), // terminal local
            new RibbonMenuEntry(L.T("Ouvrir un fichier dans l'éditeur…"), () => OpenLocalFilesInEditorAsync()),
            RibbonMenuEntry.Separator,
            .. tools.Skip(1).Take(6).Select(Item),
            RibbonMenuEntry.Submenu(L.T("Réseau"), [.. tools.Where(t => t.Group is not null).Select(Item)]),
            RibbonMenuEntry.Separator,
            RibbonMenuEntry.Submenu(L.T("Épingler dans la barre"),
            [
                ..tools.Select(t =>
                {
                    // The ellipsis is dropped, since pinning does not open a dialog.
                    string title = t.MenuTitle.Replace("…", "");
                    return t.Run is { } run
                        ? new RibbonMenuEntry(title, () => SetPinnedTools(
                            RibbonPins.Toggled(t.Id, _settings.PinnedTools)),
                            Checked: pinned.Contains(t.Id))
                        : RibbonMenuEntry.NotPorted(title);
                }),
            ]),
        ];
        return entries;
    }

    /// <summary>Les boutons visibles dans la bande de la barre, parmi les outils
    /// disponibles.</summary>
    private IReadOnlyList<RibbonTool> PinnedTools()
    {
        // Tools without an action can never be shown in the strip.
        List<RibbonTool> tools = Tools().Where(t => t.Run is not null).ToList();
        return RibbonPins.Visible(_settings.PinnedTools, tools.Select(t => t.Id))
            .Select(id => tools.First(t => t.Id == id))
            .ToList();
    }

    /// <summary>Câble la bande des outils épinglés, les réglages et les
    /// changements d'état des tunnels ; remplit la bande.</summary>
    private void SetUpPinnedTools()
    {
        Ribbon.PinnedStrip.PinsChanged += SetPinnedTools;
        _vault.SettingsChanged += OnPinnedSettingsChanged;
        Closed += (_, _) => _vault.SettingsChanged -= OnPinnedSettingsChanged;
        // BeginInvoke queues the refresh on the window's dispatcher, so it runs on the UI thread
        // whichever thread raises the event.
        TunnelRunner.StatusChanged += (_, _) => Dispatcher.BeginInvoke(RefreshPinnedTools);
        RefreshPinnedTools();
    }

    /// <summary>Les réglages ont changé : la bande est remplie de nouveau sur le
    /// thread de l'interface.</summary>
    private void OnPinnedSettingsChanged(AppSettings settings) =>
        Dispatcher.BeginInvoke(RefreshPinnedTools);

    /// <summary>Affiche les boutons épinglés encore disponibles.</summary>
    public void RefreshPinnedTools() => Ribbon.PinnedStrip.Show(PinnedTools());

    /// <summary>Remplace la liste des boutons épinglés (réglages, menu Outils).</summary>
    public void SetPinnedTools(List<string> pins)
    {
        // While the vault is locked, the change is dropped and nothing is saved.
        if (_vault.IsUnlocked)
        {
            AppSettings settings = _vault.Settings;
            settings.PinnedTools = pins;
            _vault.SaveSettings(settings);
        }
    }

    /// <summary>Titres du menu Outils — diagnostics, "[A, B, …]".</summary>
    public IReadOnlyList<string> ToolsMenuTitles()
        => Titles(ToolsMenuEntries());

    /// <summary>
    /// This is recursive. Separators are skipped, disabled entries get " (grisé)", and a submenu is
    /// rendered inline, for example "Réseau ▸ [Ping…, Traceroute…]".
    /// </summary>
    private static List<string> Titles(IReadOnlyList<RibbonMenuEntry> entries)
        => [.. entries.Where(e => !e.IsSeparator).Select(e =>
            $"{e.Title}{(e.Enabled ? "" : " (grisé)")}" +
            $"{(e.Children is { } sub ? " ▸ [" + string.Join(", ", Titles(sub)) + "]" : "")}")];

    /// <summary>Ouvre les réglages puis choisit la section demandée (la page
    /// Crédits s'ouvre sur la sous-page donnée).</summary>
    public void OpenSettingsPage(SettingsWindow.Section section,
        SettingsWindow.CreditsPage credits = SettingsWindow.CreditsPage.About)
    {
        OpenSettings();
        // Credits returns early so Show does not override the chosen sub-page. If no settings view
        // exists, nothing is selected.
        if (section == SettingsWindow.Section.Credits)
        {
            SettingsView?.ShowCredits(credits);
            return;
        }
        SettingsView?.Show(section);
    }

    internal TitleBar TitleBarControl => TitleBarView;

    /// <summary>Affiche la fenêtre d'accueil et donne suite au choix fait.</summary>
    public void ShowWelcome()
    {
        var welcome = new WelcomeWindow(this, 0);
        // ShowDialog blocks until the window closes, so Choice is final when read.
        welcome.ShowDialog();
        WelcomeChoice choice = welcome.Choice;
        switch (choice)
        {
            case WelcomeChoice.NewSession:
                Edit(null);
                break;
            case WelcomeChoice.LocalTerminal:
                OpenLocalTerminal();
                break;
            default:
                ImportFlow.RunWelcomeChoice(this, choice);
                break;
        }
    }

    /// <summary>La table de raccourcis réglée.</summary>
    public ShortcutMap ShortcutTable => _settings.Shortcuts;

    /// <summary>
    /// Indexer assignment replaces an existing entry for the id instead of throwing as Add would.
    /// </summary>
    private void AddShortcut(ShortcutAction action, Action run, Func<bool>? when = null)
        => _shortcutRuns[action.Id] = (run, when); // rebranché une fois : un id une entrée

    /// <summary>Câble les raccourcis du shell et des sessions.</summary>
    private void SetUpShortcuts()
    {
        AddShortcut(ShortcutAction.NewSession, () => Edit(null));
        AddShortcut(ShortcutAction.NewLocalTerminal, OpenLocalTerminal);
        AddShortcut(ShortcutAction.CommandPalette, ShowCommandPalette);
        AddShortcut(ShortcutAction.PasswordManager, OpenCredentials);
        AddShortcut(ShortcutAction.LockVault, () => OnLock(this, new RoutedEventArgs()));
        // Fermer : l'onglet qui a le focus clavier d'abord, sinon le terminal,
        // le RDP puis l'éditeur sélectionnés.
        AddShortcut(ShortcutAction.CloseTab, () =>
        {
            // The tab holding keyboard focus, which may be detached, takes priority over the
            // selection.
            if (TabBarView.FocusedTab is { } tab)
                CloseFocusedTab(tab);
            else if (_selected is { } t)
                CloseTab(t);
            else if (_selectedRdp is { } r)
                CloseRdpTab(r);
            else
                CloseSelectedEditor();
        });
        AddShortcut(ShortcutAction.RestartSession, () =>
        {
            if (_selected is { } t)
                t.Restart();
            else
                _selectedRdp?.Restart();
        });
        AddShortcut(ShortcutAction.NextTab, () => SelectRelativeAll(1));
        AddShortcut(ShortcutAction.PreviousTab, () => SelectRelativeAll(-1));
        AddShortcut(ShortcutAction.Home, () => Select(null));
        AddShortcut(ShortcutAction.ToggleSidebar, ToggleSidebar);
        // Chercher : dans l'éditeur sélectionné, sinon dans le terminal.
        AddShortcut(ShortcutAction.Find, () =>
        {
            if (_selectedEditor is { } editor)
                editor.ShowFind();
            else
                _selected?.ShowSearch();
        });
        // The condition makes the zoom keys unmatched when no terminal is selected, so they are
        // not swallowed.
        AddShortcut(ShortcutAction.ZoomIn, () => _selected?.Zoom(1), () => _selected is not null);
        AddShortcut(ShortcutAction.ZoomOut, () => _selected?.Zoom(-1), () => _selected is not null);
        AddShortcut(ShortcutAction.ZoomReset, () => _selected?.ResetZoom(), () => _selected is not null);
        _vault.SettingsChanged += OnShortcutSettingsChanged;
        Closed += (_, _) => _vault.SettingsChanged -= OnShortcutSettingsChanged;
        // Les infobulles fixes portent le raccourci réglé ; mises à jour au Loaded.
        Loaded += (_, _) => RefreshShortcutTips();
    }

    private void CloseFocusedTab(object tab)
    {
        switch (tab)
        {
            case TerminalTab t: CloseTab(t); break;
            case IPageTab r: CloseRdpTab(r); break;
            case EditorTab e: CloseEditorAsync(e); break;
            case FileSessionTab f: CloseFileSession(f); break;
        }
    }

    private void OnShortcutSettingsChanged(AppSettings settings) =>
        Dispatcher.BeginInvoke(RefreshShortcutTips);

    /// <summary>Ce qu'une touche du shell lance, vu de l'état courant.</summary>
    private Action? ShortcutFor(Key key, ModifierKeys modifiers)
    {
        // Ctrl+, n'est pas un raccourci réglé du shell mais ouvre toujours les
        // réglages.
        if (modifiers == ModifierKeys.Control && key == Key.OemComma)
            return OpenSettings;
        // Only App-scope actions are looked up here.
        ShortcutAction? action = ShortcutKeys.Find(ShortcutTable, key, modifiers,
            a => a.Scope == ShortcutScope.App);
        // A missing condition counts as allowed. A condition returning false yields null, as if
        // the key were unbound.
        return action is not null && _shortcutRuns.TryGetValue(action.Id, out (Action, Func<bool>?) entry)
            && entry.Item2?.Invoke() != false
            ? entry.Item1
            : null;
    }

    /// <summary>Ce que lance une touche sur un onglet détaché : fermer
    /// l'élément, relancer une session, et sur un terminal la recherche et le
    /// zoom.</summary>
    private Action? DetachedShortcut(IDetachableTab detached, Key key, ModifierKeys modifiers)
    {
        ShortcutAction? action = ShortcutKeys.Find(ShortcutTable, key, modifiers,
            a => a.Scope == ShortcutScope.App);
        // Éditeur : seulement Fermer, et pas quand le texte a le focus et que
        // l'éditeur traite lui-même la touche.
        if (detached is EditorTab editor)
        {
            // The editor takes only Close, and not when its text area has focus and the editor
            // handles that key itself.
            if (action != ShortcutAction.CloseTab
                || (editor.TextEditor.TextArea.IsKeyboardFocusWithin
                    && EditorTab.OwnsShortcut(ShortcutTable, key, modifiers)))
                return null;
            return () => CloseEditorAsync(editor);
        }
        // Transfert de fichiers : seulement Fermer.
        if (detached is FileSessionTab files)
        {
            if (action != ShortcutAction.CloseTab)
                return null;
            return () => CloseFileSession(files);
        }
        // VNC is checked before the terminal case and gets only Close and Restart. CloseRdpTab
        // takes it as an IPageTab.
        if (detached is VncTab vnc)
        {
            if (action == ShortcutAction.CloseTab)
                return () => CloseRdpTab(vnc);
            if (action == ShortcutAction.RestartSession)
                return vnc.Restart;
            return null;
        }
        // Any other detached type gets no shortcut.
        if (detached is not TerminalTab tab)
            return null;
        if (action == ShortcutAction.CloseTab)
            return () => CloseTab(tab);
        if (action == ShortcutAction.RestartSession)
            return tab.Restart;
        if (action == ShortcutAction.Find)
            return tab.ShowSearch;
        if (action == ShortcutAction.ZoomIn)
            return () => tab.Zoom(1);
        if (action == ShortcutAction.ZoomOut)
            return () => tab.Zoom(-1);
        if (action == ShortcutAction.ZoomReset)
            return tab.ResetZoom;
        return null;
    }
}
