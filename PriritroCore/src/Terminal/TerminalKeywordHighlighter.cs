using System.Text;

namespace Priritro.Core.Terminal;

/// <summary>
/// Recolors a handful of severity/status words, and dotted-quad addresses,
/// in a terminal stream as it passes.
///
/// An escape-sequence state machine runs over the same stream as the word
/// scanner, so only plain text outside of sequences is ever scanned. Nothing
/// is colored while a program has switched to the alternate screen, or while
/// the program has set a foreground color of its own.
///
/// The state is one escape sequence long, so a chunk can end in the middle
/// of one and the next chunk carries on from there.
/// </summary>
public sealed class TerminalKeywordHighlighter
{
    /// <summary>
    /// Where the scanner stands. Any state but Ground means the characters belong to an escape
    /// sequence, so they are only echoed.
    /// </summary>
    private enum State
    {
        /// <summary>
        /// Plain text, the only state in which words are colored.
        /// </summary>
        Ground,
        /// <summary>
        /// Just after ESC, waiting for the byte that picks the kind of sequence.
        /// </summary>
        Esc,
        /// <summary>
        /// Intermediate bytes (0x20–0x2F) an introducer may carry before its
        /// final byte, as in the character set designations '(' and '*'.
        /// </summary>
        Intermediate,
        /// <summary>
        /// Inside ESC [, collecting parameters in _csi until a final byte from 0x40 to 0x7E.
        /// </summary>
        Csi,
        /// <summary>
        /// Inside an OSC, DCS, PM, APC or SOS string, which ends only at BEL or ESC \.
        /// </summary>
        String,
    }

    public const string RedStart = "\x1b[91m";
    public const string YellowStart = "\x1b[93m";
    public const string GreenStart = "\x1b[92m";
    public const string CyanStart = "\x1b[96m";
    /// <summary>
    /// SGR 39 restores the foreground alone, so any bold, underline or background the program set
    /// survives a colored word.
    /// </summary>
    public const string Reset = "\x1b[39m";

    /// <summary>
    /// None is the default value, which TryGetValue leaves in its out parameter on a miss.
    /// </summary>
    private enum Color : byte { None, Red, Yellow, Green, Cyan }

    /// <summary>
    /// Case-sensitive hash to color, built from the case-insensitive
    /// vocabulary so the words match in whichever case a tool wrote them
    /// while the hot path never lowercases.
    /// </summary>
    private static readonly Dictionary<ulong, Color> AnyCase = Build(true,
        (Color.Red,
        [
            "error", "errors", "erreur", "erreurs",
            "fail", "failed", "fails", "failure", "failures",
            "fatal", "critical", "crit",
            "denied", "refused", "panic", "exception", "traceback",
            "segfault", "unreachable", "unable", "cannot",
            "invalid", "killed", "aborted", "abort",
            "échec", "echec", "refusé", "refuse", "interdit", "introuvable",
        ]),
        (Color.Yellow,
        [
            "warn", "warning", "warnings", "avertissement", "avertissements",
            "deprecated", "timeout", "timeouts", "retry", "retrying",
            "attention", "obsolète",
        ]),
        (Color.Green,
        [
            "success", "successful", "successfully", "succeeded", "passed",
            "done", "enabled", "active", "running", "started", "connected",
            "listening",
            "réussi", "succès", "terminé", "actif",
        ]));

    /// <summary>
    /// Levels and statuses tools print in capitals, where ordinary text
    /// never is. Lowercase here would recolor the prose around them.
    /// </summary>
    private static readonly Dictionary<ulong, Color> UpperOnly = Build(false,
        (Color.Green, ["OK", "PASS", "PASSED", "SUCCESS", "DONE"]),
        (Color.Cyan, ["INFO", "NOTICE"]));

    private readonly StringBuilder _csi = new();
    private State _state;
    private bool _stringSawEsc;

    /// <summary>
    /// True while the terminal's foreground is its own default, so a word
    /// we color takes the color we asked for rather than one the program
    /// had set.
    /// </summary>
    public bool ForegroundIsDefault { get; private set; } = true;

    /// <summary>
    /// True while a program is drawing its own screen, between the
    /// alternate-screen switch and the one that ends it.
    /// </summary>
    public bool OnAlternateScreen { get; private set; }

    /// <summary>
    /// Passes this chunk through, with the words that qualify wrapped in
    /// color and everything else unchanged.
    /// </summary>
    public string Process(string input)
    {
        StringBuilder output = new(input.Length + 16);
        int i = 0;
        int end = input.Length;
        while (i < end)
        {
            // Characters go through Step one at a time, which lets a sequence span two chunks.
            if (_state != State.Ground)
            {
                Step(input[i], output);
                i++;
                continue;
            }

            // Copy runs of plain characters in one append. An ESC or any
            // other C0 control but a tab is left to the state machine.
            int run = i;
            while (run < end)
            {
                char ch = input[run];
                if (ch < ' ' && ch != '\t') break;
                run++;
            }
            if (run > i)
            {
                if (ForegroundIsDefault && !OnAlternateScreen)
                {
                    Colorize(input, i, run, output);
                }
                else
                {
                    output.Append(input, i, run - i);
                }
                i = run;
                if (i == end) break;
            }
            char ch2 = input[i];
            output.Append(ch2);
            // Other controls, such as CR and LF, are echoed and leave the state at Ground. Words
            // never span them because the run stops there.
            if (ch2 == '\x1b') _state = State.Esc;
            i++;
        }
        return output.ToString();
    }

    private void Step(char c, StringBuilder output)
    {
        output.Append(c);
        switch (_state)
        {
            case State.Esc:
                if (c == '[') { _csi.Clear(); _state = State.Csi; }
                else if (c == ']' || c == 'P' || c == '^' || c == '_' || c == 'X')
                {
                    // ']' is OSC, 'P' DCS, '^' PM, '_' APC and 'X' SOS. Each is a string that may
                    // hold any text, and that text must not be scanned.
                    _state = State.String;
                    _stringSawEsc = false;
                }
                else if (c >= ' ' && c <= '/') _state = State.Intermediate;
                else if (c == 'c')
                {
                    // ESC c is a full reset, bringing back the default foreground and the main
                    // screen.
                    ForegroundIsDefault = true;
                    OnAlternateScreen = false;
                    _state = State.Ground;
                }
                else if (c == 0x1b) _state = State.Esc;
                else _state = State.Ground;
                break;

            case State.Intermediate:
                // A byte from 0x30 to 0x7E finishes the sequence, and CAN or SUB cancels it.
                // Anything else keeps waiting.
                if (c >= 0x30 && c < 0x7f) _state = State.Ground;
                else if (c == 0x1b) _state = State.Esc;
                else if (c == 0x18 || c == 0x1a) _state = State.Ground;
                break;

            // A CSI whose parameters run past 64 characters is dropped unhandled, which keeps _csi
            // bounded.
            case State.Csi:
                if (c >= '@' && c < 0x7f)
                {
                    // Acted on only once the final byte arrives, in whichever chunk completes the
                    // sequence.
                    Handle(_csi.ToString(), c);
                    _state = State.Ground;
                }
                else if (c == 0x1b) _state = State.Esc;
                else if (c == 0x18 || c == 0x1a) _state = State.Ground;
                else if (_csi.Length < 64) _csi.Append(c);
                else _state = State.Ground;
                break;

            case State.String:
                // ESC \, ST, is two characters, so the ESC that could end
                // the string arrived before this one.
                if (c == 0x07 || (_stringSawEsc && c == '\\') || c == 0x18 || c == 0x1a)
                {
                    _state = State.Ground;
                }
                else
                {
                    // Only the character just before counts, so ESC followed by anything but '\'
                    // stays inside the string.
                    _stringSawEsc = c == 0x1b;
                }
                break;
        }
    }

    private void Handle(string parameters, char final)
    {
        // A plain SGR sequence; one with intermediate bytes or a private
        // marker is something else and leaves the colors alone.
        if (final == 'm' && !parameters.Any(p =>
            p is >= ' ' and <= '/' or '<' or '=' or '>' or '?')) { ApplySgr(parameters); return; }

        // The alternate screen, switched on with 'h' and off with 'l'.
        if ((final == 'h' || final == 'l') && parameters.StartsWith('?') &&
            parameters[1..].Split(';').Any(v => int.TryParse(v, out int mode) &&
                mode is 47 or 1047 or 1049))
        {
            // Modes 47, 1047 and 1049 switch the alternate screen. Any of them in the list counts,
            // as in "?25;1049l".
            OnAlternateScreen = final == 'h';
        }
    }

    private void ApplySgr(string parameters)
    {
        // Colon subparameters are read like semicolons, so "38:5:196" skips the same values as
        // "38;5;196".
        string normalized = parameters.Replace(':', ';');
        // An empty list (ESC [ m) means 0, and an empty or unreadable field also reads as 0.
        int[] values = normalized.Length == 0
            ? [0]
            : normalized.Split(';').Select(v => int.TryParse(v, out int n) ? n : 0).ToArray();
        for (int i = 0; i < values.Length; i++)
        {
            int code = values[i];
            if (code == 0 || code == 39) ForegroundIsDefault = true;
            else if (code is >= 30 and <= 37 or >= 90 and <= 97) ForegroundIsDefault = false;
            else if (code is 38 or 48 or 58)
            {
                if (code == 38) ForegroundIsDefault = false;
                // Skips the color's arguments: four for "2;r;g;b" and two for "5;n". For
                // 38;5;196;1 the index moves from 0 to 2, and the loop's own step lands on the 1.
                i += i + 1 < values.Length && values[i + 1] == 2 ? 4 : 2;
            }
        }
    }

    /// <summary>
    /// Every character from U+0080 up counts, so accented words such as "échec" are scanned whole.
    /// </summary>
    private static bool IsWordChar(char c) =>
        c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' || c >= 128;

    private static bool IsDigit(char c) => c is >= '0' and <= '9';

    private static string Start(Color color) => color switch
    {
        Color.Red => RedStart,
        Color.Yellow => YellowStart,
        Color.Green => GreenStart,
        _ => CyanStart,
    };

    /// <summary>
    /// FNV-1a over the word's UTF-16 code units, ASCII letters lowered for
    /// the case-insensitive lists. Colorize computes the same hash inline.
    /// </summary>
    private static ulong Fnv(string word, bool lowered)
    {
        // These are the FNV-1a 64-bit offset basis and prime. Colorize repeats both constants, so
        // the two must stay in step.
        ulong hash = 14695981039346656037UL;
        foreach (char ch in word)
        {
            hash ^= lowered ? LowerAscii(ch) : ch;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    /// <summary>
    /// Only A–Z are folded, so "réussi" matches but "RÉUSSI" does not.
    /// </summary>
    private static char LowerAscii(char c) => c is >= 'A' and <= 'Z' ? (char)(c | 0x20) : c;

    private static Dictionary<ulong, Color> Build(bool lowered, params (Color Color, string[] Words)[] lists)
    {
        Dictionary<ulong, Color> map = [];
        foreach ((Color color, string[] words) in lists)
            foreach (string word in words)
                map[Fnv(word, lowered)] = color;
        return map;
    }

    /// <summary>
    /// Scans one run of plain text for words and dotted quads, copying it
    /// to <paramref name="output"/> with the ones found wrapped in color.
    /// </summary>
    private static void Colorize(string text, int start, int end, StringBuilder output)
    {
        int copied = start;
        int i = start;
        while (i < end)
        {
            char first = text[i];
            if (!IsWordChar(first))
            {
                i++;
                continue;
            }

            int p = i;
            int dots = 0;
            // Both hashes are built in one pass: lower for AnyCase and exact for UpperOnly.
            ulong lower = 14695981039346656037UL;
            ulong exact = 14695981039346656037UL;
            // Only a token starting with a digit may take dots, and only a dot followed by a
            // digit. So "10.0.0.1." leaves its full stop outside.
            bool numeric = IsDigit(first);
            while (p < end)
            {
                char q = text[p];
                if (IsWordChar(q))
                {
                    lower = (lower ^ LowerAscii(q)) * 1099511628211UL;
                    exact = (exact ^ q) * 1099511628211UL;
                    p++;
                }
                else if (q == '.' && numeric && p + 1 < end && IsDigit(text[p + 1]))
                {
                    dots++;
                    p++;
                }
                else break;
            }

            int length = p - i;
            Color color = Color.None;
            if (dots > 0)
            {
                if (dots == 3 && IsIPv4(text, i, p)) color = Color.Cyan;
            }
            else if (length >= 2 && length <= 16)
            {
                // UpperOnly is tried first, with the exact hash, so "OK" is colored while "ok" and
                // "Ok" are not.
                if (!UpperOnly.TryGetValue(exact, out color)) AnyCase.TryGetValue(lower, out color);
                // A word that is a piece of a path, a file name or an option
                // stays uncolored.
                if (color != Color.None && IsPartOfPathOrOption(text, start, end, i, p)) color = Color.None;
            }

            if (color != Color.None)
            {
                output.Append(text, copied, i - copied).Append(Start(color)).Append(text, i, p - i).Append(Reset);
                copied = p;
            }
            // The whole token is consumed, so a listed word inside a longer one, as in
            // "error_count", is never colored.
            i = p;
        }
        output.Append(text, copied, end - copied);
    }

    /// <summary>
    /// A word preceded by a dot, hyphen or slash, or followed by one that
    /// leads on to another word character.
    /// </summary>
    private static bool IsPartOfPathOrOption(string text, int textStart, int textEnd, int start, int end)
    {
        if (start > textStart && text[start - 1] is '.' or '-' or '/') return true;
        // "error.log" and "--warning" are excluded. "Build failed." stays colored, since nothing
        // follows its full stop. Only characters inside the current run are looked at.
        if (end + 1 < textEnd && text[end] is '.' or '-' or '/' && IsWordChar(text[end + 1])) return true;
        return false;
    }

    /// <summary>
    /// Four dot-separated groups of one to three digits, each no more
    /// than 255.
    /// </summary>
    private static bool IsIPv4(string text, int start, int end)
    {
        int dots = 0;
        int octet = 0;
        int digits = 0;
        for (int i = start; i < end; i++)
        {
            char ch = text[i];
            if (ch == '.')
            {
                // An empty group, as in "1..2.3", fails.
                if (digits == 0) return false;
                dots++;
                digits = 0;
                octet = 0;
            }
            else if (IsDigit(ch))
            {
                octet = octet * 10 + (ch - '0');
                digits++;
                if (digits > 3 || octet > 255) return false;
            }
            else return false;
        }
        return dots == 3 && digits > 0;
    }
}
