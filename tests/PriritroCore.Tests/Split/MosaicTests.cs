using Priritro.Core.Split;

namespace Priritro.Core.Tests.Split;

public class MosaicTests
{
    [Fact]
    public void ArrangesTwoOrThreePanesInAGridWithTheirDividers()
    {
        var frame = MosaicGeometry.Arrange(MosaicLayout.Grid, 3, new MosaicSplits(), 1001, 601, 1);

        Assert.Equal([new Box(0, 0, 500, 300), new Box(501, 0, 500, 300), new Box(0, 301, 1001, 300)], frame.Panes);
        Assert.Equal([new Divider(MosaicSplits.Main, false, new Box(0, 300, 1001, 1)), new Divider(MosaicSplits.FirstRow, true, new Box(500, 0, 1, 300))], frame.Dividers);
        // Two panes in a grid take one half each.
        Assert.Equal([new Box(0, 0, 1001, 300), new Box(0, 301, 1001, 300)],
            MosaicGeometry.Arrange(MosaicLayout.Grid, 2, new MosaicSplits(), 1001, 601, 1).Panes);
        // Dragging the column divider far left stops at the smallest pane width.
        var row = frame.Dividers[1];
        Assert.Equal(0.16, MosaicGeometry.Dragged(row, -400, MosaicGeometry.AreaOf(row, 1001, 601), 1), 2);
    }

    [Fact]
    public void ChoosesAddsAndRemovesTabs()
    {
        Assert.Null(Mosaic.Choose([7], 7, MosaicLayout.Columns));
        // Two panes hold the first tab and the selected one.
        var pair = Mosaic.Choose([1, 2, 3], 3, MosaicLayout.Columns)!;
        Assert.Equal([1, 3], pair.TabIds);

        // A full pair grows into a grid.
        var grid = Mosaic.Adding(pair, 4, 4)!;
        Assert.Equal(MosaicLayout.Grid, grid.Layout);
        Assert.Equal([1, 3, 4], grid.TabIds);
        Assert.Equal([1, 4], grid.Removing(3)!.TabIds);
        Assert.Null(pair.Removing(1));
        Assert.Null(Mosaic.Adding(null, 4, 4));
        Assert.Equal(MosaicLayout.Grid, Mosaic.DefaultLayout(3));
    }
}
