namespace Priritro.Core.Editor;

/// <summary>Maps character offsets to their line and column.</summary>
/// <remarks>
/// Recording where every line starts replaces a scan of the whole text on each edit and each move
/// with a binary search, and lets a caller restyle only the visible lines rather than everything
/// before them.
/// </remarks>
public sealed class LineIndex
{
    readonly List<int> _starts;

    /// <summary>
    /// Only a line feed starts a new line, which matches the normalised text a DecodedText holds; a
    /// CR stays inside its line. "ab\ncd" gives starts 0 and 3.
    /// </summary>
    public LineIndex(string text)
    {
        _starts = [0];
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                _starts.Add(i + 1);
            }
        }
    }

    /// <summary>The offset each line begins at, the first being zero.</summary>
    public IReadOnlyList<int> Starts => _starts;

    /// <summary>The number of lines; an empty text still has one, empty, line.</summary>
    public int LineCount => _starts.Count;

    /// <summary>The 1-based line containing <paramref name="offset"/>.</summary>
    public int Line(int offset)
    {
        var low = 0;
        var high = _starts.Count - 1;
        while (low < high)
        {
            // Rounding mid up guarantees that low = mid makes progress, so the loop ends once high
            // is low + 1. The search finds the last start at or before offset.
            var mid = (low + high + 1) / 2;
            if (_starts[mid] <= offset)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        return low + 1;
    }

    /// <summary>The 1-based column of <paramref name="offset"/>, counted in characters.</summary>
    public int Column(int offset) => offset - _starts[Line(offset) - 1] + 1;

    /// <summary>The offset at which the 1-based line begins.</summary>
    public int OffsetOfLine(int number) => _starts[Math.Min(Math.Max(number, 1), _starts.Count) - 1];
}
