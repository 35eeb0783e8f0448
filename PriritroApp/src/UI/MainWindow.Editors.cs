using Priritro.App.Editor;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Priritro.App.Services;
using Priritro.App.Sftp;
using Priritro.App.Terminal;
using Priritro.App.UI.Split;
using Priritro.Core.Editor;
using Priritro.Core.Macros;
using Priritro.Core.Network;
using Priritro.Core.Localization;
using Priritro.Core.Rdp;
using Priritro.Core.Settings;
using Priritro.Core.Ssh;
using Priritro.Core.Sessions;
using Priritro.Core.Sftp;
using Priritro.Core.Vnc;
using Priritro.Core.Team;

namespace Priritro.App.UI;

/// <summary>
/// The main window: a titlebar, a ribbon, and on the left a side panel with
/// segments to switch between sessions, macros and the SFTP browser.
/// </summary>
public partial class MainWindow : Window
{
    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    static extern short GetKeyState(int key);

    const int WM_KEYDOWN = 0x0100;

    const int WM_SYSKEYDOWN = 0x0104;

    const int WM_MOUSEWHEEL = 0x020A;
    const int MK_CONTROL = 0x0008;
    const int VK_SHIFT = 0x10;
    const int VK_CONTROL = 0x11;

    const int VK_MENU = 0x12;

    /// <summary>The answers of the save sheets.</summary>
    const int SheetSave = 0;
    /// <summary>
    /// Any other answer from a save sheet means Cancel.
    /// </summary>
    const int SheetDontSave = 1;

    // The title bar, ribbon, status bar, side panel, tab bar and content host are named in
    // MainWindow.xaml.

    /// <summary>Whether the left panel is showing the SFTP browser.</summary>
    bool _sideSftp;

    readonly VaultSession _vault;
    AppSettings _settings = null!;
    TerminalTab? _selected;
    FileSessionTab? _selectedFile;
    bool _closingAfterEditors;

    MacroRecorder? _macroRecorder;
    TerminalTab? _macroRecordingTab;
    WakeOnLanStore? _wakeOnLan;
    CommandPaletteSheet? _palette;
    static bool _plusLaunchDone;
    IPageTab? _selectedRdp;
    RdpPasswords? _rdpPasswords;
    SplitController? _split;
    SshKeyStore? _keyStore;
    Action<AppSettings>? _syncSettingsChanged;
    bool _tabsStateReady;
    bool _restoreTabsSetting;
    TeamSidebar? _teamSidebar;
    TeamFolderView? _teamView;
    TeamSelection? _teamShown;
    DispatcherTimer? _teamTimer;
    DispatcherTimer? _invitationTimer;
    bool _teamReading;
    DateTime _teamAskedAt;
    VncPasswords? _vncPasswords;

    public IReadOnlyList<EditorTab> Editors => _editors;
    public EditorTab? SelectedEditor => _selectedEditor;

    /// <summary>The editor tab currently showing, when one is selected.</summary>
    EditorTab? _selectedEditor;

    /// <summary>
    /// Opens files in external programs, created on first use.
    /// </summary>
    ExternalOpener? _opener;

    /// <summary>
    /// Created on first access, so its Log is hooked up once.
    /// </summary>
    internal ExternalOpener Opener => _opener ??= CreateOpener();

    /// <summary>Reports from opening in external programs.</summary>
    public event Action<string>? EditorLog;

    /// <summary>
    /// The vault settings.
    /// </summary>
    public AppSettings CurrentSettings => _vault.Settings;

    ExternalOpener CreateOpener()
    {
        var opener = new ExternalOpener(this);
        opener.Log += line => EditorLog?.Invoke(line);
        return opener;
    }

    /// <summary>
    /// Hooks up the editor's part of the window: the tab bar's editor
    /// sections, the SFTP browser asking for a file, the vault keeping the
    /// open ones in step with a changed editor setting, and Open file in
    /// editor.
    /// </summary>
    void SetUpEditor()
    {
        TabBarView.EditorSelectRequested += SelectEditor;
        TabBarView.EditorCloseRequested += tab => CloseEditorAsync(tab);
        TabBarView.FillEditorMenu = FillEditorMenu;

        SftpPanel.OpenFileRequested = (browser, entry, choice) =>
            _ = OpenRemoteFileAsync(browser, entry, choice);

        // A setting changed: open editors follow.
        _vault.SettingsChanged += _ => Dispatcher.BeginInvoke(() =>
        {
            foreach (var editor in _editors)
                editor.ApplySettings();
        });

        AddShortcut(ShortcutAction.OpenFileInEditor,
            () => _ = OpenLocalFilesInEditorAsync());

        // Only an opener that was actually created is disposed.
        Closed += (_, _) => _opener?.Dispose();
    }

    /// <summary>
    /// Opens a remote file in the editor, or in another program, as the
    /// double-click policy says. The choice is remembered: asked on first
    /// opening only.
    /// </summary>
    public async Task OpenRemoteFileAsync(SftpBrowser browser, SftpEntry entry, FileOpenChoice? choice)
    {
        var remote = SftpPath.Join(browser.Path, entry.Name);
        var settings = _vault.Settings;
        var policy = settings.FileOpen;

        // No explicit choice: a remembered rule for the name is used, else the user is asked once.
        // Cancelling the sheet opens nothing.
        if (choice == null)
        {
            choice = FileOpenRules.ChoiceFor(policy, entry.Name);
            if (choice == null)
            {
                var asked = await EditorSheets.AskOpenChoiceAsync(this, entry.Name);
                if (asked == null) return;
                FileOpenRules.Choose(policy, asked);
                _vault.SaveSettings(settings);
                choice = asked;
            }
        }
        else
        {
            // "app" with no program path asks for one; cancelling opens nothing.
            if (choice.Kind == "app" && string.IsNullOrEmpty(choice.AppPath))
            {
                var path = EditorSheets.ChooseProgram(this);
                if (path == null) return;
                choice = FileOpenRules.App(path);
            }
            // An explicit choice is remembered too, so later double-clicks follow it.
            FileOpenRules.Remember(policy, choice, entry.Name);
            _vault.SaveSettings(settings);
        }

        EditorLog?.Invoke($"ouvrir {remote} avec {choice.Kind} {choice.AppPath}");

        // Any other kind, or an "app" choice that is not usable, falls through to the editor.
        switch (choice.Kind)
        {
            case "system":
                await Opener.OpenAsync(browser, remote, entry.Name, ExternalOpener.How.System);
                return;
            case "app" when FileOpenRules.IsUsable(choice):
                await Opener.OpenAsync(browser, remote, entry.Name, ExternalOpener.How.Program, choice.AppPath);
                return;
        }

        // Otherwise the editor: a file already in it is brought forward, not
        // opened a second time.
        OpenInEditor(
            entry.Name,
            remote,
            browser.SessionTitle,
            new SftpEditorFile(() => browser.EditorClient, remote),
            browser,
            remote,
            () => Opener.OpenAsync(browser, remote, entry.Name,
                ExternalOpener.How.OpenWithDialog));
    }

    /// <summary>
    /// Opens a file in an editor tab, or focuses the tab already editing it:
    /// the same remote file, or the same local path, is not opened twice.
    /// </summary>
    public EditorTab OpenInEditor(
        string fileName,
        string path,
        string host,
        IEditorFileIO io,
        SftpBrowser? browser = null,
        string? remotePath = null,
        Func<Task>? external = null,
        HeldEdit? held = null,
        string? heldMessage = null)
    {
        // Two lookups. The first matches a tab on the same browser with the same path; local paths
        // compare case-insensitively and remote ones ordinally. A local match also requires no
        // SessionId, so a restored remote tab is never taken for a local file. The second finds a
        // restored remote tab that has no browser yet but belongs to this browser's session.
        var existing = _editors.FirstOrDefault(e =>
            e.Browser == browser
            && string.Equals(e.File.Path, path,
                browser == null ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            && (browser != null || !e.SessionId.HasValue))
            ?? _editors.FirstOrDefault(e =>
                browser != null
                && e.Browser == null
                && e.SessionId == browser.SessionId
                && string.Equals(e.File.Path, path, StringComparison.Ordinal));

        if (existing != null)
        {
            // The restored tab adopts the browser that asked for the file, so later lookups match
            // it by the first rule.
            if (browser != null && existing.Browser == null)
                existing.Browser = browser;
            SelectEditor(existing);
            return existing;
        }

        // Created collapsed so it does not show before SelectEditor hides the other content.
        var editor = new EditorTab(
            _nextNumber++,
            new EditorFile(fileName, path, host, io),
            () => _settings,
            browser,
            remotePath)
        { OpenExternally = external, Visibility = Visibility.Collapsed };
        // A restored remote tab keeps the held edit's session id; the second lookup above depends
        // on it.
        editor.SessionId = browser?.SessionId ?? held?.SessionId;
        editor.RefreshShortcutTips();
        editor.StateChanged += _ => RefreshTabs();
        editor.SaveAllRequested += () => _ = SaveAllEditorsAsync();
        editor.ZoomRequested += ZoomEditors;

        _editors.Add(editor);
        TabBarView.Editors = _editors;
        ContentHost.Children.Add(editor);

        SelectEditor(editor);
        // A held edit loads the kept text and message instead of reading the file.
        if (held != null)
            editor.LoadHeld(held, heldMessage ?? "");
        else editor.LoadAsync();
        return editor;
    }

    /// <summary>
    /// Picks local files and opens them as editor tabs (Ctrl+O and the
    /// editor's own Ctrl+O both land here).
    /// </summary>
    public async Task OpenLocalFilesInEditorAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("Ouvrir dans l'éditeur"),
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true) return;

        foreach (var file in dialog.FileNames)
            OpenLocalFileInEditor(file);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Opens a local file in an editor tab. Editing is the same as for a
    /// remote file; saving is direct, and there is nothing to reconnect to.
    /// </summary>
    public EditorTab OpenLocalFileInEditor(string file)
    {
        // A full path makes relative and absolute forms of the same file match in OpenInEditor. An
        // empty host marks the file as local.
        var path = Path.GetFullPath(file);
        return OpenInEditor(
            Path.GetFileName(path),
            path,
            "",
            new LocalEditorFile(path));
    }

    /// <summary>
    /// Brings an editor tab forward: every other content disappears.
    /// </summary>
    public void SelectEditor(EditorTab tab)
    {
        // A tab popped from a split (or from the detached window) is shown
        // where it lives.
        if (FocusDetached(tab)) return;

        _selected = null;
        HideFileSessions();
        HideRdpTabs();

        _selectedEditor = tab;
        Home.Visibility = Visibility.Collapsed;
        foreach (var t in _tabs)
            t.Visibility = Visibility.Collapsed;
        foreach (var e in _editors.Where(e => !IsDetached(e)))
            e.Visibility = e == tab ? Visibility.Visible : Visibility.Collapsed;

        TabBarView.SelectedEditor = tab;
        RefreshTabs();
        // The SFTP side panel is shown again if it was the one open.
        if (_sideSftp) ShowSide(SideMode.Sftp);
        tab.FocusEditor();
    }

    /// <summary>Hides the editor areas (another tab is taking the main area).</summary>
    void HideEditors()
    {
        _selectedEditor = null;
        TabBarView.SelectedEditor = null;
        foreach (var e in _editors.Where(e => !IsDetached(e)))
            e.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Closes an editor tab. A modified one asks first: Save, Don't Save, or
    /// Cancel keeps the tab open.
    /// </summary>
    public async Task<bool> CloseEditorAsync(EditorTab tab, bool force = false)
    {
        if (!force && tab.IsModified)
        {
            if (_selectedEditor != tab) SelectEditor(tab);
            // The tab's own window owns the sheet, so a detached tab gets it there.
            var sheetOwner = Window.GetWindow(tab) ?? this;
            var choice = await EditorSheets.SaveChangesAsync(sheetOwner, tab.File.FileName);
            // Any answer other than Save or Don't Save counts as Cancel and keeps the tab open.
            if (choice != SheetSave && choice != SheetDontSave)
            {
                tab.FocusEditor();
                return false;
            }
            // A failed save keeps the tab open with its edits.
            if (choice == SheetSave && !await tab.SaveAsync())
                return false;
        }

        // The tab may already have been removed while the sheet was open; that still counts as
        // closed.
        if (_editors.IndexOf(tab) < 0) return true;

        // The mixed tab order is taken before removal, so the neighbour of the closed tab can
        // still be found.
        var mixed = TabOrder(false, true);
        _editors.Remove(tab);
        ForgetDetached(tab);
        ContentHost.Children.Remove(tab);
        TabBarView.Editors = _editors.ToArray();

        if (_selectedEditor == tab)
        {
            _selectedEditor = null;
            TabBarView.SelectedEditor = null;
            SelectAny(TabReorder.NeighbourAfterClose(mixed, tab));
        }
        else
        {
            RefreshTabs();
        }
        return true;
    }

    void CloseSelectedEditor()
    {
        if (_selectedEditor != null)
            _ = CloseEditorAsync(_selectedEditor);
        else if (_selectedFile != null)
            CloseFileSession(_selectedFile);
    }

    /// <summary>
    /// Saves every modified editor (Ctrl+Shift+S).
    /// </summary>
    public async Task SaveAllEditorsAsync()
    {
        // A snapshot of the modified tabs, saved one after another.
        foreach (var editor in _editors.Where(e => e.IsModified).ToList())
            await editor.SaveAsync();
    }

    /// <summary>
    /// Ctrl+MouseWheel in the editor (delta 0 resets the default size). Goes
    /// through settings so every editor tab follows.
    /// </summary>
    void ZoomEditors(int delta)
    {
        var settings = _vault.Settings;

        // Delta 0 resets to 13; otherwise the size is clamped to 8..40. For example, 39 + 2 gives
        // 40, and at 40 another +1 also gives 40, so nothing is saved.
        var target = delta == 0 ? 13
            : Math.Clamp(settings.Editor.FontSize + delta, EditorOptions.MinFontSize, EditorOptions.MaxFontSize);
        if (Math.Abs(target - settings.Editor.FontSize) < 0.01) return;
        settings.Editor.FontSize = target;
        // Saving raises SettingsChanged, which makes every open editor apply the new size.
        _vault.SaveSettings(settings);
    }

    /// <summary>
    /// The editor tab's right-click menu: save, find, close.
    /// </summary>
    void FillEditorMenu(ContextMenu menu, EditorTab tab)
    {
        // The menu is refilled on every opening, so entries reflect the tab's current state.
        menu.Items.Clear();
        var ready = tab.State == EditorTab.LoadState.Ready;

        void MenuItem(string header, Action action, bool enabled, string shortcut = "")
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = header,
                IsEnabled = enabled,
                InputGestureText = shortcut
            };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        MenuItem(L.T("Enregistrer"), () => _ = tab.SaveAsync(),
            tab.IsModified && !tab.IsSaving,
            ShortcutKeys.Text(ShortcutTable, ShortcutAction.Save));
        MenuItem(L.T("Tout enregistrer"), () => _ = SaveAllEditorsAsync(),
            _editors.Any(e => e.IsModified),
            ShortcutKeys.Text(ShortcutTable, ShortcutAction.SaveAll));
        // Reloading is disabled while a save is running.
        MenuItem(L.T("Recharger depuis le serveur"), () => _ = tab.LoadAsync(),
            !tab.IsSaving);

        menu.Items.Add(new Separator());
        MenuItem(L.T("Rechercher…"), () =>
        {
            tab.TextEditor.SearchPanel.Open();
            tab.TextEditor.Focus();
        }, ready, ShortcutKeys.Text(ShortcutTable, ShortcutAction.FindInEditor));
        MenuItem(L.T("Aller à la ligne…"), tab.GoToLine, ready, "Ctrl+G");

        menu.Items.Add(new Separator());
        DetachTabMenu(tab, (header, action, enabled) => MenuItem(header, action, enabled));

        menu.Items.Add(new Separator());
        MenuItem(L.T("Fermer"), () => _ = CloseEditorAsync(tab), true);
        MenuItem(L.T("Fermer les autres onglets"), () => _ = CloseOtherTabsAsync(tab), HasOtherTabs(tab));
    }

    /// <summary>
    /// True when an editor tab owns the key right now: it has the focus and
    /// the shortcut is an editor one. The window-wide handler leaves such
    /// keys to the editor instead of also acting on them.
    /// </summary>
    bool EditorOwnsKey(Key key, ModifierKeys modifiers)
    {
        var editor = _selectedEditor;
        return editor != null
            && editor.TextEditor.TextArea.IsKeyboardFocusWithin
            && EditorTab.OwnsShortcut(ShortcutTable, key, modifiers);
    }

    /// <summary>
    /// Closing with modified editors: ask once, save them all, then close.
    /// The window stays open while saving (a failed save keeps it usable).
    /// </summary>
    bool HoldClosingForUnsavedEditors(System.ComponentModel.CancelEventArgs e)
    {
        // A lock, or a close already confirmed, goes through unasked.
        if (ClosingForLock || _closingAfterEditors) return false;

        var unsaved = _editors.Where(t => t.IsModified).ToList();
        if (unsaved.Count == 0) return false;

        // Closing cannot await, so this close is cancelled and the question runs later. Close is
        // called again with _closingAfterEditors set, so this check lets it through.
        e.Cancel = true;
        _ = Dispatcher.BeginInvoke(async () =>
        {
            var answer = await EditorSheets.QuitWithUnsavedAsync(
                this, [.. unsaved.Select(t => t.File.FileName)]);
            if (answer == SheetSave)
            {
                var all = true;
                foreach (var tab in unsaved)
                    if (!await tab.SaveAsync()) all = false;
                // A failed save keeps the window open, so the user decides.
                if (!all) return;
            }
            else if (answer != SheetDontSave)
            {
                return;
            }
            // Reached after all saves succeed or after Don't Save. Any other answer leaves the
            // window open.
            _closingAfterEditors = true;
            Close();
        });
        return true;
    }

    /// <summary>
    /// The user is locking: editors with unsaved edits are asked about first
    /// (Save / Discard / Cancel), the way closing the window asks. Nothing is
    /// lost by a lock - a file with unsaved edits is kept in memory while the
    /// vault is locked and the choice is offered again when it is unlocked -
    /// but an edit that was never saved is easy to forget, so the lock pauses
    /// to ask once. Cancel keeps the session unlocked.
    /// </summary>
    bool _lockAsking;

    async Task LockFromUserAsync()
    {
        // _lockAsking stops a second lock request from opening another sheet while the first is
        // open.
        if (_lockAsking || !_vault.IsUnlocked) return;

        var unsaved = _editors.Where(t => t.IsModified).ToList();
        if (unsaved.Count > 0)
        {
            _lockAsking = true;
            try
            {
                if (!await ConfirmEditorsBeforeLockAsync(unsaved))
                    return;
            }
            finally
            {
                _lockAsking = false;
            }
        }

        // A close, or a lock, may have come while the sheet was open.
        if (ClosingForLock || !_vault.IsUnlocked) return;

        _vault.Lock(VaultSession.LockReason.User);
    }

    /// <summary>
    /// Saves or discards unsaved edits before a user lock. False means the
    /// user cancelled, or an edit could not be saved (its tab is shown).
    /// </summary>
    async Task<bool> ConfirmEditorsBeforeLockAsync(IReadOnlyList<EditorTab> unsaved)
    {
        int answer;
        // A single file is shown and gets the one-file sheet; several get one sheet listing their
        // names.
        if (unsaved.Count == 1)
        {
            if (_selectedEditor != unsaved[0])
                SelectEditor(unsaved[0]);
            answer = await EditorSheets.SaveChangesAsync(this, unsaved[0].File.FileName);
        }
        else
        {
            answer = await EditorSheets.SaveAllBeforeLockAsync(
                this, [.. unsaved.Select(t => t.File.FileName)]);
        }

        if (answer == SheetDontSave)
            return true;

        if (answer != SheetSave)
        {
            _selectedEditor?.FocusEditor();
            return false;
        }

        // Save: each, best effort - a file that cannot be saved is shown
        // (and the lock is cancelled) instead of losing its edits.
        EditorTab? failed = null;
        // Every tab is still saved after a failure; only the first failed tab is kept, to be
        // shown.
        foreach (var tab in unsaved)
        {
            if (!await tab.SaveAsync() && failed == null)
                failed = tab;
        }
        if (failed == null) return true;
        // Showing the failed tab is skipped when the window is closing for a lock or the vault is
        // no longer unlocked.
        if (!ClosingForLock && _vault.IsUnlocked)
            SelectEditor(failed);
        return false;
    }

    /// <summary>
    /// The work on screen to keep while the session is locked: every editor
    /// with unsaved changes.
    /// </summary>
    public IReadOnlyList<HeldEdit> CollectHeldEdits()
    {
        var held = new List<HeldEdit>();
        // OfType drops null results, so tabs with nothing to hold are skipped.
        held.AddRange(_editors.Select(e => e.Hold()).OfType<HeldEdit>());

        return held;
    }

    /// <summary>Reopens the files kept when the session was unlocked.</summary>
    public void RestoreHeldEdits(IReadOnlyList<HeldEdit> held)
    {
        EditorTab? first = null;
        foreach (var edit in held)
        {
            var tab = edit.IsRemote
                ? RestoreHeldRemote(edit)
                : OpenInEditor(edit.FileName, edit.Path, "",
                    new LocalEditorFile(edit.Path),
                    held: edit,
                    heldMessage: HeldMessage(edit));
            // Each OpenInEditor selects its own tab; the first kept file is selected again at the
            // end. An empty list selects nothing.
            first ??= tab;
        }
        if (first != null) SelectEditor(first);
        if (held.Count > 0)
            EditorLog?.Invoke($"fichiers gardés rouverts : {held.Count}");
    }

    /// <summary>
    /// A remote file kept unsaved while the vault was locked, reopened with
    /// its edits. Saving waits for a browser on the same session.
    /// </summary>
    EditorTab RestoreHeldRemote(HeldEdit edit)
    {
        EditorTab? tab = null;
        // The resolver runs only when the file is used, after OpenInEditor has returned, so tab is
        // normally set by then. The null check covers a call made earlier. The first browser found
        // is attached to the tab.
        var file = new LateBoundRemoteFile(async token =>
        {
            // A remote held edit is expected to carry a session id; a null one throws here and
            // below.
            var browser = await ResolveBrowserAsync(edit.SessionId!.Value, token);
            if (browser != null && tab != null && tab.Browser == null)
                tab.Browser = browser;
            return browser?.EditorClient;
        },
        edit.RemotePath,
        L.F("Ouvrez d'abord la session « %@ » pour enregistrer ce fichier.", edit.Host));

        tab = OpenInEditor(edit.FileName, edit.RemotePath, edit.Host, file,
            remotePath: edit.RemotePath,
            held: edit,
            heldMessage: HeldMessage(edit, sessionOpen: BrowsersOf(edit.SessionId!.Value).Any()));
        return tab;
    }

    static string HeldMessage(HeldEdit edit, bool? sessionOpen = null)
    {
        // Local edits (sessionOpen null) and remote ones whose session is open get the plain
        // message.
        if (!edit.IsRemote || sessionOpen != false)
            return L.T("Le coffre a été verrouillé : vos modifications ont été gardées en mémoire, mais pas enregistrées. Enregistrez-les (Ctrl+S), ou fermez l'onglet pour choisir.");

        return L.F("Le coffre a été verrouillé : vos modifications ont été gardées en mémoire, mais pas enregistrées. Rouvrez la session « %@ », puis enregistrez-les (Ctrl+S).", edit.Host);
    }

    /// <summary>The live browsers of a session (terminals and file sessions).</summary>
    IEnumerable<SftpBrowser> BrowsersOf(Guid sessionId) =>
        _tabs.Select(t => t.Sftp)
            .Concat(_fileTabs.Select(f => f.Browser))
            .OfType<SftpBrowser>()
            .Where(b => b.SessionId == sessionId);
}
