/*
 * Carries out CSI sequences, cursor save and restore, soft and hard resets, and switching to and
 * from the alternate screen. Csi turns the collected parameter text into integers with Parameters,
 * then dispatches on the private marker, the intermediates and the final byte. The helpers it
 * calls edit rows of whichever buffer Lines currently selects. The scroll region _top.._bottom
 * limits line insertion, line deletion and vertical motion. Most motions clear _pendingWrap so
 * that the next printed character does not wrap first.
 */
namespace Priritro.Core.Terminal;

public sealed partial class TerminalScreen
{
    /// <summary>
    /// Clears cells in the range [from, to), clipped to the cells the line has allocated. A Wide
    /// cell just before the range, or a Wide2 cell just after it, is cleared as well. For example,
    /// erasing from column 5 when column 4 holds a Wide cell also blanks column 4.
    /// </summary>
    private static void EraseCells(Line line, int from, int to)
    {
        to = Math.Min(to, line.Length);
        for (int i = Math.Max(0, from); i < to; i++) line.Cells[i] = new Cell();
        // Erasing half of a double-width character erases both halves.
        if (from > 0 && from < line.Length && line.Cells[from - 1].Kind == Wide) line.Cells[from - 1] = new Cell();
        if (to < line.Length && line.Cells[to].Kind == Wide2) line.Cells[to] = new Cell();
    }

    /// <summary>
    /// Shifts cells right by count and blanks the gap. Cells pushed past the last column are lost.
    /// Ensure runs first so every index up to Columns - 1 exists.
    /// </summary>
    private void InsertCells(Line line, int x, int count)
    {
        line.Ensure(Columns);
        for (int i = Columns - 1; i >= x + count; i--) line.Cells[i] = line.Cells[i - count];
        for (int i = x; i < Math.Min(Columns, x + count); i++) line.Cells[i] = new Cell();
    }

    /// <summary>
    /// Shifts cells left by count and fills the freed tail on the right with blank cells.
    /// </summary>
    private void DeleteCells(Line line, int x, int count)
    {
        line.Ensure(Columns);
        for (int i = x; i < Columns; i++) line.Cells[i] = i + count < Columns ? line.Cells[i + count] : new Cell();
    }

    /// <summary>
    /// A colon subparameter is reduced to its leading number ("38:2:1" becomes 38). Empty or
    /// invalid values become 0, and large values are capped, so "99999" becomes 65535.
    /// </summary>
    private int[] Parameters()
    {
        if (_params.Length == 0) return [];
        string[] parts = _params.ToString().Split(';');
        int[] values = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            int colon = part.IndexOf(':');
            if (colon >= 0) part = part[..colon];
            values[i] = int.TryParse(part, out int value) ? Math.Min(value, 65535) : 0;
        }
        return values;
    }

    /// <summary>
    /// A missing or zero parameter yields the fallback, so ESC [ A and ESC [ 0 A both move one row.
    /// </summary>
    private static int Arg(int[] p, int i, int fallback = 1) => i < p.Length && p[i] > 0 ? p[i] : fallback;

    private void Csi(char final)
    {
        int[] p = Parameters();

        if (_private == '?')
        {
            // For DEC private sequences, only mode set (h) and mode reset (l) are acted on; every
            // listed mode is applied in turn.
            if (final is 'h' or 'l') foreach (int mode in p) PrivateMode(mode, final == 'h');
            return;
        }
        // Sequences with any other private marker ('<', '=' or '>') are ignored.
        if (_private != 0) return;
        if (_intermediates.Length > 0)
        {
            // "CSI ! p" is the only sequence with intermediates that is handled; it performs a
            // soft reset.
            if (_intermediates.ToString() == "!" && final == 'p') SoftReset();
            return;
        }

        switch (final)
        {
            case '@': _pendingWrap = false; InsertCells(ScreenLine(_y), _x, Math.Min(Arg(p, 0), Columns - _x)); break;
            // A cursor at or below the top margin stops at _top; a cursor above the region stops
            // at row 0. For example, with _top 5 and _y 7, ESC [ 10 A leaves _y at 5.
            case 'A': _pendingWrap = false; _y = Math.Max(_y >= _top ? _top : 0, _y - Arg(p, 0)); break;
            case 'B' or 'e': _pendingWrap = false; _y = Math.Min(_y <= _bottom ? _bottom : Rows - 1, _y + Arg(p, 0)); break;
            case 'C' or 'a': _pendingWrap = false; _x = Math.Min(Columns - 1, _x + Arg(p, 0)); break;
            case 'D': _pendingWrap = false; _x = Math.Max(0, _x - Arg(p, 0)); break;
            case 'E': _pendingWrap = false; _x = 0; _y = Math.Min(_y <= _bottom ? _bottom : Rows - 1, _y + Arg(p, 0)); break;
            case 'F': _pendingWrap = false; _x = 0; _y = Math.Max(_y >= _top ? _top : 0, _y - Arg(p, 0)); break;
            // The parameter is a 1-based column, clamped to the screen width.
            case 'G' or '`': _pendingWrap = false; _x = Math.Clamp(Arg(p, 0) - 1, 0, Columns - 1); break;
            case 'H' or 'f': MoveTo(Arg(p, 0) - 1, Arg(p, 1) - 1); break;
            case 'I': TabForward(Arg(p, 0)); break;
            case 'Z': TabBackward(Arg(p, 0)); break;
            case 'J': EraseInDisplay(p.Length > 0 ? p[0] : 0); break;
            case 'K': EraseInLine(p.Length > 0 ? p[0] : 0); break;
            case 'L': InsertLines(Arg(p, 0)); break;
            case 'M': DeleteLines(Arg(p, 0)); break;
            case 'P': _pendingWrap = false; DeleteCells(ScreenLine(_y), _x, Math.Min(Arg(p, 0), Columns - _x)); break;
            case 'S': ScrollUp(Arg(p, 0)); break;
            // A 'T' with more than one parameter is not treated as a scroll.
            case 'T': if (p.Length <= 1) ScrollDown(Arg(p, 0)); break;
            // Erases characters without moving the cursor. Ensure is needed because EraseCells
            // clips to the allocated length.
            case 'X': { _pendingWrap = false; Line line = ScreenLine(_y); line.Ensure(Columns); EraseCells(line, _x, _x + Arg(p, 0)); break; }
            case 'b':
            {
                // Repeats the last printed character, capped at one screen's worth of cells.
                // ConvertFromUtf32 splits a code point outside the BMP into the two halves that
                // Print expects.
                int count = Math.Min(Arg(p, 0), Columns * Rows);
                string repeated = char.ConvertFromUtf32(_lastPrinted);
                for (int i = 0; i < count; i++) Print(_lastPrinted, repeated[0], repeated.Length > 1 ? repeated[1] : '\0');
                break;
            }
            // Absolute row, made relative to the top margin in origin mode and then clamped to the
            // screen.
            case 'd': _pendingWrap = false; _y = Math.Clamp(Arg(p, 0) - 1 + (_origin ? _top : 0), 0, Rows - 1); break;
            case 'g':
                // Mode 0 clears the tab stop at the cursor column; mode 3 clears all stops.
                int tab = p.Length > 0 ? p[0] : 0;
                if (tab == 0 && _x < _tabs.Length) _tabs[_x] = false;
                else if (tab == 3) Array.Clear(_tabs);
                break;
            case 'h' or 'l':
                // Among the ANSI (non-private) modes, only mode 4, insert, is tracked.
                foreach (int mode in p) if (mode == 4) _insert = final == 'h';
                break;
            case 'm': ApplySgr(); break;
            case 'r':
                // Top defaults to 1 and bottom to Rows. For example, ESC [ 5 ; 10 r gives _top 4
                // and _bottom 9 and homes the cursor. A region whose top is not above its bottom
                // is ignored.
                int top = Arg(p, 0) - 1;
                int bottom = Arg(p, 1, Rows) - 1;
                if (bottom >= Rows) bottom = Rows - 1;
                if (top < bottom) { _top = top; _bottom = bottom; MoveTo(0, 0); }
                break;
            // CSI s and CSI u act only without parameters.
            case 's': if (p.Length == 0) SaveCursor(); break;
            case 'u': if (p.Length == 0) RestoreCursor(); break;
            // Other final bytes are ignored.
        }
    }

    private void MoveTo(int row, int column)
    {
        _pendingWrap = false;
        // In origin mode the row is relative to _top and is kept inside the scroll region.
        _y = _origin ? Math.Clamp(row + _top, _top, _bottom) : Math.Clamp(row, 0, Rows - 1);
        _x = Math.Clamp(column, 0, Columns - 1);
    }

    private void EraseInLine(int mode)
    {
        _pendingWrap = false;
        Line line = ScreenLine(_y);
        line.Ensure(Columns);
        switch (mode)
        {
            // Erasing to the end of the line also clears Wrapped, since the line no longer runs on
            // into the next one.
            case 0: EraseCells(line, _x, Columns); line.Wrapped = false; break;
            // Mode 1 erases through the cursor column inclusive.
            case 1: EraseCells(line, 0, _x + 1); break;
            case 2: EraseCells(line, 0, Columns); line.Wrapped = false; break;
        }
    }

    private void EraseInDisplay(int mode)
    {
        _pendingWrap = false;
        switch (mode)
        {
            case 0:
                EraseInLine(0);
                for (int y = _y + 1; y < Rows; y++) ClearLine(y);
                break;
            case 1:
                for (int y = 0; y < _y; y++) ClearLine(y);
                Line line = ScreenLine(_y);
                line.Ensure(Columns);
                EraseCells(line, 0, _x + 1);
                break;
            case 2:
                if (!_onAlt)
                {
                    // Push the visible content, up to its last non-blank row, into scrollback.
                    int last = -1;
                    for (int y = Rows - 1; y >= 0; y--)
                        if (TrimmedLength(ScreenLine(y)) > 0) { last = y; break; }
                    for (int y = 0; y <= last; y++) _main.Add(new Line());
                    TrimHistory();
                }
                for (int y = 0; y < Rows; y++) ClearLine(y);
                break;
            case 3:
                // Mode 3 discards the scrollback of the main buffer only, leaving the visible rows
                // in place.
                if (!_onAlt && HistoryCount > 0) _main.RemoveRange(0, HistoryCount);
                break;
        }
    }

    private void ClearLine(int y)
    {
        Line line = ScreenLine(y);
        // An empty cell array reads as a fully blank row.
        line.Cells = [];
        line.Wrapped = false;
    }

    private void InsertLines(int count)
    {
        // Does nothing when the cursor is outside the scroll region. Each pass drops the region's
        // bottom row and inserts a blank row at the cursor, pushing the rows between them down.
        if (_y < _top || _y > _bottom) return;
        _pendingWrap = false;
        count = Math.Min(count, _bottom - _y + 1);
        List<Line> lines = Lines;
        int start = ScreenStart;
        for (int i = 0; i < count; i++)
        {
            lines.RemoveAt(start + _bottom);
            lines.Insert(start + _y, new Line());
        }
        _x = 0;
    }

    private void DeleteLines(int count)
    {
        // Mirrors InsertLines: each pass removes the cursor row and inserts a blank row at the
        // region's bottom.
        if (_y < _top || _y > _bottom) return;
        _pendingWrap = false;
        count = Math.Min(count, _bottom - _y + 1);
        List<Line> lines = Lines;
        int start = ScreenStart;
        for (int i = 0; i < count; i++)
        {
            lines.RemoveAt(start + _y);
            lines.Insert(start + _bottom, new Line());
        }
        _x = 0;
    }

    private void PrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            // Switching origin mode either way homes the cursor.
            case 6: _origin = on; MoveTo(0, 0); break;
            case 7: _autowrap = on; if (!on) _pendingWrap = false; break;
            // Mouse modes are kept as a set; MouseTracking reports true while any of them is on.
            case 9 or 1000 or 1001 or 1002 or 1003:
                if (on) _mouseModes.Add(mode); else _mouseModes.Remove(mode);
                break;
            case 1048: if (on) SaveCursor(); else RestoreCursor(); break;
            case 47 or 1047 or 1049:
                // Acts only on an actual change of screen. Entering builds a fresh alternate
                // screen each time. Mode 1049 also saves the cursor on entry and restores the main
                // screen's saved cursor on exit. The scroll region is reset in both directions.
                if (on != _onAlt)
                {
                    if (on)
                    {
                        if (mode == 1049) SaveCursor();
                        _alt = NewScreen(Rows);
                        _onAlt = true;
                        _pendingWrap = false;
                        if (mode == 1049) _savedAlt = default;
                    }
                    else
                    {
                        _onAlt = false;
                        _pendingWrap = false;
                        if (mode == 1049) RestoreCursor();
                    }
                    _top = 0;
                    _bottom = Rows - 1;
                }
                break;
        }
    }

    private void SaveCursor()
    {
        // Each buffer has its own saved slot, so saves made on the alternate screen do not
        // overwrite the main one.
        SavedCursor saved = new() { X = _x, Y = _y, PendingWrap = _pendingWrap, Origin = _origin, Attributes = _sgr };
        if (_onAlt) _savedAlt = saved;
        else _savedMain = saved;
    }

    private void RestoreCursor()
    {
        SavedCursor saved = _onAlt ? _savedAlt : _savedMain;
        // Clamped, because the screen may have been resized since the cursor was saved.
        _x = Math.Clamp(saved.X, 0, Columns - 1);
        _y = Math.Clamp(saved.Y, 0, Rows - 1);
        _pendingWrap = saved.PendingWrap;
        _origin = saved.Origin;
        _sgr = saved.Attributes;
    }

    private void SoftReset()
    {
        _autowrap = true;
        _origin = false;
        _insert = false;
        _top = 0;
        _bottom = Rows - 1;
        _sgr = new Sgr();
        _savedMain = default;
        _savedAlt = default;
    }

    private void HardReset()
    {
        // Drops all scrollback and rebuilds a blank main screen, then resets modes and attributes
        // through SoftReset.
        _main.Clear();
        for (int i = 0; i < Rows; i++) _main.Add(new Line());
        _alt = NewScreen(Rows);
        _onAlt = false;
        _x = _y = 0;
        _mouseModes.Clear();
        SoftReset();
        _pendingWrap = false;
        _link = 0;
        ResetTabs();
    }
}
