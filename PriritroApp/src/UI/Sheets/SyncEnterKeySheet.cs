/*
 * Lets the user type a sync key and apply it with EnterNewKey, all on one screen. The apply button
 * is enabled only when the field holds something other than whitespace. A SyncSetupException keeps
 * the sheet open and shows its message; success closes the sheet with true.
 */
namespace Priritro.App.UI.Sheets;

using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Sync;

/// <summary>
/// Type a new sync key, for example one created on another device, and apply it
/// to this device (<see cref="SyncController.EnterNewKey"/>).
/// </summary>
public sealed class SyncEnterKeySheet : SheetContent
{
    private readonly TextBox _box;

    public SyncEnterKeySheet(Window owner, SyncController sync)
    {
        Owner = owner;
        SheetSize = new Size(540, double.NaN);
        Title = L.T("Saisir une nouvelle clé");

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(SyncSheetParts.Title(L.T("Saisir une nouvelle clé")));
        _box = SyncSheetParts.KeyField("SyncEnterKey");
        panel.Children.Add(_box);
        var fail = SyncSheetParts.Error(null);
        fail.Name = "SyncEnterError";
        panel.Children.Add(fail);

        var cancel = SheetParts.Button(L.T("Annuler"), null, "SyncEnterCancel");
        cancel.Click += (_, _) => Close(false);
        var apply = SheetParts.Button(L.T("Valider"), null, "SyncEnterApply", primary: true);
        apply.IsEnabled = false;
        // Checks the trimmed text, so a field holding only spaces, for example "   ", trims to
        // length 0 and keeps the button disabled.
        _box.TextChanged += (_, _) => apply.IsEnabled = _box.Text.Trim().Length > 0;
        apply.Click += (_, _) =>
        {
            try
            {
                // The untrimmed field text is passed; the call is synchronous, so the sheet closes
                // only after it returns without throwing.
                sync.EnterNewKey(_box.Text);
                Close(true);
            }
            catch (SyncSetupException ex)
            {
                SyncSheetParts.ShowError(fail, SyncSheetParts.Message(ex));
            }
        };

        panel.Children.Add(SyncSheetParts.ButtonRow(cancel, apply));
        Content = panel;
        DefaultButton = apply;
        CancelButton = cancel;
        InitialFocus = _box;
    }
}
