using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Interop;
using Priritro.App.Editor;
using Priritro.App.Rdp;
using Priritro.App.Sftp;
using Priritro.App.Terminal;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Net;
using Priritro.Core.Sessions;
using Priritro.Core.Terminal;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;

namespace Priritro.App.UI;

/// <summary>
/// The main window: a titlebar, a switchable ribbon and a tab bar over a
/// content host that is either the home view or the selected terminal.
/// </summary>
public partial class MainWindow : Window
{
  /// <summary>Launch diagnostics, shared with the app host.</summary>
  internal static readonly ConcurrentQueue<string> PlusLaunchLog = new();

  private void RefreshTabs()
  {
    // Nothing may stay pinned to a tab that is no longer open.
    if (_tabPlaces.Count > 0)
    {
      // The set compares by reference, so a pin survives only while that very tab instance is
      // still open; another tab for the same session does not keep it.
      var open = TabOrder(true, true).ToHashSet(ReferenceEqualityComparer.Instance);
      // ToList copies the stale keys first, because removing from _tabPlaces while enumerating its
      // Keys would throw.
      foreach (var tab in _tabPlaces.Keys.Where(t => !open.Contains(t)).ToList())
      {
        _tabPlaces.Remove(tab);
      }
    }

    TabBarView.Show(_tabs, _selected, _rdpTabs, _selectedRdp);
    foreach (var detached in _detached.Values)
    {
      detached.RefreshTitle();
    }
    RefreshRibbonState();
    RefreshSideSwitch();
    RefreshMacros();
    ScheduleTabsSave();
  }

  private void FillTabMenu(ContextMenu menu, TerminalTab tab)
  {
    menu.Items.Clear();
    void Entry(string header, Action action, bool enabled = true)
    {
      var item = new MenuItem { Header = header, IsEnabled = enabled };
      item.Click += (_, _) => action();
      menu.Items.Add(item);
    }

    // Restart is offered only once the tab's session has stopped.
    Entry(L.T("Relancer la session"), tab.Restart, !tab.IsRunning);
    DetachTabMenu(tab, Entry);
    // Split a tile off again through the terminal's own menu.
    if (!IsDetached(tab))
    {
      SplitTabMenu(tab, Entry);
    }

    Session? session = tab.Session;
    // Only a local shell with an empty name lacks the duplicate entry; a named local shell and
    // every other session type get it.
    if (session is not null and not ({ Type: SessionType.Shell, Name.Length: 0 }))
    {
      Entry(L.T("Dupliquer l'onglet"), () => DuplicateTab(session), true);
    }

    menu.Items.Add(new Separator());
    Entry(L.T("Rechercher…"), () => FindInTab(tab));
    Entry(tab.IsLogging ? L.T("Arrêter l'enregistrement de la sortie")
                        : L.T("Enregistrer la sortie dans un fichier"), tab.ToggleLogging);

    // Where those recordings land, and the opt-ins behind them.
    Entry(L.T("Afficher le dossier des journaux"), ShowLogsFolder);
    menu.Items.Add(new Separator());
    SplitViewMenu(menu);
    menu.Items.Add(new Separator());
    Entry(L.T("Fermer"), () => CloseTab(tab));
    Entry(L.T("Fermer les autres onglets"), () => _ = CloseOtherTabsAsync(tab), HasOtherTabs(tab));
  }

  /// <summary>
  /// Opens the recordings' own folder in Explorer, creating it first when none
  /// is logging yet.
  /// </summary>
  private static void ShowLogsFolder()
  {
    // Only I/O, access and Win32 failures are swallowed; any other exception reaches the caller.
    try
    {
      var directory = TerminalLog.Directory;
      // The restriction is applied only when this call creates the folder; an existing folder
      // keeps whatever access it already has.
      if (!Directory.Exists(directory))
      {
        // Crée sous restriction : seul l'utilisateur courant y accède.
        Directory.CreateDirectory(directory);
        AtomicFile.RestrictToCurrentUser(directory);
      }

      // Disposing releases only this process handle, and explorer keeps running; a null result
      // from Start is also fine with using.
      using var explorer = System.Diagnostics.Process.Start(
          new System.Diagnostics.ProcessStartInfo("explorer.exe")
          {
            // Le chemin entre comme un argument distinct : un nom d'utilisateur
            // contenant des guillemets ne casse pas la commande.
            ArgumentList = { directory },
            UseShellExecute = false,
          });
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
    {
      // The folder neither opened nor could be made: nothing to report.
    }
  }

  /// <summary>Builds the context menu for any tab (terminal, RDP, editor or file).</summary>
  public ContextMenu TabMenuFor(IDetachableTab tab)
  {
    var menu = new ContextMenu();
    // The first matching case wins, so the order decides the menu for a tab that fits several
    // types; a tab that fits none gets an empty menu.
    switch (tab)
    {
      case EditorTab editor:
        FillEditorMenu(menu, editor);
        break;
      case FileSessionTab fileTab:
        FillFileSessionMenu(menu, fileTab);
        break;
      case IPageTab page:
        FillRdpMenu(menu, page);
        break;
      case TerminalTab terminal:
        FillTabMenu(menu, terminal);
        break;
    }
    return menu;
  }

  internal Session NewSessionTemplate(string folder)
  {
    var session = Session.New(SessionType.Ssh, folder);
    session.Username = _settings.DefaultUsername;
    session.Ssh.AgentForwarding = _settings.DefaultAgentForwarding;
    return session;
  }

  /// <summary>Opens the editor for a session, then saves and optionally starts.</summary>
  public void Edit(Session? session, string folder = "")
  {
    // A null session becomes a new SSH template in the given folder, carrying the default user and
    // agent forwarding.
    session ??= NewSessionTemplate(folder);
    var dlg = new SessionEditor(this, session, Store.AllFolderPaths, Credentials, null);
    // An open-only result starts the connection without saving it.
    if (dlg.ShowDialog() is true && dlg.Result is { } result)
    {
      // An open-only result is never stored, so the connection is started but not saved.
      if (dlg.OpenOnly)
      {
        Open(result, persist: false);
      }
      else
      {
        Store.Upsert(result);
      }
    }
  }

  private void OnLock(object sender, RoutedEventArgs e) => LockFromUserAsync();

  /// <summary>The tunnels window, when open; at most one per window.</summary>
  public TunnelsWindow? TunnelsView { get; private set; }

  public void OpenTunnels()
  {
    if (TunnelsView is not null)
    {
      TunnelsView.Activate();
      return;
    }

    TunnelsView = new TunnelsWindow(this, Tunnels, TunnelRunner, Credentials);
    // Clearing the property on close lets the next call build a new window instead of activating a
    // closed one.
    TunnelsView.Closed += (_, _) => TunnelsView = null;
    TunnelsView.Show();
  }

  /// <summary>The settings window, when open; at most one per window.</summary>
  public SettingsWindow? SettingsView { get; private set; }

  public void OpenSettings()
  {
    if (SettingsView is not null)
    {
      SettingsView.Activate();
      return;
    }

    SettingsView = new SettingsWindow(this, _vault);
    SettingsView.Closed += (_, _) => SettingsView = null;
    SettingsView.Show();
  }

  /// <summary>Applies changed settings to the agent and the open terminals.</summary>
  private void OnSettingsChanged(Core.Settings.AppSettings settings)
  {
    // This must be compared before _settings is overwritten, since the old path is lost after
    // that.
    var agentChanged = _settings.AgentPipePath != settings.AgentPipePath;
    _settings = settings;
    foreach (var tab in _tabs)
    {
      tab.FollowSettings();
    }
    // The pipe choice is applied on every change, but the status bar is refreshed only when the
    // path differs.
    SshAgentChoice.Apply(settings.AgentPipePath);
    if (agentChanged)
    {
      Status.RefreshAgent();
    }
  }

  protected override void OnClosing(CancelEventArgs e)
  {
    // Un éditeur modifié retient la fermeture jusqu'à sa décision : la fenêtre
    // supprimée ne reviendrait jamais pour demander.
    if (HoldClosingForUnsavedEditors(e))
    {
      return;
    }

    // Only terminal and RDP tabs count as running sessions for this prompt.
    var running = _tabs.Count(t => t.IsRunning) + _rdpTabs.Count(t => t.IsRunning);
    // A close triggered by locking skips the confirmation.
    if (!ClosingForLock && running > 0
        && !Dialog.Confirm(this, L.T("Quitter Priritro"),
                           L.F("%lld session(s) encore ouverte(s). Quitter quand même ?", running),
                           L.T("Quitter"), destructive: false))
    {
      e.Cancel = true;
      return;
    }

    CloseTabsWindows();
    // Unsubscribing stops a later vault settings change from reaching a closing window.
    _vault.SettingsChanged -= OnSettingsChanged;
    TearDownSync();
    ComponentDispatcher.ThreadFilterMessage -= OnThreadMessage;
    SettingsView?.Close();
    TunnelsView?.Close();
    TunnelRunner.Dispose();
    ShutdownRdpTabs();
    foreach (var tab in _tabs)
    {
      tab.Shutdown();
      _ = tab.Sftp?.DisposeAsync().AsTask();
    }
    // Both cancelled paths return before this call, so teardown runs only for a close that goes
    // ahead.
    base.OnClosing(e);
  }

  private void NameLandmarks()
  {
    AutomationProperties.SetName(TitleBarView, L.T("Barre de titre"));
    AutomationProperties.SetName(Ribbon, L.T("Barre d'outils principale"));
    AutomationProperties.SetName(Status, L.T("Barre d'état"));
    AutomationProperties.SetName(Sessions, L.T("Sessions"));
    AutomationProperties.SetName(Home, L.T("Accueil"));
    AutomationProperties.SetName(SideSplitter, L.T("Redimensionner la barre latérale"));
  }

  private bool IsTunnelStopped(Tunnel tunnel) => !TunnelRunner.StatusOf(tunnel.Id).IsActive;

  /// <summary>The session behind any open tab, and whether that tab is the selected one.</summary>
  private (Session Session, bool Selected) TabSession(object tab)
  {
    if (tab is IPageTab page)
    {
      return (page.Session, page == _selectedRdp);
    }

    if (tab is FileSessionTab file)
    {
      return (file.Session, file == _selectedFile);
    }

    // Anything that is neither a page tab nor a file tab is cast to TerminalTab, so passing
    // another kind of tab throws InvalidCastException.
    return (((TerminalTab)tab).Session, tab == _selected);
  }

  /// <summary>The stored session's tab title when it differs from the given one, else null.</summary>
  private string? RenamedTabTitle(Session? session, string title)
  {
    // Null also covers a missing session and a session absent from the store.
    if (session is not null && Store.Get(session.Id) is { } stored && stored.TabTitle != title)
    {
      return stored.TabTitle;
    }

    return null;
  }

  /// <summary>A secret held for a file login until it is forgotten.</summary>
  private sealed class FileLogin : IDisposable
  {
    public SecretBuffer? Secret { get; set; }

    public void Forget()
    {
      // Forget may run more than once, and after the first call there is nothing left to dispose.
      Secret?.Dispose();
      Secret = null;
    }

    public void Dispose() => Forget();
  }

  /// <summary>Certificate pins read and written on the window's thread, through the unlocked vault.</summary>
  private sealed class DispatchedPins : ICertificatePins
  {
    private readonly MainWindow _window;
    private readonly Func<Vault, VaultCertificatePins> _store;

    public DispatchedPins(MainWindow window, Func<Vault, VaultCertificatePins> store)
    {
      _window = window;
      _store = store;
    }

    /// <summary>
    /// Invoke blocks the calling thread until the window's thread answers, and a locked vault gives
    /// null.
    /// </summary>
    public string? Fingerprint(string host, int port) =>
        _window.Dispatcher.Invoke(() => _window._vault.IsUnlocked
                                            ? _store(_window._vault.Current).Fingerprint(host, port)
                                            : null);

    public string? Proposed(string host, int port) =>
        _window.Dispatcher.Invoke(() => _window._vault.IsUnlocked
                                            ? _store(_window._vault.Current).Proposed(host, port)
                                            : null);

    public void Pin(string host, int port, string fingerprint) =>
        _window.Dispatcher.Invoke(() =>
        {
          // While the vault is locked, the pin is dropped without notice.
          if (!_window._vault.IsUnlocked)
          {
            return;
          }

          try
          {
            _store(_window._vault.Current).Pin(host, port, fingerprint);
          }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
          {
            // Only I/O and access failures are logged, and not at all when TabLog is null; other
            // exceptions come back through Invoke to the caller.
            _window.TabLog?.Invoke("empreinte non retenue : " + ex.Message);
          }
        });
  }
}
