/*
 * Drives application updates through one shared instance. Each newly shown main window is
 * registered through MainWindowShown. The first call cleans leftovers and starts a delayed launch
 * check, and later calls show any required release again. An available release is proposed in an
 * alert at most once until a manual check resets that, while a required release opens a modal
 * RequiredUpdateWindow. Installing downloads and verifies the installer, reports each step through
 * one UpdateProgress object that the update windows read, then closes the main window, requests
 * shutdown and launches the installer. The Closing and Closed handlers keep _main and the
 * update-window fields matched to the window that is actually open.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Plus;
using Priritro.Core.Settings;
using Priritro.Core.Updates;

namespace Priritro.App.UI;

/// <summary>
/// All update logic, owned by the app and not due to paint: the checks (launch
/// and manual), their presentation, the download and ultimately the switch to
/// the installer. The <see cref="MainWindow"/> keeps only the buttons and the
/// appearance; it hands over the main window whenever a new one opens, so that
/// every alert is owned by a still open window.
/// </summary>
public sealed class UpdateCoordinator
{
    /// <summary>
    /// Kept in one static instance, so flags such as _launchChecked and _proposed outlive a main
    /// window being replaced.
    /// </summary>
    public static UpdateCoordinator Shared { get; } = new();

    private UpdateChecker? _checker;
    /// <summary>
    /// Set by the first MainWindowShown call, so leftover cleanup and the launch check run once per
    /// process.
    /// </summary>
    private bool _launchChecked;
    /// <summary>
    /// Blocks repeated proposals of an available release; only CheckManuallyAsync clears it.
    /// </summary>
    private bool _proposed;
    /// <summary>
    /// Stops a second InstallAsync from starting while one runs; the finally block resets it.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Non-null while a required-update dialog exists; PresentRequired and InstallAsync check it so
    /// two update windows are never stacked.
    /// </summary>
    private RequiredUpdateWindow? _requiredWindow;
    private UpdateProgressWindow? _progressWindow;
    /// <summary>
    /// The current main window, used as owner for every alert; OnMainClosed clears it, and the
    /// launch check compares against it to drop stale results.
    /// </summary>
    private MainWindow? _main;
    /// <summary>
    /// A single progress object shared with whichever update window is open.
    /// </summary>
    private readonly UpdateProgress _progress = new();

    /// <summary>
    /// Built on first access with the running version.
    /// </summary>
    public UpdateChecker Checker => _checker ??= new(AppInfo.Version);
    public UpdateProgress Progress => _progress;

    /// <summary>Whether a Plus license is present: members see releases
    /// before their publication.</summary>
    private static bool IsPlus => PlusLicense.IsPlus;

    /// <summary>The license key sent along with the checks and the download;
    /// null without a license.</summary>
    private static string? LicenseToken
        => LicenseManager.Shared.License?.Key;

    public void MainWindowShown(MainWindow main, bool propose)
    {
        _main = main;
        main.Closing += OnMainClosing;
        main.Closed += OnMainClosed;

        if (!_launchChecked)
        {
            _launchChecked = true;
            UpdateInstaller.CleanLeftovers();
            // Not awaited, so showing the window is not held up by the network check.
            _ = LaunchCheckAsync(main, propose);
            return;
        }
        // For later windows: a required release found earlier is shown again, deferred through the
        // dispatcher until the window has finished its current work.
        if (Checker.Required is { } required)
            main.Dispatcher.BeginInvoke(() => PresentRequired(required));
    }

    /// <summary>The check at launch: silent when there is nothing to report.
    /// After a short delay it presents a required release or, when asked,
    /// proposes the available one.</summary>
    private async Task LaunchCheckAsync(MainWindow main, bool propose)
    {
        // Without configuration the launch check does nothing, not even the delay.
        if (!Checker.IsConfigured)
            return;

        UpdateOutcome? outcome = null;
        try
        {
            outcome = await Checker.CheckAsync(IsPlus, LicenseToken);
        }
        catch (UpdateException e)
        {
            // A failed launch check is only logged and outcome stays null, so nothing is proposed,
            // though Checker.Required is still consulted below.
            Log("recherche au lancement : " + e.Message);
        }

        await Task.Delay(1500);
        // If the main window was replaced or closed during the delay, the result is dropped rather
        // than shown over a stale owner.
        if (_main != main || !main.IsLoaded)
            return;
        // A required release takes precedence over an ordinary proposal.
        if (Checker.Required is { } required)
            PresentRequired(required);
        else if (propose && outcome is UpdateOutcome.Available found)
            await ProposeAsync(main, found.Release, found.Early);
    }

    // MARK: Manual check

    /// <summary>The manual check: always says something, even absent a network.</summary>
    public async Task CheckManuallyAsync(MainWindow main)
    {
        // Clearing the flag lets a manual check propose a release even if the launch check already
        // did.
        _proposed = false;
        UpdateOutcome? outcome = null;
        string? failure = null;
        try
        {
            outcome = await Checker.CheckAsync(IsPlus, LicenseToken);
        }
        catch (UpdateException e)
        {
            failure = e.Message;
        }

        // As at launch, a required release overrides whatever outcome the check returned.
        if (Checker.Required is { } required)
        {
            PresentRequired(required);
            return;
        }
        switch (outcome)
        {
            case UpdateOutcome.Available found:
                await ProposeAsync(main, found.Release, found.Early);
                break;
            case UpdateOutcome.ComingSoon soon:
                await AlertSheet.ShowMessageAsync(main,
                    L.F("Priritro %@ arrive bientôt", soon.Release.Version),
                    L.F("Elle sera disponible pour tout le monde le %@. Avec Priritro+, elle l'est déjà.",
                        LongDate(soon.On)));
                break;
            case UpdateOutcome.UpToDate:
                await AlertSheet.ShowMessageAsync(main,
                    L.T("Priritro est à jour"),
                    L.F("Vous utilisez la version %@.", AppInfo.VersionLabel));
                break;
            // Covers a thrown check, where outcome is null, and any outcome not matched above; the
            // body is the exception message or empty.
            default:
                await AlertSheet.ShowMessageAsync(main,
                    L.T("Recherche impossible"), failure ?? "");
                break;
        }
    }

    private async Task ProposeAsync(MainWindow main, UpdateRelease release, bool early)
    {
        if (_proposed)
            return;
        _proposed = true;

        var body = L.F("Vous utilisez la version %@.", AppInfo.VersionLabel);
        // Early releases add the date they open to everyone, computed as a non-Plus user would get
        // it.
        if (early)
            body += L.F("\nEn avance grâce à Priritro+ : elle sera publique le %@.",
                LongDate(UpdateRules.OpeningDate(release, isPlus: false)));
        // Non-empty notes are appended after a blank line, clipped by Clip.
        if (release.Notes is { Length: > 0 } notes)
            body += "\n\n" + Clip(notes);

        // Button 0 installs when the release is installable and otherwise opens its page; index 1
        // is the cancel button.
        var buttons = release.IsInstallable
            ? new[] { L.T("Mettre à jour"), L.T("Plus tard") }
            : new[] { L.T("Voir la page"), L.T("Plus tard") };
        var alert = new AlertSheet(main,
            L.F("Priritro %@ est disponible", release.Version), body, buttons,
            cancelIndex: 1);
        if (await alert.AskAsync() != 0)
            return;

        if (release.IsInstallable)
            await InstallAsync(release, showWindow: true);
        else
            OpenPage(release.Url);
    }

    // MARK: The obligatory release, the download, the installation

    public void PresentRequired(RequiredUpdate required)
    {
        // One update window at a time: nothing opens while a required dialog or a progress window
        // exists.
        if (_requiredWindow != null || _progressWindow != null)
            return;
        // Needs a loaded main window as owner; otherwise nothing is shown now and a later
        // MainWindowShown shows it.
        if (_main is not { IsLoaded: true } main)
            return;
        // Clears a Failed state left from an earlier attempt, so the dialog opens with no status
        // area.
        _progress.Set(UpdateProgress.Step.Idle);

        // showWindow is false because this dialog displays the progress itself.
        var window = new RequiredUpdateWindow(main, required, _progress,
            install: () => _ = InstallAsync(required.Release, showWindow: false),
            openPage: () => OpenPage(required.Release.Url),
            quit: Quit);
        _requiredWindow = window;
        window.Closed += (_, _) =>
        {
            // Cleared only if the field still refers to this window, so a newer dialog is not
            // forgotten.
            if (_requiredWindow == window)
                _requiredWindow = null;
        };
        main.Dispatcher.BeginInvoke(() =>
        {
            // ShowDialog is skipped if the field was cleared or replaced before the dispatcher
            // reached this, for example by OnMainClosed.
            if (_requiredWindow == window)
                window.ShowDialog();
        });
    }

    /// <summary>The download+verification of the official installer, then the
    /// switch: close the app and launch the verified installer.</summary>
    public async Task InstallAsync(UpdateRelease release, bool showWindow)
    {
        if (_installing)
            return;
        _installing = true;
        VerifiedInstaller? verified = null;
        try
        {
            // Starts at fraction 0 before any window opens, so the bar appears empty rather than
            // indeterminate.
            _progress.Set(UpdateProgress.Step.Downloading, 0);
            // A separate progress window only when asked and when no required dialog is already
            // showing the progress.
            if (showWindow && _requiredWindow == null)
            {
                _progressWindow = new UpdateProgressWindow(_main, _progress);
                _progressWindow.Show();
            }

            // Called before the download starts; anything it throws goes to the catch below.
            UpdateInstaller.CheckReplaceable(Environment.ProcessPath, UpdateInstaller.InstallDirectory);
            var installer = new UpdateInstaller(AppInfo.Version);
            // Captured here so the verifying callback can post its phase change to the UI thread.
            var dispatcher = Application.Current.Dispatcher;
            verified = await installer.DownloadAndVerifyAsync(release,
                new Progress<double?>((fraction) =>
                {
                    // Progress<T> posts reports to the context it captured; this check ignores
                    // fraction reports arriving after verification began, so they cannot move the
                    // phase back to Downloading.
                    if (_progress.Phase == UpdateProgress.Step.Downloading)
                        _progress.Set(UpdateProgress.Step.Downloading, fraction);
                }),
                verifying: () => dispatcher.BeginInvoke(
                    () => _progress.Set(UpdateProgress.Step.Verifying)),
                LicenseToken);

            _progress.Set(UpdateProgress.Step.Installing);
            Log("installateur vérifié : " + release.Version);
            await Task.Delay(400);
            // If the main window refuses to close, the verified file is released, progress returns
            // to Idle and the app keeps running.
            if (!CloseAppForInstaller())
            {
                verified.Dispose();
                verified = null;
                _progress.Set(UpdateProgress.Step.Idle);
                CloseProgressWindow();
                return;
            }
            verified.Launch();
            // Nulled after Launch so the catch block never disposes an installer already handed
            // off.
            verified = null;
            Log("installateur lancé, l'app se ferme");
        }
        catch (Exception error)
        {
            // Releases the downloaded installer if the failure came after verification.
            verified?.Dispose();
            var message = error is UpdateInstallException ? error.Message
                : L.F("Le téléchargement a échoué (%@).", L.T("fichier introuvable"));
            Log($"échec : {message} ({error.GetType().Name})");
            // The Failed state lets an open required dialog show the message in place; only
            // without one is an alert raised below.
            _progress.Set(UpdateProgress.Step.Failed, failure: message);
            CloseProgressWindow();
            if (_requiredWindow == null && _main is { IsLoaded: true } failureMain)
            {
                var retry = new AlertSheet(failureMain,
                    L.T("La mise à jour n'a pas pu être installée"),
                    L.F("%@\n\nVotre version actuelle n'a pas été modifiée.", message),
                    [L.T("Voir la page de téléchargement"), L.T("Fermer")], cancelIndex: 1);
                if (await retry.AskAsync() == 0)
                    OpenPage(release.Url);
            }
        }
        finally
        {
            _installing = false;
        }
    }

    private bool CloseAppForInstaller()
    {
        // Shutdown is requested only once the main window has actually closed; with no loaded main
        // window TryCloseMain reports success.
        if (!TryCloseMain())
            return false;
        Application.Current.Shutdown();
        return true;
    }

    private void Quit()
    {
        if (TryCloseMain())
            Application.Current.Shutdown();
    }

    /// <summary>
    /// Grants close rights to the update windows first so they do not block the shutdown, then
    /// closes the main window and learns synchronously, through a temporary Closed handler, whether
    /// it really closed. If the close was refused, the rights are taken back; with no loaded main
    /// window it returns true without closing anything.
    /// </summary>
    private bool TryCloseMain()
    {
        bool closed = false;
        UpdateWindowBase?[] windows = [_requiredWindow, _progressWindow];
        foreach (var window in windows)
            if (window != null)
                window.AllowClose = true;
        if (_main is not { IsLoaded: true } main)
            return true;

        EventHandler onClosed = (_, _) => closed = true;
        main.Closed += onClosed;
        main.Close();
        main.Closed -= onClosed;
        if (!closed)
        {
            foreach (var window in windows)
                if (window != null)
                    window.AllowClose = false;
        }
        return closed;
    }

    private void CloseProgressWindow()
    {
        if (_progressWindow is not { } window)
            return;
        // The field is cleared before Close so no other path reuses a closing window.
        _progressWindow = null;
        window.AllowClose = true;
        window.Close();
    }

    /// <summary>While the app closes, its windows lose the right not to close.</summary>
    private void OnMainClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A close already cancelled by an earlier Closing handler leaves the update windows
        // locked.
        if (e.Cancel)
            return;
        if (_requiredWindow is { } required)
            required.AllowClose = true;
        if (_progressWindow is { } progress)
            progress.AllowClose = true;
    }

    private void OnMainClosed(object? sender, EventArgs e)
    {
        // Unsubscribes from whichever window closed, even a replaced one, so handlers do not pile
        // up across windows.
        if (sender is MainWindow closedMain)
        {
            closedMain.Closing -= OnMainClosing;
            closedMain.Closed -= OnMainClosed;
        }
        // Only the current main window's close ends the required dialog and clears the owner
        // reference.
        if (!ReferenceEquals(sender, _main))
            return;
        _requiredWindow?.Close();
        _requiredWindow = null;
        _main = null;
    }

    // MARK: Tools

    private static void OpenPage(Uri url)
    {
        // Addresses rejected by UpdateConfig are ignored silently.
        if (!UpdateConfig.IsAllowed(url))
            return;
        try
        {
            // Shell execution hands the address to the default handler; the returned Process, if
            // any, is disposed at once.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // no browser to handle the address: nothing to open.
        }
    }

    internal static string LongDate(DateTimeOffset date)
    {
        // Converted to local time before formatting, so the day matches the user's clock; English
        // puts the month first and French puts the day first.
        if (!L.IsFrench)
            return date.ToLocalTime().ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-US"));
        return date.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR"));
    }

    /// <summary>
    /// Notes longer than 2000 characters keep their first 2000 plus an ellipsis; shorter ones are
    /// returned unchanged.
    /// </summary>
    internal static string Clip(string notes)
        => notes.Length <= 2000 ? notes : notes[..2000] + "…";

    private static void Log(string text)
    {
    }
}
