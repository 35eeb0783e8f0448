/*
 * Keeps the main window's open tabs saved in the vault, runs team sharing, and opens browser, VNC
 * and X11-dependent SSH sessions. Saving is gated by _tabsStateReady, which only RestoreTabs or
 * SkipRestoreTabs set, so nothing is written before the restore decision has been made. A debounce
 * timer schedules saves, and vault locking and setting changes force them. Team work goes through
 * a TeamController polled by two dispatcher timers, and its Changed events are marshalled to
 * OnTeamChanged. Credentials picked from a team folder are tracked in _teamCredentials, so
 * CredentialOf and PasswordOf read them from that folder and not from the personal store.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using Priritro.App.Terminal;
using Priritro.App.UI.Sheets;
using Priritro.Core;
using Priritro.Core.Localization;
using Priritro.Core.Net;
using Priritro.Core.Rdp;
using Priritro.Core.Ssh;
using Priritro.App.Sftp;
using Priritro.App.Vnc;
using Auto = System.Windows.Automation;
using Forms = System.Windows.Forms;
using Priritro.Core.Launch;
using Priritro.Core.Sessions;
using Priritro.Core.Settings;
using Priritro.Core.Team;
using Priritro.Core.Tunnels;

namespace Priritro.App.UI;

/// <summary>Fenêtre principale : barre latérale, grille d'onglets.</summary>
public partial class MainWindow : Window
{
    /// <summary>Met à jour l'élément du menu.</summary>
    private void DetachTabMenu(IDetachableTab tab, Action<string, Action, bool> add)
    {
        // A detached tab offers to come back to the main window. Any other tab offers to open in
        // its own window.
        if (IsDetached(tab))
        {
            add(L.T("Rattacher à la fenêtre principale"), () => Reattach(tab), true);
            return;
        }
        add(L.T("Détacher dans une fenêtre"), () => Detach(tab), true);
    }

    /// <summary>Ferme les fenêtres d'onglet.</summary>
    private void CloseTabsWindows()
    {
        // Saving happens first, because TabOrder(includeDetached: true) still sees the detached
        // tabs at this point. Once they are released they would drop out of the saved set.
        SaveTabsNow();
        // The loop enumerates a ToList snapshot because it removes entries from _detached as it
        // goes.
        foreach (var (tab, window) in _detached.ToList())
        {
            _detached.Remove(tab);
            window.Release(true);
        }
    }
    /// <summary>Restauration des onglets publiée.</summary>
    public bool TabsStateReady => _tabsStateReady;

    /// <summary>Prépare l'opération.</summary>
    private void ScheduleTabsSave()
    {
        // Before the restore decision, a save would overwrite the stored tabs with the current
        // set, which is still empty.
        if (!_tabsStateReady) return;
        _tabsSaveTimer.Stop();
        // Removing the handler before adding it leaves exactly one subscription, however often
        // this runs. Stop then Start restarts the interval, so a burst of changes produces a
        // single save after the last one.
        _tabsSaveTimer.Tick -= OnTabsSaveTick;
        _tabsSaveTimer.Tick += OnTabsSaveTick;
        _tabsSaveTimer.Start();
    }
    /// <summary>Gère l'événement.</summary>
    private void OnTabsSaveTick(object? sender, EventArgs e) => SaveTabsNow();

    /// <summary>Enregistre immédiatement les onglets ouverts.</summary>
    public void SaveTabsNow()
    {
        // A pending tick is cancelled because the save is happening now.
        _tabsSaveTimer.Stop();
        // A locked vault has no Current to write to, so the save is skipped and the timer stays
        // stopped.
        if (!_tabsStateReady || !_vault.IsUnlocked) return;
        try
        {
            // Le réglage peut changer sans fermer d'onglet : il prime, sinon
            // l'ancien contenu resterait et rejouerait la session la prochaine fois.
            var changed = _settings.RestoreTabs
                ? CurrentSavedTabs().Save(_vault.Current)
                : SavedTabs.Clear(_vault.Current);
            // The log line is written only when Save or Clear reports that the stored content
            // actually changed.
            if (changed) TabLog?.Invoke(_settings.RestoreTabs ? $"onglets enregistrés : {CurrentSavedTabs().Tabs.Count}"
                                                              : "onglets enregistrés effacés");
        }
        catch (Exception ex) when (ex is (IOException or UnauthorizedAccessException) and not Priritro.Core.Vault.VaultChangedOnDiskException)
        { TabLog?.Invoke("enregistrement des onglets ouverts impossible : " + ex.Message); }
    }

    /// <summary>État des onglets ouverts.</summary>
    public SavedTabs CurrentSavedTabs() => SavedTabs.Collect(
        TabOrder(includeDetached: true, includeEditors: false).Select(TabSession),
        id => Store.Get(id) != null);

    /// <summary>Réagit au verrouillage du coffre.</summary>
    private void OnVaultLocking() => SaveTabsNow();

    /// <summary>Réagit au changement du réglage.</summary>
    private void OnRestoreSettingChanged(AppSettings settings)
    {
        // A save is triggered only by a real change of RestoreTabs. It is queued on the dispatcher
        // instead of running inside the settings notification.
        if (settings.RestoreTabs == _restoreTabsSetting) return;
        _restoreTabsSetting = settings.RestoreTabs;
        Dispatcher.BeginInvoke(SaveTabsNow);
    }

    /// <summary>Reprise sécurisée après plantage.</summary>
    public static bool HoldRestoreAfterCrash { get; set; }

    /// <summary>Des onglets attendent d'être rétablis.</summary>
    public bool HasTabsToRestore
        => _settings.RestoreTabs && _vault.IsUnlocked && SavedTabs.Load(_vault.Current) is { Tabs: { Count: > 0 } };

    /// <summary>Prend en compte le réglage.</summary>
    public void SkipRestoreTabs()
    {
        // Skipping restore clears the crash hold and opens saving. It also records the current
        // setting so that OnRestoreSettingChanged compares against it.
        HoldRestoreAfterCrash = false;
        _restoreTabsSetting = _settings.RestoreTabs; _tabsStateReady = true;
    }
    /// <summary>Rétablit les onglets.</summary>
    public void RestoreTabs()
    {
        // The method runs once. While the crash hold is set it returns before the finally block,
        // so _tabsStateReady stays false and no save can overwrite the user's saved tabs.
        if (_tabsStateReady) return;
        // Session de repli sûre en cours : ses onglets ne sont pas ceux de
        // l'utilisateur, on ne les rétablit pas (ils seraient même enregistrés).
        if (HoldRestoreAfterCrash) return;
        // The baseline for OnRestoreSettingChanged is recorded before any early return.
        _restoreTabsSetting = _settings.RestoreTabs;
        try
        {
            // Restore is skipped if tabs are already open, the setting is off or the vault is
            // locked. The finally block still marks the state ready, so saving starts either way.
            if (!_settings.RestoreTabs || _tabs.Count > 0 || !_vault.IsUnlocked) return;
            var saved = SavedTabs.Load(_vault.Current);
            if (saved == null) return;
            // Entries whose sessions have been deleted from the store are dropped before opening.
            saved = saved.WithoutDeleted(Store.IsDeleted);
            // pages keeps one slot per restored entry, holding null where nothing opened, so that
            // saved.Selected still indexes the right tab. For example, with three entries where
            // the second has a type not available on Windows, pages is [tab, null, tab] and
            // Selected 2 picks the third tab.
            var pages = new List<object?>();
            foreach (var restored in saved.ToOpen(Store.Get))
            {
                // A null entry is reopened as a local terminal. The page is the terminal just
                // appended to _tabs.
                if (restored == null) { OpenLocalTerminal(); pages.Add(_tabs[^1]); continue; }
                if (restored.Type == SessionType.Rdp) pages.Add(OpenRdp(restored, false));
                else if (restored.Type == SessionType.Browser) pages.Add(OpenBrowser(restored, false));
                else pages.Add(SessionTypeInfo.IsAvailableOnWindows(restored.Type)
                    ? Open(restored, false) : null);
            }
            // The log reports how many pages opened against the saved count, for example "2 sur
            // 3".
            TabLog?.Invoke($"onglets rouverts : {pages.Count(t => t != null)} sur {saved.Tabs.Count}, "
                + $"sélectionné {saved.Selected?.ToString() ?? "accueil"}");
            // A missing or out-of-range index passes null to SelectAny.
            SelectAny(saved.Selected is { } index && index < pages.Count ? pages[index] : null);
        }
        finally { _tabsStateReady = true; }
    }
    /// <summary>Contrôleur des équipes.</summary>
    internal TeamController Team { get; private set; } = null!;

    /// <summary>Affiche des dossiers fictifs.</summary>
    internal bool TeamIsExample { get; private set; }

    /// <summary>Section de barre latérale d'État.</summary>
    internal TeamSidebar? TeamSide => _teamSidebar;

    /// <summary>État affiché.</summary>
    internal TeamFolderView? TeamView => _teamShown is null ? null : _teamView;

    /// <summary>Prépare l'opération.</summary>
    private void SetUpTeam()
    {
        // The team sidebar's sections are attached to the session list as extra sections, so they
        // are refreshed along with it.
        _teamSidebar = new TeamSidebar(this, Sessions, _sidebarState);
        Sessions.ExtraSections = _teamSidebar.Sections;
        // The controller gets vault-backed secrets, file preferences, a Plus-license check and a
        // relay backend. The false argument marks it as a real team, not the example one.
        UseTeam(new TeamController(
            new VaultTeamSecrets(_vault.Current), FileTeamPreferences.ForApp(),
            () => PlusLicense.IsPlus, TeamBackend.CreateRelay(SyncLicenseToken), null, null, "windows")
        { KeptRoot = Path.Combine(AppPaths.DataDirectory, "team-copies") }, false);
        // License changes reach OnTeamChanged through the dispatcher.
        PlusLicense.Watch(this, () => Dispatcher.BeginInvoke(OnTeamChanged));
        _teamTimer = new System.Windows.Threading.DispatcherTimer { Interval = TeamController.PollInterval };
        // Regular polling does not force a refresh. Ticks and reads are not awaited, and
        // ReadTeamAsync swallows its own errors.
        _teamTimer.Tick += (_, _) => ReadTeamAsync(false);
        _teamTimer.Start();
        _invitationTimer = new System.Windows.Threading.DispatcherTimer { Interval = TeamController.InvitationPollInterval };
        _invitationTimer.Tick += (_, _) => ReadInvitationsAsync();
        _invitationTimer.Start();
        // Both polling timers stop when the window closes.
        Closed += (_, _) => { _teamTimer.Stop(); _invitationTimer.Stop(); };
        // The first team read happens as soon as the window loads, without waiting for the first
        // tick.
        Loaded += (_, _) => ReadTeamAsync(false);
    }

    /// <summary>Change l'état.</summary>
    internal void UseTeam(TeamController team, bool example)
    {
        // The previous controller is unsubscribed so that its late events cannot redraw for the
        // new one. The shown folder belonged to it, so the folder view is hidden too.
        if (Team != null) Team.Changed -= OnTeamChangedFromController;
        HideTeamFolder();
        Team = team;
        TeamIsExample = example;
        team.Changed += OnTeamChangedFromController;
        // The UI is refreshed immediately with the new controller's state.
        OnTeamChanged();
    }
    /// <summary>Gère l'événement.</summary>
    private void OnTeamChangedFromController()
        => Dispatcher.BeginInvoke(OnTeamChanged);

    /// <summary>Réagit au changement.</summary>
    private void OnTeamChanged()
    {
        // The session list is refreshed first, so the team sidebar sections reflect the new state.
        Sessions.Refresh();
        // Une équipe affichée et n'existant plus se ferme.
        if (_teamShown is { } shown && Team.Teams.All(t => t.Id != shown.Team))
            CloseTeamFolder(shown);
        _teamView?.Render();
    }

    /// <summary>Relies the folders to the server.</summary>
    internal async Task ReadTeamAsync(bool force)
    {
        // _teamReading is shared with ReadInvitationsAsync, so a read in progress makes any other
        // request return at once; it is dropped, not queued. Example teams and disallowed
        // controllers are never read. Errors other than cancellation are discarded.
        if (_teamReading || TeamIsExample || !Team.IsAllowed) return;
        _teamReading = true;
        try { await Team.RefreshAsync(force); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        finally { _teamReading = false; }
    }

    /// <summary>Prépare l'opération.</summary>
    internal void ReadTeamSoon()
    {
        // Forced reads are throttled to one per 5 seconds. A call at t=0 reads, one at t=3 s is
        // ignored, and one at t=6 s reads again. The timestamp is updated even when ReadTeamAsync
        // then skips because a read is running.
        if (DateTime.UtcNow - _teamAskedAt < TimeSpan.FromSeconds(5)) return;
        _teamAskedAt = DateTime.UtcNow;
        ReadTeamAsync(true);
    }

    /// <summary>Récupère les données supplémentaires.</summary>
    private async Task ReadInvitationsAsync()
    {
        // Invitations are polled only while the controller is waiting for one. The poll uses the
        // same busy flag as team reads.
        if (_teamReading || TeamIsExample || !Team.IsWaitingForInvitation) return;
        _teamReading = true;
        try { await Team.RefreshInvitationsAsync(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        finally { _teamReading = false; }
    }

    /// <summary>Prépare l'opération.</summary>
    internal void ShowTeamFolder(TeamSelection selection)
    {
        // Showing the same selection while the view is already visible does nothing.
        if (_teamShown == selection && _teamView?.IsVisible == true) return;
        Select(null);
        // The folder view is created once, added to ContentHost and reused for later selections.
        if (_teamView == null)
        {
            _teamView = new TeamFolderView(this);
            ContentHost.Children.Add(_teamView);
        }
        _teamShown = selection;
        _teamView.Show(selection);
        _teamView.Visibility = Visibility.Visible;
        Home.Visibility = Visibility.Collapsed;
    }

    /// <summary>Masque l'élément.</summary>
    private void HideTeamFolder()
    {
        _teamShown = null;
        if (_teamView != null) _teamView.Visibility = Visibility.Collapsed;
    }

    /// <summary>État affiché.</summary>
    internal TeamSelection? ShownTeamFolder => _teamShown;

    /// <summary>Ferme l'état.</summary>
    internal void CloseTeamFolder(TeamSelection selection)
    { if (_teamShown == selection) Select(null); }

    /// <summary>Ouvre le formulaire dédié.</summary>
    internal void OpenTeamSetup(TeamSetupMode mode)
        => new TeamSetupSheet(this, Team, mode).Show();

    /// <summary>Ouvre le formulaire dédié.</summary>
    internal void OpenTeamInvitation(string code)
    {
        // An open join sheet is prefilled with the code rather than a second sheet being opened.
        var sheet = SheetHost.OpenSheets(this).OfType<TeamSetupSheet>().FirstOrDefault(s => s.IsJoin);
        if (sheet is not null) sheet.Prefill(code);
        else new TeamSetupSheet(this, Team, TeamSetupMode.Join, code).Show();
    }

    /// <summary>Ouvre le formulaire dédié.</summary>
    internal void OpenNewSharedFolder(Guid team)
        => new NewSharedFolderSheet(this, Team, team).Show();

    /// <summary>Ouvre le formulaire dédié.</summary>
    internal void OpenAddMember(TeamSelection selection)
        => new TeamAddMemberSheet(this, Team, selection).Show();

    /// <summary>Ouvre la ressource choisie.</summary>
    internal void OpenTeamSession(TeamSessionItem item, TeamSelection selection)
    {
        var folder = Team.Folder(selection);
        // Nothing happens unless the folder exists and grants "connect".
        if (folder is null || !folder.Can("connect")) return;
        // Les identifiants d'une équipe ne vont jamais dans le coffre personnel.
        if (Team.Login(item, selection) is var (credential, _))
            _teamCredentials[credential.Id] = selection;
        Open(Team.SessionToOpen(item, selection), false);
        // The connection is recorded without awaiting the result.
        Team.RecordAsync("connect", item.Id, item.Session.DisplayName, selection);
    }

    /// <summary>Identifiant d'équipe ou coffre personnel.</summary>
    private Priritro.Core.Sessions.Credential? CredentialOf(Guid? id)
        => id is { } x && TeamCredentialFor(x) is { } tc ? tc.Credential : Credentials.Get(id);

    /// <summary>Mot de passe d'équipe ou personnel.</summary>
    private Priritro.Core.Vault.SecretBuffer? PasswordOf(Guid id)
        => TeamCredentialFor(id) is { } tc
            ? (tc.Password.Length == 0 ? null
                : Priritro.Core.Vault.SecretBuffer.CopyOf(
                    System.Text.Encoding.UTF8.GetBytes(tc.Password)))
            : Credentials.Password(id);

    /// <summary>Identifiant d'équipe retenu pour cet identifiant.</summary>
    private TeamCredentialItem? TeamCredentialFor(Guid id)
    {
        // The result is null when the id was never mapped, the folder no longer exists, or the
        // credential is gone from it. In those cases the callers fall back to the personal store.
        if (!_teamCredentials.TryGetValue(id, out var selection)) return null;
        var folder = Team.Folder(selection);
        return folder?.Credentials.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>Prépare l'opération.</summary>
    private void SetUpTunnelLogins()
    {
        // The askpass helper is expected beside the application. The resolver returns null when
        // the tunnel's credential is not in the personal store. The password is read only when the
        // callback is invoked.
        TunnelRunner.Logins = new TunnelLogins(
            Path.Combine(AppContext.BaseDirectory, "priritro-askpass.exe"),
            tunnel =>
            {
                var credential = Credentials.Get(tunnel.CredentialId);
                return credential is null ? null
                    : new TunnelCredential(credential.Username,
                                           () => Credentials.Password(credential.Id)!);
            },
            AskTunnelPasswordAsync);
    }
    /// <summary>Active la tâche.</summary>
    private async Task<Priritro.Core.Vault.SecretBuffer?> AskTunnelPasswordAsync(Tunnel tunnel, string user, System.Threading.CancellationToken token)
    {
        // The target shown in the dialog has the form user@sshhost, for example admin@bastion.
        var target = user + "@" + tunnel.SshHost;
        // The dialog must run on the UI thread, so it goes through Dispatcher.InvokeAsync.
        // ConfigureAwait(false) lets the rest of the method continue off that thread.
        var (password, _) = await Dispatcher
            .InvokeAsync(() =>
            {
                var answer = TunnelPasswordDialog.Ask(this, tunnel.DisplayName, target, token);
                // The password is stored only when one was entered and the second item of the
                // answer is true.
                if (answer.Item1 != null && answer.Item2) SaveTunnelPassword(tunnel, user, answer.Item1);
                return answer;
            })
            .Task.ConfigureAwait(false);
        return password;
    }
    /// <summary>Enregistre les données.</summary>
    private void SaveTunnelPassword(Tunnel tunnel, string user, Priritro.Core.Vault.SecretBuffer password)
    {
        try
        {
            // Each save creates a new credential named after the tunnel.
            var credential = new Priritro.Core.Sessions.Credential { Name = L.F("Tunnel « %@ »", tunnel.DisplayName), Username = user };
            Credentials.Upsert(credential, password.ReadOnlySpan, true);
            // Le tunnel est relu ici : il peut avoir été modifié ou supprimé
            // pendant que la boîte de dialogue attendait la réponse.
            var current = Tunnels.Get(tunnel.Id);
            if (current != null)
            {
                // The fresh copy of the tunnel is edited as a clone and written back with Upsert.
                var updated = current.Clone();
                updated.CredentialId = credential.Id;
                Tunnels.Upsert(updated);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Status.State = L.F("Enregistrement du mot de passe impossible : %@", SystemMessage.For(ex)); }
    }

    /// <summary>Ouvre la ressource choisie.</summary>
    public Priritro.App.Browser.BrowserTab? OpenBrowser(Session session, bool persist = true)
    {
        // An unparseable address raises an alert without awaiting it and returns null, and
        // RestoreTabs records that null.
        if (Priritro.Core.Browser.WebAddress.Parse(session.Host) is null)
        {
            AlertSheet.ShowMessageAsync(this, L.F("Impossible d'ouvrir « %@ »", session.DisplayName),
                Priritro.Core.Browser.WebAddress.InvalidMessage(session.Host));
            return null;
        }
        // Usage is marked only for persisted opens of stored sessions. RestoreTabs passes persist
        // false.
        if (persist && Store.Get(session.Id) is not null) Store.MarkUsed(session.Id);
        var tab = new Priritro.App.Browser.BrowserTab(_nextNumber++, session.Clone(), this);
        tab.Log += line => TabLog?.Invoke($"onglet {tab.Number} (web) : {line}");
        AddPageTab(tab);
        return tab;
    }

    /// <summary>Ouvre la ressource choisie.</summary>
    public VncTab? OpenVnc(Session session, bool persist = true)
    {
        var host = session.Host.Trim();
        // The host is rejected when it is empty, fails the token check, or is longer than 253
        // characters, the maximum length of a DNS name.
        if (host.Length == 0 || !SessionSafety.IsSafeToken(host) || host.Length > 253)
        {
            var reason = host.Length == 0 ? L.T("Aucun hôte n'est renseigné pour cette session.") : L.F("Adresse invalide : %@", host);
            AlertSheet.ShowMessageAsync(this, L.F("Impossible d'ouvrir « %@ »", session.DisplayName), reason);
            return null;
        }
        if (persist && Store.Get(session.Id) is not null) Store.MarkUsed(session.Id);
        var copy = session.Clone();
        var stored = CredentialOf(session.CredentialId);
        // The credential's username is used only when the session has none of its own.
        if (stored != null && copy.Username.Length == 0)
            copy.Username = stored.Username;
        var tab = new Priritro.App.Vnc.VncTab(_nextNumber++, copy,
            stored,
            VncServices());
        // The tab strip is redrawn whenever the VNC tab starts or stops running.
        tab.RunningChanged += _ => RefreshTabs();
        tab.Log += line => TabLog?.Invoke($"onglet {tab.Number} (VNC) : {line}");
        AddPageTab(tab);
        return tab;
    }

    /// <summary>Valeurs partagées par les onglets VNC.</summary>
    private VncTabServices VncServices()
        => new(this, id => PasswordOf(id),
            _vncPasswords ??= new Priritro.Core.Vnc.VncPasswords(RdpPasswords),
            title => new SshPrompts(this, title), TunnelDebugOptions,
            RdpUsesSshLibrary(),
            Pins(VaultCertificatePins.Vnc),
            prompt => AskVncCertificate(prompt),
            () => _settings, s => Store.Get(s.Id) != null,
            s => { if (Store.Get(s.Id) is { } stored)
                   { stored.Extra ??= new();
                     // Only the "vnc" entry of Extra is copied into the stored session, and
                     // nothing happens if the session is no longer stored. _vncPasswords above is
                     // created once and shared by every call of this method.
                     if (s.Extra is { } e && e.TryGetValue("vnc", out var v)) stored.Extra["vnc"] = v;
                     Store.Upsert(stored); } },
            () => [.. Store.Sessions]);

    /// <summary>Demande confirmation avant de traiter l'empreinte faute d'épinglage encore.</summary>
    private bool AskVncCertificate(CertificatePrompt prompt) => FileSessionPrompts.AskCertificate(this, prompt);

    /// <summary>Ajoute un onglet RDP, Web ou VNC.</summary>
    private void AddPageTab(FrameworkElement tab)
    {
        // The cast throws for an element that is not an IPageTab. RDP, web and VNC tabs all share
        // _rdpTabs.
        var page = (IPageTab)tab;
        _rdpTabs.Add(page);
        ContentHost.Children.Add(tab);
        SelectRdp(page);
    }

    /// <summary>True si l'ouverture doit attendre le démarrage du
    /// serveur X (serveur embarqué : quelques secondes sinon).</summary>
    private bool DeferForX11(Session session, bool persist)
    {
        // SSH sessions with X11 forwarding launched through ssh.exe are deferred. A session found
        // in _x11Ready is being reopened by OpenWithX11Async after the server check, so removing
        // its marker lets that call open it directly.
        if (session.Type != SessionType.Ssh || !session.Ssh.X11Forwarding
            || _x11Ready.Remove(session) || !UsesSshExe(session)) return false;
        OpenWithX11Async(session, persist);
        return true;
    }

    /// <summary>True si le lancement passera par ssh.exe.</summary>
    private static bool UsesSshExe(Session session)
    {
        // OptionsFor throws SshFallbackException when the session needs ssh.exe. A normal return
        // means the built-in library handles it.
        try { SessionConnection.OptionsFor(session); return false; }
        catch (SshFallbackException) { return true; }
    }

    /// <summary>Démarre le serveur X s'il n'est pas encore là (tâche de fond).</summary>
    private async Task OpenWithX11Async(Session session, bool persist)
    {
        // On success the DISPLAY value is logged. Without a server, the fallback helper runs
        // unawaited and the session still opens.
        if (await X11Support.EnsureServerAsync(_settings.LaunchXServerForX11) && X11Support.Display() is { } display)
            TabLog?.Invoke("X11 : DISPLAY=" + display);
        else
        {
            // Sans serveur, la session s'ouvre sans X11 et l'utilisateur est prévenu.
            TabLog?.Invoke("X11 : pas de serveur X (" + X11FailureReason() + "), session ouverte sans X11");
            _ = AttachGraphicalAppX11Async(null, session);
        }
        // The marker makes the nested DeferForX11 call return false. The removal afterwards clears
        // it in case Open returned before checking.
        _x11Ready.Add(session);
        Open(session, persist);
        _x11Ready.Remove(session);
    }

    /// <summary>Serveur X à la demande d'une session déjà ouverte (repli de ssh).</summary>
    private X11OnDemand X11OnDemandFor(Session session)
    {
        var onDemand = new X11OnDemand(() => _settings.LaunchXServerForX11);
        // When the X11 channel is refused, the callback is queued on the dispatcher, logs the
        // reason and hands this same on-demand object to the fallback helper.
        onDemand.Unavailable = () => Dispatcher.BeginInvoke(() =>
        {
            TabLog?.Invoke($"X11 : « {session.DisplayName} » : canal X11 refusé, pas de serveur X ({X11FailureReason()})");
            _ = AttachGraphicalAppX11Async(onDemand, session);
        });
        return onDemand;
    }

    /// <summary>Pourquoi le serveur X n'a pas démarré, formulé en français.</summary>
    private string X11FailureReason()
        => !X11Support.IsAvailable()
            ? "serveur non livré"
            : !_settings.LaunchXServerForX11
                ? "lancement coupé dans les réglages"
                : X11Host.Instance.LastIntegrityProblem is { } integrity
                    ? "fichiers du serveur altérés : " + integrity
                : "démarrage impossible";

    /// <summary>Sessions enregistrées.</summary>
    public Priritro.Core.Sessions.SessionStore Store { get; }

    /// <summary>Identifiants enregistrés.</summary>
    public CredentialStore Credentials { get; }

    /// <summary>Tunnels enregistrés.</summary>
    public TunnelStore Tunnels { get; }

    /// <summary>Options de trace des tunnels.</summary>
    private static IReadOnlyList<string> TunnelDebugOptions() => [];

    /// <summary>Onglets actuellement ouverts.</summary>
    public IReadOnlyList<TerminalTab> Tabs => _tabs;

    /// <summary>Onglet affiché.</summary>
    public TerminalTab? SelectedTab => _selected;

    /// <summary>True while the window is closing with the vault locking.</summary>
    public bool ClosingForLock { get; set; }

    /// <summary>Événement journalisé.</summary>
    public event Action<string>? TabLog;
}
