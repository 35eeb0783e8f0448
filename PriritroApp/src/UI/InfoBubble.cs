/*
 * Shows a small round info button that, when clicked, opens a popup bubble below it with one
 * icon-and-sentence row per supplied line, optionally followed by a link that opens a page through
 * the shell. The constructor stores the lines, styles the button and builds the bubble once
 * through Build, which reads those stored lines. The popup is opened by the Click handler or Open,
 * and closed by a click elsewhere, by CloseBubble or when the button unloads. Colours and fonts
 * come from resource references, so the bubble follows theme changes.
 */
using Priritro.Core.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Priritro.App.UI;

/// <summary>Un bouton rond à « i » qui, au clic, ouvre une bulle affichant une phrase par point (icône SF Symbols + ligne). Facultatif : un lien « En savoir plus ».</summary>
public sealed class InfoBubble : Button
{
    /// <summary>
    /// Created once in the constructor with its content already built; its IsOpen flag is the only
    /// open or closed state the class keeps.
    /// </summary>
    private readonly Popup _popup;
    private readonly List<(string symbol, string text)> _lines;

    /// <summary>A bubble of a single line.</summary>
    public InfoBubble(string label, (string symbol, string text) line) : this(label, [line]) { }

    public InfoBubble(string label, IEnumerable<(string symbol, string text)> lines, bool learnMore = false)
    {
        // Copied to a list before the popup is created, because Build reads _lines; the content is
        // built once, so later changes to the caller's sequence are never shown.
        _lines = lines.ToList();
        Style = (Style)Application.Current.FindResource("Sheet.IconButton");
        Width = Height = 21;
        ToolTip = label;
        VerticalAlignment = VerticalAlignment.Center;
        Content = new SfSymbol { Symbol = "info.circle", Width = 15, Height = 15, VerticalAlignment = VerticalAlignment.Center }
            .Themed(Shape.FillProperty, "Mac.SheetSecondary");
        System.Windows.Automation.AutomationProperties.SetName(this, label);
        // With StaysOpen false, WPF closes the popup when the user clicks outside it, so the
        // bubble needs no close button.
        _popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = false,
            Placement = PlacementMode.Bottom,
            PlacementTarget = this,
            PopupAnimation = PopupAnimation.None,
            Child = Build(learnMore)
        };
        void OpenBubble(object? _, RoutedEventArgs __) { if (!_popup.IsOpen) _popup.IsOpen = true; }
        void Close(object? _, RoutedEventArgs __) => _popup.IsOpen = false;
        Click += OpenBubble;
        // Closes the popup when the button leaves the visual tree, so a bubble cannot outlive its
        // anchor.
        Unloaded += Close;
    }

    /// <summary>Ouvre la bulle.</summary>
    public void Open() => _popup.IsOpen = true;

    /// <summary>Ferme la bulle.</summary>
    public void CloseBubble() => _popup.IsOpen = false;

    /// <summary>Indique si la bulle est ouverte.</summary>
    public bool IsBubbleOpen => _popup.IsOpen;

    private UIElement Build(bool learnMore)
    {
        // The fixed width of 312 makes long sentences wrap; each row gives 22 pixels to the icon
        // column and the rest to the text.
        var content = new StackPanel { Width = 312 };
        foreach (var (symbol, text) in _lines)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var icon = new SfSymbol { Symbol = symbol, Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            icon.SetResourceReference(Shape.FillProperty, "Menu.Texte");
            var phrase = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = Typo.Callout };
            phrase.SetResourceReference(TextBlock.ForegroundProperty, "Menu.Texte");
            Grid.SetColumn(phrase, 1);
            row.Children.Add(icon);
            row.Children.Add(phrase);
            content.Children.Add(row);
        }
        if (learnMore)
        {
            var link = new Hyperlink(new Run(L.T("En savoir plus"))) { NavigateUri = new Uri(Priritro.Core.Team.TeamPresentation.LearnMoreUrl(L.IsFrench)) };
            link.SetResourceReference(Hyperlink.ForegroundProperty, "AccentBrush");
            // Opening through the shell hands the address to the system's default handler; a start
            // failure of either caught kind is swallowed, and the event is marked handled in every
            // case.
            link.RequestNavigate += (_, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { } e.Handled = true; };
            // The left margin of 22 matches the icon column, so the link lines up with the
            // sentences above it.
            content.Children.Add(new TextBlock(link) { FontSize = Typo.Callout, Margin = new Thickness(22, 0, 0, 0) });
        }
        // The 6-pixel margin leaves room inside the transparent popup for the shadow, which a
        // direction of 270 and a depth of 2 draw below the bubble.
        var border = new Border
        {
            Margin = new Thickness(6), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 14, 14, 8), Child = content,
            Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 270, Opacity = 0.35 }
        };
        // Resource references let colours follow a theme switch while the bubble exists; the font
        // family set below is inherited by every text inside.
        border.SetResourceReference(Border.BackgroundProperty, "Menu.InfoBulle");
        border.SetResourceReference(Border.BorderBrushProperty, "Menu.Bord");
        border.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        return border;
    }

    /// <summary>La bulle du coffre d'équipe.</summary>
    public static InfoBubble Team() => new(L.T("Comment fonctionne le coffre d'équipe"),
    [
        ("lock.fill", L.T("Chiffré sur vos appareils avant de partir.")),
        ("server.rack", L.T("Il transite par le serveur d'Priritro, qui ne peut pas le lire.")),
        ("clock", L.T("Il est effacé du serveur 365 jours après la dernière modification : vos données restent sur vos appareils.")),
        ("person.badge.key.fill", L.T("Chaque membre doit avoir Priritro+.")),
        ("ticket", L.T("Un code d'invitation vaut 5 minutes et une seule personne. Elle entre dans le dossier dès qu'elle l'a saisi, si l'app de l'administrateur est ouverte."))
    ], learnMore: true);
}
