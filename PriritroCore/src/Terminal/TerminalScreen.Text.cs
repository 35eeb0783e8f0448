namespace Priritro.Core.Terminal;

public sealed partial class TerminalScreen
{
    /// <summary>A character position: the line index in the whole buffer, the column, and how many cells
    /// the character occupies. In a <see cref="LogicalLine"/>, both halves of a surrogate pair get the
    /// same position.</summary>
    /// <param name="Width">Cells the character occupies: two for double-width, otherwise one.</param>
    public readonly record struct Position(int Line, int Column, int Width = 1);

    /// <summary>A run of physical lines joined by their wrap flags, as one continuous string, with the
    /// mapping back to positions in the buffer — how text matching crosses lines the terminal wrapped.
    /// Trailing blanks of the last line are left out.</summary>
    public sealed class LogicalLine(string text, Position[] positions, int firstLine, int lastLine)
    {
        public string Text { get; } = text;
        public Position[] Positions { get; } = positions;
        public int FirstLine { get; } = firstLine;
        public int LastLine { get; } = lastLine;

        /// <summary>Index of the character covering a cell of this line, or -1 if none does.</summary>
        public int IndexAt(int line, int column)
        {
            // Linear scan. A column holding the second half of a double-width character matches
            // the entry for its first half through Width.
            for (int i = 0; i < Positions.Length; i++)
            {
                Position p = Positions[i];
                if (p.Line == line && column >= p.Column && column < p.Column + p.Width) return i;
            }
            return -1;
        }
    }

    // ---- Cells -------------------------------------------------------------------------------

    private const byte Blank = 0;       // empty or erased
    private const byte Narrow = 1;
    private const byte Wide = 2;
    private const byte Wide2 = 3;       // second half of a fullwidth character

    /// <summary>
    /// default(Cell) has Kind 0 (Blank) and Link 0, which is what Ensure and new Cell() rely on for
    /// empty cells.
    /// </summary>
    private struct Cell
    {
        /// <summary>The character, or for a surrogate pair the high half with <see cref="Low"/> the low.</summary>
        public char High;
        public char Low;
        public byte Kind;
        /// <summary>Index into the hyperlink table, 0 for none.</summary>
        public ushort Link;
    }

    // ---- Saved cursor ---------------------------------------------------------------------------

    private struct SavedCursor
    {
        /// <summary>
        /// Saved coordinates may be out of range after a resize; RestoreCursor clamps them.
        /// </summary>
        public int X, Y;
        public bool PendingWrap, Origin;
        public Sgr Attributes;
    }
}
