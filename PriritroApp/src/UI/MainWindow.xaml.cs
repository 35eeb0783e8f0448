using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using Priritro.Core.Localization;
using Priritro.Core.Launch;
using Priritro.Core.Macros;
using Priritro.Core.Rdp;
using Priritro.Core.Sync;
using Priritro.Core.Monitoring;
using Priritro.Core.Settings;
using Priritro.Core.Sessions;
using Priritro.Core.Ssh;
using Priritro.Core.Team;
using Priritro.Core.Terminal;
using Priritro.App.Editor;
using Priritro.App.Sftp;
using Priritro.App.Services;
using Priritro.Core.Vault;
using Priritro.App.UI.Split;
using Priritro.App.Terminal;
using System.Windows;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Priritro.Core.Tunnels;

namespace Priritro.App.UI;

public partial class MainWindow : Window
{
    public MacroPlayer MacroPlayer { get; } = new();

    private readonly List<EditorTab> _editors = new();
    /// <summary>Onglets de session de fichiers en cours.</summary>
    private readonly List<FileSessionTab> _fileTabs = new();
    private readonly Dictionary<FileSessionTab, IDisposable> _fileLogins = new();
    /// <summary>Onglets de session graphique (RDP, VNC) : ils s'affichent comme les autres.</summary>
    private readonly List<IPageTab> _rdpTabs = new();
    /// <summary>Shortcut → what to run. CanRun decides whether the key is handled here or
    /// left to the page that is showing (a text box, the graphical console…).</summary>
    private readonly Dictionary<string, (Action Run, Func<bool>? CanRun)> _shortcutRuns = new();

    #region Détachement des sessions dans des fenêtres indépendantes

    /// <summary>Host window for each detached tab. The tab stays in ContentHost, hidden — the
    /// session (and its connection) keeps running; the window is a pop-out view of it.</summary>
    private readonly Dictionary<IDetachableTab, DetachedWindow> _detached = new();

    #endregion

    /// <summary>O(1) index map for TabBar.Places.</summary>
    private readonly Dictionary<object, int> _tabPlaces = new(ReferenceEqualityComparer.Instance);
    /// <summary>Trailing-edge debounce for TabsChanged.</summary>
    private readonly DispatcherTimer _tabsSaveTimer = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>Identifiants résolus pour le partage d'équipe, mémorisés à l'ouverture :
    /// la Session du magasin conserve un CredentialId équipe que CredentialOf ne sait pas lire.</summary>
    private readonly Dictionary<Guid, TeamSelection> _teamCredentials = new();
    /// <summary>
    /// Keyed by instance: two equal sessions are tracked apart.
    /// </summary>
    private readonly HashSet<Session> _x11Ready = new(ReferenceEqualityComparer.Instance);

    /// <summary>Favorite sessions.</summary>
    public FavoriteStore Favorites { get; } = FavoriteStore.ForApp();

    private readonly SidebarState _sidebarState = SidebarState.ForApp();

    /// <summary>Last collected measure per session.</summary>
    public LastMeasureStore Measures { get; } = LastMeasureStore.ForApp();

    public TunnelRunner TunnelRunner { get; } = new(TunnelDebugOptions);

    private double _sideWidth = 290;
    /// <summary>
    /// Filled by SharedConnection, keyed by its joined string.
    /// </summary>
    private readonly Dictionary<string, SessionConnection> _connections = new();

    private readonly List<TerminalTab> _tabs = new();
    private int _nextNumber = 2;

    public MainWindow(VaultSession vault)
    {
        _vault = vault;
        _settings = vault.Settings;
        SshAgentChoice.Apply(_settings.AgentPipePath);
        vault.SettingsChanged += OnSettingsChanged;
        Store = new SessionStore(vault.Current);
        Credentials = new CredentialStore(vault.Current);
        Tunnels = new TunnelStore(vault.Current);
        SetUpTunnelLogins();

        InitializeComponent();
        NameLandmarks();
        TitleBar.Install(this);
        Sheets.SheetHost.Attach(this);
        Sheets.CredentialAccess.Attach(vault);
        Title = $"Priritro – {AppInfo.VersionLabel}";

        SetUpRibbon();
        SetUpEditor();
        SftpPanel.ShowSessionsRequested = () => ShowSideSftp(false);
        SetUpSplit();

        Sessions.Attach(Store, Favorites, _sidebarState);
        // Queued on the dispatcher because renaming touches the tab controls.
        Store.Changed += () => Dispatcher.BeginInvoke(RenameOpenTabs);
        Sessions.OpenRequested += s => Open(s);
        Sessions.EditRequested += (s, folder) => Edit(s, folder);
        Home.Attach(Store, Favorites, Measures);
        Home.OpenRequested += s => Open(s);
        Home.NewSessionRequested += () => Edit(null, "");
        Home.LocalTerminalRequested += OpenLocalTerminal;
        Home.PaletteRequested += ShowCommandPalette;
        Home.PaletteShortcut = () => ShortcutTable.Combo(ShortcutAction.CommandPalette)?.Display;
        TabBarView.SelectRequested += Select;
        TabBarView.CloseRequested += CloseTab;
        TabBarView.NewTabRequested += OpenLocalTerminal;
        TabBarView.FillMenu = (menu, tab) => FillTabMenu(menu, tab);
        Ribbon.MonitoringClicked += () => _selected?.ToggleMonitoring();
        Home.EditRequested += s => Edit(s, s.Folder);
        SideSwitch.ModeRequested += ShowSide;
        Ribbon.MacrosClicked += ToggleMacros;
        SetUpMacros();
        SetUpTabs();
        SetUpFileSessions();
        SetUpRdp();
        SetUpTeam();
        SetUpSync();
        SetUpShortcuts();
        SetUpSshKeys();

        PreviewKeyDown += OnPreviewKeyDown;
        // WebView2 sits behind an airspace hole whose Win32 child takes the keyboard directly,
        // so PreviewKeyDown never fires over a page. IsActive + GetAncestor still gate this
        // to our own windows, nothing else in the process.
        ComponentDispatcher.ThreadFilterMessage += OnThreadMessage;
        // Marshalled to the dispatcher before touching the ribbon. The Func wrapper carries the
        // assignment expression.
        TunnelRunner.StatusChanged += (_, _) => Dispatcher.BeginInvoke(new Func<bool>(() => Ribbon.ToolsHighlighted = TunnelRunner.ActiveCount > 0));

        RefreshTabs();
        Status.RefreshAgent();
        // Sessions from a newer version are kept in the store but not listed.
        if (Store.UnreadableCount > 0)
            Status.State = L.F("%lld session(s) d'une version plus récente, gardée(s) sans être affichée(s)", Store.UnreadableCount);
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, Key is System and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (EditorOwnsKey(key, Keyboard.Modifiers)) return;
        var run = ShortcutFor(key, Keyboard.Modifiers);
        if (run == null) return;
        // Marked handled so the focused control never sees a key that ran a shortcut.
        e.Handled = true;
        run();
    }

    /// <summary>Keys and Ctrl+wheel sent straight to a hosted Win32 child of this window.</summary>
    void OnThreadMessage(ref MSG msg, ref bool handled)
    {
        // Not active means another window has the keyboard, such as a dialog or a detached window.
        if (handled || !IsActive || msg.hwnd == IntPtr.Zero) return;
        var own = new WindowInteropHelper(this).Handle;
        // Messages to this window itself already go through PreviewKeyDown and are skipped so they
        // don't run twice. Only children whose root is this window get through.
        if (msg.hwnd == own || GetAncestor(msg.hwnd, 2 /* GA_ROOT */) != own) return;

        if (msg.message == WM_MOUSEWHEEL && (msg.wParam.ToInt64() & MK_CONTROL) != 0 && _selected is { } tab)
        {
            // The wheel delta is the signed high word of wParam. The cast to short keeps its sign,
            // so 0xFF880008 gives -120, which zooms out.
            var delta = (short)(msg.wParam.ToInt64() >> 16);
            tab.Zoom(delta > 0 ? 1 : -1);
            handled = true;
            return;
        }

        if (msg.message is not (WM_KEYDOWN or WM_SYSKEYDOWN)) return;
        var virtualKey = msg.wParam.ToInt32();
        var modifiers = ModifierKeys.None;
        // The high bit of GetKeyState means the key was down when this message was queued.
        if ((GetKeyState(VK_CONTROL) & 0x8000) != 0) modifiers |= ModifierKeys.Control;
        if ((GetKeyState(VK_SHIFT) & 0x8000) != 0) modifiers |= ModifierKeys.Shift;
        if ((GetKeyState(VK_MENU) & 0x8000) != 0) modifiers |= ModifierKeys.Alt;
        // plain keys and Shift+key belong to the page being typed into
        if (modifiers is ModifierKeys.None or ModifierKeys.Shift) return;
        var run = ShortcutFor(KeyInterop.KeyFromVirtualKey(virtualKey), modifiers);
        if (run == null) return;
        handled = true;
        // Run after the message filter returns, not from inside the hook.
        Dispatcher.BeginInvoke(run);
    }

    public void ToggleSidebar()
    {
        var hide = SidePanel.Visibility == Visibility.Visible;
        // Save the width before collapsing so reopening restores it.
        if (hide) _sideWidth = SideColumn.ActualWidth;
        SidePanel.Visibility = SideSplitter.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        // MinWidth must drop to 0 or the column could not shrink to a width of 0.
        SideColumn.MinWidth = hide ? 0 : 230;
        SideColumn.Width = new GridLength(hide ? 0 : _sideWidth);
    }

    /// <summary>Fenêtre des identifiants.</summary>
    void OpenCredentials() => new CredentialsWindow(this, Credentials).ShowDialog();

    /// <summary>Lance depuis la quick-connect bar : utilisateur@hôte[:port] → vraie session.</summary>
    public void QuickConnectTo(string text)
    {
        // Text that cannot be parsed opens nothing.
        var session = QuickConnect.Parse(text, _settings.DefaultUsername, _settings.DefaultAgentForwarding);
        if (session != null)
            Open(session, persist: false);
    }

    /// <param name="persist">a saved session is marked as used; quick connect and the
    /// SSH fallback of a Mosh session are not.</param>
    public TerminalTab? Open(Session session, bool persist = true)
    {
        // Graphical, browser and file sessions open as their own pages, so no terminal tab is
        // returned.
        if (session.Type == SessionType.Rdp)
        {
            OpenRdp(session, persist);
            return null;
        }
        if (session.Type == SessionType.Vnc)
        {
            OpenVnc(session, persist);
            return null;
        }
        if (session.Type == SessionType.Browser)
        {
            OpenBrowser(session, persist);
            return null;
        }

        if (session.Type == SessionType.Mosh)
        {
            if (!Dialog.Confirm(this, SessionTypeInfo.Label(SessionType.Mosh),
                    L.T("Mosh n'est pas encore disponible sous Windows. Voulez-vous ouvrir cette session en SSH ?"),
                    L.F("Ouvrir en %@", "SSH"), destructive: false))
                return null;
            // Work on a clone so the saved session keeps its Mosh type. Passing false keeps the
            // fallback from marking it used.
            var asSsh = session.Clone();
            asSsh.Type = SessionType.Ssh;
            return Open(asSsh, false);
        }

        if (!SessionTypeInfo.IsAvailableOnWindows(session.Type))
        {
            Dialog.Confirm(this, SessionTypeInfo.Label(session.Type),
                L.F("Les sessions %@ ne s'ouvrent pas encore sous Windows.", SessionTypeInfo.Label(session.Type)),
                L.T("OK"), destructive: false);
            return null;
        }

        // When this returns true, nothing below runs and no tab is returned.
        if (DeferForX11(session, persist)) return null;

        // Only sessions still in the store are marked used; a quick-connect session never is.
        if (persist && Store.Get(session.Id) != null) Store.MarkUsed(session.Id);
        // Clone so that filling in the username does not change the stored session.
        var effective = session.Clone();
        var credential = CredentialOf(session.CredentialId);
        // The session's own username wins; the credential only fills an empty one.
        if (credential != null && effective.Username.Length == 0) effective.Username = credential.Username;

        if (effective.Type is SessionType.S3 or SessionType.Ftp)
        {
            OpenFileSession(effective, credential);
            return null;
        }

        if (effective.Type == SessionType.Shell)
            return AddTab(effective.TabTitle, effective, SshLaunch.LocalShell, null);

        if (effective.Type is SessionType.Telnet or SessionType.Serial)
            return OpenDirect(effective, credential);

        // SSH: the shell and the SFTP browser share one connection.
        var ssh = SharedConnection(effective, credential);
        var tab = AddTab(effective.TabTitle, effective,
            () => Spec(effective, null, RootPassword(effective)),
            () => credential != null ? AskPassExpectation.PasswordThenMore : AskPassExpectation.AuthenticationOnly,
            ssh);
        // ssh.exe asks in the terminal, here or once the tab falls back to it: the tab types the
        // stored password at its first prompt.
        tab.LoginPassword = RootPassword(effective);
        // The browser uses the same connection as the shell, or null when SharedConnection fell
        // back.
        tab.Sftp = new SftpBrowser(effective, () => credential != null ? AskPassExpectation.DataTransfer : AskPassExpectation.None, ssh,
            RootPassword(effective))
        {
            FollowTerminal = _settings.FollowShellDirectory
        };
        tab.Sftp.FollowTerminalChanged += tab.FollowTerminalToggled;
        if (!_settings.AutoOpenSftp) return tab;

        // This is a one-shot timer, stopped on its first tick, 3 seconds after the tab opens.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Only for a session still shown in its tab: once the user has moved to Home, the
            // editor or another page, the sidebar must not jump to the file list.
            if (_selected?.Session != effective || ReferenceEquals(_selected, _selectedEditor) || ReferenceEquals(_selected, _selectedFile) || _rdpTabs.Any(r => ReferenceEquals(r, _selected))
                || SideMode == SideMode.Macros) return;
            ShowSide(credential != null ? SideMode.Sftp : SideMode.Sessions);
        };
        timer.Start();
        return tab;
    }

    public SideMode SideMode => SideSwitch.Mode;

    /// <summary>Sessions area or SFTP area of the sidebar.</summary>
    void ShowSideSftp(bool sftp) => ShowSide(sftp ? SideMode.Sftp : SideMode.Sessions);

    /// <summary>Browser of the file area the current page gets: a selected terminal gives its
    /// own while it runs; otherwise the editor's, then the file session's.</summary>
    SftpBrowser? FilesBrowser => _selected != null ? (_selected.IsRunning ? _selected.Sftp : null) : _selectedEditor?.Browser ?? _selectedFile?.Browser;

    void RefreshSideSwitch()
    {
        var has = FilesBrowser != null;
        SideSwitch.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // If there is a browser, restore SFTP when it was wanted and is not showing. If there is
        // none, leave SFTP mode; ShowSide then falls back to Sessions.
        if (has ? _sideSftp && SideSwitch.Mode != SideMode.Sftp : SideSwitch.Mode == SideMode.Sftp)
            ShowSide(SideMode.Sftp);
    }

    public void ShowSide(SideMode mode)
    {
        // The wish for the SFTP area is stored before the fallback below. A page without a browser
        // shows Sessions, and the SFTP area comes back once a browser exists again.
        _sideSftp = mode == SideMode.Sftp;
        // Without a browser for the current page, show Sessions instead.
        if (mode == SideMode.Sftp && FilesBrowser == null) mode = SideMode.Sessions;
        SideSwitch.Mode = mode;
        Sessions.Visibility = mode == SideMode.Sessions ? Visibility.Visible : Visibility.Collapsed;
        MacrosPanel.Visibility = mode == SideMode.Macros ? Visibility.Visible : Visibility.Collapsed;
        SftpPanel.Visibility = mode == SideMode.Sftp ? Visibility.Visible : Visibility.Collapsed;
        Ribbon.MacrosOn = mode == SideMode.Macros;
        // Re-show when switching tabs too: the panel is shared and would otherwise keep the
        // previous terminal's files.
        if (mode != SideMode.Sftp) return;
        var browser = FilesBrowser;
        SftpPanel.Show(browser);
        // Connect on demand when the area is shown. The task is not awaited.
        if (browser is { Status: SftpBrowser.State.Idle }) _ = browser.ConnectAsync();
    }

    public void ToggleMacros() => ShowSide(SideSwitch.Mode == SideMode.Macros ? SideMode.Sessions : SideMode.Macros);

    /// <summary>Connected session file browser.</summary>
    public SftpPanel SftpView => SftpPanel;

    public void ShowSftp() => ShowSideSftp(true);

    public void OpenLocalTerminal() => AddTab(L.T("Terminal local"), null, SshLaunch.LocalShell, null);

    /// <summary>The connection shared between the shell and the SFTP browser. A failure to
    /// build it falls back to independent connections.</summary>
    private SessionConnection? SharedConnection(Session session, Credential? credential)
    {
        var options = session.Ssh;
        var key = string.Join('\u001f', session.Id, session.Host.Trim(), session.Port, session.Username,
            options.PrivateKeyPath, options.JumpHost, options.ExtraArguments,
            options.AgentForwarding, options.Compression, options.KeepAliveSeconds, options.RemoteCommand,
            credential?.Id, options.X11Forwarding);
        // A cached connection is handed out as is, so later tabs of the same key share it.
        if (_connections.TryGetValue(key, out var existing)) return existing;
        try
        {
            // The password is read only when the connection asks for it.
            var connection = SessionConnection.For(session,
                () => credential != null ? PasswordOf(credential.Id) : null,
                new SshPrompts(this, session.TabTitle));
            // the shell forwards ssh.exe's X11Forwarding; SFTP, tunnels and the file manager get a
            // lazy on-demand environment that starts VcXsrv only if a program is actually run
            if (session.Ssh.X11Forwarding)
                connection.X11 = X11OnDemandFor(session).EnvironmentAsync;
            _connections[key] = connection;
            return connection;
        }
        catch (Exception e) when (e is SshFallbackException or SshConnectException)
        {
            TabLog?.Invoke($"ssh.exe : {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The ssh.exe command of an SSH tab, when the built-in connection can't be used: the session's
    /// options as ssh arguments, the legacy algorithms kept for the host (<paramref name="legacy"/>
    /// null: the default store) and, with a stored password, the password asked first.
    /// </summary>
    static LaunchSpec Spec(Session session, LegacyAlgorithmStore? legacy, Func<SecretBuffer?>? password)
    {
        var options = session.Ssh;
        List<string> arguments = [.. SshAgentChoice.IdentityAgentArguments];
        if (password != null) arguments.AddRange(["-o", "PreferredAuthentications=password,keyboard-interactive"]);
        if (session.Port is > 0 and not 22) arguments.AddRange(["-p", session.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        if (session.Username.Trim().Length > 0) arguments.AddRange(["-l", session.Username.Trim()]);
        if (options.PrivateKeyPath.Length > 0) arguments.AddRange(["-i", SshLaunch.ExpandHome(options.PrivateKeyPath)]);
        if (options.JumpHost.Length > 0) arguments.AddRange(["-J", options.JumpHost]);
        if (options.AgentForwarding) arguments.Add("-A");
        if (options.X11Forwarding) arguments.Add("-X");
        if (options.Compression) arguments.Add("-C");
        if (KeepAlivePolicy.OptionSeconds(options.KeepAliveSeconds) is { } seconds)
            arguments.AddRange(["-o", "ServerAliveInterval=" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        arguments.AddRange(SshLaunch.SplitArguments(options.ExtraArguments));
        arguments.AddRange(SshLaunch.LegacyOptions(session, legacy));
        arguments.AddRange(["-t", "--", session.Host.Trim()]);
        if (options.RemoteCommand.Trim().Length > 0) arguments.Add(options.RemoteCommand);
        var environment = SshLaunch.BaseEnvironment();
        if (options.X11Forwarding) X11Support.Environment()?.AddTo(environment);
        return new LaunchSpec(SshLaunch.SshExe, arguments, environment);
    }

    /// <summary>The password of the session's own credential (team or personal), read when asked; null without one.</summary>
    Func<SecretBuffer?>? RootPassword(Session session)
        => CredentialOf(session.CredentialId) is { } credential ? () => PasswordOf(credential.Id) : null;

    /// <summary>Builds a terminal tab, adds it to the page and selects it.</summary>
    TerminalTab AddTab(string title, Session? session, Func<LaunchSpec> spec, Func<AskPassExpectation>? policy = null,
                       SessionConnection? ssh = null, Func<ISessionTerminal>? terminalFactory = null)
    {
        TerminalTab? tab = null;
        // Numbers only ever increase, so a closed tab's number is not reused.
        tab = new TerminalTab(_nextNumber++, title, session, spec, policy, () => _settings, ssh, Terminal.TerminalHistory.For(_vault), terminalFactory);
        tab.CloseRequested += CloseTab;
        tab.RunningChanged += _ => RefreshTabs();
        tab.LegacyAlgorithmsChanged += _ => RefreshTabs();
        tab.MonitoringChanged += t => { if (t == _selected) RefreshRibbonState(); };
        tab.Log += line => TabLog?.Invoke($"onglet {tab.Number} : {line}");
        tab.HostKeyChanged += OnHostKeyChanged;
        tab.MonitorChanged += t => RecordMeasure(t);
        // The split view learns of the tab before Select refreshes it.
        _split?.TabAdded(tab!);
        AttachMacros(tab);
        _tabs.Add(tab);
        ContentHost.Children.Add(tab);
        Select(tab);
        return tab;
    }

    /// <summary>Stores the tab's latest measure for a saved session. force skips the
    /// 60-second throttle (used when the tab closes).</summary>
    void RecordMeasure(TerminalTab tab, bool force = false)
    {
        // Only a saved session with collected stats is recorded.
        if (tab.Session is not { } s || tab.Monitor?.Stats is not { } stats || Store.Get(s.Id) == null) return;
        Measures.Record(stats, s.Id, minimumInterval: force ? TimeSpan.Zero : TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// The content shows a single page: a terminal or Home. The other terminals stay
    /// alive in the TabBar.
    /// </summary>
    public void Select(TerminalTab? tab)
    {
        if (tab != null && FocusDetached(tab)) return;   // its window already on top — keep this workspace still

        HideEditors();
        HideFileSessions();
        HideRdpTabs();
        HideTeamFolder();
        _selected = tab;
        Home.Visibility = tab == null ? Visibility.Visible : Visibility.Collapsed;
        // hidden terminals stay connected; Home only shows when no terminal is selected
        foreach (var t in _tabs.Where(t => !IsDetached(t)))
            t.Visibility = t == tab || SplitShows(t, tab) ? Visibility.Visible : Visibility.Hidden;
        RefreshTabs();
        _split?.Refresh();
        if (_sideSftp) ShowSideSftp(true);   // the sidebar belongs to the selected session
        if (tab != null)
            Dispatcher.BeginInvoke(() => tab.Terminal.Focus(), DispatcherPriority.Input);
    }

    /// <summary>Moves through the attached terminals and Home, wrapping around.</summary>
    void SelectRelative(int step)
    {
        var all = _tabs.Where(t => !IsDetached(t)).ToList();
        if (all.Count == 0) return;
        // A selected tab that is not in the attached list also gets -1 from IndexOf, so it moves
        // as if Home were showing.
        var i = _selected == null ? -1 : all.IndexOf(_selected);
        // Home is the extra slot at position Count, and Home shows up here as -1, which is the
        // same as Count modulo Count+1. The double modulo keeps a negative sum positive. With 3
        // tabs, going back from index 0 gives (-1 % 4 + 4) % 4 = 3, which is Home. Going back from
        // Home gives (-2 % 4 + 4) % 4 = 2, the last tab.
        var n = ((i + step) % (all.Count + 1) + all.Count + 1) % (all.Count + 1);
        Select(n == all.Count ? null : all[n]);
    }

    public void CloseTab(TerminalTab tab)
    {
        // A lock closes tabs without asking.
        if (tab.IsRunning && !ClosingForLock && _settings.ConfirmOnCloseTab &&
            !Dialog.Confirm(this, L.F("Fermer « %@ » ?", tab.Title),
                L.T("La session est toujours active et sera interrompue."), L.T("Fermer"), destructive: false))
            return;
        // The order is taken while the closing tab is still in it, so its neighbour can be found.
        var order = TabOrder(false, true);
        // Forced before Shutdown, while the monitor still holds the last stats.
        RecordMeasure(tab, force: true);
        _split?.TabClosing(tab);
        ForgetDetached(tab);
        tab.Shutdown();
        // The SFTP browser is disposed without awaiting.
        tab.Sftp?.DisposeAsync();
        _tabs.Remove(tab);
        ContentHost.Children.Remove(tab);
        if (_selected == tab) SelectAny(TabReorder.NeighbourAfterClose(order, tab));
        else RefreshTabs();
    }

    /// <summary>Open tabs follow the sessions they reference instead of displaying a stale title:
    /// terminals, RDP/VNC pages and file sessions.</summary>
    private void RenameOpenTabs()
    {
        var renamed = false;
        foreach (var tab in _tabs)
            if (RenamedTabTitle(tab.Session, tab.Title) is { } title) { tab.Title = title; renamed = true; }
        foreach (var tab in _rdpTabs)
            if (RenamedTabTitle(tab.Session, tab.Title) is { } title) { tab.Title = title; renamed = true; }
        foreach (var tab in _fileTabs)
            if (RenamedTabTitle(tab.Session, tab.Title) is { } title) { tab.Title = title; renamed = true; }
        if (renamed) RefreshTabs();
    }
}
