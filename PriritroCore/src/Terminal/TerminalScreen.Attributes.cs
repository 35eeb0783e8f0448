/*
 * Keeps the current SGR drawing attributes as a set of flag bits plus the literal parameter text
 * for each color. ApplySgr updates them from the parameter buffer that the CSI parser has
 * collected, and ToSequence writes them back out as one sequence. Parameters are applied left to
 * right, so a later one overrides an earlier one. ToSequence starts with a reset code (0), so the
 * sequence it emits replaces whatever attributes were active instead of adding to them.
 */
using System.Text;

namespace Priritro.Core.Terminal;

public sealed partial class TerminalScreen
{
    /// <summary>
    /// These are bit positions in Sgr.Flags. ToSequence maps bit i to the SGR code bits[i], so this
    /// order must match that array: Bold (bit 0) becomes code 1, and Overline (bit 8) becomes code
    /// 53.
    /// </summary>
    private const int Bold = 0;
    private const int Faint = 1;
    private const int Italic = 2;
    private const int Underline = 3;
    private const int Blink = 4;
    private const int Inverse = 5;
    private const int Hidden = 6;
    private const int Strikethrough = 7;
    private const int Overline = 8;

    /// <summary>Colors are stored as the parameters that set them, colon groups or semicolon runs
    /// (38;5;n, 38;2;r;g;b), so that writing the attributes out again round-trips exactly.</summary>
    private struct Sgr
    {
        public ushort Flags;
        public string? Fg, Bg, UnderlineColor;
        /// <summary>The styled-underline parameter, kept so an SGR 4 or 24 repeating the current value
        /// does not reset the style.</summary>
        public string? UnderlineStyle;

        public readonly string ToSequence()
        {
            StringBuilder builder = new("\x1b[0");
            // The index is the flag bit and the value is the code that sets it. For example, bits
            // 0 and 3 set with no underline style produce "\x1b[0;1;4m".
            int[] bits = [1, 2, 3, 4, 5, 7, 8, 9, 53];
            for (int i = 0; i < bits.Length; i++)
                if ((Flags & 1 << i) != 0 && (bits[i] != 4 || UnderlineStyle == null)) builder.Append(';').Append(bits[i]);
            if (UnderlineStyle != null) builder.Append(';').Append(UnderlineStyle);
            if (Fg != null) builder.Append(';').Append(Fg);
            if (Bg != null) builder.Append(';').Append(Bg);
            if (UnderlineColor != null) builder.Append(';').Append(UnderlineColor);
            return builder.Append('m').ToString();
        }
    }

    private void ApplySgr()
    {
        string spec = _params.ToString();
        // An empty parameter list (ESC [ m) resets all attributes, the same as an explicit 0.
        if (spec.Length == 0) { _sgr = default; return; }
        string[] parts = spec.Split(';');
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            // Colon subparameter forms are stored whole, so "38:2::255:0:0" becomes Fg exactly as
            // received. Unknown prefixes are dropped.
            if (part.Contains(':'))
            {
                switch (part[..part.IndexOf(':')])
                {
                    case "38": _sgr.Fg = part; continue;
                    case "48": _sgr.Bg = part; continue;
                    case "58": _sgr.UnderlineColor = part; continue;
                    case "4":
                        // "4:0" turns the underline off. Any other "4:n", such as "4:3", sets the
                        // underline bit and keeps the text so the style can be written back.
                        if (part == "4:0") { _sgr.Flags &= unchecked((ushort)~(1 << Underline)); _sgr.UnderlineStyle = null; }
                        else { _sgr.Flags |= 1 << Underline; _sgr.UnderlineStyle = part; }
                        continue;
                    default: continue;
                }
            }
            // An empty or non-numeric parameter counts as 0 and resets everything, so the middle
            // of "1;;4" clears the bold that came before it.
            int code = int.TryParse(part, out int value) ? value : 0;
            switch (code)
            {
                case 0: _sgr = default; break;
                case 1: Set(Bold, true); break;
                case 2: Set(Faint, true); break;
                case 3: Set(Italic, true); break;
                case 4: Set(Underline, true); _sgr.UnderlineStyle = null; break;
                case 5 or 6: Set(Blink, true); break;
                case 7: Set(Inverse, true); break;
                case 8: Set(Hidden, true); break;
                case 9: Set(Strikethrough, true); break;
                // Code 21 is recorded as a style, so ToSequence writes 21 back out rather than a
                // plain 4.
                case 21: Set(Underline, true); _sgr.UnderlineStyle = "21"; break;
                case 22: Set(Bold, false); Set(Faint, false); break;
                case 23: Set(Italic, false); break;
                case 24: Set(Underline, false); _sgr.UnderlineStyle = null; break;
                case 25: Set(Blink, false); break;
                case 27: Set(Inverse, false); break;
                case 28: Set(Hidden, false); break;
                case 29: Set(Strikethrough, false); break;
                case 53: Set(Overline, true); break;
                case 55: Set(Overline, false); break;
                case >= 30 and <= 37 or >= 90 and <= 97: _sgr.Fg = part; break;
                case 39: _sgr.Fg = null; break;
                case >= 40 and <= 47 or >= 100 and <= 107: _sgr.Bg = part; break;
                case 49: _sgr.Bg = null; break;
                case 59: _sgr.UnderlineColor = null; break;
                case 38 or 48 or 58:
                    // In the semicolon form, 38;2;r;g;b consumes the four parts that follow and
                    // 38;5;n consumes two. Any other following value consumes none.
                    int extra = i + 1 < parts.Length && parts[i + 1] == "2" ? 4
                        : i + 1 < parts.Length && parts[i + 1] == "5" ? 2 : 0;
                    // A truncated color is kept as far as it goes: "38;2;10" at the end of the
                    // list gives extra = 1, so Fg becomes "38;2;10".
                    extra = Math.Min(extra, parts.Length - 1 - i);
                    string sub = string.Join(';', parts, i, extra + 1);
                    if (code == 38) _sgr.Fg = sub;
                    else if (code == 48) _sgr.Bg = sub;
                    else _sgr.UnderlineColor = sub;
                    // Skips the parts just folded into the color so they are not read again as
                    // codes of their own.
                    i += extra;
                    break;
            }
        }
    }

    private void Set(int bit, bool on)
    {
        if (on) _sgr.Flags |= (ushort)(1 << bit);
        else _sgr.Flags &= (ushort)~(1 << bit);
    }
}
