using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Priritro.Core.Localization.L;
using Priritro.App.Terminal;
using Priritro.Core.Sessions;

namespace Priritro.App.UI.Split;

/// <summary>
/// A terminal inside the mosaic: a banner carrying its icon, name and session-end dot
/// above the terminal itself.  Clicking the terminal works as usual; clicking the banner
/// brings it forward.  The banner's button removes it from the mosaic.
/// </summary>
internal sealed class MosaicPane : Grid
{
    /// <summary>
    /// The height matches the top margin of _back.
    /// </summary>
    private readonly Border _header = new()
    {
        Height = SplitController.HeaderHeight,
        VerticalAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// The top margin keeps the terminal background below the banner.
    /// </summary>
    private readonly Border _back = new()
    {
        Margin = new Thickness(0, SplitController.HeaderHeight, 0, 0),
    };

    /// <summary>
    /// Not hit-testable, so clicks go through to the banner and terminal even though the frame is
    /// drawn on top.
    /// </summary>
    private readonly Border _frame = new()
    {
        BorderThickness = new Thickness(SplitController.Frame),
        IsHitTestVisible = false,
    };

    private readonly SfSymbol _icon = new()
    {
        Width = 14.5, Height = 11.5,
        Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly TextBlock _title = new()
    {
        FontSize = Typo.Subheadline,
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private readonly SfSymbol _stopped = new()
    {
        Symbol = "exclamationmark.circle.fill",
        Width = 11, Height = 11,
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = T("Session terminée"),
    };

    private readonly Button _remove;
    private TerminalTab? _tab;

    public MosaicPane()
    {
        // Resource references, so the tints follow a theme switch without calling Show again.
        _stopped.SetResourceReference(SfSymbol.TintProperty, "Sys.Orange");
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Session.Text");

        // Sits at the trailing edge of the banner.  No hover plate: the glyph
        // reads on its own.
        var badge = new SfSymbol
        {
            Symbol = "rectangle.badge.minus",
            Width = 17, Height = 13,
            Stretch = Stretch.Uniform,
        };
        badge.SetResourceReference(SfSymbol.TintProperty, "AccentColor");
        _remove = new Button
        {
            Content = badge,
            Width = 21,
            Height = 18,
            Focusable = false,
            Cursor = Cursors.Arrow,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = T("Retirer de la mosaïque"),
            Template = PlainTemplate(),
        };
        AutomationProperties.SetName(_remove, T("Retirer de la mosaïque"));
        _remove.Click += (_, e) =>
        {
            // Stops the Click from bubbling to elements around the pane.
            e.Handled = true;
            // Before the first Show there is no tab, and the click does nothing.
            if (_tab is { } tab)
                RemoveRequested?.Invoke(tab);
        };

        // With LastChildFill false, the icon stack keeps its own width at the leading edge instead
        // of filling the row.
        var row = new DockPanel
        {
            LastChildFill = false,
            Margin = new Thickness(8, 0, 6, 0),
        };
        // Added first so it claims the right edge before the icons take what is left.
        DockPanel.SetDock(_remove, Dock.Right);
        row.Children.Add(_remove);
        var icons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icons.Children.Add(_icon);
        icons.Children.Add(_title);
        icons.Children.Add(_stopped);
        row.Children.Add(icons);
        _header.Child = row;

        // Bring it forward.
        _header.MouseLeftButtonDown += (_, e) =>
        {
            if (_tab is { } tab)
                SelectRequested?.Invoke(tab);
            // Marked handled so the press does not reach the terminal or the pane's parents.
            e.Handled = true;
        };

        // Order sets the drawing order: background, then banner, then frame on top.
        Children.Add(_back);
        Children.Add(_header);
        Children.Add(_frame);

        // Stretch across the cell rather than shrink to the terminal's size.
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    public TerminalTab? Tab => _tab;

    public event Action<TerminalTab>? SelectRequested;
    public event Action<TerminalTab>? RemoveRequested;

    /// <summary>
    /// Every field is set on each call, so a pane moved to another tab keeps nothing from the old
    /// one.
    /// </summary>
    public void Show(TerminalTab tab, bool focused)
    {
        _tab = tab;

        _icon.Symbol = TabBar.Symbol(tab);
        _icon.SetResourceReference(SfSymbol.TintProperty,
            tab.Session is { } s ? SessionIcons.TintKey(s) : SessionIcons.TintKey(SessionType.Shell));
        _title.Text = $"{tab.Number}. {tab.Title}";
        _title.FontWeight = focused ? FontWeights.SemiBold : FontWeights.Normal;
        // The dot shows whenever the tab is not running.
        _stopped.Visibility = tab.IsRunning ? Visibility.Collapsed : Visibility.Visible;
        _header.SetResourceReference(Panel.BackgroundProperty,
            focused ? "Mosaic.HeaderActive" : "Mosaic.Header");
        // The terminal's own background, drawn behind the pane.
        _back.Background = tab.Background;

        // The frame marks the active panel.
        if (focused)
            _frame.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        else
            _frame.BorderBrush = null;

        // Number 3 with title "build" gives "3. build".
        AutomationProperties.SetName(this, _title.Text);
    }

    /// <summary>A button with no chrome at all — the glyph should read on its own.</summary>
    private static ControlTemplate PlainTemplate()
    {
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        var box = new FrameworkElementFactory(typeof(Border));
        box.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        box.AppendChild(content);
        // A transparent fill makes the whole 21×18 box clickable, not only the glyph's pixels.
        return new ControlTemplate(typeof(Button)) { VisualTree = box };
    }
}
