using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Priritro.App.Services;
using Priritro.App.UI;
using Priritro.App.UI.Sheets;
using Priritro.Core;
using Priritro.Core.Capture;
using Priritro.Core.Diagnostics;
using Priritro.Core.Editor;
using Priritro.Core.Launch;
using Priritro.Core.Localization;
using Priritro.Core.Rdp;
using Priritro.Core.Vault;

namespace Priritro.App;

public partial class App : Application
{
    private VaultSession? _session;

    // Ce qui a été tapé et pas encore envoyé (message, brouillon) : on ne le jette pas au verrouillage.
    // Vit le temps du process, à côté du coffre verrouillé.
    private readonly HeldEdits _held = new();
    private MainWindow? _main;
    private bool _switching;
    private SingleInstance? _instance;
    private Mutex? _installerMutex;

    // Archives .ssh/.sshbak tout juste associées : elles attendent la fenêtre principale.
    // Tant qu'il n'y en a aucune, AUCUN contenu du coffre n'est décrypté — jamais en prévision.
    private readonly List<string> _pendingArchives = [];
    private bool _openingArchives;

    // Invitation d'équipe reçue par le navigateur (priritro:invite?code=…) : elle attend, au
    // premier plan, le coffre déverrouillé PUIS la fenêtre principale. Le code seul est gardé le
    // temps d'accepter : on ne sait rien du groupe tant qu'il n'a pas décrit le coffre.
    private string? _pendingInviteCode;
    private bool _openingInvitation;

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// async void: the remaining startup runs on the dispatcher after the splash await.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        WindowIcon.Register();

        // «Ouvrir avec», XOpen (schéma priritro:) ou bien second lancement du même Priritro : d'abord la
        // cible. Les éléments collectés SUIVENT le déverrouillage et sont ouverts seulement depuis
        // la fenêtre PRINCIPALE (OpenPendingArchives/OpenPendingInvitation).
        var archives = ImportFlow.ArchivePaths(e.Args);
        var inviteCode = InviteLink.FirstCode(e.Args);

        // A null result means another instance is running. The paths and invite link are passed to
        // it, and that instance receives them through the second callback.
        _instance = SingleInstance.TryStart(
            () => Dispatcher.BeginInvoke(BringToFront),
            paths => Dispatcher.BeginInvoke(() =>
            {
                OpenArchives(ImportFlow.ArchivePaths(paths));
                // Le navigateur ne porte pas de drapeau de première instance : un schéma
                // priritro:// déjà ouvert arrive en PROCESSUS FRÈRE. Le même chemin que pour
                // l'archive — un seul endroit, qui relaie la demande et quitte si l'autre répond.
                var invite = InviteLink.FirstCode(paths);
                if (invite != null) OpenInvitation(invite);
            }),
            [.. archives, .. (inviteCode is { } ic ? new[] { InviteLink.Canonical(ic) } : Enumerable.Empty<string>())]);
        if (_instance == null)
        {
            // Un autre Priritro tient déjà la session : il a pris les documents à sa charge,
            // et le processus relayeur n'a rien à faire ici.
            Shutdown();
            return;
        }

        // Après la barrière d'instance : tant qu'un AUTRE Priritro vit, ses VHDX appartiennent
        // à celui-là — un relayeur ne balaie rien.
        try { RdpVirtualDrives.Shared.CleanOrphans(); }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        try { CaptureSession.CleanLeftovers(); }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        // Created without ownership and kept open for the life of the process. It is released in
        // OnExit.
        _installerMutex = new Mutex(false, AppIdentity.InstallerMutexName);
        DispatcherUnhandledException += OnUnhandledException;

        // N'importe quel fil (libssh2, SSH, pool SFTP, décompression zstd, import .ssh) qui laisse
        // fuir une exception en mourrait sans rien dire, ou remonterait comme un faux plantage de
        // Priritro. On l'enregistre sans bruit (RIEN ici ne mène jusqu'au contenu du coffre,
        // et les secrets n'entrent jamais dans un Exception.Message).
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) WriteCrashReport(ex, "AppDomain");
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
            CrashReport.Write(AppPaths.CrashDirectory, args.Exception, "Task", AppInfo.Version, false);

        // Un rapport encore là au démarrage = le lancement d'avant a planté. On le GARDE intact
        // et l'on propose de rouvrir la session du plantage. Acquittement du rapport : par le
        // CHOIX de reprise ensuite.
        _crashPending = CrashReport.FindPending(AppPaths.CrashDirectory) != null;
        // This is set before any MainWindow exists, so tabs are not restored before the recovery
        // prompt decides whether to reopen them.
        UI.MainWindow.HoldRestoreAfterCrash = _crashPending;

        var culture = Thread.CurrentThread.CurrentUICulture;
        using (var strings = GetType().Assembly.GetManifestResourceStream("Localizable.strings"))
            L.Configure(strings != null ? StringsTable.Load(strings) : StringsTable.Empty, culture);
        AppTheme.Start(this);
        TextRendering.Start(this);
        UI.Accessibility.Start();
        EssaiTitle.Start();

        // Queued here and opened only from the main window once the vault is unlocked.
        _pendingArchives.AddRange(archives);
        _pendingInviteCode = inviteCode;

        _session = new VaultSession();
        _session.Locked += OnLocked;
        await SplashWindow.ShowAsync();
        // Always tries the remembered key first. The vault window appears only if that fails.
        bool unlockedDirectly = UseRememberedKey() && _session.TryUnlockWithRememberedKey();

        if (unlockedDirectly) ShowMain();
        else ShowVaultWindow();
    }

    // Un rapport reste localement jusqu'à ce que vous l'envoyiez ; RIEN ici ne mène jusqu'au
    // contenu du coffre.
    private bool _crashPending;
    private bool _crashWritten;

    private void WriteCrashReport(Exception exception, string origin)
    {
        // Only the first crash of the process writes a report. Later ones, often caused by the
        // first, are dropped.
        if (_crashWritten) return;
        _crashWritten = true;
        CrashReport.Write(AppPaths.CrashDirectory, exception, origin, AppInfo.Version, pending: true);
    }

    private void OfferCrashRecovery(MainWindow main)
    {
        // Cleared first so recovery is offered once per process.
        _crashPending = false;
        var dir = AppPaths.CrashDirectory;
        // ICI le rapport encore là est la MATIÈRE du prompt, pas son arrêt. Tous sont acquittés :
        // plusieurs rapports racontent UN épuisement d'avant.
        CrashReport.MarkAllSeen(dir);

        var title = L.T("Priritro s'est fermé de façon inattendue");
        if (main.HasTabsToRestore)
        {
            var reopen = Dialog.Confirm(main, title, L.T("Voulez-vous rouvrir les onglets de la dernière fois ?"), L.T("Rouvrir les onglets"), false);
            // Released before RestoreTabs so the restore is not held back again.
            UI.MainWindow.HoldRestoreAfterCrash = false;
            if (reopen) main.RestoreTabs();
            else main.SkipRestoreTabs();
        }
        else
            main.SkipRestoreTabs();
        if (Dialog.Confirm(main, title,
                L.T("Un rapport sans aucun secret (seulement la version, le type de l'erreur et les appels en cours) a été enregistré sur cet ordinateur. Il n'est envoyé nulle part."),
                L.T("Ouvrir le dossier du rapport"), false))
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = false });
            }
            catch (System.ComponentModel.Win32Exception) { }  // Explorer est absent (cas exotique du Bureau à distance)
            catch (InvalidOperationException) { }
        }
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Une écriture qui échoue — disque plein, antivirus qui verrouille le fichier — ne doit pas
        // tuer le processus comme un bug inattendu. La modification reste en mémoire, le coffre
        // existant est intact : on dit quoi faire, sans délai, comme l'app du Mac.
        for (Exception? ex = e.Exception; ex != null; ex = ex.InnerException)
        {
            if (ex is VaultWriteException writeFailure)
            {
                e.Handled = true;
                ReportVaultWriteFailure(writeFailure);
                return;
            }

            if (ex is VaultChangedOnDiskException)
            {
                // Le coffre a été remplacé ailleurs depuis l'ouverture : écrire par-dessus — y compris
                // en sauvegardant la copie maintenant verrouillée — effacerait silencieusement ce qu'on
                // ne connaît pas encore. Pas de diagnostic : rien n'a planté.
                e.Handled = true;
                // Locking raises Locked, so OnLocked holds unsent edits and shows the vault
                // window. This reason is neither Closing nor Failed, so edits are collected.
                if (_session?.IsUnlocked == true) _session.Lock(VaultSession.LockReason.ChangedOnDisk);
                return;
            }
        }

        WriteCrashReport(e.Exception, "Dispatcher");
    }

    private bool _writeFailureShown;

    private async void ReportVaultWriteFailure(VaultWriteException failure)
    {
        // Only one alert at a time, and none before the main window has loaded. The failure is
        // still marked handled, so it then goes unreported. The flag resets once the alert closes,
        // so a later failure can alert again.
        if (_writeFailureShown || _main is not { IsLoaded: true }) { return; }

        _writeFailureShown = true;
        try
        {
            var lines = new[]
            {
                L.F("Impossible d'enregistrer le coffre : %@", failure.Message),
                L.T("Vos dernières modifications ne sont pas encore enregistrées. Libérez le fichier du coffre (antivirus, sauvegarde, lecture seule) : elles le seront à la prochaine modification.")
            };
            await AlertSheet.ShowMessageAsync(_main,
                L.T("Enregistrement impossible"),
                string.Join("\n\n", lines));
        }
        finally
        {
            _writeFailureShown = false;
        }
    }

    internal void OpenArchives(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
            if (!_pendingArchives.Contains(path, StringComparer.OrdinalIgnoreCase)) _pendingArchives.Add(path);
        OpenPendingArchives();
    }

    // Depuis la fenêtre principale, prête et déverrouillée. Un élément à la fois : le suivant
    // attend la fin de l'import — et celle de TOUT import (fenêtre de recherche incluse).
    private async void OpenPendingArchives()
    {
        // Re-entry guard for this async void loop. Every early return leaves the remaining paths
        // queued, and ShowMain calls this again after the next unlock.
        if (_openingArchives) return;
        _openingArchives = true;
        try
        {
            while (_pendingArchives.Count > 0)
            {
                if (_main is not { IsLoaded: true }) return;        // fenêtre pas prête : plus tard
                if (_session?.IsUnlocked != true) return;           // coffre verrouillé : plus tard
                var flow = ImportFlow.For(_main);
                if (flow == null) return;
                // Polls every 500 ms until the current import ends.
                if (flow.IsBusy) { await Task.Delay(500); continue; }

                var path = _pendingArchives[0];
                // The path is removed before the await, so an import that fails is not retried.
                _pendingArchives.RemoveAt(0);
                await flow.OpenFromExplorerAsync(path);
            }
        }
        finally { _openingArchives = false; }
    }

    // Une invitation reçue par le navigateur : elle attend coffre déverrouillé → fenêtre prête →
    // import libre, dans cet ordre et pas un autre (le code ne montre aucun champ du coffre).
    internal void OpenInvitation(string code)
    {
        // A newer invitation replaces one still waiting.
        _pendingInviteCode = code;
        OpenPendingInvitation();
    }

    private async void OpenPendingInvitation()
    {
        if (_openingInvitation) return;
        _openingInvitation = true;
        try
        {
            while (_pendingInviteCode is { } code)
            {
                if (_main is not { IsLoaded: true }) return;        // fenêtre pas prête : plus tard
                if (_session?.IsUnlocked != true) return;           // coffre verrouillé : plus tard
                // Pas une nouvelle invitation par-dessus un import en cours, ni une archive en
                // attente (elle aurait le premier droit) : on laisse les deux finir.
                if (_openingArchives || ImportFlow.For(_main)?.IsBusy == true) { await Task.Delay(500); continue; }

                // The code is cleared before opening, so a code arriving meanwhile is picked up by
                // the next loop pass.
                _pendingInviteCode = null;
                _main.OpenTeamInvitation(code);
            }
        }
        finally { _openingInvitation = false; }
    }

    private void BringToFront()
    {
        // Application.MainWindow, which may be the vault window while the vault is locked.
        var main = MainWindow;
        if (main == null) return;
        // Si l'élément a ouvert un sheet sur la fenêtre, c'est la fenêtre de travail qu'on rend :
        // plus haute du processus, propriétaire visible d'une fenêtre visible Priritro.
        var target = Current.Windows.OfType<Window>().LastOrDefault(w =>
            w.IsVisible && w.Owner != null) ?? main;
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        // Un Show() sur une fenêtre vivante est inoffensif.
        main.Show();
        target.Activate();
        // Activate seul peut n'être qu'un clignotement de bouton de barre des tâches.
        SetForegroundWindow(new WindowInteropHelper(target).Handle);
    }

    private void ShowVaultWindow(VaultSession.LockReason? reason = null)
    {
        var vaultWindow = new VaultWindow(_session!, reason);
        vaultWindow.VaultReady += () => ShowMain(vaultWindow);
        vaultWindow.Closed += (_, _) =>
        {
            // Closing the vault window yourself quits. Closing it during a switch does not.
            if (!_switching) { Shutdown(); }
        };
        // L'édition en cours ne se perd pas silencieusement : on demande avant de quitter.
        vaultWindow.Closing += (_, e) =>
        {
            // Asks only when edits held from an earlier lock would be lost. Closing during a
            // switch never asks.
            if (_switching || _held.Count == 0) return;
            if (!Dialog.Confirm(vaultWindow,
                L.T("Quitter Priritro"),
                _held.LossTitle + "\n\n" + _held.LossMessage,
                L.T("Quitter"),
                destructive: true))
                e.Cancel = true;
        };
        MainWindow = vaultWindow;
        vaultWindow.Show();
        vaultWindow.Activate();
    }

    private void ShowMain(VaultWindow? vaultWindow = null)
    {
        // Called after every unlock, including one done with the remembered key.
        _session!.RememberKey();
        AppTheme.Set(AppTheme.FromSetting(_session.Settings.Appearance));
        SidebarBackground.Set(_session.Settings.SidebarBackground);

        // A new main window and import flow are built after every unlock, since a lock closes the
        // previous window.
        _main = new MainWindow(_session); ImportFlow.Attach(_main, _session);
        _main.Closed += (_, _) => { if (!_switching) { Shutdown(); } };
        MainWindow = _main;
        _main.Show(); _main.Activate();
        if (vaultWindow != null)
        {
            // The main window is shown before the vault window closes, so a window stays open
            // throughout. `_switching` keeps the vault window's Closed handler from calling
            // Shutdown during the swap.
            _switching = true;
            vaultWindow.Close();
            _switching = false;
        }
        // Welcome is shown once the window is on screen: Show() returns with the window still
        // awaiting its first layout, and setting focus on a visual that is neither visible nor
        // loaded throws InvalidOperationException.
        var main = _main;
        // ApplicationIdle runs after the first layout and render, once focus can be set.
        main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            var choice = WelcomeWindow.PresentIfNeeded(main, _session, main.Store);
            switch (choice)
            {
                case WelcomeChoice.NewSession:   main.Edit(null, ""); break;
                case WelcomeChoice.LocalTerminal: main.OpenLocalTerminal(); break;
                default: ImportFlow.RunWelcomeChoice(main, choice); break;
            }
            // Crash recovery comes after the Welcome choice and before held edits are restored.
            if (_crashPending) OfferCrashRecovery(main);
            // Ce qui a été tapé avant le verrouillage revient dans la fenêtre principale.
            if (_held.Count > 0 && _main == main) main.RestoreHeldEdits(_held.Take());
            // Après le choix d'accueil : le premier plan reste l'Priritro principale.
            OpenPendingArchives();
            // L'invitation attend en dernier, l'import d'archive a le premier droit (il existe et
            // peut déjà être en route) : le chemin occupé réveille OpenPendingInvitation.
            OpenPendingInvitation();
            // The vault may have locked while Welcome or the crash prompts were open. In that case
            // updates, launch tasks and news are not started.
            if (_session!.IsUnlocked) UpdateCoordinator.Shared.MainWindowShown(main, _session.Settings.AutoCheckUpdates);
            // Après LE choix : on ne lance rien avant d'avoir dit où atterrir.
            if (_session.IsUnlocked) UI.MainWindow.StartPlusLaunchTasks();
            // Le fil d'annonces d'Priritro : silencieux, mais pas dans le dos du choix d'Accueil.
            if (_session.IsUnlocked) NewsService.Shared.Start(_session.Settings.ReceiveNews);
        }));
    }

    // Le coffre verrouillé (veille, inactivité, échec de reverrouillage) ferme les fenêtres d'un coup.
    // D'abord on récupère ce qui allait se perdre.
    private void OnLocked(VaultSession.LockReason reason)
    {
        // Held edits need no collecting because the process ends right after.
        if (reason == VaultSession.LockReason.Closing) return;   // le process meurt juste après, rien à prendre

        // After a failed lock nothing is collected from the windows. `_held` keeps only what
        // earlier locks held.
        if (reason != VaultSession.LockReason.Failed && _main != null)
            _held.Hold(_main.CollectHeldEdits());

        _switching = true;
        // Set before Close, so the main window can tell a lock from the user closing it.
        if (_main != null) _main.ClosingForLock = true;
        _main?.Close();
        // Cleared so the pending archive and invite loops stop until a new main window loads.
        _main = null;
        _switching = false;
        ShowVaultWindow(reason);
    }

    // Arrêt net : on jette ce qui allait revenir au déverrouillage.
    protected override void OnExit(ExitEventArgs e)
    {
        // Held edits live only in memory and are discarded on exit.
        _held.Clear();
        try { RdpVirtualDrives.Shared.RemoveAll(); }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        _session?.Dispose();
        _instance?.Dispose();          // libère le mutex, pour que le prochain lancement se fasse Premier
        _installerMutex?.Dispose();
        base.OnExit(e);
    }

    private static bool UseRememberedKey()
    {
        // On touche TOUJOURS le coffre : on ne regarde plus de drapeau persisté, qui pouvait
        // contredire l'état réel du coffre.
        return true;
    }
}
