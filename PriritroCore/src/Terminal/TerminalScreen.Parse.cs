/*
 * Turns terminal output into screen changes one character at a time. Feed passes each character to
 * Step, which dispatches on _state. In the ground state, characters are printed or run as
 * controls. Escape opens CSI, OSC or ignored-string states. CSI gathers _params, _intermediates
 * and _private until a final byte calls Csi, and OSC gathers _osc until BEL, ST or ESC \. The
 * state lives in fields, so a sequence or surrogate pair split across Feed calls still completes.
 * Printing, wrapping, scrolling and tab motion are also handled here.
 */
using System.Text;

namespace Priritro.Core.Terminal;

public sealed partial class TerminalScreen
{
    private enum State { Ground, Esc, EscIntermediate, Csi, Osc, IgnoreString }

    private const char Bel = '\x07';
    private const char Can = '\x18';
    private const char Sub = '\x1A';
    private const char Del = '\x7F';
    private const char StC = '\x9C';

    private State _state;
    private readonly StringBuilder _params = new();
    private readonly StringBuilder _intermediates = new();
    private char _private;
    private readonly StringBuilder _osc = new();
    private bool _stringEsc;
    /// <summary>
    /// A high surrogate held over from the previous character, waiting for its low half.
    /// </summary>
    private char _pendingHigh;
    private char _escIntermediate;

    /// <summary>Feeds terminal output into the emulator.</summary>
    public void Feed(string text)
    {
        foreach (char c in text) Step(c);
    }

    private void Step(char c)
    {
        switch (_state)
        {
            case State.Ground:
                Ground(c);
                break;

            case State.Esc:
                Escape(c);
                break;

            case State.EscIntermediate:
                // Any byte from '0' to '~' ends the escape sequence. Further intermediate bytes
                // are ignored without leaving the state.
                if (c is >= '0' and <= '~') { EscapeWithIntermediate(_escIntermediate, c); _state = State.Ground; }
                else if (c == 0x1B) _state = State.Esc;
                else if (c is Can or Sub) _state = State.Ground;
                else if (c < ' ') Control(c);
                break;

            case State.Csi:
                // A final byte returns to ground before Csi runs, so any state change Csi makes
                // stands. Parameters are capped at 128 characters and intermediates at 4. A
                // private marker counts only when it comes before every parameter.
                if (c is >= '@' and <= '~') { _state = State.Ground; Csi(c); }
                else if (c is >= '0' and <= '9' or ':' or ';') { if (_params.Length < 128) _params.Append(c); }
                else if (c is '<' or '=' or '>' or '?') { if (_params.Length == 0 && _private == 0) _private = c; }
                else if (c is >= ' ' and <= '/') { if (_intermediates.Length < 4) _intermediates.Append(c); }
                else if (c == 0x1B) _state = State.Esc;
                else if (c is Can or Sub) _state = State.Ground;
                else if (c < ' ') Control(c);
                break;

            case State.Osc:
                // The string ends on BEL, an 8-bit ST (0x9C) or ESC \.
                if (c is Bel or StC || (_stringEsc && c == '\\'))
                {
                    _state = State.Ground;
                    Osc();
                }
                else if (c is Can or Sub) _state = State.Ground;
                else if (c == 0x1B) _stringEsc = true;
                else
                {
                    // An ESC followed by anything other than '\' drops the OSC unprocessed, and
                    // the character is reread as the start of a new escape sequence. For example,
                    // ESC [ after the string begins a CSI.
                    if (_stringEsc) { _stringEsc = false; _state = State.Esc; Step(c); }
                    else if (_osc.Length < 8192) _osc.Append(c);
                }
                break;

            case State.IgnoreString:
                // DCS, SOS, PM and APC contents are discarded. Unlike OSC, BEL does not end them.
                if (c is StC || (_stringEsc && c == '\\') || c is Can or Sub) _state = State.Ground;
                else if (c == 0x1B) _stringEsc = true;
                else _stringEsc = false;
                break;
        }
    }

    private void Ground(char c)
    {
        // A low surrogate after a held high surrogate prints the combined code point. Otherwise
        // the held half is dropped and c is handled on its own.
        if (_pendingHigh != 0)
        {
            char high = _pendingHigh;
            _pendingHigh = '\0';
            if (char.IsLowSurrogate(c)) { Print(char.ConvertToUtf32(high, c), high, c); return; }
        }
        if (c == 0x1B) { _state = State.Esc; return; }
        if (c is < ' ' or Del) { Control(c); return; }
        // 8-bit C1 controls are skipped in the ground state.
        if (c is >= '\u0080' and <= '\u009F') return;       // C1 controls are ignored
        if (char.IsHighSurrogate(c)) { _pendingHigh = c; return; }
        if (char.IsLowSurrogate(c)) return;
        Print(c, c, '\0');
    }

    private void Control(char c)
    {
        switch (c)
        {
            case '\r': _x = 0; _pendingWrap = false; break;
            case '\n' or '\v' or '\f': Index(); break;
            case '\b': if (_pendingWrap) _pendingWrap = false; if (_x > 0) _x--; break;
            case '\t': TabForward(1); break;
        }
    }

    private void Escape(char c)
    {
        _state = State.Ground;
        // An intermediate byte after ESC leads to EscIntermediate; the state is reset to ground
        // first so unknown finals just fall back.
        if (c is >= ' ' and <= '/') { _escIntermediate = c; _state = State.EscIntermediate; return; }
        switch (c)
        {
            case '[':
                _params.Clear();
                _intermediates.Clear();
                _private = '\0';
                _state = State.Csi;
                break;

            case ']':
                _osc.Clear();
                _stringEsc = false;
                _state = State.Osc;
                break;

            case 'P' or 'X' or '^' or '_':
                _stringEsc = false;
                _state = State.IgnoreString;
                break;

            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': Index(); break;
            case 'E': _x = 0; _pendingWrap = false; Index(); break;
            case 'M': ReverseIndex(); break;
            case 'H':
                if (_x < _tabs.Length) _tabs[_x] = true;
                break;
            case 'c': HardReset(); break;
            case '\x1b': _state = State.Esc; break;           // ESC restarts a sequence
            default:
                // Controls inside a sequence are executed without ending it.
                if (c < ' ') { Control(c); _state = State.Esc; }
                break;
        }
    }

    private void EscapeWithIntermediate(char intermediate, char final)
    {
        // ESC ( B, ESC ) A etc. select character sets, which are not translated.
    }

    private void Print(int codePoint, char high, char low)
    {
        // Characters of width 0 are not stored. _lastPrinted records the character for CSI b.
        int width = CharWidth.Of(codePoint);
        if (width == 0) return;
        _lastPrinted = codePoint;

        // A character printed in the last column leaves the cursor there with _pendingWrap set.
        // The next printable character marks the line Wrapped and moves to the next line first.
        // For example, at 80 columns a character at column 79 leaves _x at 79, and the following
        // one lands at column 0 of the next row.
        if (_pendingWrap && _autowrap)
        {
            ScreenLine(_y).Wrapped = true;
            _x = 0;
            _pendingWrap = false;
            Index();
        }
        _pendingWrap = false;

        // A wide character cannot start in the last column. With autowrap, that cell is blanked
        // and the line wraps; without it, the character is dropped.
        if (width == 2 && _x == Columns - 1)
        {
            if (!_autowrap) return;
            EraseCells(ScreenLine(_y), _x, _x + 1);
            ScreenLine(_y).Wrapped = true;
            _x = 0;
            Index();
        }
        // This drops, for example, a wide character on a one-column screen.
        if (width > Columns) return;

        Line line = ScreenLine(_y);
        if (_insert) InsertCells(line, _x, width);
        line.Ensure(Columns);
        // Both target cells are checked, so the orphaned halves of any wide character being
        // overwritten are cleared.
        BreakWide(line, _x);
        if (width == 2) BreakWide(line, _x + 1);

        line.Cells[_x] = new Cell { High = high, Low = low, Kind = width == 2 ? Wide : Narrow, Link = _link };
        if (width == 2) line.Cells[_x + 1] = new Cell { Kind = Wide2, Link = _link };
        _x += width;
        // Advancing past the last column keeps the cursor there and arms the deferred wrap, but
        // only when autowrap is on.
        if (_x >= Columns) { _x = Columns - 1; _pendingWrap = _autowrap; }
    }

    private static void BreakWide(Line line, int x)
    {
        // Overwriting one half of a double-width character destroys the other.
        if (x >= line.Length) return;
        // Clears the other half of a wide pair when cell x holds either half of it.
        if (line.Cells[x].Kind == Wide2 && x > 0 && line.Cells[x - 1].Kind == Wide) line.Cells[x - 1] = new Cell();
        if (line.Cells[x].Kind == Wide && x + 1 < line.Length && line.Cells[x + 1].Kind == Wide2) line.Cells[x + 1] = new Cell();
    }

    // ---- Scrolling and cursor motion ----------------------------------------------------------

    private void Index()
    {
        _pendingWrap = false;
        // At the bottom margin the region scrolls. Below the region, the cursor moves down until
        // the last row, where a line feed does nothing.
        if (_y == _bottom) ScrollUp(1, true);
        else if (_y < Rows - 1) _y++;
    }

    private void ReverseIndex()
    {
        _pendingWrap = false;
        // At the top margin the region scrolls down. Above the region, the cursor moves up until
        // row 0.
        if (_y == _top) ScrollDown(1);
        else if (_y > 0) _y--;
    }

    private void ScrollUp(int count, bool fromIndex = false)
    {
        // Clamped to the region height, so ESC [ 99 S clears a region of 10 rows.
        count = Math.Clamp(count, 0, _bottom - _top + 1);
        if (count == 0) return;
        // Only a line feed on the main screen with a full-screen region feeds scrollback.
        // Appending blank lines moves the screen window down, so the top row becomes history. CSI
        // S and partial regions discard the top row instead.
        if (!_onAlt && fromIndex && _top == 0 && _bottom == Rows - 1)
        {
            // Lines scrolled off the main screen join the scrollback.
            for (int i = 0; i < count; i++) _main.Add(new Line());
            TrimHistory();
            return;
        }
        List<Line> lines = Lines;
        int start = ScreenStart;
        for (int i = 0; i < count; i++)
        {
            lines.RemoveAt(start + _top);
            lines.Insert(start + _bottom, new Line());
        }
    }

    private void ScrollDown(int count)
    {
        count = Math.Clamp(count, 0, _bottom - _top + 1);
        List<Line> lines = Lines;
        int start = ScreenStart;
        for (int i = 0; i < count; i++)
        {
            lines.RemoveAt(start + _bottom);
            lines.Insert(start + _top, new Line());
        }
    }

    private void TrimHistory()
    {
        // _main holds Rows lines plus up to _maxHistory lines of history. For example, with Rows
        // 24, a limit of 9001 and a count of 9030, the oldest 5 lines are dropped.
        int overflow = _main.Count - Rows - _maxHistory;
        if (overflow > 0) _main.RemoveRange(0, overflow);
    }

    private void TabForward(int count)
    {
        _pendingWrap = false;
        // A count below 1 is treated as 1.
        for (int n = 0; n < Math.Max(1, count); n++)
        {
            int x = _x + 1;
            while (x < Columns - 1 && (x >= _tabs.Length || !_tabs[x])) x++;
            _x = Math.Min(x, Columns - 1);
        }
    }

    private void TabBackward(int count)
    {
        _pendingWrap = false;
        for (int n = 0; n < Math.Max(1, count); n++)
        {
            int x = _x - 1;
            while (x > 0 && (x >= _tabs.Length || !_tabs[x])) x--;
            _x = Math.Max(0, x);
        }
    }
}
