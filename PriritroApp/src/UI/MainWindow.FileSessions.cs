/*
 * Manages the window's remote file tabs (FTP and S3), the alert for a changed server identity,
 * macro recording and replay, the network tool windows and the command palette. OpenFileSession
 * checks a session and builds a browser whose connect callback asks for the secret only when
 * needed. It registers the tab in _fileTabs, _fileLogins, the tab bar and ContentHost, then
 * selects and connects it. CloseFileSession and the window's Closed handler undo that registration
 * through Release. _macroRecorder and _macroRecordingTab are set and cleared together, and every
 * macro change goes through WriteMacros.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Priritro.App.Sftp;
using Priritro.App.Terminal;
using Priritro.App.UI.Sheets;
using Priritro.Core.Network;
using Priritro.Core.Net;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Palette;
using Priritro.Core.Macros;
using Priritro.Core.Settings;
using Priritro.Core.Sftp;
using Priritro.Core.Sessions;
using Priritro.Core.Ssh;
using Priritro.Core.Vault;
using WinForms = System.Windows.Forms;

namespace Priritro.App.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefers the session's browser that has an EditorClient, else takes the first one, and
    /// returns null when the session has none. An idle or failed browser is reconnected. The method
    /// then polls every 100 ms while the status stays Connecting, up to 1800 times (about three
    /// minutes). It returns the browser whatever status it ends in, and cancelling the token throws
    /// out of Task.Delay.
    /// </summary>
    async Task<SftpBrowser?> ResolveBrowserAsync(Guid sessionId, CancellationToken token)
    {
        var browsers = BrowsersOf(sessionId).ToList();
        if (browsers.Count == 0)
            return null;
        var browser = browsers.FirstOrDefault(b => b.EditorClient != null) ?? browsers[0];
        if (browser.Status is SftpBrowser.State.Idle or SftpBrowser.State.Failed)
            await browser.ConnectAsync();
        for (var i = 0; browser.Status == SftpBrowser.State.Connecting && i < 1800; i++)
            await Task.Delay(100, token);
        return browser;
    }

    // ==================== Fichiers distants ====================

    /// <summary>Les sessions fichier dans l'ordre des onglets. Lecture seule : la liste change depuis OpenFileSession et CloseFileSession.</summary>
    public IReadOnlyList<FileSessionTab> FileSessions => _fileTabs;
    public FileSessionTab? SelectedFileSession => _selectedFile;
    /// <summary>La liste de l'onglet montré, en repli celle du dock fichiers.</summary>
    public SftpPanel ActiveSftpView => _selectedFile?.Panel ?? SftpPanel;

    /// <summary>
    /// Wires the tab bar's select, close and menu hooks. When the window closes, it runs Release on
    /// each file tab (panel, connection and secret) and then empties the list.
    /// </summary>
    void SetUpFileSessions()
    {
        TabBarView.FileSessionSelectRequested += SelectFileSession;
        TabBarView.FileSessionCloseRequested += CloseFileSession;
        TabBarView.FillFileSessionMenu = FillFileSessionMenu;
        Closed += (_, _) =>
        {
            foreach (var tab in _fileTabs.ToList())
                Release(tab);
            _fileTabs.Clear();
        };
    }

    /// <summary>Ouvre une sessionfichier dans son onglet. Le secret voyage avec l'onglet (voir FileLogin).</summary>
    public FileSessionTab? OpenFileSession(Session session, Credential? credential)
    {
        // The host is trimmed, so a host of only spaces counts as empty; it gets an alert and
        // null, and no tab is created.
        var host = session.Host.Trim();
        var refused = L.F("Impossible d'ouvrir « %@ »", session.DisplayName);
        if (host.Length == 0)
        {
            AlertSheet.ShowMessageAsync(this, refused, L.T("Aucun hôte n'est renseigné pour cette session."));
            return null;
        }
        try
        {
            // A session refused by SessionSafety.Validate raises SessionSafetyException; its
            // message is shown as is and no tab is created.
            SessionSafety.Validate(session);
        }
        catch (SessionSafetyException exception)
        {
            AlertSheet.ShowMessageAsync(this, refused, exception.Message);
            return null;
        }
        // The FileLogin lives as long as the tab. With no credential its Secret starts null, so
        // the connect callback prompts for it the first time it runs.
        var login = new FileLogin
        {
            Secret = credential is null ? null : PasswordOf(credential.Id),
        };
        SftpBrowser browser;
        // Every session type other than S3 gets the FTP browser.
        if (session.Type == SessionType.S3)
            browser = S3Browser(session, host, login);
        else
            browser = FtpBrowser(session, host, login);
        // The tab starts collapsed and SelectFileSession makes it visible. _nextNumber grows on
        // each open, so tab numbers are not reused while the window lives.
        var tab = new FileSessionTab(_nextNumber++, session, browser) { Visibility = Visibility.Collapsed };
        tab.Panel.OpenFileRequested = (b, entry, choice) => _ = OpenRemoteFileAsync(b, entry, choice);
        _fileLogins[tab] = login;
        _fileTabs.Add(tab);
        // The tab bar receives an array copy, so it must be given a new array after every change
        // to _fileTabs; CloseFileSession does the same.
        TabBarView.FileSessions = _fileTabs.ToArray();
        ContentHost.Children.Add(tab);
        TabLog?.Invoke($"onglet {tab.Number} : {browser.ProtocolName} {host}");
        SelectFileSession(tab);
        // The connection is started but not awaited, so the tab is returned at once. The connect
        // callback may show the secret prompt after this method has returned.
        browser.ConnectAsync();
        return tab;
    }

    /// <summary>Demande le secret s'il manque encore ; faux si l'invite est annulée.</summary>
    async Task<bool> EnsureSecretAsync(FileLogin login, string title, string message, string debugVariable)
    {
        // The prompt appears only while Secret is null. A secret already held is reused, and after
        // login.Forget the next connection asks again. A cancelled prompt leaves Secret null and
        // the method returns false.
        login.Secret ??= await FileSessionPrompts.AskSecretAsync(this, title, message);
        return login.Secret is not null;
    }

    SftpBrowser FtpBrowser(Session session, string host, FileLogin login)
    {
        // A port of zero or below falls back to 21; for example Port 0 gives 21, while Port 2121
        // is kept.
        var port = session.Port > 0 ? session.Port : 21;
        var secure = SessionFileOptions.FtpSecure(session);
        return new SftpBrowser(session, "FTP", async token =>
        {
            // With an empty username no prompt is shown and the login goes ahead with an empty
            // password.
            if (session.Username.Length > 0
                && !await EnsureSecretAsync(login, L.F("Connexion FTP à %@", host), L.F("Mot de passe de %@", session.Username), "PRIRITRO_FTP_PASSWORD"))
                throw new SftpClosedException(L.T("connexion annulée"), sftp: false);
            var secret = login.Secret;
            // The secret bytes are decoded as UTF-8 to build the password string.
            var password = secret is null ? "" : System.Text.Encoding.UTF8.GetString(secret.ReadOnlySpan);
            try
            {
                return await Priritro.Core.Ftp.FtpFileClient.ConnectAsync(
                    new Priritro.Core.Ftp.FtpLogin(host, port, session.Username, password, secure),
                    Pins(VaultCertificatePins.Ftp), AskCertificate, token);
            }
            catch (Exception exception) when (Priritro.Core.Ftp.FtpFileClient.IsLoginRefused(exception))
            {
                // Only a refused login drops the secret, so the next connection asks for it again;
                // other errors keep it, and the exception is rethrown unchanged.
                login.Forget();
                throw;
            }
        });
    }

    SftpBrowser S3Browser(Session session, string host, FileLogin login)
    {
        var options = SessionFileOptions.S3(session);
        // Le schéma fixe le défaut du port : on ne le connaît donc pas avant la connexion, on le passe tel qu'il est.
        var endpoint = new Priritro.Core.S3.S3Endpoint(host, session.Port, options.Secure, options.Addressing);
        // An empty region option falls back to "us-east-1".
        var region = options.Region.Length == 0 ? "us-east-1" : options.Region;
        // Leading and trailing slashes and spaces are stripped. For example " /photos/ " becomes
        // "photos", so the browser starts at "/photos"; an empty bucket starts at the root "/".
        var bucket = options.Bucket.Trim('/', ' ');
        var start = bucket.Length == 0 ? "/" : "/" + bucket;
        return new SftpBrowser(session, "S3", async token =>
        {
            if (session.Username.Length > 0
                && !await EnsureSecretAsync(login, L.F("Connexion S3 à %@", host), L.F("Clé secrète de la clé d'accès %@", session.Username), "PRIRITRO_S3_SECRET"))
                throw new SftpClosedException(L.T("connexion annulée"), sftp: false);
            // The username is the access key. When it is empty the credentials are anonymous;
            // otherwise EnsureSecretAsync has just returned true, so Secret is not null here.
            var credentials = session.Username.Length == 0
                ? Priritro.Core.S3.S3Credentials.Anonymous()
                : new Priritro.Core.S3.S3Credentials(session.Username, login.Secret!.ReadOnlySpan);
            try
            {
                return await Priritro.Core.S3.S3Client.ConnectAsync(
                    new Priritro.Core.S3.S3Client.Configuration(endpoint, region, credentials, start)
                    {
                        Pins = Pins(VaultCertificatePins.S3),
                        AskCertificate = AskCertificate,
                    }, token);
            }
            catch (Exception exception)
            {
                // The credentials are disposed on every connection failure. The stored secret is
                // forgotten only when the error is a refused login.
                credentials.Dispose();
                if (Priritro.Core.S3.S3Client.IsLoginRefused(exception))
                    login.Forget();
                throw;
            }
        });
    }

    /// <summary>Journalise le certificat non reconnu puis demande à l'utilisateur s'il l'accepte.</summary>
    bool AskCertificate(Priritro.Core.Net.CertificatePrompt prompt)
    {
        // " (changé)" is appended when the prompt carries a previous fingerprint for this host and
        // port.
        TabLog?.Invoke($"certificat non reconnu : {prompt.Host}:{prompt.Port} {prompt.Fingerprint}{(prompt.Previous is null ? "" : " (changé)")}");
        return FileSessionPrompts.AskCertificate(this, prompt);
    }

    /// <summary>
    /// Each call builds a new DispatchedPins around this window and the given selector, which picks
    /// the FTP or S3 pin set from the vault.
    /// </summary>
    Priritro.Core.Net.ICertificatePins Pins(Func<Priritro.Core.Vault.Vault?, VaultCertificatePins> store)
        => new DispatchedPins(this, store);

    /// <summary>Les empreintes de certificats S3 retenues dans le coffre.</summary>
    internal Priritro.Core.Net.ICertificatePins S3Pins => Pins(VaultCertificatePins.S3);

    public void SelectFileSession(FileSessionTab tab)
    {
        // A tab that is not in the list is ignored. When FocusDetached returns true, the tab is
        // left to it and the main view is not changed.
        if (!_fileTabs.Contains(tab) || FocusDetached(tab))
            return;
        // Clears the terminal selection and hides editors, RDP tabs, the home view and the
        // terminal tabs, so only this file tab shows. Because _selected becomes null, CanUseMacros
        // is false while a file tab is shown.
        _selected = null;
        HideEditors();
        HideRdpTabs();
        Home.Visibility = Visibility.Collapsed;
        foreach (var running in _tabs)
            running.Visibility = Visibility.Collapsed;
        _selectedFile = tab;
        // Detached tabs are skipped, so their visibility is left as it is.
        foreach (var other in _fileTabs.Where(f => !IsDetached(f)))
            other.Visibility = other == tab ? Visibility.Visible : Visibility.Collapsed;
        TabBarView.SelectedFileSession = tab;
        RefreshTabs();
        // Son panneau dans le dock : le suit, comme le terminal ouvre le sien (voir SelectAny).
        if (_sideSftp)
            ShowSide(Priritro.App.UI.SideMode.Sftp);
        // Focus is queued at Input priority so that it runs after the visibility changes made
        // above.
        Dispatcher.BeginInvoke(() => tab.Panel.List.Focus(), DispatcherPriority.Input);
    }

    /// <summary>Plus aucun onglet session fichier montré.</summary>
    void HideFileSessions()
    {
        // Clears both the window's selection and the tab bar's, and collapses every file tab that
        // is not detached.
        _selectedFile = null;
        TabBarView.SelectedFileSession = null;
        foreach (var tab in _fileTabs.Where(f => !IsDetached(f)))
            tab.Visibility = Visibility.Collapsed;
    }

    public void CloseFileSession(FileSessionTab tab)
    {
        // Closing a tab that is no longer in the list does nothing, so a second close of the same
        // tab is harmless.
        if (_fileTabs.IndexOf(tab) < 0)
            return;
        // The order is captured before the removal so that NeighbourAfterClose can still find
        // where the closed tab stood.
        var order = TabOrder(false, true);
        _fileTabs.Remove(tab);
        TabBarView.FileSessions = _fileTabs.ToArray();
        ForgetDetached(tab);
        ContentHost.Children.Remove(tab);
        Release(tab);
        // Only when the closed tab was the one shown does another tab get selected; otherwise the
        // tab bar is just refreshed.
        if (_selectedFile == tab)
        {
            HideFileSessions();
            SelectAny(Priritro.Core.Sessions.TabReorder.NeighbourAfterClose(order, tab));
        }
        else
            RefreshTabs();
    }

    /// <summary>Vide le panneau, ferme la connexion et efface le secret de l'onglet.</summary>
    void Release(FileSessionTab tab)
    {
        tab.Panel.Show(null);
        // The browser's disposal is started but not awaited, so Release returns at once.
        tab.Browser.DisposeAsync().AsTask();
        // Removing the login from _fileLogins before disposing it means a second Release on the
        // same tab finds nothing left to dispose.
        if (_fileLogins.Remove(tab, out var login))
            login.Dispose();
    }

    /// <summary>Les actions d'un onglet, entre le raccourci et la liste des sessions.</summary>
    void FillFileSessionMenu(ContextMenu menu, FileSessionTab tab)
    {
        // The menu is rebuilt each time it is filled; clearing it first keeps entries from piling
        // up across openings.
        menu.Items.Clear();
        MenuItem(menu, L.T("Reconnecter"), () => { _ = ReconnectAsync(tab); }, enabled: true);
        DetachTabMenu(tab, (title, action, enabled) => MenuItem(menu, title, action, enabled));
        MenuItem(menu, L.T("Dupliquer l'onglet"), () => DuplicateFileSession(tab), enabled: true);
        menu.Items.Add(new Separator());
        MenuItem(menu, L.T("Fermer"), () => CloseFileSession(tab), enabled: true);
        // "Close other tabs" is enabled only when HasOtherTabs reports another tab.
        MenuItem(menu, L.T("Fermer les autres onglets"), () => _ = CloseOtherTabsAsync(tab), enabled: HasOtherTabs(tab));
    }

    /// <summary>Adds one entry to a tab's menu.</summary>
    static void MenuItem(ContextMenu menu, string header, Action action, bool enabled)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Closes and then reopens the same browser object. The connect callback runs again, so a
    /// secret forgotten after a refused login is asked for anew.
    /// </summary>
    static async Task ReconnectAsync(FileSessionTab tab)
    {
        await tab.Browser.DisposeAsync();
        await tab.Browser.ConnectAsync();
    }

    /// <summary>
    /// Yields one tuple per file tab in tab order; Selected is true only for the tab currently
    /// shown.
    /// </summary>
    IEnumerable<(int Number, Session Session, bool Selected)> FileSessionsForSave()
        => _fileTabs.Select(t => (t.Number, t.Session, t == _selectedFile));

    // ==================== Alerte de changement d'identité ====================

    /// <summary>L'alerte de changement d'identité ouverte, sinon null.</summary>
    public HostKeyChangeSheet? HostKeyView { get; private set; }

    async void OnHostKeyChanged(TerminalTab tab, HostKeyWarning warning, HostKeySource source)
    {
        // Nothing happens for a tab without a session, or while an identity alert is already open,
        // so two alerts never stack.
        if (tab.Session is not { } session || HostKeyView?.IsOpen == true)
            return;
        try
        {
            var byApp = source == HostKeySource.App;
            // Both confirmation and preparation run on the thread pool. A null confirmation means
            // no identity change was confirmed, so the event is only logged.
            var confirmed = await Task.Run(() => HostKeyChange.ConfirmAsync(session, warning, byApp));
            if (confirmed is null)
            {
                TabLog?.Invoke($"onglet {tab.Number} : clé du serveur refusée, mais aucun changement d'identité confirmé (pas d'alerte)");
                return;
            }
            var change = await Task.Run(() =>
                HostKeyChange.PrepareAsync(confirmed, session));
            // The check is repeated because another alert may have opened during the awaits above.
            if (HostKeyView?.IsOpen == true)
                return;
            ShowHostKeyChange(new HostKeyChangeRequest(change, byApp,
                RemoveOldKey: () => Task.Run(() =>
                {
                    // Returns null on success. Otherwise it returns a message when the server
                    // entry is unknown, when KnownHosts.Remove reports an error, or when no old
                    // key was removed.
                    if (change.EntryName is null)
                        return L.T("Priritro ne sait pas quel serveur retirer.");
                    var (removed, error) = KnownHosts.Remove(change.EntryName, change.Files);
                    if (error is not null)
                        return error;
                    return removed == 0 ? L.T("Aucune ancienne clé de ce serveur n'a été trouvée dans vos fichiers known_hosts.") : null;
                }),
                Reconnect: () =>
                {
                    // The tab is restarted only if it is still among the open terminal tabs.
                    if (_tabs.Contains(tab))
                        tab.Restart();
                }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only IO, access and invalid operation errors are logged here; any other exception is
            // not caught by this handler.
            TabLog?.Invoke($"onglet {tab.Number} : alerte d'identité abandonnée : {exception.Message}");
        }
    }

    internal HostKeyChangeSheet ShowHostKeyChange(HostKeyChangeRequest request)
    {
        // HostKeyView is cleared on close only while it still points at this sheet, so an older
        // sheet closing late cannot clear a newer one.
        var sheet = new HostKeyChangeSheet(this, request);
        HostKeyView = sheet;
        sheet.Closed += (_, _) =>
        {
            if (HostKeyView == sheet)
                HostKeyView = null;
        };
        sheet.Show();
        return sheet;
    }
    // ==================== Scénarios ====================

    /// <summary>Les macros, rangées dans le coffre.</summary>
    public MacroStore Macros { get; private set; } = null!;

    public bool IsRecordingMacro => _macroRecorder is not null;

    /// <summary>Signale chaque changement des macros, de l'enregistrement ou du rejeu, pour que le panneau suive.</summary>
    public event Action? MacroStateChanged;

    void SetUpMacros()
    {
        // The store uses the current vault. Player changes go through the Dispatcher so that
        // listeners run on the UI thread; store changes are forwarded directly.
        Macros = new MacroStore(_vault.Current);
        Macros.Changed += () => MacroStateChanged?.Invoke();
        MacroPlayer.Changed += () => Dispatcher.BeginInvoke(
            () => MacroStateChanged?.Invoke());
        MacrosPanel.Attach(this);
    }

    /// <summary>Programme sur l'onglet la macro de démarrage de sa session, s'il y en a une.</summary>
    void AttachMacros(TerminalTab? tab)
    {
        // The tab is given a startup macro only when StartupMacro.For yields one with its lease
        // for the tab's session.
        if (StartupMacro.For(tab!.Session, Macros.Macros) is var (startup, lease))
            tab.ScheduleStartupMacro(startup, lease);
    }

    void RefreshMacros()
    {
        MacroStateChanged?.Invoke();
    }

    public bool CanUseMacros => _selected?.IsRunning == true;

    /// <summary>Refusé pendant un enregistrement : on n'en mêle pas deux.</summary>
    public void StartMacroRecording()
    {
        // Recording needs a running selected terminal tab and no recording already in progress.
        if (_selected is not { IsRunning: true } tab || _macroRecorder is not null)
            return;
        _macroRecorder = new MacroRecorder();
        // The tab is remembered, so stopping detaches the recorder from the tab it was attached
        // to, even if another tab has been selected since.
        _macroRecordingTab = tab;
        tab.MacroRecorder = _macroRecorder;
        TabLog?.Invoke($"onglet {tab.Number} : macro en cours d'enregistrement");
        MacroStateChanged?.Invoke();
        Dispatcher.BeginInvoke(() => tab.Terminal.Focus(), DispatcherPriority.Input);
    }

    /// <remarks>Détache l'enregistreur puis propose d'enregistrer ses étapes sous un nom.</remarks>
    public void StopMacroRecording(Func<string, string?>? askName = null)
    {
        // The state is cleared and listeners are notified before the name is asked for, so the
        // panel stops showing a recording while the dialog is open.
        var recorder = _macroRecorder;
        if (_macroRecordingTab is { } tab)
            tab.MacroRecorder = null;
        _macroRecorder = null;
        _macroRecordingTab = null;
        MacroStateChanged?.Invoke();
        // Nothing is saved when there was no recording or it captured no steps.
        if (recorder is null || recorder.IsEmpty)
            return;
        // The suggested name counts the existing macros plus one; with 3 macros stored it proposes
        // "Macro 4".
        var suggestion = L.F("Macro %lld", Macros.Macros.Count + 1);
        var name = askName is not null ? askName(suggestion) : Dialog.Ask(
            this,
            L.T("Enregistrer la macro"), L.F("Nom de la macro (%lld étapes) :", recorder.Steps.Count),
            suggestion, L.T("OK"));
        name = name?.Trim();
        // A cancelled dialog, or a name of only spaces, leaves nothing saved.
        if (string.IsNullOrEmpty(name))
            return;
        // The steps are cloned, so the saved macro shares no step objects with the recorder.
        SaveMacro(new Macro { Name = name, Steps = recorder.Steps.Select(s => s.Clone()).ToList() });
    }

    /// <summary>Rejoue la macro dans l'onglet montré ; la rejouer pendant qu'elle tourne l'arrête.</summary>
    public void PlayMacro(Macro macro)
    {
        // Playing the macro that is already running stops it; playing any macro needs a running
        // selected terminal tab.
        if (MacroPlayer.Playing?.Id == macro.Id)
        {
            MacroPlayer.Stop();
            return;
        }
        if (_selected is not { IsRunning: true } tab)
            return;
        TabLog?.Invoke($"onglet {tab.Number} : macro « {macro.Name} » rejouée");
        MacroPlayer.Play(macro, tab);
        Dispatcher.BeginInvoke(() => tab.Terminal.Focus(), DispatcherPriority.Input);
    }

    /// <param name="macro">Avec l'Id d'une macro existante, la réécrit.</param>
    public bool SaveMacro(Macro macro) => WriteMacros(() => Macros.Upsert(macro));

    public bool DeleteMacro(Macro macro)
    {
        // A macro that is playing is stopped before it is deleted.
        if (MacroPlayer.Playing?.Id == macro.Id)
            MacroPlayer.Stop();
        return WriteMacros(() => Macros.Delete(macro.Id));
    }

    public bool DuplicateMacro(Macro macro) => WriteMacros(() => Macros.Duplicate(macro));

    /// <summary>
    /// Writes a change of the macros into the vault; false when the file could not be written. A
    /// failed vault write and a vault changed on disk go on to the app, which alerts or locks.
    /// </summary>
    bool WriteMacros(Action write)
    {
        // Returns true when the change threw nothing. A failure to write the file is logged with
        // its message and returns false.
        try
        {
            write();
            return true;
        }
        catch (Exception ex) when (ex is (IOException or UnauthorizedAccessException) and not (VaultWriteException or VaultChangedOnDiskException))
        {
            TabLog?.Invoke("macros : enregistrement impossible : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Each of these tool windows is null until opened and is reset to null by its own Closed
    /// handler, which lets the next call open a new one.
    /// </summary>
    public NetworkScanWindow? ScannerView { get; private set; }
    public WakeOnLanWindow? WakeOnLanView { get; private set; }
    public PacketCaptureWindow? CaptureView { get; private set; }

    /// <summary>Son carnet, rangé dans le coffre comme les macros.</summary>
    public WakeOnLanStore WakeOnLan => _wakeOnLan ??= new WakeOnLanStore(_vault.Current);

    /// <summary>Une seule fenêtre : un second appel la ramène devant.</summary>
    public void OpenScanner()
    {
        if (ScannerView is { } existing)
        {
            existing.Activate();
            return;
        }
        // The defaults are read from _settings when the lambda is called, so the scanner sees
        // later settings changes.
        ScannerView = new NetworkScanWindow(this, s => Open(s),
            () => (_settings.DefaultUsername, _settings.DefaultAgentForwarding));
        ScannerView.Closed += (_, _) => ScannerView = null;
        CloseWithWindow(ScannerView);
        ScannerView.Show();
    }

    /// <summary>Ferme la fenêtre avec celle-ci, et s'en détache quand elle se ferme d'elle-même.</summary>
    void CloseWithWindow(SheetContent sheet)
    {
        // A named local function lets the same delegate be unsubscribed later. The IsOpen check
        // keeps an already closed sheet from being closed again.
        void Close(object? sender, EventArgs e) { if (sheet.IsOpen) sheet.Close(); }
        Closed += Close;
        sheet.Closed += (_, _) => Closed -= Close;
    }

    public void OpenWakeOnLan()
    {
        if (WakeOnLanView is { } existing)
        {
            existing.Activate();
            return;
        }
        WakeOnLanView = new WakeOnLanWindow(this, WakeOnLan);
        WakeOnLanView.Closed += (_, _) => WakeOnLanView = null;
        CloseWithWindow(WakeOnLanView);
        WakeOnLanView.Show();
    }

    public void OpenCapture()
    {
        if (CaptureView is { } existing)
        {
            existing.Activate();
            return;
        }
        // Each time the capture window opens, it gets a new LiveCaptureSource.
        CaptureView = new PacketCaptureWindow(this, new LiveCaptureSource());
        CaptureView.Closed += (_, _) => CaptureView = null;
        CloseWithWindow(CaptureView);
        CaptureView.Show();
    }

    /// <summary>Lance l'outil réseau dans un nouvel onglet.</summary>
    public void RunNetworkTool(NetworkTools.Tool tool)
        => AddTab(NetworkTools.Title(tool), null, () => NetworkTools.Launch(tool), null, null, null);

    /// <summary>La palette, si elle est ouverte.</summary>
    internal CommandPaletteSheet? PaletteSheet => _palette is { IsOpen: true } ? _palette : null;

    public void ShowCommandPalette() => ShowCommandPalette("");

    /// <summary>Un second appel referme : composer la palette depuis un autre déclencheur ne doit pas en empiler deux.</summary>
    /// <param name="text">Pré-rempli dans la recherche.</param>
    public void ShowCommandPalette(string text)
    {
        // A palette that is already open is closed instead, and no palette opens while another
        // sheet is open.
        if (_palette is { IsOpen: true } open)
        {
            open.Close(false);
            return;
        }
        if (SheetHost.OpenSheets(this).Count > 0)
            return;
        // The chosen item runs at Background priority, after the current input has been handled
        // rather than inside the palette's own event.
        _palette = new CommandPaletteSheet(this, BuildPaletteCatalog(), text, ShortcutTable) { Activated = (item, newTab) => Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => RunPaletteItem(item, newTab))) };
        // On dismissal, focus goes back to the selected terminal's view; when no terminal is
        // selected, nothing gets focus.
        _palette.Dismissed = () => Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Func<bool?>(() => _selected?.Terminal.Focus()));
        _palette.Show();
    }
}
