using System.Text.RegularExpressions;
using Priritro.Core.Settings;

namespace Priritro.Core.Editor;

/// <summary>Static syntax highlighting shared by the source editors.</summary>
/// <remarks>
/// Tokens are produced for a range of the text so a code block rendered between two markdown
/// paragraphs can be highlighted without looking at the rest of the document. A region coloured by
/// an earlier match is not coloured again by a later rule, which stops a keyword inside a string
/// from being re-coloured as one.
/// </remarks>
public static class SyntaxHighlighter
{
    /// <summary>Longest line still scanned, in characters.</summary>
    /// <remarks>
    /// A longer line is left without tokens, and the text on either side of it is scanned as a
    /// separate segment, so a comment or string opened before such a line does not continue past it.
    /// </remarks>
    public const int MaximumLineLength = 2000;

    /// <summary>Tokens found in the requested range, ordered by position, never overlapping.</summary>
    public static List<SyntaxToken> Tokens(
        string text, SyntaxLanguage language, int start = 0, int? length = null)
    {
        // A null length means up to the end of the text. A count of zero or less, and the plain
        // "text" language, produce no tokens.
        var count = length ?? text.Length - start;
        if (count <= 0 || language.Id == "text")
        {
            return [];
        }

        // Segments hold absolute offsets. A range made only of overlong lines yields no segment,
        // and so no tokens.
        var segments = Segments(text, start, count);
        // The usual case, with no overlong line, returns the core list directly instead of copying
        // it into a second one.
        if (segments is [var (segmentStart, segmentLength)]
            && segmentStart == start
            && segmentLength == count)
        {
            return CoreTokens(text, language, start, count);
        }

        var tokens = new List<SyntaxToken>();
        foreach (var (partStart, partLength) in segments)
        {
            tokens.AddRange(CoreTokens(text, language, partStart, partLength));
        }

        return tokens;
    }

    static List<(int Start, int Length)> Segments(string text, int start, int length)
    {
        var segments = new List<(int, int)>();
        var segmentStart = 0;
        var lineStart = 0;

        // Closes the line ending before `end`; a line longer than MaximumLineLength ends the
        // current segment and is skipped, the next segment starting at `next`.
        void EndLine(int end, int next)
        {
            // Example: a 2500-character line from offset 100 to 2600 closes the segment 0–100,
            // which includes the line feed at 99. The next segment starts at 2601, after the
            // line's own terminator.
            if (end - lineStart > MaximumLineLength)
            {
                if (lineStart > segmentStart)
                {
                    segments.Add((start + segmentStart, lineStart - segmentStart));
                }

                segmentStart = next;
            }

            lineStart = next;
        }

        var span = text.AsSpan(start, length);
        for (var i = 0; i < span.Length; i++)
        {
            var c = span[i];
            // A CR LF pair ends a line at the CR, then an empty line at the LF. An empty line
            // never counts as long.
            if (c is '\n' or '\r')
            {
                EndLine(i, i + 1);
            }
        }

        // The last line has no terminator. If it is overlong, segmentStart moves to the end and no
        // trailing segment is added.
        EndLine(span.Length, span.Length);
        if (segmentStart < span.Length)
        {
            segments.Add((start + segmentStart, span.Length - segmentStart));
        }

        return segments;
    }

    static List<SyntaxToken> CoreTokens(string text, SyntaxLanguage language, int start, int length)
    {
        const byte Comment = 1;
        const byte Coloured = 2;

        var tokens = new List<SyntaxToken>();

        // 0 = free, 1 = comment, which no rule colours again; 2 = already coloured, still open to
        // rules that apply inside strings.
        var claimed = new byte[length];

        bool IsFree(int index, int count, bool allowingStrings)
        {
            var relative = index - start;
            // A target outside the scanned range is refused, just as Claim ignores it.
            if (relative < 0 || relative + count > claimed.Length)
            {
                return false;
            }

            for (var i = relative; i < relative + count; i++)
            {
                var owner = claimed[i];
                if (owner == Comment || (owner == Coloured && !allowingStrings))
                {
                    return false;
                }
            }

            return true;
        }

        void Claim(int index, int count, byte value)
        {
            var relative = index - start;
            if (relative >= 0 && relative + count <= claimed.Length)
            {
                claimed.AsSpan(relative, count).Fill(value);
            }
        }

        // The scanner runs before any rule, so its comments and strings are claimed first. Regex
        // matches do not overlap one another, so its tokens are added without checking claims.
        if (language.Scanner is { } scanner)
        {
            // On a timeout, the tokens found so far are kept and the rules below still run.
            try
            {
                for (var match = scanner.Match(text, start, length); match.Success; match = match.NextMatch())
                {
                    // An empty match would give an empty token that claims nothing.
                    if (match.Length == 0)
                    {
                        continue;
                    }

                    // Scanner group g + 1 belongs to ScannerKinds[g]. The first group that took
                    // part in the match decides the kind.
                    for (var group = 0; group < language.ScannerKinds.Count; group++)
                    {
                        if (!match.Groups[group + 1].Success)
                        {
                            continue;
                        }

                        var kind = language.ScannerKinds[group];
                        tokens.Add(new SyntaxToken(match.Index, match.Length, kind));
                        Claim(match.Index, match.Length, kind == TokenKind.Comment ? Comment : Coloured);
                        break;
                    }
                }
            }
            catch (RegexMatchTimeoutException)
            {
            }
        }

        // Rules apply in list order, and a region claimed by an earlier rule is not free for a
        // later one. The order of the rules is therefore their priority.
        foreach (var rule in language.Rules)
        {
            try
            {
                for (var match = rule.Regex.Match(text, start, length); match.Success; match = match.NextMatch())
                {
                    // Group 0 colours the whole match. Any other group colours only its own part,
                    // so surrounding context can be matched without being coloured.
                    var target = rule.Group == 0 ? match.Groups[0] : match.Groups[rule.Group];
                    if (!target.Success || target.Length == 0 || !IsFree(target.Index, target.Length, rule.InsideStrings))
                    {
                        continue;
                    }

                    tokens.Add(new SyntaxToken(target.Index, target.Length, rule.Kind));
                    // A rule that applies inside strings leaves its region unclaimed, so later
                    // rules may still colour the same characters.
                    if (!rule.InsideStrings)
                    {
                        Claim(target.Index, target.Length, Coloured);
                    }
                }
            }
            catch (RegexMatchTimeoutException)
            {
            }
        }

        return tokens.OrderBy(t => t.Start).ToList();
    }
}
