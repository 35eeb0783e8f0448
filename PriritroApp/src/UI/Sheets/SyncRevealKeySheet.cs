/*
 * Shows the existing key's secret in a card, with buttons that hand the secret to SyncKeyViews for
 * printing or copying and a close button. Nothing in the sync state is changed here: every button
 * either passes key.Secret on or closes the sheet with true.
 */
namespace Priritro.App.UI.Sheets;

using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Localization;
using Priritro.Core.Sync;

/// <summary>
/// Re-show the existing key, with a warning that it unlocks the synced data, and
/// offer to print or copy it.
/// </summary>
public sealed class SyncRevealKeySheet : SheetContent
{
    public SyncRevealKeySheet(Window owner, SyncKeyMaterial key)
    {
        Owner = owner;
        SheetSize = new Size(540, double.NaN);
        Title = L.T("Votre clé de synchronisation");
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(SyncSheetParts.Title(L.T("Votre clé de synchronisation")));
        panel.Children.Add(SyncSheetParts.Note(
            L.T("Gardez-la comme un mot de passe : qui la possède peut lire vos données " +
                       "synchronisées. Elle sert à ajouter un ordinateur ou à tout retrouver " +
                       "si vous perdez vos appareils."), 6));
        // Only the secret from the key material is displayed; the card is pushed 14 units below
        // the warning note.
        var card = SyncKeyViews.Card(key.Secret);
        card.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(card);

        var print = SheetParts.Button(L.T("Imprimer…"), "printer", "SyncKeyPrint");
        // Printing uses the owner window passed to the constructor.
        print.Click += (_, _) => SyncKeyViews.Print(owner, key.Secret);
        var copy = SheetParts.Button(L.T("Copier dans mon gestionnaire de mots de passe"), "doc.on.doc", "SyncKeyCopy");
        copy.ToolTip = L.T("Copie la clé (effacée du presse-papiers après 2 minutes).");
        copy.Click += (_, _) => SyncKeyViews.Copy(key.Secret);

        var close = SheetParts.Button(L.T("Fermer"), null, "SyncKeyClose", primary: true);
        close.Click += (_, _) => Close(true);

        // Print and copy sit side by side in their own row above the close row, separated by an
        // 8-unit left margin on the copy button.
        var reveal = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        reveal.Children.Add(print);
        copy.Margin = new Thickness(8, 0, 0, 0);
        reveal.Children.Add(copy);
        panel.Children.Add(reveal);

        panel.Children.Add(SyncSheetParts.ButtonRow(close));
        Content = panel;
        DefaultButton = close;
        // Close is default, cancel and initial focus, so Enter and Escape both close the sheet
        // with true.
        CancelButton = close;
        InitialFocus = close;
    }
}
