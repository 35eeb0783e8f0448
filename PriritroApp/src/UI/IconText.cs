using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Priritro.App.UI;

/// <summary>
/// Propriété attachée <c>IconText.Kind</c> : applique un glyphe de <see cref="Icons"/> sur un
/// TextBlock ou un ContentControl, dans la bonne police (régulière ou pleine).
/// </summary>
public static class IconText
{
    /// <summary>
    /// The text after "#" is the font family name inside the embedded font files, not a file name.
    /// </summary>
    public static readonly FontFamily Regular =
        new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Priritro Icons");

    public static readonly FontFamily Filled =
        new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Priritro Icons Filled");

    /// <summary>
    /// Defaults to null. OnKindChanged ignores null and empty values, so clearing Kind leaves the
    /// last glyph in place.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached("Kind", typeof(string), typeof(IconText),
            new PropertyMetadata(null, OnKindChanged));

    public static string GetKind(DependencyObject d) => (string)d.GetValue(KindProperty);
    public static void SetKind(DependencyObject d, string value) => d.SetValue(KindProperty, value);

    /// <summary>Le glyphe d'une icône par son nom de champ dans <see cref="Icons"/>.</summary>
    public static string Glyph(string kind) =>
        typeof(Icons).GetField(kind, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string
        ?? throw new ArgumentException($"Icône inconnue : {kind}");

    public static FontFamily FontFor(string kind) =>
        Icons.FilledNames.Contains(kind) ? Filled : Regular;

    /// <summary>Construit un contrôle d'icône prêt à l'emploi.</summary>
    public static TextBlock Make(string kind, double size, Brush? brush = null)
    {
        var text = new TextBlock
        {
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        if (brush is not null) text.Foreground = brush;
        // Set last, since the change handler fills in the text and the font. A null brush leaves
        // the inherited foreground.
        SetKind(text, kind);
        return text;
    }

    /// <summary>
    /// Le glyphe en tracé, pour les endroits où il doit se centrer sur lui-même et rester net
    /// à toutes les tailles (autocomplétion, aide).
    /// </summary>
    public static Path Shape(string kind, double size, Brush brush)
    {
        // The em size of 100 only fixes the outline's scale, since Stretch.Uniform refits it to
        // size. Using the glyph's own outline centres its ink rather than the font's line box.
        var geometry = new FormattedText(Glyph(kind), System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(FontFor(kind), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 100, Brushes.Black, 1)
            .BuildGeometry(new Point());
        // Frozen, so the geometry cannot change after it is handed to the Path.
        geometry.Freeze();
        return new Path
        {
            Data = geometry,
            Fill = brush,
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not string kind || kind.Length == 0) return;
        var glyph = Glyph(kind);
        if (d is TextBlock text)
        {
            text.Text = glyph;
            text.FontFamily = FontFor(kind);
            text.TextWrapping = TextWrapping.NoWrap;
        }
        else if (d is ContentControl content)
        {
            // Elements that are neither TextBlock nor ContentControl are left unchanged.
            content.Content = glyph;
            content.FontFamily = FontFor(kind);
        }
    }
}
