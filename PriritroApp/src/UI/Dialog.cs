using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>
/// Les questions qui attendent leur réponse avant de continuer (S.8.5) : une confirmation ou un
/// texte à saisir, posés en feuille d'alerte sur la fenêtre et attendus sans bloquer l'affichage.
/// </summary>
public static class Dialog
{
    /// <summary>
    /// Vrai seulement si l'action est confirmée. Une action destructive n'est pas le bouton par
    /// défaut : Entrée ne la déclenche pas et le focus part sur Annuler.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string text, string okLabel, bool destructive = false)
    {
        var sheet = new AlertSheet(Host(owner), title, text, [okLabel, L.T("Annuler")], 1);
        if (destructive)
        {
            sheet.DefaultButton = null;
            sheet.InitialFocus = sheet.CancelButton;
        }
        return sheet.ShowDialog() == true;
    }

    /// <summary>Le texte saisi, ou null si la question est annulée.</summary>
    public static string? Ask(Window? owner, string title, string prompt, string initial, string okLabel)
    {
        var box = new TextBox { Text = initial, Name = "DialogAnswer" };
        box.SetResourceReference(FrameworkElement.StyleProperty, "Sheet.RoundedTextBox");
        box.SelectAll();
        var sheet = new AlertSheet(Host(owner), title, prompt, [okLabel, L.T("Annuler")], 1, accessory: box)
        {
            InitialFocus = box,
        };
        return sheet.ShowDialog() == true ? box.Text : null;
    }

    private static Window Host(Window? owner) => owner ?? Application.Current.MainWindow
        ?? throw new InvalidOperationException("Aucune fenêtre pour poser la question.");
}
