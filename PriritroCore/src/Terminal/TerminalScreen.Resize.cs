/*
 * Reflows the main buffer to the new width. Lines chained by Wrapped flags are concatenated into
 * one run of cells, with the cursor's offset in that run noted, and the run is then cut into rows
 * of the new width. The main buffer is trimmed or padded so the cursor's row stays on screen,
 * while the alternate screen is copied clipped. Finally, the dimensions are updated, history is
 * trimmed, and the scroll region and tab stops are reset.
 */
namespace Priritro.Core.Terminal;

public sealed partial class TerminalScreen
{
    /// <summary>Resizes the screen, rejoining and re-wrapping lines that were wrapped so the cursor stays
    /// with the text around it.</summary>
    public void Resize(int columns, int rows)
    {
        columns = Math.Max(1, columns);
        rows = Math.Max(1, rows);
        if (columns == Columns && rows == Rows) return;

        // -1 means the cursor is not in the main buffer, so no row's cursor offset is tracked.
        int cursorLine = _onAlt ? -1 : ScreenStart + _y;

        // Rejoin wrapped runs of the main buffer into logical lines, remembering where the cursor lands.
        List<Line> rejoined = [];
        int newLine = 0, newColumn = 0;
        int run = 0;
        while (run < _main.Count)
        {
            int end = run;
            while (end < _main.Count - 1 && _main[end].Wrapped) end++;
            List<Cell> cells = [];
            int cursorAt = -1;
            for (int i = run; i <= end; i++)
            {
                Line line = _main[i];
                // Rows other than the last contribute the full old width; the last contributes
                // only up to its trimmed length. The cursor row is extended to the cursor column,
                // so a cursor at column 10 on a blank line keeps 10 blank cells and cursorAt
                // becomes 10.
                int length = i < end ? Columns : TrimmedLength(line);
                if (i == cursorLine) { cursorAt = cells.Count + _x; length = Math.Max(length, _x); }
                for (int c = 0; c < length; c++) cells.Add(c < line.Length ? line.Cells[c] : new Cell());
            }
            // An all-blank run still yields one row, so blank lines survive the reflow.
            if (cells.Count == 0)
            {
                if (cursorAt >= 0) { newLine = rejoined.Count; newColumn = 0; }
                rejoined.Add(new Line());
            }
            for (int start = 0; start < cells.Count;)
            {
                int take = Math.Min(columns, cells.Count - start);
                // Avoids splitting a wide character: if the last taken cell is Wide and more cells
                // follow, it moves to the next row.
                if (take < cells.Count - start && take > 1 && cells[start + take - 1].Kind == Wide) take--;
                Line wrap = new() { Cells = new Cell[columns] };
                for (int c = 0; c < take; c++) wrap.Cells[c] = cells[start + c];
                // The cursor lands in this chunk, or in the last chunk when it sits just past the
                // end of the text; the column is clamped to the new width.
                if (cursorAt >= start && (cursorAt < start + take || start + take >= cells.Count))
                {
                    newLine = rejoined.Count;
                    newColumn = Math.Clamp(cursorAt - start, 0, columns - 1);
                    cursorAt = -1;
                }
                start += take;
                // Every chunk except the final one continues onto the next, so a later reflow can
                // join them again.
                wrap.Wrapped = start < cells.Count;
                rejoined.Add(wrap);
            }
            run = end + 1;
        }

        if (!_onAlt)
        {
            // Drop trailing blank rows below the cursor, pad to a full screen, and keep the cursor's
            // line on screen.
            int keepFrom = Math.Max(newLine + 1, 1);
            // Drops trailing blank rows that are not continuations. The cursor's row and the first
            // row are always kept.
            while (rejoined.Count > keepFrom && TrimmedLength(rejoined[^1]) == 0 && !rejoined[^2].Wrapped)
                rejoined.RemoveAt(rejoined.Count - 1);
            while (rejoined.Count < rows) rejoined.Add(new Line());
            int newStart = rejoined.Count - rows;
            // If the cursor would sit above the visible window, rows more than one screen below it
            // are cut. For example, with newLine 5, rows 10 and 30 lines, 15 lines are kept and
            // the cursor ends on row 0.
            if (newLine < newStart)
            {
                rejoined.RemoveRange(newLine + rows, rejoined.Count - (newLine + rows));
                newStart = rejoined.Count - rows;
            }
            _main.Clear();
            _main.AddRange(rejoined);
            _x = newColumn;
            _y = newLine - newStart;
        }
        else
        {
            // Alternate buffer is not reflowed; cells are clipped or padded in place.
            _main.Clear();
            // The main buffer is reflowed here too, but without cursor tracking, since the cursor
            // belongs to the alternate screen.
            _main.AddRange(rejoined);
            while (_main.Count < rows) _main.Add(new Line());
            List<Line> resized = NewScreen(rows);
            int copy = Math.Min(rows, Rows);
            for (int y = 0; y < copy; y++)
            {
                // Takes the old visible rows from the top; new rows beyond them stay blank.
                Line old = _alt[_alt.Count - Rows + y];
                Line line = new() { Cells = new Cell[columns] };
                Array.Copy(old.Cells, line.Cells, Math.Min(columns, old.Cells.Length));
                resized[y] = line;
            }
            _alt = resized;
            _x = Math.Clamp(_x, 0, columns - 1);
            _y = Math.Clamp(_y, 0, rows - 1);
        }

        Columns = columns;
        Rows = rows;
        // Runs after Rows is updated, because the history limit is measured against the new row
        // count.
        TrimHistory();
        _top = 0;
        _bottom = rows - 1;
        _pendingWrap = false;
        ResetTabs();
    }
}
