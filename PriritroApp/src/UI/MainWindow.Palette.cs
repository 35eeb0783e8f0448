using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Priritro.App.Rdp;
using Priritro.App.Terminal;
using Priritro.App.UI.Sheets;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Palette;
using Priritro.Core.Plus;
using Priritro.Core.Rdp;
using Priritro.Core.Sessions;
using Priritro.Core.Split;

namespace Priritro.App.UI;

public partial class MainWindow
{
    /// <summary>
    /// Catalogue servi à ⌘K. Il est bâti à l'ouverture : le graphe d'onglets
    /// change pendant l'exécution, et la recherche vit hors de l'interface —
    /// un instantané est plus simple que des mises à jour partielles.
    /// </summary>
    private PaletteCatalog BuildPaletteCatalog()
    {
        // The catalog is a snapshot. Tools without a Run action are left out so every listed tool
        // can run, and a tunnel with an empty Name gets no summary.
        return new PaletteCatalog
        {
            Sessions = [.. Store.Sessions.Select(PaletteSessionItem)],
            Actions = Priritro.Core.Palette.PaletteCatalogBuilder.ActionItems(new PaletteActionState
            {
                MosaicActive = _split?.Mosaic != null,
                SidebarVisible = SidePanel.Visibility == Visibility.Visible,

                Tools =
                [
                    .. Tools().Where(t => t.Run is not null)
                             .Select(t => new PaletteTool(
                                 t.Id, t.MenuTitle, t.Group, t.Symbol, t.Tint)),
                ],

                Macros = [.. Macros.Macros.Select(m => new PaletteMacro(m.Id, m.Name))],

                // Seuls les tunnels arrêtés ont une commande sûre à offrir.
                IdleTunnels =
                [
                    .. Tunnels.Tunnels
                              .Where(t => !TunnelRunner.StatusOf(t.Id).IsActive)
                              .Select(t => new PaletteTunnel(
                                  t.Id, t.DisplayName,
                                  t.Name.Length == 0 ? null : t.Summary)),
                ],
            }),
            Settings = Priritro.Core.Palette.PaletteCatalogBuilder.SettingsItems(),
            DefaultUser = _settings.DefaultUsername,
        };
    }

    /// <summary>Une fiche de session, prête à recevoir son icône et sa teinte.</summary>
    private PaletteItem PaletteSessionItem(Session session)
    {
        // The subtitle joins folder and user@host with " · ". For example, folder "Prod", user
        // "root" and host "db1" give "Prod · root@db1". With no folder and no user it is "db1",
        // and with neither folder nor host it is null.
        List<string> details = [];
        if (session.Folder.Length > 0)
            details.Add(session.Folder);
        // Without a host the username is dropped as well.
        if (session.Host.Length > 0)
            details.Add(
                (session.Username.Length == 0 ? "" : session.Username + "@")
                + session.Host);

        // Même icône SF Symbol que la liste des sessions, colorée par type.
        string symbol = SessionIcons.Symbol(session);
        // If the session's own symbol does not exist, the symbol for its type is used.
        return new PaletteItem(
            $"session:{session.Id}",
            PaletteGroup.Sessions,
            new PaletteCommand.OpenSession(session.Id),
            session.DisplayName,
            Symbol: SfSymbol.Exists(symbol) ? symbol : SessionIcons.Symbol(session.Type))
        {
            Subtitle = details.Count == 0 ? null : string.Join(" · ", details),
            Trailing = SessionTypeInfo.Label(session.Type),
            TintKey = SessionIcons.TintKey(session),
            Keywords = [session.Host, session.Username, session.Folder,
                        SessionTypeInfo.Label(session.Type)],
            LastUsed = session.LastUsed,
            UsesTerminal = session.Type is SessionType.Ssh or SessionType.Telnet or SessionType.Serial
                                        or SessionType.Mosh or SessionType.Shell,
        };
    }

    /// <summary>La ligne en surbrillance a été retenue par l'utilisateur.</summary>
    private void RunPaletteItem(PaletteItem item, bool newTab)
    {
        // When a guard fails because the session, macro, tunnel or tool is gone, no case matches
        // and the item does nothing.
        switch (item.Command)
        {
            // With newTab a further tab is always opened. Otherwise an existing tab for the
            // session is reused.
            case PaletteCommand.OpenSession open
                when Store.Get(open.Id) is { } session:
                if (newTab)
                    Open(session);
                else
                    OpenOrSelect(session);
                break;

            case PaletteCommand.QuickConnectTo quick:
                QuickConnectTo(quick.Text);
                break;

            case PaletteCommand.OpenInMosaic mosaic:
                OpenInMosaic(
                    [.. mosaic.Ids.Select(Store.Get).OfType<Session>()]);
                break;

            // A macro is only played when the selected tab is running. Otherwise a message
            // explains why nothing happened.
            case PaletteCommand.RunMacro run
                when Macros.Macros.FirstOrDefault(m => m.Id == run.Id) is { } macro:

                // Une macro frappe dans un terminal : sans onglet actif, elle
                // n'a rien à viser, autant le dire.
                if (_selected is { IsRunning: true })
                    PlayMacro(macro);
                else
                    AlertSheet.ShowMessageAsync(this, macro.Name,
                        Priritro.Core.Localization.L.T("Sélectionnez d'abord un onglet de terminal ouvert, puis relancez la macro."));
                break;

            case PaletteCommand.StartTunnel start
                when Tunnels.Get(start.Id) is { } tunnel:
                TunnelRunner.Start(tunnel);
                break;

            case PaletteCommand.Tool tool
                when Tools().FirstOrDefault(t => t.Id == tool.Id)?.Run is { } run:
                run();
                break;

            case PaletteCommand.Action action:
                RunPaletteAction(action.Value);
                break;

            case PaletteCommand.Settings settings:
                OpenPaletteSettings(settings.Page);
                break;
        }
    }

    private void RunPaletteAction(PaletteAction action)
    {
        // When no import flow is available for this window, the import and export actions match no
        // case and do nothing.
        var imports = ImportFlow.For(this);
        switch (action)
        {
            case PaletteAction.NewSession:
                Edit(null);
                break;

            case PaletteAction.ImportMobaXterm when imports is not null:
                ImportFlow.Fire(imports.ImportMobaXtermAsync);
                break;

            case PaletteAction.ImportTermius when imports is not null:
                ImportFlow.Fire(imports.ImportTermiusAsync);
                break;

            case PaletteAction.ImportRdp when imports is not null:
                ImportFlow.Fire(() => imports.RunAsync(ImportKind.Rdp));
                break;

            case PaletteAction.ImportArchive when imports is not null:
                ImportFlow.Fire(imports.ImportArchiveAsync);
                break;

            case PaletteAction.ExportSessions when imports is not null:
                ImportFlow.Fire(() => imports.ExportAsync(Store.Sessions, [.. Store.Folders]));
                break;

            case PaletteAction.ToggleSplit:
                _split?.ToggleSplit();
                break;

            case PaletteAction.ToggleSidebar:
                ToggleSidebar();
                break;

            case PaletteAction.ShowHome:
                Select(null);
                break;

            case PaletteAction.ShortcutsHelp:
                OpenSettingsPage(SettingsWindow.Section.Shortcuts);
                break;

            case PaletteAction.CheckForUpdates:
                // The check is started and not awaited.
                _ = UpdateCoordinator.Shared.CheckManuallyAsync(this);
                break;

            case PaletteAction.PlusPage:
                OpenPlus();
                break;

            case PaletteAction.LockVault:
                OnLock(this, new RoutedEventArgs());
                break;

            case PaletteAction.Welcome:
                ShowWelcome();
                break;

            case PaletteAction.About:
                OpenSettingsPage(SettingsWindow.Section.Credits,
                                 SettingsWindow.CreditsPage.About);
                break;
        }
    }

    private void OpenPaletteSettings(PaletteSettingsPage page)
    {
        if (page.Credits is { } credits)
        {
            // An unrecognised credits page falls back to About.
            OpenSettingsPage(
                SettingsWindow.Section.Credits,
                credits switch
                {
                    PaletteCreditsPage.License     => SettingsWindow.CreditsPage.License,
                    PaletteCreditsPage.Security    => SettingsWindow.CreditsPage.Security,
                    PaletteCreditsPage.Components  => SettingsWindow.CreditsPage.Components,
                    _                              => SettingsWindow.CreditsPage.About,
                });
            return;
        }
        // Only tab values 0 to 4 map to a settings section. Any other value opens nothing.
        if (page.Tab is { } tab and >= 0 and <= 4)
            OpenSettingsPage((SettingsWindow.Section)tab, SettingsWindow.CreditsPage.About);
    }
    
    public void OpenOrSelect(Session session)
    {
        // The first terminal, page or file tab showing the same session Id is reused.
        var existing = TabOrder(false, true).FirstOrDefault(tab =>
            tab is TerminalTab t && t.Session?.Id == session.Id
            || tab is IPageTab rdp && rdp.Session.Id == session.Id
            || tab is Sftp.FileSessionTab f && f.Session.Id == session.Id);
        if (existing is null)
            Open(session);
        else
            SelectAny(existing);
    }

    /// <summary>
    /// Ouvre les sessions indiquées dans la même vue partagée, en passant par
    /// la politique normale d'ouverture : mêmes clients, mêmes identifiants,
    /// mêmes certificats et mêmes confirmations qu'un double-clic sur la
    /// session. Seuls les types capables d'afficher une session dans la
    /// mosaïque sont repris ;
    /// les autres sont ignorés. Au-delà de la capacité de la mosaïque, les
    /// dernières demandées sont ignorées elles aussi.
    /// </summary>
    public void OpenInMosaic(IReadOnlyList<Session> sessions)
    {
        // Only terminal-capable types are kept, at most the capacity of the Grid layout, in the
        // order given. The first ToList fixes that list before any Open runs, and the final ToList
        // makes each Open run exactly once.
        var tabs = sessions
            .Where(s => s.Type is SessionType.Ssh or SessionType.Telnet or SessionType.Serial
                                  or SessionType.Mosh or SessionType.Shell)
            .Take(MosaicLayouts.Capacity(MosaicLayout.Grid))
            .ToList()
            .Select(s => Open(s))
            .OfType<TerminalTab>()
            .ToList();
        // The shared view needs at least two terminal tabs. With fewer, the opened tabs stay as
        // ordinary tabs.
        if (tabs.Count >= 2)
            _split?.ShowTogether(tabs);
    }

    /// <summary>Page <strong>Priritro+</strong>, si elle est affichée.</summary>
    public PlusSheet? PlusView { get; private set; }

    private void SetUpPlus() => Ribbon.PlusClicked += OpenPlus;

    /// <summary>
    /// Une seule page Priritro+ à la fois : si elle est déjà affichée, elle
    /// revient au premier plan.
    /// </summary>
    public void OpenPlus()
    {
        if (PlusView is { } view)
        {
            view.Activate();
            return;
        }
        PlusView = new PlusSheet(this);
        // The handler clears PlusView so the next OpenPlus builds a fresh page instead of
        // activating a closed one.
        PlusView.Closed += (_, _) => PlusView = null;
        CloseWithWindow(PlusView);
        PlusView.Show();
    }

    /// <summary>
    /// Tâches de fond liées à Priritro+, lancées une seule fois par
    /// processus : vérification de la licence et compteur d'installations.
    /// </summary>
    internal static void StartPlusLaunchTasks()
    {
        // The flag is set before the task starts, so a second call returns at once even while the
        // first run is still in progress.
        if (_plusLaunchDone)
            return;
        _plusLaunchDone = true;
        // The task is discarded and runs off the UI thread. Each step has its own catch, so a
        // licence failure does not skip the install counter, and only the exception type name is
        // logged.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await LicenseManager.Shared.RevalidateOnLaunchAsync(); }
            catch (Exception ex)
            {
                PlusLaunchLog.Enqueue(
                    $"Priritro+ : contrôle au lancement impossible ({ex.GetType().Name})");
            }
            try { await InstallCounter.ReportFirstLaunchAsync(); }
            catch (Exception ex)
            {
                PlusLaunchLog.Enqueue(
                    $"Compteur d'installations : envoi impossible ({ex.GetType().Name})");
            }
        });
    }

    /// <summary>
    /// Ouvre une session Telnet ou série dans un onglet à connexion interne.
    /// </summary>
    private TerminalTab OpenDirect(Session session, Credential? credential)
    {
        // Telnet et série passent par une connexion interne : aucun client
        // externe, aucun chemin à passer.
        Func<ISessionTerminal> terminalFactory = session.Type == SessionType.Telnet
            ? () =>
            {
                // Check runs inside the factory, so a bad host or port surfaces as a
                // LaunchException when the terminal is created, not when the tab is added.
                Check(session);
                return new TelnetTerminalConnection(
                    session.Host.Trim(), session.Port, session.Username.Trim());
            }
            : () =>
            {
                Check(session);
                return new SerialTerminalConnection(session.Host.Trim(), session.Port);
            };
        // Aucun client à lancer : la préparation d'un lancement échoue toujours.
        TerminalTab tab = AddTab(session.TabTitle, session,
            () => throw new LaunchException(""),
            terminalFactory: terminalFactory);
        // Only Telnet with a credential gets a login password. The lambda reads the password when
        // it is called, not when the tab is built.
        if (session.Type == SessionType.Telnet && credential is not null)
            tab.LoginPassword = () => PasswordOf(credential.Id);
        TabLog?.Invoke(
            $"onglet {tab.Number} : {SessionTypeInfo.RawValue(session.Type)}" +
            (tab.LoginPassword is null ? "" : " (identifiant)"));
        return tab;
    }

    /// <summary>
    /// Les garde-fous de l'ouverture : hôte non vide, session valide et, pour
    /// Telnet, port entre 1 et 65535.
    /// </summary>
    private static void Check(Session session)
    {
        // A host made only of spaces counts as empty.
        if (session.Host.Trim().Length == 0)
            throw new LaunchException(L.T("Aucun hôte n'est renseigné pour cette session."));
        try
        {
            SessionSafety.Validate(session);
        }
        catch (SessionSafetyException e)
        {
            // Safety errors are rewrapped so callers only have to handle LaunchException.
            throw new LaunchException(e.Message);
        }
        // The port range is enforced for Telnet only. Serial ports are not checked here.
        if (session.Type == SessionType.Telnet && session.Port is < 1 or > 65535)
            throw new LaunchException(L.T("Le port doit être un nombre entre 0 et 65535."));
    }

    /// <summary>Les onglets bureau distant ouverts.</summary>
    public IReadOnlyList<RdpTab> RdpTabs => [.. _rdpTabs.OfType<RdpTab>()];

    /// <summary>L'onglet bureau distant au premier plan, ou <c>null</c>.</summary>
    public RdpTab? SelectedRdpTab => _selectedRdp as RdpTab;

    /// <summary>Tous les onglets de page ouverts.</summary>
    public IReadOnlyList<IPageTab> PageTabs => _rdpTabs;

    /// <summary>L'onglet de page au premier plan, ou <c>null</c>.</summary>
    public IPageTab? SelectedPageTab => _selectedRdp;

    /// <summary>
    /// Mots de passe RDP tirés du coffre ouvert, créés à la première demande.
    /// </summary>
    private RdpPasswords RdpPasswords => _rdpPasswords
        ??= new RdpPasswords(_vault.Current);

    private void SetUpRdp()
    {
        TabBarView.RdpSelectRequested += SelectRdp;
        TabBarView.RdpCloseRequested += CloseRdpTab;
        TabBarView.FillRdpMenu = FillRdpMenu;
    }

    /// <summary>
    /// Nouvel onglet bureau distant pour la session, sélectionné aussitôt.
    /// </summary>
    public RdpTab OpenRdp(Session session, bool persist = true)
    {
        // MarkUsed only runs for a session that is in the store, and only when persist is true.
        if (persist && Store.Get(session.Id) is not null)
            // Seule une session enregistrée est marquée comme utilisée.
            Store.MarkUsed(session.Id);
        // The username fill-in below is applied to snapshot, and the tab is built from snapshot.
        Session snapshot = session.Clone();
        Credential? credential = CredentialOf(session.CredentialId);

        // Sans nom propre, la session reprend celui de l'identifiant.
        if (credential is not null && snapshot.Username.Length == 0)
            snapshot.Username = credential.Username;

        // Sessions is a lambda, so every call sees the store's current list.
        RdpTabServices services = new(
            Owner: this, CredentialPassword: PasswordOf, Passwords: RdpPasswords,
            SshPrompts: t => new SshPrompts(this, t), TunnelOptions: TunnelDebugOptions,
            UseSshLibrary: RdpUsesSshLibrary(),
            StoredSessions: () => [.. Store.Sessions]);
        // The post-increment gives each tab its own number, and that number tags its log lines.
        RdpTab tab = new(_nextNumber++, snapshot, credential, services);
        // Any change in running state refreshes the tab bar, which keeps its status display
        // current.
        tab.RunningChanged += _ => RefreshTabs();
        tab.Log += line => TabLog?.Invoke($"onglet {tab.Number} (RDP) : {line}");
        _rdpTabs.Add(tab);
        ContentHost.Children.Add(tab);
        SelectRdp(tab);
        return tab;
    }

    // Le bureau distant passe toujours par la bibliothèque SSH embarquée.
    private static bool RdpUsesSshLibrary() => true;

    // -----------------------------------------------------------------
    // Cycle de vie
    // -----------------------------------------------------------------
    public void SelectRdp(IPageTab tab)
    {
        // A detached tab that can be focused returns early, leaving the selection and visibility
        // of the docked tabs as they were.
        if (tab is IDetachableTab detached && FocusDetached(detached))
            // Un onglet arraché à sa fenêtre reste à sa place : l'amener au
            // premier plan, c'est ramener sa fenêtre, pas l'avaler.
            return;

        // _selectedRdp is assigned after Select(null), so the page tab ends up selected whatever
        // that call leaves behind.
        Select(null);
        _selectedRdp = tab;
        Home.Visibility = Visibility.Collapsed;
        foreach (IPageTab rdp in _rdpTabs)
            // Un onglet arraché vit dans sa propre fenêtre : on n'y touche pas.
            if (rdp is not IDetachableTab other || !IsDetached(other))
                rdp.Visibility = ReferenceEquals(rdp, tab)
                    ? Visibility.Visible
                    : Visibility.Hidden;
        RefreshTabs();
        // La zone graphique reçoit le clavier : c'est ce que voit l'utilisateur.
        Dispatcher.BeginInvoke(tab.FocusContent,
                               System.Windows.Threading.DispatcherPriority.Input);
    }

    private void HideRdpTabs()
    {
        // Detached tabs keep their visibility, since they live in their own window.
        _selectedRdp = null;
        foreach (IPageTab rdp in _rdpTabs)
            if (rdp is not IDetachableTab detached || !IsDetached(detached))
                rdp.Visibility = Visibility.Hidden;
    }

    /// <summary>Ferme un onglet bureau distant, en demandant confirmation s'il tourne.</summary>
    public void CloseRdpTab(IPageTab tab)
    {
        // Confirmation is only asked for a running RdpTab, outside a lock-triggered close, when
        // the setting is on. Declining leaves the tab untouched.
        if (tab is RdpTab && tab.IsRunning && !ClosingForLock &&
            _settings.ConfirmOnCloseTab &&
            !Dialog.Confirm(this, L.F("Fermer « %@ » ?", tab.Title),
                L.T("La session est toujours active et sera interrompue."), L.T("Fermer")))
            return;
        // The order and position are read before Shutdown and Remove, while the tab still has its
        // slot.
        List<object> order = TabOrder();
        int position = order.IndexOf(tab);
        if (tab is IDetachableTab detached)
            // Un onglet arraché est aussi oublié de sa fenêtre.
            ForgetDetached(detached);
        tab.Shutdown();
        _rdpTabs.Remove(tab);
        ContentHost.Children.Remove((UIElement)tab);
        // Closing a tab that is not in front leaves the current selection alone, so only the tab
        // bar is refreshed.
        if (!ReferenceEquals(_selectedRdp, tab))
        {
            RefreshTabs();
            return;
        }
        _selectedRdp = null;
        // L'onglet voisin prend la place : terminal, fichiers ou bureau distant.
        order.Remove(tab);
        // The neighbour is picked from the order captured before removal, one slot to the left and
        // clamped. For example, closing position 0 of [A, B, C] leaves [B, C] and clamp(-1, 0, 1)
        // = 0 selects B, while closing position 2 selects B at index 1. An empty order selects
        // null, which shows the home view.
        SelectAny(order.Count == 0
                      ? null
                      : order[Math.Clamp(position - 1, 0, order.Count - 1)]);
    }
}
