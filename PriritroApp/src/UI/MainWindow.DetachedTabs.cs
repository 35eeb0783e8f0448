/*
 * Wires several main-window features together: the split and mosaic view with MultiExec, the SSH
 * key manager and key operations, the sync controller's lifetime, and detached tabs with a custom
 * tab order. Key generation and agent operations launch processes in new terminal tabs and react
 * when the tab's process stops. Public-key installation reuses a shared SSH connection when one is
 * returned, otherwise opens a dedicated one, and pipes the key into a remote shell script.
 * Detached tabs are tracked in _detached, keyed by tab, and their View moves between ContentHost
 * and a DetachedWindow. Tab order lives in _tabPlaces, which the tab bar reads through OrderKey.
 */
using Priritro.App;
using Priritro.App.Editor;
using Priritro.App.Services;
using Priritro.App.Terminal;
using Priritro.App.UI.Sheets;
using Priritro.App.UI.Split;
using Priritro.Core;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Net;
using Priritro.Core.Plus;
using Priritro.Core.Settings;
using Priritro.Core.Split;
using Priritro.Core.Ssh;
using Priritro.Core.Sessions;
using Priritro.Core.Sync;
using Tmds.Ssh;
using Priritro.Core.Tunnels;
using Priritro.Core.Vault;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows.Threading;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;

namespace Priritro.App.UI
{
    /// <summary>
    /// Fenêtre principale : barre d'onglets + zone de contenu (terminaux locaux,
    /// terminaux SSH, explorateur de fichiers, éditeurs), ruban d'outils en haut, et
    /// la liste des sessions.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Script distant qui ajoute la clé publique lue sur l'entrée standard au
        /// authorized_keys, sans doublon.
        /// </summary>
        private const string InstallKeyScript = "exec sh -c 'cd || exit 1; umask 077; mkdir -p .ssh && touch .ssh/authorized_keys || exit 2; IFS= read -r k || exit 3; set -f; set -- $k; [ -n \"$2\" ] || exit 3; if grep -qF -- \"$2\" .ssh/authorized_keys; then echo priritro:deja; exit 0; fi; if [ -s .ssh/authorized_keys ] && [ -n \"$(tail -c 1 .ssh/authorized_keys)\" ]; then echo >> .ssh/authorized_keys; fi; printf \"%s\\n\" \"$k\" >> .ssh/authorized_keys || exit 4; command -v restorecon >/dev/null 2>&1 && restorecon -F .ssh .ssh/authorized_keys >/dev/null 2>&1; echo priritro:ajoutee'";

        /// <summary>
        /// Met à jour les infobulles qui affichent les raccourcis clavier.
        /// </summary>
        private void RefreshShortcutTips()
        {
            // The shortcut table is read once and reused, so every tooltip in one refresh reflects
            // the same mapping.
            var map = ShortcutTable;
            Ribbon.SessionButton.ToolTip = Ribbon.Tip(ShortcutKeys.WithShortcut(L.T("Nouvelle session"), map, ShortcutAction.NewSession));
            Ribbon.LockButton.ToolTip = Ribbon.Tip(ShortcutKeys.WithShortcut(L.T("Verrouiller le coffre"), map, ShortcutAction.LockVault)
                + ". " + L.T("Les sessions ouvertes sont fermées."));
            Ribbon.PaletteShortcut = ShortcutKeys.Text(map, ShortcutAction.CommandPalette);
            TabBarView.NewTabButton.ToolTip = ShortcutKeys.WithShortcut(L.T("Nouveau terminal local"), map, ShortcutAction.NewLocalTerminal);
            // Open editors carry their own tooltips, so each one is refreshed too, or it would
            // keep showing the old keys.
            foreach (var editor in _editors)
            {
                editor.RefreshShortcutTips();
            }
        }

        internal SplitController SplitView => _split;

        public SshKeysWindow SshKeysView { get; private set; }

        /// <summary>
        /// Created lazily on first access and cached in _keyStore, so the key manager window and
        /// the generation and install methods all share one store.
        /// </summary>
        public SshKeyStore KeyStore => _keyStore ??= new SshKeyStore(KeysDirectory());

        private static string KeysDirectory() => SshKeyStore.DefaultDirectory;

        /// <summary>
        /// Câblage du split : mosaïque, multi-exécution et leurs raccourcis ; le split se
        /// détache à la fermeture de la fenêtre.
        /// </summary>
        private void SetUpSplit()
        {
            // The tab bar's parent must be a DockPanel; any other parent makes this cast throw.
            var bar = (DockPanel)TabBarView.Parent;

            _split = new SplitController(this, ContentHost, bar, TabBarView);
            // Split log lines go to TabLog only when a listener is attached; with none, the
            // null-conditional call drops them.
            _split.Log += line => TabLog?.Invoke(line);
            Ribbon.SplitClicked += _split.ToggleSplit;
            Ribbon.MultiExecClicked += _split.ToggleMultiExec;
            // The right-click menu is rebuilt on each click so its titles, Enabled and Checked
            // states match the controller's current state; Handled stops the event from bubbling
            // further.
            Ribbon.SplitButton.MouseRightButtonUp += (_, args) =>
            {
                args.Handled = true;
                var menu = RibbonMenuEntry.Build(SplitMenuEntries(), Ribbon);
                menu.PlacementTarget = Ribbon.SplitButton;
                menu.Placement = PlacementMode.Bottom;
                // Nudges the popup 8 units left and 1 unit below the button's bottom edge.
                menu.HorizontalOffset = -8;
                menu.VerticalOffset = 1;
                menu.IsOpen = true;
            };
            AddShortcut(ShortcutAction.MultiExec, _split.ToggleMultiExec);
            AddShortcut(ShortcutAction.ToggleSplit, _split.ToggleSplit);
            // Detaches the split controller when the window closes, so it no longer acts on a
            // closed window.
            Closed += (_, _) => _split.Detach();
        }

        /// <summary>
        /// Le terminal est-il affiché dans le split ?
        /// </summary>
        private bool SplitShows(TerminalTab tab, TerminalTab selected)
        {
            // Before SetUpSplit has run, _split is null and no terminal counts as shown in the
            // split.
            return _split?.Shows(tab, selected) ?? false;
        }

        private IReadOnlyList<RibbonMenuEntry> SplitMenuEntries()
        {
            // The controller is copied into a local so every menu action captured below targets
            // the controller that existed when the menu was built.
            var split = _split;
            // Produces one entry per layout in MosaicLayouts.All, with a localized name, and
            // applies that layout when chosen.
            IEnumerable<RibbonMenuEntry> Presets() =>
                from layout in MosaicLayouts.All
                select new RibbonMenuEntry(L.T(layout.Name), () => split.Set(layout.Layout));
            // The first entry toggles the split, and its title depends on whether a mosaic is
            // active; "leave mosaic" is enabled only while one exists.
            return new RibbonMenuEntry[]
            {
                new(split.Mosaic == null ? L.T("Split (mosaïque)") : L.T("Quitter le split"),
                    split.ToggleSplit, Enabled: true),
                RibbonMenuEntry.Submenu(L.T("Mosaïque"), [
                    .. Presets(),
                    RibbonMenuEntry.Separator,
                    new RibbonMenuEntry(L.T("Quitter la mosaïque"), split.Exit,
                        Enabled: split.Mosaic != null)
                ]),
                RibbonMenuEntry.Separator,
                new RibbonMenuEntry("MultiExec", split.ToggleMultiExec, Enabled: true,
                    Checked: split.MultiExecOn, Shortcut: ShortcutKeys.Text(ShortcutTable, ShortcutAction.MultiExec))
            };
        }

        /// <summary>
        /// Entrées de menu propres à un terminal en mosaïque.
        /// </summary>
        private void SplitTabMenu(TerminalTab tab, Action<string, Action, bool> add)
        {
            if (_split == null)
            {
                return;
            }
            // With no mosaic, Mosaic is null, the Contains call yields null and the comparison
            // with true is false, so the menu offers "add to mosaic".
            if (_split.Mosaic?.Contains(tab.Number) == true)
            {
                add(L.T("Retirer de la mosaïque"), () => _split.Remove(tab), true);
            }
            else
            {
                add(L.T("Afficher dans la mosaïque"), () => _split.Add(tab), true);
            }
        }

        /// <summary>
        /// Entrées « Split » du menu contextuel de la barre d'onglets (même jeu que le bouton
        /// du ruban, traduit en context menu WPF).
        /// </summary>
        private void SplitViewMenu(ContextMenu menu)
        {
            if (_split == null)
            {
                return;
            }
            // Converts a ribbon entry into a WPF MenuItem recursively. An entry with Children
            // becomes a submenu, with its separators kept. A leaf with Run gets a click handler,
            // and an entry with neither does nothing when clicked.
            static MenuItem Item(RibbonMenuEntry entry)
            {
                var item = new MenuItem
                {
                    Header = entry.Title,
                    IsEnabled = entry.Enabled,
                    IsChecked = entry.Checked
                };
                if (entry.Children is { } children)
                {
                    foreach (var child in children)
                    {
                        item.Items.Add(child.IsSeparator ? new Separator() : Item(child));
                    }
                }
                else if (entry.Run is { } run)
                {
                    item.Click += (_, _) => run();
                }
                return item;
            }
            foreach (var entry in SplitMenuEntries())
            {
                // Top-level separators are handled here because Item only converts the separators
                // it finds among children.
                menu.Items.Add(entry.IsSeparator ? new Separator() : Item(entry));
            }
        }

        private void SetUpSshKeys()
        {
            AddShortcut(ShortcutAction.KeyManager, OpenSshKeys);
        }

        /// <summary>
        /// Ouvre le gestionnaire de clés (fenêtre non modale, bascule : re-l'invoquer
        /// l'active).
        /// </summary>
        public void OpenSshKeys()
        {
            // Acts as a toggle: while the window is open it is only brought to front, so at most
            // one key manager exists.
            if (SshKeysView is { } open)
            {
                open.Activate();
                return;
            }
            SshKeysView = new SshKeysWindow(this, KeyStore);
            // Clearing the property on close lets the next call build a fresh window instead of
            // activating a closed one.
            SshKeysView.Closed += (_, _) => SshKeysView = null;
            SshKeysView.Show();
        }

        internal string AgentPipeSetting => _settings.AgentPipePath;

        /// <summary>
        /// Returns an array snapshot, so callers are not affected by later changes to the store.
        /// </summary>
        internal IReadOnlyList<Session> AllSessions => Store.Sessions.ToArray();

        /// <summary>
        /// Keeps only SSH sessions whose host is not blank after trimming.
        /// </summary>
        internal IReadOnlyList<Session> SshSessions =>
            Store.Sessions.Where(s => s.Type == SessionType.Ssh && s.Host.Trim().Length > 0).ToList();

        /// <summary>
        /// Génère une clé dans un onglet de terminal : à la fin du processus, les droits du
        /// fichier sont vérifiés et restreints s'il a été créé.
        /// </summary>
        internal void GenerateKeyInTerminal(KeyGenerationType type, string fileName, string comment)
        {
            // The launch spec and target path are computed once. The tab's launch factory rechecks
            // the file name and turns SshKeyException into LaunchException; the PathForFileName
            // result is discarded and only its exception matters.
            var (spec, path) = KeyStore.GenerationLaunch(type, fileName, comment);
            var tab = AddTab(L.F("Générer %@", fileName.Trim()), null,
                () => { try { KeyStore.PathForFileName(fileName); } catch (SshKeyException error) { throw new LaunchException(error.Message); } return spec; });
            // The handler acts only once the process is no longer running and the key file exists;
            // a failed generation leaves nothing to restrict.
            tab.RunningChanged += t =>
            {
                if (t.IsRunning || !File.Exists(path))
                {
                    return;
                }
                // Only IO and access errors while tightening permissions are logged; any other
                // exception propagates. Reload refreshes the key manager only if it is open.
                try { if (!KeyFileAccess.IsRestricted(path)) KeyFileAccess.Restrict(path); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { TabLog?.Invoke("clé : droits non modifiés : " + error.Message); }
                SshKeysView?.Reload(path);
            };
        }

        /// <summary>
        /// Génère une clé dans un jeton de sécurité : un onglet de terminal lance le
        /// processus ; si le fichier a été créé, ses droits sont restreints. Si un jeton
        /// refuse une clé Ed25519, l'utilisateur peut retenter en ECDSA.
        /// </summary>
        internal void GenerateSecurityKeyInTerminal(KeyGenerationType type, string fileName, string comment,
            bool resident, bool verifyRequired)
        {
            var (spec, path) = KeyStore.SecurityKeyLaunch(type, fileName, comment, resident, verifyRequired);
            var tab = AddTab(L.F("Générer %@", fileName.Trim()), null,
                () => { try { KeyStore.PathForFileName(fileName); } catch (SshKeyException error) { throw new LaunchException(error.Message); } return spec; });
            // Guards the handler so the post-run work happens once for this tab, even if
            // RunningChanged fires again after the process has stopped.
            bool finished = false;
            tab.RunningChanged += async t =>
            {
                if (t.IsRunning || finished)
                {
                    return;
                }
                finished = true;
                if (File.Exists(path))
                {
                    try { if (!KeyFileAccess.IsRestricted(path)) KeyFileAccess.Restrict(path); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    { TabLog?.Invoke("clé : droits non modifiés : " + error.Message); }
                    SshKeysView?.Reload(path);
                    return;
                }
                // Un jeton qui a refusé la clé Ed25519 : proposer de retenter en ECDSA.
                if (type != KeyGenerationType.Ed25519SecurityKey || t.LastExitCode is null or 0)
                {
                    return;
                }
                if (await SheetAlert.ConfirmAsync(
                        this, L.T("La clé n'a pas été créée."),
                        L.T("Essayer avec le format ECDSA, compatible avec les clés plus anciennes ?"),
                        L.T("Essayer avec ECDSA"), false))
                {
                    // The retry opens a new tab with its own handler and its own finished flag;
                    // the original tab stays as it is.
                    GenerateSecurityKeyInTerminal(KeyGenerationType.EcdsaSecurityKey, fileName, comment, resident, verifyRequired);
                }
            };
        }

        /// <summary>
        /// Ajoute une clé privée à l'agent : ssh-add agit sur le tube donné, et sa phrase de
        /// passe passe par l'invite du terminal. Le tube est figé dans l'environnement au
        /// moment de l'appel.
        /// </summary>
        internal void AddKeyToAgentInTerminal(SshKeyInfo key, string pipe)
        {
            // The pipe path is copied into the environment now, so a later change to the agent
            // pipe setting does not affect this tab; the factory returns the same spec on every
            // launch.
            var environment = SshLaunch.BaseEnvironment();
            environment["SSH_AUTH_SOCK"] = pipe;
            var spec = new LaunchSpec(SshKeyStore.SshAddExe, [key.Path], environment);
            AddTab(L.F("Ajouter %@ à l'agent", key.Name), null, () => spec);
        }

        /// <summary>
        /// Dépose une clé publique dans le authorized_keys de la session, par la connexion
        /// partagée des onglets ou, à défaut, par une connexion propre.
        /// </summary>
        internal async Task<KeyInstallResult> InstallPublicKeyAsync(Session session, string publicLine,
            CancellationToken token)
        {
            // The public line is validated before any connection is attempted, so a malformed key
            // never opens a session.
            if (!SshKeyStore.IsValidPublicKeyLine(publicLine))
            {
                throw new SshKeyException(L.T("Clé publique illisible."));
            }
            // The trimmed host must pass the token check. The username is checked only when set,
            // because an empty one may still be filled in from the credential.
            if (!SessionSafety.IsSafeToken(session.Host.Trim())
                || (session.Username.Length > 0 && !SessionSafety.IsSafeUser(session.Username)))
            {
                throw new SshKeyException(L.T("Adresse ou utilisateur invalide : déploiement annulé."));
            }
            // Works on a clone, so filling in the username never changes the stored session.
            var resolved = session.Clone();
            var credential = Credentials.Get(session.CredentialId);
            // The credential's username is used only when the session has none of its own.
            if (credential != null && resolved.Username.Length == 0)
            {
                resolved.Username = credential.Username;
            }
            // A null result means there is no shared connection to reuse, and a dedicated one is
            // built below.
            var connection = SharedConnection(resolved, credential);
            if (connection == null)
            {
                // Connexion propre, sans transfert X11.
                var attempt = resolved.Clone();
                attempt.Ssh.X11Forwarding = false;
                try
                {
                    connection = SessionConnection.For(attempt, () => credential != null ? Credentials.Password(credential.Id) : null,
                        new SshPrompts(this, resolved.TabTitle));
                }
                catch (Exception error) when (error is SshFallbackException or SshConnectException)
                {
                    throw new SshKeyException(error.Message);
                }
            }
            // The lease is held for the whole exchange and released by await using when the method
            // exits, including when it throws.
            await using var lease = connection.Lease();
            try
            {
                await connection.ConnectAsync(token);
                // The script prints priritro:deja or priritro:ajoutee, or exits with codes 1
                // to 4. ParseInstallOutput turns the exit code and both output streams into the
                // result.
                using var process = await connection.OpenCommandAsync(InstallKeyScript, token);
                // The key goes out as one line followed by EOF, matching the script's single read.
                // The script detects duplicates by matching the key's second field as fixed text,
                // so the same key with another comment counts as already present. A missing final
                // newline in authorized_keys is added before appending.
                await process.WriteLineAsync(publicLine, token);
                process.WriteEof();
                var (stdout, stderr) = await process.ReadToEndAsStringAsync(token);
                var code = await process.GetExitCodeAsync(token);
                return SshKeyStore.ParseInstallOutput(code, stdout, stderr);
            }
            catch (SshConnectException error)
            {
                // Errors surface to callers as SshKeyException only: connection errors keep their
                // message, and other SSH errors are clipped and prefixed.
                throw new SshKeyException(error.Message);
            }
            catch (SshException error)
            {
                throw new SshKeyException(L.F("Installation impossible : %@", SshKeyStore.Clip(error.Message)));
            }
        }

        // --- Synchronisation -----------------------

        /// <summary>
        /// Cœur de synchronisation des sessions, identifiants, macros, tunnels et réglages.
        /// </summary>
        public SyncController Sync { get; private set; }

        /// <summary>
        /// Câble la synchronisation sur le coffre courant : chaque changement de réglages
        /// est signalé au contrôleur.
        /// </summary>
        private void SetUpSync()
        {
            // The vault object is captured once, so pins and persistence stay bound to it, while
            // settings are read and saved through callbacks at the moment of use.
            var vault = _vault.Current;
            var data = new SyncLocalData(
                Store, Credentials, Macros, Tunnels,
                () => _vault.Settings, settings => _vault.SaveSettings(settings),
                VaultCertificatePins.S3(vault), VaultCertificatePins.S3Proposals(vault),
                SyncKnownHosts.StandardFile);
            // Sync backups go to a sync-backups folder under the app data directory.
            Sync = new SyncController(
                data, new VaultSyncPersistence(vault), SyncLicenseToken,
                System.IO.Path.Combine(AppPaths.DataDirectory, "sync-backups"));
            // The handler is kept in a field so TearDownSync can unsubscribe exactly this
            // delegate.
            _syncSettingsChanged = _ => Sync.NotifyLocalChange();
            _vault.SettingsChanged += _syncSettingsChanged;
            Sync.Start();
        }

        /// <summary>
        /// Handles the case where SetUpSync never ran: both the handler and Sync are checked for
        /// null.
        /// </summary>
        private void TearDownSync()
        {
            if (_syncSettingsChanged != null)
            {
                _vault.SettingsChanged -= _syncSettingsChanged;
            }
            Sync?.Dispose();
        }

        /// <summary>
        /// Jeton de licence pour la synchronisation : la clé de la licence Plus, ou
        /// <see langword="null"/> sans licence.
        /// </summary>
        internal static string SyncLicenseToken() => LicenseManager.Shared.License?.Key;

        // --- Onglets détachés et ordre des onglets -----------------------

        public bool IsDetached(IDetachableTab tab) => _detached.ContainsKey(tab);

        /// <summary>
        /// Returns null for a tab that is not detached.
        /// </summary>
        public DetachedWindow DetachedWindowOf(IDetachableTab tab) => _detached.GetValueOrDefault(tab);

        /// <summary>
        /// Picks the first non-null selection among terminal, editor, file and RDP tabs, in that
        /// order.
        /// </summary>
        private IDetachableTab SelectedDetachable =>
            _selected as IDetachableTab ?? _selectedEditor as IDetachableTab ?? _selectedFile as IDetachableTab ?? _selectedRdp as IDetachableTab;

        private void SetUpTabs()
        {
            AddShortcut(ShortcutAction.DetachTab, () =>
            {
                if (SelectedDetachable is { } tab)
                {
                    Detach(tab);
                }
            });
            TabBarView.IsDetached = IsDetached;
            TabBarView.DetachRequested += (tab, cursor) => Detach(tab, cursor);
            TabBarView.OrderKey = OrderKey;
            TabBarView.ReorderRequested += (tab, index) => MoveTab(tab, index);
            // Restoring tabs is deferred to Loaded priority, so it runs after the window has
            // finished loading.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(RestoreTabs), DispatcherPriority.Loaded);
            _vault.Locking += OnVaultLocking;
            _vault.SettingsChanged += OnRestoreSettingChanged;
            Closed += (_, _) =>
            {
                _vault.Locking -= OnVaultLocking;
                _vault.SettingsChanged -= OnRestoreSettingChanged;
                // Stops the tab-save timer so it cannot fire after the window has closed.
                _tabsSaveTimer.Stop();
            };
        }

        /// <summary>
        /// Tabs moved by drag sort by their stored place, and others by their own number. For
        /// example, tab 7 with no place sorts as 7, and after MoveTab every tab in the order has a
        /// place from 1 to n.
        /// </summary>
        private double OrderKey(object tab, int number)
        {
            return _tabPlaces.TryGetValue(tab, out var place) ? place : number;
        }

        /// <summary>
        /// Déplace un onglet à la position de dépôt et renumérote l'ordre de tous les onglets.
        /// </summary>
        public void MoveTab(object tab, int dropIndex)
        {
            // A null result from TabReorder.Move leaves the current order and places untouched.
            var order = TabReorder.Move<object>(TabOrder(true, true), tab, dropIndex);
            if (order == null)
            {
                return;
            }
            // Places are cleared and renumbered from 1, so places from an earlier order cannot mix
            // with the new one.
            _tabPlaces.Clear();
            for (int i = 0; i < order.Count; i++)
            {
                _tabPlaces[order[i]] = i + 1;
            }
            TabLog?.Invoke("onglets réordonnés : " + string.Join(" ",
                order.Select(t => t is IDetachableTab detachable ? detachable.Number : (t as IPageTab)?.Number)));
            RefreshTabs();
        }

        /// <summary>
        /// Sort un onglet dans sa propre fenêtre, sous le curseur s'il est donné, sinon
        /// décalée au centre de la fenêtre principale.
        /// </summary>
        public void Detach(IDetachableTab tab, Point? cursor = null)
        {
            // Ignores tabs that are already detached or not in the attached tab list.
            if (IsDetached(tab) || !TabOrder(false, true).Contains(tab))
            {
                return;
            }
            // The selection is read before the view leaves ContentHost, so the next selection can
            // be chosen afterwards.
            bool wasSelected = tab == SelectedDetachable;
            if (tab is TerminalTab terminal)
            {
                // The terminal leaves the mosaic so it is not shown in two windows.
                _split?.Remove(terminal);
            }
            var window = new DetachedWindow(tab)
            {
                Shortcut = (key, modifiers) => DetachedShortcut(tab, key, modifiers)
            };
            // Registering the tab first makes IsDetached true during the SelectAny or RefreshTabs
            // call below, so the tab bar treats it as detached.
            _detached[tab] = window;
            ContentHost.Children.Remove(tab.View);
            window.ReattachRequested += Reattach;
            if (cursor is { } point)
            {
                Place(window, point);
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Centers a 900 by 560 area in the main window and shifts it 40 units right and
                // down. For a 1300-wide window at Left 100, the result is 100 + 200 + 40 = 340; a
                // window narrower than 900 clamps the offset to 0.
                window.Left = Left + Math.Max(0, (ActualWidth - 900) / 2) + 40;
                window.Top = Top + Math.Max(0, (ActualHeight - 560) / 2) + 40;
            }
            TabLog?.Invoke($"onglet {tab.Number} détaché");
            if (wasSelected)
            {
                // Selects the first remaining attached tab, or passes null when none is left.
                SelectAny(TabOrder(false, true).FirstOrDefault());
            }
            else
            {
                RefreshTabs();
            }
            // The window is shown before Host and Activate run.
            window.Show();
            window.Host();
            window.Activate();
        }

        private void Place(Window window, Point cursor)
        {
            // The cursor arrives in device pixels and is converted to device-independent units,
            // with identity used when there is no presentation source. At 150% scaling, the point
            // (600,300) becomes (400,200) and the window lands at (340,186).
            var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var point = fromDevice.Transform(cursor);
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = point.X - 60;
            window.Top = point.Y - 14;
        }

        /// <summary>
        /// Ramène un onglet détaché dans la fenêtre principale.
        /// </summary>
        public void Reattach(IDetachableTab tab)
        {
            // Does nothing for a tab that was never detached.
            if (!_detached.Remove(tab, out var window))
            {
                return;
            }
            // Release is told whether the window is still open and not closing.
            bool closing = !window.IsVisible || window.IsClosing;
            window.Release(!closing);
            // A tab that has left the tab list is not re-added, although its window has already
            // been released and unregistered.
            if (!TabOrder(false, true).Contains(tab))
            {
                return;
            }
            // The view returns to ContentHost before MovedToWindow and selection, so the tab is
            // hosted again when it is selected.
            ContentHost.Children.Add(tab.View);
            tab.MovedToWindow();
            TabLog?.Invoke($"onglet {tab.Number} rattaché");
            SelectAny(tab);
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// Drops tracking and releases the window without putting the view back into ContentHost.
        /// </summary>
        private void ForgetDetached(IDetachableTab tab)
        {
            if (_detached.Remove(tab, out var window))
            {
                window.Release(true);
            }
        }

        /// <summary>
        /// Ferme tous les onglets sauf celui donné ; s'arrête si un éditeur refuse de se fermer.
        /// </summary>
        private async Task CloseOtherTabsAsync(object keep)
        {
            // Editors close first because one can refuse; a refusal stops the method before any
            // file, RDP or terminal tab is closed. Each list is copied because closing a tab
            // changes the collection.
            foreach (var editor in _editors.Where(e => e != keep).ToList())
            {
                if (!await CloseEditorAsync(editor, false))
                {
                    return;
                }
            }
            foreach (var file in _fileTabs.Where(f => f != keep).ToList())
            {
                CloseFileSession(file);
            }
            foreach (var rdp in _rdpTabs.Where(r => r != keep).ToList())
            {
                CloseRdpTab(rdp);
            }
            foreach (var tab in _tabs.Where(t => t != keep).ToList())
            {
                CloseTab(tab);
            }
            // Reached only when every other editor has closed; the kept tab is then selected.
            SelectAny(keep);
        }

        private bool HasOtherTabs(object tab)
        {
            return TabOrder(true, true).Any(t => t != tab);
        }

        private bool FocusDetached(IDetachableTab tab)
        {
            // Returns false for an attached tab, so the caller can handle it another way.
            if (!_detached.TryGetValue(tab, out var window))
            {
                return false;
            }
            // A minimized window is restored first, so activating it actually shows it.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
            return true;
        }
    }
}
