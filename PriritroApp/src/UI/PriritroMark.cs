/*
 * Renders the brand mark inside the largest centered square that fits, driven by a Progress value
 * clamped to [0,1]. The window outline traces over 0–0.30, the dots over 0.22–0.42, and the stem
 * over 0.30–0.58. Leaves start at 0.52 and are staggered by 0.06 each. Branch geometry lives in
 * normalized coordinates and passes through BranchPoint, which compacts, tilts and shifts it, and
 * then through Map, which converts it to pixels. Progress is registered with AffectsRender, so
 * each change redraws the mark.
 */
using System.Windows;
using System.Windows.Media;

namespace Priritro.App.UI;

public sealed class PriritroMark : FrameworkElement
{
    // Window first, then the branch, then the leaves one after the other.
    // All phases derive from Progress, so they replay when it returns to 0.
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(PriritroMark),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Out-of-range values are accepted here; OnRender clamps them before use.
    /// </summary>
    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }
    // Coordinates are normalized to the side of the mark.
    static readonly Rect WindowRect = new(0.17, 0.20, 0.66, 0.60);
    /// <summary>
    /// Base is the pivot for the branch's compaction and rotation; Shift is added after rotating.
    /// </summary>
    static readonly Point Base = new(0.500, 0.760);
    static readonly Vector Shift = new(-0.0742, -0.0424);
    /// <summary>
    /// These are the control points of the stem's cubic Bézier, in unrotated branch space.
    /// </summary>
    static readonly Point StemStart = new(0.500, 0.740);
    static readonly Point StemC1 = new(0.480, 0.620);
    static readonly Point StemC2 = new(0.530, 0.500);
    static readonly Point StemEnd = new(0.520, 0.380);
    // Stem and leaves go through BranchPoint: compaction and tilt pivot around `Base`.
    const double TitleBarHeight = 0.085;
    /// <summary>
    /// The tilt is 0.15π rad, about 27°. It is applied both to branch points and to each leaf's own
    /// rotation, so the leaves stay aligned with the stem.
    /// </summary>
    const double Tilt = Math.PI * 0.15;
    const double Scale = 0.84; // uniform compaction around `Base`
    static readonly Leaf[] Leaves = BuildLeaves();

    /// <summary>
    /// Array order matters, because the index sets each leaf's start time in LeafGrowth: pairs grow
    /// bottom to top, left before right, and the tip leaf grows last. The left leaf sits 1.05r left
    /// of the pair's x with Tone 1; the right leaf sits 1.05r right and 0.010 higher with Tone 0.
    /// For the first pair that gives (0.4215, 0.660) and (0.5685, 0.650). The tip leaf points
    /// straight up.
    /// </summary>
    static Leaf[] BuildLeaves()
    {
        List<Leaf> leaves = [];
        // Pairs (left leaf, lighter right leaf), each leaning 0.25 rad off the horizontal.
        const double lean = 0.25;
        (double Y, double X, double R)[] pairs =
        {
            (0.660, 0.495, 0.070), (0.530, 0.512, 0.060), (0.420, 0.522, 0.050),
        };
        foreach ((double y, double x, double r) in pairs)
        {
            leaves.Add(new Leaf(new Point(x - r * 1.05, y), r, Math.PI - lean, 1));
            leaves.Add(new Leaf(new Point(x + r * 1.05, y - 0.010), r, lean, 0));
        }
        leaves.Add(new Leaf(new Point(0.525, 0.330), 0.045, -Math.PI / 2d, 0));
        return [.. leaves];
    }

    /// <summary>
    /// Angles turn clockwise on screen because y grows downward. For example, Base maps to (0.4258,
    /// 0.7176), and StemEnd compacts to (0.0168, −0.3192) around Base, then rotates and shifts to
    /// about (0.586, 0.441).
    /// </summary>
    static Point BranchPoint(Point p)
    {
        // Compaction around Base, then tilt and shift toward the window center.
        double x = (p.X - Base.X) * Scale, y = (p.Y - Base.Y) * Scale;
        return new Point(
            Base.X + Shift.X + x * Math.Cos(Tilt) - y * Math.Sin(Tilt),
            Base.Y + Shift.Y + x * Math.Sin(Tilt) + y * Math.Cos(Tilt));
    }

    /// <summary>
    /// Remaps [low, high] onto [0, 1] and clamps the result. For example,
    /// Ramp(0.15, 0, 0.30) = 0.5.
    /// </summary>
    static double Ramp(double x, double low, double high) => Math.Min(1, Math.Max(0, (x - low) / (high - low)));

    /// <summary>
    /// Each leaf ramps over 0.20 of progress, starting at 0.52 + 0.06·index, and returns exactly 0
    /// before its start. At index 0 and progress 0.62, u = 0.5 and growth ≈ 1.088, above final
    /// size. Growth settles at 1 once u reaches 1.
    /// </summary>
    static double LeafGrowth(int index, double progress)
    {
        double start = 0.52 + 0.06 * index;
        double u = Math.Min(1, Math.Max(0, (progress - start) / 0.20));
        // back.out overshoot (1.7): leaves swing past their final size.
        return u == 0 ? 0 : 1 + 2.70158 * Math.Pow(u - 1, 3) + 1.70158 * Math.Pow(u - 1, 2);
    }

    /// <summary>
    /// Opacity is clamped and converted to an alpha byte, replacing the color's own alpha. For
    /// example, 0.55 gives Math.Round(140.25), which is 140.
    /// </summary>
    static SolidColorBrush Frozen(Color color, double opacity = 1)
    {
        SolidColorBrush brush = new(Color.FromArgb((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    /// <param name="length">Receives the perimeter of the rounded outline, traced clockwise from its top-left corner.</param>
    static PathGeometry RoundedFrame(Rect r, double radius, out double length)
    {
        // The figure is closed and filled, so the same geometry serves for the faint fill and for
        // the outline stroke.
        PathFigure figure = new()
        {
            StartPoint = new Point(r.Left + radius, r.Top),
            IsClosed = true,
            IsFilled = true,
        };
        Size corner = new(radius, radius);
        figure.Segments.Add(new LineSegment(new Point(r.Right - radius, r.Top), true));
        figure.Segments.Add(new ArcSegment(new Point(r.Right, r.Top + radius), corner, 0, false, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(new Point(r.Right, r.Bottom - radius), true));
        figure.Segments.Add(new ArcSegment(new Point(r.Right - radius, r.Bottom), corner, 0, false, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(new Point(r.Left + radius, r.Bottom), true));
        figure.Segments.Add(new ArcSegment(new Point(r.Left, r.Bottom - radius), corner, 0, false, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(new Point(r.Left, r.Top + radius), true));
        figure.Segments.Add(new ArcSegment(new Point(r.Left + radius, r.Top), corner, 0, false, SweepDirection.Clockwise, true));
        // The four straight sides lose 2·radius each, which gives 2(w+h) − 8r, and the four
        // quarter arcs add one full circle, 2πr. With w=0.66, h=0.60 and r=0.05, this is 2.52 −
        // 0.40 + 0.314 ≈ 2.434.
        length = 2 * (r.Width + r.Height) - 8 * radius + 2 * Math.PI * radius;
        PathGeometry geometry = new([figure]);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Samples the curve at 97 points and accumulates chord lengths as an approximate arc length.
    /// It then strokes an open polyline up to that fraction of the total length, so the stem grows
    /// at an even speed along its length rather than evenly in t. The last segment is cut by linear
    /// interpolation. The span guard avoids dividing by zero when two samples coincide. A fraction
    /// of 0 yields a zero-length figure at pts[0], and a fraction of 1 ends exactly at pts[N].
    /// </summary>
    static StreamGeometry TrimmedBezier(Point p0, Point p1, Point p2, Point p3, double fraction)
    {
        const int N = 96;
        Point[] pts = new Point[N + 1];
        double[] dist = new double[N + 1];
        for (int i = 0; i <= N; i++)
        {
            double t = i / (double)N, u = 1 - t;
            pts[i] = new Point(
                u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y);
            if (i > 0) dist[i] = dist[i - 1] + (pts[i] - pts[i - 1]).Length;
        }
        double limit = dist[N] * fraction;
        StreamGeometry geometry = new();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            // The figure is neither filled nor closed: it is only an open stroke.
            ctx.BeginFigure(pts[0], false, false);
            for (int i = 1; i <= N; i++)
            {
                if (dist[i] >= limit)
                {
                    double span = dist[i] - dist[i - 1];
                    double partial = span <= 0 ? 0 : (limit - dist[i - 1]) / span;
                    ctx.LineTo(pts[i - 1] + (pts[i] - pts[i - 1]) * partial, true, true);
                    break;
                }
                ctx.LineTo(pts[i], true, true);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The mark is drawn in a square the size of the smaller dimension, centered in the
        // element. A zero or negative size draws nothing.
        double side = Math.Min(ActualWidth, ActualHeight);
        if (side <= 0)
            return;
        double p = Math.Clamp(Progress, 0, 1);
        Point origin = new((ActualWidth - side) / 2, (ActualHeight - side) / 2);
        Point Map(Point n) => new(origin.X + n.X * side, origin.Y + n.Y * side);
        Rect window = new(origin.X + WindowRect.X * side, origin.Y + WindowRect.Y * side,
            WindowRect.Width * side, WindowRect.Height * side);

        // Window: faint fill, thin rounded outline traced progressively, and title line.
        double appear = Ramp(p, 0, 0.30);
        // The window fill fades in with appear, while the outline and title line are traced
        // proportionally.
        if (appear > 0)
        {
            double radius = side * 0.05;
            double outlineWidth = side * 0.012;
            PathGeometry outline = RoundedFrame(window, radius, out double perimeter);
            dc.DrawGeometry(Frozen(Colors.White, 0.06 * appear), null, outline);
            Pen framePen = new(Frozen(BrandColors.Leaf, 0.55), outlineWidth) { LineJoin = PenLineJoin.Round };
            if (appear < 1)
                framePen.DashStyle = new DashStyle([perimeter * appear / outlineWidth, perimeter / outlineWidth + 1], 0);
            dc.DrawGeometry(null, framePen, outline);
            // The title-bar line sits TitleBarHeight below the window top and extends left to
            // right as appear grows.
            double titleY = window.Top + TitleBarHeight * side;
            dc.DrawLine(new Pen(Frozen(BrandColors.Leaf, 0.35), side * 0.008),
                new Point(window.Left, titleY), new Point(window.Left + window.Width * appear, titleY));
        }

        // Traffic-light dots in soft tones.
        uint[] dots = [0xE08A78, 0xE3C98A, 0x8FCB9B];
        // Dot i grows its diameter over a 0.12-wide ramp starting at 0.22 + 0.04i, so the third
        // dot is complete at 0.42. The packed 0xRRGGBB value is split into bytes by shifting, and
        // each cast keeps only the low 8 bits.
        for (int i = 0; i < dots.Length; i++)
        {
            double v = Ramp(p, 0.22 + 0.04 * i, 0.34 + 0.04 * i);
            if (v <= 0) continue;
            double diameter = side * 0.025 * v;
            Point center = new(window.Left + side * (0.0475 + 0.04 * i), window.Top + side * 0.0425);
            dc.DrawEllipse(Frozen(Color.FromRgb((byte)(dots[i] >> 16), (byte)(dots[i] >> 8), (byte)dots[i])), null,
                center, diameter / 2, diameter / 2);
        }

        // Stem: the stroke grows along its curve once the window is drawn.
        double stemFill = Ramp(p, 0.30, 0.58);
        // The stem begins exactly when the window outline completes, at 0.30. Its pen width is
        // multiplied by Scale to match the compacted branch.
        if (stemFill > 0)
        {
            StreamGeometry curve = TrimmedBezier(Map(BranchPoint(StemStart)), Map(BranchPoint(StemC1)),
                Map(BranchPoint(StemC2)), Map(BranchPoint(StemEnd)), stemFill);
            dc.DrawGeometry(null, new Pen(Frozen(BrandColors.Stem), side * 0.026 * Scale)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            }, curve);
        }

        // One frozen vein brush is shared by every leaf.
        Brush centerVein = Frozen(BrandColors.Deep, 0.22);
        for (int i = 0; i < Leaves.Length; i++)
        {
            Leaf leaf = Leaves[i];
            double growth = LeafGrowth(i, p);
            // Leaves with negligible growth are skipped, which also covers leaves whose start has
            // not been reached.
            if (growth <= 0.001)
                continue;

            // Growth multiplies the radius, so the back-out overshoot briefly draws leaves larger
            // than their final size.
            double radius = leaf.Radius * Scale * side * growth;
            Point center = Map(BranchPoint(leaf.Center));
            // The translate is pushed before the rotate, so each leaf rotates about its own center
            // and is then drawn at the local origin. The angle adds Tilt and is converted from
            // radians to degrees.
            dc.PushTransform(new TranslateTransform(center.X, center.Y));
            dc.PushTransform(new RotateTransform((leaf.Angle + Tilt) * 180 / Math.PI));
            (Color head, Color tail) = leaf.Tone == 0
                ? (BrandColors.LeafLight, BrandColors.Leaf)
                : (BrandColors.Leaf, BrandColors.LeafDark);
            // The gradient runs diagonally across the leaf's local bounding box in absolute units,
            // so it follows the rotated leaf.
            LinearGradientBrush fill = new(head, tail, new Point(-radius, -radius), new Point(radius, radius))
            {
                MappingMode = BrushMappingMode.Absolute,
            };
            fill.Freeze();
            // The leaf is a slightly elongated ellipse, 1.08r by 0.94r. Its vein runs from −r to
            // 0.8r, with a width that never drops below 0.6.
            dc.DrawEllipse(fill, null, new Point(0, 0), radius * 1.08, radius * 0.94);
            dc.DrawLine(new Pen(centerVein, Math.Max(0.6, radius * 0.05)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                new Point(-radius, 0), new Point(radius * 0.8, 0));
            // The two pops undo the rotate and translate pushed for this leaf, keeping the
            // transform stack balanced.
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>
    /// Center and Radius are in unrotated normalized branch space, and Angle is in radians. Tone 0
    /// selects the lighter gradient and any other value the darker one.
    /// </summary>
    readonly record struct Leaf(Point Center, double Radius, double Angle, int Tone);
}
