using System.Globalization;
using System.Text;

namespace Priritro.Core.Macros;

/// <summary>
/// The text a macro step stores in one line and shows in one line.
/// </summary>
/// <remarks>
/// A step is text to send into a shell, and a shell can be handed a carriage return, a
/// ^C or an ESC as easily as a word — so the stored form has to carry a newline without
/// breaking the record apart, and the edit box has to show what will be typed rather
/// than what a terminal would do with it. Both directions live here.
/// </remarks>
public static class MacroText
{
    /// <summary>
    /// What a step's text looks like on its own line, in the edit box and the list: the keys
    /// a terminal reacts to are marked (⏎ ↵ ⇥ ⎋ ⌫ and ^X), so one that is invisible once
    /// typed cannot hide in a word.
    /// </summary>
    public static string Readable(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
            switch (ch)
            {
                // The named keys come before the range case below, because C# rejects a constant
                // case that an earlier relational case already covers, and these need their own
                // symbols.
                case '\r': sb.Append('⏎'); break;
                case '\n': sb.Append('↵'); break;
                case '\t': sb.Append('⇥'); break;
                case '\x1b': sb.Append('⎋'); break;
                case '\x7f': sb.Append('⌫'); break;
                // Any other control below space shows in caret notation, its code plus 0x40: 0x03
                // becomes ^C, 0x00 becomes ^@.
                case < ' ': sb.Append('^').Append((char)(ch + 0x40)); break;
                default: sb.Append(ch); break;
            }

        return sb.ToString();
    }

    /// <summary>The form a macro is written in on disk.</summary>
    public static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length + 8);
        foreach (var ch in text)
            switch (ch)
            {
                // The backslash is doubled so Unescape can tell a typed backslash from the start
                // of a sequence.
                case '\\': sb.Append(@"\\"); break;
                case '\r': sb.Append(@"\r"); break;
                case '\n': sb.Append(@"\n"); break;
                case '\t': sb.Append(@"\t"); break;
                case '\x1b': sb.Append(@"\e"); break;
                // Remaining controls and DEL become two lowercase hex digits: 0x07 is written
                // \x07, DEL \x7f. Characters above DEL pass through unchanged.
                case < ' ':
                case '\x7f':
                    sb.Append(@"\x").Append(((byte)ch).ToString("x2", CultureInfo.InvariantCulture));
                    break;
                default: sb.Append(ch); break;
            }

        return sb.ToString();
    }

    /// <summary>
    /// The inverse of <see cref="Escape"/>. A sequence that is not one is left as it is,
    /// so a file written by hand and saved again loses nothing.
    /// </summary>
    public static string Unescape(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch != '\\')
            {
                sb.Append(ch);
                continue;
            }

            // A lone backslash at the very end is kept as it is.
            if (i + 1 >= text.Length) { sb.Append('\\'); break; }
            var next = text[++i];
            switch (next)
            {
                case 'r': sb.Append('\r'); break;
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'e': sb.Append('\x1b'); break;
                case '\\': sb.Append('\\'); break;
                // Needs two hex digits after the x; "\x4" at the end or "\xg1" falls to the
                // default and stays literal.
                case 'x' when i + 2 < text.Length && IsHex(text[i + 1]) && IsHex(text[i + 2]):
                    // Any two digits are accepted, so \xff yields U+00FF, not only the controls
                    // Escape writes.
                    sb.Append((char)int.Parse(text.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 2;
                    break;
                // An unknown sequence keeps both characters: \q stays \q.
                default: sb.Append('\\').Append(next); break;
            }
        }

        return sb.ToString();
    }

    private static bool IsHex(char c) => char.IsAsciiHexDigit(c);
}
