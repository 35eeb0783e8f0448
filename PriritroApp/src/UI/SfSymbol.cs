using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Priritro.App.UI;

/// <summary>A vector symbol drawn from the path the app's resources hold under "sf:" plus its name.</summary>
public sealed class SfSymbol : Shape
{
    public SfSymbol()
    {
        // Uniform keeps the symbol's proportions when it scales to the control's size; snapping
        // keeps its edges on whole device pixels.
        Stretch = Stretch.Uniform;
        SnapsToDevicePixels = true;
    }

    /// <summary>The symbol's name. Anything missing from the resources shows as an empty space.</summary>
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(SfSymbol),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>The colour swapped onto the Fill. Null leaves the Fill alone.</summary>
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Color?), typeof(SfSymbol),
            new PropertyMetadata(null, (d, _) => ((SfSymbol)d).ApplyTint()));

    /// <summary>Paints the tint as a light vertical gradient instead of a flat colour.</summary>
    public static readonly DependencyProperty GradientProperty =
        DependencyProperty.Register(nameof(Gradient), typeof(bool), typeof(SfSymbol),
            new PropertyMetadata(false, (d, _) => ((SfSymbol)d).ApplyTint()));

    public string Symbol
    {
        get => (string)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public Color? Tint
    {
        get => (Color?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public bool Gradient
    {
        get => (bool)GetValue(GradientProperty);
        set => SetValue(GradientProperty, value);
    }

    /// <summary>True when the app's resources hold a path for this name.</summary>
    public static bool Exists(string symbol)
    {
        // This uses the same "sf:" key as DefiningGeometry. Without a running Application it is
        // always false.
        return Application.Current?.TryFindResource("sf:" + symbol) is Geometry;
    }

    /// <summary>The path of the Symbol from the app's resources, empty when there is none.</summary>
    protected override Geometry DefiningGeometry =>
        Application.Current?.TryFindResource("sf:" + Symbol) as Geometry ?? Geometry.Empty;

    private void ApplyTint()
    {
        // A null Tint returns before Fill is touched. A Fill set in markup stays, and clearing
        // Tint later keeps the last tinted brush.
        if (Tint is not { } color) return;
        // Both branches hand out a frozen brush, so it cannot be changed after it is assigned.
        Fill = Gradient ? GradientOf(color) : Frozen(new SolidColorBrush(color));
    }

    private static T Frozen<T>(T brush) where T : Freezable { brush.Freeze(); return brush; }

    /// <summary>A vertical gradient between two lightened shades of the colour.</summary>
    public static Brush GradientOf(Color color)
    {
        static Color Lighter(Color c, double part)
        {
            // Each channel moves toward 255 by the given part, and alpha is kept. For example, R
            // 100 at 0.3 gives 100 + 155 × 0.3 = 146.5, which the cast cuts to 146. Min keeps
            // parts above 1 inside a byte.
            return Color.FromArgb(c.A, (byte)Math.Min(255, c.R + (255 - c.R) * part), (byte)Math.Min(255, c.G + (255 - c.G) * part), (byte)Math.Min(255, c.B + (255 - c.B) * part));
        }

        // An angle of 90 runs the gradient top to bottom, from the lighter 0.3 shade to the 0.09
        // shade.
        return Frozen(new LinearGradientBrush(Lighter(color, 0.3), Lighter(color, 0.09), 90));
    }
}
