using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Priritro.App.UI.Sheets;
using Priritro.Core.Localization;

namespace Priritro.App.UI;

/// <summary>The Credits tab: about, the licence, the security notes and the components with their licences.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>The credits page shown when the tab is built.</summary>
    private CreditsPage _creditsPage;

    /// <summary>Opens the Credits tab on <paramref name="page"/>.</summary>
    public void ShowCredits(CreditsPage page)
    {
        _creditsPage = page;
        Show(Section.Credits);
    }

    private void BuildCredits()
    {
        NewFormPage();
        _components.Clear();
        var pages = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        foreach (var page in Enum.GetValues<CreditsPage>())
        {
            var tab = new RadioButton
            {
                Content = page switch
                {
                    CreditsPage.About => L.T("À propos"),
                    CreditsPage.License => L.T("Licence"),
                    CreditsPage.Security => L.T("Sécurité"),
                    _ => L.T("Composants"),
                },
                GroupName = "CreditsPages",
                Name = "Credits" + page,
                IsChecked = page == _creditsPage,
                Margin = new Thickness(0, 0, 16, 0),
            };
            tab.Checked += (_, _) => { if (_creditsPage != page) ShowCredits(page); };
            pages.Children.Add(tab);
        }
        _page!.Children.Add(pages);

        switch (_creditsPage)
        {
            case CreditsPage.About:
                _page.Children.Add(new PriritroTile { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left });
                _page.Children.Add(SheetParts.Text(AppInfo.Name, Typo.Title2, null, FontWeights.Bold));
                _page.Children.Add(SheetParts.Text(AppInfo.VersionLabel + AppInfo.EssaiSuffix, Typo.Body, SheetParts.Secondary));
                break;
            case CreditsPage.License:
                _page.Children.Add(SheetParts.Text(LegalText.Licence, Typo.Callout));
                break;
            case CreditsPage.Security:
                _page.Children.Add(SheetParts.Text(LegalText.Security, Typo.Callout));
                break;
            default:
                var card = Group(null);
                foreach (var component in ThirdPartyComponent.All)
                {
                    var row = new StackPanel();
                    var toggle = new ToggleButton
                    {
                        Name = "Component" + _components.Count,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Content = SheetParts.Text($"{component.Name} {component.Version} · {component.Role} · {component.License}", Typo.Callout),
                    };
                    var licence = SheetParts.Text("", Typo.Caption, SheetParts.Secondary);
                    licence.Visibility = Visibility.Collapsed;
                    // The licence text is read only when its row is opened.
                    toggle.Checked += (_, _) => { licence.Text = component.Url + "\n\n" + LegalText.Load(component.File); licence.Visibility = Visibility.Visible; };
                    toggle.Unchecked += (_, _) => licence.Visibility = Visibility.Collapsed;
                    _components[component.Name] = toggle;
                    row.Children.Add(toggle);
                    row.Children.Add(licence);
                    card.Add(row);
                }
                break;
        }
    }
}
