/*
 * Walks the user through three screens, each built on a fresh panel: an intro with a create
 * button, a confirmation step for the new key, and a done screen. The intro asks the controller
 * for a new key with MakeNewKeyAsync and passes it to ShowKey. The confirmation step hands that
 * same key to ChangeKeyAsync. The count it returns goes to ShowDone. Failures are shown inline and
 * the screen stays open, so the user can try again.
 */
namespace Priritro.App.UI.Sheets;

using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Sync;
using Priritro.Core.Vault;

/// <summary>
/// Change the sync key from this device: a fresh key is created and shown once so
/// it can be recorded, then the data is rewritten with it into a new relay mailbox.
/// </summary>
public sealed class SyncChangeKeySheet : SheetContent
{
    private readonly SyncController _sync;
    /// <summary>
    /// Null until ShowKey has built the confirmation step; it then returns that panel.
    /// </summary>
    internal SyncKeyConfirmPanel? KeyStep => _step;
    private SyncKeyConfirmPanel? _step;

    public SyncChangeKeySheet(Window owner, SyncController sync)
    {
        Owner = owner;
        _sync = sync;
        // Only the width is fixed at 540; the height is NaN, as in the other sync sheets.
        SheetSize = new Size(540, double.NaN);
        Title = L.T("Changer la clé de synchro");
        ShowIntro(null);
    }

    /// <summary>
    /// Replaces the whole sheet content with a new padded panel, discarding the previous screen's
    /// controls, so each caller must set its own default and cancel buttons again.
    /// </summary>
    private StackPanel Frame()
    {
        var panel = new StackPanel { Margin = new Thickness(22) };
        Content = panel;
        return panel;
    }

    private void ShowIntro(string? error)
    {
        var panel = Frame();
        panel.Children.Add(SyncSheetParts.Title(L.T("Changer la clé de synchro")));
        panel.Children.Add(SyncSheetParts.Note(
            L.T("Une nouvelle clé est créée et vos données sont réécrites avec elle, dans une " +
                       "nouvelle boîte du relais (l'ancienne est vidée). Un appareil qui a l'ancienne " +
                       "clé ne pourra plus lire ce qui sera synchronisé ensuite. Il garde ce qu'il " +
                       "a déjà reçu : seule la nouvelle clé protège la suite."), 6));
        // The error block is built from the message passed in; null is passed on first display,
        // and a message comes back through ShowError after a failed attempt.
        var fail = SyncSheetParts.Error(error);
        fail.Name = "SyncChangeError";
        panel.Children.Add(fail);

        var cancel = SheetParts.Button(L.T("Annuler"), null, "SyncChangeCancel");
        cancel.Click += (_, _) => Close(false);
        var create = SheetParts.Button(L.T("Créer une nouvelle clé"), null, "SyncChangeCreate", primary: true);
        create.MinWidth = 140;
        create.Click += async (_, _) =>
        {
            // Disabled while the request runs so a second click cannot create a second key. It is
            // enabled again only on failure, because success replaces the screen.
            create.IsEnabled = false;
            try
            {
                var key = await _sync.MakeNewKeyAsync();
                ShowKey(key);
            }
            catch (Exception ex) when (ex is SyncSetupException or RelayException or HttpRequestException)
            {
                SyncSheetParts.ShowError(fail, SyncSheetParts.Message(ex));
                create.IsEnabled = true;
            }
        };
        panel.Children.Add(SyncSheetParts.ButtonRow(cancel, create));
        DefaultButton = create;
        CancelButton = cancel;
    }

    private void ShowKey(SyncKeyMaterial key)
    {
        var panel = Frame();
        var step = new SyncKeyConfirmPanel(
            Owner, key,
            L.T("Nouvelle clé de synchronisation"),
            L.T("Notez-la maintenant : elle ne sera plus jamais affichée. Les autres appareils " +
                       "devront la saisir pour continuer à se synchroniser."),
            L.T("Changer la clé"));
        step.CancelRequested += () => Close(false);
        // The handler keeps using the key captured when this screen was built, so a retry after an
        // error sends that same key again rather than a new one.
        step.FinishRequested += async () =>
        {
            step.Error = null;
            step.Busy = true;
            try { var retired = await _sync.ChangeKeyAsync(key); ShowDone(retired); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not VaultChangedOnDiskException)
            { step.Busy = false; step.Error = SyncSheetParts.Message(ex); }
        };
        panel.Children.Add(step);
        DefaultButton = step.FinishButton;
        CancelButton = step.CancelButton;
        InitialFocus = step.Typed;
        // Kept so KeyStep can expose the panel.
        _step = step;
    }

    private void ShowDone(int retired)
    {
        var panel = Frame();
        panel.Children.Add(SyncSheetParts.Title(L.T("La clé a été changée")));
        panel.Children.Add(SyncSheetParts.Note(
            L.T("Sur chacun de vos autres appareils : Réglages › Synchronisation › " +
                       "« Saisir une nouvelle clé »."), 8, SheetParts.Label));
        // The note on retired files appears only for a positive count; zero adds nothing.
        if (retired > 0)
            panel.Children.Add(SyncSheetParts.Note(
                L.F("%lld ancien(s) fichier(s) de vos autres appareils ont été retirés ; " +
                    "ils se réécrivent avec la nouvelle clé.", retired), 8));
        var ok = SheetParts.Button(L.T("OK"), null, "SyncChangeOk", primary: true);
        ok.Click += (_, _) => Close(true);
        panel.Children.Add(SyncSheetParts.ButtonRow(ok));
        DefaultButton = ok;
        // OK is both default and cancel button and closes with true, so Enter or Escape both
        // report success once the key has been changed.
        CancelButton = ok;
        InitialFocus = ok;
    }
}
