namespace Priritro.Core.Split;

/// The ways a mosaic places its panes.
public enum MosaicLayout
{
	/// Two panes side by side.
	Columns,
	/// Two panes one above the other.
	Rows,
	/// Up to four panes, two rows of two.
	Grid,
}

/// A pane rectangle, in the host's units.
public readonly record struct Box(double X, double Y, double Width, double Height)
{
	/// Where the box ends on the right and at the bottom.
	public double Right => X + Width;
	public double Bottom => Y + Height;
}

/// A draggable bar between panes: the split it moves, its direction and where it sits.
public sealed record Divider(int Split, bool Vertical, Box Box);

/// A layout as the ribbon offers it, under its (untranslated) name.
public sealed record MosaicPreset(MosaicLayout Layout, string Name);

/// The layouts on offer and how many panes each holds.
public static class MosaicLayouts
{
	public static IReadOnlyList<MosaicPreset> All { get; } =
	[
		new(MosaicLayout.Columns, "Colonnes"),
		new(MosaicLayout.Rows, "Lignes"),
		new(MosaicLayout.Grid, "Grille"),
	];

	/// Columns and Rows make one split; the grid holds two rows of two.
	public static int Capacity(MosaicLayout layout) => layout == MosaicLayout.Grid ? 4 : 2;
}

/// The tabs a mosaic shows, by tab number in pane order, and their layout.
public sealed class Mosaic : IEquatable<Mosaic>
{
	private Mosaic(MosaicLayout layout, IReadOnlyList<int> tabIds) => (Layout, TabIds) = (layout, tabIds);

	public MosaicLayout Layout { get; }
	public IReadOnlyList<int> TabIds { get; }

	/// More than two tabs go in a grid, otherwise in columns.
	public static MosaicLayout DefaultLayout(int count) => count > 2 ? MosaicLayout.Grid : MosaicLayout.Columns;

	/// The first tabs that fit the layout, the selected one kept among them; null under two tabs.
	public static Mosaic? Choose(IReadOnlyList<int> candidates, int? selected, MosaicLayout layout)
	{
		var tabs = candidates.Distinct().ToList();
		if (tabs.Count < 2) return null;
		var capacity = MosaicLayouts.Capacity(layout);
		var taken = tabs.Take(capacity).ToList();
		if (selected is { } keep && tabs.Contains(keep) && !taken.Contains(keep)) taken[^1] = keep;
		return new Mosaic(layout, taken);
	}

	/// The mosaic with tab added: a full pair becomes a grid; null when there is no mosaic or the grid is full.
	public static Mosaic? Adding(Mosaic? current, int tab, int? selected)
	{
		if (current is null) return null;
		if (current.Contains(tab)) return current;
		var layout = current.TabIds.Count < MosaicLayouts.Capacity(current.Layout) ? current.Layout : MosaicLayout.Grid;
		if (current.TabIds.Count >= MosaicLayouts.Capacity(layout)) return null;
		return new Mosaic(layout, [.. current.TabIds, tab]);
	}

	/// The mosaic without tab; null when fewer than two tabs would be left.
	public Mosaic? Removing(int tab)
	{
		var rest = TabIds.Where(t => t != tab).ToList();
		return rest.Count < 2 ? null : new Mosaic(Layout, rest);
	}

	public bool Contains(int? tab) => tab is { } t && TabIds.Contains(t);

	public bool Equals(Mosaic? other) => other is not null && Layout == other.Layout && TabIds.SequenceEqual(other.TabIds);
	public override bool Equals(object? obj) => Equals(obj as Mosaic);
	public override int GetHashCode() => HashCode.Combine(Layout, TabIds.Count);
	public override string ToString() => $"{Layout} [{string.Join(", ", TabIds)}]";
}
