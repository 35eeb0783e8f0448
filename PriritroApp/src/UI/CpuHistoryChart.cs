/*
 * Draws a right-aligned bar history of percentages on a black rounded tile, with faint gridlines
 * at quarter heights. Setting Values copies the input and requests a redraw, and OnRender reads
 * that copy into sixty fixed slots.
 */
using System.Windows;
using System.Windows.Media;

namespace Priritro.App.UI;

public sealed class CpuHistoryChart : FrameworkElement
{
    private static readonly Pen Border = FrozenPen(Color.FromArgb(38, 255, 255, 255), 0.5);
    private IReadOnlyList<double> _values = Array.Empty<double>();

    public CpuHistoryChart()
    {
        Width = 64;
        Height = 18;
        VerticalAlignment = VerticalAlignment.Center;
        AppTheme.Follow(this, InvalidateVisual);
    }

    public IReadOnlyList<double> Values
    {
        get => _values;
        // ToArray snapshots the caller's list, so later edits to that list show only when Values
        // is set again.
        set { _values = value.ToArray(); InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = Width;
        var height = Height;
        var frame = new Rect(0, 0, width, height);
        // The clip is popped before the border is drawn, so the rounded stroke isn't cut by it.
        dc.PushClip(new RectangleGeometry(frame, radiusX: 2, radiusY: 2));
        dc.DrawRectangle(Brushes.Black, null, frame);
        var green = AppTheme.Color("Sys.Green");
        var grid = Frozen(Color.FromArgb(45, green.R, green.G, green.B));
        foreach (var line in new[] { 0.25, 0.5, 0.75 })
            dc.DrawRectangle(grid, null, new Rect(0, height * (1 - line), width, 0.5));

        var slot = width / 60;
        for (var index = 0; index < _values.Count; index++)
        {
            var value = Math.Min(100, Math.Max(0, _values[index]));
            // The last value lands in slot 59. Three values fill slots 57 to 59, and with more
            // than sixty the earliest fall left of the clip.
            var slotIndex = 60 - _values.Count + index;
            var barHeight = Math.Max(1, value / 100 * height);
            // A value of 50 gives 0.775 opacity, or alpha 198. A value of zero still draws at
            // alpha 140.
            var alpha = (byte)Math.Round(255 * (0.55 + 0.45 * Math.Min(1, value / 100)));
            dc.DrawRectangle(Frozen(Color.FromArgb(alpha, 51, 217, 77)), null, new Rect(slotIndex * slot, height - barHeight, Math.Max(1, slot - 0.2), barHeight));
        }
        dc.Pop();
        dc.DrawRoundedRectangle(null, Border, new Rect(0.25, 0.25, width - 0.5, height - 0.5), 2, 2);
    }

    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen FrozenPen(Color c, double thickness) { var p = new Pen(Frozen(c), thickness); p.Freeze(); return p; }
}
