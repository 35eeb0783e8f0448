using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using static Priritro.Core.Localization.L;

namespace Priritro.App.UI.Split;

/// <summary>
/// The notice strip along the bottom of the control, shown only while multi-exec is
/// on in this window.  Its own button turns it off.
/// </summary>
internal sealed class MultiExecBanner : Border
{
    private readonly TextBlock _text = new()
    {
        FontSize = Typo.Callout,
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    public event Action? TurnOff;

    public MultiExecBanner()
    {
        Padding = new Thickness(10, 5, 10, 5);
        SetResourceReference(BackgroundProperty, "MultiExec.Banner");
        // Hidden until Show is called with on set.
        Visibility = Visibility.Collapsed;

        _text.SetResourceReference(TextBlock.ForegroundProperty, "Session.Text");
        // Wears Session.Text, like the sentence beside it.
        var groupIcon = new SfSymbol
        {
            Symbol = "rectangle.3.group.fill",
            Width = 16.5, Height = 12.5,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        groupIcon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Session.Text");

        var off = new Button
        {
            Content = T("Désactiver"),
            Height = 24,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The style goes first; the two resource references below are local values and override
        // its Background and BorderBrush.
        off.SetResourceReference(StyleProperty, "Sheet.Button");
        // The button takes the banner's own fill and top edge.
        off.SetResourceReference(Border.BackgroundProperty, "MultiExec.Button");
        off.SetResourceReference(Border.BorderBrushProperty, "MultiExec.ButtonTop");
        AutomationProperties.SetName(off, T("Désactiver"));
        // Only raises the event; the banner stays visible until its owner calls Show(false).
        off.Click += (_, _) => TurnOff?.Invoke();

        // The text must be added last so it fills the space between the icon and the button.
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(off, Dock.Right);
        DockPanel.SetDock(groupIcon, Dock.Left);
        row.Children.Add(off);
        row.Children.Add(groupIcon);
        row.Children.Add(_text);
        Child = row;

        AutomationProperties.SetName(this, "MultiExec");
    }

    /// <summary>The sentence as last shown — what a screen reader would read.</summary>
    public string Text => _text.Text;

    /// <summary>on = this window is the one the switch is rooted in.</summary>
    public void Show(bool on, int running)
    {
        // The text is refreshed even when hidden, so Text stays current for the next time it
        // shows.
        Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _text.Text = F("MultiExec actif : ce que vous tapez est envoyé à tous les terminaux ouverts (%lld).", running);
    }
}
