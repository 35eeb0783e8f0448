namespace Priritro.Core.Sessions;

// The geometry of dragging a session tab to reorder the strip: whether the cursor has left the bar far
// enough to tear the tab off into its own window, and where a same-bar drop lands its neighbours. Pure so
// the gesture logic is testable without driving the UI's mouse pipeline. The UI still seeds the positions
// (where each tab is, in the drag surface's coordinates) and moves the actual tabs from the returned list.
public static class TabReorder
{
    // How far past the bar's edge the cursor must travel before the drag becomes "tear off into its own
    // window" rather than "reorder" — a small dead zone so a slight vertical wobble doesn't flip the mode.
    public const double LeaveMargin = 8;

    // How close to either end of the bar the cursor has to get before the strip starts scrolling toward it
    // — the band at each end where the cursor reads as implicitly asking for that way. Shrunk when the bar
    // is narrower than twice the band, so the two bands never overlap.
    public const double AutoScrollZone = 36;

    // The auto-scroll never jumps a fixed distance — it ramps from a crawl (the instant the cursor touches
    // the band) up to this full-tilt step (at the very edge of the window), so you can slow it down by
    // easing the cursor toward the middle of the band and speed it up by going further out.
    public const double AutoScrollMaxStep = 18;

    // Whether the cursor has left the bar (above or below its height) by more than the margin, or left the
    // window itself (past a side edge or the top/bottom of the window).
    public static bool Detaches(double barY, double barHeight, double windowX, double windowY,
        double windowWidth, double windowHeight, double margin = LeaveMargin) =>
        barY < -margin || barY > barHeight + margin
        || windowX < 0 || windowY < 0 || windowX > windowWidth || windowY > windowHeight;

    // Where a tab dropped at floating point x (in the same surface as otherCenters lives) should be
    // inserted, among its siblings' own centres: every centre to the left pushes it one index right.
    public static int DropIndex(IEnumerable<double> otherCenters, double x) =>
        otherCenters.Count(center => center < x);

    // The new order with `dragged` moved to `dropIndex` (clamped into range), or null when it's already
    // there / not in the order at all — so the caller can skip rebuilding an unchanged strip.
    public static List<T>? Move<T>(IReadOnlyList<T> order, T dragged, int dropIndex) where T : class
    {
        // The tab is found by reference, so an equal but distinct item counts as absent and gives
        // null.
        var fromIndex = -1;
        for (var i = 0; i < order.Count; i++)
        {
            if (ReferenceEquals(order[i], dragged)) { fromIndex = i; break; }
        }

        if (fromIndex < 0)
        {
            return null;
        }

        var without = order.Where(t => !ReferenceEquals(t, dragged)).ToList();
        // dest indexes the list without the dragged tab, which matches DropIndex counting only the
        // other centres. The valid range is therefore 0 to the original Count minus 1.
        var dest = Math.Clamp(dropIndex, 0, without.Count);
        // Reinserting at the old index rebuilds the same order. Dragging B of [A,B,C] to 1 gives
        // [A,C], then [A,B,C] again.
        if (dest == fromIndex)
        {
            return null;
        }

        without.Insert(dest, dragged);
        return without;
    }

    // Which sibling takes over once `closed` is gone: the one that sat left of it (or, closing the first
    // tab, the new first one). Null when `closed` was the only one left — nothing to switch to.
    public static T? NeighbourAfterClose<T>(IReadOnlyList<T> order, T closed) where T : class
    {
        var closedIndex = -1;
        for (var i = 0; i < order.Count; i++)
        {
            if (ReferenceEquals(order[i], closed)) { closedIndex = i; break; }
        }

        // A closedIndex of -1 (not found) and a closedIndex of 0 both clamp to 0, so the first
        // remaining tab takes over.
        var remaining = order.Where(t => !ReferenceEquals(t, closed)).ToList();
        // Closing C in [A,B,C] gives index 2, so remaining[1] is B. The Count check runs first
        // because Clamp throws when max is below min.
        return remaining.Count == 0 ? null : remaining[Math.Clamp(closedIndex - 1, 0, remaining.Count - 1)];
    }

    // The strip's horizontal offset after a mouse wheel turn: a turn up (positive delta) scrolls left, a
    // turn down scrolls right, clamped to the strip's real overflow.
    public static double WheelOffset(double offset, int wheelDelta, double extentWidth, double viewportWidth) =>
        Math.Clamp(offset - wheelDelta, 0, Math.Max(0, extentWidth - viewportWidth));

    // One tick of the auto-scroll: how much to add to the strip's HorizontalOffset when the cursor is at x
    // within a viewport of viewportWidth, with the strip currently offset that far in and extentWidth
    // wide — or 0 when the cursor's in the middle or there's nowhere left to scroll. The step ramps
    // linearly from a crawl (2 per tick) at the inner border of the band up to maxStep at the window's
    // edge. The band is clamped to half the viewport so the two bands never overlap, and the result is
    // clamped so the offset stays within the strip's real overflow.
    // zone / maxStep defaults exist so the math is testable with small round numbers.
    public static double AutoScrollStep(double x, double offset, double extentWidth, double viewportWidth,
        double zone = AutoScrollZone, double maxStep = AutoScrollMaxStep)
    {
        // Depth 0 gives 2 and depth zone gives maxStep. With zone 36 and maxStep 18, depth 18
        // gives 10. The clamp holds maxStep once the cursor is past the window edge. This reads
        // zone after the shrink below, because the local function captures the variable.
        double Strength(double depth) => Math.Clamp(2 + (depth / zone * (maxStep - 2)), 2, maxStep);

        var maxOffset = Math.Max(0, extentWidth - viewportWidth);
        // This also keeps the halving below from producing a zero or negative band.
        if (maxOffset <= 0 || viewportWidth <= 0)
        {
            return 0;
        }

        // A viewport of 50 shrinks a 36 band to 25.
        zone = Math.Min(zone, viewportWidth / 2);
        // A band only scrolls when there is still room in that direction.
        var step = x < zone && offset > 0
            ? -Strength(zone - x)
            : x > viewportWidth - zone && offset < maxOffset
                ? Strength(x - (viewportWidth - zone))
                : 0;
        // Returns only the delta that fits: offset 5 with a step of -10 gives -5.
        return Math.Clamp(offset + step, 0, maxOffset) - offset;
    }
}
