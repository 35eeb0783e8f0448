namespace Priritro.Core.Split;

/// <summary>
/// Panes come in reading order. Dividers start with the Main split, followed by the row splits.
/// </summary>
public sealed record MosaicFrame(IReadOnlyList<Box> Panes, IReadOnlyList<Divider> Dividers);

/// Sizing state for a mosaic: one ratio per split point.
public sealed class MosaicSplits
{
	/// The single split of two panes, and the first split of three.
	public const int Main = 0;

	/// Top row of the stacked pair; Main is then between the rows.
	public const int FirstRow = 1;

	/// Bottom row of the stacked pair.
	public const int SecondRow = 2;

	private readonly double[] _ratios = [0.5, 0.5, 0.5];

	/// Where a split sits, 0..1. Values outside that are clamped; non-finite ones
	/// put the split back in the middle.
	public double this[int split]
	{
		get => _ratios[split];
		set => _ratios[split] = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.5;
	}

	public void Reset() => Array.Fill(_ratios, 0.5);
}

/// The arrangement itself.
public static class MosaicGeometry
{
	/// The smallest pane a split leaves, unless the area is too small for two.
	public const double MinPaneWidth = 160;
	public const double MinPaneHeight = 90;

	/// The panes for a layout of count panes, and the dividers between them.
	public static MosaicFrame Arrange(MosaicLayout layout, int count, MosaicSplits splits, double width, double height, double divider)
	{
		width = Math.Max(0, width);
		height = Math.Max(0, height);
		var panes = new List<Box>();
		var dividers = new List<Divider>();
		if (count <= 0) return new MosaicFrame(panes, dividers);
		if (count == 1) { panes.Add(new Box(0, 0, width, height)); return new MosaicFrame(panes, dividers); }
		switch (layout)
		{
			// Columns and Rows always make one split into two panes, whatever the count.
			case MosaicLayout.Columns: SplitRow(new Box(0, 0, width, height), splits[MosaicSplits.Main], MosaicSplits.Main, divider, panes, dividers); break;
			case MosaicLayout.Rows: SplitColumn(new Box(0, 0, width, height), splits[MosaicSplits.Main], MosaicSplits.Main, divider, panes, dividers); break;
			default:
				var halves = new List<Box>();
				var mainDividers = new List<Divider>();
				// Main cuts the area into a top half and a bottom half, and each half then takes
				// up to two panes. With three panes, for example, the top half is split and the
				// bottom half stays whole.
				SplitColumn(new Box(0, 0, width, height), splits[MosaicSplits.Main], MosaicSplits.Main, divider, halves, mainDividers);
				for (var i = 0; i < halves.Count; i++)
				{
					var panesInHalf = Math.Min(2, (count + 1 - i) / 2);
					if (panesInHalf <= 0) break;
					if (panesInHalf == 1) panes.Add(halves[i]);
					else SplitRow(halves[i], splits[MosaicSplits.FirstRow + i], MosaicSplits.FirstRow + i, divider, panes, dividers);
				}
				// This puts Main's divider ahead of the row dividers added in the loop.
				dividers.InsertRange(0, mainDividers);
				break;
		}
		return new MosaicFrame(panes, dividers);
	}

	/// The area a divider divides.
	public static Box AreaOf(Divider which, double width, double height)
		=> which.Split == MosaicSplits.Main ? new Box(0, 0, width, height)
		                                    : new Box(0, which.Box.Y, width, which.Box.Height);

	/// <summary>
	/// If the span cannot hold two minimum panes, the split sits in the middle whatever the ratio.
	/// Otherwise each side keeps at least min. Example with min 160: a span of 1000 at ratio 0.1
	/// gives 160, not 100, and a span of 300 gives 150.
	/// </summary>
	private static double First(double total, double ratio, double min)
		=> total <= 2 * min ? Math.Round(total / 2) : Math.Clamp(Math.Round(total * ratio), min, total - min);

	private static void SplitRow(Box area, double ratio, int split, double divider,
	                             List<Box> panes, List<Divider> dividers)
	{
		// The divider's thickness comes off first, so left pane, divider and right pane fill the
		// width exactly. Example: width 1006, divider 6, ratio 0.5 gives panes of 500 at x 0 and x
		// 506, with the divider at x 500.
		var span = Math.Max(0, area.Width - divider);
		var left = First(span, ratio, MinPaneWidth);
		panes.Add(area with { Width = left });
		dividers.Add(new Divider(split, Vertical: true, new Box(area.X + left, area.Y, divider, area.Height)));
		panes.Add(area with { X = area.X + left + divider, Width = span - left });
	}

	private static void SplitColumn(Box area, double ratio, int split, double divider,
	                                List<Box> panes, List<Divider> dividers)
	{
		var span = Math.Max(0, area.Height - divider);
		var top = First(span, ratio, MinPaneHeight);
		panes.Add(area with { Height = top });
		dividers.Add(new Divider(split, Vertical: false, new Box(area.X, area.Y + top, area.Width, divider)));
		panes.Add(area with { Y = area.Y + top + divider, Height = span - top });
	}

	/// Where a drag puts a divider, as a ratio of the area it divides.
	public static double Dragged(Divider which, double delta, Box area, double divider)
	{
		var span = (which.Vertical ? area.Width : area.Height) - divider;
		if (span <= 0) return 0.5;
		var origin = which.Vertical ? which.Box.X - area.X : which.Box.Y - area.Y;
		// This uses the same clamp as Arrange, so a drag past a minimum stops there. Example: span
		// 1000, divider at 500, delta -400 gives 100, which is held at 160, so 0.16.
		return First(span, (origin + delta) / span, which.Vertical ? MinPaneWidth : MinPaneHeight) / span;
	}
}
