/*
 * Sets up sync in one of two modes, chosen by the create flag. In create mode a "preparing" screen
 * is shown first. When the sheet is loaded, PrepareAsync fetches a key from the relay, shows it
 * for confirmation, and activates sync with it. In join mode the user types a key that JoinAsync
 * looks up. The _busy flag is shared by both paths: it blocks a second load-time request, and it
 * keeps the join button disabled while a lookup runs.
 */
namespace Priritro.App.UI.Sheets;

using System.Security.Cryptography;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Sync;

/// <summary>
/// Set up the sync between devices.
/// "Create a sync" generates a key from the relay and shows it once so it can be
/// recorded before the sync is activated. "Join" asks for an existing key.
/// </summary>
public sealed class SyncSetupSheet : SheetContent
{
    private readonly SyncController _sync;
    private readonly bool _create;
    /// <summary>
    /// Holds the key once PrepareAsync succeeds; together with _busy, it stops a later Loaded event
    /// from requesting another key.
    /// </summary>
    private SyncKeyMaterial? _newKey;
    private bool _busy;
    /// <summary>
    /// These are null until their screen is built: KeyStep exists only in create mode after a key
    /// arrives, and JoinField and JoinButton only in join mode.
    /// </summary>
    internal SyncKeyConfirmPanel KeyStep { get; private set; } = null!;
    internal TextBox JoinField { get; private set; } = null!;
    internal Button JoinButton { get; private set; } = null!;

    public SyncSetupSheet(Window owner, SyncController sync, bool create)
    {
        Owner = owner;
        _sync = sync;
        _create = create;
        SheetSize = new Size(540, double.NaN);
        Title = create ? L.T("Activer la synchronisation") : L.T("Rejoindre la synchronisation");
        // Loaded can fire more than once in WPF, for example when the sheet is added to the visual
        // tree again; the guard skips PrepareAsync if a key already exists or a request is in
        // flight.
        if (create) Loaded += async (_, _) => { if (_newKey == null && !_busy) await PrepareAsync(); };
        else ShowJoin();
        // Create mode waits for PrepareAsync to produce the key.
        if (create) ShowPreparing(true, null);
    }

    private StackPanel Frame()
    {
        var panel = new StackPanel { Margin = new Thickness(22) };
        Content = panel;
        return panel;
    }

    /// <summary>
    /// Shows the busy screen, then either moves on to the key confirmation or returns to the
    /// preparing screen with the error and a retry button that calls this method again.
    /// </summary>
    private async Task PrepareAsync()
    {
        _busy = true;
        ShowPreparing(true, null);
        // _busy is cleared before ShowKey, so the confirmation step starts from an idle state.
        try { _newKey = await _sync.MakeNewKeyAsync(); _busy = false; ShowKey(_newKey); }
        catch (Exception ex) when (ex is SyncSetupException or RelayException or HttpRequestException)
        { _busy = false; ShowPreparing(false, SyncSheetParts.Message(ex)); }
    }

    private void ShowPreparing(bool busy, string? error)
    {
        var panel = Frame();
        panel.Children.Add(SyncSheetParts.Title(L.T("Activer la synchronisation")));
        // The "connecting" note appears only while a request runs; the failure screen shows just
        // the error.
        if (busy) panel.Children.Add(
            SyncSheetParts.Note(L.T("Connexion au relais…"), 10, null));
        var fail = SyncSheetParts.Error(error); fail.Name = "SyncSetupError";
        panel.Children.Add(fail);
        var cancel = SheetParts.Button(L.T("Annuler"), null, "SyncSetupCancel");
        cancel.Click += (_, _) => Close(false);
        var buttons = new List<Button> { cancel };
        if (error != null) // Retry only on failure; no disabled button while working.
        {
            var retry = SheetParts.Button(L.T("Réessayer"), null, "SyncSetupRetry",
                primary: true);
            retry.Click += async (_, _) => await PrepareAsync();
            buttons.Add(retry);
            DefaultButton = retry;
        }
        // The list is spread into an array so the row receives one or two buttons.
        panel.Children.Add(SyncSheetParts.ButtonRow([.. buttons]));
        CancelButton = cancel;
    }

    private void ShowKey(SyncKeyMaterial key)
    {
        var panel = Frame();
        var step = new SyncKeyConfirmPanel(
            Owner, key,
            L.T("Votre clé de synchronisation"),
            L.T("Notez-la maintenant : elle ne sera plus jamais affichée. Imprimez-la ou " +
                       "rangez-la dans votre gestionnaire de mots de passe."),
            L.T("Terminer et activer"));
        step.CancelRequested += () => Close(false);
        // Activate is synchronous; on SyncSetupException the message is shown in the step and the
        // sheet stays open with the same key.
        step.FinishRequested += () =>
        {
            step.Error = null;
            try { _sync.Activate(key); Close(true); }
            catch (SyncSetupException ex) { step.Error = SyncSheetParts.Message(ex); }
        };
        panel.Children.Add(step);
        DefaultButton = step.FinishButton;
        CancelButton = step.CancelButton;
        InitialFocus = step.Typed;
        KeyStep = step;
    }

    private void ShowJoin()
    {
        var panel = Frame();
        panel.Children.Add(SyncSheetParts.Title(L.T("Rejoindre la synchronisation")));
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Votre clé de synchronisation"),
            FontWeight = FontWeights.Bold, FontSize = Typo.Body, Foreground = SheetParts.Label,
            Margin = new Thickness(0, 10, 0, 0),
        });
        JoinField = SyncSheetParts.KeyField("SyncJoinKey"); panel.Children.Add(JoinField);
        var error = SyncSheetParts.Error(null); error.Name = "SyncJoinError";
        panel.Children.Add(error);
        var running = SyncSheetParts.Note(L.T("Recherche sur le relais…"), 8, null);
        running.Visibility = Visibility.Collapsed; panel.Children.Add(running);

        var cancel = SheetParts.Button(L.T("Annuler"), null, "SyncJoinCancel");
        cancel.Click += (_, _) => Close(false);
        JoinButton = SheetParts.Button(L.T("Rejoindre"), null, "SyncJoinButton", primary: true);
        JoinButton.IsEnabled = false;
        // Stays disabled while a lookup is running, even if the text changes meanwhile.
        JoinField.TextChanged += (_, _) =>
            JoinButton.IsEnabled = !_busy && JoinField.Text.Trim().Length > 0;
        JoinButton.Click += async (_, _) =>
        {
            // Marks the join as busy, shows the "searching" note and hides any previous error
            // before the relay is queried.
            _busy = true; JoinButton.IsEnabled = false; running.Visibility = Visibility.Visible;
            error.Text = ""; error.Visibility = Visibility.Collapsed;
            try
            {
                await _sync.JoinAsync(JoinField.Text);
                Close(true);
            }
            catch (SyncSetupException ex)
            {
                error.Text = SyncSheetParts.Message(ex);
                error.Visibility = Visibility.Visible;
            }
            finally { _busy = false; running.Visibility = Visibility.Collapsed; JoinButton.IsEnabled = true; }
        };
        panel.Children.Add(SyncSheetParts.ButtonRow(cancel, JoinButton));
        DefaultButton = JoinButton;
        CancelButton = cancel;
        InitialFocus = JoinField;
    }
}
