namespace Priritro.Core.Terminal;

/// <summary>Substring search over the logical lines of a terminal screen.</summary>
public static class TerminalSearch
{
    /// <summary>Most matches kept, keeping the cost of very common queries bounded.</summary>
    public const int MaxMatches = 1000;

    /// <summary>All matches of <paramref name="query" />, in buffer order.</summary>
    public static IReadOnlyList<Match> FindAll(TerminalScreen screen, string query, bool matchCase)
    {
        var matches = new List<Match>();
        if (query.Length == 0)
            return matches;
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var line in screen.LogicalLines())
        {
            var text = line.Text;
            var from = 0;
            while (from <= text.Length - query.Length)
            {
                var at = text.IndexOf(query, from, comparison);
                if (at < 0)
                    break;
                // Positions maps each character of the logical line to its screen cell, so a match
                // on a wrapped line can start and end on different screen lines.
                var start = line.Positions[at];
                var end = line.Positions[at + query.Length - 1];
                // The end covers the last glyph's full width: a width-2 glyph at column 10 ends
                // the match at column 11.
                matches.Add(new Match(start.Line, start.Column, end.Line, end.Column + end.Width - 1));
                if (matches.Count >= MaxMatches)
                    return matches;
                // The search resumes after the whole match, so matches never overlap: "aa" in
                // "aaaa" is found at 0 and 2 only.
                from = at + Math.Max(1, query.Length);
            }
        }
        return matches;
    }

    /// <summary>A match, its end derived from the buffer rather than the matched text.</summary>
    /// <remarks>
    /// The end column covers every cell of the last matched glyph, so a match on a wide
    /// character highlights all of it rather than only its first cell.
    /// </remarks>
    public readonly record struct Match(int StartLine, int StartColumn, int EndLine, int EndColumn)
    {
        /// <summary>The cells to highlight, one range per line as start column and width.</summary>
        public IEnumerable<(int Line, int Left, int Width)> Segments(int columns)
        {
            for (var line = StartLine; line <= EndLine; line++)
            {
                var left = line == StartLine ? StartColumn : 0;
                // Lines between the first and last are highlighted across the full width.
                var right = line == EndLine ? EndColumn : columns - 1;
                if (right >= left)
                    yield return (line, left, right - left + 1);
            }
        }
    }
}
