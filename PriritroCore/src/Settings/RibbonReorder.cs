namespace Priritro.Core.Settings;

/// <summary>
/// Drag-and-drop reordering of the ribbon (SPEC.md 5.8). Pure geometry + list logic :
/// given each slot's measured width and the drag's horizontal translation, it decides
/// where the dragged slot would land ; and given a direction and endpoints it shifts the
/// neighbours aside for the preview and finally reorders the list. Offsets follow WPF
/// <c>TranslateTransform.X</c> semantics (rightward non-negative).
/// </summary>
public static class RibbonReorder
{
    /// <summary>The x coordinate where the slot at <paramref name="index"/> starts.</summary>
    public static double Start(IReadOnlyList<double> slots, int index)
    {
        double sum = 0;
        // An index past the end sums every slot; a negative index gives 0.
        for (int i = 0; i < index && i < slots.Count; i++) sum += slots[i];
        return sum;
    }

    /// <summary>The full width of the reorderable zone.</summary>
    public static double Total(IReadOnlyList<double> slots) => Start(slots, slots.Count);

    /// <summary>
    /// The index the dragged slot would land at if dropped now: the slot whose width band
    /// contains its centre (origin + width/2 + translation), clamped to the zone.
    /// </summary>
    public static int TargetIndex(int from, double translation, IReadOnlyList<double> slots)
    {
        int count = slots.Count;
        // An empty zone or out-of-range origin yields index 0.
        if (count <= 0 || from < 0 || from >= count) return 0;
        // E.g. slots [40, 60, 50], from 0, translation 70: centre 20 + 70 = 90, bounds 40 then
        // 100, so index 1.
        double center = Start(slots, from) + slots[from] / 2.0 + translation;
        double bound = 0;
        for (int i = 0; i < count; i++)
        {
            bound += slots[i];
            // A centre left of the zone lands in slot 0; one past the end falls through to the
            // last slot.
            if (center < bound) return i;
        }

        return count - 1;
    }

    /// <summary>
    /// The dragged slot's own offset: its physical origin shifts by the translation, but
    /// stays clamped inside the zone.
    /// </summary>
    public static double DraggedOffset(int from, double translation, IReadOnlyList<double> slots)
    {
        if (from < 0 || from >= slots.Count) return 0;
        double origin = Start(slots, from);
        // Keeps the slot's left edge at or after 0 and its right edge at or before Total. E.g.
        // [40, 60, 50], from 1: translation limited to -40..50.
        return Math.Min(Math.Max(translation, -origin), Total(slots) - slots[from] - origin);
    }

    /// <summary>
    /// The preview offset of the slot at <paramref name="index"/> while the dragged slot is
    /// hovering at <paramref name="target"/>: the slots between shift one slot-width toward
    /// the vacated place, leaving the target free.
    /// </summary>
    public static double Offset(int index, int dragging, int target, IReadOnlyList<double> slots)
    {
        if (dragging < 0 || dragging >= slots.Count) return 0;
        // Moving right, the slots from just after the dragged one up to the target shift left by
        // the dragged width.
        if (dragging < target && index > dragging && index <= target) return -slots[dragging];
        // Moving left, the slots from the target up to just before the dragged one shift right by
        // the dragged width.
        if (dragging > target && index < dragging && index >= target) return slots[dragging];
        return 0;
    }

    /// <summary>
    /// Where the dragged slot lands once shifting has finished: its neighbours are back at
    /// nominal offsets, so the slot simply sits at its target origin — a signed delta from
    /// its drag-start origin, to animate before reordering (the swap is then instantaneous).
    /// </summary>
    public static double DropOffset(int from, int to, IReadOnlyList<double> slots)
    {
        if (from < 0 || from >= slots.Count || to < 0 || to >= slots.Count || from == to) return 0;
        double target = 0;
        // Sums the widths of the other slots before the landing place; moving right, the target
        // slot itself is included. E.g. [40, 60, 50]: 0 to 2 gives 110, and 2 to 0 gives 0 - 90 =
        // -90.
        for (int i = 0; i < slots.Count && (i < to || (i == to && to > from)); i++)
            if (i != from) target += slots[i];
        return target - Start(slots, from);
    }

    /// <summary>The list reordered by moving the item from <c>from</c> to <c>to</c>.</summary>
    public static List<T> Moved<T>(IReadOnlyList<T> items, int from, int to)
    {
        List<T> list = items.ToList();
        // Invalid or equal indices return an unchanged copy, never the caller's list.
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return list;
        T item = list[from];
        // After removal, inserting at to leaves the item at index to in both directions, e.g. [a,
        // b, c] with 0 to 2 gives [b, c, a].
        list.RemoveAt(from);
        list.Insert(to, item);
        return list;
    }
}
