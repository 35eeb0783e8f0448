using System.Windows;
using System.Windows.Controls;

namespace Priritro.App.UI;

/// <summary>
/// Un TextBlock qui porte l'approche de ses lettres (tracking, en millièmes d'em, S.12.1).
/// WPF n'espace pas les lettres d'un TextBlock : la valeur est tenue pour le thème et les
/// styles qui la lisent, le texte se dessine avec l'approche normale de sa police.
/// </summary>
public class TrackedText : TextBlock
{
    public static readonly DependencyProperty TrackingProperty =
        DependencyProperty.Register(nameof(Tracking), typeof(double), typeof(TrackedText),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Tracking
    {
        get => (double)GetValue(TrackingProperty);
        set => SetValue(TrackingProperty, value);
    }
}
