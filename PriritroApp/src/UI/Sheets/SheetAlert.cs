using System.Windows;
using System.Windows.Controls;
using Priritro.Core.Localization;

namespace Priritro.App.UI.Sheets;

/// <summary>
/// Confirmation et informations **en feuille** (S.8.5 / S.11.5) — en
/// remplacement de <c>MessageBox</c> partout où Mac mettait un sheet.
/// </summary>
public sealed class SheetAlert : SheetContent
{
    private SheetAlert(Window owner, string title, string message, string action, bool destructive)
    {
        Owner = owner;
        SheetSize = new Size(360, double.NaN);
        Title = title;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        // « Par défaut » : le libellé porte l'action (« Supprimer », « Quitter »,
        // « Écraser »…) et soumet la feuille sur Entrée — S.8.5.
        var confirm = SheetParts.Button(action, null, key: "AlertConfirm", isDefault: !destructive);
        // A destructive action is painted red and is not the default button, so Enter cannot
        // trigger it. Focus starts on Cancel instead.
        if (destructive)
        {
            confirm.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Sys.RedBrush");
        }
        confirm.MinWidth = 80;
        // Close() consomme la tâche : un second clic n'a plus d'effet (S.8.5).
        confirm.Click += (_, _) => Close(true);

        var cancel = SheetParts.Button(L.T("Annuler"), null, key: "AlertCancel");
        cancel.MinWidth = 80;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => Close(false);

        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);

        var panel = new StackPanel { Margin = new Thickness(18, 18, 18, 16) };
        // « Titre Sentence case » + message explicatif grisé (S.12.2).
        panel.Children.Add(new TextBlock
        {
            Text = title, FontWeight = FontWeights.Bold, FontSize = Typo.Body, TextWrapping = TextWrapping.Wrap,
            Foreground = SheetParts.Label,
        });
        // An empty message adds no second line, so a title-only alert has no empty gap.
        if (message.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = message, FontSize = Typo.Callout, TextWrapping = TextWrapping.Wrap,
                Foreground = SheetParts.Secondary, Margin = new Thickness(0, 6, 0, 0),
            });
        }
        panel.Children.Add(buttons);
        Content = panel;
        CancelButton = cancel;
        DefaultButton = destructive ? null : confirm;
        InitialFocus = destructive ? cancel : confirm;
    }

    /// <summary>Adaptation « sheet » d'un message de confirmation.</summary>
    public static async Task<bool> ConfirmAsync(Window? owner, string title, string message,
        string action, bool destructive = false)
    {
        var sheet = new SheetAlert(owner!, title, message, action, destructive);
        // Only an explicit confirmation gives true. Cancel, Escape or any close without a result
        // gives false.
        return await sheet.ShowAsync() == true;
    }
}
