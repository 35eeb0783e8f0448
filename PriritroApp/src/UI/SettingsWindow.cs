/*
 * Builds the synchronisation section of the settings window for a SyncController that is turned
 * on, and handles the actions its buttons start. BuildSyncEnabled reads the controller's status,
 * failure, last report, devices, issues, SSH host-key proposals and categories, and lays them out
 * as groups of rows. Button handlers call back into the controller or open sheets through
 * OpenSyncSheet, and many then call RefreshSyncPage so the page shows the new state. RevealSyncKey
 * sets the _revealError field, and BuildSyncEnabled shows it under the key buttons. The Debug
 * methods let tests open a sheet by name, fill in its key confirmation and read a summary of the
 * sync state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

public partial class SettingsWindow : Window
{
    // ---- Synchronisation -------------------------------------------------------

    private void BuildSyncEnabled(Core.Sync.SyncController sync)
    {
        var enabledGroup = Group(L.T("Synchroniser entre mes ordinateurs"), SyncInfoButton());
        var syncNow = PushButton(L.T("Synchroniser maintenant"), name: "SyncNowButton");
        // The button's enabled state is set only here, from the status at build time. While a pass
        // is running the button is disabled, and it stays that way until the page is built again.
        syncNow.IsEnabled = sync.Status != Core.Sync.SyncStatusKind.Running;
        syncNow.Click += async (_, _) =>
        {
            // The page is rebuilt after the pass finishes, so the status label and any alerts show
            // the result of this pass.
            await sync.PassAsync();
            RefreshSyncPage();
        };
        enabledGroup.Add(Row(StatusLabel(sync), syncNow));
        var storage = Row(L.T("Stockage"), Value(Core.Sync.SyncController.StorageName));
        storage.ToolTip = L.T("Vos fichiers y sont chiffrés par vos appareils : le serveur ne peut pas les lire, et les efface 365 jours après leur dernière écriture.");
        enabledGroup.Add(storage);

        // The failure block appears only when the status is Failed and a failure object is also
        // present. A Failed status with a null Failure shows no block.
        if (sync.Status == Core.Sync.SyncStatusKind.Failed && sync.Failure is { } failure)
        {
            var failureBar = new StackPanel { Name = "SyncFailure" };
            failureBar.Children.Add(Warning(failure.Message));
            if (failure.Action is { } action)
            {
                // The button label depends on the action. OpenManagement leads to the licence web
                // page, and any other action opens the sheet for entering a new key.
                var actionButton = PushButton(
                    action == Core.Relay.RelayAction.OpenManagement
                        ? L.T("Ouvrir Priritro+")
                        : L.T("Saisir la nouvelle clé…"),
                    name: "SyncFailureAction");
                actionButton.HorizontalAlignment = HorizontalAlignment.Left;
                actionButton.Margin = new Thickness(0, 8, 0, 0);
                actionButton.Click += async (_, _) =>
                {
                    if (action == Core.Relay.RelayAction.OpenManagement)
                    {
                        await Core.Launch.Browsers.OpenAsync(Update.WebsiteAsync("licence-windows"));
                    }
                    else
                    {
                        OpenSyncSheet(new Sheets.SyncEnterKeySheet(this, sync));
                    }
                };
                failureBar.Children.Add(actionButton);
            }
            // The time of the last successful sync is shown only when one is recorded. AgoText is
            // given the current UTC time as its reference point.
            if (sync.LastSync is { } at)
            {
                failureBar.Children.Add(new TextBlock
                {
                    Text = L.F("Dernière synchronisation réussie : %@", Core.Sync.SyncController.AgoText(at, DateTimeOffset.UtcNow)),
                    FontSize = Typo.Subheadline,
                    Foreground = AppTheme.Brush("Mac.SheetSecondary"),
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }
            enabledGroup.Add(failureBar);
        }

        // The note appears only when at least one received item awaits approval. A count of 1 uses
        // the singular sentence, and larger counts use the formatted plural.
        if (sync.PendingApprovals.Count > 0)
        {
            var approvalNote = new StackPanel { Name = "SyncApprovalNote" };
            var noteText = Warning(sync.PendingApprovals.Count == 1
                ? L.T("1 élément reçu demande votre accord")
                : L.F("%lld éléments reçus demandent votre accord", sync.PendingApprovals.Count));
            noteText.FontWeight = FontWeights.SemiBold;
            approvalNote.Children.Add(noteText);
            approvalNote.Children.Add(new TextBlock
            {
                Text = L.T("Ils ont été ajoutés sans ce qui agit sur ce PC (commandes, transfert d'agent, ports ouverts au réseau, mot de passe envoyé à un autre serveur)."),
                FontSize = Typo.Callout,
                Foreground = AppTheme.Brush("Mac.SheetSecondary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
            var reviewApprovals = PushButton(L.T("Examiner…"), name: "SyncReviewButton");
            reviewApprovals.HorizontalAlignment = HorizontalAlignment.Left;
            reviewApprovals.Margin = new Thickness(0, 8, 0, 0);
            reviewApprovals.Click += (_, _) =>
                OpenSyncSheet(new Sheets.SyncApprovalSheet(this, sync));
            approvalNote.Children.Add(reviewApprovals);
            enabledGroup.Add(approvalNote);
        }
        // Deletions received from another device are held back, and the count is shown from the
        // last report. The red button lets the user accept them.
        if (sync.LastReport.PendingDeletions > 0)
        {
            var deletionNote = new StackPanel { Name = "SyncDeletionNote" };
            deletionNote.Children.Add(new TextBlock
            {
                Text = L.F("%lld suppressions venant d'un autre appareil attendent votre accord (trop d'éléments supprimés en 24 heures). Rien n'a été supprimé ici.", sync.LastReport.PendingDeletions),
                FontSize = Typo.Callout,
                Foreground = AppTheme.Brush("Mac.SheetLabel"),
                TextWrapping = TextWrapping.Wrap,
            });
            var confirmDeletions = PushButton(L.T("Supprimer ces éléments"), name: "SyncConfirmDeletions");
            confirmDeletions.HorizontalAlignment = HorizontalAlignment.Left;
            confirmDeletions.Margin = new Thickness(0, 8, 0, 0);
            confirmDeletions.SetResourceReference(ForegroundProperty, "Sys.RedBrush");
            confirmDeletions.Click += (_, _) =>
            {
                // The handler reads the window's _sync field at click time rather than the
                // captured parameter, and does nothing if that field is null.
                var controller = _sync;
                if (controller is null) return;
                // Pending deletions are confirmed before the new pass starts, so that pass can
                // carry them out.
                controller.ConfirmPendingDeletions();
                var progress = new CancellationTokenSource();
                // The pass is not awaited here. Its task and the token source that cancels it go
                // to CompleteSyncAsync, and the click handler returns at once.
                _ = CompleteSyncAsync(controller.PassAsync(cancel: progress.Token), progress);
            };
            deletionNote.Children.Add(confirmDeletions);
            enabledGroup.Add(deletionNote);
        }
        if (sync.LastReport.BackupFailed)
        {
            enabledGroup.Add(Warning(L.T("La copie de sauvegarde de vos données n'a pas pu être faite : les suppressions venant d'un autre appareil attendent.")));
        }
        if (sync.LastReport.HostKeyMismatches.Count > 0)
        {
            // All mismatched hosts go into one comma-separated warning. For example, hosts "a" and
            // "b" become "a, b".
            enabledGroup.Add(Warning(L.F("Un autre appareil connaît une autre empreinte pour : %@. Celle de ce PC est gardée : vérifiez l'identité de ce serveur.", string.Join(", ", sync.LastReport.HostKeyMismatches))));
        }
        // Each rejected entry in the last report gets its own warning line.
        foreach (var rejected in sync.LastReport.Rejected)
        {
            enabledGroup.Add(Warning(L.F("Élément ignoré (%@)", rejected)));
        }
        var devicesGroup = Group(L.F("Mes appareils (%lld)", sync.Devices.Count));
        foreach (var device in sync.Devices)
        {
            var row = new DockPanel { Name = "SyncDevice" };
            var icon = new SfSymbol
            {
                Symbol = device.Platform == "windows" ? "desktopcomputer" : "laptopcomputer",
                Width = 18, Height = 18,
                Margin = new Thickness(0, 0, RowPadding, 0),
                Fill = AppTheme.Brush("Mac.SheetSecondary"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            // The current device has no remove button, so a PC cannot remove itself from this
            // list.
            if (!device.IsThisDevice)
            {
                var removeDevice = PushButton(L.T("Retirer…"), name: "SyncRemove");
                removeDevice.ToolTip = L.T("Retire cet appareil de la liste (voir aussi : changer la clé de synchro).");
                removeDevice.VerticalAlignment = VerticalAlignment.Center;
                removeDevice.Click += (_, _) => RemoveSyncDevice(sync, device);
                // The button is docked right and the text block is added last. Because DockPanel's
                // last child fills the remaining space, the name and detail sit between the icon
                // and the button.
                DockPanel.SetDock(removeDevice, Dock.Right);
                row.Children.Add(removeDevice);
            }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = device.Name, Foreground = AppTheme.Brush("Mac.SheetLabel"), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock
            {
                Text = DeviceDetail(device),
                FontSize = Typo.Subheadline,
                Foreground = AppTheme.Brush("Mac.SheetSecondary"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            row.Children.Add(text);
            devicesGroup.Add(row);
        }
        foreach (var issue in sync.Issues)
        {
            devicesGroup.Add(Warning("⚠ " + issue.Message));
        }
        // A single enter-key button is shown however many other-key issues there are.
        if (sync.Issues.Any(i => i.Kind == Core.Sync.SyncIssue.IssueKind.OtherKey))
        {
            var enterKey = PushButton(L.T("Saisir la nouvelle clé…"), name: "SyncIssueEnterKey");
            enterKey.HorizontalAlignment = HorizontalAlignment.Left;
            enterKey.Click += (_, _) => OpenSyncSheet(new Sheets.SyncEnterKeySheet(this, sync));
            devicesGroup.Add(enterKey);
        }
        // A box-emptied issue offers two ways forward: enter a new key, or republish this PC's
        // data.
        if (sync.Issues.Any(i => i.Kind == Core.Sync.SyncIssue.IssueKind.BoxEmptied))
        {
            var boxChoices = new WrapPanel { Orientation = Orientation.Horizontal, Name = "SyncBoxEmptiedChoices" };
            var enterKey = PushButton(L.T("Saisir la nouvelle clé…"), name: "SyncBoxEmptiedEnterKey");
            enterKey.Margin = new Thickness(0, 0, 8, 0);
            enterKey.Click += (_, _) => OpenSyncSheet(new Sheets.SyncEnterKeySheet(this, sync));
            boxChoices.Children.Add(enterKey);
            var republish = PushButton(L.T("Republier ici"), name: "SyncRepublishHere");
            republish.Click += async (_, _) =>
            {
                var controller = _sync;
                if (controller is null) return;
                // After RepublishHere returns, the page is rebuilt so the issue list reflects the
                // new state.
                controller.RepublishHere();
                RefreshSyncPage();
            };
            boxChoices.Children.Add(republish);
            devicesGroup.Add(boxChoices);
        }
        // The proposals are refreshed before their count is read, so the group reflects the latest
        // state.
        sync.RefreshSshHostKeyProposals();
        if (sync.SshHostKeyProposals.Count > 0)
        {
            var proposalsGroup = Group(L.F("Serveurs SSH proposés par vos autres appareils (%lld)", sync.SshHostKeyProposals.Count), SshProposalInfoButton());
            // Each proposal gets its own Accept and Ignore buttons. Both lambdas capture this
            // loop's entry, so each click acts on its own row.
            foreach (var entry in sync.SshHostKeyProposals)
            {
                var row = new DockPanel { Name = "SyncSshProposal" };
                var accept = PushButton(L.T("Accepter"), name: "SyncSshProposalAccept");
                accept.VerticalAlignment = VerticalAlignment.Center;
                accept.Click += (_, _) =>
                {
                    var controller = _sync;
                    if (controller is null) return;
                    // The page is rebuilt once the controller has handled the proposal.
                    controller.AcceptSshHostKey(entry);
                    RefreshSyncPage();
                };
                // Accept is docked right first, so it is the rightmost button, and Ignore sits to
                // its left. The labels are added last and fill the rest of the row.
                DockPanel.SetDock(accept, Dock.Right);
                var ignore = PushButton(L.T("Ignorer"), name: "SyncSshProposalIgnore");
                ignore.VerticalAlignment = VerticalAlignment.Center;
                ignore.Margin = new Thickness(8, 0, 8, 0);
                ignore.Click += (_, _) =>
                {
                    var controller = _sync;
                    if (controller is null) return;
                    // Ignore calls DismissSshHostKey, and the page is rebuilt afterwards, in the
                    // same way as Accept.
                    controller.DismissSshHostKey(entry);
                    RefreshSyncPage();
                };
                DockPanel.SetDock(ignore, Dock.Right);
                row.Children.Add(accept);
                row.Children.Add(ignore);
                var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                labels.Children.Add(new TextBlock { Text = entry.Host, Foreground = AppTheme.Brush("Mac.SheetLabel"), TextTrimming = TextTrimming.CharacterEllipsis });
                // The text is the key type followed by the fingerprint. If Fingerprint returns
                // null, "?" is shown instead, giving for example "ssh-ed25519 · ?".
                var fingerprint = SshKeysWindow.Selectable(entry.KeyType + " · " + (Core.Sync.SyncKnownHosts.Fingerprint(entry) ?? "?"),
                    Typo.MonoSmall, mono: true);
                fingerprint.SetResourceReference(ForegroundProperty, "Mac.SheetSecondary");
                fingerprint.Name = "SyncSshProposalFingerprint";
                labels.Children.Add(fingerprint);
                row.Children.Add(labels);
                proposalsGroup.Add(row);
            }
        }
        var categories = Group(L.T("Ce qui est synchronisé"));
        // Each toggle passes a copy of the current categories made with `with`, in which only its
        // own flag is changed, so SetCategories always receives the full set.
        categories.Add(SyncToggle(L.T("Sessions et dossiers"), sync.Categories.Sessions, v => sync.SetCategories(sync.Categories with { Sessions = v }), "SyncSessionsSwitch"));
        categories.Add(SyncToggle(L.T("Identifiants du gestionnaire"), sync.Categories.Credentials, v => sync.SetCategories(sync.Categories with { Credentials = v }), "SyncCredentialsSwitch"));
        var passwordsSwitch = SyncToggle(L.T("Mots de passe de ces identifiants"), sync.Categories.Passwords, v => sync.SetCategories(sync.Categories with { Passwords = v }), "SyncPasswordsSwitch");
        // The passwords switch is enabled only when credentials are synced, judged as the page is
        // built. It is indented to show that it depends on that switch.
        passwordsSwitch.IsEnabled = sync.Categories.Credentials;
        passwordsSwitch.Margin = new Thickness(18, 0, 0, 0);
        categories.Add(passwordsSwitch);
        categories.Add(SyncToggle(L.T("Macros"), sync.Categories.Macros, v => sync.SetCategories(sync.Categories with { Macros = v }), "SyncMacrosSwitch"));
        categories.Add(SyncToggle(L.T("Tunnels SSH"), sync.Categories.Tunnels, v => sync.SetCategories(sync.Categories with { Tunnels = v }), "SyncTunnelsSwitch"));
        categories.Add(SyncToggle(L.T("Empreintes des serveurs connus"), sync.Categories.HostKeys, v => sync.SetCategories(sync.Categories with { HostKeys = v }), "SyncHostKeysSwitch"));
        categories.Add(SyncToggle(L.T("Réglages et thèmes"), sync.Categories.Settings, v => sync.SetCategories(sync.Categories with { Settings = v }), "SyncSettingsSwitch"));
        // Private SSH keys are listed as a fixed line and have no switch.
        categories.Add(Row(L.T("Clés SSH privées"), Value(L.T("jamais synchronisées"))));
        var keyGroup = Group(L.T("Clé de synchronisation"));
        var keyButtons = new WrapPanel { Orientation = Orientation.Horizontal };
        // The local helper adds each key button to one WrapPanel, so the buttons wrap onto a new
        // line when the window is narrow.
        void TrackKeyButton(Button button) => keyButtons.Children.Add(button);
        var changeKey = PushButton(L.T("Changer la clé de synchro…"), name: "SyncChangeKeyButton");
        changeKey.Click += (_, _) => OpenSyncSheet(new Sheets.SyncChangeKeySheet(this, sync));
        TrackKeyButton(changeKey);
        var enterNewKey = PushButton(L.T("Saisir une nouvelle clé…"), name: "SyncEnterKeyButton");
        enterNewKey.Click += (_, _) => OpenSyncSheet(new Sheets.SyncEnterKeySheet(this, sync));
        TrackKeyButton(enterNewKey);
        var revealKey = PushButton(L.T("Afficher la clé…"), name: "SyncRevealKeyButton");
        revealKey.ToolTip = L.T("Redemande le mot de passe maître du coffre, puis réaffiche la clé de synchronisation.");
        revealKey.Click += (_, _) => RevealSyncKey(sync);
        TrackKeyButton(revealKey);
        keyGroup.Add(keyButtons);
        var stopInThisMachine = PushButton(L.T("Arrêter la synchronisation sur ce PC…"), name: "SyncStopButton");
        stopInThisMachine.HorizontalAlignment = HorizontalAlignment.Left;
        stopInThisMachine.SetResourceReference(ForegroundProperty, "Sys.RedBrush");
        stopInThisMachine.Click += (_, _) => StopSync(sync);
        keyGroup.Add(stopInThisMachine);
        // When the last reveal attempt left an error, the error is shown in red under the key
        // group.
        if (_revealError is { } revealError)
        {
            var errorText = new TextBlock
            {
                Text = revealError,
                Foreground = AppTheme.Brush("Sys.Red"),
                FontSize = Typo.Callout,
                TextWrapping = TextWrapping.Wrap,
                Name = "SyncRevealError",
            };
            keyGroup.Add(errorText);
        }

    }

    /// <summary>
    /// Any platform other than "windows" is labelled macOS. The current device reads "cet
    /// ordinateur", and other devices show how long ago they were last written, measured against
    /// the current UTC time.
    /// </summary>
    private static string DeviceDetail(Core.Sync.SyncDeviceSummary device)
    {
        var platform = device.Platform == "windows" ? "Windows" : "macOS";
        if (device.IsThisDevice)
        {
            return L.F("%@ · cet ordinateur", platform);
        }
        return L.F("%@ · vu %@", platform, Core.Sync.SyncController.AgoText(device.Written, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Case à cocher d'une préférence de synchronisation.
    /// </summary>
    private DockPanel SyncToggle(string label, bool value, Action<bool> set, string name)
    {
        // The CheckBox uses the "Switch" style, and its accessible name is set to the row label so
        // screen readers announce it.
        var box = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = value, Name = name };
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        // Only a user click calls the setter, not a change made from code. A null (indeterminate)
        // IsChecked counts as false.
        box.Click += (_, _) => set(box.IsChecked == true);
        return Row(label, box);
    }

    /// <summary>
    /// The vault password is asked for through CredentialAccess before the key is returned.
    /// </summary>
    private async void RevealSyncKey(Core.Sync.SyncController sync)
    {
        // The error is cleared before the attempt, so only the outcome of this attempt is shown
        // when the page is next built.
        _revealError = null;
        var reveal = await sync.RevealKeyAsync(
            () => Sheets.CredentialAccess.AuthorizeAsync(this, L.T("afficher la clé de synchronisation")));
        switch (reveal.Result)
        {
            // When access is denied, nothing is shown and the page is not rebuilt.
            case Core.Sync.SyncKeyReveal.Outcome.Denied:
                break;
            case Core.Sync.SyncKeyReveal.Outcome.Missing:
                _revealError = L.T("La clé de synchronisation n'est plus dans le coffre de ce PC.");
                RefreshSyncPage();
                break;
            case Core.Sync.SyncKeyReveal.Outcome.Key:
                // The page is rebuilt before the sheet opens, so an error left from an earlier
                // attempt is no longer shown.
                RefreshSyncPage();
                OpenSyncSheet(new SyncRevealKeySheet(this, reveal.Key!));
                break;
        }
    }

    /// <summary>
    /// The controller is turned off only after the user confirms the destructive alert. Cancelling
    /// leaves sync running.
    /// </summary>
    private async void StopSync(Core.Sync.SyncController sync)
    {
        var stop = await SheetAlert.ConfirmAsync(this,
            L.T("Arrêter la synchronisation sur ce PC ?"),
            L.T("Ce PC n'enverra et ne recevra plus rien. Vos sessions restent ici. Les fichiers déjà envoyés au relais y restent jusqu'à leur effacement automatique (365 jours au plus)."),
            L.T("Arrêter la synchronisation"), destructive: true);
        if (stop)
        {
            sync.Disable();
        }
    }

    private async void RemoveSyncDevice(Core.Sync.SyncController sync, Core.Sync.SyncDeviceSummary device)
    {
        // The three choices are remove (0), change key (1) and cancel (2). Any result other than 0
        // or 1 does nothing.
        var choice = await new AlertSheet(this,
            L.F("Retirer « %@ » ?", device.Name),
            L.T("Son fichier est supprimé de la synchronisation. Mais s'il possède déjà la clé, il peut encore lire les données déjà synchronisées, et en recevoir de nouvelles tant que la clé ne change pas. Pour l'exclure vraiment, changez la clé de synchro."),
            [L.T("Retirer cet appareil"), L.T("Changer la clé de synchro…"), L.T("Annuler")],
            2).AskAsync();
        switch (choice)
        {
            case 1: OpenSyncSheet(new SyncChangeKeySheet(this, sync)); break;
            case 0:
                try
                {
                    await sync.RemoveDeviceAsync(device.Id);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not Core.Vault.VaultChangedOnDiskException)
                {
                    await AlertSheet.ShowMessageAsync(this, L.T("Impossible de retirer cet appareil"), Core.Sync.SyncController.FailureFor(exception).Message);
                }
                break;
        }
    }

    /// <summary>Chemin de test : ouvre une feuille de synchronisation par son nom.</summary>
    public SheetContent? DebugOpenSyncSheet(string name)
    {
        var sync = _sync;
        if (sync is null) return null;
        // Only the five names listed are recognised, and any other name throws ArgumentException.
        // The method returns null when sync is absent.
        SheetContent sheet = name switch
        {
            "create" => new SyncSetupSheet(this, sync, create: true),
            "join" => new SyncSetupSheet(this, sync, create: false),
            "change" => new SyncChangeKeySheet(this, sync),
            "enter" => new SyncEnterKeySheet(this, sync),
            "review" => new SyncApprovalSheet(this, sync),
            _ => throw new ArgumentException($"feuille inconnue : {name}"),
        };
        // The sheet is recorded for DebugConfirmSyncGroup, and the open flag is reset when the
        // sheet closes.
        _lastSyncSheet = sheet;
        _syncSheetOpen = true;
        sheet.Closed += (_, _) => _syncSheetOpen = false;
        // ShowAsync is not awaited, so the sheet is returned while it is still open.
        sheet.ShowAsync();
        return sheet;
    }

    /// <summary>Chemin de test : colle la clé affichée dans sa zone de saisie et renvoie sa longueur.</summary>
    public string DebugConfirmSyncGroup()
    {
        // Only setup and change-key sheets have a key step. Any other last sheet, or a null
        // KeyStep, throws.
        var group = (_lastSyncSheet switch
        {
            SyncSetupSheet setup => setup.KeyStep,
            SyncChangeKeySheet change => change.KeyStep,
            _ => null,
        }) ?? throw new InvalidOperationException("aucune clé affichée");
        // The expected group is typed in lowercase. For example, "AB12" is typed as "ab12" and the
        // method returns "4".
        group.Typed.Text = group.ExpectedGroup.ToLowerInvariant();
        return group.ExpectedGroup.Length.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Chemin de test : état de la synchro (ce qui s'affiche dans la page).</summary>
    public string DebugSyncState()
    {
        var sync = _sync;
        // When no controller exists the method returns a fixed text. Otherwise it returns one line
        // of key=value pairs, with "-" when there is no failure code.
        return sync is null ? "synchro absente" : $"activée={sync.Enabled} état={sync.Status} licence={sync.IsLicensed} appareils={sync.Devices.Count} " +
            $"avis={sync.Issues.Count} accords={sync.PendingApprovals.Count} erreur={sync.Failure?.DebugCode ?? "-"}";
    }

    private DockPanel X11ServerStatusRow()
    {
        string status;
        // A running X11 server shows its display. Otherwise the row says whether the bundled
        // server can start on demand or is absent from this installation.
        if (Core.Launch.X11Support.Current is { } current)
        {
            status = L.F("en cours (%@)", current.Display);
        }
        else
        {
            status = Core.Launch.X11Support.IsAvailable()
                ? L.T("intégré, lancé à la demande")
                : L.T("absent de cette installation");
        }
        var value = Value(status);
        value.Name = "X11ServerStatus";
        return Row(L.T("Serveur X11"), value);
    }

    /// <summary>
    /// The section currently shown in the window, which starts at General. Only this class can set
    /// it.
    /// </summary>
    public Section Current { get; private set; } = Section.General;
}
