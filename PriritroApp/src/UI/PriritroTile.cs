/*
 * Wraps a PriritroMark in a rounded, gradient-filled, shadowed border. Its styling is reapplied on
 * Loaded and on every SizeChanged, so the corners and shadow scale with the smaller side.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Priritro.App.UI;

public sealed class PriritroTile : Border
{
    public PriritroTile()
    {
        Loaded += (_, _) => Apply();
        SizeChanged += (_, _) => Apply();
        Child = new PriritroMark();
    }

    /// <summary>
    /// At a smaller side of 100, the corner radius is 22.5, the shadow blur is 16 and the shadow
    /// depth is 3, with the shadow cast straight down. A zero size leaves the styling unchanged.
    /// </summary>
    void Apply()
    {
        double side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0)
            return;
        Background = new LinearGradientBrush(BrandColors.Deep, BrandColors.Deeper, 90);
        CornerRadius = new CornerRadius(side * 0.225);
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF));
        BorderThickness = new Thickness(1);
        Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            Opacity = 0.25,
            BlurRadius = side * 0.16,
            ShadowDepth = side * 0.03,
            Direction = 270,
        };
    }
}
