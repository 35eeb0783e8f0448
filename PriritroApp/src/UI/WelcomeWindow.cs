using System.Windows;
using System.Windows.Controls;
using Priritro.App.Services;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;
using Priritro.Core.Sessions;
using Priritro.Core.Settings;

namespace Priritro.App.UI;

/// <summary>
/// The welcome sheet: where to start (a new session, a local terminal, or sessions imported from
/// MobaXterm or Termius). The caller acts on <see cref="Choice"/> once it closes.
/// </summary>
public sealed class WelcomeWindow : SheetContent
{
    /// <summary>What was picked; None when the sheet was closed without a choice.</summary>
    public WelcomeChoice Choice { get; private set; }

    /// <param name="sessions">Saved sessions so far; with some, the sheet no longer pushes creating one.</param>
    public WelcomeWindow(Window? owner = null, int sessions = 0)
    {
        Owner = owner;
        SheetSize = SheetSizes.Welcome;
        Title = L.T("Bienvenue dans Priritro");

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new PriritroTile { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left });
        var title = SheetParts.Text(Title, Typo.Title2, null, FontWeights.Bold);
        title.Margin = new Thickness(0, 18, 0, 0);
        panel.Children.Add(title);
        var intro = SheetParts.Text(L.T("Par où voulez-vous commencer ?"), Typo.Body, SheetParts.Secondary);
        intro.Margin = new Thickness(0, 6, 0, 12);
        panel.Children.Add(intro);

        Add(panel, WelcomeChoice.NewSession, "plus", L.T("Nouvelle session…"), sessions == 0, "WelcomeNewSession");
        Add(panel, WelcomeChoice.LocalTerminal, "terminal", L.T("Ouvrir un terminal local"), false, "WelcomeLocalTerminal");
        Add(panel, WelcomeChoice.ImportMobaXterm, "square.and.arrow.down", L.T("Importer depuis MobaXterm…"), false, "WelcomeImportMobaXterm");
        Add(panel, WelcomeChoice.ImportTermius, "square.and.arrow.down", L.T("Importer depuis Termius…"), false, "WelcomeImportTermius");

        var later = SheetParts.Button(L.T("Plus tard"), null, "WelcomeLater");
        later.HorizontalAlignment = HorizontalAlignment.Right;
        later.Margin = new Thickness(0, 18, 0, 0);
        later.Click += (_, _) => Close(false);
        panel.Children.Add(later);

        Content = panel;
        CancelButton = later;
        InitialFocus = panel.Children.OfType<Button>().First();
    }

    private void Add(Panel panel, WelcomeChoice choice, string symbol, string label, bool primary, string name)
    {
        var button = SheetParts.Button(label, symbol, name, primary);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 6, 0, 0);
        button.Click += (_, _) => { Choice = choice; Close(true); };
        panel.Children.Add(button);
        if (primary) DefaultButton = button;
    }

    /// <summary>
    /// On a first launch with no sessions (<see cref="Onboarding.ShouldShow"/>), shows the sheet once
    /// and records that it was shown; otherwise returns None without showing anything.
    /// </summary>
    public static WelcomeChoice PresentIfNeeded(Window main, VaultSession session, SessionStore store)
    {
        if (!session.IsUnlocked) return WelcomeChoice.None;
        if (!Onboarding.ShouldShow(session.Settings, store.Sessions.Count > 0)) return WelcomeChoice.None;
        var welcome = new WelcomeWindow(main, store.Sessions.Count);
        welcome.ShowDialog();
        // The vault may have locked while the sheet was open; nothing can be saved then.
        if (session.IsUnlocked) session.SaveSettings(Onboarding.MarkDone(session.Settings));
        return welcome.Choice;
    }
}
