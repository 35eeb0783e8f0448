namespace Priritro.Core.Terminal;

public sealed partial class TerminalScreen
{
    private sealed class Line
    {
        /// <summary>Cells of the line; trailing cells not yet written are absent and read as default.</summary>
        public Cell[] Cells = [];

        public bool Wrapped;

        public int Length => Cells.Length;

        /// <summary>
        /// Only grows. Added cells are default, which reads as blank with no link.
        /// </summary>
        public void Ensure(int width)
        {
            if (Cells.Length < width) Array.Resize(ref Cells, width);
        }

        public Line Clone() => new() { Cells = (Cell[])Cells.Clone(), Wrapped = Wrapped };
    }
}
