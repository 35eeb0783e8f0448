using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Priritro.Core.Relay;
using Priritro.Core.Sync;

namespace Priritro.App.UI.Sheets;

/// <summary>Pièces communes des feuilles de synchronisation : titre, notes, erreur, boutons et champ de clé.</summary>
public static class SyncSheetParts
{
    /// <summary>Le titre en gras en tête de feuille.</summary>
    public static TextBlock Title(string text)
        => SheetParts.Text(text, Typo.Title3, null, FontWeights.Bold);

    /// <summary>Une note sous le titre ; secondaire quand aucun pinceau n'est donné.</summary>
    public static TextBlock Note(string text, double top = 8, Brush? brush = null)
    {
        var note = SheetParts.Text(text, Typo.Callout, brush ?? SheetParts.Secondary);
        note.Margin = new Thickness(0, top, 0, 0);
        return note;
    }

    /// <summary>La ligne d'erreur en rouge, masquée tant qu'elle est vide.</summary>
    public static TextBlock Error(string? message)
    {
        var error = SheetParts.Text("", Typo.Callout, AppTheme.Brush("Sys.RedBrush"));
        error.Margin = new Thickness(0, 8, 0, 0);
        ShowError(error, message);
        return error;
    }

    /// <summary>Affiche le message, ou masque la ligne quand il n'y en a pas.</summary>
    public static void ShowError(TextBlock error, string? message)
    {
        error.Text = message ?? "";
        error.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>La phrase à montrer pour une erreur de mise en place ou du relais.</summary>
    public static string Message(Exception error) => error is SyncSetupException setup
        ? setup.Failure.Message
        : RelayFailure.Make(error, RelayContext.Sync).Message;

    /// <summary>Les boutons alignés à droite en pied de feuille, le dernier étant le principal.</summary>
    public static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        foreach (var button in buttons)
        {
            if (row.Children.Count > 0) button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>Le champ où se tape ou se colle une clé de synchronisation.</summary>
    public static TextBox KeyField(string name)
    {
        var box = new TextBox { Name = name, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(6, 4, 6, 4) };
        box.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
        System.Windows.Automation.AutomationProperties.SetAutomationId(box, name);
        return box;
    }
}
