using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Priritro.Core.Palette;

/// <summary>The result of matching a query against one piece of text: a score for ranking and the
/// positions of the matched text elements, for highlighting.</summary>
/// <param name="Score">The ranking score; higher is better.</param>
/// <param name="Indices">Ordered positions of the matched text elements (grapheme clusters) in the text.</param>
public sealed record FuzzyMatch(int Score, IReadOnlyList<int> Indices);

/// <summary>Subsequence matching: a text matches when every query element appears in it, in order,
/// so <c>rdx</c> finds «Redox».
/// Accents and case are folded, and each query element matches once.
/// Scores only compare candidates of one list.</summary>
public static class FuzzySearch
{
    /// <summary>Scores a fuzzy match of <paramref name="query"/> against <paramref name="text"/>; null when
    /// the query is empty, longer than the text, or its elements do not appear in order.</summary>
    public static FuzzyMatch? Match(string query, string text)
    {
        // Query whitespace is dropped, so "new s" is matched as "news".
        var q = Fold(query).Where(e => !IsWhitespace(e)).ToList();
        // Only the first 200 elements of the text are scored. Queries over 64 elements give null.
        var t = Fold(Prefix(text, 200));
        int m = q.Count, n = t.Count;
        if (m == 0 || m > n || m > 64) return null;

        // f[i,j]: best score matching q[0..i] with q[i] placed at t[j]. from[i,j]: position of q[i-1].
        var f = new int[m][];
        var from = new int[m][];
        // int.MinValue marks a position that no valid chain reaches.
        for (var i = 0; i < m; i++) { f[i] = new int[n]; from[i] = new int[n]; Array.Fill(f[i], int.MinValue); Array.Fill(from[i], -1); }

        for (var i = 0; i < m; i++)
        {
            // q[i] cannot sit before index i, because i earlier elements must precede it.
            for (var j = i; j < n; j++)
            {
                if (q[i] != t[j]) continue;
                // A word start earns +8, and the very first character a further +4, so a match at
                // index 0 gets +12.
                var score = IsBoundary(t, j) ? 8 : 0;
                if (j == 0) score += 4;
                // The first element loses 1 point per leading character, capped at 3.
                if (i == 0)
                    f[i][j] = 1 + score - Math.Min(j, 3);
                else
                {
                    int best = int.MinValue, bestAt = -1;
                    // q[i-1] sits somewhere between i-1 and j-1.
                    for (var k = i - 1; k < j; k++)
                        if (f[i - 1][k] != int.MinValue)
                        {
                            var gap = j - k - 1;
                            // An adjacent element adds 6, and a gap costs 1 point per skipped
                            // element, capped at 3. For "rdx" in "Redox" this gives r 13, d 13-1+1
                            // = 13, x 13.
                            var link = f[i - 1][k] + (gap == 0 ? 6 : -Math.Min(gap, 3));
                            if (link > best) { best = link; bestAt = k; }
                        }
                    if (bestAt >= 0) { f[i][j] = best + 1 + score; from[i][j] = bestAt; }
                }
            }
        }

        // The last element can end anywhere: among equal scores, the earliest end wins.
        var end = -1;
        // The strict > keeps the earliest end among equal scores.
        for (var j = 0; j < n; j++)
            if (f[m - 1][j] != int.MinValue && (end < 0 || f[m - 1][j] > f[m - 1][end]))
                end = j;
        if (end < 0) return null;

        var indices = new int[m];
        var at = end;
        // The chain is followed back through from. from[0] is never read, because the loop stops
        // at i = 0.
        for (var i = m - 1; i >= 0; i--) { indices[i] = at; at = from[i][at]; }
        // Longer texts lose n/10 by integer division. A 5-element text loses 0 and a 25-element
        // text loses 2.
        return new FuzzyMatch(f[m - 1][end] - n / 10, indices);
    }

    /// <summary>Whether the query, without its whitespace, appears contiguously in the text, folding accents and case.</summary>
    public static bool Contains(string query, string text)
    {
        // Compares the folded forms ordinally, so "ETE" is found in "l'été".
        var q = string.Concat(Fold(query).Where(e => !IsWhitespace(e)));
        return q.Length > 0
            && string.Concat(Fold(text)).Contains(q, StringComparison.Ordinal);
    }

    /// <summary>Splits text into user-perceived characters (grapheme clusters), the unit the
    /// fuzzy index works on: a cluster is kept or dropped whole.</summary>
    public static IReadOnlyList<string> Elements(string text)
    {
        var result = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) result.Add((string)enumerator.Current);
        return result;
    }

    /// <summary>The first <paramref name="count"/> user-perceived characters (grapheme clusters):
    /// matching never looks past them, and never splits a combining mark off its letter.</summary>
    private static string Prefix(string text, int count)
    {
        var elements = Elements(text);
        // Short texts are returned as they are, without rebuilding the string.
        return elements.Count <= count ? text : string.Concat(elements.Take(count));
    }

    /// <summary>Folds accents and case, cluster by cluster: the same cluster positions the fuzzy
    /// index uses, so highlighted indices line up with the text's elements. Composed characters
    /// are decomposed here: folding accents means dropping their combining marks.</summary>
    private static List<string> Fold(string text) => [.. Elements(text).Select(FoldElement)];

    /// <summary>Decomposes one user-perceived character, keeps the non-mark characters (accents
    /// fold away), lowercases them and keeps the first text element, falling back to the input if
    /// nothing remains (for example a lone mark left by a malformed cluster).</summary>
    private static string FoldElement(string element)
    {
        var decomposed = new StringBuilder(element.Length);
        // FormD splits "é" into "e" plus a combining mark, and the mark is dropped.
        foreach (var ch in element.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                decomposed.Append(ch);

        var folded = decomposed.ToString().ToLowerInvariant();
        if (folded.Length == 0) return element;

        // Keeping one element per input element keeps match indices aligned with Elements(text).
        var first = StringInfo.GetTextElementEnumerator(folded);
        return first.MoveNext() ? (string)first.Current : element;
    }

    /// <summary>
    /// Only the first char is tested. A cluster starting with whitespace counts as whitespace.
    /// </summary>
    private static bool IsWhitespace(string element) => element.Length > 0 && char.IsWhiteSpace(element[0]);

    /// <summary>Whether an element starts fresh at this position: the preceding character is a
    /// separator, so the element it begins is preferred.</summary>
    private static bool IsBoundary(List<string> text, int index)
        => index == 0 || Separators.Contains(text[index - 1]);

    /// <summary>Word separators one code point wide.</summary>
    private static readonly HashSet<string> Separators = new(StringComparer.Ordinal)
    {
        " ", "-", "_", ".", "/", "·", "@", ":", "(", ")", "›", ">", "\\", "«", "»",
    };
}
