using System.Text;

namespace Priritro.Core.Terminal;

/// <summary>A headless terminal emulator supporting parsing of VT output into a screen buffer that callers
/// can query as text.</summary>
public sealed partial class TerminalScreen
{
    /// <summary>
    /// Scrollback lines kept above the visible rows by default. TrimHistory drops the oldest lines
    /// beyond this.
    /// </summary>
    public const int DefaultHistory = 9001;

    private readonly int _maxHistory;
    private readonly List<Line> _main = [];
    /// <summary>
    /// Each switch to the alternate screen and each resize replaces this with exactly Rows lines.
    /// Nothing here ever appends to it, so it has no scrollback.
    /// </summary>
    private List<Line> _alt = [];
    private bool _onAlt;

    // Cursor.
    private int _x;
    private int _y;
    private bool _pendingWrap;
    private bool _autowrap = true;
    private bool _origin;
    private bool _insert;

    // Scroll region, inclusive, for the active screen.
    private int _top;
    private int _bottom;

    private SavedCursor _savedMain;
    private SavedCursor _savedAlt;
    private Sgr _sgr;
    private ushort _link;
    /// <summary>
    /// Entry 0 is reserved so that a cell link of 0 means no link. Ids are indexes into this list,
    /// and nothing removes entries, not even a hard reset.
    /// </summary>
    private readonly List<string> _links = [""];
    private readonly Dictionary<string, ushort> _linkIds = new(StringComparer.Ordinal);
    /// <summary>
    /// One flag per column. Resize and hard reset rebuild it, which drops any stops set by ESC H.
    /// </summary>
    private bool[] _tabs = [];
    /// <summary>
    /// Repeated by CSI b. It starts as a space so a repeat before any output prints blanks.
    /// </summary>
    private int _lastPrinted = ' ';
    private readonly HashSet<int> _mouseModes = [];

    public TerminalScreen(int columns = 80, int rows = 24, int maxHistory = DefaultHistory)
    {
        _maxHistory = maxHistory;
        Columns = Math.Max(1, columns);
        Rows = Math.Max(1, rows);
        for (int i = 0; i < Rows; i++) _main.Add(new Line());
        _alt = NewScreen(Rows);
        _bottom = Rows - 1;
        ResetTabs();
    }

    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public int CursorX => _x;
    public int CursorY => _y;
    public bool PendingWrap => _pendingWrap;
    public bool IsAlternate => _onAlt;
    public bool MouseTracking => _mouseModes.Count > 0;

    /// <summary>The working directory the running shell last announced through OSC 7, if any.</summary>
    public string CurrentDirectory { get; set; }

    /// <summary>How many OSC 7 announcements have been seen, so callers can tell whether another one has
    /// arrived since they last looked — the same path sent twice, to trigger a repeated refresh.</summary>
    public int DirectoryAnnouncements { get; private set; }
    public int LineCount => Lines.Count;
    /// <summary>
    /// Zero while on the alternate screen, because that buffer never holds more than Rows lines.
    /// </summary>
    public int HistoryCount => Lines.Count - Rows;

    /// <summary>The current drawing attributes as an SGR sequence, for redrawing the screen's
    /// contents.</summary>
    public string CurrentAttributes => _sgr.ToSequence();

    /// <summary>Whether subsequent output is being written inside a hyperlink.</summary>
    public bool InsideLink => _link != 0;

    private List<Line> Lines => _onAlt ? _alt : _main;
    /// <summary>
    /// The visible screen is always the last Rows entries. For example, with 24 rows and 100 lines
    /// it starts at index 76.
    /// </summary>
    private int ScreenStart => Lines.Count - Rows;
    private Line ScreenLine(int y) => Lines[ScreenStart + y];

    private static List<Line> NewScreen(int rows)
    {
        List<Line> lines = new(rows);
        for (int i = 0; i < rows; i++) lines.Add(new Line());
        return lines;
    }

    private void ResetTabs()
    {
        _tabs = new bool[Columns];
        // Default stops every 8 columns starting at 8; column 0 is never a stop. With 80 columns
        // they are 8, 16, ... 72.
        for (int i = 8; i < Columns; i += 8) _tabs[i] = true;
    }

    // ---- Reading -----------------------------------------------------------------------------

    /// <summary>Text of a screen row, columns <paramref name="start"/> (inclusive) to
    /// <paramref name="end"/> (exclusive), with trailing blanks removed when
    /// <paramref name="trimRight"/>. Double-width characters occupy one position.</summary>
    public string ScreenText(int y, int start, int end, bool trimRight)
        => LineText(ScreenStart + y, start, end, trimRight);

    /// <summary>Text of any line, including scrollback. The continuation halves of double-width
    /// characters are skipped, so such a character yields one character of text.</summary>
    public string LineText(int index, int start = 0, int end = int.MaxValue, bool trimRight = true)
    {
        // An out-of-range index reads as an empty line rather than throwing.
        if (index < 0 || index >= Lines.Count) return "";
        Line line = Lines[index];
        end = Math.Min(end, Columns);
        StringBuilder builder = new(Math.Max(0, end - start));
        for (int col = Math.Max(0, start); col < end; col++)
        {
            // Cells that were never stored read as spaces, so an untrimmed result is padded to the
            // requested width.
            if (col >= line.Length) { builder.Append(' '); continue; }
            switch (line.Cells[col].Kind)
            {
                case Wide2: continue;
                case Blank: builder.Append(' '); break;
                default:
                    builder.Append(line.Cells[col].High);
                    if (line.Cells[col].Low != 0) builder.Append(line.Cells[col].Low);
                    break;
            }
        }
        return trimRight ? builder.ToString().TrimEnd(' ') : builder.ToString();
    }

    /// <summary>Whether a line continues onto the next one through an automatic wrap.</summary>
    public bool IsWrapped(int index) => index >= 0 && index < Lines.Count && Lines[index].Wrapped;

    /// <summary>Whether everything after the cursor on its line is blank.</summary>
    public bool RestOfLineIsEmpty()
    {
        Line line = ScreenLine(_y);
        // Only cells within the current width are checked. Unstored cells count as blank.
        for (int col = _x; col < Math.Min(line.Length, Columns); col++)
            if (line.Cells[col].Kind != Blank) return false;
        return true;
    }

    /// <summary>The hyperlink target at a position of some line, if that cell is part of one.</summary>
    public string? LinkAt(int index, int column)
    {
        if (index < 0 || index >= Lines.Count || column < 0) return null;
        Line line = Lines[index];
        if (column >= line.Length) return null;
        ushort link = line.Cells[column].Link;
        // An id outside the table yields null rather than throwing.
        return link != 0 && link < _links.Count ? _links[link] : null;
    }

    /// <summary>The wrapped-line block containing some line, with the mapping back to cell positions.</summary>
    public LogicalLine LogicalLineAt(int index)
    {
        // The index must be a valid line. Only the neighbours are range-checked here.
        int first = index, last = index;
        while (first > 0 && Lines[first - 1].Wrapped) first--;
        while (last < Lines.Count - 1 && Lines[last].Wrapped) last++;
        return BuildLogical(first, last);
    }

    private LogicalLine BuildLogical(int first, int last)
    {
        StringBuilder builder = new();
        List<Position> positions = [];
        for (int i = first; i <= last; i++)
        {
            Line line = Lines[i];
            // Only the last line has its trailing blanks left out.
            int length = i < last ? Columns : TrimmedLength(line);
            for (int col = 0; col < length; col++)
            {
                Cell cell = col < line.Length ? line.Cells[col] : new Cell();
                if (cell.Kind == Wide2) continue;
                if (cell.Kind == Blank) { builder.Append(' '); positions.Add(new Position(i, col)); continue; }
                int width = cell.Kind == Wide ? 2 : 1;
                builder.Append(cell.High);
                positions.Add(new Position(i, col, width));
                // The low surrogate gets its own entry with the same position, which keeps Text
                // indexes and Positions one-to-one.
                if (cell.Low != 0) { builder.Append(cell.Low); positions.Add(new Position(i, col, width)); }
            }
        }
        return new LogicalLine(builder.ToString(), positions.ToArray(), first, last);
    }

    private int TrimmedLength(Line line)
    {
        int length = Math.Min(line.Length, Columns);
        while (length > 0 && line.Cells[length - 1].Kind == Blank) length--;
        return length;
    }

    /// <summary>Wrapped lines ("paragraphs") of the whole buffer, including scrollback, in order.</summary>
    public IEnumerable<LogicalLine> LogicalLines()
    {
        int start = 0;
        while (start < Lines.Count)
        {
            // A final line still flagged Wrapped ends its run at the buffer's end.
            int end = start;
            while (end < Lines.Count - 1 && Lines[end].Wrapped) end++;
            yield return BuildLogical(start, end);
            start = end + 1;
        }
    }
}
