using System.Text.RegularExpressions;

namespace Priritro.Core.Editor;

/// <summary>
/// Pure line-editing logic for the editor: line-block math (indent, dedent, comment toggle,
/// newline auto-indent, move/duplicate/delete lines, save preparation) over plain text,
/// returning structured edits.
/// </summary>
public static class EditorLineOps
{
    /// <summary>Line block (start, length incl. newline) covering [start, start+length).</summary>
    public static (int start, int length) LineRange(string text, int start, int length)
    {
        start = Math.Clamp(start, 0, text.Length);
        int end = Math.Clamp(start + length, start, text.Length);
        int blockStart = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        // With a non-empty range, end - 1 is its last character. If that is a newline, the block
        // stops there instead of taking in the next line. For "ab\ncd", (0, 3) gives (0, 3).
        int lastLine = length > 0 ? end - 1 : start;
        int nl = lastLine < text.Length ? text.IndexOf('\n', lastLine) : -1;
        int blockEnd = nl < 0 ? text.Length : nl + 1;
        return (blockStart, blockEnd - blockStart);
    }

    private static (int start, int length) SelectedLineBlock(string text, int selStart, int selLength)
    {
        int selEnd = selStart + selLength;
        // Without this, selecting "ab\n" fully would also move, indent or delete the following
        // line.
        if (selLength > 0 && selEnd > 0 && text[selEnd - 1] == '\n')
            selEnd--;                                  // selection ending at a line start stays on that line
        return LineRange(text, Math.Min(selStart, text.Length), Math.Max(0, selEnd - selStart));
    }

    /// <summary>Apply a line transform by REPLACING the covering line block (structured edit).</summary>
    private static TextEdit? TransformSelectedLines(string text, int selStart, int selLength,
        Func<List<string>, List<string>> transform)
    {
        var (start, length) = SelectedLineBlock(text, selStart, selLength);
        string block = text.Substring(start, length);
        bool hasNewline = block.EndsWith('\n');
        // The final newline is split off first so the transform does not see an extra empty line.
        string body = (hasNewline ? block[..^1] : block);
        string newBlock = string.Join('\n', transform(body.Split('\n').ToList()))
                        + (hasNewline ? "\n" : "");
        // Returning null tells callers the selection produced no change.
        if (newBlock == block) return null;
        // The new selection covers the rewritten lines but not their final newline.
        return new TextEdit(start, length, newBlock, start, newBlock.Length - (hasNewline ? 1 : 0));
    }

    private static int LeadingWhitespace(string line)
    {
        int i = 0;
        while (i < line.Length && (line[i] == '\t' || line[i] == ' ')) i++;
        return i;
    }

    private static bool IsBlank(string line) => line.All(c => c == '\t' || c == ' ');

    /// <summary>Tab on a selection: indent (direction &gt; 0) or dedent the selected lines.</summary>
    public static TextEdit? ShiftLines(string text, int selStart, int selLength, int direction, TypingOptions options)
    {
        string unit = options.IndentUnit;
        int width = Math.Max(1, options.TabWidth);
        return TransformSelectedLines(text, selStart, selLength, lines => lines.Select(line =>
        {
            // Empty lines get no indent, but whitespace-only lines do.
            if (direction > 0) return line.Length == 0 ? line : unit + line;
            if (line.StartsWith('\t')) return line[1..];
            int removed = 0;
            while (removed < line.Length && line[removed] == ' ') removed++;
            // Dedent removes one tab, or at most one width of leading spaces. With width 4, six
            // spaces become two.
            return line[Math.Min(removed, width)..];
        }).ToList());
    }

    /// <summary>Toggle a line comment (no prefix, e.g. JSON, = no-op): all non-blank lines commented ->
    /// uncomment; otherwise comment every non-blank line aligned to the minimal indentation.</summary>
    public static TextEdit? ToggleComment(string text, int selStart, int selLength, string? prefix)
    {
        if (prefix == null) return null;
        return TransformSelectedLines(text, selStart, selLength, lines =>
        {
            var nonBlank = lines.Where(l => !IsBlank(l)).ToList();
            if (nonBlank.Count > 0 && nonBlank.All(l => l[LeadingWhitespace(l)..].StartsWith(prefix, StringComparison.Ordinal)))
                return lines.Select(line =>
                {
                    int indent = LeadingWhitespace(line);
                    string rest = line[indent..];
                    if (!rest.StartsWith(prefix, StringComparison.Ordinal)) return line;
                    rest = rest[prefix.Length..];
                    // This drops the single space that commenting adds, so a toggle there and back
                    // restores the text.
                    if (rest.StartsWith(' ')) rest = rest[1..];
                    return line[..indent] + rest;
                }).ToList();
            // The margin is taken over non-blank lines only, so line[..margin] stays within
            // whitespace on every line it is applied to. Blank lines are left alone both ways.
            int margin = nonBlank.Count == 0 ? 0 : nonBlank.Min(LeadingWhitespace);
            return lines.Select(line => IsBlank(line) ? line
                : line[..margin] + prefix + " " + line[margin..]).ToList();
        });
    }

    /// <summary>Newline with auto-indent matching the current line (+ one extra level after an opening
    /// bracket, or after a colon in Python/YAML).</summary>
    public static TextEdit Newline(string text, int selStart, int selLength, TypingOptions options, string languageId)
    {
        if (!options.AutoIndent) return new TextEdit(selStart, selLength, "\n", selStart + 1, 0);
        int lineStart = LineRange(text, selStart, 0).start;
        string beforeCaret = text[lineStart..selStart];
        // Only whitespace before the caret counts. Text after the caret keeps its own leading
        // characters.
        string indent = beforeCaret[..LeadingWhitespace(beforeCaret)];
        string trimmed = beforeCaret.Trim(' ', '\t');
        if (trimmed.Length > 0 && (trimmed[^1] is '(' or '[' or '{'
                                   || (trimmed[^1] == ':' && (languageId == "python" || languageId == "yaml"))))
            indent += options.IndentUnit;
        string inserted = "\n" + indent;
        return new TextEdit(selStart, selLength, inserted, selStart + inserted.Length, 0);
    }

    /// <summary>Tab: multi-line selection -> shift lines; single-line selection -> replace with
    /// one indent unit (spaces aligned to the tab stops, or a literal tab); no selection -> insert.</summary>
    public static TextEdit? Tab(string text, int selStart, int selLength, TypingOptions options)
    {
        if (selLength > 0 && text.AsSpan(selStart, selLength).Contains('\n'))
            return ShiftLines(text, selStart, selLength, 1, options);
        const string tab = "\t";
        string unit;
        if (!options.InsertSpaces) unit = tab;
        else
        {
            int column = selStart - LineRange(text, selStart, 0).start;
            int width = Math.Max(1, options.TabWidth);
            // Spaces run to the next tab stop. With width 4 at column 6, this inserts 2 spaces. A
            // tab before the caret counts as one column.
            unit = new string(' ', width - column % width);
        }
        return new TextEdit(selStart, selLength, unit, selStart + unit.Length, 0);
    }

    /// <summary>Move the selected lines one line up or down — the block swaps with the adjacent
    /// line; the selection follows the moved block.</summary>
    public static TextEdit? MoveLines(string text, int selStart, int selLength, bool down)
    {
        static string WithoutNewline(string s) => s.EndsWith('\n') ? s[..^1] : s;
        var (start, length) = SelectedLineBlock(text, selStart, selLength);
        int afterEnd = start + length;
        (int start, int length) neighbor;
        if (down)
        {
            // The block already reaches the end of the text, so there is no line below it.
            if (afterEnd >= text.Length) return null;
            neighbor = LineRange(text, afterEnd, 0);
        }
        else
        {
            if (start == 0) return null;
            // start - 1 is the newline ending the previous line, so the neighbour found is that
            // line.
            neighbor = LineRange(text, start - 1, 0);
        }
        string blockText = text.Substring(start, length);
        string neighborText = text.Substring(neighbor.start, neighbor.length);
        string blockCore = WithoutNewline(blockText);
        string neighborCore = WithoutNewline(neighborText);
        // The combined region ends with a newline only if the piece that was last before the swap
        // had one, so a file without a final newline stays that way.
        bool trailing = down ? neighborText.EndsWith('\n') : blockText.EndsWith('\n');
        string combined = (down ? neighborCore + "\n" + blockCore : blockCore + "\n" + neighborCore)
                        + (trailing ? "\n" : "");
        int newStart = Math.Min(start, neighbor.start);
        int newEnd = Math.Max(afterEnd, neighbor.start + neighbor.length);
        // The caret jumps over the neighbour line plus its newline. For example, moving "b\n" down
        // past "cd\n" shifts it by 3.
        int delta = (neighborCore.Length + 1) * (down ? 1 : -1);
        return new TextEdit(newStart, newEnd - newStart, combined,
            Math.Max(0, selStart + delta), selLength);
    }

    /// <summary>Duplicate the selected lines above/below
    /// (down: copy placed below, caret moves to the copy; up: copy above, caret stays on the original).</summary>
    public static TextEdit DuplicateLines(string text, int selStart, int selLength, bool down)
    {
        var (start, length) = SelectedLineBlock(text, selStart, selLength);
        string block = text.Substring(start, length);
        if (down)
        {
            // On a last line without a newline, the copy brings its own separator instead.
            string copy = block.EndsWith('\n') ? block : "\n" + block;       // no trailing newline at EOF
            return new TextEdit(start + length, 0, copy, selStart + copy.Length, selLength);
        }
        string copyAbove = block.EndsWith('\n') ? block : block + "\n";
        return new TextEdit(start, 0, copyAbove, selStart, selLength);
    }

    /// <summary>Delete the covering lines including their newline.</summary>
    public static TextEdit DeleteLines(string text, int selStart, int selLength)
    {
        var (start, length) = SelectedLineBlock(text, selStart, selLength);
        return new TextEdit(start, length, "", start, 0);
    }

    /// <summary>Open a new line below the selection with auto-indent (caret inside).</summary>
    public static TextEdit InsertLineBelow(string text, int selStart, TypingOptions options, string languageId)
    {
        var (lineStart, lineLength) = LineRange(text, Math.Min(selStart, text.Length), 0);
        int lineEnd = lineStart + lineLength;
        // Stepping back before the newline inserts the break at the end of the current line, and
        // the indent is taken from the whole line.
        if (lineEnd > lineStart && text[lineEnd - 1] == '\n') lineEnd--;
        return Newline(text, lineEnd, 0, options, languageId);
    }

    /// <summary>Save preparation: ensure a final newline and strip trailing spaces/tabs on every
    /// line. Returned as structured edits.</summary>
    public static List<TextEdit> SavePreparation(string text, bool trimTrailingWhitespace, bool ensureFinalNewline)
    {
        var edits = new List<TextEdit>();
        // The check is made on the text as the trim leaves it, so a last line of spaces gets no
        // second newline.
        var trimmed = trimTrailingWhitespace ? text.TrimEnd(' ', '\t') : text;
        if (ensureFinalNewline && trimmed.Length > 0 && trimmed[^1] != '\n')
            edits.Add(new TextEdit(text.Length, 0, "\n", text.Length + 1, 0));
        if (trimTrailingWhitespace)
        {
            var stripped = new List<TextEdit>();
            int p = 0;
            // The loop also visits the text after the last newline, even if it is empty. It stops
            // only when no newline remains.
            while (p <= text.Length)
            {
                int nl = text.IndexOf('\n', p);
                int end = nl < 0 ? text.Length : nl;
                // Only the spaces and tabs before a CR are removed. The CR itself stays.
                if (end > p && text[end - 1] == '\r') end--;       // keep CR of CRLF endings
                int trimFrom = end;
                while (trimFrom > p && (text[trimFrom - 1] == ' ' || text[trimFrom - 1] == '\t')) trimFrom--;
                if (trimFrom < end) stripped.Add(new TextEdit(trimFrom, end - trimFrom, "", trimFrom, 0));
                if (nl < 0) break;
                p = nl + 1;
            }
            // Trim edits were collected front to back. Applying them back to front keeps the
            // earlier offsets valid, because each removal only shifts text after it. The
            // final-newline insert at text.Length comes first and shifts none of them.
            stripped.Reverse();
            edits.AddRange(stripped);
        }
        return edits;
    }

    /// <summary>Apply a batch of edits directly to a string, in sequence, each against the result
    /// of the previous one.</summary>
    public static string Apply(string text, IEnumerable<TextEdit> edits)
    {
        // Each edit's offsets refer to the text as left by the edits before it. A batch must
        // therefore run from high offsets to low, or its later offsets go stale.
        foreach (var edit in edits)
            text = text.Substring(0, edit.Start) + edit.Text + text.Substring(edit.Start + edit.Length);
        return text;
    }
}

/// <summary>A highlighting token: character range + kind.</summary>
public readonly record struct SyntaxToken(int Start, int Length, TokenKind Kind);

/// <summary>One regex highlighting rule: capture <see cref="Group"/> (0 = whole match) gets the kind.</summary>
public sealed record SyntaxRule(Regex Regex, int Group, TokenKind Kind, bool InsideStrings);

/// <summary>A language grammar = scanner + highlight rules + line comment prefix.</summary>
public sealed record SyntaxLanguage(
    string Id,
    string Name,
    Regex? Scanner,
    IReadOnlyList<TokenKind> ScannerKinds, // kind per scanner group
    IReadOnlyList<SyntaxRule> Rules,
    string? LineComment);                  // single-line comment prefix (toggle-comment op)
