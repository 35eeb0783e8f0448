using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Priritro.App.UI;

/// <summary>
/// The type scale (Apple's macOS names) multiplied by <c>Font.Scale</c>. Each
/// getter reads the current value of its application resource.
/// </summary>
internal static class Typo
{
    public static double Body => Get("Font.Body");
    public static double Callout => Get("Font.Callout");
    public static double Subheadline => Get("Font.Subheadline");
    public static double Caption => Get("Font.Caption");
    public static double Ribbon => Get("Font.Ribbon");
    public static double Title3 => Get("Font.Title3");
    public static double Title2 => Get("Font.Title2");
    public static double Title => Get("Font.Title");
    public static double LargeTitle => Get("Font.LargeTitle");
    public static double MonoSmall => Get("Font.MonoSmall");
    public static double MonoCallout => Get("Font.MonoCallout");
    public static double MonoSummary => Get("Font.MonoSummary");
    public static double MonoPrompt => Get("Font.MonoPrompt");

    /// <summary>A Mac size, multiplied by the scale level — for the code that
    /// computes a size by hand.</summary>
    public static double Mac(double points)
        => Math.Round(points * Get("Font.Scale"), 2);

    /// <summary>
    /// Unboxes the resource on every call, so a changed scale is picked up at once. A missing key
    /// or a non-double value throws.
    /// </summary>
    private static double Get(string key)
        => (double)Application.Current.FindResource(key)!;

    /// <summary>Converts a font size and family into the line height.</summary>
    public static IMultiValueConverter LineHeightConverter { get; } = new LineHeightFromFont();

    /// <summary>
    /// Line height in Inter, from the font's own line spacing — never a
    /// coefficient — applied to the unscaled Mac size.
    /// </summary>
    private sealed class LineHeightFromFont : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values is [double size, FontFamily family])
                return LineHeight(size, family);
            // Returns NaN while a binding has not yet produced a double and a FontFamily, for
            // example an unset value.
            return double.NaN;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// NaN, which WPF reads as automatic line height, for any family without "#Inter" in its
    /// source.
    /// </summary>
    public static double LineHeight(double size, FontFamily family)
    {
        if (family?.Source.Contains("#Inter", StringComparison.Ordinal) != true)
            return double.NaN;
        // Fallback when no resource matches: undo the scale arithmetically.
        double points = size / Get("Font.Scale");
        foreach (var (key, value) in MacSizes)
        {
            // Sizes are rounded to 2 decimals by Mac, hence the tolerance. If Body at scale 1.1 is
            // 14.3, it maps back to exactly 13 points, and the line height is 13 × LineSpacing.
            // The first matching key wins.
            if (Math.Abs(Get(key) - size) < 0.005)
            {
                points = value;
                break;
            }
        }
        return points * family.LineSpacing;
    }

    private static readonly (string Key, double Points)[] MacSizes =
    [
        ("Font.Body", 13), ("Font.Callout", 12), ("Font.Subheadline", 11),
        ("Font.Caption", 10), ("Font.Ribbon", 10.5), ("Font.Field", 14),
        ("Font.Title3", 15), ("Font.Title2", 17), ("Font.Title", 22),
        ("Font.LargeTitle", 26), ("Font.HomeTitle", 34),
    ];
}
