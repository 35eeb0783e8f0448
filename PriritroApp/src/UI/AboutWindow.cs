using System.Windows;
using System.Windows.Controls;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>« À propos d'Priritro » : the name, the version and where the credits are.</summary>
public sealed class AboutWindow : SheetContent
{
    public AboutWindow()
    {
        Owner = HelpOwner.Active();
        SheetSize = new Size(360, double.NaN);
        Title = L.T("À propos d'Priritro");
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new PriritroTile { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left });
        var name = SheetParts.Text(AppInfo.Name, Typo.Title2, null, FontWeights.Bold);
        name.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(name);
        panel.Children.Add(SheetParts.Text(AppInfo.VersionLabel + AppInfo.EssaiSuffix, Typo.Body, SheetParts.Secondary));
        var credits = SheetParts.Text(L.T("Licence, sécurité et composants : Réglages › Crédits."), Typo.Callout, SheetParts.Secondary);
        credits.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(credits);
        var ok = SheetParts.Button(L.T("OK"), null, "AboutOk", primary: true);
        ok.Click += (_, _) => Close(true);
        panel.Children.Add(SyncSheetParts.ButtonRow(ok));
        Content = panel;
        DefaultButton = CancelButton = ok;
        InitialFocus = ok;
    }
}

/// <summary>The window a help sheet opened from a button goes over: the active one, else the main window.</summary>
internal static class HelpOwner
{
    public static Window? Active() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
}
