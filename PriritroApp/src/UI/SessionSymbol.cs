using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Priritro.App.UI;

// A session's icon as one control: the plain symbol, plus a translucent
// filled layer behind the ones that read as solid glyphs when outlined
// (screens, computers, flame).
public sealed class SessionSymbol : Grid
{
    /// <summary>
    /// The fill layer is added only when a ".fill" variant exists. Otherwise only the outline is
    /// drawn.
    /// </summary>
    private static readonly HashSet<string> Layered =
    [
        "display", "desktopcomputer", "laptopcomputer", "tv", "flame",
    ];

    // Symbols drawn wider than their box by this factor; they overhang it
    // equally on both sides.
    private static readonly Dictionary<string, double> Wide = new()
    {
        ["wifi.router"] = 1.2162162162162162,
    };

    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(SessionSymbol),
            new PropertyMetadata("", (d, _) => ((SessionSymbol)d).Rebuild()));

    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Color), typeof(SessionSymbol),
            new PropertyMetadata(Colors.Gray, (d, _) => ((SessionSymbol)d).Rebuild()));

    public string Symbol { get => (string)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public Color Tint { get => (Color)GetValue(TintProperty); set => SetValue(TintProperty, value); }

    public SessionSymbol()
    {
        // The control is purely visual, so clicks pass to whatever hosts it.
        IsHitTestVisible = false;
        // The overhang scales with ActualWidth, so the margins are redone on every resize.
        SizeChanged += (_, _) => Overhang();
    }

    private void Rebuild()
    {
        Children.Clear();
        if (string.IsNullOrEmpty(Symbol)) return;
        // The fill goes in first so the Grid draws it under the outline.
        if (Layered.Contains(Symbol) && SfSymbol.Exists(Symbol + ".fill"))
            Children.Add(new SfSymbol { Symbol = Symbol + ".fill", Tint = Tint, Opacity = 0.3 });
        Children.Add(new SfSymbol { Symbol = Symbol, Tint = Tint });
        Overhang();
    }

    // A wide symbol's extra width is split over both side margins of each
    // layer as negative padding, so it stays centred on the control.
    private void Overhang()
    {
        // A null Symbol would make the dictionary lookup throw. With a width of 37, each side gets
        // -4, so the symbol draws 45 wide.
        double overhang = Wide.TryGetValue(Symbol ?? "", out var r) ? (r - 1) * ActualWidth / 2 : 0;
        foreach (UIElement child in Children)
            if (child is FrameworkElement element)
                element.Margin = new Thickness(-overhang, 0, -overhang, 0);
    }
}
